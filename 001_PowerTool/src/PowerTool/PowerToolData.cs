/*
 * Defines two shapes of saved capture data. PowerToolBinData is a packed binary record in which
 * strings are stored as fixed-length ANSI blocks, so its byte size depends on the Literal length
 * constants; changing field order or those constants changes the file layout. PowerToolDataStore
 * nests configuration and sample structures that hold free-length strings and carry no marshalling
 * attributes.
 */
using System;
using System.Runtime.InteropServices;

namespace PowerTool
{
/********************************************************
** File data save in PowerToolBinData.
********************************************************/
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi, Pack = 1)]
    public struct PowerToolBinData
    {
        public Int32 headSize;
        /// <summary>
        /// ByValTStr with CharSet.Ansi writes one byte per character into a block of MAXLEN_OF_PATH
        /// bytes, and longer strings are cut so the last byte can hold the terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Literal.MAXLEN_OF_PATH)] 
        public string name;

        public uint batterySize;
        public long captureDate;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Literal.MAXLEN_SERIAL_NUMBER)] 
        public string serialNumber;
        /// <summary>
        /// Enum fields marshal as their underlying type, so CalibrationStatus and VoutSetting take
        /// 4 bytes each and each SelectField takes 1 byte.
        /// </summary>
        public CalibrationStatus calibrationStatus;
        public VoutSetting voutSetting;
        public Single voutValue;
        public Int32 hardwareRate;
        public Single softwareRate;
        public SelectField powerField;
        public SelectField currentField;
        public SelectField voutField;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Literal.MAXLEN_OF_CAPTURESETS_INFO)] 
        public string captureSetting;

       [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Literal.MAXLEN_OF_VERSION)] 
        public string swVersion;
       /// <summary>
       /// RunMode is stored as a 4-byte int, and because normal aliases GUI, both names write the
       /// value 1.
       /// </summary>
       public RunMode runMode;
       public Int32 exitCode;
       public ulong totalCount;
       public ulong missingCount;
    }

/********************************************************
** PowerTool3.2 save in data file,all info,.
********************************************************/
   public struct PowerToolDataStore
   {       
        public Config config;
        public Samples samples;             
   }

   public struct Config
   {
        public int BatterySize;
        public DateTime CaptureDate;
        public string SerialNumber;
        public string CalibrationStatus;
        public VoutSettings voutSettings;
        public CaptureSettings captureSettings;
        public string TriggerSettings;
        public string Version;
        public string Mode;
        public int ExitCode;
    }

    public struct CaptureSettings
    {
        public int HardwareRate;
        public int SoftwareRate;
        public Field field;
    }
    public struct VoutSettings
    {
        public string Type;
        public float Value;
    }

    public struct Field
    {
        public string Power;
        public string Current;
        public string Vout;
    }

    public struct Samples
    {
        public int Count;
        public CapData dataAvg;
        public CapData dataMin;
        public CapData dataMax;
        public Marker marker;
    
    }

    public struct CapData
    {
        public string checkSum;
        public string value;
    }

    public struct Marker
    {
        public int Offset;
        public int Interval;
    }
}
