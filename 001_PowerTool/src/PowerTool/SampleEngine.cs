/*
 * Converts raw packets from a power-measurement device into averaged current, voltage and power
 * points for the main, USB and aux channels. ProcessPacket, processUSBPacket and
 * processLVUSBPacket each walk the observations in a packet. Calibration observations go into
 * small rolling buffers of zero and reference readings per channel and range, and measurement
 * observations are scaled against those buffers' averages and folded into running min, sum and max
 * fields. Once _obsPerSample observations have built up, OutputDataPoint turns the sums into
 * averages and queues a newDataFilePoint, a CalibratedObs, or both, while dropped observations are
 * queued as placeholder points. Consumers drain the queues through GetPointList and GetCalObsList,
 * which lock the same list objects the producers lock, and calibration drift is graded per channel
 * and published into the shared GlobalSetting.
 */
using System;
using static PowerTool.pmapi;
using System.Collections;
using System.Linq;

namespace PowerTool
{
    /// <summary>
    /// Holds all per-session state: calibration buffers, running aggregates for the point being
    /// built, the output queues and calibration status. One instance should be fed packets by one
    /// producer, while consumers read the queues from other threads through the locked accessors.
    /// </summary>
    public class SampleEngine
    {
        public const int missingRawCurrent = 0x8001;          // = -32,767 = 32769 
        /// <summary>
        /// Same 16-bit pattern as missingRawCurrent, read as signed: 0x8001 taken as a short is
        /// -32767, which equals -0x7fff.
        /// </summary>
        public const short PT4missingRawCurrent = -0x7fff;
        public const ushort missingRawVoltage = 0xffff;       // = 65,535

        /// <summary>
        /// Treats any magnitude above 1e20 as missing, so the positive infinities in
        /// _missingDataArray placeholder points match, and so would negative infinity. NaN does not
        /// match, because Math.Abs(NaN) is NaN and every comparison with NaN is false.
        /// </summary>
        public static bool IsMissingFloat(float x)
        {
            return Math.Abs(x) > 1.0e20;
        }

        bool _trackCalStatus = true;
        /// <summary>
        /// Returns the previous setting, so a caller can turn status tracking off for a while and
        /// then restore whatever was there before.
        /// </summary>
        public bool SetTrackCalStatus(bool val) { bool ret = _trackCalStatus; _trackCalStatus = val; return ret; }
        public bool GetTrackCalStatus() { return _trackCalStatus;}
        /// <summary>
        /// Template for placeholder points that stand in for dropped observations. It has 29
        /// entries, the same length as the float array OutputDataPoint builds (27 min/avg/max
        /// values plus two marker flags), so a placeholder lines up slot for slot with a real
        /// point.
        /// </summary>
        private float[] _missingDataArray = { float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                  float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                  float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                  float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                  float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                  float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                  float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                  float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                  float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity,
                                  float.PositiveInfinity, float.PositiveInfinity };

        /// <summary>
        /// Capacity of each current-calibration buffer, and also the fill level CheckCalibration
        /// waits for before it grades anything. TrackCalStatus can drop it to 3, and ArrayAdd then
        /// trims a buffer down to the new limit on its next insert.
        /// </summary>
        private uint _calsToKeep = 10;

        /// <summary>
        /// Rolling buffers of boxed int readings for the main channel. The matching property's
        /// getter returns the truncated average of up to _calsToKeep recent readings, and
        /// measurement scaling uses that average as the zero or reference point.
        /// </summary>
        private ArrayList _mainZeroCalFine = new ArrayList();
        private ArrayList _mainRefCalFine = new ArrayList();
        private ArrayList _mainZeroCalCoarse = new ArrayList();
        private ArrayList _mainRefCalCoarse = new ArrayList();

        /// <summary>
        /// Voltage-calibration readings written by VoltCalDeviation. They have their own capacity,
        /// _voltCalstoKeep, which TrackCalStatus never changes.
        /// </summary>
        private ArrayList _MainCalVolts = new ArrayList();
        private ArrayList _USBCalVolts = new ArrayList();
        private ArrayList _AuxCalVolts = new ArrayList();
        uint _voltCalstoKeep = 10;
        private ArrayList _usbZeroCalFine = new ArrayList();
        private ArrayList _usbRefCalFine = new ArrayList();
        private ArrayList _usbZeroCalCoarse = new ArrayList();
        private ArrayList _usbRefCalCoarse = new ArrayList();
        private ArrayList _auxZeroCalFine = new ArrayList();
        private ArrayList _auxRefCalFine = new ArrayList();
        private ArrayList _auxZeroCalCoarse = new ArrayList();
        private ArrayList _auxRefCalCoarse = new ArrayList();
        /// <summary>
        /// Buffers fed only by processLVUSBPacket for main and USB. Their short properties pass
        /// through the int overload of ArrayAdd, so the entries are boxed ints and ArrayAverage can
        /// unbox them.
        /// </summary>
        private ArrayList _shortmainZeroCalFine = new ArrayList();
        private ArrayList _shortmainRefCalFine = new ArrayList();
        private ArrayList _shortmainZeroCalCoarse = new ArrayList();
        private ArrayList _shortmainRefCalCoarse = new ArrayList();
        private ArrayList _shortusbZeroCalFine = new ArrayList();
        private ArrayList _shortusbRefCalFine = new ArrayList();
        private ArrayList _shortusbZeroCalCoarse = new ArrayList();
        private ArrayList _shortusbRefCalCoarse = new ArrayList();
        /// <summary>
        /// These buffers hold boxed ushort values and must only be read with ArrayAverageUshort.
        /// Unboxing a boxed ushort as int inside ArrayAverage would throw InvalidCastException, so
        /// each buffer must only ever receive one boxed type.
        /// </summary>
        private ArrayList _mainZeroCalFineUnsigned = new ArrayList();
        private ArrayList _mainRefCalFineUnsigned = new ArrayList();
        private ArrayList _mainZeroCalCoarseUnsigned = new ArrayList();
        private ArrayList _mainRefCalCoarseUnsigned = new ArrayList();
        private ArrayList _usbZeroCalFineUnsigned = new ArrayList();
        private ArrayList _usbRefCalFineUnsigned = new ArrayList();
        private ArrayList _usbZeroCalCoarseUnsigned = new ArrayList();
        private ArrayList _usbRefCalCoarseUnsigned = new ArrayList();

        /// <summary>
        /// Shared settings and the device singleton. The engine reads the status packet, the
        /// voltage channel, model and firmware flags and the dropped-observation counter from _d,
        /// and writes calibration status and voutError into _g.
        /// </summary>
        public GlobalSetting _g = GlobalSetting.GetSettings();
        Device _d = Device.Instance();

        /// <summary>
        /// State for Sync passthrough mode in OutputDataPoint. _syncCounter counts points since the
        /// last rising edge of marker 1, and _lastMarker1 holds the previous point's marker so that
        /// edge can be detected.
        /// </summary>
        int _syncCounter;
        bool _doingSync;
        bool _lastMarker1;

        private StatusPacket _statusPacket;
        private HardwareRevision _hardwareRevision = HardwareRevision.D;
        /// <summary>
        /// Number of measurement observations averaged into one output point. It is also the
        /// divisor that turns dropped-observation counts into placeholder counts, always wrapped in
        /// Math.Max(1, ...) so a value of 0 cannot divide by zero.
        /// </summary>
        private uint _obsPerSample;
        /// <summary>
        /// Select which output queue OutputDataPoint and the placeholder code fill. Either flag,
        /// both or neither may be set.
        /// </summary>
        private bool _calibratedObs;
        private bool _newDfp;

        /// <summary>
        /// Shunt resistor values derived once in CommonInit from status-packet offsets. They feed
        /// AddMeasurementToDataPoint and processLVUSBPacket.
        /// </summary>
        private float _mainResistorFine, _mainResistorCoarse;
        private float _usbResistorFine, _usbResistorCoarse;
        private float _auxResistorFine, _auxResistorCoarse;
        /// <summary>
        /// Per-channel, per-range scale factors. CommonInit loads them from the status packet or
        /// from global settings, Reset may validate or replace them, and processUSBPacket passes
        /// them to calculateCurrent and processCurrent.
        /// </summary>
        private float _mainFineScale, _mainCoarseScale;
        private float _usbFineScale, _usbCoarseScale;
        private float _auxFineScale, _auxCoarseScale;
        /// <summary>
        /// Added to the averaged zero calibration in processUSBPacket. They are only assigned in
        /// Reset's firmware-check branch; otherwise they keep the float default of 0.
        /// </summary>
        private float _mainFineZeroOffset, _mainCoarseZeroOffset;
        private float _usbFineZeroOffset, _usbCoarseZeroOffset;
        private float _auxFineZeroOffset, _auxCoarseZeroOffset;
        /// <summary>
        /// Voltages derived from the status packet in CommonInit. AddMeasurementToDataPoint reports
        /// them for every channel except the one whose voltage is actually measured.
        /// </summary>
        private float _initMainVoltage, _initUsbVoltage, _initAuxVoltage;
        /// <summary>
        /// Observations folded into the point being built. When it is 0 the next observation seeds
        /// min, sum and max instead of combining with stale values, so every path that abandons or
        /// emits a point sets it back to 0.
        /// </summary>
        private uint _sampleCount;

        /// <summary>
        /// These hold running sums while a point is being built. OutputDataPoint divides them by
        /// _sampleCount in place, so they are only true averages after that call.
        /// </summary>
        private float _avgMainCurrent;
        private float _avgUsbCurrent;
        private float _avgAuxCurrent;
        private float _avgMainVoltage;
        private float _avgUsbVoltage;
        private float _avgAuxVoltage;

        private float _minMainCurrent;
        private float _minUsbCurrent;
        private float _minAuxCurrent;
        private float _minMainVoltage;
        private float _minUsbVoltage;
        private float _minAuxVoltage;

        private float _maxMainCurrent;
        private float _maxUsbCurrent;
        private float _maxAuxCurrent;
        private float _maxMainVoltage;
        private float _maxUsbVoltage;
        private float _maxAuxVoltage;

        /// <summary>
        /// Which channel's voltage the device is measuring. Both USB packet paths refresh it from
        /// _d._voltChannel at the start of every packet.
        /// </summary>
        private Channel _voltChannel;
        
        /// <summary>
        /// OR and AND of each marker over the observations in the current point, giving "seen at
        /// least once" and "set throughout" flags for CalibratedObs.
        /// </summary>
        private bool _orMarker0;
        private bool _andMarker0;
        private bool _orMarker1;
        private bool _andMarker1;

        /// <summary>
        /// Running count of processed observations. It is the clock for the warm-up limits in
        /// CheckCalibration and IsCalibrated and for the warning and failure hold-off periods.
        /// </summary>
        private ulong _totalSampleCount;
        /// <summary>
        /// Per-channel calibration grade plus the _totalSampleCount value at the last warning and
        /// the last failure. CheckCalibration updates all three through ref parameters.
        /// </summary>
        private CalibrationStatus _mainCalStatus;
        private ulong _lastMainCalWarning;
        private ulong _lastMainCalFailure;
        private CalibrationStatus _usbCalStatus;
        private ulong _lastUsbCalWarning;
        private ulong _lastUsbCalFailure;
        private CalibrationStatus _auxCalStatus;
        private ulong _lastAuxCalWarning;
        private ulong _lastAuxCalFailure;

        /// <summary>
        /// Output queues. Every producer and consumer locks on the list object itself, so these
        /// fields must not be reassigned while another thread may hold a lock on the old instance.
        /// </summary>
        private ArrayList _newDfpList = new ArrayList();
        private ArrayList _calObsList = new ArrayList();

        private int _ZeroCalCount = 0;
        private int _refCalCount = 0;
        /// <summary>
        /// Counts packets discarded at start-up by the USB paths. Both paths drop a packet while
        /// _ignore is 500 or less, so the first 501 packets are ignored: packet 502 is the first
        /// one to see _ignore equal to 501.
        /// </summary>
        private int _ignore = 0;
        // this defines the range of the aux calibration
        int _auxWorkaroundCalRef = 30000;
        int _PacketsToIgnore = 500;

        /// <summary>
        /// Each shorter constructor forwards to CommonInit with defaults, and the statusPacket
        /// argument is not used by any of them. The two-argument form turns newDataFilePoint output
        /// on and everything else off.
        /// </summary>
        public SampleEngine(byte[] statusPacket, uint obsPerSample, bool newdfp, bool calibratedObs,
                                bool trackingCalStatus, bool doingSync)
        {
            CommonInit(statusPacket, obsPerSample, newdfp, calibratedObs, trackingCalStatus, doingSync);
        }

        public SampleEngine(byte[] statusPacket, uint obsPerSample, bool newdfp, bool calibratedObs, bool trackingCalStatus)
        {
            CommonInit(statusPacket, obsPerSample, newdfp, calibratedObs, trackingCalStatus, false);
        }

        public SampleEngine(byte[] statusPacket, uint obsPerSample, bool newdfp, bool calibratedObs)
        {
            CommonInit(statusPacket, obsPerSample, newdfp, calibratedObs, false, false);
        }

        public SampleEngine(byte[] statusPacket, uint obsPerSample)
        {
            CommonInit(statusPacket, obsPerSample, true, false, false, false);
        }

        /// <summary>
        /// Empties the main, USB and aux int calibration buffers, the sample count and the markers.
        /// The short, unsigned and voltage buffers, the output queues, _totalSampleCount and the
        /// scales are left untouched, unlike in Reset.
        /// </summary>
        public void Clear()
        {
            _sampleCount = 0;
            _mainZeroCalFine.Clear();
            _mainRefCalFine.Clear();
            _mainZeroCalCoarse.Clear();
            _mainRefCalCoarse.Clear();
            _usbZeroCalFine.Clear();
            _usbRefCalFine.Clear();
            _usbZeroCalCoarse.Clear();
            _usbRefCalCoarse.Clear();
            _auxZeroCalFine.Clear();
            _auxRefCalFine.Clear();
            _auxZeroCalCoarse.Clear();
            _auxRefCalCoarse.Clear();
            _orMarker0 = _orMarker1 = false;
            _andMarker0 = _andMarker1 = false;
        }

        /// <summary>
        /// Snapshot of the queue length taken under the same lock that producers use. It may be
        /// stale by the time the caller acts on it.
        /// </summary>
        public int PointCount
        {
            get
            {
                int count = 0;
                lock (_newDfpList)
                {
                    count = _newDfpList.Count;
                }
                return count;
            }
        }

        public ArrayList GetPointList()
        {
            return GetPointList(int.MaxValue);
        }

        /// <summary>
        /// Removes and returns up to maxPoints of the oldest points, or null (not an empty list)
        /// when there are none or maxPoints is zero or negative. GetRange returns a view tied to
        /// the underlying list, so it is cloned into an independent ArrayList before RemoveRange;
        /// otherwise the returned view would become invalid once the range is removed.
        /// </summary>
        public ArrayList GetPointList(int maxPoints)
        {
            ArrayList ret = null;

            if (_newDfpList == null)
                _newDfpList = new ArrayList();

            lock (_newDfpList)
            {
                maxPoints = Math.Min(maxPoints, _newDfpList.Count);
                if (maxPoints > 0)
                {
                    ret = (ArrayList)_newDfpList.GetRange(0, maxPoints).Clone();
                    _newDfpList.RemoveRange(0, maxPoints);
                }
            }
            return ret;
        }

        public ArrayList GetCalObsList()
        {
            return GetCalObsList(int.MaxValue);
        }

        /// <summary>
        /// Same drain-the-oldest contract as GetPointList, returning null when nothing is taken. If
        /// the copy or removal throws, the message goes to the console and null comes back, with
        /// the queue possibly left unchanged.
        /// </summary>
        public ArrayList GetCalObsList(int maxPoints)
        {
            ArrayList ret = null;

            if (_calObsList == null)
                _calObsList = new ArrayList();

            lock (_calObsList)
            {
                maxPoints = Math.Min(maxPoints, _calObsList.Count);
                if (maxPoints > 0)
                {
                    try
                    {
                        ret = (ArrayList)_calObsList.GetRange(0, maxPoints).Clone();
                        _calObsList.RemoveRange(0, maxPoints);
                    } catch (Exception e)
                    {
                        Console.WriteLine(e.Message);
                    }
                }
            }
            return ret;
        }

        public int CalObsCount
        {
            get
            {
                int count = 0;
                lock (_calObsList)
                {
                    count = _calObsList.Count;
                }
                return count;
            }
        }

        /// <summary>
        /// Sums boxed ushort entries into an int; with at most _calsToKeep values of 65535 or less
        /// this cannot overflow. Integer division truncates, so entries 100 and 101 average to 100,
        /// and an empty list gives 0.
        /// </summary>
        static ushort ArrayAverageUshort(ref ArrayList array)
        {
            int sum = 0;
            lock (array)
            {
                if (array.Count > 0)
                {
                    foreach (ushort val in array)
                        sum += val;
                }
            }
            return (ushort)(array.Count > 0 ? sum / array.Count : 0);
        }
        /// <summary>
        /// Truncating integer average of boxed int entries, or 0 when the list is empty. Truncation
        /// is toward zero, so -3 and -4 give -7 / 2 = -3.
        /// </summary>
        static int ArrayAverage(ref ArrayList  array)
        {
            int sum = 0;
            lock (array)
            {
                if (array.Count > 0)
                {
                    foreach (int val in array)
                        sum += val;
                }
            }

            if (array.Count <= 0)
                return 0;

            return sum / array.Count;
        }

        /// <summary>
        /// FIFO insert: the oldest entries are removed until the list is below limit, then the new
        /// value is appended, so the count never exceeds limit. If the limit has just dropped from
        /// 10 to 3, a full list of 10 loses its eight oldest entries and ends with 3.
        /// </summary>
        static void ArrayAdd(ref ArrayList array, int newVal, uint limit)
        {
            lock (array)
            {
                while (array.Count >= limit)
                    array.RemoveAt(0);
                array.Add(newVal);
            }
        }

        /// <summary>
        /// Boxes the value as ushort, so the target list must only be read back through
        /// ArrayAverageUshort.
        /// </summary>
        static void ArrayAdd(ref ArrayList array, ushort newVal, uint limit)
        {
            lock (array)
            {
                while (array.Count >= limit)
                    array.RemoveAt(0);
                array.Add(newVal);
            }
        }

        /// <summary>
        /// The getter and setter are not symmetric: writing appends one reading to a rolling
        /// buffer, and reading returns the truncated average of the buffer. Setting 1000 and then
        /// reading gives 1000 only if the buffer held nothing else.
        /// </summary>
        public int MainCalVolts
        {
            get => ArrayAverage(ref _MainCalVolts);
            set => ArrayAdd(ref _MainCalVolts, value, _voltCalstoKeep);
        }

        public int USBCalVolts
        {
            get => ArrayAverage(ref _USBCalVolts);
            set => ArrayAdd(ref _USBCalVolts, value, _voltCalstoKeep);
        }
        public int AuxCalVolts
        {
            get => ArrayAverage(ref _AuxCalVolts);
            set => ArrayAdd(ref _AuxCalVolts, value, _voltCalstoKeep);
        }
        /// <summary>
        /// Current-calibration properties for the main, USB and aux channels. Each one pushes into
        /// its own buffer capped at _calsToKeep and reads back the buffer's truncated average.
        /// </summary>
        public int MainZeroCalFine
        {
            get => ArrayAverage(ref _mainZeroCalFine);
            set => ArrayAdd(ref _mainZeroCalFine, value, _calsToKeep);
        }
        public int MainRefCalFine
        {
            get => ArrayAverage(ref _mainRefCalFine);
            set => ArrayAdd(ref _mainRefCalFine, value, _calsToKeep);
        }
        public int MainZeroCalCoarse
        {
            get => ArrayAverage(ref _mainZeroCalCoarse);
            set => ArrayAdd(ref _mainZeroCalCoarse, value, _calsToKeep);
        }
        public int MainRefCalCoarse
        {
            get => ArrayAverage(ref _mainRefCalCoarse);
            set => ArrayAdd(ref _mainRefCalCoarse, value, _calsToKeep);
        }
        public int UsbZeroCalFine
        {
            get => ArrayAverage(ref _usbZeroCalFine);
            set => ArrayAdd(ref _usbZeroCalFine, value, _calsToKeep);
        }
        public int UsbRefCalFine
        {
            get => ArrayAverage(ref _usbRefCalFine);
            set => ArrayAdd(ref _usbRefCalFine, value, _calsToKeep);
        }
        public int UsbZeroCalCoarse
        {
            get => ArrayAverage(ref _usbZeroCalCoarse);
            set => ArrayAdd(ref _usbZeroCalCoarse, value, _calsToKeep);
        }
        public int UsbRefCalCoarse
        {
            get => ArrayAverage(ref _usbRefCalCoarse);
            set => ArrayAdd(ref _usbRefCalCoarse, value, _calsToKeep);
        }
        public int AuxZeroCalFine
        {
            get => ArrayAverage(ref _auxZeroCalFine);
            set => ArrayAdd(ref _auxZeroCalFine, value, _calsToKeep);
        }
        public int AuxRefCalFine
        {
            get => ArrayAverage(ref _auxRefCalFine);
            set => ArrayAdd(ref _auxRefCalFine, value, _calsToKeep);
        }
        public int AuxZeroCalCoarse
        {
            get => ArrayAverage(ref _auxZeroCalCoarse);
            set => ArrayAdd(ref _auxZeroCalCoarse, value, _calsToKeep);
        }
        public int AuxRefCalCoarse
        {
            get => ArrayAverage(ref _auxRefCalCoarse);
            set => ArrayAdd(ref _auxRefCalCoarse, value, _calsToKeep);
        }

        /// <summary>
        /// The short values are stored as boxed ints, and the int average is cast back to short.
        /// Any average of shorts already fits in a short, so the cast loses nothing beyond the
        /// truncation the division already did.
        /// </summary>
        public short shortMainZeroCalFine
        {
            get => (short)ArrayAverage(ref _shortmainZeroCalFine);
            set => ArrayAdd(ref _shortmainZeroCalFine, value, _calsToKeep);
        }
        public short shortMainRefCalFine
        {
            get => (short)ArrayAverage(ref _shortmainRefCalFine);
            set => ArrayAdd(ref _shortmainRefCalFine, value, _calsToKeep);
        }
        public short shortMainZeroCalCoarse
        {
            get => (short)ArrayAverage(ref _shortmainZeroCalCoarse);
            set => ArrayAdd(ref _shortmainZeroCalCoarse, value, _calsToKeep);
        }
        public short shortMainRefCalCoarse
        {
            get => (short)ArrayAverage(ref _shortmainRefCalCoarse);
            set => ArrayAdd(ref _shortmainRefCalCoarse, value, _calsToKeep);
        }
        public short shortUsbZeroCalFine
        {
            get => (short)ArrayAverage(ref _shortusbZeroCalFine);
            set => ArrayAdd(ref _shortusbZeroCalFine, value, _calsToKeep);
        }
        public short shortUsbRefCalFine
        {
            get => (short)ArrayAverage(ref _shortusbRefCalFine);
            set => ArrayAdd(ref _shortusbRefCalFine, value, _calsToKeep);
        }
        public short shortUsbZeroCalCoarse
        {
            get => (short)ArrayAverage(ref _shortusbZeroCalCoarse);
            set => ArrayAdd(ref _shortusbZeroCalCoarse, value, _calsToKeep);
        }
        public short shortUsbRefCalCoarse
        {
            get => (short)ArrayAverage(ref _shortusbRefCalCoarse);
            set => ArrayAdd(ref _shortusbRefCalCoarse, value, _calsToKeep);
        }
        /// <summary>
        /// Unsigned counterparts, filled only by HVStoreCalibration and used by the third
        /// alternative in IsCalibrated.
        /// </summary>
        public ushort MainZeroCalFineUnsigned
        {
            get => ArrayAverageUshort(ref _mainZeroCalFineUnsigned);
            set => ArrayAdd(ref _mainZeroCalFineUnsigned, value, _calsToKeep);
        }
        public ushort MainRefCalFineUnsigned
        {
            get => ArrayAverageUshort(ref _mainRefCalFineUnsigned);
            set => ArrayAdd(ref _mainRefCalFineUnsigned, value, _calsToKeep);
        }
        public ushort MainZeroCalCoarseUnsigned
        {
            get => ArrayAverageUshort(ref _mainZeroCalCoarseUnsigned);
            set => ArrayAdd(ref _mainZeroCalCoarseUnsigned, value, _calsToKeep);
        }
        public ushort MainRefCalCoarseUnsigned
        {
            get => ArrayAverageUshort(ref _mainRefCalCoarseUnsigned);
            set => ArrayAdd(ref _mainRefCalCoarseUnsigned, value, _calsToKeep);
        }
        public ushort UsbZeroCalFineUnsigned
        {
            get => ArrayAverageUshort(ref _usbZeroCalFineUnsigned);
            set => ArrayAdd(ref _usbZeroCalFineUnsigned, value, _calsToKeep);
        }
        public ushort UsbRefCalFineUnsigned
        {
            get => ArrayAverageUshort(ref _usbRefCalFineUnsigned);
            set => ArrayAdd(ref _usbRefCalFineUnsigned, value, _calsToKeep);
        }
        public ushort UsbZeroCalCoarseUnsigned
        {
            get => ArrayAverageUshort(ref _usbZeroCalCoarseUnsigned);
            set => ArrayAdd(ref _usbZeroCalCoarseUnsigned, value, _calsToKeep);
        }
        public ushort UsbRefCalCoarseUnsigned
        {
            get => ArrayAverageUshort(ref _usbRefCalCoarseUnsigned);
            set => ArrayAdd(ref _usbRefCalCoarseUnsigned, value, _calsToKeep);
        }

        /// <summary>
        /// Bounds are exclusive, so a value equal to either limit counts as invalid. An invalid
        /// scale is replaced by defaultValue and written back through update, which Reset binds to
        /// a device setter. For example, a stored 65535 with max 65535 becomes 36500 and
        /// update(36500) is called; the callback's bool result is ignored.
        /// </summary>
        public float checkForValidScale(float scale, float minValue, float maxValue, float defaultValue, Func<int,bool> update)
        {
            if (scale <= minValue || scale >= maxValue)
            {
                scale = defaultValue;
                update((int)scale);
            }
            return scale;
        }
        /// <summary>
        /// Same rule as checkForValidScale, but the default is cast to short before it is handed to
        /// the callback.
        /// </summary>
        public float checkForValidOffset(float Offset, float minValue, float maxValue, float defaultValue, Func<short, bool> update)
        {
            if (Offset <= minValue || Offset >= maxValue)
            {
                Offset = defaultValue;
                update((short)Offset);
            }
            return Offset;
        }

        /// <summary>
        /// Restarts a session: counters, queues, int calibration buffers, markers and sync state
        /// are cleared before the scales are reloaded. Because CommonInit calls Reset last, this
        /// method decides the final scale values.
        /// </summary>
        public void Reset()
        {
            _sampleCount = 0;
            _totalSampleCount = 0;
            ClearPoints();
            _mainZeroCalFine.Clear();
            _mainRefCalFine.Clear();
            _mainZeroCalCoarse.Clear();
            _mainRefCalCoarse.Clear();
            _usbZeroCalFine.Clear();
            _usbRefCalFine.Clear();
            _usbZeroCalCoarse.Clear();
            _usbRefCalCoarse.Clear();
            _auxZeroCalFine.Clear();
            _auxRefCalFine.Clear();
            _auxZeroCalCoarse.Clear();
            _auxRefCalCoarse.Clear();
            _orMarker0 = _andMarker0 = false;
            _orMarker1 = _andMarker1 = false;
            _syncCounter = 0;
            _lastMarker1 = false;
            // Main and USB scales and zero offsets are re-read from the device status packet and
            // range-checked; an out-of-range value is replaced and written back to the device. The
            // aux scales are not touched here, so they keep whatever CommonInit loaded.
            if (_d.checkFirmwareRevision)
            {
                _mainFineScale = (float)_d._statusPacket.mainFineScale;
                _mainFineScale = checkForValidScale(_mainFineScale, -200, 65535, 36500, _d.setMainFineScale);
                
                _mainCoarseScale = (float)_d._statusPacket.mainCoarseScale;
                _mainCoarseScale = checkForValidScale(_mainCoarseScale, -200, 65535, 6400, _d.setMainCoarseScale);

                _usbFineScale = (float)_d._statusPacket.usbFineScale;
                _usbFineScale = checkForValidScale(_usbFineScale, -200, 65535, 14000, _d.setUsbFineScale);
                
                _usbCoarseScale = (float)_d._statusPacket.usbCoarseScale;
                _usbCoarseScale = checkForValidScale(_usbCoarseScale, -200, 65535, 600, _d.setUsbCoarseScale);

                _mainFineZeroOffset = _d._statusPacket.mainFineZeroOffset;
                _mainFineZeroOffset = checkForValidOffset(_mainFineZeroOffset, -200, 65535, 15, _d.SetMainFineZeroOffset);

                _mainCoarseZeroOffset = _d._statusPacket.mainCoarseZeroOffset;
                _mainCoarseZeroOffset = checkForValidOffset(_mainCoarseZeroOffset, -200, 65535, 15, _d.SetMainCoarseZeroOffset);

                _usbFineZeroOffset = _d._statusPacket.USBFineZeroOffset;
                _usbFineZeroOffset = checkForValidOffset(_usbFineZeroOffset, -200, 65535, 0, _d.SetUSBFineZeroOffset);
                
                _usbCoarseZeroOffset = _d._statusPacket.USBCoarseZeroOffset;
                _usbCoarseZeroOffset = checkForValidOffset(_usbCoarseZeroOffset, -200, 65535, 0, _d.SetUSBCoarseZeroOffset);

                _auxFineZeroOffset = _d._statusPacket.AuxFineZeroOffset;
                _auxFineZeroOffset = checkForValidOffset(_auxFineZeroOffset, -5000, 65535, -1700, _d.setAuxFineZeroOffset);
               
                _auxCoarseZeroOffset = _d._statusPacket.auxCoarseZeroOffset;
                _auxCoarseZeroOffset = checkForValidOffset(_auxCoarseZeroOffset, -5000, 65535, -250, _d.setAuxCoarseZeroOffset);

            }
            else
            {
                // Fixed scales for devices without the firmware check. These replace the values
                // CommonInit copied from global settings, and the zero offsets stay as they were.
                _mainFineScale = 36500;
                _mainCoarseScale = 6400;
                _usbFineScale = 14000;
                _usbCoarseScale = 640;

                _auxFineScale = 1;
                _auxCoarseScale = 253;
            }
        }

        /// <summary>
        /// Empties both output queues, skipping either one if its reference is null.
        /// </summary>
        public void ClearPoints()
        {
            if (_newDfpList != null)
                _newDfpList.Clear();
            if (_calObsList != null)
                _calObsList.Clear();
        }

        /// <summary>
        /// Order matters here. The old-status packet is fetched first and snapshotted into
        /// _statusPacket, which then provides the hardware revision and resistor offsets; devices
        /// with the firmware check also fetch non-volatile settings. Reset must run last, because
        /// it zeroes the counters and re-derives the scales.
        /// </summary>
        private void CommonInit(byte[] statusPacket, uint obsPerSample, bool newdfp, bool calibratedObs,
                                bool trackingCalStatus, bool doingSync)
        {
            _ignore = 0;
            _calibratedObs = calibratedObs;
            _newDfp = newdfp;

            _d.UpdateStatus(pmapi.PacketType.oldStatus);
            _statusPacket = _d._statusPacket;
            if (_d.checkFirmwareRevision)
            {
                _d.UpdateStatus(pmapi.PacketType.nonVolatileSettings);
            }

            _trackCalStatus = trackingCalStatus;

            _hardwareRevision = (HardwareRevision)_statusPacket.hardwareRevision;
            _obsPerSample = obsPerSample;

            // Each shunt value is a base plus the packet's offset in 0.0001 steps: an offset of 20
            // gives 0.05 + 0.002 = 0.052, while the aux shunts start from 0.1 instead.
            _mainResistorFine = 0.05f + _statusPacket.mainFineResistorOffset * 0.0001f;
            _mainResistorCoarse = 0.05f + _statusPacket.mainCoarseResistorOffset * 0.0001f;
            _usbResistorFine = 0.05f + _statusPacket.usbFineResistorOffset * 0.0001f;
            _usbResistorCoarse = 0.05f + _statusPacket.usbCoarseResistorOffset * 0.0001f;
            _auxResistorFine = 0.1f + _statusPacket.auxFineResistorOffset * 0.0001f;
            _auxResistorCoarse = 0.1f + _statusPacket.auxCoarseResistorOffset * 0.0001f;
            // Main is 2 plus 0.01 per setting step, so a setting of 150 gives 3.5. USB and aux use
            // 62.5e-6 per count, so a raw 48000 gives 3.0, doubled to 6.0 on revision E or later
            // for USB.
            _initMainVoltage = 2 + _statusPacket.mainVoltageSetting * 0.01f;
            _initUsbVoltage = _statusPacket.usbVoltage * 62.5f / 1e6f;
            if (_hardwareRevision >= HardwareRevision.E)
                _initUsbVoltage *= 2;
            _initAuxVoltage = _statusPacket.auxVoltage * 62.5f / 1e6f;
            // The aux factor stacks: revision F or later doubles it and the hardware-model check
            // doubles it again, so raw 32000 gives 2.0, 4.0 or 8.0.
            if (_hardwareRevision >= HardwareRevision.F)
                _initAuxVoltage *= 2;            
            if(_d.checkHardwareModel)
                _initAuxVoltage *= 2;

            _voltChannel = _d._voltChannel;

            _syncCounter = 0;
            _doingSync = doingSync;
            // Initial scales come from the device's status packet when the firmware check is set,
            // otherwise from global settings; Reset may then override either source.
            if (_d.checkFirmwareRevision)
            {
                _mainFineScale = (float)_d._statusPacket.mainFineScale;
                _mainCoarseScale = (float)_d._statusPacket.mainCoarseScale;
                _usbFineScale = (float)_d._statusPacket.usbFineScale;
                _usbCoarseScale = (float)_d._statusPacket.usbCoarseScale;
                _auxFineScale = (float)_d._statusPacket.auxFineScale;
                _auxCoarseScale = (float)_d._statusPacket.auxCoarseScale;
            }
            else
            {
                _mainFineScale = _g.mainFineScale;
                _mainCoarseScale = _g.mainCoarseScale;
                _usbFineScale = _g.usbFineScale;
                _usbCoarseScale = _g.usbCoarseScale;
                _auxFineScale = _g.auxFineScale;
                _auxCoarseScale = _g.auxCoarseScale;
            }

            Reset();
        }

        //
        // add a new measurement to data point
        //
        private void AddMeasurementToDataPoint(byte[] packet, ref int offset)
        {
            // Parses one 8-byte observation from a legacy measurement packet and folds it into the
            // point being built. offset is advanced by ref, so ProcessPacket can call this
            // repeatedly to walk consecutive observations. In every current word the low bit is a
            // range flag that is captured first and then cleared before scaling.
            short mainCoarseAdc = 0;
            short mainFineAdc = 0;
            bool mainCoarse = false;
            bool mainFine = false;
            short auxAdc = 0;
            bool auxCoarse = false;
            ushort usbAdc = 0;
            ushort gainAndFlags = 0;

            // Which word layout is read depends on the voltage channel. With USB selected, the
            // four words are main coarse, main fine, gain/flags and USB voltage, and no aux word
            // is read, so auxAdc stays 0 and auxCoarse false. Otherwise the third word is aux and
            // the fourth is gain/flags.
            if (_voltChannel == Channel.USB)
            {
                mainCoarseAdc = BitConverter.ToInt16(packet, offset);
                mainCoarse = (mainCoarseAdc & 0x01) != 0;
                mainCoarseAdc &= unchecked((short)0xfffe);
                offset += 2;
                mainFineAdc = BitConverter.ToInt16(packet, offset);
                mainFine = (mainFineAdc & 0x01) != 0;
                mainFineAdc &= unchecked((short)0xfffe);
                offset += 2;
                gainAndFlags = BitConverter.ToUInt16(packet, offset);
                auxCoarse = (auxAdc & 0x01) != 0;
                auxAdc &= unchecked((short)0xfffe);
                offset += 2;
                usbAdc = BitConverter.ToUInt16(packet, offset);
                offset += 2;
            }
            else
            {
                mainCoarseAdc = BitConverter.ToInt16(packet, offset);
                mainCoarse = (mainCoarseAdc & 0x01) != 0;
                mainCoarseAdc &= unchecked((short)0xfffe);
                offset += 2;
                mainFineAdc = BitConverter.ToInt16(packet, offset);
                mainFine = (mainFineAdc & 0x01) != 0;
                mainFineAdc &= unchecked((short)0xfffe);
                offset += 2;
                auxAdc = BitConverter.ToInt16(packet, offset);
                auxCoarse = (auxAdc & 0x01) != 0;
                auxAdc &= unchecked((short)0xfffe);
                offset += 2;
                gainAndFlags = BitConverter.ToUInt16(packet, offset);
                offset += 2;
            }

            // The two low bits of the gain/flags word are the event markers, and they are cleared
            // before the rest of the word is converted to a voltage.
            bool marker0 = (gainAndFlags & 0x01) != 0;
            bool marker1 = (gainAndFlags & 0x02) != 0;
            
            
            //
            // convert to value in amps or volts
            //
            float voltageMain = _initMainVoltage;
            float voltageUsb = _initUsbVoltage;
            float voltageAux = _initAuxVoltage;

            // A masked word of 0x8000 gives 32768 * 62.5e-6 = 2.048. That is doubled to 4.096 for
            // the main channel on firmware 17 or later, and doubled again on the hardware model.
            gainAndFlags &= 0xfffc;
            float setV = gainAndFlags * 62.5f / 1e6f;
            if (_voltChannel == Channel.Main)
            {
                if (_d._statusPacket.firmwareVersion >= 17)
                    setV *= 2;
                if (_d.checkHardwareModel)
                    setV *= 2;
            }
            else if (_voltChannel == Channel.USB)
            {
                if (_d._statusPacket.firmwareVersion >= 17)
                    setV *= 2;
            }
            else if (_voltChannel == Channel.Aux)
            {
                if (_d.checkHardwareModel)
                    setV *= 4;
                else if (_d._statusPacket.firmwareVersion >= 17)
                    setV *= 2;
            }
            // Only the measured channel gets a live voltage; the others keep their initial values
            // from CommonInit. The USB voltage comes from its own word, always multiplied by 2,
            // rather than from setV.
            if (_voltChannel == Channel.Main)
                voltageMain = setV;
            else if (_voltChannel == Channel.USB)
                voltageUsb = usbAdc * 62.5f / 1e6f *2;
            else if (_voltChannel == Channel.Aux)
                voltageAux = setV;

            float scale = 0;
            // The range flag on the first word selects the coarse or fine resistor, scale and
            // calibration for main. If the averaged reference equals the averaged zero, A_per_Adc
            // becomes 0, which avoids a division by zero and yields 0 current.
            float resistor = mainCoarse ? _mainResistorCoarse : _mainResistorFine;

            scale = mainCoarse ? 3103.4f : 35946;
            float resScale = _d.checkHardwareModel ? 0.054f : 0.05f;
            float refVoltage = mainCoarse ? MainRefCalCoarse : MainRefCalFine;
            float zeroVoltage = mainCoarse ? MainZeroCalCoarse : MainZeroCalFine;
            float A_per_Adc = (refVoltage == zeroVoltage) ? 0 : (scale / (refVoltage - zeroVoltage));
            // Worked example in coarse range with a 0.05 resistor on a non-model device: ref 20100
            // and zero 100 give 3103.4 / 20000 ≈ 0.155 per count, and an ADC of 10100 gives about
            // 1551.7. A fine-range result is additionally divided by 1000 below.
            float mainCurrent = resScale / resistor * A_per_Adc * (mainCoarseAdc - zeroVoltage);

            if (!mainCoarse)
                mainCurrent /= 1000;

            // The second word's range flag drives the USB calculation. When it is set, the coarse
            // USB resistor, scale and calibration are used, just as the first word's flag selects
            // coarse values for main.
            if (mainFine)
            {
                resistor = _usbResistorCoarse;
            }
            else
            {
                resistor = _usbResistorFine;
            }

            scale = mainFine ? 3103.4f : 35946;
            refVoltage = mainFine ? UsbRefCalCoarse : UsbRefCalFine;
            zeroVoltage = mainFine ? UsbZeroCalCoarse : UsbZeroCalFine;
            A_per_Adc = (refVoltage == zeroVoltage) ? 0 : (scale / (refVoltage - zeroVoltage));

            float usbCurrent = resScale / resistor * A_per_Adc * (mainFineAdc - zeroVoltage);

            if (!mainFine)
                usbCurrent /= 1000;

            // The aux current uses only the zero calibration: no reference average enters the
            // formula, just a fixed per-range scale times the reading's distance from zero.
            resistor = auxCoarse ? _auxResistorCoarse : _auxResistorFine;

            scale =  auxCoarse ? 0.05049f : 1.289f;
            zeroVoltage = auxCoarse ? AuxZeroCalCoarse : AuxZeroCalFine;
            float auxCurrent = 0.1f / resistor * scale * (auxAdc - zeroVoltage);

            if (!auxCoarse)
                auxCurrent /= 1000;

            // The first observation of a point seeds min, sum and max for every quantity, and
            // later ones extend them. The markers are OR-ed and AND-ed so the point records
            // whether each marker was ever set and whether it was set throughout.
            if (_sampleCount++ == 0)
            {
                _avgMainCurrent = _minMainCurrent = _maxMainCurrent = mainCurrent;
                _avgUsbCurrent = _minUsbCurrent = _maxUsbCurrent = usbCurrent;
                _avgAuxCurrent = _minAuxCurrent = _maxAuxCurrent = auxCurrent;
                _avgMainVoltage = _minMainVoltage = _maxMainVoltage = voltageMain;
                _avgUsbVoltage = _minUsbVoltage = _maxUsbVoltage = voltageUsb;
                _avgAuxVoltage = _minAuxVoltage = _maxAuxVoltage = voltageAux;
                _orMarker0 = _andMarker0 = marker0;
                _orMarker1 = _andMarker1 = marker1;
            }
            else
            {
                _avgMainCurrent += mainCurrent;
                _minMainCurrent = Math.Min(_minMainCurrent, mainCurrent);
                _maxMainCurrent = Math.Max(_maxMainCurrent, mainCurrent);
                _avgUsbCurrent += usbCurrent;
                _minUsbCurrent = Math.Min(_minUsbCurrent, usbCurrent);
                _maxUsbCurrent = Math.Max(_maxUsbCurrent, usbCurrent);
                _avgAuxCurrent += auxCurrent;
                _minAuxCurrent = Math.Min(_minAuxCurrent, auxCurrent);
                _maxAuxCurrent = Math.Max(_maxAuxCurrent, auxCurrent);
                _avgMainVoltage += voltageMain;
                _minMainVoltage = Math.Min(_minMainVoltage, voltageMain);
                _maxMainVoltage = Math.Max(_maxMainVoltage, voltageMain);
                _avgUsbVoltage += voltageUsb;
                _minUsbVoltage = Math.Min(_minUsbVoltage, voltageUsb);
                _maxUsbVoltage = Math.Max(_maxUsbVoltage, voltageUsb);
                _avgAuxVoltage += voltageAux;
                _minAuxVoltage = Math.Min(_minAuxVoltage, voltageAux);
                _maxAuxVoltage = Math.Max(_maxAuxVoltage, voltageAux);

                _orMarker0 |= marker0; _orMarker1 |= marker1;
                _andMarker0 &= marker0; _andMarker1 &= marker1;
            }
        }

        /// <summary>
        /// Closes the point being built, if any, and reports how many complete items are queued.
        /// With _sampleCount at 0 nothing is emitted and only the counts are read.
        /// </summary>
        public int OutputDataPoint()
        {
            if (_sampleCount > 0)
            {
                //
                // average
                //
                _avgMainCurrent /= _sampleCount;
                _avgUsbCurrent /= _sampleCount;
                _avgAuxCurrent /= _sampleCount;
                _avgMainVoltage /= _sampleCount;
                _avgUsbVoltage /= _sampleCount;
                _avgAuxVoltage /= _sampleCount;

                //
                // compute derived values
                //
                float avgMainPower = _avgMainCurrent * _avgMainVoltage;
                float minMainPower = _minMainCurrent * _minMainVoltage;
                float maxMainPower = _maxMainCurrent * _maxMainVoltage;

                float avgUsbPower = _avgUsbCurrent * _avgUsbVoltage;
                float minUsbPower = _minUsbCurrent * _minUsbVoltage;
                float maxUsbPower = _maxUsbCurrent * _maxUsbVoltage;

                float avgAuxPower = _avgAuxCurrent * _avgAuxVoltage;
                float minAuxPower = _minAuxCurrent * _minAuxVoltage;
                float maxAuxPower = _maxAuxCurrent * _maxAuxVoltage;

                float fOrMarker0 = _orMarker0 ? 1 : 0;
                float fOrMarker1 = _orMarker1 ? 1 : 0;

                int numSamples = 1;

                if (_doingSync && _g.usbPassthroughMode == UsbPassthroughMode.Sync)
                {
                    // Sync mode tracks the rising edge of marker 1 across points. With
                    // hwSampleRate 1000: if the counter has reached 999 with no new edge, the
                    // point is dropped. If an edge arrives when the incremented counter is 990,
                    // numSamples becomes 1000 - 990 + 1 = 11, so the point is repeated 11 times
                    // before the counter restarts at 0.
                    int sampleRate = _g.hwSampleRate;
                    bool thisMarker1 = _orMarker1 && (!_lastMarker1);
                    _lastMarker1 = _orMarker1;

                    // If the counter reaches rate-1 with no new marker, the point is discarded and
                    // 0 is returned. _sampleCount is reset so the next point starts fresh.
                    if (_syncCounter >= sampleRate - 1 && !thisMarker1)
                    {
                        _lastMarker1 = false;
                        _sampleCount = 0;
                        return 0;
                    }
                    ++_syncCounter;
                    if (thisMarker1 && _syncCounter < sampleRate && _syncCounter > 1)
                        numSamples = sampleRate - _syncCounter + 1;
                    if (thisMarker1)
                        _syncCounter = 0;
                }

                //
                // store the data
                //
                for (int i = 0; i < numSamples; i++)
                {
                    // When a point is repeated to pad a sync interval, only the last copy carries
                    // marker 1, so exactly one marker edge reaches the output. This also
                    // overwrites _orMarker1, which the CalibratedObs built below reads.
                    if (_doingSync && _g.usbPassthroughMode == UsbPassthroughMode.Sync && numSamples > 1)
                    {
                        _orMarker1 = (i == (numSamples - 1));
                        fOrMarker1 = _orMarker1 ? 1 : 0;
                    }

                    // The float order here (power, current and voltage as min/avg/max for main,
                    // then USB, then aux, then the two markers) must stay in step with
                    // _missingDataArray, which provides placeholders of the same length.
                    if (_newDfp)
                    {
                        newDataFilePoint dataPoint = new newDataFilePoint(
                            new float[] {minMainPower,avgMainPower,maxMainPower,_minMainCurrent,_avgMainCurrent,_maxMainCurrent,
                                        _minMainVoltage,_avgMainVoltage,_maxMainVoltage,minUsbPower,avgUsbPower,maxUsbPower,
                                        _minUsbCurrent,_avgUsbCurrent,_maxUsbCurrent,_minUsbVoltage,_avgUsbVoltage,_maxUsbVoltage,
                                        minAuxPower,avgAuxPower,maxAuxPower,_minAuxCurrent,_avgAuxCurrent,_maxAuxCurrent,
                                        _minAuxVoltage, _avgAuxVoltage, _maxAuxVoltage, fOrMarker0, fOrMarker1 },
                            _g.captureDataMask, true);
                        lock (_newDfpList)
                        {
                            _newDfpList.Add(dataPoint);
                        }
                    }

                    if (_calibratedObs)
                    {
                        // Unlike the file point, the calibrated observation also carries the AND
                        // markers and the number of observations averaged, so a consumer can
                        // weight the point.
                        CalibratedObs obs = new CalibratedObs(_minMainCurrent, _avgMainCurrent, _maxMainCurrent,
                                                              _minUsbCurrent, _avgUsbCurrent, _maxUsbCurrent,
                                                              _minAuxCurrent, _avgAuxCurrent, _maxAuxCurrent,
                                                              _minMainVoltage, _avgMainVoltage, _maxMainVoltage,
                                                              _minUsbVoltage, _avgUsbVoltage, _maxUsbVoltage,
                                                              _minAuxVoltage, _avgAuxVoltage, _maxAuxVoltage,
                                                              minMainPower, avgMainPower, maxMainPower,
                                                              minUsbPower, avgUsbPower, maxUsbPower,
                                                              minAuxPower, avgAuxPower, maxAuxPower,
                                                              _orMarker0, _andMarker0, _orMarker1, _andMarker1, _sampleCount);

                        lock (_calObsList)
                            _calObsList.Add(obs);
                    }

                }
                //
                // reset counters
                //
                _sampleCount = 0;
            }

            //
            // return number of observations in output list
            //
            int newDfpCount = 0;
            lock (_newDfpList)
            {
                newDfpCount = _newDfpList.Count;
            }
            int calObsCount = 0;
            lock (_calObsList)
            {
                calObsCount = _calObsList.Count;
            }

            // Reports the number of complete pairs. If one queue is empty, for example because its
            // output is switched off, the other queue's count is used; otherwise the smaller
            // count, so 5 file points and 3 observations give 3.
            int ret = 0;
            if (newDfpCount == 0)
                ret = calObsCount;
            else if (calObsCount == 0)
                ret = newDfpCount;
            else
                ret = Math.Min(calObsCount, newDfpCount);
            return ret;
        }
        
        /// <summary>
        /// Reference calibrations fail outside ±10% of the average. Min and Max keep the bounds
        /// ordered for negative averages: an average of -1000 gives a low limit of min(-900, -1100)
        /// = -1100. Zero calibrations use a fixed band instead, 100 counts for fine and 10 for
        /// coarse.
        /// </summary>
        private double LowFailCalLimit(SampleType sampleType, bool fineScale, int avg)
        {
            if (sampleType != SampleType.zeroCal)
            {
                return Math.Min(avg * 0.90, avg * 1.10);
            }
            
            return fineScale ? avg - 100 : avg - 10;
        }
        /// <summary>
        /// Mirror of LowFailCalLimit: for an average of 2000, a reference reading fails above 2200,
        /// and a fine zero reading fails above 2100.
        /// </summary>
        private double HighFailCalLimit(SampleType sampleType, bool fineScale, int avg)
        {
            if (sampleType == SampleType.zeroCal)
            {
                if (fineScale)
                    return avg+100;
                return avg+10;
            }
            return Math.Max(avg * 0.90, avg * 1.10);
        }

        /// <summary>
        /// Warning bands are half the width of the failure bands: ±5% for references, and ±50
        /// (fine) or ±5 (coarse) counts for zero readings.
        /// </summary>
        private double LowWarnCalLimit(SampleType sampleType, bool fineScale, int avg)
        {
            if (sampleType != SampleType.zeroCal)
            {
                return Math.Min(avg * 0.95, avg * 1.05);
            }
            return fineScale ? avg - 50 : avg - 5;
        }

        private double HighWarnCalLimit(SampleType sampleType, bool fineScale, int avg)
        {
            if (sampleType != SampleType.zeroCal)
            {
                return Math.Max(avg * 0.95, avg * 1.05);
            }

            return fineScale ? avg + 50 : avg + 5;
        }

        /// <summary>
        /// Widens the unsigned values to int and applies the same grading, so a ushort reading
        /// above 32767 is compared as a positive number.
        /// </summary>
        private bool CheckCalibration(SampleType sampleType, bool fineScale, ushort val, ushort avg, int count,
                                      ref CalibrationStatus status,
                                      ref ulong lastWarningCount, ref ulong lastFailureCount, string channelname)
        {
            return CheckCalibration(sampleType, fineScale, (int)val, (int)avg, count, ref status, ref lastWarningCount, ref lastFailureCount, channelname);

        }
        /// <summary>
        /// Grades one calibration reading against the buffer's average, but only once the buffer
        /// holds at least _calsToKeep entries and more than 1000 observations have passed; before
        /// that, status is left as it is. The return value is true only when the status is OK, and
        /// every caller shown ignores it.
        /// </summary>
        private bool CheckCalibration(SampleType sampleType, bool fineScale, int val, int avg, int count,
                                      ref CalibrationStatus status, 
                                      ref ulong lastWarningCount, ref ulong lastFailureCount, string channelname)
        {
            if (count >= _calsToKeep && _totalSampleCount > 1000)
            {
                double lowFailVal = LowFailCalLimit(sampleType, fineScale, avg);
                double highFailVal = HighFailCalLimit(sampleType, fineScale, avg);

                bool fail = (val < lowFailVal || val > highFailVal);
                double seq;
                if (val < lowFailVal)
                {
                    seq = lowFailVal / val;
                }
                else
                {
                    seq = val / highFailVal;
                }

                // Failed is sticky: each failing reading restarts the clock. Status only drops
                // back to Warning after more than hwSampleRate / 2 observations (500 at 1000)
                // without a failure, as measured by Utils.WrapDiff.
                if (status == CalibrationStatus.Failed)
                {
                    if (fail)
                    {
                        lastFailureCount = _totalSampleCount;
                    }
                    else if (Utils.WrapDiff(_totalSampleCount, lastFailureCount) > (ulong)(_g.hwSampleRate / 2))
                    {
                        status = CalibrationStatus.Warning;
                        lastWarningCount = _totalSampleCount;
                    }
                }
                else
                {
                    // From OK or Warning, a failing reading goes straight to Failed. Otherwise a
                    // warning-band reading moves to or refreshes Warning, and a quiet run longer
                    // than hwSampleRate / 2 observations since the last warning returns to OK.
                    if (fail)
                    {
                        lastFailureCount = _totalSampleCount;
                        status = CalibrationStatus.Failed;
                    }
                    else
                    {
                        double lowWarnVal = LowWarnCalLimit(sampleType, fineScale, avg);
                        double highWarnVal = HighWarnCalLimit(sampleType, fineScale, avg);
                        bool warn = (val < lowWarnVal || val > highWarnVal);
                        
                        if (status == CalibrationStatus.OK && warn)
                        {
                            lastWarningCount = _totalSampleCount;
                            status = CalibrationStatus.Warning;
                        }
                        else if (warn)
                        {
                            lastWarningCount = _totalSampleCount;
                        }
                        else if (Utils.WrapDiff(_totalSampleCount, lastWarningCount) > (ulong)(_g.hwSampleRate / 2))
                        {
                            status = CalibrationStatus.OK;
                        }
                        
                    }
                }
            }

            return status == CalibrationStatus.OK;
        }

        /// <summary>
        /// Returns the numerically larger status; TrackCalStatus uses this to pick the worst of the
        /// three channels.
        /// </summary>
        private CalibrationStatus WorstStatus(CalibrationStatus status1, CalibrationStatus status2)
        {
            if (status1 > status2)
            {
                return status1;
            }
            return status2;
        }

        /// <summary>
        /// Publishes the per-channel grades and the overall worst one into the shared settings. On
        /// the hardware model, a Warning or Failed grade shrinks the buffers to three entries, so
        /// averages follow only recent readings and the fill condition in CheckCalibration is met
        /// sooner; returning to OK lets them grow back to 10.
        /// </summary>
        private void TrackCalStatus()
        {
            _g.calStatus = WorstStatus(WorstStatus(_mainCalStatus, _usbCalStatus), _auxCalStatus);
            _g.mainStatus = _mainCalStatus;
            _g.USBStatus = _usbCalStatus;
            _g.AuxStatus = _auxCalStatus;
            if (_d.checkHardwareModel)
            {
                if (_g.calStatus == CalibrationStatus.Failed)
                    _calsToKeep = 3;
                else if (_g.calStatus == CalibrationStatus.Warning)
                    _calsToKeep = 3;
                else
                    _calsToKeep = 10;
            }
        }
        /// <summary>
        /// Returns the largest entry, or 0 when the list is empty or every entry is 0 or below. The
        /// int entry is cast to short, and the list is read without taking its lock.
        /// </summary>
        static short MaxDeviation(ref ArrayList array)
        {
            short absChange = 0;
            foreach (int volt in array)
            {
                if (volt > absChange)
                    absChange = (short)volt;
            }

            return absChange;
        }
        /// <summary>
        /// Records the voltage calibration reading as a side effect, so callers must keep the call
        /// even though they use only its ratio. Main always returns 1 and stores nothing. For USB,
        /// readings 1000, 1000 and 1300 average to 1100, giving 1300 / 1100 ≈ 1.18. Aux divides the
        /// buffer's largest entry by the average, and any other channel gives 0.
        /// </summary>
        private float VoltCalDeviation(short volts)
        {
            float voltDif = 0;

            switch (_voltChannel)
            {
                case Channel.Main:
                    voltDif = 1;
                    break;
                case Channel.USB:
                    USBCalVolts = volts;
                    voltDif = (float)volts / (float)USBCalVolts;
                    break;
                case Channel.Aux:
                    AuxCalVolts = volts;
                    volts = MaxDeviation(ref _AuxCalVolts);
                    voltDif = (float)volts / (float)AuxCalVolts;
                    break;
            }

            return voltDif;
        }
        /// <summary>
        /// Counterpart of StoreCalibration for devices that report main and USB calibration as
        /// unsigned words. Those readings go to the Unsigned buffers, and aux goes to the int
        /// buffers. Each call consumes 8 bytes, and each reading is graded against the average of
        /// earlier readings before it is stored.
        /// </summary>
        private void HVStoreCalibration(byte[] packet, SampleType sampleType, bool fine, ref int offset)
        {
            ushort mainAdc = BitConverter.ToUInt16(packet, offset);
            offset += 2;
            ushort usbAdc = BitConverter.ToUInt16(packet, offset);
            offset += 2;
            short auxAdc = BitConverter.ToInt16(packet, offset);
            offset += 2;
            short voltAdc = BitConverter.ToInt16(packet, offset);
            offset += 2;

            float vAmpDif = Math.Abs(1 - VoltCalDeviation(voltAdc));
            
            //set the cell info base on if the cal is fine or not
            if (fine)
            {
                if (sampleType == SampleType.zeroCal)
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0)
                        {
                            CheckCalibration(sampleType, fine, mainAdc, MainZeroCalFineUnsigned, _mainZeroCalFine.Count, ref _mainCalStatus,
                                ref _lastMainCalWarning, ref _lastMainCalFailure, "main fine zero");
                        }
                        if ((_g.captureDataMask & _g.chanUSB) != 0)
                        {
                            CheckCalibration(sampleType, fine, usbAdc, UsbZeroCalFineUnsigned, _usbZeroCalFine.Count, ref _usbCalStatus,
                                ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb fine zero");
                        }
                        if ((_g.captureDataMask & _g.chanAux) != 0)
                        {
                            CheckCalibration(sampleType, fine, auxAdc, AuxZeroCalFine, _auxZeroCalFine.Count, ref _auxCalStatus,
                                ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux fine zero");
                        }
                    }
                    MainZeroCalFineUnsigned = mainAdc;
                    UsbZeroCalFineUnsigned = usbAdc;
                    AuxZeroCalFine = auxAdc;
                }
                else // ref
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0)
                        {
                            CheckCalibration(sampleType, fine, mainAdc, MainRefCalFineUnsigned, _mainRefCalFine.Count, ref _mainCalStatus,
                                ref _lastMainCalWarning, ref _lastMainCalFailure, "main fine ref");
                        }
                        if ((_g.captureDataMask & _g.chanUSB) != 0)
                        {
                            CheckCalibration(sampleType, fine, usbAdc, UsbRefCalFineUnsigned, _usbRefCalFine.Count, ref _usbCalStatus,
                                ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb fine ref");
                        }
                        if ((_g.captureDataMask & _g.chanAux) != 0)
                        {
                            CheckCalibration(sampleType, fine, auxAdc, AuxRefCalFine, _auxRefCalFine.Count, ref _auxCalStatus,
                                ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux fine ref");
                        }
                    }
                    MainRefCalFineUnsigned = mainAdc;
                    UsbRefCalFineUnsigned = usbAdc;
                    AuxRefCalFine = auxAdc;
                }
            }
            else
            {
                // coarse
                if (sampleType == SampleType.zeroCal)
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0)
                        {
                            CheckCalibration(sampleType, fine, mainAdc, MainZeroCalCoarseUnsigned, _mainZeroCalCoarse.Count, ref _mainCalStatus,
                                ref _lastMainCalWarning, ref _lastMainCalFailure, "main coarse zero");
                        }
                        if ((_g.captureDataMask & _g.chanUSB) != 0)
                        {
                            CheckCalibration(sampleType, fine, usbAdc, UsbZeroCalCoarseUnsigned, _usbZeroCalCoarse.Count, ref _usbCalStatus,
                                ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb coarse zero");
                        }
                        if ((_g.captureDataMask & _g.chanAux) != 0)
                        {
                            CheckCalibration(sampleType, fine, auxAdc, AuxZeroCalCoarse, _auxZeroCalCoarse.Count, ref _auxCalStatus,
                                ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux coarse zero");
                        }
                    }
                    MainZeroCalCoarseUnsigned = mainAdc;
                    UsbZeroCalCoarseUnsigned = usbAdc;
                    AuxZeroCalCoarse = auxAdc;
                }
                else // ref
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0)
                        {
                            CheckCalibration(sampleType, fine, mainAdc, MainRefCalCoarseUnsigned, _mainRefCalCoarse.Count, ref _mainCalStatus,
                                ref _lastMainCalWarning, ref _lastMainCalFailure, "main coarse ref");
                        }
                        if ((_g.captureDataMask & _g.chanUSB) != 0)
                        {
                            CheckCalibration(sampleType, fine, usbAdc, UsbRefCalCoarseUnsigned, _usbRefCalCoarse.Count, ref _usbCalStatus,
                                ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb coarse ref");
                        }
                        if ((_g.captureDataMask & _g.chanAux) != 0)
                        {
                            CheckCalibration(sampleType, fine, auxAdc, AuxRefCalCoarse, _auxRefCalCoarse.Count, ref _auxCalStatus,
                                ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux coarse ref");
                        }
                    }
                    MainRefCalCoarseUnsigned = mainAdc;
                    UsbRefCalCoarseUnsigned = usbAdc;
                    AuxRefCalCoarse = auxAdc;
                }
            }
            if (_trackCalStatus)
            {
                TrackCalStatus();
            }
        }

        /// <summary>
        /// Same formula as calculateCurrent for an unsigned reading and a float zero: an equal
        /// reference and zero give 0 rather than a division by zero, and the fine range is divided
        /// by 1000.
        /// </summary>
        private float processCurrent(bool coarse, float scale, ushort Raw, ushort calRef, float calZero)
        {
            float A_per_Adc = (calRef == calZero) ? 0 : (scale / (calRef - calZero));
            float Current = 0f;
            Current = A_per_Adc * (Raw - calZero);
            if (!coarse)
                Current /= 1000;
            return Current;
        }
        /// <summary>
        /// Uses a fixed span of 30000 counts in place of calRef - calZero, so calRef does not
        /// affect the result. With scale 3000, raw 10100 and zero 100, the result is 0.1 * 10000 =
        /// 1000, or 1 in the fine range.
        /// </summary>
        private float processCurrent(bool coarse, float scale, int Raw, int calRef, int calZero)
        {
            float A_per_Adc = (scale / 30000);
            float Current = 0f;
            Current = A_per_Adc * (Raw - calZero);
            if (!coarse)
                Current /= 1000;
            return Current;
        }
        /// <summary>
        /// Takes the span from _auxWorkaroundCalRef instead of calRef. With the default 30000 and a
        /// zero of 200, a scale of 1 gives 1 / 29800 per count. processUSBPacket's aux call binds
        /// to this overload because its reading is cast to short.
        /// </summary>
        private float processCurrent(bool coarse, float scale, short Raw, int calRef, float calZero)
        {
            float A_per_Adc = (scale / (_auxWorkaroundCalRef - calZero));
            float Current = 0f;
            Current = A_per_Adc * (Raw - calZero);
            if (!coarse)
                Current /= 1000;
            return Current;
        }
        /// <summary>
        /// Parses a USB-protocol packet: a 2-byte dropped-observation counter, a status byte, an
        /// observation count, then 18 bytes per observation (six current words, two voltage words,
        /// two gain bytes). It returns the number of observations in the packet, not the number of
        /// points queued.
        /// </summary>
        public int processUSBPacket(byte[] packet)
        {
            if (_ignore > _PacketsToIgnore) //arbitrary length need to wait until we get a good reading back from packets
            {
                byte gainState = 0x30;
                byte changeVMask = 0x10;
                if (_d._voltChannel != _voltChannel)
                {
                    _voltChannel = _d._voltChannel;
                }
                int offset = 0;
                ushort rawDroppedObss = BitConverter.ToUInt16(packet, offset);//hold the value started at 0 for this packet;
                // The device counter is cumulative, and only the increase since the previous
                // packet counts as new drops. If it goes from 100 to 130 with _obsPerSample 10,
                // three placeholders are queued below. A counter that goes backwards gives a
                // negative difference, which queues none.
                int droppedObss = rawDroppedObss - _d._droppedObs;
                _d._droppedObs = rawDroppedObss;

                offset += 2;
                // Bit 0x10 of the status byte raises the global voutError flag; nothing in this
                // class clears it.
                if ((packet[offset++] & changeVMask) > 0)
                {
                    _g.voutError = true;
                }
                byte numObservations = packet[offset++];
                float voltageMain = 0;
                float voltageUsb = 0;
                float voltageAux = 0;
                bool mainFine = true;
                bool usbFine = true;
                bool auxFine = true;
                float usbCurrent = 0;
                float auxCurrent = 0;

                float _vscale = 62.5f / 1000000;//voltage ADC : 1 ADC to volt
                float ampV = _d.checkHardwareModel ? 4 : 2;//hardware E or greater = 2 but hardware of G and greater = 4
                float ampUSBV = 2;//USB was never 4
                float ampAuxV = 2;//new with Fw 36 and protocol 40, it was 2 now it is 4
                // Revision 6 or later raises the aux voltage factor to 4, so a raw 32000 reads
                // 32000 * 62.5e-6 * 4 = 8.0.
                if (_d._statusPacket.hardwareRevision >= 6)
                    ampAuxV = 4;
                uint split = 0;
                
                // A single measurement struct is reused for every observation, and every field is
                // overwritten before it is read, so nothing carries over between observations.
                USBMeasurement m1 = new USBMeasurement();
                for (int observation = 0; observation < numObservations; observation++)
                {
                    int mainZeroVoltage = 0;
                    int mainRefVoltage = 0;
                    float A_per_Adc = 0;
                    float main_adc = 0;
                    // The hardware model reports current words as unsigned and older devices as
                    // signed; this is why the fine-range thresholds below are 60000 and 30000
                    // respectively.
                    if (_d.checkHardwareModel)
                    {
                        m1.mainCoarse = BitConverter.ToUInt16(packet, offset);
                        offset += 2;
                        m1.MainFine = BitConverter.ToUInt16(packet, offset);
                        offset += 2;
                        m1.usbCoarse = BitConverter.ToUInt16(packet, offset);
                        offset += 2;
                        m1.usbFine = BitConverter.ToUInt16(packet, offset);
                        offset += 2;
                        m1.auxCoarse = BitConverter.ToInt16(packet, offset);
                        offset += 2;
                        m1.auxFine = BitConverter.ToInt16(packet, offset);
                        offset += 2;
                        m1.mainVoltage = BitConverter.ToUInt16(packet, offset);
                        offset += 2;
                        m1.usbVoltage = BitConverter.ToUInt16(packet, offset);
                        offset += 2;
                        m1.usbGain_Status = packet[offset];
                        offset += 1; // Interleaved gain of auxVoltage aux meas, usb meas, main meas
                        m1.mainGain = packet[offset];
                        offset += 1;
                        gainState = (byte)(0x30 & (byte)m1.usbGain_Status);
                    }
                    else
                    {
                        m1.mainCoarse = BitConverter.ToInt16(packet, offset);
                        offset += 2;
                        m1.MainFine = BitConverter.ToInt16(packet, offset);
                        offset += 2;
                        m1.usbCoarse = BitConverter.ToInt16(packet, offset);
                        offset += 2;
                        m1.usbFine = BitConverter.ToInt16(packet, offset);
                        offset += 2;
                        m1.auxCoarse = BitConverter.ToInt16(packet, offset);
                        offset += 2;
                        m1.auxFine = BitConverter.ToInt16(packet, offset);
                        offset += 2;//16bits for each observations 
                        m1.mainVoltage = BitConverter.ToUInt16(packet, offset);
                        offset += 2;
                        m1.usbVoltage = BitConverter.ToUInt16(packet, offset);
                        offset += 2;
                        m1.usbGain_Status = packet[offset];
                        offset += 1; // Interleaved gain of auxVoltage aux meas, usb meas, main meas
                        m1.mainGain = packet[offset];
                        offset += 1;
                        gainState = (byte)(0x30 & (byte)m1.usbGain_Status);
                    }
                    //switch for the gain
                    switch (gainState)
                    {
                        // Zero-calibration observation: all six readings are stored first and then
                        // graded. The average each reading is checked against therefore already
                        // includes that reading, unlike StoreCalibration, which grades before
                        // storing.
                        case 0x10:
                            MainZeroCalCoarse = m1.mainCoarse;
                            MainZeroCalFine = m1.MainFine;
                            UsbZeroCalCoarse = m1.usbCoarse;
                            UsbZeroCalFine = m1.usbFine;
                            AuxZeroCalCoarse = m1.auxCoarse;
                            AuxZeroCalFine = m1.auxFine;
                            ++_ZeroCalCount;

                            if (_trackCalStatus)
                            {
                                if ((_g.captureDataMask & _g.chanMain) != 0)
                                {
                                    CheckCalibration(SampleType.zeroCal, true, m1.MainFine, MainZeroCalFine, _mainZeroCalFine.Count, ref _mainCalStatus,
                                    ref _lastMainCalWarning, ref _lastMainCalFailure, "main fine zero");
                                    CheckCalibration(SampleType.zeroCal, false, m1.mainCoarse, MainZeroCalCoarse, _mainZeroCalCoarse.Count, ref _mainCalStatus,
                                        ref _lastMainCalWarning, ref _lastMainCalFailure, "main coarse zero");
                                }
                                if ((_g.captureDataMask & _g.chanUSB) != 0)
                                {
                                    CheckCalibration(SampleType.zeroCal, true, m1.usbFine, UsbZeroCalFine, _usbZeroCalFine.Count, ref _usbCalStatus,
                                        ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb fine zero");
                                    CheckCalibration(SampleType.zeroCal, false, m1.usbCoarse, UsbZeroCalCoarse, _usbZeroCalCoarse.Count, ref _usbCalStatus,
                                        ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb coarse zero");
                                }
                                if ((_g.captureDataMask & _g.chanAux) != 0)
                                {
                                    CheckCalibration(SampleType.zeroCal, true, m1.auxFine, AuxZeroCalFine, _auxZeroCalFine.Count, ref _auxCalStatus,
                                        ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux fine zero");
                                    CheckCalibration(SampleType.zeroCal, false, m1.auxCoarse, AuxZeroCalCoarse, _auxZeroCalCoarse.Count, ref _auxCalStatus,
                                        ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux coarse zero");
                                }
                                TrackCalStatus();
                            }
                            ++_totalSampleCount;
                            break;
                        // Reference-calibration observation, handled the same way as the zero
                        // case: store all six readings, then grade each against an average that
                        // includes it.
                        case 0x30:
                            MainRefCalCoarse = m1.mainCoarse;
                            MainRefCalFine = m1.MainFine;
                            UsbRefCalCoarse = m1.usbCoarse;
                            UsbRefCalFine = m1.usbFine;
                            AuxRefCalCoarse = m1.auxCoarse;
                            AuxRefCalFine = m1.auxFine;
                            ++_refCalCount;

                            if (_trackCalStatus)
                            {
                                if ((_g.captureDataMask & _g.chanMain) != 0)
                                {
                                    CheckCalibration(SampleType.refCal, true, m1.MainFine, MainRefCalFine, _mainRefCalFine.Count, ref _mainCalStatus,
                                        ref _lastMainCalWarning, ref _lastMainCalFailure, "main fine ref");
                                    CheckCalibration(SampleType.refCal, false, m1.mainCoarse, MainRefCalCoarse, _mainRefCalCoarse.Count, ref _mainCalStatus,
                                        ref _lastMainCalWarning, ref _lastMainCalFailure, "main coarse ref");
                                }
                                if ((_g.captureDataMask & _g.chanUSB) != 0)
                                {
                                    CheckCalibration(SampleType.refCal, true, m1.usbFine, UsbRefCalFine, _usbRefCalFine.Count, ref _usbCalStatus,
                                        ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb fine ref");
                                    CheckCalibration(SampleType.refCal, false, m1.usbCoarse, UsbRefCalCoarse, _usbRefCalCoarse.Count, ref _usbCalStatus,
                                        ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb coarse ref");
                                }
                                if ((_g.captureDataMask & _g.chanAux) != 0)
                                {
                                    CheckCalibration(SampleType.refCal, true, m1.auxFine, AuxRefCalFine, _auxRefCalFine.Count, ref _auxCalStatus,
                                        ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux fine ref");
                                    CheckCalibration(SampleType.refCal, false, m1.auxCoarse, AuxRefCalCoarse, _auxRefCalCoarse.Count, ref _auxCalStatus,
                                        ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux coarse ref");
                                }
                            }
                            ++_totalSampleCount;
                            break;
                        // Masking with 0x30 leaves only 0x00, 0x10, 0x20 or 0x30, and 0x20 has its
                        // own empty case, so in practice this branch handles 0x00 measurement
                        // observations. Until IsCalibrated passes, they only advance
                        // _totalSampleCount.
                        default:
                            if (IsCalibrated())
                            {
                                // When the fine reading reaches the range threshold, the coarse
                                // reading, coarse scale and coarse calibration are used, and
                                // calculateCurrent receives true so there is no divide by 1000.
                                // For example, a fine word of 61000 on the hardware model selects
                                // coarse.
                                mainFine = _d.checkHardwareModel ? m1.MainFine >= 60000 : m1.MainFine >= 30000;
                                main_adc = mainFine ? m1.mainCoarse : m1.MainFine;
                                A_per_Adc = mainFine ? _mainCoarseScale : _mainFineScale;
                                mainRefVoltage = mainFine ? MainRefCalCoarse : MainRefCalFine;
                                mainZeroVoltage = mainFine ? MainZeroCalCoarse : MainZeroCalFine;
                                float mainZeroOffset = mainFine ? _mainCoarseZeroOffset : _mainFineZeroOffset;
                                // The configured offset shifts the averaged zero point. A zero
                                // average of 200 plus an offset of 15 gives 215, so with a fine
                                // scale of 36500 and a reference of 30215, a raw value of 1215
                                // yields 36500 / 30000 * 1000 / 1000 ≈ 1.217.
                                mainZeroOffset += mainZeroVoltage;
                                float mainCurrent = calculateCurrent(mainFine, A_per_Adc,(int) main_adc, mainRefVoltage, mainZeroOffset);
                                
                                usbFine = _d.checkHardwareModel ? m1.usbFine >= 60000 : m1.usbFine >= 30000;
                                main_adc = usbFine ? m1.usbCoarse : m1.usbFine;
                                A_per_Adc = usbFine ? _usbCoarseScale : _usbFineScale;
                                mainRefVoltage = usbFine ? UsbRefCalCoarse : UsbRefCalFine;
                                mainZeroVoltage = usbFine ? UsbZeroCalCoarse : UsbZeroCalFine;
                                float usbtZeroOffset = usbFine ? _usbCoarseZeroOffset : _usbFineZeroOffset;
                                usbtZeroOffset += mainZeroVoltage;
                                usbCurrent = calculateCurrent(usbFine, A_per_Adc, (int)main_adc, mainRefVoltage, usbtZeroOffset);

                                // Aux switches range at a fixed 30000 on every model and is scaled
                                // through the short processCurrent overload, which ignores the
                                // measured aux reference.
                                auxFine = m1.auxFine >= 30000;
                                main_adc = auxFine ? m1.auxCoarse : m1.auxFine;
                                A_per_Adc = auxFine? _auxCoarseScale : _auxFineScale;
                                mainRefVoltage = auxFine ? AuxRefCalCoarse : AuxRefCalFine; 
                                mainZeroVoltage = auxFine ? AuxZeroCalCoarse : AuxZeroCalFine;
                                float auxZeroOffset = auxFine ? _auxCoarseZeroOffset : _auxFineZeroOffset;
                                auxZeroOffset += mainZeroVoltage;
                                auxCurrent = processCurrent(auxFine, A_per_Adc, (short)main_adc, mainRefVoltage, auxZeroOffset);

                                // With the factor 4 on the hardware model, a raw main voltage of
                                // 40000 gives 40000 * 62.5e-6 * 4 = 10.0. On other devices the
                                // factor is 2 and the result 5.0.
                                voltageMain = m1.mainVoltage * _vscale * ampV;
                               
                                // When aux is the measured channel, its voltage arrives in the
                                // main voltage word, so main is reported as 0 and that word feeds
                                // aux instead.
                                if (_voltChannel == Channel.Aux)
                                {
                                    voltageAux = m1.mainVoltage * _vscale * ampAuxV;
                                    voltageMain = 0;
                                }
                                
                                voltageUsb = m1.usbVoltage * _vscale * ampUSBV;
                                // Same seed-then-accumulate scheme as AddMeasurementToDataPoint,
                                // but marker flags are not updated on this path.
                                if (_sampleCount++ == 0)
                                {
                                    _avgMainCurrent = _minMainCurrent = _maxMainCurrent = mainCurrent;
                                    _avgUsbCurrent = _minUsbCurrent = _maxUsbCurrent = usbCurrent;
                                    _avgAuxCurrent = _minAuxCurrent = _maxAuxCurrent = auxCurrent;
                                    _avgMainVoltage = _minMainVoltage = _maxMainVoltage = voltageMain;
                                    _avgUsbVoltage = _minUsbVoltage = _maxUsbVoltage = voltageUsb;
                                    _avgAuxVoltage = _minAuxVoltage = _maxAuxVoltage = voltageAux;
                                }
                                else
                                {
                                    _avgMainCurrent += mainCurrent;
                                    _minMainCurrent = Math.Min(_minMainCurrent, mainCurrent);
                                    _maxMainCurrent = Math.Max(_maxMainCurrent, mainCurrent);
                                    _avgUsbCurrent += usbCurrent;
                                    _minUsbCurrent = Math.Min(_minUsbCurrent, usbCurrent);
                                    _maxUsbCurrent = Math.Max(_maxUsbCurrent, usbCurrent);
                                    _avgAuxCurrent += auxCurrent;
                                    _minAuxCurrent = Math.Min(_minAuxCurrent, auxCurrent);
                                    _maxAuxCurrent = Math.Max(_maxAuxCurrent, auxCurrent);
                                    _avgMainVoltage += voltageMain;
                                    _minMainVoltage = Math.Min(_minMainVoltage, voltageMain);
                                    _maxMainVoltage = Math.Max(_maxMainVoltage, voltageMain);
                                    _avgUsbVoltage += voltageUsb;
                                    _minUsbVoltage = Math.Min(_minUsbVoltage, voltageUsb);
                                    _maxUsbVoltage = Math.Max(_maxUsbVoltage, voltageUsb);
                                    _avgAuxVoltage += voltageAux;
                                    _minAuxVoltage = Math.Min(_minAuxVoltage, voltageAux);
                                    _maxAuxVoltage = Math.Max(_maxAuxVoltage, voltageAux);
                                }
                                // A point is emitted as soon as _obsPerSample observations are in,
                                // so a point can span packet boundaries. Observations left over at
                                // the end of a packet carry into the next one.
                                if (_sampleCount >= _obsPerSample)
                                {
                                    OutputDataPoint();
                                }
                                ++_totalSampleCount;
                            }
                            else
                            {
                                ++_totalSampleCount;
                            }
                            break;
                        case 0x20:
                            break;


                        }
                    }
                
                // Placeholders are added after the packet's real points, one per full
                // _obsPerSample block of newly dropped observations. They are appended under the
                // same lock consumers use.
                if (_newDfp)
                {
                    lock (_newDfpList)
                    {
                        for (uint i = 0; i < (droppedObss / Math.Max(1, _obsPerSample)); ++i)
                        {
                            _newDfpList.Add(new newDataFilePoint(_missingDataArray, _g.captureDataMask, true));
                        }
                        split = (uint)_newDfpList.Count;
                    }
                }

                if (_calibratedObs)
                {
                    lock (_calObsList)
                    {
                        for (uint i = 0; i < (droppedObss / Math.Max(1, _obsPerSample)); ++i)
                        {
                            CalibratedObs obs = CalibratedObs.Missing();
                            obs.sampleCount = _obsPerSample;
                            _calObsList.Add(obs);
                        }

                        split = Math.Max(split, (uint)_calObsList.Count);
                    }
                }
                return numObservations;

            }

            // Returns 0 for each packet ignored during start-up; see _ignore.
            _ignore++;
            return 0;
        }
        /// <summary>
        /// Variant of processUSBPacket for devices that send signed current words. The observation
        /// layout is the same 18 bytes, except that aux fine precedes aux coarse. Calibration
        /// readings are stored without grading, and only the current of the channel selected by
        /// _voltChannel is computed; the other two stay 0.
        /// </summary>
        public int processLVUSBPacket(byte[] packet)
        {
            if (_ignore > _PacketsToIgnore) //arbitrary length need to wait until we get a good reading back from packets
            {
                byte changeVMask = 0x10;
                if (_d._voltChannel != _voltChannel)
                {
                    _voltChannel = _d._voltChannel;
                }
                int offset = 0;
                // The counter is read as signed here, so the difference computed below is taken
                // between two short values.
                short rawDroppedObss = BitConverter.ToInt16(packet, offset);//hold the value started at 0 for this packet;
                offset += 2;
                if ((packet[offset++] & changeVMask) > 0)
                {
                    _g.voutError = true;
                }
                byte numObservations = packet[offset++];
                float voltageMain = 0;
                float voltageUsb = 0;
                float voltageAux = 0;
                bool mainFine = true;
                bool usbFine = true;
                bool auxFine = true;
                float usbCurrent = 0;
                float auxCurrent = 0;

                float _vscale = 62.5f / 1000000;//voltage ADC : 1 ADC to volt
                float ampV = 2;
                float ampUSBV = 2;//USB was never 4
                float ampAuxV = 2;
                float resistor = 0;
                short calRef = 0;
                short calZero = 0;
                uint split = 0;

                LVUSBMeasurement m1;

               int droppedObss = rawDroppedObss - _d._droppedObs;
                       _d._droppedObs = rawDroppedObss;

                for (int observation = 0; observation < numObservations; observation++)
                {
                    short main_adc = 0;
                    float scale = 0;
                    float mainCurrent = 0;
                    //switch for the LVPT these are short not Ushort 
                        m1.mainCoarse = BitConverter.ToInt16(packet, offset);
                        offset += 2;
                        m1.MainFine = BitConverter.ToInt16(packet, offset);
                        offset += 2;
                        m1.usbCoarse = BitConverter.ToInt16(packet, offset);
                        offset += 2;
                        m1.usbFine = BitConverter.ToInt16(packet, offset);
                        offset += 2;
                        // The aux order differs from processUSBPacket: fine is read first, then
                        // coarse.
                        m1.auxFine = BitConverter.ToInt16(packet, offset);
                        offset += 2;
                        m1.auxCoarse = BitConverter.ToInt16(packet, offset);
                        offset += 2;//16bits for each observations 
                        m1.mainVoltage = BitConverter.ToUInt16(packet, offset);
                        offset += 2;
                        m1.usbVoltage = BitConverter.ToUInt16(packet, offset);
                        offset += 2;
                        m1.usbGain_Status = packet[offset];
                        offset += 1; // Interleaved gain of auxVoltage aux meas, usb meas, main meas
                        m1.mainGain = packet[offset];
                        offset += 1;
                        // Bits 0x30 of the gain/status byte classify the observation: 0x10 zero
                        // calibration, 0x30 reference calibration, 0x00 measurement. 0x20 matches
                        // no case and is skipped without advancing _totalSampleCount.
                        byte gainState = (byte)(0x30 & (byte)m1.usbGain_Status);
                    //switch for the gain
                    switch (gainState)
                    {
                        // Main and USB calibrations go into the short buffers, which also satisfy
                        // the second alternative in IsCalibrated. Aux calibrations go into the int
                        // buffers.
                        case 0x10:
                            shortMainZeroCalCoarse = m1.mainCoarse;
                            shortMainZeroCalFine = m1.MainFine;
                            shortUsbZeroCalCoarse = m1.usbCoarse;
                            shortUsbZeroCalFine = m1.usbFine;
                            AuxZeroCalCoarse = m1.auxCoarse;
                            AuxZeroCalFine = m1.auxFine;
                        break;
                        case 0x30:
                            shortMainRefCalCoarse = m1.mainCoarse;
                            shortMainRefCalFine = m1.MainFine;
                            shortUsbRefCalCoarse = m1.usbCoarse;
                            shortUsbRefCalFine = m1.usbFine;
                            AuxRefCalCoarse = m1.auxCoarse;
                            AuxRefCalFine = m1.auxFine;
                            break;
                        case 0x00:
                            if (IsCalibrated())
                            {
                                if (_voltChannel == 0)
                                {
                                    // Range selection follows the processUSBPacket rule: a fine
                                    // word of 30000 or more switches to the coarse reading,
                                    // resistor, scale and calibration.
                                    mainFine = m1.MainFine >= 30000;
                                    main_adc = mainFine ? m1.mainCoarse : m1.MainFine;
                                    resistor = mainFine ? _mainResistorCoarse : _mainResistorFine;
                                    float resScale = 0.05f;
                                    scale = mainFine ? 3103.4f : 35946;
                                    calRef = mainFine ? shortMainRefCalCoarse : shortMainRefCalFine;
                                    calZero = mainFine ? shortMainZeroCalCoarse : shortMainZeroCalFine;
                                    // The resistor ratio is folded into the scale before calling
                                    // calculateCurrent. With a 0.052 resistor, the fine scale
                                    // becomes 0.05 / 0.052 * 35946 ≈ 34563.
                                    scale = resScale / resistor * scale;
                                    mainCurrent = calculateCurrent(mainFine, scale, main_adc, calRef, calZero);
                                }
                                if (_voltChannel == Channel.USB)
                                {
                                    usbFine = m1.usbFine >= 30000;
                                    main_adc = usbFine ? m1.usbCoarse : m1.usbFine;
                                    resistor = usbFine ? _usbResistorCoarse : _usbResistorFine;
                                    float resScale = 0.05f;
                                    scale = usbFine ? 3103.4f : 35946;
                                    calRef = usbFine ? shortUsbRefCalCoarse : shortUsbRefCalFine;
                                    calZero = usbFine ? shortUsbZeroCalCoarse : shortUsbZeroCalFine;
                                    scale = resScale / resistor * scale;
                                    usbCurrent = calculateCurrent(usbFine, scale, main_adc, calRef, calZero);
                                }
                                if (_voltChannel == Channel.Aux)
                                {
                                    auxFine = m1.auxFine >= 30000;
                                    main_adc = auxFine ? m1.auxCoarse : m1.auxFine;
                                    resistor = auxFine ? _auxResistorCoarse : _auxResistorFine;
                                    scale = auxFine ? 0.05049f : 1.289f;
                                    // The aux averages come from int buffers and are cast to
                                    // short, which keeps them within the short calibration
                                    // variables.
                                    calRef = (short)(auxFine ? AuxRefCalCoarse : AuxRefCalFine);
                                    calZero = (short)(auxFine ? AuxZeroCalCoarse : AuxZeroCalFine);
                                    scale = 0.1f / resistor * scale;
                                    auxCurrent = calculateCurrent(auxFine, scale, main_adc, calRef, calZero);
                                }

                                // Main voltage is raw * 62.5e-6 * 2, doubled again on the hardware
                                // model: a raw 40000 gives 5.0, or 10.0 on the hardware model.
                                voltageMain = m1.mainVoltage * _vscale * ampV;
                                if (_d.checkHardwareModel)
                                    voltageMain *= 2;

                                if (_voltChannel == Channel.Aux)
                                {
                                    voltageAux = m1.mainVoltage * _vscale * ampAuxV;
                                    voltageMain = 0;
                                }
                                 voltageUsb = m1.usbVoltage * _vscale * ampUSBV;

                                // Seed-then-accumulate as in processUSBPacket. A full point is
                                // emitted through OutputDataPoint, whose count result is discarded
                                // here.
                                if (_sampleCount++ == 0)
                                {
                                    _avgMainCurrent = _minMainCurrent = _maxMainCurrent = mainCurrent;
                                    _avgUsbCurrent = _minUsbCurrent = _maxUsbCurrent = usbCurrent;
                                    _avgAuxCurrent = _minAuxCurrent = _maxAuxCurrent = auxCurrent;
                                    _avgMainVoltage = _minMainVoltage = _maxMainVoltage = voltageMain;
                                    _avgUsbVoltage = _minUsbVoltage = _maxUsbVoltage = voltageUsb;
                                    _avgAuxVoltage = _minAuxVoltage = _maxAuxVoltage = voltageAux;
                                }
                                else
                                {
                                    _avgMainCurrent += mainCurrent;
                                    _minMainCurrent = Math.Min(_minMainCurrent, mainCurrent);
                                    _maxMainCurrent = Math.Max(_maxMainCurrent, mainCurrent);
                                    _avgUsbCurrent += usbCurrent;
                                    _minUsbCurrent = Math.Min(_minUsbCurrent, usbCurrent);
                                    _maxUsbCurrent = Math.Max(_maxUsbCurrent, usbCurrent);
                                    _avgAuxCurrent += auxCurrent;
                                    _minAuxCurrent = Math.Min(_minAuxCurrent, auxCurrent);
                                    _maxAuxCurrent = Math.Max(_maxAuxCurrent, auxCurrent);
                                    _avgMainVoltage += voltageMain;
                                    _minMainVoltage = Math.Min(_minMainVoltage, voltageMain);
                                    _maxMainVoltage = Math.Max(_maxMainVoltage, voltageMain);
                                    _avgUsbVoltage += voltageUsb;
                                    _minUsbVoltage = Math.Min(_minUsbVoltage, voltageUsb);
                                    _maxUsbVoltage = Math.Max(_maxUsbVoltage, voltageUsb);
                                    _avgAuxVoltage += voltageAux;
                                    _minAuxVoltage = Math.Min(_minAuxVoltage, voltageAux);
                                    _maxAuxVoltage = Math.Max(_maxAuxVoltage, voltageAux);
                                }
                                if (_sampleCount >= _obsPerSample)
                                {
                                    OutputDataPoint();
                                }
                                ++_totalSampleCount;
                            }
                            else
                            {
                                ++_totalSampleCount;
                            }
                            break;
                    }
                }
                // Dropped observations become placeholders exactly as in processUSBPacket: one per
                // full _obsPerSample block of the counter's increase.
                if (_newDfp)
                {
                    lock (_newDfpList)
                    {
                        for (uint i = 0; i < (droppedObss / Math.Max(1, _obsPerSample)); ++i)
                        {
                            _newDfpList.Add(new newDataFilePoint(_missingDataArray, _g.captureDataMask, true));
                        }
                        split = (uint)_newDfpList.Count;
                    }
                }

                if (_calibratedObs)
                {
                    lock (_calObsList)
                    {
                        for (uint i = 0; i < (droppedObss / Math.Max(1, _obsPerSample)); ++i)
                        {
                            CalibratedObs obs = CalibratedObs.Missing();
                            obs.sampleCount = _obsPerSample;
                            _calObsList.Add(obs);
                        }

                        split = Math.Max(split, (uint)_calObsList.Count);
                    }
                }
                return numObservations;

            }

            _ignore++;
            return 0;
        }

        /// <summary>
        /// A true coarse flag skips the divide by 1000. For example, scale 3000, ref 30100, zero
        /// 100 and raw 10100 give 0.1 * 10000 = 1000 in coarse range, or 1 in fine. An equal ref
        /// and zero give 0 instead of a division by zero.
        /// </summary>
        private float calculateCurrent(bool coarse, float scale, int Raw, int calRef, float calZero)
        {
            float A_per_Adc = (calRef == calZero) ? 0 : (scale / (calRef - calZero));
            float Current = 0f;
            Current = A_per_Adc * (Raw - calZero);
            if (!coarse)
                Current /= 1000;
            return Current;
        }
        /// <summary>
        /// Parses a legacy packet and returns the larger of the two queue lengths afterwards, or 0
        /// when the packet is skipped or neither output is enabled.
        /// </summary>
        public uint ProcessPacket(byte[] packet)
        {
            uint split = 0;

            // Only packets whose second byte has 0x20 or 0x30 in its high nibble carry
            // observations; all others return 0 before anything is read.
            if ((packet[1] & 0xf0) != 0x30 && (packet[1] & 0xf0) != 0x20)
            {
                // ignore small packets and status packets
                return 0;
            }

            //
            // Calculate the number of observations in the packet
            // and see if we got all of them.
            //
            uint obs = NumObs(packet, _d._statusPacket.protocolVersion);
            // The low two bits of byte 2 give the sample type. Observation data starts at byte 5,
            // or at byte 6 for 0x30 packets, whose header is one byte longer.
            SampleType sampleType = (SampleType)(packet[2] & 0x03);
            int offset = 5;

            if ((packet[1] & 0xf0) == 0x30)
            {
                offset = 6;
            }

            //
            // Dropped observations per second
            //
            uint dropped = packet[4];
            // From protocol 16, the high byte of the dropped count sits just after the
            // observations, at 5 + 8 * obs. With 10 observations that is byte 85.
            if (_d._statusPacket.protocolVersion >= 16)
            {
                uint bytesPerSampleOffset = 5 + 8 * obs;
                dropped |= (uint)(packet[bytesPerSampleOffset] << 8);
            }

            //
            // drops
            //
            if ((packet[1] & 0xf0) == 0x30)
            {
                // 0x30 packets replace that value with a 16-bit count read by BitConverter from
                // bytes 4 and 5 in the machine's byte order.
                dropped = BitConverter.ToUInt16(packet, 4);
            }

            if (sampleType == SampleType.measurement)
            {
                // Measurements arriving before calibration is complete are discarded, and dropped
                // is zeroed, so no placeholders are queued for that period.
                if (IsCalibrated())
                {
                    for (uint i = 0; i < obs; ++i)
                    {
                        AddMeasurementToDataPoint(packet, ref offset);
                        if (_sampleCount >= _obsPerSample)
                        {
                            OutputDataPoint();
                        }
                        ++_totalSampleCount;
                    }
                }
                else
                {
                    dropped = 0;
                }
            }
            else
            {
                //
                // Calibration.
                // __Always__ store the calibration.
                //
                for (uint i = 0; i < obs; ++i)
                {
                    // Calibration observations alternate between ranges: even indices are stored
                    // as fine and odd ones as coarse, so a packet of 4 yields two fine and two
                    // coarse readings for each channel.
                    StoreCalibration(packet, sampleType, ((i & 0x1) == 0), ref offset);
                }
                // A fine and coarse pair counts as one observation time, so 4 calibration
                // observations advance the clock by 2.
                _totalSampleCount += obs/2;
                // Small calibration packets (one pair or less) are counted as dropped time, and in
                // Sync mode they also advance the sync counter. For 2 observations both increase
                // by 1. Larger calibration packets clear dropped.
                if (obs <= 2)
                {
                    dropped += obs/2;
                    if (_g.usbPassthroughMode == UsbPassthroughMode.Sync && _doingSync)
                        _syncCounter += (int)obs/2;
                }
                else
                {
                    dropped = 0;
                }
            }

            if (_newDfp)
            {
                lock (_newDfpList)
                {
                    // missing data, so add fake points
                    for (uint i = 0; i < dropped / Math.Max(1, _obsPerSample); ++i)
                    {
                        // One placeholder is queued per full _obsPerSample block of dropped
                        // observations: 25 dropped with _obsPerSample 10 gives two, and the
                        // remaining 5 are not carried forward.
                        _newDfpList.Add(new newDataFilePoint(_missingDataArray, _g.captureDataMask, true));
                    }
                    split = (uint)_newDfpList.Count;
                }
            }

            if (_calibratedObs)
            {
                lock (_calObsList)
                {
                    for (uint i = 0; i < dropped / Math.Max(1, _obsPerSample); ++i)
                    {
                        CalibratedObs obs2 = CalibratedObs.Missing();
                        obs2.sampleCount = _obsPerSample;
                        _calObsList.Add(obs2);
                    }

                    split = Math.Max(split, (uint)_calObsList.Count);
                }
            }

            return split;
        }

        /// <summary>
        /// Reads one 8-byte calibration observation as four signed words: main, USB, aux and
        /// voltage. VoltCalDeviation records the voltage reading. Each current reading is graded
        /// against the average of earlier readings before it is pushed into its buffer, then the
        /// grades are republished.
        /// </summary>
        private void StoreCalibration(byte[] packet, SampleType sampleType, bool fine, ref int offset)
        {
            short mainAdc = BitConverter.ToInt16(packet, offset);
            offset += 2;
            short usbAdc = BitConverter.ToInt16(packet, offset);
            offset += 2;
            short auxAdc = BitConverter.ToInt16(packet, offset);
            offset += 2;
            short voltAdc = BitConverter.ToInt16(packet, offset);
            offset += 2;

            float vAmpDif = Math.Abs(1 - VoltCalDeviation(voltAdc));

            if (fine)
            {
                if (sampleType == SampleType.zeroCal)
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0)
                        {
                            CheckCalibration(sampleType, fine, mainAdc, MainZeroCalFine, _mainZeroCalFine.Count, ref _mainCalStatus,
                                ref _lastMainCalWarning, ref _lastMainCalFailure, "main fine zero");
                        }
                        if ((_g.captureDataMask & _g.chanUSB) != 0)
                        {
                            CheckCalibration(sampleType, fine, usbAdc, UsbZeroCalFine, _usbZeroCalFine.Count, ref _usbCalStatus,
                                ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb fine zero");
                        }
                        if ((_g.captureDataMask & _g.chanAux) != 0)
                        {
                            CheckCalibration(sampleType, fine, auxAdc, AuxZeroCalFine, _auxZeroCalFine.Count, ref _auxCalStatus,
                                ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux fine zero");
                        }
                    }
                    MainZeroCalFine = mainAdc;
                    UsbZeroCalFine = usbAdc;
                    AuxZeroCalFine = auxAdc;
                }
                else // ref
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0)
                        {
                            CheckCalibration(sampleType, fine, mainAdc, MainRefCalFine, _mainRefCalFine.Count, ref _mainCalStatus,
                                ref _lastMainCalWarning, ref _lastMainCalFailure, "main fine ref");
                        }
                        if ((_g.captureDataMask & _g.chanUSB) != 0)
                        {
                            CheckCalibration(sampleType, fine, usbAdc, UsbRefCalFine, _usbRefCalFine.Count, ref _usbCalStatus,
                                ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb fine ref");
                        }
                        if ((_g.captureDataMask & _g.chanAux) != 0)
                        {
                            CheckCalibration(sampleType, fine, auxAdc, AuxRefCalFine, _auxRefCalFine.Count, ref _auxCalStatus,
                                ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux fine ref");
                        }
                    }
                    MainRefCalFine = mainAdc;
                    UsbRefCalFine = usbAdc;
                    AuxRefCalFine = auxAdc;
                }
            }
            else
            {
                // coarse
                if(sampleType == SampleType.zeroCal)
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0)
                        {
                            CheckCalibration(sampleType, fine, mainAdc, MainZeroCalCoarse, _mainZeroCalCoarse.Count, ref _mainCalStatus,
                                ref _lastMainCalWarning, ref _lastMainCalFailure, "main coarse zero");
                        }
                        if ((_g.captureDataMask & _g.chanUSB) != 0)
                        {
                            CheckCalibration(sampleType, fine, usbAdc, UsbZeroCalCoarse, _usbZeroCalCoarse.Count, ref _usbCalStatus,
                                ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb coarse zero");
                        }
                        if ((_g.captureDataMask & _g.chanAux) != 0)
                        {
                            CheckCalibration(sampleType, fine, auxAdc, AuxZeroCalCoarse, _auxZeroCalCoarse.Count, ref _auxCalStatus,
                                ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux coarse zero");
                        }
                    }
                    MainZeroCalCoarse = mainAdc;
                    UsbZeroCalCoarse = usbAdc;
                    AuxZeroCalCoarse = auxAdc;
                }
                else // ref
                {
                    if (_trackCalStatus)
                    {
                        if ((_g.captureDataMask & _g.chanMain) != 0)
                        {
                            CheckCalibration(sampleType, fine, mainAdc, MainRefCalCoarse, _mainRefCalCoarse.Count, ref _mainCalStatus,
                                ref _lastMainCalWarning, ref _lastMainCalFailure, "main coarse ref");
                        }
                        if ((_g.captureDataMask & _g.chanUSB) != 0)
                        {
                            CheckCalibration(sampleType, fine, usbAdc, UsbRefCalCoarse, _usbRefCalCoarse.Count, ref _usbCalStatus,
                                ref _lastUsbCalWarning, ref _lastUsbCalFailure, "usb coarse ref");
                        }
                        if ((_g.captureDataMask & _g.chanAux) != 0)
                        {
                            CheckCalibration(sampleType, fine, auxAdc, AuxRefCalCoarse, _auxRefCalCoarse.Count, ref _auxCalStatus,
                                ref _lastAuxCalWarning, ref _lastAuxCalFailure, "aux coarse ref");
                        }
                    }
                    MainRefCalCoarse = mainAdc;
                    UsbRefCalCoarse = usbAdc;
                    AuxRefCalCoarse = auxAdc;
                }
            }
            if (_trackCalStatus)
            {
                TrackCalStatus();
            }
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so there are three alternatives. The first needs the
        /// warm-up count (5000 observations on the hardware model, otherwise any) and more than two
        /// entries in each of the twelve int buffers. The second needs every short main buffer
        /// non-empty, and the third every unsigned main buffer non-empty; the warm-up applies only
        /// to the first.
        /// </summary>
        public bool IsCalibrated()
        {
            ulong samplesToIgnore = _d.checkHardwareModel ? 5000UL : 0UL;
            if (_totalSampleCount > samplesToIgnore
                && _mainZeroCalFine.Count > 2
                && _mainRefCalFine.Count > 2
                && _mainZeroCalCoarse.Count > 2
                && _mainRefCalCoarse.Count > 2
                && _usbZeroCalFine.Count > 2
                && _usbRefCalFine.Count > 2
                && _usbZeroCalCoarse.Count > 2
                && _usbRefCalCoarse.Count > 2
                && _auxZeroCalFine.Count > 2
                && _auxRefCalFine.Count > 2
                && _auxZeroCalCoarse.Count > 2
                && _auxRefCalCoarse.Count > 2
                || _shortmainRefCalCoarse.Count > 0
                && _shortmainRefCalFine.Count > 0
                && _shortmainZeroCalCoarse.Count > 0
                && _shortmainZeroCalFine.Count > 0
                || (_mainZeroCalCoarseUnsigned.Count > 0
                && _mainZeroCalFineUnsigned.Count > 0
                && _mainRefCalCoarseUnsigned.Count > 0
                && _mainRefCalFineUnsigned.Count > 0)
                )
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// One observation's readings held as unsigned 16-bit values.
        /// </summary>
        public struct Measurement
        {
            public ushort mainCoarse;
            public ushort MainFine;

            public ushort usbCoarse;
            public ushort usbFine;

            public ushort auxCoarse;
            public ushort auxFine;

            public ushort gain;

            public ushort mainVoltage;
            public ushort usbVoltage;
        };
        /// <summary>
        /// Fields are int so that one struct can hold both the unsigned words read on the hardware
        /// model and the signed words read on other devices, without loss.
        /// </summary>
        public struct USBMeasurement
        {
            public int mainCoarse;
            public int MainFine;

            public int usbCoarse;
            public int usbFine;

            public int auxCoarse;
            public int auxFine;

            public byte mainGain;
            public byte usbGain_Status;

            public ushort mainVoltage;
            public ushort usbVoltage;
        };
        /// <summary>
        /// Signed layout for processLVUSBPacket. That method assigns every field of its local
        /// before reading any of them, which satisfies C#'s definite-assignment rule for struct
        /// locals without a constructor call.
        /// </summary>
        public struct LVUSBMeasurement
        {
            // these will be short
            public short mainCoarse;
            public short MainFine;

            public short usbCoarse;
            public short usbFine;

            public short auxCoarse;
            public short auxFine;

            public byte mainGain;
            public byte usbGain_Status;

            public ushort mainVoltage;
            public ushort usbVoltage;
        };
    }
}
