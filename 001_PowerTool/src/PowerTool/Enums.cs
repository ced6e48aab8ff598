using System.Runtime.InteropServices;

//------------------------ Start for PowerTool 3.1 --------------------------------
namespace PowerTool;

/// <summary>
/// calibration only mode enum.
/// </summary>
public enum CalibrationOnlyMode : byte
{
    /// <summary>
    /// Stored in one byte. Disabled is 0, so an unset mode means no calibration-only run.
    /// </summary>
    Disabled,
    ZeroCal,
    RefCal
}

/// <summary>
/// sample data mode enum.
/// </summary>
public enum SampleMode
{
    Default,
    Fine,
    Coarse,
    All
}

/// <summary>
/// type of packet sent from powertool, used to decode raw data.
/// </summary>
public enum PacketType
{
	/// <summary>
	/// Unrecognized comes last and takes any packet that matches none of the other kinds.
	/// </summary>
	Status, Current, CalibZero, CalibRef, Stopped, Unrecognized
}

#region RAW DATA FOR POWERTOOL
[ComVisible(true)]
public enum HardwareRevision : byte
{
    /// <summary>
    /// Numbering starts at 1, so 0 is no revision. Oldest and Newest alias A and F and must be
    /// moved if a revision is added.
    /// </summary>
    A = 1, B, C, D, E, F,
    B2 = B, PR3 = C, PR4 = D,
    Oldest = HardwareRevision.A,
    Newest = HardwareRevision.F
}

/// <summary>
/// Each channel pairs a raw short reading with a flag saying whether it came from the coarse range.
/// </summary>
public struct Measurement
{
    public bool MainCoarse;
    public short MainValue;
    public bool UsbCoarse;
    public short UsbValue;
    public bool AuxCoarse;
    public short AuxValue;
    public ushort Voltage;
    public bool Marker0;
    public bool Marker1;
}
#endregion
//------------------------- End PowerTool 3.1 Upgrade --------------------------------------------
