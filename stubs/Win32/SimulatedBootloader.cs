// Stand-in for the bootloader firmware of the simulated monitors (SimulatedMonitor.cs) and for the
// USB driver it is bound to. A monitor sent to its bootloader leaves the monitor device list and
// shows up as a bootloader device: a Win32_PnPEntity with the service MCHPUSB, a device interface
// entered under the driver's DeviceClasses registry key, and one endpoint that CreateFile opens
// and ReadFile and WriteFile talk through. It keeps the chip's memories (flash, EEPROM, ID
// locations, configuration bytes) for as long as the program runs; its Reset command starts the
// monitor again.
//
// A command is one packet: the command byte, then for memory commands the byte count, the address
// low, high and upper byte and, for writes, the data. Reads answer with the command, the same four
// bytes and the data; writes and erases with the command alone; Reset does not answer.
using System;
using System.Collections.Generic;
using Microsoft.Win32;

internal sealed class SimulatedBootloader
{
    public const string VidPid = "VID_2AB9&PID_FFFF";
    public const string Service = "MCHPUSB";
    const string InterfaceClass = "{5354fa28-6d14-4e35-a1f5-75bb54e6030f}";
    const string Endpoint = @"\MCHP_EP1";
    const string DeviceClasses = @"System\CurrentControlSet\Control\DeviceClasses\";

    const byte ReadVersion = 0x00, ReadFlash = 0x01, WriteFlash = 0x02, EraseFlash = 0x03, ReadEEPROM = 0x04,
        WriteEEPROM = 0x05, ReadConfig = 0x06, WriteConfig = 0x07, Reset = 0xFF;
    // Upper address byte of the ID locations and of the configuration bytes; below them is flash.
    const byte IdRegion = 0x20, ConfigRegion = 0x30;
    const byte VersionMajor = 1, VersionMinor = 0;
    const int EraseBlock = 64;
    const int PacketSize = 64;
    const int HeaderSize = 5;

    readonly SimulatedMonitor monitor;
    // Memories of the chip, in bytes; all erased (0xFF) at first.
    readonly byte[] flash = Blank(32768);
    readonly byte[] eeprom = Blank(256);
    readonly byte[] id = Blank(8);
    readonly byte[] config = Blank(14);
    internal readonly IoQueue In = new IoQueue(16);

    public SimulatedBootloader(SimulatedMonitor monitor)
    {
        this.monitor = monitor;
        // The driver enters the interface of a device the first time the device arrives.
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DeviceClasses + InterfaceClass + @"\##?#" + InterfacePath))
            key.SetValue("DeviceInstance", DeviceId);
    }

    static byte[] Blank(int size)
    {
        byte[] memory = new byte[size];
        for (int i = 0; i < size; i++)
            memory[i] = 0xFF;
        return memory;
    }

    public string DeviceId
    {
        get { return @"USB\" + VidPid + @"\" + monitor.Serial; }
    }

    string InterfacePath
    {
        get { return DeviceId.ToLowerInvariant().Replace('\\', '#') + "#" + InterfaceClass; }
    }

    public bool Present
    {
        get { return monitor.Attached && monitor.InBootloader; }
    }

    /// <summary>
    /// The present bootloader whose endpoint has this name (the device path without its \\?\), or null.
    /// </summary>
    public static SimulatedBootloader Find(string name)
    {
        foreach (SimulatedMonitor m in SimulatedMonitor.Refresh())
            if (m.Bootloader != null && m.Bootloader.Present
                && string.Equals(m.Bootloader.InterfacePath + Endpoint, name, StringComparison.OrdinalIgnoreCase))
                return m.Bootloader;
        return null;
    }

    public IDictionary<string, object> PnPEntity()
    {
        return new Dictionary<string, object> { { "DeviceID", DeviceId }, { "Name", "Power monitor bootloader" }, { "Service", Service } };
    }

    /// <summary>
    /// Ends the reads waiting on the endpoint, as when the device goes away.
    /// </summary>
    public void Leave()
    {
        In.Clear();
        In.FailAll(IoQueue.STATUS_DEVICE_NOT_CONNECTED);
    }

    /// <summary>
    /// An open endpoint: writes are commands, reads take the answers.
    /// </summary>
    internal sealed class EndpointFile : Win32.DeviceFile
    {
        public SimulatedBootloader Bootloader;

        public override bool Present
        {
            get { return Bootloader.Present; }
        }

        public override int Write(byte[] data)
        {
            Bootloader.Command(data);
            return data.Length;
        }
    }

    public Win32.DeviceFile Open()
    {
        return new EndpointFile { Bootloader = this, In = In };
    }

    /// <summary>
    /// The memory a command addresses, with the offset into it: the EEPROM commands address the
    /// EEPROM, the others the region of the upper address byte.
    /// </summary>
    byte[] Memory(byte command, byte[] packet, out int offset)
    {
        int address = packet[2] | (packet[3] << 8);
        offset = address;
        if (command == ReadEEPROM || command == WriteEEPROM)
            return eeprom;
        if (packet[4] == IdRegion)
            return id;
        if (packet[4] == ConfigRegion)
            return config;
        offset = address | (packet[4] << 16);
        return flash;
    }

    void Command(byte[] packet)
    {
        if (packet.Length == 0)
            return;
        byte command = packet[0];
        if (command == Reset)
        {
            monitor.LeaveBootloader();
            return;
        }
        if (command == ReadVersion)
        {
            In.Put(new byte[] { command, 2, VersionMinor, VersionMajor });
            return;
        }
        if (command > WriteConfig || packet.Length < HeaderSize)
            return;
        int count = packet[1];
        int offset;
        byte[] memory = Memory(command, packet, out offset);
        lock (this)
        {
            switch (command)
            {
                case ReadFlash:
                case ReadEEPROM:
                case ReadConfig:
                    // Locations past the end of a memory read as erased.
                    byte[] reply = new byte[Math.Min(HeaderSize + count, PacketSize)];
                    Array.Copy(packet, reply, HeaderSize);
                    for (int i = HeaderSize; i < reply.Length; i++)
                        reply[i] = offset + i - HeaderSize < memory.Length ? memory[offset + i - HeaderSize] : (byte)0xFF;
                    In.Put(reply);
                    return;
                case EraseFlash:
                    int start = offset - offset % EraseBlock;
                    for (int i = start; i < start + count * EraseBlock && i < memory.Length; i++)
                        memory[i] = 0xFF;
                    break;
                default:
                    // Programming flash (and the ID locations) can only clear bits; the EEPROM and
                    // the configuration bytes take the value written. Data past the end is dropped.
                    bool program = memory == flash || memory == id;
                    for (int i = 0; i < count && HeaderSize + i < packet.Length && offset + i < memory.Length; i++)
                        memory[offset + i] = program ? (byte)(memory[offset + i] & packet[HeaderSize + i]) : packet[HeaderSize + i];
                    break;
            }
        }
        In.Put(new byte[] { command });
    }
}
