// Stand-in for the power monitor hardware behind the device calls of Win32.cs: simulated monitors
// with their registers, the control requests and framed packets they answer, and the 64-byte
// sample packets they stream on the bulk IN pipe while sampling. The attached monitors are listed
// as Win32_PnPEntity instances of the WMI stand-in, so its device-change watcher sees them come
// and go; one sent to its bootloader is served by SimulatedBootloader.cs until it starts again.
// A reset takes the monitor off the bus for a moment; it comes back powered on (Vout off), which
// the watcher sees as an unplug and a replug.
//
// Setting (read again at each enumeration):
//   POWERTOOL_SIM_MONITORS   serial numbers of the attached monitors, separated by commas
//                            ("20001,20002"; empty or "none" for no monitor; unset means one
//                            monitor, 20001). "@path" reads the list from that file instead, so
//                            monitors can be plugged and unplugged while the program runs. A
//                            serial number followed by ":HV" is a high-voltage monitor (hardware
//                            model 2), as in "20001,30001:HV"; without it, or with ":LV", the
//                            monitor is a low-voltage one (hardware model 1).
// Settings read when sampling starts (a load of 0 is none):
//   POWERTOOL_SIM_LOAD_OHMS      load resistance on the main output in ohms (default 10).
//   POWERTOOL_SIM_USB_LOAD_OHMS  load on the USB passthrough in ohms (default none); it sees 5 V
//                                unless passthrough is off.
//   POWERTOOL_SIM_AUX_VOLTS      voltage at the aux input (default: the main output's, which is
//                                how the Config window's aux calibration wires it).
//   POWERTOOL_SIM_AUX_LOAD_OHMS  load on the aux channel in ohms (default none).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Management;
using System.Threading;

public sealed class SimulatedMonitor
{
    public const string MonitorsVariable = "POWERTOOL_SIM_MONITORS";
    public const string LoadVariable = "POWERTOOL_SIM_LOAD_OHMS";
    public const string UsbLoadVariable = "POWERTOOL_SIM_USB_LOAD_OHMS";
    public const string AuxVoltsVariable = "POWERTOOL_SIM_AUX_VOLTS";
    public const string AuxLoadVariable = "POWERTOOL_SIM_AUX_LOAD_OHMS";
    public const byte InPipe = 0x81;
    public const byte OutPipe = 0x01;

    // Device interface class of the monitors, as the driver installs it.
    const string InterfaceClass = "{757f4ea4-31bd-412d-ac89-a762d22aa92d}";
    const int SampleRate = 5000;
    const int ObservationsPerPacket = 3;
    const short Zero = 100;               // calibration readings: zero, and zero plus the span at the reference
    const short Span = 30000;
    const double CountsPerVolt = 1 / 125e-6;
    // High-voltage monitor: the currents that give the reference reading (36.5 mA fine, 6400 mA
    // coarse, the scales the monitor holds from the factory), and the current limits 4.6 A and
    // 0.5 A on its scale of 3840 + 61695 * amps / 15.625.
    const double HvFineReferenceMilliamps = 36.5, HvCoarseReferenceMilliamps = 6400;
    const int HvRunCurrentLimit = 22003, HvPowerUpCurrentLimit = 5814;
    // The currents that give the reference reading, fine and coarse, of the USB channel of a
    // high-voltage monitor (a low-voltage one's are those of its main channel) and of the aux
    // channel, the scales the monitor holds from the factory; and the reading the decoders take
    // as the aux reference.
    const double HvUsbFineReferenceMilliamps = 14, HvUsbCoarseReferenceMilliamps = 600;
    const double AuxFineReferenceMilliamps = 1.289, AuxCoarseReferenceMilliamps = 51;
    const int AuxReference = 30000;
    // How long a reset keeps the monitor off the bus; the device-change watcher looks every 500 ms.
    const int ResetMilliseconds = 2000;

    // Control request and set-packet codes, the same numbers the host side uses.
    enum Request : byte
    {
        MainFineResistorOffset = 0x01, MainCoarseResistorOffset, UsbFineResistorOffset, UsbCoarseResistorOffset,
        AuxFineResistorOffset, AuxCoarseResistorOffset,
        FactoryMainFineResistorOffset, FactoryMainCoarseResistorOffset, FactoryUsbFineResistorOffset,
        FactoryUsbCoarseResistorOffset, FactoryAuxFineResistorOffset, FactoryAuxCoarseResistorOffset,
        MainFineScale, MainCoarseScale, UsbFineScale, UsbCoarseScale, AuxFineScale, AuxCoarseScale,
        MainFineZeroOffset, MainCoarseZeroOffset, UsbFineZeroOffset, UsbCoarseZeroOffset, AuxFineZeroOffset, AuxCoarseZeroOffset,
        TemperatureLimit, PowerupTime, PassthroughMode, VoltageChannel, MainVoltage, MainVoltageSetting,
        RunCurrentLimit, PowerUpCurrentLimit, RunCurrentLimitLow, RunCurrentLimitHigh, PowerUpCurrentLimitLow, PowerUpCurrentLimitHigh,
        DacCalLow, DacCalHigh, SerialNumber, FirmwareVersion, ProtocolVersion, HardwareModel, HardwareRevision,
        CalibrationOnlyMode, MainFineDynamicGain, MainCoarseDynamicGain, UsbDynamicGain, SampleMode, MomentaryCurrentLimit, ManualDac,
        Calibrate, Reset, Start, Stop, ResetToBootloader,
        Handshake, NonVolatileSettings, Values, FirmwareInfo, Status, Measurements
    }

    // Framed packet types.
    const byte SetPacket = 0x01, StartPacket = 0x02, StopPacket = 0x03, HandshakePacket = 0x06, FirmwareInfoPacket = 0x07,
        NonVolatilePacket = 0x08, ValuesPacket = 0x09, MeasurementPacket = 0x0A, StatusPacket = 0x10;

    static readonly Dictionary<ushort, SimulatedMonitor> monitors = new Dictionary<ushort, SimulatedMonitor>();

    readonly Dictionary<Request, int> registers = new Dictionary<Request, int>();
    readonly object sync = new object();
    internal readonly IoQueue In = new IoQueue(4096);
    Thread sampler;
    volatile bool sampling;
    double loadOhms, usbLoadOhms, auxLoadOhms, auxInputVolts;
    DateTime offBusUntil;
    ushort droppedObservations;

    public readonly ushort Serial;
    /// <summary>Hardware model 2: currents in unsigned words, 250 uV counts of the main voltage.</summary>
    public readonly bool HighVoltage;
    public bool Attached { get; private set; }
    /// <summary>Set by the reset-to-bootloader request; such a monitor is no longer a monitor device.</summary>
    public bool InBootloader { get; set; }
    public int Resets { get; private set; }
    /// <summary>The bootloader, from the first time the monitor enters it.</summary>
    internal SimulatedBootloader Bootloader { get; private set; }

    static SimulatedMonitor()
    {
        ManagementProviders.Register("Win32_PnPEntity", PnPEntities);
    }

    SimulatedMonitor(ushort serial, bool highVoltage)
    {
        Serial = serial;
        HighVoltage = highVoltage;
        foreach (Request r in Enum.GetValues(typeof(Request)))
            registers[r] = 0;
        registers[Request.SerialNumber] = serial;
        registers[Request.FirmwareVersion] = 30;
        registers[Request.ProtocolVersion] = 26;
        registers[Request.HardwareModel] = highVoltage ? 2 : 1;
        registers[Request.HardwareRevision] = 5;
        registers[Request.MainFineScale] = 36500;
        registers[Request.MainCoarseScale] = 6400;
        registers[Request.UsbFineScale] = 14000;
        registers[Request.UsbCoarseScale] = 600;
        registers[Request.AuxFineScale] = 1289;
        registers[Request.AuxCoarseScale] = 51;
        registers[Request.TemperatureLimit] = 60 << 8;
        registers[Request.PowerupTime] = 20;
        registers[Request.RunCurrentLimit] = highVoltage ? HvRunCurrentLimit : 434;         // 4.6 A
        registers[Request.PowerUpCurrentLimit] = highVoltage ? HvPowerUpCurrentLimit : 959; // 0.5 A
        registers[Request.DacCalLow] = 0xE000;
        registers[Request.DacCalHigh] = 0xC800;
        PowerOn();
    }

    void PowerOn()
    {
        registers[Request.MainVoltage] = 0;
        registers[Request.VoltageChannel] = 0;
        registers[Request.PassthroughMode] = 2;          // auto
        registers[Request.CalibrationOnlyMode] = 0;
    }

    public bool Connected
    {
        get { return Attached && !InBootloader; }
    }

    public string DeviceName
    {
        get { return "USB#VID_FFFF&PID_0001#" + Serial + "#" + InterfaceClass; }
    }

    /// <summary>
    /// Reads the setting and marks which monitors are attached. Returns the attached ones.
    /// </summary>
    public static List<SimulatedMonitor> Refresh()
    {
        string text = Environment.GetEnvironmentVariable(MonitorsVariable) ?? "20001";
        if (text.StartsWith("@"))
            text = File.Exists(text.Substring(1)) ? File.ReadAllText(text.Substring(1)) : "";
        List<SimulatedMonitor> attached = new List<SimulatedMonitor>();
        lock (monitors)
        {
            foreach (string item in text.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = item.Split(':');
                ushort serial;
                if (parts.Length > 2 || !ushort.TryParse(parts[0], out serial))
                    continue;
                bool highVoltage = parts.Length == 2 && parts[1].Equals("HV", StringComparison.OrdinalIgnoreCase);
                SimulatedMonitor m;
                // Another model under the same serial number is another monitor.
                if (!monitors.TryGetValue(serial, out m) || m.HighVoltage != highVoltage)
                {
                    if (m != null)
                    {
                        m.Attached = false;
                        m.Detach();
                    }
                    monitors[serial] = m = new SimulatedMonitor(serial, highVoltage);
                }
                // A monitor that has just reset is off the bus for a moment, as if unplugged.
                if (DateTime.UtcNow >= m.offBusUntil)
                    attached.Add(m);
            }
            // Each monitor's Attached is set once, so one that stays listed never reads as unplugged.
            // An unplugged monitor loses power, so it starts as a monitor again when plugged in.
            foreach (SimulatedMonitor m in monitors.Values)
            {
                m.Attached = attached.Contains(m);
                if (!m.Attached)
                {
                    m.Detach();
                    m.InBootloader = false;
                }
            }
        }
        return attached;
    }

    /// <summary>
    /// The attached monitors as USB devices: on the monitor's own driver, or in the bootloader.
    /// </summary>
    static IEnumerable<IDictionary<string, object>> PnPEntities()
    {
        foreach (SimulatedMonitor m in Refresh())
        {
            if (m.Connected)
                yield return new Dictionary<string, object> { { "DeviceID", @"USB\VID_FFFF&PID_0001\" + m.Serial }, { "Name", "Power monitor" }, { "Service", "WinUSB" } };
            else if (m.Bootloader != null)
                yield return m.Bootloader.PnPEntity();
        }
    }

    public static IEnumerable<string> DeviceNames()
    {
        foreach (SimulatedMonitor m in Refresh())
            if (m.Connected)
                yield return m.DeviceName;
    }

    /// <summary>
    /// The attached monitor with this device name, or null.
    /// </summary>
    public static SimulatedMonitor Find(string name)
    {
        foreach (SimulatedMonitor m in Refresh())
            if (m.Connected && string.Equals(m.DeviceName, name, StringComparison.OrdinalIgnoreCase))
                return m;
        return null;
    }

    /// <summary>
    /// The monitor with this serial number, attached or not, or null.
    /// </summary>
    public static SimulatedMonitor Get(ushort serial)
    {
        SimulatedMonitor m;
        lock (monitors)
            monitors.TryGetValue(serial, out m);
        return m;
    }

    void Detach()
    {
        sampling = false;
        In.FailAll(IoQueue.STATUS_DEVICE_NOT_CONNECTED);
        if (Bootloader != null)
            Bootloader.Leave();
    }

    /// <summary>
    /// The bootloader's reset: the monitor starts again as a monitor device.
    /// </summary>
    internal void LeaveBootloader()
    {
        Bootloader.Leave();
        lock (sync)
        {
            InBootloader = false;
            PowerOn();
        }
    }

    public int Register(string name)
    {
        lock (sync)
            return registers[(Request)Enum.Parse(typeof(Request), name)];
    }

    #region Requests

    /// <summary>
    /// A control transfer. IN requests read a register into the buffer, OUT requests write the value
    /// (low word in value, high word in index) or run a command. Returns the bytes moved, -1 to stall.
    /// </summary>
    internal int Control(byte requestType, byte request, ushort value, ushort index, byte[] buffer, int length)
    {
        Request r = (Request)request;
        if (!Enum.IsDefined(typeof(Request), r))
            return -1;
        if ((requestType & 0x80) != 0)
        {
            int content;
            lock (sync)
                content = registers[r];
            for (int i = 0; i < length; i++)
                buffer[i] = (byte)(i < 4 ? content >> (8 * i) : 0);
            return length;
        }
        if (r == Request.Start)
        {
            uint count = length >= 4 ? BitConverter.ToUInt32(buffer, 0) : uint.MaxValue;
            StartSampling(value, count);
            return length;
        }
        if (r == Request.Stop)
        {
            StopSampling();
            return 0;
        }
        return Apply(r, value | (index << 16)) ? 0 : -1;
    }

    /// <summary>
    /// A framed packet written to the OUT pipe.
    /// </summary>
    internal void Write(byte[] packet)
    {
        if (packet.Length < 4 || packet[0] != packet.Length - 1 || Checksum(packet, packet.Length - 1) != packet[packet.Length - 1])
            return;
        switch (packet[1])
        {
            case SetPacket:
                int value = 0;
                for (int i = packet.Length - 2; i >= 4; i--)
                    value = (value << 8) | packet[i];
                Request r = (Request)packet[3];
                if (Enum.IsDefined(typeof(Request), r) && Apply(r, value) && r < Request.Handshake && Connected)
                    In.Put(StatusReply());
                break;
            case StartPacket:
                if (packet.Length >= 10)
                    StartSampling(BitConverter.ToUInt16(packet, 7), BitConverter.ToUInt32(packet, 3));
                break;
            case StopPacket:
                StopSampling();
                In.Put(StatusReply());
                break;
        }
    }

    bool Apply(Request r, int value)
    {
        lock (sync)
        {
            switch (r)
            {
                case Request.FirmwareVersion:
                case Request.ProtocolVersion:
                case Request.HardwareModel:
                case Request.HardwareRevision:
                    return false;
                case Request.MainVoltageSetting:
                    registers[Request.MainVoltage] = (value & 0xFF) == 0 ? 0 : (int)Math.Round((2 + (value & 0xFF) / 100.0) * 0x100000);
                    break;
                case Request.RunCurrentLimitLow:
                case Request.PowerUpCurrentLimitLow:
                case Request.RunCurrentLimitHigh:
                case Request.PowerUpCurrentLimitHigh:
                    Request limit = r == Request.RunCurrentLimitLow || r == Request.RunCurrentLimitHigh ? Request.RunCurrentLimit : Request.PowerUpCurrentLimit;
                    int shift = r == Request.RunCurrentLimitHigh || r == Request.PowerUpCurrentLimitHigh ? 8 : 0;
                    registers[limit] = (registers[limit] & ~(0xFF << shift)) | ((value & 0xFF) << shift);
                    break;
                case Request.Calibrate:
                    break;
                case Request.Reset:
                    Resets++;
                    PowerOn();
                    offBusUntil = DateTime.UtcNow.AddMilliseconds(ResetMilliseconds);
                    Attached = false;
                    Detach();
                    break;
                case Request.Stop:
                    sampling = false;
                    break;
                case Request.ResetToBootloader:
                    InBootloader = true;
                    Detach();
                    if (Bootloader == null)
                        Bootloader = new SimulatedBootloader(this);
                    break;
                case Request.Handshake:
                    In.Put(Reply(HandshakePacket, StatusReply()[21]));
                    break;
                case Request.NonVolatileSettings:
                    In.Put(Reply(NonVolatilePacket));
                    break;
                case Request.Values:
                    In.Put(Reply(ValuesPacket));
                    break;
                case Request.FirmwareInfo:
                    In.Put(Reply(FirmwareInfoPacket));
                    break;
                case Request.Status:
                    In.Put(StatusReply());
                    break;
                case Request.Measurements:
                    int volts = VoltageCounts(MainVolts() * 2);
                    int usb = VoltageCounts(UsbVolts());
                    int hv = registers[Request.MainVoltage];
                    In.Put(Reply(MeasurementPacket, (byte)volts, (byte)(volts >> 8), (byte)usb, (byte)(usb >> 8), 0, 0,
                        (byte)hv, (byte)(hv >> 8), (byte)(hv >> 16), (byte)(hv >> 24), (byte)(usb > 0 ? 0x10 : 0)));
                    break;
                default:
                    // Registers keep the bits their width holds: one byte for offsets and modes, two
                    // for limits, zero offsets and calibration, four for scales and the output.
                    int width = Width(r);
                    registers[r] = width == 4 ? value : width == 2 ? (r >= Request.MainFineZeroOffset && r <= Request.AuxCoarseZeroOffset ? (short)value : value & 0xFFFF)
                        : r <= Request.FactoryAuxCoarseResistorOffset ? (sbyte)value : value & 0xFF;
                    break;
            }
        }
        return true;
    }

    static int Width(Request r)
    {
        if ((r >= Request.MainFineScale && r <= Request.AuxCoarseScale) || r == Request.MainVoltage)
            return 4;
        if ((r >= Request.MainFineZeroOffset && r <= Request.TemperatureLimit) || r == Request.RunCurrentLimit || r == Request.PowerUpCurrentLimit
            || (r >= Request.DacCalLow && r <= Request.SerialNumber) || (r >= Request.MainFineDynamicGain && r <= Request.UsbDynamicGain)
            || r == Request.MomentaryCurrentLimit || r == Request.ManualDac)
            return 2;
        return 1;
    }

    #endregion

    #region Replies

    static byte Checksum(byte[] packet, int count)
    {
        byte sum = 0;
        for (int i = 0; i < count; i++)
            sum += packet[i];
        return sum;
    }

    static byte[] Reply(byte type, params byte[] payload)
    {
        byte[] packet = new byte[payload.Length + 4];
        packet[0] = (byte)(packet.Length - 1);
        packet[1] = type;
        payload.CopyTo(packet, 3);
        packet[packet.Length - 1] = Checksum(packet, packet.Length - 1);
        return packet;
    }

    static void Put16(byte[] packet, int offset, int value)
    {
        packet[offset] = (byte)value;
        packet[offset + 1] = (byte)(value >> 8);
    }

    /// <summary>
    /// The reading of a voltage word: the nearest count, up to the top of the word.
    /// </summary>
    static int VoltageCounts(double volts)
    {
        return (int)Math.Min(65535, Math.Round(volts * CountsPerVolt));
    }

    double MainVolts()
    {
        return registers[Request.MainVoltage] / (double)0x100000;
    }

    double UsbVolts()
    {
        return registers[Request.PassthroughMode] == 0 ? 0 : 5.0;
    }

    double AuxVolts()
    {
        return double.IsNaN(auxInputVolts) ? MainVolts() : auxInputVolts;
    }

    /// <summary>
    /// The 62-byte status packet.
    /// </summary>
    byte[] StatusReply()
    {
        lock (sync)
        {
            byte[] p = new byte[62];
            double volts = MainVolts();
            double amps = Amps(volts, loadOhms);
            p[0] = 61;
            p[1] = StatusPacket;
            p[2] = (byte)registers[Request.FirmwareVersion];
            p[3] = (byte)registers[Request.ProtocolVersion];
            for (int range = 0; range < 2; range++)
            {
                Put16(p, 4 + 8 * range, CurrentCounts(0, amps, range == 1) - Zero);
                Put16(p, 10 + 8 * range, VoltageCounts(volts));
            }
            p[20] = (byte)(volts == 0 ? 0 : Math.Min(255, Math.Round((volts - 2) * 100)));
            p[21] = (byte)(registers[Request.VoltageChannel] == 1 ? 0x08 : 0);
            p[22] = (byte)((volts == 0 ? 0x01 : 0) | 0x04);
            Put16(p, 23, registers[Request.RunCurrentLimit]);
            p[25] = (byte)registers[Request.MainFineResistorOffset];
            Put16(p, 26, Serial);
            p[28] = SampleRate / 1000;
            Put16(p, 29, registers[Request.PowerUpCurrentLimit]);
            p[31] = (byte)registers[Request.PowerupTime];
            p[32] = (byte)registers[Request.PassthroughMode];
            p[33] = (byte)registers[Request.VoltageChannel];
            p[34] = (byte)(registers[Request.TemperatureLimit] >> 8);
            p[35] = (byte)registers[Request.FactoryMainFineResistorOffset];
            p[36] = (byte)registers[Request.FactoryUsbFineResistorOffset];
            p[37] = (byte)registers[Request.FactoryAuxFineResistorOffset];
            p[38] = (byte)registers[Request.UsbFineResistorOffset];
            p[39] = (byte)registers[Request.AuxFineResistorOffset];
            Put16(p, 40, VoltageCounts(UsbVolts()));
            p[44] = (byte)registers[Request.HardwareRevision];
            Put16(p, 45, registers[Request.DacCalLow]);
            p[47] = (byte)registers[Request.MainCoarseResistorOffset];
            p[48] = (byte)registers[Request.UsbCoarseResistorOffset];
            p[49] = (byte)registers[Request.AuxCoarseResistorOffset];
            p[50] = (byte)registers[Request.FactoryMainCoarseResistorOffset];
            p[51] = (byte)registers[Request.FactoryUsbCoarseResistorOffset];
            p[52] = (byte)registers[Request.FactoryAuxCoarseResistorOffset];
            Put16(p, 53, registers[Request.DacCalHigh]);
            Put16(p, 55, registers[Request.MainVoltage]);
            Put16(p, 57, registers[Request.MainVoltage] >> 16);
            p[59] = (byte)registers[Request.HardwareModel];
            p[61] = Checksum(p, 61);
            return p;
        }
    }

    #endregion

    #region Sampling

    /// <summary>
    /// Load current: the voltage over the load, when both are there.
    /// </summary>
    static double Amps(double volts, double ohms)
    {
        return volts > 0 && ohms > 0 ? volts / ohms : 0;
    }

    /// <summary>
    /// The ADC reading for a current of channel 0 (main), 1 (USB) or 2 (aux): the zero reading plus
    /// the span scaled by the current over the current that gives the reference reading. Main and
    /// USB: 35.946 mA fine, 3103.4 mA coarse through a 0.05 ohm shunt; on a high-voltage monitor
    /// its own references, in unsigned words. Aux: its references over the span up to the aux
    /// reference reading, through a 0.1 ohm shunt on a low-voltage monitor. The fine reading
    /// saturates.
    /// </summary>
    int CurrentCounts(int channel, double amps, bool coarse)
    {
        double referenceMilliamps = channel == 2 ? (coarse ? AuxCoarseReferenceMilliamps : AuxFineReferenceMilliamps)
            : channel == 1 && HighVoltage ? (coarse ? HvUsbCoarseReferenceMilliamps : HvUsbFineReferenceMilliamps)
            : HighVoltage ? (coarse ? HvCoarseReferenceMilliamps : HvFineReferenceMilliamps) : (coarse ? 3103.4 : 35.946);
        if (!HighVoltage)
        {
            double nominal = channel == 2 ? 0.1 : 0.05;
            double shunt = nominal + 0.0001 * registers[(Request)((int)Request.MainFineResistorOffset + 2 * channel + (coarse ? 1 : 0))];
            referenceMilliamps *= nominal / shunt;
        }
        double span = channel == 2 ? AuxReference - Zero : Span;
        return (int)Math.Min(HighVoltage && channel < 2 ? ushort.MaxValue : short.MaxValue, Math.Round(Zero + amps * 1000 / referenceMilliamps * span));
    }

    static double Setting(string variable, double unset)
    {
        double value;
        return double.TryParse(Environment.GetEnvironmentVariable(variable), NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : unset;
    }

    void StartSampling(int calibrationInterval, uint count)
    {
        Thread previous;
        lock (sync)
        {
            sampling = false;
            previous = sampler;
        }
        if (previous != null && previous != Thread.CurrentThread)
            previous.Join();
        loadOhms = Setting(LoadVariable, 10);
        usbLoadOhms = Setting(UsbLoadVariable, 0);
        auxInputVolts = Setting(AuxVoltsVariable, double.NaN);
        auxLoadOhms = Setting(AuxLoadVariable, 0);
        In.Clear();
        lock (sync)
        {
            // The count of dropped observations starts again with each run.
            droppedObservations = 0;
            sampling = true;
            sampler = new Thread(() => Sample(Math.Max(1, calibrationInterval), count)) { IsBackground = true, Name = "monitor " + Serial };
            sampler.Start();
        }
    }

    /// <summary>
    /// Ends a run. The sample packets the host has not read yet go with it, so the next read finds
    /// the reply to what the host sends next.
    /// </summary>
    void StopSampling()
    {
        Thread previous;
        lock (sync)
        {
            sampling = false;
            previous = sampler;
        }
        if (previous != null && previous != Thread.CurrentThread)
            previous.Join();
        In.Clear();
    }

    /// <summary>
    /// Streams packets of three observations at the sample rate: measurements, with a zero and a
    /// reference calibration observation after every calibrationInterval measurements. Observations
    /// that find the pipe full are counted as dropped.
    /// </summary>
    void Sample(int calibrationInterval, uint count)
    {
        Stopwatch clock = Stopwatch.StartNew();
        long made = 0;
        int sinceCalibration = calibrationInterval;
        bool refNext = false;
        while (sampling && made < count)
        {
            long due = clock.ElapsedTicks * SampleRate / Stopwatch.Frequency;
            while (sampling && made < due && made < count)
            {
                byte[] packet = new byte[64];
                int measurements = 0;
                lock (sync)
                {
                    double volts = MainVolts();
                    double amps = Amps(volts, loadOhms);
                    int mode = registers[Request.CalibrationOnlyMode];
                    for (int i = 0; i < ObservationsPerPacket; i++)
                    {
                        byte status = 0x00;
                        if (mode != 0)
                            status = (byte)(mode == 1 ? 0x10 : 0x30);
                        else if (refNext)
                            status = 0x30;
                        else if (sinceCalibration >= calibrationInterval)
                            status = 0x10;
                        refNext = status == 0x10 && mode == 0;
                        sinceCalibration = status == 0 ? sinceCalibration + 1 : 0;
                        // Calibration-only observations take the measurements' time.
                        if (status == 0 || mode != 0)
                            measurements++;
                        Observation(packet, 4 + 18 * i, status, volts, amps);
                    }
                }
                made += measurements;
                Put16(packet, 0, droppedObservations);
                packet[3] = ObservationsPerPacket;
                // Words go out high byte first.
                for (int i = 4; i < packet.Length; i += 2)
                {
                    byte b = packet[i];
                    packet[i] = packet[i + 1];
                    packet[i + 1] = b;
                }
                if (!In.Put(packet))
                    droppedObservations += (ushort)measurements;
            }
            Thread.Sleep(1);
        }
    }

    /// <summary>
    /// One observation: main coarse and fine, USB coarse and fine, aux coarse and fine (fine and
    /// coarse on a low-voltage monitor), the main voltage (the aux voltage while the voltage channel
    /// is aux) and the USB voltage, then the status byte (0x10 zero calibration, 0x30 reference
    /// calibration) and a gain byte. A high-voltage monitor's main voltage word counts 250 uV
    /// rather than 125 uV; the aux voltage counts 125 uV on both (hardware revision 5).
    /// </summary>
    void Observation(byte[] packet, int offset, byte status, double volts, double amps)
    {
        int zero = status == 0x30 ? Zero + Span : Zero;
        double auxVolts = AuxVolts();
        double[] currents = { amps, Amps(UsbVolts(), usbLoadOhms), Amps(auxVolts, auxLoadOhms) };
        for (int i = 0; i < 6; i++)
        {
            bool coarse = i < 4 ? i % 2 == 0 : (i == 4) == HighVoltage;
            Put16(packet, offset + 2 * i, status == 0 ? CurrentCounts(i / 2, currents[i / 2], coarse) : zero);
        }
        Put16(packet, offset + 12, VoltageCounts(registers[Request.VoltageChannel] == 0 ? (HighVoltage ? volts / 2 : volts) : auxVolts));
        Put16(packet, offset + 14, VoltageCounts(UsbVolts()));
        packet[offset + 16] = status;
    }

    #endregion
}
