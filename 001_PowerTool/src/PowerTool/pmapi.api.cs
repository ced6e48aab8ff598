using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace PowerTool
{
    /// <summary>
    /// Host side of the link to the power monitors. Monitors that speak framed packets are found as
    /// COM ports and read and written as files. Monitors on the USB protocol are found by their
    /// device interface and driven through winusb: control requests read and write values and start
    /// and stop sampling, the bulk IN pipe 0x81 carries samples and replies, the bulk OUT pipe 0x01
    /// framed packets.
    /// </summary>
    public class pmapi
    {
        #region Constants

        // Smallest length of each framed packet: [length][type][sequence][payload][checksum].
        public const int setPacketSize = 6;
        public const int startPacketSize = 10;
        public const int stopPacketSize = 4;
        public const int handshakePacketSize = 5;
        public const int firmwareInformationPacketSize = 4;
        public const int nonVolatileSettingsPacketSize = 4;
        public const int valuesPacketSize = 4;
        public const int measurementStatusPacketSize = 15;
        public const int LVstatusPacketSize = 62;

        const byte InPipe = 0x81;
        const byte OutPipe = 0x01;
        const byte RequestIn = 0xC0;          // vendor request, device to host
        const byte RequestOut = 0x40;         // vendor request, host to device

        // Device interface class of the USB-protocol monitors.
        const string InterfaceClass = "{757f4ea4-31bd-412d-ac89-a762d22aa92d}";

        #endregion

        #region Types

        public enum PacketType : byte
        {
            set = 0x01,
            start,
            stop,
            secondaryStart,
            secondaryStop,
            Handshake,
            firmwareInfo,
            nonVolatileSettings,
            values,
            measurementStatus,
            oldStatus = 0x10,
            MainStatus = oldStatus,
            // The sample kinds carry a buffer number in the low nibble.
            sample = 0x20,
            sampleDoneWithBuffer = 0x30,
            amp = sampleDoneWithBuffer
        }

        /// <summary>
        /// The low two bits of a sample packet's info byte.
        /// </summary>
        public enum SampleType
        {
            measurement,
            zeroCal,
            refCal,
            current = measurement,
            calibration = zeroCal,
            OBSERVATION = measurement
        }

        /// <summary>
        /// Codes of the values and commands, sent as the request of a control transfer or as the
        /// operation byte of a set packet. A value is read back with the code that writes it.
        /// </summary>
        public enum Operation : byte
        {
            setMainFineResistorOffset = 0x01,
            setMainCoarseResistorOffset,
            setUsbFineResistorOffset,
            setUsbCoarseResistorOffset,
            setAuxFineResistorOffset,
            setAuxCoarseResistorOffset,
            setFactoryMainFineResistorOffset,
            setFactoryMainCoarseResistorOffset,
            setFactoryUsbFineResistorOffset,
            setFactoryUsbCoarseResistorOffset,
            setFactoryAuxFineResistorOffset,
            setFactoryAuxCoarseResistorOffset,
            setMainFineScale,
            setMainCoarseScale,
            setUSBFineScale,
            setUSBCoarseScale,
            setAuxFineScale,
            setAuxCoarseScale,
            SetMainFineZeroOffset,
            SetMainCoarseZeroOffset,
            SetUSBFineZeroOffset,
            SetUSBCoarseZeroOffset,
            setAuxFineZeroOffset,
            setAuxCoarseZeroOffset,
            setTemperatureLimit,
            setPowerupTime,
            setUsbPassthroughMode,
            setHVVoltageChannel,
            setHVMainVoltage,
            setMainVoltage,
            SetHVRunCurrentLimit,
            SetHVPowerUpCurrentLimit,
            setRunTimeCurrentLimitLow,
            setRunTimeCurrentLimitHigh,
            setPowerUpCurrentLimitLow,
            setPowerUpCurrentLimitHigh,
            dacCalLow,
            dacCalHigh,
            SetSerialNumber,
            FirmwareVersion,
            ProtocolVersion,
            HardwareModel,
            HardwareRevision,
            setCalibrationOnlyMode,
            setMainFineDynamicGain,
            setMainCoarseDynamicGain,
            setUsbDynamicGain,
            setSampleMode,
            SetMomentaryCurrentLimit,
            ManualDac,
            calibrate,
            resetDevice,
            sendStatus,
            stop,
            resetToBootloader,
            Handshake,
            getNonVolatileSettings,
            Values,
            FirmwareInfo,
            LVStatus,
            Measurements,

            setMainResistorOffsetFine = setMainFineResistorOffset,
            setMainResistorOffsetCoarse = setMainCoarseResistorOffset,
            setUsbResistorOffsetFine = setUsbFineResistorOffset,
            setUsbResistorOffsetCoarse = setUsbCoarseResistorOffset,
            setAuxResistorOffsetFine = setAuxFineResistorOffset,
            setAuxResistorOffsetCoarse = setAuxCoarseResistorOffset,
            MainFineZeroOffset = SetMainFineZeroOffset,
            MainCoarseZeroOffset = SetMainCoarseZeroOffset,
            USBFineZeroOffset = SetUSBFineZeroOffset,
            USBCoarseZeroOffset = SetUSBCoarseZeroOffset,
            // One channel selector: 0 main, 1 aux.
            setUsbVoltageChannel = setHVVoltageChannel,
            setVoltageChannel = setHVVoltageChannel,
            setAuxVoltageChannel = setHVVoltageChannel,
            setHVRunTimeCurrentLimit = SetHVRunCurrentLimit,
            setHVPowerUpCurrentLimit = SetHVPowerUpCurrentLimit,
            setManualDacCalOffset = dacCalLow,
            setManualDacCalGainReg = dacCalHigh
        }

        /// <summary>
        /// One reading of the three currents and the voltage.
        /// </summary>
        public struct Observation
        {
            public short mainCurrent;
            public short usbCurrent;
            public short auxCurrent;
            public ushort mainVoltage;
        }

        /// <summary>
        /// The status packet. The fields are in packet order, and a field's width is what
        /// DataFileOperator.writeField writes for its type (a float takes one byte), so the same
        /// layout is the wire packet (up to its checksum) and the status block of a .pt5 file. The
        /// scales and zero offsets after the checksum are read one by one on the USB protocol.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct StatusPacket
        {
            public byte length;
            public PacketType type;
            public byte firmwareVersion;
            public byte protocolVersion;
            public Observation fineObs;
            public Observation coarseObs;
            public byte mainVoltageSetting;
            public byte leds;
            public byte pmStatus;
            public ushort runtimeCurrentLimit;
            public sbyte mainFineResistorOffset;
            public ushort serialNumber;
            public byte sampleRate;
            public ushort powerupCurrentLimit;
            public byte powerupTime;
            public UsbPassthroughMode usbPassthroughMode;
            public byte measurementDataset;
            public float temperatureLimit;
            public sbyte factoryMainFineResistorOffset;
            public sbyte factoryUsbFineResistorOffset;
            public sbyte factoryAuxFineResistorOffset;
            public sbyte usbFineResistorOffset;
            public sbyte auxFineResistorOffset;
            public ushort usbVoltage;
            public ushort auxVoltage;
            public byte hardwareRevision;
            public ushort dacCalLow;
            public sbyte mainCoarseResistorOffset;
            public sbyte usbCoarseResistorOffset;
            public sbyte auxCoarseResistorOffset;
            public sbyte factoryMainCoarseResistorOffset;
            public sbyte factoryUsbCoarseResistorOffset;
            public sbyte factoryAuxCoarseResistorOffset;
            public ushort dacCalHigh;
            public int HVmainVoltageSetting;
            public byte hardwareModel;
            public byte reserved;
            public byte checksum;
            public uint mainFineScale;
            public uint mainCoarseScale;
            public uint usbFineScale;
            public uint usbCoarseScale;
            public uint auxFineScale;
            public uint auxCoarseScale;
            public short mainFineZeroOffset;
            public short mainCoarseZeroOffset;
            public short USBFineZeroOffset;
            public short USBCoarseZeroOffset;
            public short AuxFineZeroOffset;
            public short auxCoarseZeroOffset;
        }

        /// <summary>
        /// Payload of the measurement status packet, in packet order from byte 3.
        /// </summary>
        public struct measurementsStatusPacket
        {
            public ushort MainVoltage;
            public ushort usbVoltage;
            public ushort auxVoltage;
            public int MainHvVoltageSetting;
            public byte InputPins;
        }

        public struct HandshakePacket
        {
            public byte leds;
        }

        public struct HvStatusPacket
        {
        }

        public struct FirmwareInformationPacket
        {
        }

        public struct ValuesPacket
        {
        }

        #endregion

        #region Lock

        static readonly object linkLock = new object();

        /// <summary>
        /// Holds the link for a sequence of requests and replies. The lock is re-entrant.
        /// </summary>
        public static void Lock()
        {
            Monitor.Enter(linkLock);
        }

        public static bool TryLock()
        {
            return Monitor.TryEnter(linkLock);
        }

        public static void Unlock()
        {
            Monitor.Exit(linkLock);
        }

        #endregion

        #region Devices

        [ThreadStatic]
        static uint lastError;
        static byte sequence;
        // The device file behind each open winusb interface.
        static readonly Dictionary<IntPtr, IntPtr> usbFiles = new Dictionary<IntPtr, IntPtr>();

        static bool IsUsb(IntPtr handle)
        {
            lock (usbFiles)
                return usbFiles.ContainsKey(handle);
        }

        static string[] DosDevices()
        {
            char[] names = new char[65536];
            uint count = Win32.QueryDosDevice(null, names, (uint)names.Length);
            return new string(names, 0, (int)count).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Device interface names of the USB-protocol monitors; the position is the instance number.
        /// </summary>
        static List<string> Interfaces()
        {
            return new List<string>(Array.FindAll(DosDevices(), name => name.EndsWith(InterfaceClass, StringComparison.OrdinalIgnoreCase)));
        }

        public static uint GetLastError()
        {
            return lastError;
        }

        /// <summary>
        /// Lists the monitors on COM ports: the port numbers and the serial numbers their status
        /// packets give.
        /// </summary>
        public static uint EnumerateDevices(uint[] ports, ushort[] serialNumbers, uint max)
        {
            uint count = 0;
            foreach (string name in DosDevices())
            {
                uint port;
                if (count >= max || !name.StartsWith("COM") || !uint.TryParse(name.Substring(3), out port))
                    continue;
                IntPtr handle = Open(port);
                if (handle == Win32.INVALID_HANDLE_VALUE)
                    continue;
                byte[] buf = new byte[128];
                if (SendSetPacket(handle, Operation.LVStatus, 0, 1) > 0 && GetPacket(handle, buf, 500) >= 28 && buf[1] == (byte)PacketType.MainStatus)
                {
                    ports[count] = port;
                    serialNumbers[count++] = ushort.Parse(Protocol.PickupSerialNumber(buf));
                }
                Close(handle);
            }
            return count;
        }

        /// <summary>
        /// Lists the USB-protocol monitors: their instance numbers and serial numbers.
        /// </summary>
        public static uint HVEnumerateDevices(uint[] instances, ushort[] serialNumbers, uint max)
        {
            List<string> names = Interfaces();
            uint count = 0;
            for (int i = 0; i < names.Count && count < max; i++)
            {
                // USB#VID_vvvv&PID_pppp#serial#{class}
                string[] parts = names[i].Split('#');
                ushort serial;
                if (parts.Length == 4 && ushort.TryParse(parts[2], out serial))
                {
                    instances[count] = (uint)i;
                    serialNumbers[count++] = serial;
                }
            }
            return count;
        }

        public static uint GetDeviceCount(int max)
        {
            uint[] ports = new uint[max];
            ushort[] serialNumbers = new ushort[max];
            return Math.Min((uint)max, EnumerateDevices(ports, serialNumbers, (uint)max) + HVEnumerateDevices(ports, serialNumbers, (uint)max));
        }

        public static IntPtr Open(uint port)
        {
            return Win32.CreateFile(@"\\.\COM" + port, Win32.GENERIC_READ | Win32.GENERIC_WRITE, 0, IntPtr.Zero, Win32.OPEN_EXISTING,
                Win32.FILE_ATTRIBUTE_NORMAL | Win32.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
        }

        /// <summary>
        /// Opens a USB-protocol monitor by instance number. Returns its winusb interface handle and
        /// gives the device file handle in fileHandle.
        /// </summary>
        public static IntPtr HVPM_Open(uint instance, ref IntPtr fileHandle)
        {
            List<string> names = Interfaces();
            if (instance >= names.Count)
                return Win32.INVALID_HANDLE_VALUE;
            IntPtr file = Win32.CreateFile(@"\\?\" + names[(int)instance], Win32.GENERIC_READ | Win32.GENERIC_WRITE, 0, IntPtr.Zero,
                Win32.OPEN_EXISTING, Win32.FILE_ATTRIBUTE_NORMAL | Win32.FILE_FLAG_OVERLAPPED, IntPtr.Zero);
            IntPtr usb;
            if (file == Win32.INVALID_HANDLE_VALUE)
                return file;
            if (!Win32.WinUsb_Initialize(file, out usb))
            {
                Win32.CloseHandle(file);
                return Win32.INVALID_HANDLE_VALUE;
            }
            lock (usbFiles)
                usbFiles[usb] = file;
            fileHandle = file;
            return usb;
        }

        public static bool Close(IntPtr handle)
        {
            IntPtr file;
            bool usb;
            lock (usbFiles)
            {
                usb = usbFiles.TryGetValue(handle, out file);
                usbFiles.Remove(handle);
            }
            if (!usb)
                return Win32.CloseHandle(handle);
            Win32.WinUsb_Free(handle);
            return Win32.CloseHandle(file);
        }

        /// <summary>
        /// Drops the data waiting to be read.
        /// </summary>
        public static bool Purge(IntPtr handle)
        {
            if (IsUsb(handle))
                return Win32.WinUsb_FlushPipe(handle, InPipe);
            return Win32.PurgeComm(handle, 0x0F);
        }

        #endregion

        #region Framed packets

        /// <summary>
        /// Reads into buf at offset, waiting up to timeout ms. After a timeout GetLastError says
        /// ERROR_IO_PENDING.
        /// </summary>
        static int Read(IntPtr handle, byte[] buf, int offset, int count, uint timeout)
        {
            IntPtr overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32.OVERLAPPED)));
            IntPtr done = Win32.CreateEvent(IntPtr.Zero, true, false, IntPtr.Zero);
            GCHandle pinned = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(new Win32.OVERLAPPED { hEvent = done }, overlapped, false);
                IntPtr at = Marshal.UnsafeAddrOfPinnedArrayElement(buf, offset);
                uint read;
                bool ok = IsUsb(handle) ? Win32.WinUsb_ReadPipe(handle, InPipe, at, (uint)count, out read, overlapped)
                    : Win32.ReadFile(handle, at, (uint)count, out read, overlapped);
                bool timedOut = false;
                if (!ok && Win32.GetLastError() == Win32.ERROR_IO_PENDING)
                {
                    timedOut = Win32.WaitForSingleObject(done, timeout) != Win32.WAIT_OBJECT_0;
                    if (timedOut)
                        Win32.CancelIo(handle);
                    ok = Win32.GetOverlappedResult(handle, overlapped, out read, true);
                }
                if (!ok && timedOut)
                    Win32.SetLastError(Win32.ERROR_IO_PENDING);
                lastError = ok ? 0 : (uint)Win32.GetLastError();
                return ok ? (int)read : 0;
            }
            finally
            {
                pinned.Free();
                Win32.CloseHandle(done);
                Marshal.FreeHGlobal(overlapped);
            }
        }

        /// <summary>
        /// Reads one packet into buf. A pipe transfer is one packet; from a port the length byte is
        /// read first and then the rest. Returns the bytes read, 0 when none came.
        /// </summary>
        public static int GetPacket(IntPtr handle, byte[] buf, uint timeout)
        {
            if (IsUsb(handle))
                return Read(handle, buf, 0, buf.Length, timeout);
            if (Read(handle, buf, 0, 1, timeout) == 0)
                return 0;
            int rest = Math.Min(buf[0], buf.Length - 1);
            return rest == 0 ? 1 : Read(handle, buf, 1, rest, timeout) + 1;
        }

        /// <summary>
        /// Writes a framed packet. Returns the bytes written, 0 on failure.
        /// </summary>
        public static int SendPacket(IntPtr handle, byte[] buf)
        {
            uint written;
            if (IsUsb(handle))
                return Win32.WinUsb_WritePipe(handle, OutPipe, buf, (uint)buf.Length, out written, IntPtr.Zero) ? (int)written : 0;
            IntPtr overlapped = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32.OVERLAPPED)));
            IntPtr done = Win32.CreateEvent(IntPtr.Zero, true, false, IntPtr.Zero);
            GCHandle pinned = GCHandle.Alloc(buf, GCHandleType.Pinned);
            try
            {
                Marshal.StructureToPtr(new Win32.OVERLAPPED { hEvent = done }, overlapped, false);
                bool ok = Win32.WriteFile(handle, pinned.AddrOfPinnedObject(), (uint)buf.Length, out written, overlapped);
                if (!ok && Win32.GetLastError() == Win32.ERROR_IO_PENDING)
                    ok = Win32.GetOverlappedResult(handle, overlapped, out written, true);
                return ok ? (int)written : 0;
            }
            finally
            {
                pinned.Free();
                Win32.CloseHandle(done);
                Marshal.FreeHGlobal(overlapped);
            }
        }

        /// <summary>
        /// A packet is valid when its length fits its type and its checksum is right. buf may be
        /// longer than the packet it starts with.
        /// </summary>
        public static bool IsValidPacket(byte[] buf)
        {
            if (buf == null || buf.Length == 0 || buf[0] + 1 > buf.Length)
                return false;
            byte[] packet = new byte[buf[0] + 1];
            Array.Copy(buf, packet, packet.Length);
            return Protocol.ValidPacketLength(packet) && Protocol.VerifyChecksum(packet);
        }

        static byte[] Frame(PacketType type, params byte[] payload)
        {
            byte[] packet = new byte[payload.Length + 4];
            packet[0] = (byte)(packet.Length - 1);
            packet[1] = (byte)type;
            packet[2] = sequence++;
            payload.CopyTo(packet, 3);
            packet[packet.Length - 1] = Protocol.CalcChecksum(packet, packet.Length - 1);
            return packet;
        }

        /// <summary>
        /// Sends the operation with a value of length bytes (1 to 4, low byte first) in a set packet.
        /// </summary>
        public static int SendSetPacket(IntPtr handle, Operation op, int value, int length)
        {
            byte[] payload = new byte[1 + length];
            payload[0] = (byte)op;
            for (int i = 0; i < length; i++)
                payload[1 + i] = (byte)(value >> (8 * i));
            return SendPacket(handle, Frame(PacketType.set, payload));
        }

        /// <summary>
        /// Sets a value on the device: a control request on the USB protocol, a set packet otherwise.
        /// Returns 0 on failure.
        /// </summary>
        public static int SendSetPacket(Device d, Operation op, int value, int length)
        {
            if (d._HVPMProtcol)
                return PM_SendUSBPacket(d, op, value, length, false)[0];
            return SendSetPacket(d._handle, op, value, length);
        }

        /// <summary>
        /// Sends the operation and returns the answer in buf: the value's bytes on the USB protocol,
        /// the reply packet otherwise (length byte 0 when none came).
        /// </summary>
        public static byte[] SendSetPacket(Device d, Operation op, int value, int length, ref byte[] buf)
        {
            if (d._HVPMProtcol)
                return buf = PM_SendUSBPacket(d, op, value, length, true);
            buf = new byte[128];
            if (SendSetPacket(d._handle, op, value, length) == 0 || GetPacket(d._handle, buf, d.DEFAULT_TIMEOUT) == 0)
                buf[0] = 0;
            return buf;
        }

        /// <summary>
        /// Starts sampling: maxTime samples, calibrating every calTime.
        /// </summary>
        public static int SendStartPacket(IntPtr handle, uint maxTime, ushort calTime)
        {
            return SendPacket(handle, Frame(PacketType.start, (byte)maxTime, (byte)(maxTime >> 8), (byte)(maxTime >> 16), (byte)(maxTime >> 24),
                (byte)calTime, (byte)(calTime >> 8)));
        }

        public static uint SendStopPacket(IntPtr handle)
        {
            return (uint)SendPacket(handle, Frame(PacketType.stop));
        }

        public static int SendResetToBootloader(IntPtr handle)
        {
            return SendSetPacket(handle, Operation.resetToBootloader, 0, 1);
        }

        #endregion

        #region Packet contents

        /// <summary>
        /// Fills the fields of a boxed packet struct in order from buf at offset, with the widths
        /// DataFileOperator.writeField uses; fields past the end of buf stay 0, fields of other
        /// types are skipped. Returns the offset after the last field.
        /// </summary>
        static int ReadFields(object box, byte[] buf, int offset)
        {
            foreach (FieldInfo field in box.GetType().GetFields())
            {
                Type t = field.FieldType;
                if (t == typeof(Observation))
                {
                    object inner = field.GetValue(box);
                    offset = ReadFields(inner, buf, offset);
                    field.SetValue(box, inner);
                    continue;
                }
                int size = t == typeof(ushort) || t == typeof(short) ? 2 : t == typeof(uint) || t == typeof(int) ? 4
                    : t == typeof(byte) || t == typeof(sbyte) || t == typeof(float) || t.IsEnum ? 1 : 0;
                if (size == 0)
                    continue;
                if (offset + size > buf.Length)
                    break;
                object value;
                if (t == typeof(ushort))
                    value = BitConverter.ToUInt16(buf, offset);
                else if (t == typeof(short))
                    value = BitConverter.ToInt16(buf, offset);
                else if (t == typeof(uint))
                    value = BitConverter.ToUInt32(buf, offset);
                else if (t == typeof(int))
                    value = BitConverter.ToInt32(buf, offset);
                else if (t == typeof(sbyte))
                    value = (sbyte)buf[offset];
                else if (t == typeof(float))
                    value = (float)buf[offset];
                else if (t.IsEnum)
                    value = Enum.ToObject(t, buf[offset]);
                else
                    value = buf[offset];
                field.SetValue(box, value);
                offset += size;
            }
            return offset;
        }

        /// <summary>
        /// Reads a status packet from the device, or the status block of a data file.
        /// </summary>
        public static StatusPacket MakeStatusPacket(byte[] buf)
        {
            object status = new StatusPacket();
            ReadFields(status, buf, 0);
            return (StatusPacket)status;
        }

        public static measurementsStatusPacket makeMeasurementPacket(byte[] buf)
        {
            object measurements = new measurementsStatusPacket();
            ReadFields(measurements, buf, 3);
            return (measurementsStatusPacket)measurements;
        }

        /// <summary>
        /// Number of 8-byte observations in a sample packet. They start after a 5-byte header (6 for
        /// the 0x30 kind); the checksum ends the packet, from protocol 16 on after the high byte of
        /// the drop count in the 0x20 kind.
        /// </summary>
        public static uint NumObs(byte[] packet, byte protocolVersion)
        {
            int kind = packet[1] & 0xF0;
            int header = kind == (int)PacketType.sampleDoneWithBuffer ? 6 : 5;
            int trailer = kind == (int)PacketType.sample && protocolVersion >= 16 ? 2 : 1;
            return (uint)Math.Max(0, (packet[0] + 1 - header - trailer) / 8);
        }

        #endregion

        #region USB protocol

        static bool Control(IntPtr handle, byte requestType, Operation op, int value, byte[] data)
        {
            Win32.WINUSB_SETUP_PACKET setup = new Win32.WINUSB_SETUP_PACKET
            {
                RequestType = requestType,
                Request = (byte)op,
                Value = (ushort)value,
                Index = (ushort)(value >> 16),
                Length = (ushort)(data == null ? 0 : data.Length)
            };
            uint transferred;
            return Win32.WinUsb_ControlTransfer(handle, setup, data, setup.Length, out transferred, IntPtr.Zero);
        }

        /// <summary>
        /// Writes a value (read false): the first byte of the answer is 1 when the device took it.
        /// Reads a value (read true): the answer is its length bytes, low byte first, zeros when the
        /// device did not answer.
        /// </summary>
        public static byte[] PM_SendUSBPacket(Device d, Operation op, int value, int length, bool read)
        {
            byte[] buf = new byte[Math.Max(1, length)];
            if (read)
            {
                if (!Control(d._handle, RequestIn, op, 0, buf))
                    Array.Clear(buf, 0, buf.Length);
            }
            else
                buf[0] = (byte)(Control(d._handle, RequestOut, op, value, null) ? 1 : 0);
            return buf;
        }

        /// <summary>
        /// Starts sampling on the bulk pipe: maxTime samples (all ones for no limit), calibrating
        /// every calTime.
        /// </summary>
        public static bool PM_SendUSBStartPacket(Device d, Operation op, ushort calTime, uint maxTime)
        {
            return Control(d._handle, RequestOut, op, calTime, BitConverter.GetBytes(maxTime));
        }

        public static bool PM_SendStopPacket(IntPtr handle)
        {
            return Control(handle, RequestOut, Operation.stop, 0, null);
        }

        public static bool SendUSBStopPacket(Device d)
        {
            return PM_SendStopPacket(d._handle);
        }

        public static bool PM_USBResetToBootloader(Device d)
        {
            return Control(d._handle, RequestOut, Operation.resetToBootloader, 0, null);
        }

        /// <summary>
        /// Reads one bulk transfer into the pinned buffer and copies it to buf. Returns transferred
        /// plus the bytes read.
        /// </summary>
        public static uint PM_GetBulkData(Device d, ref byte[] buf, byte pipe, int length, uint transferred, GCHandle pinnedBuffer)
        {
            uint read;
            if (!Win32.WinUsb_ReadPipe(d._handle, pipe, pinnedBuffer.AddrOfPinnedObject(), (uint)length, out read, IntPtr.Zero))
                read = 0;
            Marshal.Copy(pinnedBuffer.AddrOfPinnedObject(), buf, 0, (int)Math.Min(read, (uint)buf.Length));
            return transferred + read;
        }

        /// <summary>
        /// The same as an overlapped transfer: waits up to the device's packet timeout on the
        /// overlapped event.
        /// </summary>
        public static uint PM_GetBulkData(Device d, ref byte[] buf, byte pipe, uint length, uint transferred, GCHandle pinnedBuffer,
            GCHandle Overlap, NativeOverlapped Over)
        {
            uint read;
            IntPtr overlapped = Overlap.AddrOfPinnedObject();
            if (!Win32.WinUsb_ReadPipe(d._handle, pipe, pinnedBuffer.AddrOfPinnedObject(), length, out read, overlapped))
            {
                read = 0;
                if (Win32.GetLastError() == Win32.ERROR_IO_PENDING)
                {
                    if (Win32.WaitForSingleObject(Over.EventHandle, d._packetTimeout) != Win32.WAIT_OBJECT_0)
                        Win32.CancelIo(d._handle);
                    if (!Win32.GetOverlappedResult(d._handle, overlapped, out read, true))
                        read = 0;
                }
            }
            Marshal.Copy(pinnedBuffer.AddrOfPinnedObject(), buf, 0, (int)Math.Min(read, (uint)buf.Length));
            return transferred + read;
        }

        #endregion
    }
}
