/*
 * Declares the Windows SetupAPI calls, flags and packed structures used to find the device
 * interfaces of a class GUID and read their paths. SetupDiGetClassDevs returns a device
 * information set handle. SetupDiEnumDeviceInterfaces fills an SP_DEVICE_INTERFACE_DATA for each
 * memberIndex until it returns false, and SetupDiGetDeviceInterfaceDetail reads that entry's
 * detail data. SetupDiDestroyDeviceInfoList then releases the handle.
 */
using System;
using System.Runtime.InteropServices;

namespace PMflash;
public static class PMFlashSetupAPI
{
    // API function declarations
    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern IntPtr SetupDiGetClassDevs(
        [In] ref Guid ClassGuid,
        IntPtr Enumerator,
        IntPtr hwndParent,
        UInt32 Flags
    );
    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetupDiEnumDeviceInterfaces(
        IntPtr hDevInfo,
        IntPtr devInfo,
        [In] ref Guid interfaceClassGuid,
        UInt32 memberIndex,
        ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData
    );

    /// <summary>
    /// This overload suits the usual two-call pattern: call first with a zero buffer and size to
    /// learn requiredSize, then allocate that many bytes and call again.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetupDiGetDeviceInterfaceDetail(
        IntPtr hDevInfo,
        ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
        IntPtr deviceInterfaceDetailData,
        UInt32 deviceInterfaceDetailDataSize,
        out UInt32 requiredSize,
        IntPtr deviceInfoData
    );

    /// <summary>
    /// This overload takes requiredSize as a pointer, so IntPtr.Zero can be passed once the buffer
    /// size is already known.
    /// </summary>
    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    public static extern bool SetupDiGetDeviceInterfaceDetail(
        IntPtr hDevInfo,
        ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
        IntPtr deviceInterfaceDetailData,
        UInt32 deviceInterfaceDetailDataSize,
        IntPtr requiredSize,
        IntPtr deviceInfoData
    );

    // Constants
    public const UInt32 DIGCF_DEFAULT = (0x00000001);
    public const UInt32 DIGCF_PRESENT = (0x00000002);
    public const UInt32 DIGCF_ALLALIASES = (0x00000004);
    public const UInt32 DIGCF_PROFILE = (0x00000008);
    /// <summary>
    /// With this flag, SetupDiGetClassDevs treats its GUID as a device interface class rather than
    /// a setup class.
    /// </summary>
    public const UInt32 DIGCF_DEVICEINTERFACE = (0x00000010);

    //  Structures
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SP_DEVINFO_DATA
    {
        public UInt32 cbSize;
        public Guid ClassGuid;
        public UInt32 DevIsnt;
        public UIntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SP_DEVICE_INTERFACE_DATA
    {
        /// <summary>
        /// Must be set to this struct's marshalled size before SetupDiEnumDeviceInterfaces is
        /// called, or the call fails.
        /// </summary>
        public UInt32 cbSize;
        public Guid InterfaceClassGuid;
        public UInt32 Flags;
        public UIntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct SP_DEVICE_INTERFACE_DETAIL_DATA
    {
        public UInt32 cbSize;
        /// <summary>
        /// Only the first character of the null-terminated path fits here; the rest follows it in
        /// the buffer that SetupDiGetDeviceInterfaceDetail fills.
        /// </summary>
        public Char DevicePath;
    }
}
