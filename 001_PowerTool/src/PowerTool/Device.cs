/*
 * Exposes a power-monitor device as a process-wide singleton. Each command is delegated to the
 * current State object and guarded by pmapi.Lock/Unlock. Setters follow one of two paths, chosen
 * by checkFirmwareRevision. On the newer path the value is sent, then read back with
 * PM_SendUSBPacket and compared. On the older path a MainStatus reply is read, decoded by
 * NewStatusPacket and checked. Capture starts in StartCapture: ReadThreadProc drives acquisition,
 * ReadThreadProcTwo copies records from a native ring buffer, and consumers drain _DataQueue and
 * _PacketQueue through GetDataFromQueue and GetPacketsFromQueue.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Runtime.ConstrainedExecution;
using System.Security.Principal;
using System.Security.AccessControl;

namespace PowerTool
{
    using uint32 = System.UInt32;
    using InpipeHandle = IntPtr;
    using pmHandle = IntPtr;
    using BulkHandle = IntPtr;

    /// <summary>
    /// Only reachable through Instance(), because the constructor is protected; every caller
    /// therefore shares one set of handles, queues and cached status packets.
    /// </summary>
    public class Device
    {
        /// <summary>
        /// Pipe identifier passed to WinUsb_SetPipePolicy in OpenDevice, to PM_GetBulkData in
        /// getInstantVoltage and to the native sampler in ReadThreadProc.
        /// </summary>
        public byte _inPipe = 0x81;

        private Stopwatch _timer = new Stopwatch();
        /// <summary>
        /// Wraps the device handle read through _handle; the _handle setter replaces this wrapper
        /// instead of changing it in place.
        /// </summary>
        public volatile SomeSafeHandle safeHandle = new SomeSafeHandle(Win32.INVALID_HANDLE_VALUE);
        /// <summary>
        /// Holds the native library loaded by OpenDevice; both capture threads resolve exported
        /// functions from it, and CloseDevice frees it.
        /// </summary>
        public volatile MonsoonSafeHandle _MonsoonDll = new MonsoonSafeHandle(Win32.INVALID_HANDLE_VALUE);
        public SomeSafeHandle serialHandle = new SomeSafeHandle(Win32.INVALID_HANDLE_VALUE);
        public IntPtr BulkDataArrived = Win32.INVALID_HANDLE_VALUE;
        /// <summary>
        /// Auto-reset event created by StartCapture and passed to the native sampler;
        /// ReadThreadProcTwo sets it once at start, waits on it for at most 5 ms per pass and
        /// resets it after each pass.
        /// </summary>
        public IntPtr _BulkHandle;

        /// <summary>
        /// GetCurrentMainVoltage returns false while this is false; the end of ReadThreadProc sets
        /// it back to true.
        /// </summary>
        public volatile bool _allowPolling = true;
        public volatile byte _PMStatus;
        /// <summary>
        /// When true, checkFirmwareRevision is true whatever the firmware version, GetStatusPacket
        /// fills the status from the state object, and GetCurrentMainVoltage skips the USB
        /// exchange; CloseDevice clears it.
        /// </summary>
        public bool _HVPMProtcol;
        /// <summary>
        /// Set by StopCapture to end both capture loops; ReadThreadProc runs the stop handshake
        /// when it sees this flag and then clears it.
        /// </summary>
        public volatile bool _stopping;
        public SampleEngine _engine;
        /// <summary>
        /// True only while GetCurrentMainVoltage is inside its exchange.
        /// </summary>
        public volatile bool _polling;
        /// <summary>
        /// Forces checkFirmwareRevision to false for firmware at or above _minFirmwareVersion,
        /// unless the HV protocol flag is set.
        /// </summary>
        public bool _forceLvBehavior;

        /// <summary>
        /// Divided by the software rate in Recalibrate with integer division, e.g. 5000 / 500 gives
        /// a ratio of 10, and 5000 / 3000 gives 1.
        /// </summary>
        public int _hwSampleRate = 5000;
        /// <summary>
        /// This field and the next two are overwritten by commonInit from the status packet; the
        /// initializers only apply before the first open.
        /// </summary>
        public byte _protocolVersion = 18;
        public byte _hardwareRevision = 0x04;
        public byte _hardwareModel = 0x03;
        /// <summary>
        /// Recomputed in commonInit as a base value plus 0.0001 times the matching signed offset
        /// from the status packet.
        /// </summary>
        public float _mainFineResistorValue = 0.05f;
        public float _mainCoarseResistorValue = 0.05f;
        public float _usbFineResistorValue = 0.05f;
        public float _usbCoarseResistorValue = 0.05f;
        public float _auxFineResistorValue = 0.1f;
        public float _auxCoarseResistorValue = 0.1f;
        /// <summary>
        /// These three values define the HV mapping in raw_from_amps and amps_from_raw: raw 3840
        /// stands for 0 and raw 65535 for 15.625.
        /// </summary>
        public float _HVCurrentLimitMax = 15.625f;
        public float _HVCurrentTrackbarLimit = 65535;
        public int _HVCurrentTrackbarMin = (ushort)3840;
        /// <summary>
        /// Set only by commonInit and cleared by CloseDevice; checkFirmwareRevision compares it
        /// with _minFirmwareVersion.
        /// </summary>
        private byte _firmwareVersion = 0;
        public float _CurrentTrackbarLimit = 1023;

        public float _usbVoltage;
        public float _auxVoltage;
        public pmapi.StatusPacket _statusPacket;
        public pmapi.HvStatusPacket _HvStatusPacket;
        public pmapi.measurementsStatusPacket _measurementStatusPacket;
        public pmapi.HandshakePacket _handshakePacket;
        public pmapi.FirmwareInformationPacket _firmwareInfoPacket;
        public pmapi.ValuesPacket _valuesPacket;
        public Channel _voltChannel;

        /// <summary>
        /// Holds a copy of the last status packet: copies take buf[0] + 1 bytes, so buf[0] must
        /// stay below 128. The array is also handed to each new SampleEngine.
        /// </summary>
        public byte[] statusBuffer = new byte[128];
        public uint QUICK_TIMEOUT = 100;
        public uint DEFAULT_TIMEOUT = 1000;
        public uint TRIGGER_TIMEOUT = 3 * 60 * 1000;
        /// <summary>
        /// Timeout for the first read in ReadThreadProc; after that read it is reset to
        /// DEFAULT_TIMEOUT.
        /// </summary>
        public uint _packetTimeout = 1000;


        /// <summary>
        /// Firmware versions from 21 upward select the newer command path in checkFirmwareRevision.
        /// </summary>
        public const byte _minFirmwareVersion = 21;
        /// <summary>
        /// Receives Current sample packets on the older path, or 64-byte records copied by
        /// ReadThreadProcTwo on the newer one. Access is guarded by locking the list itself, and
        /// GetDataFromQueue empties it in one step.
        /// </summary>
        public List<byte[]> _DataQueue = new List<byte[]>();
        /// <summary>
        /// Queue length at which the capture threads signal the settings event so that a consumer
        /// drains _DataQueue.
        /// </summary>
        public int _sizeNotify = 100;
        /// <summary>
        /// Receives every received packet, status and calibration packets included, each under a
        /// lock on the list; GetPacketsFromQueue removes them in arrival order.
        /// </summary>
        public List<byte[]> _PacketQueue = new List<byte[]>();

        private const int _TimeErrorWaitFor = 10;
        private const int MAX_ERROR = 2;
        /// <summary>
        /// Capacity, 32 entries, of each enumeration array in Refresh.
        /// </summary>
        private const int MAX_DEVICE = 0x20;

        /// <summary>
        /// Current protocol state; starts as Disconnect, and commands are forwarded to it with this
        /// device as the first argument.
        /// </summary>
        private State _state = null;
        private Thread _thread = null;
        private Thread _threadtwo = null;
        /// <summary>
        /// Keeps both capture loops running; cleared by StopCapture, CloseDevice, or by HandleError
        /// returning false inside ReadThreadProc.
        /// </summary>
        private volatile bool _runFlag = false;
        /// <summary>
        /// Expected sequence number of the next sample packet. It is reset to 0 when ReadThreadProc
        /// starts and wraps from 255 to 0 because it is a byte.
        /// </summary>
        private byte _sequence = 0;

        /// <summary>
        /// Sum of the dropped-observation counts reported by sample packets during capture; the
        /// 0xffff marker is counted in _blockedPackets instead.
        /// </summary>
        public int _droppedObs = 0;
        /// <summary>
        /// Number of sample packets whose dropped count was 0xffff.
        /// </summary>
        public ulong _blockedPackets = 0;

        /// <summary>
        /// Created under the lock in Instance().
        /// </summary>
        private static volatile Device _instance = null;
        public static int _Count = 30;

        /// <summary>
        /// Written by both HandleReceived (calibration packet tally) and GetDataFromQueue (last
        /// drained size).
        /// </summary>
        private int count = 0;

        /// <summary>
        /// Parallel to _sn: the device path at an index belongs to the serial string at the same
        /// index, and OpenDevice relies on this when it opens a device.
        /// </summary>
        private ArrayList _path = new ArrayList();
        private ArrayList _sn = new ArrayList();
        private GlobalSetting _setting = GlobalSetting.GetSettings();

        /// <summary>
        /// Serial string of the open device; OpenDevice sets it, and CloseDevice clears it to null.
        /// </summary>
        private string _currentSN = null;
        /// <summary>
        /// Both callbacks are set by AttachEvent; HandleReceived calls _eventArrived when a status
        /// packet arrives while data is queued.
        /// </summary>
        private DataArrived _eventArrived = null;
        private StatusChanged _eventChanged = null;
        /// <summary>
        /// Written by NotifyStatus before it raises _eventChanged.
        /// </summary>
        public volatile NotificationStatus _currentStatus = NotificationStatus.Idle;
        public Stopwatch _samplingTimer = new Stopwatch();

        /// <summary>
        /// Starts in the Disconnect state so that commands issued before OpenDevice take their
        /// disconnected branches.
        /// </summary>
        protected Device()
        {
            _state = Disconnect.Instance();
        }

        /// <summary>
        /// Locks on the Device type object, so concurrent first calls create one instance. Only
        /// that first call runs Refresh to enumerate devices; later calls return the cached
        /// instance without re-enumerating.
        /// </summary>
        public static Device Instance()
        {
            lock (typeof(Device))
            {
                if (_instance == null)
                {
                    _instance = new Device();
                    _instance.Refresh();
                }
            }

            return _instance;
        }

        /// <summary>
        /// Compares the raw handle in safeHandle with INVALID_HANDLE_VALUE; a closed device must
        /// have its handle set back to that value for this to read false.
        /// </summary>
        public bool IsOpened
        {
            get
            {
                return (_handle != Win32.INVALID_HANDLE_VALUE);
            }
        }

        /// <summary>
        /// The setter closes and disposes the previous wrapper and suppresses its finalizer before
        /// wrapping the new value, so each handle assignment releases the old handle first.
        /// </summary>
        public IntPtr _handle
        {
            get
            {
                return safeHandle.gethandle();
            }
            set
            {
                safeHandle.Close();
                safeHandle.Dispose();
                GC.SuppressFinalize(safeHandle);
                safeHandle = new SomeSafeHandle(value);

            }
        }
        /// <summary>
        /// Same replace-and-release pattern as _handle, applied to serialHandle.
        /// </summary>
        public IntPtr _serialHandle
        {
            get
            {
                return serialHandle.gethandle();
            }
            set
            {
                serialHandle.Close();
                serialHandle.Dispose();
                GC.SuppressFinalize(serialHandle);
                serialHandle = new SomeSafeHandle(value);

            }
        }

        public string SerialNumber
        {
            get 
            { 
                return _currentSN; 
            }
        }

        /// <summary>
        /// Selects the newer command path. Examples: firmware 20 without HV protocol gives false;
        /// firmware 21 gives true; firmware 21 with _forceLvBehavior set gives false unless
        /// _HVPMProtcol is true.
        /// </summary>
        public bool checkFirmwareRevision
        {
            get
            {
                if ((_firmwareVersion >= _minFirmwareVersion && !_forceLvBehavior) || _HVPMProtcol)
                    return true;
                else
                    return false;

            }
        }
        /// <summary>
        /// True when the cached status packet reports hardware model 2. This picks the HV
        /// current-limit mapping and turns off the Vout range check in SetHvVout.
        /// </summary>
        public bool checkHardwareModel
        {

            get
            {
                if (_statusPacket.hardwareModel == 2)
                    return true;
                else
                    return false;
            }

        }

        /// <summary>
        /// Only sends the status request for the given type through the state and returns whether
        /// the send succeeded; no reply is read.
        /// </summary>
        public bool debugStatus(pmapi.PacketType statustype)
        {
            bool status = false;

            switch (statustype)
            {
                case pmapi.PacketType.Handshake:
                    status = _state.GetHandshake(this);
                    break;
                case pmapi.PacketType.measurementStatus:
                    status = _state.GetMeasurements(this);
                    break;
                case pmapi.PacketType.nonVolatileSettings:
                    status = _state.GetNonVolatile(this);
                    break;
                case pmapi.PacketType.firmwareInfo:
                    status = _state.GetFirmwareInfo(this);
                    break;
                case pmapi.PacketType.values:
                    status = _state.GetValues(this);
                    break;
                case pmapi.PacketType.oldStatus:
                    status = _state.GetLVStatus(this);
                    break;
            }

            return status;

        }
        /// <summary>
        /// Reads one packet with a 1000 ms timeout; a status of 0 counts as failure here, although
        /// GetStatusPacket's read loop accepts 0.
        /// </summary>
        public bool debugReadPacket(ref byte[] buf)
        {
            buf = null;

            var status = _state.ReadPacket(this, ref buf, 1000);

            return (status >= 1);
        }

        /// <summary>
        /// Copies the six calibration scales from the cached status packet into the shared settings
        /// object so other readers of GlobalSetting see them.
        /// </summary>
        private void updateScales()
        {
            //Copy scales from StatusPacket to Settings
            _setting.mainFineScale = _statusPacket.mainFineScale;
            _setting.mainCoarseScale = _statusPacket.mainCoarseScale;
            _setting.usbFineScale = _statusPacket.usbFineScale;
            _setting.usbCoarseScale = _statusPacket.usbCoarseScale;
            _setting.auxFineScale = _statusPacket.auxFineScale;
            _setting.auxCoarseScale = _statusPacket.auxCoarseScale;

        }


        /// <summary>
        /// Goes through the current state's ChangeState, so that state handles its own exit; the
        /// public ChangeState below only replaces the reference.
        /// </summary>
        public void disconnect()
        {
            _state.ChangeState(this, Disconnect.Instance());
        }

        /// <summary>
        /// Requests a status packet of the given type and then consumes all pending replies. It
        /// only proceeds in the Stopped state.
        /// </summary>
        public bool GetStatusPacket(ref byte[] buf, pmapi.PacketType statusType)
        {

            buf = null;
            bool status = false;

            if (!(_state is Stopped))
            {
                return false;
            }
            bool ret = false;

            // On the HV protocol there is no USB exchange here: the state refreshes the packet and
            // the scales when a device is open, and the method returns false on this path.
            if (_HVPMProtcol)
            {
                if (_currentSN != null)
                {
                    _statusPacket = _state.fillStatusPacket(this, _statusPacket);
                    updateScales();
                }
                return ret;
            }
            try
            {
                pmapi.Lock();
                // One counter is shared by both failure kinds in the loop below, so at most three
                // retries in all are made before HandleError(-12) is called.
                int tryCount = 0;
                while (true)
                {
                    switch (statusType)
                    {
                        case pmapi.PacketType.Handshake:
                            status = _state.GetHandshake(this);
                            break;
                        case pmapi.PacketType.measurementStatus:
                            status = _state.GetMeasurements(this);
                            break;
                        case pmapi.PacketType.nonVolatileSettings:
                            status = _state.GetNonVolatile(this);
                            break;
                        case pmapi.PacketType.firmwareInfo:
                            status = _state.GetFirmwareInfo(this);
                            break;
                        case pmapi.PacketType.values:
                            status = _state.GetValues(this);
                            break;
                        case pmapi.PacketType.oldStatus:
                            status = _state.GetLVStatus(this);
                            break;
                    }
                    if (!status)
                    {
                        // Each failed request purges the pipe and retries; after the third retry
                        // HandleError(-12) is logged and the loop goes on.
                        if (++tryCount <= 3)
                        {
                            pmapi.Purge(_handle);
                            continue;
                        }
                        else
                        {
                            HandleError(-12);
                        }

                    }

                    // On newer firmware the first accepted request ends the loop. Otherwise an
                    // old-format status request is sent as well, and the loop ends when that send
                    // is accepted.
                    if (checkFirmwareRevision || _state.GetLVStatus(this))
                        break;

                    if (++tryCount > 3)
                    {
                        HandleError(-12);
                        break;

                    }

                    pmapi.Purge(_handle);

                }

                // The first read waits DEFAULT_TIMEOUT, and every further read waits only 20 ms,
                // so the loop drains queued replies and stops at the first read that returns below
                // 0. The last MainStatus packet read is the one left in _statusPacket.
                for (uint timeout = DEFAULT_TIMEOUT; _state.ReadPacket(this, ref buf, (int)timeout) >= 0; timeout = 20)
                {
                    NewStatusPacket(buf);
                    ret = true;
                }


            }
            finally
            {

                pmapi.Unlock();
            }

            return ret;

        }
        /// <summary>
        /// Swaps each pair of bytes from index 4 onward, in place, and returns the same array; e.g.
        /// bytes 0x12 0x34 at indices 4 and 5 become 0x34 0x12. The length minus 4 must be even, or
        /// Array.Reverse throws for the final odd byte.
        /// </summary>
        public byte[] SwizzleUSB(byte[] packet)
        {
            int i = 0;
            i = 4;
            for (; i < packet.Length; i += 2)
            {
                Array.Reverse(packet, i, 2);

            }

            return packet;
        }

        /// <summary>
        /// Null buffers and packets whose type byte is not MainStatus are ignored; only MainStatus
        /// packets replace _statusPacket and statusBuffer.
        /// </summary>
        public void NewStatusPacket(byte[] buf)
        {
            if (buf != null)
            {
                GlobalSetting setting = GlobalSetting.GetSettings();
                // Only a 62-byte status packet also updates the shared settings; shorter or longer
                // MainStatus packets update the packet and the buffer only.
                if (buf[1] == (byte)pmapi.PacketType.MainStatus && buf.Length == 62)
                {
                    _statusPacket = pmapi.MakeStatusPacket(buf);

                    setting.usbPassthroughMode = _statusPacket.usbPassthroughMode;
                    // Output is taken as enabled when bit 0 of pmStatus is clear, e.g. a pmStatus
                    // of 0x02 still counts as enabled here.
                    setting.voutEnable = (_statusPacket.pmStatus & 1) == 0;

                    // buf[0] gives the length of the rest of the packet, so buf[0] + 1 bytes are
                    // copied.
                    Array.Copy(buf, statusBuffer, buf[0] + 1);
                }
                else if (buf[1] == (byte)pmapi.PacketType.MainStatus)
                {
                    _statusPacket = pmapi.MakeStatusPacket(buf);

                    Array.Copy(buf, statusBuffer, buf[0] + 1);
                }
            }
        }

        /// <summary>
        /// Decodes the buffer into _measurementStatusPacket; no type or length check is done here.
        /// </summary>
        public void NewMeasurementPacket(byte[] buf)
        {
            _measurementStatusPacket = pmapi.makeMeasurementPacket(buf);
        }

        public NotificationStatus Status
        {
            get
            {
                return _currentStatus;
            }
        }

        /// <summary>
        /// Replaces the state reference and logs the change, without running any transition logic
        /// in the old or new state.
        /// </summary>
        public void ChangeState(State s)
        {
            Log.WriteLine("Device::ChangeState to " + s.ToString());
            _state = s;
        }
        public State getState()
        {
            return _state;
        }

        /// <summary>
        /// Null and empty serial strings are skipped in snlist, but the return value is the full
        /// _sn count including them.
        /// </summary>
        public int RetrieveDeviceList(ref ArrayList snlist)
        {
            if (snlist == null)
                snlist = new ArrayList();
            snlist.Clear();
            foreach (string str in _sn)
            {
                if (str != null && str != "")
                    snlist.Add(str);
            }
            // E.g. with _sn holding "12", "" and "34", snlist gets two entries and the method
            // returns 3.
            return _sn.Count;
        }

        /// <summary>
        /// Replaces any earlier callbacks; the result is true in every case.
        /// </summary>
        public bool AttachEvent(DataArrived arrived, StatusChanged changed)
        {
            _eventArrived = arrived;
            _eventChanged = changed;
            return true;
        }

        /// <summary>
        /// Loads the native library, opens the device path that matches the serial string, and
        /// initializes newer-firmware devices.
        /// </summary>
        public bool OpenDevice(String sn)
        {
            // If any device is already open, this returns true without checking that the serial
            // matches the open device.
            if (IsOpened)
            {
                Log.WriteLine("Device is already opened.");
                return true;
            }

            // Resets the reference to Disconnect without running a state transition, before the
            // open is attempted.
            ChangeState(Disconnect.Instance());

            bool result = false;


            String commonPath = Path.Combine("C:\\", "Program Files (x86)", "Monsoon Solutions Inc", "Power Monitor");
            String dllName = "Monsoon.dll";

            commonPath = Path.Combine(commonPath, dllName);
            // The full install path is tried first; a zero handle means the load failed, and the
            // bare file name is then tried through the standard DLL search.
            _MonsoonDll = new MonsoonSafeHandle(Win32.LoadLibraryEx(commonPath, IntPtr.Zero, 0));

            if (_MonsoonDll.gethandle() == new IntPtr(0))
            {
                _MonsoonDll = new MonsoonSafeHandle(Win32.LoadLibraryEx(dllName, IntPtr.Zero, 0));
            }

            // The index found in _sn is used directly to look up _path, so the two lists must be
            // in step as Refresh leaves them; an unknown serial returns false.
            int index = _sn.IndexOf(sn);
            if (-1 != index)
            {
                if (OpenDeviceByPath((string)_path[index]))
                {
                    _currentSN = sn;

                    Log.WriteLine("Open the device:" + sn);

                    _setting.noPowerBox = false;

                    // _firmwareVersion is private and only commonInit sets it, so on a fresh
                    // instance or after CloseDevice this branch is taken only when the state's
                    // Open has set _HVPMProtcol.
                    if (checkFirmwareRevision)
                    {
                        const UInt32 PIPE_TRANSFER_TIMEOUT = 0x03;
                        const UInt32 AUTO_CLEAR_STALL = 0x02;
                        const UInt32 AUTO_FLUSH = 0x06;

                        // One pinned 8-byte value of 10 serves as the argument for all three pipe
                        // policies. It must stay pinned until the calls return, which is why Free
                        // comes after them.
                        GCHandle val = GCHandle.Alloc((ulong)10, GCHandleType.Pinned);
                        Win32.WinUsb_SetPipePolicy(_handle, _inPipe, PIPE_TRANSFER_TIMEOUT, 8, val.AddrOfPinnedObject());

                        Win32.WinUsb_SetPipePolicy(_handle, _inPipe, AUTO_CLEAR_STALL, 8, val.AddrOfPinnedObject());
                        Win32.WinUsb_SetPipePolicy(_handle, _inPipe, AUTO_FLUSH, 8, val.AddrOfPinnedObject());

                        val.Free();

                        // Reads the status packet, which fills the version fields and resistor
                        // values and may show the DAC calibration dialog.
                        commonInit();
                    }


                    result = true;


                }
                else
                {
                    Log.WriteLine("Open error:" + sn);
                }
            }
            return result;
        }

        /// <summary>
        /// Streams current and calibration samples into the SampleEngine with tracking calibration
        /// turned off, then restores that tracking state and marks the calibration as OK.
        /// </summary>
        public void Recalibrate()
        {
            if (_handle == Win32.INVALID_HANDLE_VALUE)
                return;
            try
            {
                pmapi.Lock();
                // The handle is checked again after the lock is taken, because it may have changed
                // while this method was waiting for the lock.
                if (_handle != Win32.INVALID_HANDLE_VALUE)
                {
                    if (_engine == null)
                    {
                        // The existing engine is reused when present; e.g. a software rate of 1000
                        // gives a ratio of 5 against 5000. A software rate of 0 would throw on
                        // this division.
                        uint ratio = (uint)_hwSampleRate / (uint)_setting.swSampleRate;
                        _engine = new SampleEngine(statusBuffer, ratio, true, true, true, true);
                    }

                    // SetTrackCalStatus returns the previous setting, and it is restored at the
                    // end of the method.
                    bool bSave = _engine.SetTrackCalStatus(false);

                    byte[] buf = new byte[128];

                    UsbPassthroughMode savedUsbPaththroughMode = _statusPacket.usbPassthroughMode;
                    // Auto mode is temporarily forced On for the sampling run and is put back to
                    // Auto afterwards.
                    if (savedUsbPaththroughMode == UsbPassthroughMode.Auto)
                        SetUsbPassthroughMode(UsbPassthroughMode.On);

                    // Packets are read until a GetPacket call returns 0 or less, which happens at
                    // the latest after a 1000 ms silence.
                    if (pmapi.SendStartPacket(_handle, 200, 500) > 0)
                    {
                        while (pmapi.GetPacket(_handle, buf, 1000) > 0)
                        {
                            if (pmapi.IsValidPacket(buf))
                            {
                                // The packet type is the high nibble of byte 1, and the sample
                                // type is byte 2; only current and calibration samples reach the
                                // engine.
                                pmapi.PacketType packetType = (pmapi.PacketType)(buf[1] & 0xf0);
                                switch (packetType)
                                {
                                    case pmapi.PacketType.amp:
                                    case pmapi.PacketType.sample:
                                        {
                                            pmapi.SampleType sampleType = (pmapi.SampleType)buf[2];
                                            switch (sampleType)
                                            {
                                                case pmapi.SampleType.current:
                                                case pmapi.SampleType.calibration:
                                                    _engine.ProcessPacket(buf);
                                                    break;
                                            }
                                            break;
                                        }
                                }
                            }
                        }
                    }

 
                    // Only an original Auto setting is restored, because that is the only case in
                    // which the mode was changed above.
                    if (savedUsbPaththroughMode == UsbPassthroughMode.Auto)
                        SetUsbPassthroughMode(savedUsbPaththroughMode);

                    _engine.SetTrackCalStatus(bSave);
                }
            }
            finally
            {
                pmapi.Unlock();
            }
            // Set after the lock is released, including when the start packet was not accepted.
            _setting.calStatus = CalibrationStatus.OK;
        }

        /// <summary>
        /// Purges the pipe and, on older firmware, sends a stop packet and discards incoming
        /// packets until a read waits the given time with no data.
        /// </summary>
        public void WaitQuiet(uint milliSeconds)
        {
            if (_handle != Win32.INVALID_HANDLE_VALUE)
            {
                try
                {
                    pmapi.Lock();

                    // The purge runs before the firmware check, so newer firmware still gets its
                    // pipe flushed before the early return, and the finally block still unlocks.
                    pmapi.Purge(_handle);

                    byte[] buf = new byte[128];
                    if (checkFirmwareRevision)
                        return;

                    // The empty loop discards every packet until a read returns 0 or less, i.e.
                    // until the device stays quiet for milliSeconds.
                    if (pmapi.SendStopPacket(_handle) > 0)
                    {
                        while (0 < pmapi.GetPacket(_handle, buf, milliSeconds)) ;
                    }
                }
                finally
                {
                    pmapi.Unlock();
                }
            }
        }

        /// <summary>
        /// Stops the capture loops, closes the device through the state, resets the protocol
        /// detection and frees the native library.
        /// </summary>
        public bool CloseDevice()
        {
            _runFlag = false;

            // The close result is returned to the caller and logged, but the cleanup below runs
            // whatever the result.
            bool ok = _state.Close(this);

            // With both fields reset, checkFirmwareRevision reads false until commonInit runs
            // again after the next open.
            _firmwareVersion = 0;
            _HVPMProtcol = false;

            Log.WriteLine("Close " + _currentSN + " " + ok.ToString());

            _currentSN = null;

            // The library is freed explicitly, and then the wrapper is closed.
            Win32.FreeLibrary(_MonsoonDll.gethandle());
            _MonsoonDll.Close();

            // Polls every 500 ms until the wrapper reports closed.
            while (_MonsoonDll.IsClosed == false)
            {
                Thread.Sleep(500);
            }

            return ok;
        }

        /// <summary>
        /// Sets the main output voltage on older or newer firmware; out-of-range requests are
        /// replaced by 0 after a message box.
        /// </summary>
        public bool SetVout(int value)
        {
            double VoutSetting = 0;
            if (value > 0)
            {
                // Integer division happens before the assignment to double, e.g. value 150 gives
                // 350 / 100 = 3, and value 299 gives 4.
                VoutSetting = (value + 200) / 100;
            }
            // Valid results are 0 or 2 through 4.55. E.g. value 300 gives 5, which shows the
            // message and sends 0 instead.
            if ((!((VoutSetting >= 2) && (VoutSetting <= 4.550000190734863)))
                        && (VoutSetting != 0))
            {


                MessageBox.Show("Invalid Vout setting for this device.");
                value = 0;
            }
            byte[] buf = null;
            // The range check and its message box run before this disconnected check, so a
            // disconnected device can still show the message.
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            int recevieStatus = 0;
            try
            {
                pmapi.Lock();
                int tryCount = 0;
                while (true)
                {
                    // Up to three retries follow a failed send; after a fourth failed send the
                    // loop goes on to the read.
                    if (!_state.SetVout(this, value))
                    {
                        if (++tryCount <= 3)
                        {
                            pmapi.Purge(_handle);
                            continue;
                        }
                    }
                    // Read failures share tryCount with send failures. Once the count passes 3,
                    // the error is passed to HandleError and the method returns false.
                    if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                    {
                        if (++tryCount > 3)
                        {
                            HandleError(recevieStatus);
                            return ret;
                        }
                        pmapi.Purge(_handle);
                        continue;
                    }

                    // Any reply other than MainStatus logs -5 and returns false without retrying.
                    if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                    {
                        Log.WriteError(-5);
                        return ret;
                    }

                    NewStatusPacket(buf);
                    ret = true;
                    break;

                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return ret;
        }
        /// <summary>
        /// Applies only on the HV protocol: the value is sent through the state, then read back as
        /// a 16-bit value and compared, so false means either the HV protocol is off or the
        /// readback differed.
        /// </summary>
        public bool setDacCalLow(Int32 value)
        {
            bool ret = false;
            if (_HVPMProtcol)
            {
                _state.SetDACCalLow(this, value);
                // BitConverter uses the machine byte order, so the two readback bytes are decoded
                // least significant first on little-endian hosts.
                _statusPacket.dacCalLow = BitConverter.ToUInt16(
                              pmapi.PM_SendUSBPacket(this, pmapi.Operation.dacCalLow, 0, 2, true), 0);
                // The ushort readback is compared with the int argument, so a value outside 0 to
                // 65535 cannot match.
                ret = (value == _statusPacket.dacCalLow) ? true : false;
            }
            return ret;
        }
        public bool setDacCalHigh(Int32 value)
        {
            bool ret = false;
            if (_HVPMProtcol)
            {
                _state.SetDACCalHigh(this, value);
                _statusPacket.dacCalHigh = BitConverter.ToUInt16(
                              pmapi.PM_SendUSBPacket(this, pmapi.Operation.dacCalHigh, 0, 2, true), 0);
                ret = (value == _statusPacket.dacCalHigh) ? true : false;
            }
            return ret;
        }

        /// <summary>
        /// The argument is a fixed-point value with 20 fraction bits: e.g. 3145728 / 1048576 = 3.0,
        /// which passes the 2 to 4.55 range check. That check is skipped on model 2 hardware.
        /// </summary>
        public bool SetHvVout(int value)
        {
            // The float is used only for the range check; the device receives the integer value
            // unchanged.
            float VoutSetting = value / 1048576.0f;
            if (!checkHardwareModel)
            {
                if ((!((VoutSetting >= 2) && (VoutSetting <= 4.550000190734863)))
                            && (VoutSetting != 0))
                {
                    MessageBox.Show("Invalid Vout setting for this device.");
                    value = 0;
                }
            }
            byte[] buf = null;
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            int recevieStatus = 0;
            // On the HV protocol the result comes from the state's send, and the setting is read
            // back into the cached packet without being compared.
            if (_HVPMProtcol)
            {
                ret = _state.SetHvVout(this, value);
                _statusPacket.HVmainVoltageSetting = BitConverter.ToInt32(
                              pmapi.PM_SendUSBPacket(this, pmapi.Operation.setHVMainVoltage, 0, 4, true), 0);
            }
            else
            {
                try
                {
                    pmapi.Lock();
                    int tryCount = 0;
                    // The older path keeps the retry rules of SetVout, except that a fourth failed
                    // send leaves the loop and returns false.
                    while (true)
                    {
                        if (!_state.SetHvVout(this, value))
                        {
                            if (++tryCount > 3)
                            {
                                break;
                            }
                            pmapi.Purge(_handle);
                            continue;
                        }
                        if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                        {
                            if (++tryCount > 3)
                            {
                                HandleError(recevieStatus);
                                return ret;
                            }
                            pmapi.Purge(_handle);
                            continue;
                        }

                        if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                        {
                            Log.WriteError(-5);
                            return ret;
                        }

                        NewStatusPacket(buf);
                        ret = true;
                        break;

                    }
                }
                finally
                {
                    pmapi.Unlock();
                }
            }
            return ret;
        }

        /// <summary>
        /// Sent straight through the state without taking pmapi.Lock; only a disconnected state is
        /// rejected.
        /// </summary>
        public bool SetManualDAC(ushort value)
        {

            if (_state is Disconnect)
            {
                return false;
            }
            return _state.SetManualDAC(this, value);
        }

        /// <summary>
        /// The value is truncated to a byte, e.g. 300 becomes 44.
        /// </summary>
        public bool SendCalibrate(int value)
        {
            return _state.SendCalibrate(this, (byte)value);
        }

        /// <summary>
        /// Reads the HV main voltage setting back into the cached status packet without a lock or a
        /// state check.
        /// </summary>
        public int getHVVoltageSetting()
        {
            _statusPacket.HVmainVoltageSetting = BitConverter.ToInt32(
                          pmapi.PM_SendUSBPacket(this, pmapi.Operation.setHVMainVoltage, 0, 4, true), 0);

            return _statusPacket.HVmainVoltageSetting;
        }

        /// <summary>
        /// Sets the runtime current limit; on non-HV hardware values above 8 A are clamped to 8.0
        /// with a warning.
        /// </summary>
        public bool SetRunTimeCurrentLimit(float value)
        {
            byte[] buf = null;

            if (_state is Disconnect)
            {
                return false;
            }

            if ((!checkHardwareModel) && (value > 8.0))
            {
                Console.WriteLine("Warning: Invalid current limit for this device.  Select a value below 8.00A");
                value = 8.0f;
            }

            // Conversion depends on the hardware model; see raw_from_amps, e.g. 4 A on non-HV
            // hardware gives raw 511.
            ushort iValueInt = this.raw_from_amps(value);

            int recevieStatus = 0;
            bool ret = false;

            try
            {
                pmapi.Lock();
                // HV hardware and newer firmware both use the same send-then-read-back exchange
                // and compare the 16-bit readback with the raw value.
                if (checkHardwareModel)
                {
                    _state.SetHVRunTimeCurrentLimit(this, iValueInt);
                    _statusPacket.runtimeCurrentLimit = BitConverter.ToUInt16(
                                     pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetHVRunCurrentLimit, 0, 2, true), 0);

                    // Each branch compares the raw value with the readback.
                    ret = (iValueInt == _statusPacket.runtimeCurrentLimit) ? true : false;
                }
                else if (checkFirmwareRevision)
                {
                    _state.SetHVRunTimeCurrentLimit(this, iValueInt);
                    _statusPacket.runtimeCurrentLimit = BitConverter.ToUInt16(
                                     pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetHVRunCurrentLimit, 0, 2, true), 0);

                    ret = (iValueInt == _statusPacket.runtimeCurrentLimit) ? true : false;
                }
                else
                {
                    // Older firmware receives the raw value as two single-byte commands, low byte
                    // first, e.g. raw 0x01FF is sent as 0xFF and then 0x01. Each command must be
                    // answered by a MainStatus packet.
                    if (!_state.SetRunTimeCurrentLimitLow(this, (byte)(iValueInt & 0xff)))
                    {
                        return ret;
                    }

                    if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                    {
                        HandleError(recevieStatus);
                        return ret;
                    }

                    if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                    {
                        Log.WriteError(-5);
                        return ret;
                    }
                    // Only the reply to this second command is decoded, so the comparison below
                    // checks the full value after both halves have been applied.
                    if (!_state.SetRunTimeCurrentLimitHigh(this, (byte)((iValueInt & 0xff00) >> 8)))
                    {
                        return ret;
                    }

                    if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                    {
                        HandleError(recevieStatus);
                        return ret;
                    }

                    if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                    {
                        Log.WriteError(-5);
                        return ret;
                    }

                    NewStatusPacket(buf);
                    // Compares the raw value sent with the runtime limit decoded from the final
                    // status packet.
                    ret = (iValueInt == _statusPacket.runtimeCurrentLimit) ? true : false;

                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return ret;
        }

        /// <summary>
        /// HV example: 7.8125 A gives 61695 * 0.5 + 3840 = 34687.5, truncated to 34687; 0 A gives
        /// 3840. Non-HV raw falls as amps rise: 0 A gives 1023, 4 A gives 511, 8 A gives 0, and
        /// results below 0 are clamped to 0.
        /// </summary>
        public ushort raw_from_amps(float amps)
        {
            if (checkHardwareModel)
                return (ushort)((_HVCurrentTrackbarLimit - _HVCurrentTrackbarMin) * (amps / _HVCurrentLimitMax) + _HVCurrentTrackbarMin);
            else
                return (ushort)Math.Max(0, 1023 * (1.0f - (amps / 8.0f)));
        }

        /// <summary>
        /// Inverse of raw_from_amps. HV raw values below 3840 are raised to 3840 and so read as 0
        /// A; non-HV raw values above 1023 are lowered to 1023.
        /// </summary>
        public float amps_from_raw(ushort raw)
        {
            if (checkHardwareModel)
            {
                if (raw < _HVCurrentTrackbarMin)
                    raw = (ushort)_HVCurrentTrackbarMin;
                // The int difference is divided by the float span 61695, so this is floating-point
                // division, e.g. raw 34687 gives about 7.812.
                return _HVCurrentLimitMax * ((raw - _HVCurrentTrackbarMin) / (_HVCurrentTrackbarLimit - _HVCurrentTrackbarMin));
            }
            else
            {
                raw = Math.Min((ushort)1023, raw);

                // E.g. raw 511 gives 8 * 512 / 1023, about 4.004.
                return 8.0f * (1.0f - ((float)raw / 1023.0f));
            }
        }

        /// <summary>
        /// Mirrors SetRunTimeCurrentLimit for the power-up limit: same clamping, the same raw
        /// conversion and the same exchanges per hardware and firmware path.
        /// </summary>
        public bool SetPowerUpCurrentLimit(float value)
        {
            byte[] buf = null;

            if (_state is Disconnect)
                return false;

            if (!checkHardwareModel && value > 8.0)
            {
                Console.WriteLine("Warning: invalid current limit for this device.  Select a value below 8.00A");
                value = 8.0f;
            }

            ushort iValueInt = this.raw_from_amps(value);

            int recevieStatus = 0;
            bool ret = false;

            try
            {
                pmapi.Lock();
                // HV hardware and newer firmware share this exchange, comparing the 16-bit
                // readback with the raw value.
                if (checkHardwareModel)

                {
                    _state.setHVPowerUpCurrentLimit(this, iValueInt);
                    _statusPacket.powerupCurrentLimit = BitConverter.ToUInt16(
                                     pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetHVPowerUpCurrentLimit, 0, 2, true), 0);

                    ret = (iValueInt == _statusPacket.powerupCurrentLimit) ? true : false;

                }
                else if (checkFirmwareRevision)
                {
                    _state.setHVPowerUpCurrentLimit(this, iValueInt);
                    _statusPacket.powerupCurrentLimit = BitConverter.ToUInt16(
                                     pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetHVPowerUpCurrentLimit, 0, 2, true), 0);

                    ret = (iValueInt == _statusPacket.powerupCurrentLimit) ? true : false;

                }
                else
                {
                    // Older firmware receives the low byte and then the high byte, each answered
                    // by a MainStatus packet; only the second reply is decoded.
                    if (!_state.SetPowerUpCurrentLimitLow(this, (byte)(iValueInt & 0xff)))
                    {
                        return ret;
                    }

                    if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                    {
                        HandleError(recevieStatus);
                        return ret;
                    }

                    if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                    {
                        Log.WriteError(-5);
                        return ret;
                    }
                    if (!_state.SetPowerUpCurrentLimitHigh(this, (byte)((iValueInt & 0xff00) >> 8)))
                    {
                        return ret;
                    }

                    if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                    {
                        HandleError(recevieStatus);
                        return ret;
                    }

                    if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                    {
                        Log.WriteError(-5);
                        return ret;
                    }

                    NewStatusPacket(buf);
                    ret = (iValueInt == _statusPacket.powerupCurrentLimit) ? true : false;

                }
            }
            finally
            {
                pmapi.Unlock();
            }

            return ret;
        }

        /// <summary>
        /// Sets the power-up time: newer firmware compares a one-byte readback, and older firmware
        /// compares the value decoded from the MainStatus reply.
        /// </summary>
        public bool SetPowerUpTime(byte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
            {
                return false;
            }

            int recevieStatus = 0;
            bool ret = false;

            try
            {
                pmapi.Lock();
                // The state's send result is not checked on this path; success depends only on the
                // readback.
                if (checkFirmwareRevision)
                {
                    _state.SetPowerUpTime(this, value);
                    _statusPacket.powerupTime = pmapi.PM_SendUSBPacket(this, pmapi.Operation.setPowerupTime, 0, 1, true)[0];
                    ret = (value == _statusPacket.powerupTime) ? true : false;

                }
                else
                {
                    if (!_state.SetPowerUpTime(this, value))
                    {
                        return ret;
                    }

                    if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                    {
                        HandleError(recevieStatus);
                        return ret;
                    }

                    if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                    {
                        Log.WriteError(-5);
                        return ret;
                    }

                    NewStatusPacket(buf);
                    ret = (value == _statusPacket.powerupTime) ? true : false;

                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return ret;
        }

        /// <summary>
        /// Selects which channel is measured for voltage. Newer firmware accepts Main, Aux and USB;
        /// older firmware distinguishes only Main from everything else.
        /// </summary>
        public bool SetVoltageChannel(Channel voltchannel)
        {
            byte[] buf = null;
            if (_state is Disconnect)
            {
                return false;
            }
            // On the older path any channel other than Main, USB included, is sent as the Aux
            // command.
            bool mainFlag = (voltchannel == Channel.Main);

            int tryCount = 0;
            bool success = false;

            if (checkFirmwareRevision)
            {

                // The loop body sets success, so it runs once, and this branch runs without
                // pmapi.Lock.
                while (!success && tryCount < 3)
                {
                    switch (voltchannel)
                    {


                        case Channel.Main:
                            _state.SetMainVoltageChannel(this);
                            _voltChannel = Channel.Main;
                            break;
                        case Channel.Aux:
                            _state.SetAuxVoltageChannel(this);
                            _voltChannel = Channel.Aux;
                            break;
                        case Channel.USB:
                            if (checkFirmwareRevision)
                            {
                                _state.SetUSBVoltageChannel(this);
                                _voltChannel = Channel.USB;
                            }
                            break;

                    }
                    // Stores the one-byte readback in measurementDataset without comparing it, and
                    // the method then returns true.
                    _statusPacket.measurementDataset = pmapi.PM_SendUSBPacket(this, pmapi.Operation.setHVVoltageChannel, 0, 1, true)[0];
                    success = true;
                    // The requested channel is recorded whatever the readback was.
                    _voltChannel = voltchannel;
                }

            }
            else
            {

                try
                {
                    pmapi.Lock();
                    while (true)
                    {
                        // Send and read failures share tryCount; after more than three, the loop
                        // ends with success still false.
                        if ((mainFlag && !_state.SetMainVoltageChannel(this)) ||
                            (!mainFlag && !_state.SetAuxVoltageChannel(this)))
                        {
                            if (++tryCount > 3)
                                break;

                            pmapi.Purge(_handle);
                            continue;
                        }
                        if (_state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT) < 0)
                        {
                            if (++tryCount > 3)
                                break;

                            pmapi.Purge(_handle);
                            continue;
                        }

                        if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                        {
                            Log.WriteError(-5);
                            return success;
                        }

                        NewStatusPacket(buf);
                        // The reply confirms Main when bit 3 of leds is clear. E.g. asking for
                        // Main with leds 0x08 gives false, and asking for Aux with leds 0x08 gives
                        // true.
                        success = (mainFlag == ((_statusPacket.leds & 0x8) == 0));
                        break;

                    }
                }
                finally
                {
                    pmapi.Unlock();
                }
            }
            return success;
        }

        /// <summary>
        /// Sets the USB passthrough mode. The value 255 is rejected before any exchange.
        /// </summary>
        public bool SetUsbPassthroughMode(UsbPassthroughMode value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
            {
                return false;
            }

            if (value == (UsbPassthroughMode)255)
            {
                return false;
            }

            bool success = false;
            int recevieStatus = 0;

            try
            {
                pmapi.Lock();
                int tryCount = 0;
                while (true)
                {
                    // Newer firmware stores the one-byte readback and returns true without
                    // comparing it or updating the shared settings.
                    if (checkFirmwareRevision)
                    {
                        _state.SetUsbPassthroughMode(this, value);
                        _statusPacket.usbPassthroughMode = (UsbPassthroughMode)pmapi.PM_SendUSBPacket(this, pmapi.Operation.setUsbPassthroughMode, 0, 1, true)[0];
                        success = true;
                        break;
                    }

                    if (!_state.SetUsbPassthroughMode(this, value))
                    {
                        if (++tryCount > 3)
                            break;

                        pmapi.Purge(_handle);
                        continue;
                    }
                    // Unlike most setters, this read treats a status of 0 as a failure as well.
                    if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) <= 0)
                    {
                        if (++tryCount > 3)
                        {
                            HandleError(recevieStatus);
                            break;
                        }

                        pmapi.Purge(_handle);
                        continue;
                    }

                    if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                    {
                        Log.WriteError(-5);
                        return success;
                    }

                    NewStatusPacket(buf);
                    success = (value == _statusPacket.usbPassthroughMode);

                    if (success)
                    {
                        // The shared settings take the new mode only after the device's status
                        // confirms it.
                        _setting.usbPassthroughMode = _setting.cmdPassthroughMode = value;
                    }
                    break;

                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return success;
        }

        /// <summary>
        /// Sends the calibration-only mode through the state on newer firmware, with up to three
        /// retries after a failed send; nothing happens on older firmware.
        /// </summary>
        public bool setCalibrationOnlyMode(CalibrationOnlyMode mode)
        {
            bool ret = false;

            if (checkFirmwareRevision)
            {
                if (_state is Disconnect)
                {
                    return false;
                }

                try
                {
                    pmapi.Lock();
                    int tryCount = 0;
                    while (true)
                    {
                        if (!_state.SetCalibrationOnlyMode(this, mode))
                        {
                            if (++tryCount > 3)
                                break;

                            pmapi.Purge(_handle);
                            continue;
                        }

                        break;
                    }
                }
                finally
                {
                    pmapi.Unlock();
                }

            }
            return ret;
        }

        /// <summary>
        /// Packs the gain channel and setting into one 16-bit value and sends it through the state,
        /// with up to three retries after a failed send.
        /// </summary>
        public bool SetDynamicGain(DynamicGainChannel Channel, DynamicGainSetting Setting)
        {
            // Byte 0 becomes the setting and byte 1 the channel, so on a little-endian host the
            // short is channel * 256 + setting, e.g. channel 1 and setting 2 give 258.
            byte[] byte0 = new byte[2] { 0x00, (byte)Channel };
            byte0[0] = (byte)Setting;
            short bytes = BitConverter.ToInt16(byte0, 0);
            bool result = false;

            try
            {
                pmapi.Lock();
                int tryCount = 0;
                while (true)
                {
                    if (!_state.SetDynamicGain(this, bytes, Channel))
                    {
                        if (++tryCount > 3)
                            break;

                        pmapi.Purge(_handle);
                        continue;
                    }

                    break;
                }

                result = true;
            }
            finally
            {
                pmapi.Unlock();
            }

            return result;
        }

        /// <summary>
        /// Sets the main fine resistor offset: newer firmware compares a one-byte readback, and
        /// older firmware compares the value from the MainStatus reply.
        /// </summary>
        public bool SetMainResistorOffsetFine(sbyte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
            {
                return false;
            }
            int recevieStatus = 0;
            bool ret = false;

            try
            {
                pmapi.Lock();
                if (checkFirmwareRevision)
                {
                    _state.SetMainResistorOffsetFine(this, value);
                    // The readback byte is reinterpreted as signed, e.g. 0xFF reads as -1, so
                    // negative offsets compare correctly.
                    _statusPacket.mainFineResistorOffset = (sbyte)(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setMainFineResistorOffset, 0, 1, true)[0]);
                    ret = (value == _statusPacket.mainFineResistorOffset) ? true : false;

                }
                else
                {
                    if (!_state.SetMainResistorOffsetFine(this, value))
                    {
                        return ret;
                    }

                    if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                    {
                        HandleError(recevieStatus);
                        return ret;
                    }

                    if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                    {
                        Log.WriteError(-5);
                        return ret;
                    }
                    NewStatusPacket(buf);
                    ret = (value == _statusPacket.mainFineResistorOffset) ? true : false;

                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return ret;
        }

        public bool SetUsbResistorOffsetFine(sbyte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
            {
                return false;
            }

            int recevieStatus = 0;
            bool ret = false;

            try
            {
                pmapi.Lock();
                if (checkFirmwareRevision)
                {
                    _state.SetUsbResistorOffsetFine(this, value);
                    _statusPacket.usbFineResistorOffset = (sbyte)(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setUsbFineResistorOffset, 0, 1, true)[0]);
                    ret = (value == _statusPacket.usbFineResistorOffset) ? true : false;

                }
                else
                {
                    if (!_state.SetUsbResistorOffsetFine(this, value))
                    {
                        return ret;
                    }

                    if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                    {
                        HandleError(recevieStatus);
                        return ret;
                    }

                    if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                    {
                        Log.WriteError(-5);
                        return ret;
                    }

                    NewStatusPacket(buf);
                    ret = (value == _statusPacket.usbFineResistorOffset) ? true : false;

                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return ret;
        }

        public bool SetAuxResistorOffsetFine(sbyte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
            {
                return false;
            }
            int recevieStatus = 0;
            bool ret = false;

            try
            {
                pmapi.Lock();
                if (checkFirmwareRevision)
                {
                    _state.SetAuxResistorOffsetFine(this, value);
                    _statusPacket.auxFineResistorOffset = (sbyte)(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setAuxFineResistorOffset, 0, 1, true)[0]);
                    ret = (value == _statusPacket.auxFineResistorOffset) ? true : false;

                }
                else
                {
                    if (!_state.SetAuxResistorOffsetFine(this, value))
                    {
                        return ret;
                    }

                    if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                    {
                        HandleError(recevieStatus);
                        return ret;
                    }

                    if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                    {
                        Log.WriteError(-5);
                        return ret;
                    }

                    NewStatusPacket(buf);
                    ret = (value == _statusPacket.auxFineResistorOffset) ? true : false;
                }

            }
            finally
            {
                pmapi.Unlock();
            }
            return ret;
        }

        public bool SetMainResistorOffsetCoarse(sbyte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
            {
                return false;
            }

            int recevieStatus = 0;
            bool ret = false;

            try
            {
                pmapi.Lock();
                if (checkFirmwareRevision)
                {
                    _state.SetMainResistorOffsetCoarse(this, value);
                    _statusPacket.mainCoarseResistorOffset = (sbyte)(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setMainCoarseResistorOffset, 0, 1, true)[0]);
                    ret = (value == _statusPacket.mainCoarseResistorOffset) ? true : false;

                }
                else
                {
                    if (!_state.SetMainResistorOffsetCoarse(this, value))
                    {
                        return ret;
                    }

                    if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                    {
                        HandleError(recevieStatus);
                        return ret;
                    }

                    if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                    {
                        Log.WriteError(-5);
                        return ret;
                    }

                    NewStatusPacket(buf);
                    ret = (_statusPacket.mainCoarseResistorOffset == value) ? true : false;
                }
                
            }
            finally
            {
                pmapi.Unlock();
            }
            return ret;
        }

        /// <summary>
        /// Sets the fan temperature limit as an 8.8 fixed-point value; older firmware sends nothing
        /// and the method returns false.
        /// </summary>
        public bool SetFanTempLimit(float value)
        {
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;

            try
            {
                pmapi.Lock();
                if (checkFirmwareRevision)
                {
                    // The whole part is the floor of the value and the fraction is scaled by 256,
                    // e.g. 45.5 gives 45 and 128, sent as high byte 45 and low byte 128.
                    sbyte tempLimitInt = (sbyte)Math.Floor(value);
                    byte tempLimitFrac = (byte)((value - tempLimitInt) * (Math.Pow(2, 8)));
                    byte[] buf = new byte[2];
                    buf[1] = (byte)(tempLimitInt & 0xff);
                    buf[0] = (byte)(tempLimitFrac & 0xff);
                    Int16 tempshort = BitConverter.ToInt16(buf, 0);
                    _state.SetFanTempLimit(this, tempshort);
                    buf = pmapi.PM_SendUSBPacket(this, pmapi.Operation.setTemperatureLimit, 0, 2, true);
                    // The readback is decoded as high byte plus low byte / 256, e.g. 45 and 128
                    // give 45.5.
                    _statusPacket.temperatureLimit = buf[1] + buf[0] * (float)(Math.Pow(2, -8));
                    // Exact float comparison: a value that is not a multiple of 1/256 cannot
                    // match, e.g. 45.3 is sent with fraction 76 and reads back as 45.296875.
                    ret = (value == _statusPacket.temperatureLimit) ? true : false;
                }
            }
            finally
            {
                pmapi.Unlock();
            }

            return ret;
        }

        public bool SetUsbResistorOffsetCoarse(sbyte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
            {
                return false;
            }
            int recevieStatus = 0;
            bool ret = false;

            try
            {
                pmapi.Lock();
                if (checkFirmwareRevision)
                {
                    _state.SetUsbResistorOffsetCoarse(this, value);
                    _statusPacket.usbCoarseResistorOffset = (sbyte)(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setUsbCoarseResistorOffset, 0, 1, true)[0]);
                    ret = (value == _statusPacket.usbCoarseResistorOffset) ? true : false;
                }
                else
                {
                    if (!_state.SetUsbResistorOffsetCoarse(this, value))
                    {
                        return ret;
                    }

                    if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                    {
                        HandleError(recevieStatus);
                        return ret;
                    }

                    if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                    {
                        Log.WriteError(-5);
                        return ret;
                    }

                    NewStatusPacket(buf);
                    ret = (value == _statusPacket.usbCoarseResistorOffset) ? true : false;
                }

            }
            finally
            {
                pmapi.Unlock();
            }
            return ret;
        }

        /// <summary>
        /// This method and the five scale setters below run only on newer firmware. Each replaces
        /// the state's send result with a comparison against the 32-bit unsigned readback, which is
        /// also stored in the cached packet.
        /// </summary>
        public bool setMainFineScale(int value)
        {
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            if (checkFirmwareRevision)
            {
                ret = _state.SetMainFineScale(this, value);
                _statusPacket.mainFineScale = BitConverter.ToUInt32(
                    pmapi.PM_SendUSBPacket(this, pmapi.Operation.setMainFineScale, 0, 4, true), 0);
                // The unsigned readback is widened to long before comparing, so only arguments
                // from 0 to int.MaxValue can match.
                ret = ((long)_statusPacket.mainFineScale == value) ? true : false;
            }
            return ret;
        }

        public bool setMainCoarseScale(int value)
        {
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            if (checkFirmwareRevision)
            {
                ret = _state.SetMainCoarseScale(this, value);
                _statusPacket.mainCoarseScale = BitConverter.ToUInt32(
                    pmapi.PM_SendUSBPacket(this, pmapi.Operation.setMainCoarseScale, 0, 4, true), 0);
                ret = ((long)_statusPacket.mainCoarseScale == value) ? true : false;
            }
            return ret;
        }
        public bool setUsbFineScale(int value)
        {
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            if (checkFirmwareRevision)
            {
                ret = _state.setUsbFineScale(this, value);
                _statusPacket.usbFineScale = BitConverter.ToUInt32(
                    pmapi.PM_SendUSBPacket(this, pmapi.Operation.setUSBFineScale, 0, 4, true), 0);
                ret = ((long)_statusPacket.usbFineScale == value) ? true : false;
            }
            return ret;
        }
        public bool setUsbCoarseScale(int value)
        {
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            if (checkFirmwareRevision)
            {
                ret = _state.setUsbCoarseScale(this, value);
                _statusPacket.usbCoarseScale = BitConverter.ToUInt32(
                    pmapi.PM_SendUSBPacket(this, pmapi.Operation.setUSBCoarseScale, 0, 4, true), 0);
                ret = ((long)_statusPacket.usbCoarseScale == value) ? true : false;
            }
            return ret;
        }

        public bool setAuxFineScale(int value)
        {
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            if (checkFirmwareRevision)
            {
                ret = _state.setAuxFineScale(this, value);
                _statusPacket.auxFineScale = BitConverter.ToUInt32(
                    pmapi.PM_SendUSBPacket(this, pmapi.Operation.setAuxFineScale, 0, 4, true), 0);
                ret = ((long)_statusPacket.auxFineScale == value) ? true : false;
            }
            return ret;
        }
        public bool setAuxCoarseScale(int value)
        {
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            if (checkFirmwareRevision)
            {
                ret = _state.SetAuxCoarseScale(this, value);
                _statusPacket.auxCoarseScale = BitConverter.ToUInt32(
                    pmapi.PM_SendUSBPacket(this, pmapi.Operation.setAuxCoarseScale, 0, 4, true), 0);
                ret = ((long)_statusPacket.auxCoarseScale == value) ? true : false;
            }
            return ret;
        }
        /// <summary>
        /// This method and the five zero-offset setters below follow the scale pattern with a
        /// signed 16-bit readback; on older firmware they return false without sending anything.
        /// </summary>
        public bool SetMainFineZeroOffset(short value)
        {            
            if(_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            if(checkFirmwareRevision)
            {
                ret = _state.SetMainFineZeroOffset(this, value);
                _statusPacket.mainFineZeroOffset = BitConverter.ToInt16(
                    pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetMainFineZeroOffset, 0, 2, true), 0);
                ret = (_statusPacket.mainFineZeroOffset == value) ? true : false;
            }
            return ret;            
        }
        public bool SetMainCoarseZeroOffset(short value)
        {
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            if (checkFirmwareRevision)
            {
                ret = _state.SetMainCoarseZeroOffset(this, value);
                _statusPacket.mainCoarseZeroOffset = BitConverter.ToInt16(
                    pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetMainCoarseZeroOffset, 0, 2, true), 0);
                ret = (_statusPacket.mainCoarseZeroOffset == value) ? true : false;
            }
            return ret;            
        }
        public bool SetUSBFineZeroOffset(short value)
        {            
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            if (checkFirmwareRevision)
            {
                ret = _state.SetUSBFineZeroOffset(this, value);
                _statusPacket.USBFineZeroOffset = BitConverter.ToInt16(
                    pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetUSBFineZeroOffset, 0, 2, true), 0);
                ret = (_statusPacket.USBFineZeroOffset == value) ? true : false;
            }
            return ret;            
        }
        public bool SetUSBCoarseZeroOffset(short value)
        {
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            if (checkFirmwareRevision)
            {
                ret = _state.SetUSBCoarseZeroOffset(this, value);
                _statusPacket.USBCoarseZeroOffset = BitConverter.ToInt16(
                    pmapi.PM_SendUSBPacket(this, pmapi.Operation.SetUSBCoarseZeroOffset, 0, 2, true), 0);
                ret = (_statusPacket.USBCoarseZeroOffset == value) ? true : false;
            }
            return ret;
        }
        public bool setAuxFineZeroOffset(short value)
        {
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            if (checkFirmwareRevision)
            {
                ret = _state.setAuxFineZeroOffset(this, value);
                _statusPacket.AuxFineZeroOffset = BitConverter.ToInt16(
                    pmapi.PM_SendUSBPacket(this, pmapi.Operation.setAuxFineZeroOffset, 0, 2, true), 0);
                ret = (_statusPacket.AuxFineZeroOffset == value) ? true : false;
            }
            return ret;
        }
        public bool setAuxCoarseZeroOffset(short value)
        {
            if (_state is Disconnect)
            {
                return false;
            }
            bool ret = false;
            if (checkFirmwareRevision)
            {
                ret = _state.setAuxCoarseZeroOffset(this, value);
                _statusPacket.auxCoarseZeroOffset = BitConverter.ToInt16(
                    pmapi.PM_SendUSBPacket(this, pmapi.Operation.setAuxCoarseZeroOffset, 0, 2, true), 0);
                ret = (_statusPacket.auxCoarseZeroOffset == value) ? true : false;
            }
            return ret;
        }


        public bool SetAuxResistorOffsetCoarse(sbyte value)
        {
            byte[] buf = null;
            if (_state is Disconnect)
            {
                return false;
            }

            int recevieStatus = 0;
            bool ret = false;

            try
            {
                pmapi.Lock();
                if (checkFirmwareRevision)
                {
                    _state.SetAuxResistorOffsetCoarse(this, value);
                    _statusPacket.auxCoarseResistorOffset = (sbyte)(pmapi.PM_SendUSBPacket(this, pmapi.Operation.setAuxCoarseResistorOffset, 0, 1, true)[0]);
                    ret = (value == _statusPacket.auxCoarseResistorOffset) ? true : false;

                }
                else
                {
                    if (!_state.SetAuxResistorOffsetCoarse(this, value))
                    {
                        return ret;
                    }

                    if ((recevieStatus = _state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT)) < 0)
                    {
                        HandleError(recevieStatus);
                        return ret;
                    }

                    if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                    {
                        Log.WriteError(-5);
                        return ret;
                    }

                    NewStatusPacket(buf);
                    ret = (value == _statusPacket.auxCoarseResistorOffset) ? true : false;
                }
            }
            finally
            {
                pmapi.Unlock();
            }
            return ret;
        }

        /// <summary>
        /// Call this method to get the device status.
        /// </summary>
        /// <param name="statusType">
        /// Type of status packet to request
        /// </param>
        public bool UpdateStatus(pmapi.PacketType statusType)
        {
            byte[] buf = null;
            return GetStatusPacket(ref buf, statusType);
        }

        /// <summary>
        /// Reads an old-format status packet and caches the protocol, hardware and firmware
        /// versions from it. It then derives the resistor values, and on HV hardware it may ask for
        /// a DAC calibration.
        /// </summary>
        public void commonInit()
        {
            // The versions copied below come from whatever _statusPacket holds after this request;
            // if the request failed, those are the earlier values.
            UpdateStatus(pmapi.PacketType.oldStatus);
            _protocolVersion = _statusPacket.protocolVersion;
            _hardwareRevision = _statusPacket.hardwareRevision;
            _firmwareVersion = _statusPacket.firmwareVersion;


            // E.g. a main fine offset of -5 gives 0.050 - 0.0005 = 0.0495, and an aux offset of 10
            // gives 0.100 + 0.001 = 0.101.
            _mainFineResistorValue = 0.050f + (0.0001f * this._statusPacket.mainFineResistorOffset);
            _mainCoarseResistorValue = 0.050f + (0.0001f * this._statusPacket.mainCoarseResistorOffset);
            _usbFineResistorValue = 0.050f + (0.0001f * this._statusPacket.usbFineResistorOffset);
            _usbCoarseResistorValue = 0.050f + (0.0001f * this._statusPacket.usbCoarseResistorOffset);
            _auxFineResistorValue = 0.100f + (0.0001f * this._statusPacket.auxFineResistorOffset);
            _auxCoarseResistorValue = 0.100f + (0.0001f * this._statusPacket.auxCoarseResistorOffset);
            // Outside factory mode, HV hardware whose stored DAC calibration values fall outside
            // the accepted ranges gets a modal calibration dialog before the open completes.
            if (!_setting.isFactory)
            {
                bool dacCalHigh = this.checkDacCalHigh(this._statusPacket.dacCalHigh);
                bool dacCalLow = this.checkDacCalLow(this._statusPacket.dacCalLow);
                bool isHV = this._statusPacket.hardwareModel == (byte)0x02;
                // The non-short-circuit & operators give the same result as && here, because all
                // operands are plain bools.
                if (!(dacCalHigh & dacCalLow) & isHV)
                {
                    popupCalibrateVoltage voltage = new popupCalibrateVoltage(this);
                    voltage.ShowDialog();
                }
            }

        }
        /// <summary>
        /// Accepts values strictly between 0xD000 and 0xF000, so 0xD000 itself is rejected.
        /// </summary>
        public bool checkDacCalLow(ushort value)
        {
            if ((value > 0xD000u) && (value < 0xF000u))
                return true;
            else
                return false;
        }
        /// <summary>
        /// Accepts values strictly between 0xC000 and 0xD000; this range does not overlap the low
        /// range.
        /// </summary>
        public bool checkDacCalHigh(ushort value)
        {
            if ((value > 0xC000u) && (value < 0xD000u))
                return true;
            else
                return false;
        }

        /// <summary>
        /// Polls one old-format status packet and returns the main voltage, the measurement array
        /// and pmStatus taken from it.
        /// </summary>
        public bool GetCurrentMainVoltage(
            ref Measurement[] pMeasurementArray,
            ref byte pMainVoltage,
            ref byte pmStatus)
        {
            // Polling is refused during capture, while _allowPolling is false, and without an open
            // handle.
            if (!(_state is Stopped))
            {
               return false;              
            }

            if (_allowPolling == false)
            {
                return false;
            }

            if (_handle == Win32.INVALID_HANDLE_VALUE)
            {
                return false;                 
            }

            _polling = true;

            bool ret = false;
            byte[] buf = null;

            try
            {
                pmapi.Lock();
                // On the HV protocol no exchange is made, so the method returns false and the
                // outputs keep their values.
                if (!_HVPMProtcol)
                {
                    int tryCount = 0;
                    while (true)
                    {
                        // After three failed retries the error is logged, but a read is still
                        // tried.
                        if (!_state.GetLVStatus(this))
                        {
                            if (++tryCount <= 3)
                            {
                                pmapi.Purge(_handle);
                                continue;
                            }
                            HandleError(-12);
                        }

                        // Read failures, short packets and packets of the wrong type all add to
                        // the same tryCount; once it passes 3 the loop breaks and the method
                        // returns false.
                        if (_state.ReadPacket(this, ref buf, (int)DEFAULT_TIMEOUT) < 0 || buf == null)
                        {
                            if (++tryCount > 3)
                                break;

                            pmapi.Purge(_handle);
                            continue;

                        }

                        // From protocol version 15, a reply shorter than LVstatusPacketSize is
                        // discarded and the request is repeated.
                        if (_protocolVersion >= 15 && buf.Length < pmapi.LVstatusPacketSize)
                        {
                            if (++tryCount > 3)
                            {
                                Log.WriteError(-5);
                                break;
                            }

                            pmapi.Purge(_handle);
                            continue;
                        }

                        if (Protocol.GetPacketType(buf) != Protocol.PacketType.MainStatus)
                        {
                            if (++tryCount > 3)
                            {
                                Log.WriteError(-5);
                                break;
                            }

                            pmapi.Purge(_handle);
                            continue;
                        }

                        // avoid new format status
                        if (!checkFirmwareRevision || buf[1] == (int)pmapi.PacketType.MainStatus)
                        {
                            // On newer firmware only a packet whose byte 1 equals MainStatus
                            // exactly is taken; any other packet ends the loop with a false
                            // result.
                            pMainVoltage = Protocol.PickupMainVoltage(buf);
                            pMeasurementArray = Protocol.PickupMeasurement(buf);
                            pmStatus = Protocol.PickupPMStatus(buf);
                            NewStatusPacket(buf);
                            Array.Copy(buf, statusBuffer, buf[0] + 1);
                            // Written after NewStatusPacket, so this test, which needs both low
                            // bits of pmStatus clear, overrides the one-bit test there; e.g.
                            // pmStatus 0x02 ends up as disabled.
                            _setting.voutEnable = (_statusPacket.pmStatus & 3) == 0;
                            ret = true;
                        }
                        break;
                    }
                }
            }
            finally
            {
                pmapi.Unlock();
            }
            _polling = false;
            return ret;
        }

        /// <summary>
        /// Sorts one received packet into the queues while holding the _DataQueue lock, and returns
        /// a code that ReadThreadProc passes to HandleError when it is negative.
        /// </summary>
        private int HandleReceived(ref byte[] buf)
        {
            int ret = 0;

            lock (_DataQueue)
            {
                PacketType type = Protocol.GetPacketType(buf);

                switch (type)
                {
                    case Protocol.PacketType.MainStatus:
                        // Pending data is announced to the arrival callback with the queue length,
                        // and the settings event is signalled before the status packet is
                        // processed.
                        if (_DataQueue.Count != 0)
                        {
                            _eventArrived(this, _DataQueue.Count);
                            Win32.SetEvent(GlobalSetting.GetSettings()._event);
                        }

                        // The status buffer is queued without cloning, unlike sample packets, so
                        // the queue entry and the caller share the array.
                        lock (_PacketQueue)
                            _PacketQueue.Add(buf);

                        _PMStatus = Protocol.PickupPMStatus(buf);
                        this._statusPacket = pmapi.MakeStatusPacket(buf);
                        Array.Copy(buf, statusBuffer, buf[0] + 1);

                        // -7 makes HandleError return false, so a status packet arriving during
                        // capture ends ReadThreadProc's loop.
                        ret = -7;
                        break;
                    // Current and both calibration packet types get the queueing, the sequence
                    // check and the info-field checks below.
                    case Protocol.PacketType.Current:
                    case Protocol.PacketType.CalibRef:
                    case Protocol.PacketType.CalibZero:
                        lock (_PacketQueue)
                            _PacketQueue.Add((byte[])buf.Clone());

                        // The sequence counter advances even when the check fails. A sequence
                        // error returns -8, any other failure -11; both skip the data queue and
                        // let capture go on.
                        NotificationStatus status = Protocol.CheckSamplePacket(buf, this._sequence++);
                        if (status != NotificationStatus.OK)
                        {
                            if (status == NotificationStatus.SequenceNumberError)
                                ret = -8;
                            else
                                ret = -11;
                            break;
                        }

                        // The main-voltage bit gives -9 and otherwise the measurement-set bit
                        // gives -10. The packet is still queued below, and HandleError returns
                        // true for both codes, so capture goes on.
                        byte field = Protocol.GetInfoField(buf);
                        if ((field & (byte)(Protocol.InfoFieldMask.MainVoltage)) != 0)
                        {
                            ret = -9;
                        }
                        else if ((field & (byte)Protocol.InfoFieldMask.MeasurementSet) != 0)
                        {
                            ret = -10;
                        }

                        // Only Current packets reach _DataQueue; calibration packets are just
                        // counted.
                        if (type == Protocol.PacketType.Current)
                        {
                            _DataQueue.Add((byte[])buf.Clone());
                        }
                        else
                        {
                            count++;
                        }
                        break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Logs the code and returns true when acquisition may continue, false when it must stop;
        /// the local variable's false value stands for a critical error.
        /// </summary>
        private bool HandleError(int errorCode)
        {
            bool errorType = false;	// critical error

            Log.WriteError(errorCode);

            // Codes -13, -6, -5, -4, -1 and 0 also call StopCapture. Codes -12 and -7 return false
            // without stopping, and -8 to -11 and unlisted codes return true.
            switch (errorCode)
            {
                case -13:
                case -6:  // ERROR_SAMPLE_TIMEOUT
                case -5:  // ERROR_SAMPLE_INVALID_PACKET
                case -4:  // ERROR_SAMPLE_CHECKSUM
                case -1:  // ERROR_SAMPLE_READ_DEVICE_NAK
                case 0:   // ERROR_SAMPLE_READ_DEVICE_NODATA
                    StopCapture();
                    errorType = false;
                    break;
                case -12: // ERROR_NOT_AVAILABLE
                case -7:  // ERROR_SAMPLE_READ_SYSTEM_ERROR
                    errorType = false;
                    break;
                case -11: // ERROR_SAMPLE_READ_OVERFLOW
                case -10: // ERROR_SAMPLE_INVALID_INFO_MASK2
                case -9:  // ERROR_SAMPLE_INVALID_INFO_MASK1
                case -8:  // ERROR_SAMPLE_INVALID_SEQ_NUM
                    errorType = true;
                    break;
                default:
                    errorType = true;  // only indicate
                    break;
            }

            // Only -13, -12, -4 and -1 are reported to the status callback; other codes are only
            // logged.
            switch (errorCode)
            {
                case -13:
                    NotifyStatus(NotificationStatus.InvalidPacketLength);
                    break;
                case -12:
                    NotifyStatus(NotificationStatus.SentPacketError);
                    break;
                case -4:
                    NotifyStatus(NotificationStatus.ChecksumError);
                    break;
                case -1:
                    NotifyStatus(NotificationStatus.Disconnected);
                    break;
                default:
                    break;
            }

            return errorType;
        }

        /// <summary>
        /// Runs the capture loop at raised priority. When _stopping is set it also sends the stop
        /// command, drains the device and sets the Stopped state.
        /// </summary>
        private void ReadThreadProc()
        {
            byte[] buf = null;

            NotifyStatus(NotificationStatus.Acquiring);



            IntPtr hProcess = Win32.GetCurrentProcess();
            IntPtr hThread = Win32.GetCurrentThread();

            // The previous priorities are saved so that they can be restored after the loop, even
            // when the loop ends without a stop request.
            uint saveProcessPriority = Win32.GetPriorityClass(hProcess);
            int saveThreadPriority = Win32.GetThreadPriority(hThread);
            Win32.SetPriorityClass(hProcess, (uint)Win32.ProcessPriority.REALTIME_PRIORITY_CLASS);
            Win32.SetThreadPriority(hThread, (int)Win32.ThreadPriority.THREAD_PRIORITY_TIME_CRITICAL);

            int recevieStatus = 0;
            // Reset so that the first sample packet must carry sequence number 0.
            _sequence = 0;


            // Newer firmware moves through Ready into Run through the state's transitions; older
            // firmware is started with the state's Start command.
            if (checkFirmwareRevision)
            {

                _state.ChangeState(this, Ready.Instance());
                _state.ChangeState(this, Run.Instance());

            }
            else
            {
                _state.Start(this, uint.MaxValue, 2500);
            }



            // Both exit flags are checked each pass, so StopCapture or a HandleError result of
            // false ends the loop.
            while (_runFlag && !_stopping)
            {
                if (checkFirmwareRevision)
                {

                    // The sampler export is looked up again on every pass. It receives the device
                    // handle, the pipe and the event that ReadThreadProcTwo waits on.
                    var pointStartSampling = (Win32.pointStartSampling)(Marshal.GetDelegateForFunctionPointer(Win32.GetProcAddress(_MonsoonDll.gethandle(),"pointStartSampling"), typeof(Win32.pointStartSampling)));

                    pmapi.PM_SendUSBStartPacket(this, pmapi.Operation.sendStatus, 1250, uint.MaxValue);

                    pointStartSampling(this._handle, this._inPipe, this._BulkHandle);
                    
                }
                else
                {
                    // The first read waits _packetTimeout, and later reads wait DEFAULT_TIMEOUT.
                    recevieStatus = _state.ReadPacket(this, ref buf, (int)_packetTimeout);

                    // Checked again after the read, because a stop may have been requested while
                    // the read was waiting.
                    if (!_runFlag || _stopping)
                    {
                        break;

                    }
                    _packetTimeout = DEFAULT_TIMEOUT;

                    // A failed or empty read is passed to HandleError; its result becomes
                    // _runFlag, so a critical code ends the loop.
                    if (recevieStatus < 0 || buf == null)
                    {
                        _runFlag = HandleError(recevieStatus);
                        continue;
                    }

                    // A negative result from HandleReceived, such as -7 for a status packet, is
                    // handled the same way and skips the drop counting.
                    recevieStatus = HandleReceived(ref buf);
                    if (recevieStatus < 0)
                    {
                        _runFlag = HandleError(recevieStatus);
                        continue;
                    }

                    if (buf != null)
                    {
                        // Drop counts are read only from packets whose high nibble is 0x30 or the
                        // amp type and whose byte 2 has both low bits clear.
                        if ((((buf[1] & 0xf0) == 0x30) &&
                            ((buf[2] & 0x03) == 0)) ||
                            (((buf[1] & 0xf0) == (byte)pmapi.PacketType.amp) &&
                            ((buf[2] & 0x03) == 0)))
                        {
                            // Byte 4 gives the low part. From protocol 16, the byte at index
                            // buf[0] - 1 supplies the high part.
                            ushort dropped = (ushort)buf[4];
                            if (this._statusPacket.protocolVersion >= 16)
                            {
                                dropped |= (ushort)(buf[buf[0] - 1] << 8);
                            }

                            // Type 0x30 packets instead take bytes 4 and 5 as a little-endian
                            // value, e.g. 0x05 and 0x01 give 261.
                            if ((buf[1] & 0xf0) == 0x30)
                            {
                                dropped = BitConverter.ToUInt16(buf, 4);
                            }

                            // 0xffff is counted as a blocked packet and not added to the dropped
                            // total.
                            if (dropped == 0xffff)
                            {
                                _blockedPackets++;
                            }
                            else if (dropped > 0)
                            {
                                _droppedObs += dropped;
                            }
                        }
                    }
                }
                buf = null;

                // Because of the else, the second test fires only when _sizeNotify is at most the
                // count and the count is below 50; from 50 entries the event is signalled on every
                // pass.
                if (_DataQueue.Count >= 50)
                {
                    Win32.SetEvent(GlobalSetting.GetSettings()._event);
                }
                else if (_DataQueue.Count >= _sizeNotify)
                {
                    Win32.SetEvent(GlobalSetting.GetSettings()._event);
                }
            }

            // The stop handshake below runs only for a requested stop, not when the loop ended
            // because HandleError returned false.
            if (_stopping)
            {
                if (checkFirmwareRevision)
                {
                    pmapi.SendUSBStopPacket(this);
                }
                else
                {
                    pmapi.SendStopPacket(_handle);
                }

                byte[] buffer = new byte[128];
                int tryCount = 0;
                // Older firmware drains packets until a MainStatus reply appears or a read times
                // out, and resends the stop packet after every 20 other packets.
                if (!checkFirmwareRevision)
                {
                    while (pmapi.GetPacket(_handle, buffer, DEFAULT_TIMEOUT) > 0)
                    {
                        if (buffer[1] == (int)pmapi.PacketType.MainStatus)
                        {
                            break;
                        }

                        if (tryCount >= 20)
                        {
                            pmapi.SendStopPacket(_handle);
                            tryCount = 0;
                        }

                        tryCount++;
                    }

                    pmapi.Purge(_handle);

                }

                // The Stopped state and run state are set before StopCapture, so other threads see
                // the device as stopped once _stopping is cleared.
                ChangeState(Stopped.Instance());
                GlobalSetting.GetSettings().runState = RunState.Stopped;
                StopCapture();


                // _stopping is cleared last, which allows the next capture to start.
                _stopping = false;
                _allowPolling = true;
                if(FormPowerTool.instance != null)
                    FormPowerTool.instance._isRunning = false;

            }

            // The cleanup from here on runs for both a requested stop and an error exit.
            _samplingTimer.Stop();

            Win32.SetPriorityClass(hProcess, saveProcessPriority);
            Win32.SetThreadPriority(hThread, saveThreadPriority);
            buf = null;
            NotifyStatus(NotificationStatus.Stopped);

            if (FormPowerTool.instance != null)
                FormPowerTool.instance._isRunning = false;

            GlobalSetting.GetSettings().runState = RunState.Stopped;

            _allowPolling = true;

            // Signals the UI refresh event after the priorities are restored and Stopped has been
            // reported.
            Win32.SetEvent(_setting._refreshUIEvent);

            // In automation mode the automation controller is told that sampling has stopped.
            if (FormPowerTool.automationMode)
                Automation.instance.SampleStopped();

            System.Runtime.InteropServices.Marshal.CleanupUnusedObjectsInCurrentContext();
            return;

        }

        /// <summary>
        /// Copies 64-byte records from the native sampler's ring buffer into both queues until
        /// capture stops.
        /// </summary>
        private void ReadThreadProcTwo()
        {
            var ptr = Win32.GetProcAddress(_MonsoonDll.gethandle(), "getSamplePointer");
            var getSampleIndexPtr = (Win32.getQueueIndex)(Marshal.GetDelegateForFunctionPointer(Win32.GetProcAddress(_MonsoonDll.gethandle(), "getSampleIndexPointer"), typeof(Win32.getQueueIndex)));


            var getSamplePtr = (Win32.getSamplePtr)(Marshal.GetDelegateForFunctionPointer(ptr, typeof(Win32.getSamplePtr)));


            // Size in bytes of the native ring buffer, i.e. 10000 records of 64 bytes; the native
            // write index is a byte offset into it.
            int queueSize = 64 * 10000;

            var samplePtr = getSamplePtr();
            byte[] sampleBuff = new byte[64];
            // Both pointers come from the native library and are read with Marshal on each pass.
            var queueIndexPtr = getSampleIndexPtr();
            int top = 0;
            int bottom = 0;
            int j, k;

            // Both queues are emptied before the first pass.
            _DataQueue.Clear();
            _PacketQueue.Clear();
            // Setting the event once at the start lets the first pass begin without waiting.
            Win32.SetEvent(_BulkHandle);

            while (_runFlag && !_stopping)
            {
                try
                {
                    // The wait lasts at most 5 ms, so the index is also polled when no signal
                    // arrives. If reading fails, a message is shown and the previous top is kept.
                    Win32.WaitForSingleObject(_BulkHandle, 5);
                    top = Marshal.ReadInt32(queueIndexPtr);

                }
                catch
                {
                    MessageBox.Show("Error!");

                }



                // After a wrap only the tail up to the end of the buffer is copied on this pass.
                // E.g. bottom 639936 and index 128 copy one record at 639936; bottom then resets
                // to 0, and the next pass copies from 0.
                if (top < bottom)
                    top = queueSize;


                for (j = bottom; j < top; j += 64)
                {

                    // Each record is copied byte by byte into the reused scratch array.
                    for (k = 0; k < 63; k++)
                    {
                        sampleBuff[k] = Marshal.ReadByte(samplePtr, (int)(j + k));

                    }

                    // Each queue gets its own clone, because sampleBuff is overwritten by the next
                    // record.
                    lock (this._DataQueue)
                        _DataQueue.Add((byte[])sampleBuff.Clone());

                    lock (this._PacketQueue)
                        _PacketQueue.Add((byte[])sampleBuff.Clone());

                }

                if (_DataQueue.Count > _sizeNotify)
                {
                    Win32.SetEvent(GlobalSetting.GetSettings()._event);

                }
                // The next pass starts where this one stopped; reaching the end of the buffer
                // moves the cursor back to 0.
                bottom = top;

                if (bottom >= queueSize)
                    bottom = 0;

                // The event is reset after each pass, so the next wait returns only on a new
                // signal or on the 5 ms timeout.
                Win32.ResetEvent(_BulkHandle);

            }

            System.Runtime.InteropServices.Marshal.CleanupUnusedObjectsInCurrentContext();
            return;
        }

        /// <summary>
        /// Opening is left to the current state, which is expected to store the handle this class
        /// later reads through _handle.
        /// </summary>
        private bool OpenDeviceByPath(string path)
        {
            return _state.Open(this, path);
        }

        /// <summary>
        /// Prepares a new engine and empty queues, creates the event shared with the native
        /// sampler, and starts the capture threads.
        /// </summary>
        public bool StartCapture(int size)
        {
            GlobalSetting setting = GlobalSetting.GetSettings();

            // Uses the rates from the shared settings, not _hwSampleRate, e.g. 5000 / 1000 gives
            // 5.
            uint ratio = (uint)((uint)setting.hwSampleRate / (uint)setting.swSampleRate);

            // A new engine is built for each capture with the current status buffer.
            _engine = new SampleEngine(this.statusBuffer, ratio, true, true, true, true);
            _DataQueue.Clear();
            _PacketQueue.Clear();

            // Auto-reset event with a fixed name, created on each start and stored in _BulkHandle
            // for both threads.
            _BulkHandle = Win32.CreateEvent(IntPtr.Zero, false, false, "ReadRequestSent");

            _runFlag = true;
            // On newer firmware the copy thread is started before the read thread, so the queue
            // consumer is running when the sampler starts.
            if (checkFirmwareRevision)
            {
                _threadtwo = new Thread(ReadThreadProcTwo);
                _threadtwo.Start();
            }

            // The read thread is started on both firmware paths; on older firmware it does all the
            // reading itself.
            _thread = new Thread(ReadThreadProc);
            _thread.Start();


            return true;
        }



        /// <summary>
        /// On newer firmware a short sampling run is made to read one voltage value; on older
        /// firmware the cached status value is returned.
        /// </summary>
        public float getInstantVoltage()
        {

            if (checkFirmwareRevision)
            {
                // The state is switched to Run for this reading and back to Stopped at the end.
                _state.ChangeState(this, Run.Instance());

                List<byte[]> listbuf = new List<byte[]>();
                listbuf.Clear();

                byte[] buf = new byte[64];
                byte[] buf2 = new byte[64];
                uint size = 0;

                GCHandle t = GCHandle.Alloc(buf2, GCHandleType.Pinned);

                // The start request asks for 10 blocks of 0x3e8 each, and only the first 64-byte
                // bulk transfer is read below.
                ushort blocksize = 0x3e8;

                ushort count = 10;


                pmapi.PM_SendUSBStartPacket(this, pmapi.Operation.sendStatus, blocksize, count);

                // A pinned second buffer is passed to the bulk read and is freed after use.
                size = pmapi.PM_GetBulkData(this, ref buf, _inPipe, 64, size, t);
                // The byte pairs are swapped before BitConverter reads the 16-bit field at offset
                // 16.
                buf = this.SwizzleUSB(buf);

                // E.g. a raw value of 16000 gives 16000 * 0.0000625 * 2 = 2.0; on model 2 hardware
                // it is doubled again, to 4.0.
                float instantaneousVoltage = BitConverter.ToUInt16(buf, 16) * 6.25E-005f * 2.0f;
                if (checkHardwareModel)
                {
                    instantaneousVoltage *= 2.0f;
                }
                t.Free();
                _state.ChangeState(this, Stopped.Instance());

                return instantaneousVoltage;
            }
            else
            {
                // Older firmware returns the main voltage from the last cached status packet
                // without contacting the device.
                return this._statusPacket.fineObs.mainVoltage;

            }

        }
        /// <summary>
        /// Sets the stop flags and waits up to one second for the read thread; ReadThreadProc also
        /// calls this during its own stop handshake.
        /// </summary>
        public bool StopCapture()
        {
            _stopping = true;
            _runFlag = false;
            // The Join is attempted only when the calling thread is in the Running state.
            if (_thread != null && Thread.CurrentThread.ThreadState == System.Threading.ThreadState.Running)
            {

                _thread.Join(1000);
            }
            return true;
        }

        /// <summary>
        /// Maps Default, Fine and Coarse to 0, 1 and 2; any other mode sends 0. The packet is sent
        /// without the lock, and the result is true in every case.
        /// </summary>
        public bool SetSampleDataMeasurement(SampleMode mode)
        {
            int modenum = 0;

            switch (mode)
            {
                case SampleMode.Default:
                    modenum = 0;
                    break;
                case SampleMode.Fine:
                    modenum = 1;
                    break;
                case SampleMode.Coarse:
                    modenum = 2;
                    break;
            }


            pmapi.SendSetPacket(this._handle, pmapi.Operation.setSampleMode, modenum, 1);

            return true;
        }

        /// <summary>
        /// Moves every queued data entry to the caller under a single lock. When the queue is empty
        /// the caller's list is left unchanged.
        /// </summary>
        public bool GetDataFromQueue(ref List<byte[]> data)
        {
            lock (_DataQueue)
            {
                count = _DataQueue.Count;
                // The shared count field is overwritten with the number of entries taken.
                if (count > 0)
                {
                    data = this._DataQueue.GetRange(0, count);
                    _DataQueue.RemoveRange(0, count);
                }
            }
            return true;
        }

        /// <summary>
        /// Removes up to size packets from the front of the queue; false means the queue was empty
        /// and packets was left unchanged.
        /// </summary>
        public bool GetPacketsFromQueue(int size, ref List<byte[]> packets)
        {
            bool ret = false;

            // Not limit the size if the size argument is zero
            if (size == 0)
            {
                // A size of 0 means take every packet, using the count read before the lock is
                // taken.
                size = _PacketQueue.Count;
            }

            lock (_PacketQueue)
            {
                // E.g. size 5 with 3 queued packets removes 3, and size 2 with 3 queued packets
                // removes 2.
                int count = Math.Min(size, _PacketQueue.Count);
                if (count > 0)
                {
                    if (packets == null)
                    {
                        packets = new List<byte[]>();
                    }

                    // The caller's list, including one allocated just above, is replaced by a new
                    // list from GetRange.
                    packets = _PacketQueue.GetRange(0, count);
                    _PacketQueue.RemoveRange(0, count);

                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Stores the status first, so handlers that read Status see the new value.
        /// </summary>
        public void NotifyStatus(NotificationStatus status)
        {
            _currentStatus = status;
            if (_eventChanged != null)
                _eventChanged(this, status);
        }

        /// <summary>
        /// Rebuilds the parallel _sn and _path lists from the low-voltage and HV enumerations.
        /// HVonly skips the low-voltage enumeration, so only HV devices are listed.
        /// </summary>
        public bool Refresh(bool HVonly = false)
        {
            uint[] ports = new uint[MAX_DEVICE];
            UInt16[] vendorIds = new UInt16[MAX_DEVICE];
            uint[] HVports = new uint[MAX_DEVICE];
            UInt16[] HVvendorIds = new UInt16[MAX_DEVICE];


            UInt32 TotalCount = 0;
            UInt32 HVCount = 0;

            // Each enumeration fills arrays of MAX_DEVICE entries; the HV results are written
            // after the low-voltage ones.
            TotalCount = (HVonly) ? 0 : pmapi.EnumerateDevices(ports, vendorIds, (uint)ports.Length);
            HVCount = pmapi.HVEnumerateDevices(HVports, HVvendorIds, (uint)ports.Length);
            // Copies the HV results into the combined arrays just after the TotalCount low-voltage
            // entries.
            for (uint i = TotalCount; i < TotalCount + HVCount; i++)
            {
                vendorIds[i] = HVvendorIds[i - TotalCount];
                ports[i] = HVports[i - TotalCount];

            }

            TotalCount = HVCount + TotalCount;

            // Both lists are cleared together and refilled in one loop, which keeps the index of
            // each serial equal to the index of its path.
            _sn.Clear();
            _path.Clear();

            for (int devnum = 0; devnum < TotalCount; devnum++)
            {
                // The identifier value is stored as a decimal string; OpenDevice looks it up as
                // the serial.
                _sn.Add(vendorIds[devnum].ToString());
                // Each entry becomes a device path, e.g. port 5 gives \\.\COM5.
                _path.Add(@"\\.\COM" + ports[devnum].ToString());
            }

            Log.WriteLine("Refresh(): _sn.Count = " + _sn.Count.ToString());

            return true;
        }

        /// <summary>
        /// The reset is left to the current state, and its result is returned unchanged.
        /// </summary>
        public bool Reset()
        {
            return _state.ResetDevice(this);
        }
    }
}
