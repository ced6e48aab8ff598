/*
 * Implements the device connection states using the state pattern. A Device holds one State object
 * and routes commands and packet reads to it, and each state decides what those calls do. State
 * supplies the read result codes, shared close, purge and send helpers, and default commands that
 * report success without sending anything. Disconnect and Stopped are per-class singletons
 * obtained through Instance(). Disconnect.Open turns a path into a device number, opens it and
 * moves the device to Stopped, where configuration and query packets are sent through pmapi and a
 * successful Start moves on to Ready. Close, called in any state, tears down the pipes under
 * pmapi's lock and returns the device to Disconnect.
 */
using System.Windows.Forms;
using System;
using System.Threading;
using System.Timers;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using System.Runtime.ConstrainedExecution;
using System.Xml.Serialization;
using MathNet.Numerics.LinearAlgebra;

namespace PowerTool
{
    #region State

    /// <summary>
    /// Base for every connection state. Subclasses override only the commands that are legal in
    /// that state. A command left unoverridden returns true with no packet sent, so a caller cannot
    /// tell from the result alone that the command was ignored. Each instance prepares its own
    /// OVERLAPPED record and event when it is constructed.
    /// </summary>
    public abstract class State
    {
        #region Constants

        /// <summary>
        /// Read methods return a byte count above zero on success. Zero and the negative codes
        /// below report why no usable packet came back, so callers must test for count &lt;= 0
        /// before touching the buffer.
        /// </summary>
        public const int READ_NULL = 0;		// read null packet as a normal response
        public const int READ_TIMEOUT = -1;		// read has timed out before receiving a packet
        public const int READ_CANCELIO = -2;		// CancelIO was called, data validity unknown
        public const int READ_EXCEPTION = -3;		// exception occurred within read method
        public const int READ_CSERROR = -4;		// checksum error within packet
        public const int READ_ERR_PK_TYPE = -5;		// Received an error packet
        public const int READ_UNRECOGNIZED = -6;		// an unrecognized response was received
        public const int STATUS_RECEIVED = -7;		// a status packet was recieved
        public const int IN_SAMPLE_SEQ_ERR = -8;		// OBSOLETE - calibrate was NAKed because it detected a sampling sequence was in progress
        public const int NOT_AT_VOLTAGE = -9;		// OBSOLETE - calibrate was NAKed because the voltage is not within 2% of the requested voltage
        public const int TEMP_CHANGED = -10;		// OBSOLETE - calibration was NAKed because the temperature has changed by more than 2.5C since last calibration
        public const int MEASUREMENT_COUNT = -11;		// OLD FW - calibration was NAKed because the device is measuring too quickly for the OLD FW to handle
         //device SASemeSetNull uses the PM_StopSampling command which was intended for FW rev 5 and 6.
         public const int SETNULL_RTN_FALSE = -12;      // PM_StopSampling sends a packet waiting for a response.  If it gets the wrong response it does not check to see if there is another response it is actually looking for.
         //The FW on the device always emits a packet before acknowleding the PM_StopSampling, but this can be confused for a reply

        public const int INVALID_PACKET_LENGTH = -13;

        /// <summary>
        /// Matches the largest packet a single length byte can describe: a length byte of 255 plus
        /// the length byte itself gives 256 bytes.
        /// </summary>
        public const int BUF_MAX = 256;		// max bytes per packet
        public const int BUF_MAX_COM = 4096;    // max bytes per packet COM
        #endregion

        #region Default Behaviours

        /// <summary>
        /// Forwards only calibration reference and zero packets to the device's engine and ignores
        /// every other type, so a caller can pass any packet it has read.
        /// </summary>
        public void DoCalibration(Device d, byte[] packet, PacketType type)
        {
            if(type == PacketType.CalibRef || type == PacketType.CalibZero)
                d._engine.ProcessPacket(packet);
        }

        #endregion

        /// <summary>
        /// Disconnect and Stopped are only built through Instance(), so for them this setup runs
        /// once per class.
        /// </summary>
        protected State()
        {
            PrepareForOverlappedTransfer(ref overlapped, ref EventObject);
        }

        #region Private Data and Methods

        /// <summary>
        /// The per-state overlapped record and its event handle are filled in by
        /// PrepareForOverlappedTransfer from the constructor. Field initializers run before the
        /// constructor body, so the record already exists when it is passed by ref.
        /// </summary>
        Win32.OVERLAPPED overlapped = new Win32.OVERLAPPED();
        IntPtr EventObject = IntPtr.Zero;
        /// <summary>
        /// Creates an auto-reset event that starts signalled (the false and true arguments of
        /// CreateEvent) and attaches it to the record with a zero file offset. Any exception is
        /// swallowed, which leaves the event handle at its previous value, IntPtr.Zero on first
        /// use.
        /// </summary>
        internal void PrepareForOverlappedTransfer(ref Win32.OVERLAPPED overlapped, ref IntPtr eventObject)
        {
            try
            {
                eventObject = Win32.CreateEvent(IntPtr.Zero, false, true, IntPtr.Zero);
                overlapped.Offset = 0;
                overlapped.OffsetHigh = 0;
                overlapped.hEvent = eventObject;
            }
            catch (System.Exception) { }

        }

        /// <summary>
        /// Ends a transfer by closing the whole handle through pmapi.Close, not by cancelling only
        /// the pending request. Exceptions are swallowed, so the read-failure path that calls it
        /// never throws from here.
        /// </summary>
        internal void CancelTransfer(IntPtr handle)
        {
            try
            {
                pmapi.Close(handle);
                return;
            }
            catch (System.Exception) { }
        }

        /// <summary>
        /// Lets a state switch the device to another state; it only forwards to Device.ChangeState.
        /// </summary>
        public void ChangeState(Device d, State s) { d.ChangeState(s); }

        /// <summary>
        /// The implementations shown return a positive byte count with buf holding the packet, or
        /// zero or a negative READ_ code with buf set to null.
        /// </summary>
        public abstract int ReadPacket(Device d, ref byte[] buf, int timeout);
        /// <summary>
        /// A variant that reads into a caller-supplied buffer. The implementations shown copy that
        /// buffer into buf on success and make no length or checksum check.
        /// </summary>
        public abstract int ReadUSBPacket(Device d, ref byte[] buf, byte[] mybuf, uint transferred, int timeout, GCHandle pinnedBuffer, GCHandle Overlap, NativeOverlapped Over);

        #endregion

        #region Public Methods

        /// <summary>
        /// Runs under pmapi's global lock, which the finally block releases even if a pipe call
        /// throws. Returns true only when the device was open, but moves it to Disconnect either
        /// way, so Close also forces the state back after a failed open.
        /// </summary>
        public bool Close(Device d)
        {
            try
            {
                pmapi.Lock();
                if (d.IsOpened)
                {
                    // The branch depends on the decimal text of the handle value. More than six
                    // digits, such as 1234567, takes the WinUSB pipe teardown; a short value such
                    // as 1234 only has its stored handles reset.
                    if (d._handle.ToString().Length > 6)
                    {
                        // Endpoint 0x01 is the host-to-device pipe and 0x81 the device-to-host
                        // pipe, because the high bit of a USB endpoint address marks IN. Output is
                        // flushed and aborted and outstanding I/O is cancelled before both pipes
                        // are reset, so no transfer is still running when the handle is marked
                        // invalid.
                        Win32.WinUsb_FlushPipe(d._handle, 0x01);
                        Win32.WinUsb_AbortPipe(d._handle, 0x01);
                        Win32.CancelIo(d._handle);
                        Win32.WinUsb_ResetPipe(d._handle, 0x81);
                        Win32.WinUsb_ResetPipe(d._handle, 0x01);
                        d._handle = Win32.INVALID_HANDLE_VALUE;
                        if (d._serialHandle != Win32.INVALID_HANDLE_VALUE)
                            d._serialHandle = Win32.INVALID_HANDLE_VALUE;
                    }
                    else
                    {
                        // Short handle values get no pipe calls; both stored handles are simply
                        // set to INVALID_HANDLE_VALUE before the state change.
                        try
                        {
                            d._serialHandle = Win32.INVALID_HANDLE_VALUE;
                            d._handle = Win32.INVALID_HANDLE_VALUE;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.Message);
                        }
                    }
                    d.ChangeState(Disconnect.Instance());
                    return true;
                }
                d.ChangeState(Disconnect.Instance());
                return false;
            }
            finally
            {
                pmapi.Unlock();
            }
        }

        /// <summary>
        /// Discards whatever the driver has queued for this handle. Open and Start call it first,
        /// so data left over from before is not read after the command that follows.
        /// </summary>
        public bool Purge(Device d)
        {
            return pmapi.Purge(d._handle);
        }

        /// <summary>
        /// Sends an already built packet and treats a nonzero result from pmapi.SendPacket as
        /// success. The buffer is passed by ref but is not reassigned here.
        /// </summary>
        public bool SendPacket(Device d, ref byte[] buf)
        { return pmapi.SendPacket(d._handle, buf) != 0; }

        #endregion
        #region High Level Commands
        /// <summary>
        /// Defaults for every high-level command: each returns true and sends nothing, and
        /// fillStatusPacket returns its argument unchanged. Stopped overrides most of these with
        /// real packets, while Disconnect overrides only Open and ResetDevice.
        /// </summary>
        public virtual bool Open(Device d, string path) { return true; }
        public virtual bool SetVout(Device d, int Vout) { return true; }
        public virtual bool SetHvVout(Device d, int Vout) { return true; }
        public virtual bool getValue(Device d, pmapi.Operation op, ref byte[] buf) { return true; }
        public virtual bool SetManualDAC(Device d, ushort val) { return true; }
        public virtual bool SetPowerUpTime(Device d, byte val) { return true; }
        public virtual bool SendCalibrate(Device d, byte val) { return true; }
        public virtual bool SetPowerUpCurrentLimitHigh(Device d, byte val) { return true; }
        public virtual bool SetPowerUpCurrentLimitLow(Device d, byte val) { return true; }
        public virtual bool SetHVRunTimeCurrentLimit(Device d, ushort val) { return true; }
        public virtual bool setHVPowerUpCurrentLimit(Device d, ushort val) { return true; }
        public virtual bool SetRunTimeCurrentLimitHigh(Device d, byte val) { return true; }
        public virtual bool SetRunTimeCurrentLimitLow(Device d, byte val) { return true; }
        public virtual bool SetUsbPassthroughMode(Device d, UsbPassthroughMode val) { return true; }
        public virtual bool SetCalibrationOnlyMode(Device d, CalibrationOnlyMode val) { return true; }
        public virtual bool SetDynamicGain(Device d, short val, DynamicGainChannel chan) { return true; }
        public virtual bool SetMainVoltageChannel(Device d) { return true; }
        public virtual bool SetAuxVoltageChannel(Device d) { return true; }
        public virtual bool getHardwareModel(Device d) { return true; }
        public virtual bool SetUSBVoltageChannel(Device d) { return true; }
        public virtual bool SetMainResistorOffsetFine(Device d, sbyte val) { return true; }
        public virtual bool SetUsbResistorOffsetFine(Device d, sbyte val) { return true; }
        public virtual bool SetAuxResistorOffsetFine(Device d, sbyte val) { return true; }
        public virtual bool SetMainResistorOffsetCoarse(Device d, sbyte val) { return true; }
        public virtual bool SetFanTempLimit(Device d, short val) { return true; }
        public virtual bool SetUsbResistorOffsetCoarse(Device d, sbyte val) { return true; }
        public virtual bool SetAuxResistorOffsetCoarse(Device d, sbyte val) { return true; }
        public virtual bool SetMainFineScale(Device d, int val) { return true; }
        public virtual bool SetMainCoarseScale(Device d, int val) { return true; }
        public virtual bool setUsbFineScale(Device d, int val) { return true; }
        public virtual bool setUsbCoarseScale(Device d, int val) { return true; }
        public virtual bool setAuxFineScale(Device d, int val) { return true; }
        public virtual bool SetAuxCoarseScale(Device d, int val) { return true; }
        public virtual bool SetMainFineZeroOffset(Device d, Int16 val) { return true; }
        public virtual bool SetMainCoarseZeroOffset(Device d, Int16 val) { return true; }
        public virtual bool SetUSBFineZeroOffset(Device d, Int16 val) { return true; }
        public virtual bool SetUSBCoarseZeroOffset(Device d, Int16 val) { return true; }
        public virtual bool setAuxFineZeroOffset(Device d, Int16 val) { return true; }
        public virtual bool setAuxCoarseZeroOffset(Device d, Int16 val) { return true; }
        public virtual bool Calibration(Device d) { return true; }
        public virtual bool Start(Device d, uint maxtime, ushort calctime) { return true; }
        public virtual bool Stop(Device d) { return true; }
        public virtual bool SetNull(Device d) { return true; }
        public virtual bool GetHandshake(Device d) { return true; }
        public virtual bool GetNonVolatile(Device d) { return true; }
        public virtual bool GetValues(Device d) { return true; }
        public virtual bool GetFirmwareInfo(Device d) { return true; }
        public virtual bool GetLVStatus(Device d) { return true; }
        public virtual bool GetMeasurements(Device d) { return true; }
        public virtual bool ResetDevice(Device d) { return true; }
        public virtual bool SetHvProtocol(Device d) { return true; }
        public virtual bool SetDACCalLow(Device d, int value) { return true; }
        public virtual bool SetDACCalHigh(Device d, int value) { return true; }
        public virtual pmapi.StatusPacket fillStatusPacket(Device d, pmapi.StatusPacket _statusPacket) { return _statusPacket; }
        #endregion
    }

    #endregion
     
    #region Disconnect
    /// <summary>
    /// State of a device with no open handle. Reads yield nothing, and apart from ResetDevice the
    /// only working command is Open, which leaves this state when it succeeds.
    /// </summary>
    public class Disconnect : State
    {
        /// <summary>
        /// Each state class declares its own _instance, so Disconnect and Stopped keep separate
        /// singletons. Because the field is volatile, a value stored inside the lock is visible to
        /// threads that read it afterwards.
        /// </summary>
        protected static volatile State _instance;

        #region Constants

        #endregion

        #region Private Data Members

        #endregion

        #region Constructors

        /// <summary>
        /// Protected, so other classes obtain this state through Instance().
        /// </summary>
        protected Disconnect() { }

        #endregion

        #region Singleton Accessor Methods

        /// <summary>
        /// Creates the singleton on the first call under a lock on the type object, so two threads
        /// calling at the same moment still share one instance.
        /// </summary>
        public new static State Instance()
        {
            lock (typeof(Disconnect))
            {
                if (_instance == null)
                    _instance = new Disconnect();
            }
            return _instance;
        }

        #endregion

        #region State Functionality

        #region Low Level Commands

        /// <summary>
        /// With no handle, the read returns READ_NULL (zero) at once with buf null instead of
        /// waiting out the timeout.
        /// </summary>
        public override int ReadPacket(Device d, ref byte[] buf, int timeout)
        {
            buf = null;
            return 0;
        }

        /// <summary>
        /// Like ReadPacket, returns zero and a null buf immediately.
        /// </summary>
        public override int ReadUSBPacket(Device d, ref byte[] buf, byte[] mybuf, uint transferred, int timeout, GCHandle pinnedBuffer, GCHandle Overlap, NativeOverlapped Over)
        {
            buf = null;
            return 0;
        }

        #endregion

        /// <summary>
        /// Refuses a second open on a device that is already open. Otherwise it builds a device
        /// number from the path and tries the two open methods in turn.
        /// </summary>
        public override bool Open(Device d, string path)
        {
            if (d.IsOpened)
            {
                Log.WriteLine("(Error) Already open one device.");
                return false;
            }
            uint value = 0;
            // Collects every decimal digit in the path, in order, and ignores all other
            // characters. "USB12" gives 12, "a1b2" also gives 12, and a path with no digits gives
            // 0.
            for (int i = 0; i < path.Length; i++)
            {
                if (path[i] >= '0' && path[i] <= '9')
                    value = value * 10 + (uint)(path[i] - '0');
            }
            // When the direct open returns INVALID_HANDLE_VALUE, the same number is tried through
            // HVPM_Open, which also hands back a serial handle. _HVPMProtcol is set on this path
            // whether or not the second open succeeds.
            d._handle = pmapi.Open(value);
            if (d._handle == Win32.INVALID_HANDLE_VALUE)        //Try Opening:  Serial port emulation
            {
                IntPtr sH = Win32.INVALID_HANDLE_VALUE;
                d._handle = pmapi.HVPM_Open(value, ref sH);
                d._serialHandle = sH;
                d._HVPMProtcol = true;

            }
            // The device moves to Stopped before UpdateStatus runs. Any command that UpdateStatus
            // routes through the current state therefore reaches Stopped's implementations, not
            // Disconnect's do-nothing defaults.
            if (d.IsOpened)
            {
                Purge(d);
                ChangeState(d, Stopped.Instance());

                d.UpdateStatus(pmapi.PacketType.oldStatus);
            }

            // Success is judged by IsOpened after both attempts, whichever open call produced the
            // handle.
            return d.IsOpened;
        }

        /// <summary>
        /// A reset packet can be sent even from this state, using the same operation, value and
        /// size as Stopped.ResetDevice.
        /// </summary>
        public override bool ResetDevice(Device d)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.resetDevice, 0, 1) != 0;
        }

        #endregion
    }

    #endregion

    #region Stopped

    /// <summary>
    /// State of an open device that is not sampling. It sends configuration and query packets
    /// through pmapi, reads and checks replies, and moves to Ready when Start succeeds.
    /// </summary>
    public class Stopped : State
    {
        protected static volatile State _instance;
        protected Stopped() { }

        /// <summary>
        /// The same lazily created, lock-guarded singleton as Disconnect.Instance, with its own
        /// _instance field.
        /// </summary>
        public new static State Instance()
        {
            lock (typeof(Stopped))
            {
                if (_instance == null)
                    _instance = new Stopped();
            }
            return _instance;
        }

        #region State functionality

        #region Low Level Commands

        /// <summary>
        /// Reads one packet into a BUF_MAX scratch buffer and returns a trimmed copy. A checked
        /// packet returns its length, and a read still pending when the timeout passes returns
        /// READ_TIMEOUT. Any other failure closes the handle and returns READ_CANCELIO, and a bad
        /// checksum returns READ_CSERROR.
        /// </summary>
        public override int ReadPacket(Device d, ref byte[] buf, int timeout)
        {
            byte[] localBuf = new byte[BUF_MAX];
            int count = (int)pmapi.GetPacket(d._handle, localBuf, (uint)timeout);
            if (buf != null)
                buf = null;
            // The error code is taken straight after GetPacket, before any other call can change
            // it.
            uint reason = pmapi.GetLastError();
            if (count > 0)
            {
                // The first byte of a packet holds its length without counting itself, so
                // localBuf[0]=5 gives a 6-byte packet. The BUF_MAX buffer holds any length byte.
                buf = new byte[localBuf[0] + 1];
                Array.Copy(localBuf, buf, localBuf[0] + 1);
            }

            else if (reason == (uint)Win32.Error.ERROR_IO_PENDING)
                count = READ_TIMEOUT;
            else
            {
                // Any failure other than a pending read is treated as a broken transfer and ended
                // by closing the handle.
                count = READ_CANCELIO;
                CancelTransfer(d._handle);                           // Abort this read
            }
            localBuf = null;

            // packet handling

            if (count <= 0)
            {
                buf = null;
                return count;
            }

            // The checksum is checked only when Protocol accepts the length. If the length is not
            // accepted, buf and the raw count from GetPacket come back unchanged and unchecked.
            // With a good checksum the count becomes the trimmed packet length.
            if (Protocol.ValidPacketLength(buf) == true)
            {
                if (!Protocol.VerifyChecksum(buf))
                {
                    count = READ_CSERROR;
                    buf = null;
                }
                else
                    count = buf.Length;
            }

            // post packet processing

            if (count <= 0)
            {
                // Both exits return the same count; this check only makes sure buf is null
                // whenever the result is not positive.
                buf = null;
                return count;
            }
            return count;
        }

        /// <summary>
        /// Reads straight into the caller's buffer and, on success, copies all of it. buf therefore
        /// always has mybuf.Length bytes, whatever count GetPacket returned, and no length or
        /// checksum check is made.
        /// </summary>
        public override int ReadUSBPacket(Device d, ref byte[] buf, byte[] mybuf, uint transferred, int timeout, GCHandle pinnedBuffer, GCHandle Overlap, NativeOverlapped Over)
        {
            int count = (int)pmapi.GetPacket(d._handle, mybuf,
                (uint)timeout);

            if (buf != null)
                buf = null;
            // The error code is read right after the read, as in ReadPacket, and compared against
            // the same pending code.
            int reason = Win32.GetLastError();

            if (count > 0)
            {
                buf = new byte[mybuf.Length];
                Array.Copy(mybuf, buf, mybuf.Length);
            }
            else if (reason == (uint)Win32.Error.ERROR_IO_PENDING)
                count = READ_TIMEOUT;
            else
            {
                // On a failed read, the pending I/O is cancelled and the device-to-host pipe 0x81
                // is flushed. The handle stays open here, whereas ReadPacket closes it.
                count = READ_CANCELIO;
                Win32.CancelIo(d._handle);
                Win32.WinUsb_FlushPipe(d._handle, 0x81);
            }

            return count;
        }

        #endregion

        /// <summary>
        /// Purges queued data, sends the start request in the form chosen by the firmware check,
        /// and moves to Ready only if the request was sent; otherwise the device stays in Stopped.
        /// </summary>
        public override bool Start(Device _device, uint maxTime, ushort calTime)
        {
            Purge(_device);

            bool sent = false;
            // The argument order differs between the two calls. SendStartPacket takes maxTime and
            // then calTime, while PM_SendUSBStartPacket takes calTime and then maxTime after the
            // operation code.
            if (!_device.checkFirmwareRevision)
            {
                sent = (pmapi.SendStartPacket(_device._handle, maxTime, calTime) != 0);
            }
            else
            {
                sent = pmapi.PM_SendUSBStartPacket(_device, pmapi.Operation.sendStatus, calTime, maxTime);
            }


            if (sent)
            {
                ChangeState(_device, Ready.Instance());                             // change the device state
            }

            return sent;
        }

        /// <summary>
        /// Each setter below sends one set packet built from an operation code, a value and a size,
        /// and reports true when pmapi returns nonzero. The size follows the value's width in most
        /// calls, 1 for byte values and 2 for 16-bit ones, while SetHvVout and getValue pass 3.
        /// </summary>
        public override bool SetVout(Device d, int Vout)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setMainVoltage, Vout, 1) != 0;
        }

        public override bool SetHvVout(Device d, int Vout)
        {
            return pmapi.SendSetPacket(d,
                           pmapi.Operation.setHVMainVoltage,
                           Vout, 3) != 0;
        }
        /// <summary>
        /// Uses the overload that also returns reply bytes into buf. Success is read from the first
        /// returned byte, so a reply whose first byte is zero is reported as false.
        /// </summary>
        public override bool getValue(Device d, pmapi.Operation op, ref byte[] buf)
        {
            return (pmapi.SendSetPacket(d, op, 0, 3, ref buf)[0] > 0);
        }
        public override bool SetManualDAC(Device d, ushort val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.ManualDac, val, 2) != 0;
        }
        public override bool SetPowerUpTime(Device d, byte val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setPowerupTime, val, 1) != 0;
        }

        public override bool SendCalibrate(Device d, byte val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.calibrate, 0, 1) != 0;
        }

        public override bool SetPowerUpCurrentLimitHigh(Device d, byte val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setPowerUpCurrentLimitHigh, val, 1) != 0;
        }
        public override bool SetHVRunTimeCurrentLimit(Device d, ushort val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setHVRunTimeCurrentLimit, val, 2) != 0;
        }
        public override bool SetPowerUpCurrentLimitLow(Device d, byte val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setPowerUpCurrentLimitLow, val, 1) != 0;
        }
        public override bool setHVPowerUpCurrentLimit(Device d, ushort val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setHVPowerUpCurrentLimit, val, 2) != 0;
        }
        public override bool SetRunTimeCurrentLimitHigh(Device d, byte val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setRunTimeCurrentLimitHigh, val, 1) != 0;
        }
        public override bool SetRunTimeCurrentLimitLow(Device d, byte val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setRunTimeCurrentLimitLow, val, 1) != 0;
        }
        public override bool SetUsbPassthroughMode(Device d, UsbPassthroughMode val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setUsbPassthroughMode, (byte)val, 1) != 0;
        }
        public override bool SetCalibrationOnlyMode(Device d, CalibrationOnlyMode val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setCalibrationOnlyMode, (byte)val, 1) != 0;
        }

        /// <summary>
        /// Only the three listed channels have an operation. Any other enum value sends nothing and
        /// returns false.
        /// </summary>
        public override bool SetDynamicGain(Device d, short val, DynamicGainChannel chan)
        {
            switch (chan)
            {
                case DynamicGainChannel.MainCoarse:
                    return pmapi.SendSetPacket(d, pmapi.Operation.setMainCoarseDynamicGain, val, 2) != 0;
                case DynamicGainChannel.MainFine:
                    return pmapi.SendSetPacket(d, pmapi.Operation.setMainFineDynamicGain, val, 2) != 0;
                case DynamicGainChannel.USB:
                    return pmapi.SendSetPacket(d, pmapi.Operation.setUsbDynamicGain, val, 2) != 0;
                default:    //wrote to prevent error
                    return false;

            }
        }

        /// <summary>
        /// With checkFirmwareRevision set, the main and aux selections both use
        /// setUsbVoltageChannel and differ only in the value, 0 for main and 1 for aux. Otherwise
        /// each selection has its own operation, with the same values.
        /// </summary>
        public override bool SetMainVoltageChannel(Device d)
        {
            if (d.checkFirmwareRevision)
            {
                return pmapi.SendSetPacket(d, pmapi.Operation.setUsbVoltageChannel, 0, 1) != 0;
            }

            return pmapi.SendSetPacket(d, pmapi.Operation.setVoltageChannel, 0, 1) != 0;
        }

        public override bool SetAuxVoltageChannel(Device d)
        {
            if (d.checkFirmwareRevision)
            {
                return pmapi.SendSetPacket(d, pmapi.Operation.setUsbVoltageChannel, 1, 1) != 0;
            }

            return pmapi.SendSetPacket(d, pmapi.Operation.setAuxVoltageChannel, 1, 1) != 0;
        }

        /// <summary>
        /// Sends exactly the packet that SetMainVoltageChannel sends when checkFirmwareRevision is
        /// set.
        /// </summary>
        public override bool SetUSBVoltageChannel(Device d)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setUsbVoltageChannel, 0, 1) != 0;
        }

        /// <summary>
        /// Casting the signed offset to byte keeps its bit pattern, so -3 goes out as 253.
        /// fillStatusPacket casts the value back to sbyte when it reads it.
        /// </summary>
        public override bool SetMainResistorOffsetFine(Device d, sbyte val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setMainResistorOffsetFine, (byte)val, 1) != 0;
        }
        public override bool SetUsbResistorOffsetFine(Device d, sbyte val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setUsbResistorOffsetFine, (byte)val, 1) != 0;
        }
        public override bool SetFanTempLimit(Device d, short val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setTemperatureLimit, val, 2) != 0;
        }
        public override bool SetAuxResistorOffsetFine(Device d, sbyte val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setAuxResistorOffsetFine, (byte)val, 1) != 0;
        }
        public override bool SetMainResistorOffsetCoarse(Device d, sbyte val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setMainResistorOffsetCoarse, (byte)val, 1) != 0;
        }
        public override bool SetUsbResistorOffsetCoarse(Device d, sbyte val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setUsbResistorOffsetCoarse, (byte)val, 1) != 0;
        }
        public override bool SetAuxResistorOffsetCoarse(Device d, sbyte val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setAuxResistorOffsetCoarse, val, 1) != 0;
        }
        /// <summary>
        /// Scales are 4-byte values sent through PM_SendUSBPacket with false as the last argument.
        /// fillStatusPacket reads the same operations by passing true. Success is a first returned
        /// byte above zero.
        /// </summary>
        public override bool SetMainFineScale(Device d, int val)
        {
            return (pmapi.PM_SendUSBPacket(d, pmapi.Operation.setMainFineScale, val, 4, false)[0] > 0);
        }
        public override bool SetMainCoarseScale(Device d, int val)
        {
            return (pmapi.PM_SendUSBPacket(d, pmapi.Operation.setMainCoarseScale, val, 4, false)[0] > 0);
        }
        public override bool setUsbFineScale(Device d, int val)
        {
            return (pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUSBFineScale, val, 4, false)[0] > 0);
        }
        public override bool setUsbCoarseScale(Device d, int val)
        {
            return (pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUSBCoarseScale, val, 4, false)[0] > 0);
        }
        public override bool setAuxFineScale(Device d, int val)
        {
            return (pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxFineScale, val, 4, false)[0] > 0);
        }
        public override bool SetAuxCoarseScale(Device d, int val)
        {
            return (pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxCoarseScale, val, 4, false)[0] > 0);
        }
        /// <summary>
        /// Zero offsets are signed 16-bit values sent with size 2.
        /// </summary>
        public override bool SetMainFineZeroOffset(Device d, Int16 val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.MainFineZeroOffset, val, 2) != 0;
        }
        public override bool SetMainCoarseZeroOffset(Device d, Int16 val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.MainCoarseZeroOffset, val, 2) != 0;
        }
        public override bool SetUSBFineZeroOffset(Device d, Int16 val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.USBFineZeroOffset, val, 2) != 0;
        }
        public override bool SetUSBCoarseZeroOffset(Device d, Int16 val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.USBCoarseZeroOffset, val, 2) != 0;
        }
        public override bool setAuxFineZeroOffset(Device d, Int16 val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setAuxFineZeroOffset, val, 2) != 0;
        }
        public override bool setAuxCoarseZeroOffset(Device d, Int16 val)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setAuxCoarseZeroOffset, val, 2) != 0;
        }
        /// <summary>
        /// Calibration is refused in this state and always returns false.
        /// </summary>
        public override bool Calibration(Device d)
        {
            return false;
        }

        /// <summary>
        /// SetNull sends the same stop packet as Stop.
        /// </summary>
        public override bool SetNull(Device d)
        {
            return (pmapi.SendStopPacket(d._handle) != 0);
        }

        /// <summary>
        /// The Get commands below send a request with value 0 and size 1. Their result only says
        /// whether the request was sent; no reply is read here.
        /// </summary>
        public override bool GetHandshake(Device d)
        {
            return (pmapi.SendSetPacket(d, pmapi.Operation.Handshake, 0, 1) != 0);
        }
        public override bool GetNonVolatile(Device d)
        {
            return (pmapi.SendSetPacket(d, pmapi.Operation.getNonVolatileSettings, 0, 1) != 0);
        }
        public override bool GetValues(Device d)
        {
            return (pmapi.SendSetPacket(d, pmapi.Operation.Values, 0, 1) != 0);
        }
        public override bool GetFirmwareInfo(Device d)
        {
            return (pmapi.SendSetPacket(d, pmapi.Operation.FirmwareInfo, 0, 1) != 0);
        }
        public override bool GetLVStatus(Device d)
        {
            return (pmapi.SendSetPacket(d, pmapi.Operation.LVStatus, 0, 1) != 0);
        }
        public override bool GetMeasurements(Device d)
        {
            return (pmapi.SendSetPacket(d, pmapi.Operation.Measurements, 0, 1) != 0);
        }
        public override bool Stop(Device d)
        {
            return (pmapi.SendStopPacket(d._handle) != 0);
        }
        public override bool ResetDevice(Device d)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.resetDevice, 0, 1) != 0;
        }

        /// <summary>
        /// Sends the same Handshake request as GetHandshake.
        /// </summary>
        public override bool SetHvProtocol(Device d)
        {
            return (pmapi.SendSetPacket(d, pmapi.Operation.Handshake, 0, 1) != 0);
        }

        /// <summary>
        /// DAC calibration values are sent as 2-byte fields even though the parameter is an int.
        /// </summary>
        public override bool SetDACCalLow(Device d, int value)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setManualDacCalOffset, value, 2) != 0;
        }

        public override bool SetDACCalHigh(Device d, int value)
        {
            return pmapi.SendSetPacket(d, pmapi.Operation.setManualDacCalGainReg, value, 2) != 0;
        }

        /// <summary>
        /// Builds a status record by querying each setting from the device in turn, with one
        /// PM_SendUSBPacket round trip per field and true as the last argument, then decoding the
        /// returned bytes. Multi-byte fields are decoded with BitConverter in the platform's byte
        /// order. The record is marked oldStatus and given its own marshalled size as its length.
        /// </summary>
        public override pmapi.StatusPacket fillStatusPacket(Device d, pmapi.StatusPacket _statuspacket)
        {
            Byte[] buf = new byte[4];
            _statuspacket.length = (byte)Marshal.SizeOf(_statuspacket);
            _statuspacket.type = pmapi.PacketType.oldStatus;
            buf = pmapi.PM_SendUSBPacket(d, pmapi.Operation.setTemperatureLimit, 0, 2, true);
            // The temperature limit uses two bytes: buf[1] is the whole part and buf[0] the
            // fraction in 1/256 units. For example, buf[1]=40 and buf[0]=128 give 40.5.
            _statuspacket.temperatureLimit = (float)(buf[1] + buf[0] * Math.Pow(2, -8));
            // Each resistor offset comes back as one byte and is cast to sbyte, so 253 reads as
            // -3, the reverse of the setters' byte cast.
            _statuspacket.mainFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setMainFineResistorOffset, 0, 1, true)[0];
            _statuspacket.mainCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setMainCoarseResistorOffset, 0, 1, true)[0];
            _statuspacket.auxFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxFineResistorOffset, 0, 1, true)[0];
            _statuspacket.auxCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxCoarseResistorOffset, 0, 1, true)[0];
            _statuspacket.usbFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUsbFineResistorOffset, 0, 1, true)[0];
            _statuspacket.usbCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUsbCoarseResistorOffset, 0, 1, true)[0];
            _statuspacket.factoryMainFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setFactoryMainFineResistorOffset, 0, 1, true)[0];
            _statuspacket.factoryMainCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setFactoryMainCoarseResistorOffset, 0, 1, true)[0];
            _statuspacket.factoryAuxFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setFactoryAuxFineResistorOffset, 0, 1, true)[0];
            _statuspacket.factoryAuxCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setFactoryAuxCoarseResistorOffset, 0, 1, true)[0];
            _statuspacket.factoryUsbFineResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setFactoryUsbFineResistorOffset, 0, 1, true)[0];
            _statuspacket.factoryUsbCoarseResistorOffset = (sbyte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setFactoryUsbCoarseResistorOffset, 0, 1, true)[0];
            // The sample rate is not queried; it is the device's own _hwSampleRate divided by
            // 1000, so 5000 becomes 5.
            _statuspacket.sampleRate = (byte)(d._hwSampleRate / 1000);
            _statuspacket.measurementDataset = pmapi.PM_SendUSBPacket(d, pmapi.Operation.setHVVoltageChannel, 0, 1, true)[0];
            _statuspacket.mainFineScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setMainFineScale, 0, 4, true), 0);
            _statuspacket.mainCoarseScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setMainCoarseScale, 0, 4, true), 0);
            _statuspacket.auxFineScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxFineScale, 0, 4, true), 0);
            _statuspacket.auxCoarseScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxCoarseScale, 0, 4, true), 0);
            _statuspacket.usbFineScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUSBFineScale, 0, 4, true), 0);
            _statuspacket.usbCoarseScale = BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUSBCoarseScale, 0, 4, true), 0);
            BitConverter.ToUInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.HardwareModel, 0, 4, true), 0);
            _statuspacket.serialNumber = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetSerialNumber, 0, 2, true), 0);
            _statuspacket.firmwareVersion = pmapi.PM_SendUSBPacket(d, pmapi.Operation.FirmwareVersion, 0, 1, true)[0];
            _statuspacket.hardwareRevision = pmapi.PM_SendUSBPacket(d, pmapi.Operation.HardwareRevision, 0, 1, true)[0];
            // A reported hardware revision of 1 is stored as 5.
            if (_statuspacket.hardwareRevision == 1)
                _statuspacket.hardwareRevision = 5;
            _statuspacket.powerupTime = (byte)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setPowerupTime, 0, 1, true)[0];
            // ProtocolVersion is requested as 2 bytes, but only the first byte is kept.
            // HardwareModel on the next line is requested as a single byte.
            _statuspacket.protocolVersion = pmapi.PM_SendUSBPacket(d, pmapi.Operation.ProtocolVersion, 0, 2, true)[0];
            _statuspacket.hardwareModel = pmapi.PM_SendUSBPacket(d, pmapi.Operation.HardwareModel, 0, 1, true)[0];
            _statuspacket.usbPassthroughMode = (UsbPassthroughMode)pmapi.PM_SendUSBPacket(d, pmapi.Operation.setUsbPassthroughMode, 0, 1, true)[0];
            // From here on, the zero offsets are read as signed 16-bit values, and the DAC
            // calibration values and current limits as unsigned 16-bit values.
            _statuspacket.HVmainVoltageSetting = BitConverter.ToInt32(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setHVMainVoltage, 0, 4, true), 0);
            _statuspacket.mainFineZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetMainFineZeroOffset, 0, 2, true), 0);
            _statuspacket.mainCoarseZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetMainCoarseZeroOffset, 0, 2, true), 0);
            _statuspacket.USBFineZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetUSBFineZeroOffset, 0, 2, true), 0);
            _statuspacket.USBCoarseZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetUSBCoarseZeroOffset, 0, 2, true), 0);
            _statuspacket.AuxFineZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxFineZeroOffset, 0, 2, true), 0);
            _statuspacket.auxCoarseZeroOffset = BitConverter.ToInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.setAuxCoarseZeroOffset, 0, 2, true), 0);
            _statuspacket.dacCalLow = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.dacCalLow, 0, 2, true), 0);
            _statuspacket.dacCalHigh = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.dacCalHigh, 0, 2, true), 0);
            _statuspacket.runtimeCurrentLimit = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetHVRunCurrentLimit, 0, 2, true), 0);
            _statuspacket.powerupCurrentLimit = BitConverter.ToUInt16(pmapi.PM_SendUSBPacket(d, pmapi.Operation.SetHVPowerUpCurrentLimit, 0, 2, true), 0);
            return _statuspacket;
        }
        #endregion State Functionality
    }
    #endregion Stopped
}
