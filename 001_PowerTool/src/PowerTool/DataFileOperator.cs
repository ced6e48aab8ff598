/*
 * Reads and writes a capture's sample file and its compressed cd5 companion, and imports pt3
 * packet files. A sample file has a header of fixed-position fields up to byte 144, a status
 * packet at byte 272 and samples from byte 1024. A pt5 sample holds a 4-byte current for each
 * captured channel plus a 2-byte voltage word; a pt4 sample holds 2-byte currents. The constructor
 * opens separate read and write streams on both files. WritePackets and WritePt5Packet append
 * samples and feed min/avg/max records into the cd5 file through the shared cd4obs accumulator,
 * while ReadBlock and ReadPt4Block fill display buffers from either file depending on zoom. Most
 * decoding reads captureDataMask and other GlobalSetting values, so a header must be read before
 * its samples are decoded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Diagnostics;

namespace PowerTool
{
    /// <summary>
    /// One instance owns the streams for one sample file and its cd5 file. Its methods share those
    /// stream positions, so most methods that seek save the position they found and put it back
    /// when they finish; GetSample and GetPt4Sample do so only when asked.
    /// </summary>
    public class DataFileOperator
    {
        // indicate that we have read or write at least one sample
        bool _firstread = false;
        bool _firstwrite = false;

        //PM API data packet
        public const UInt64 HEADSIZE = 144;

        /// <summary>
        /// Points per display buffer block. ReadBlock aligns every request down to a multiple of
        /// this, so a request for point 25000 fills the block that starts at point 20000. The
        /// compressed path covers the same 10,000 points with fewer, repeated records.
        /// </summary>
        public const UInt64 MaxPointCountOfBuffer = 10000;
        int _debugcount = 0;

        /// <summary>
        /// Two streams are opened on the same sample file, one for writing and one for reading,
        /// both with FileShare.ReadWrite so the second open succeeds while the first is held. Each
        /// FileStream keeps its own position, so appending through the writer does not move the
        /// reader.
        /// </summary>
        FileStream pt5Write = null;
        FileStream pt5Read = null;

        public BinaryWriter pt5Writer = null;
        public BinaryReader ptReader = null;

        /// <summary>
        /// Turns raw device packets into calibrated observations for WritePt5Packet. It is replaced
        /// with a fresh, reset engine when a file is opened and again when a pt3 import starts.
        /// </summary>
        SampleEngine pt5Engine;

        /// <summary>
        /// Streams on the compressed companion file. They stay null when no cd5 exists and the user
        /// declines to build one, or in automation or recover mode. WriteCd4Point and the display
        /// readers check for that null before using them.
        /// </summary>
        FileStream cd5Write = null;
        FileStream cd5Read = null;

        BinaryWriter cd5Writer = null;
        BinaryReader cd5Reader = null;

        string _fileName;
        public string FileName { get { return _fileName; } }

        /// <summary>
        /// Maps a data file name to its companion by replacing the extension text in the four
        /// casings listed, so "run.Pt4" becomes "run.cd4". Any other casing leaves the name
        /// unchanged, and every matching occurrence in the path is replaced, not only the last one.
        /// </summary>
        public static String  cd4_from_pt4(String pt4)
        {
            return pt4.Replace(".PT4", ".cd4").Replace(".Pt4", ".cd4").Replace(".pT4", ".cd4").Replace(".pt4", ".cd4");
        }
        /// <summary>
        /// The same mapping for the pt5 and cd5 pair: "run.PT5" becomes "run.cd5".
        /// </summary>
        public static String cd5_from_pt5(String pt5)
        {
            return pt5.Replace(".PT5", ".cd5").Replace(".Pt5", ".cd5").Replace(".pT5", ".cd5").Replace(".pt5", ".cd5");
        }
        /// <summary>
        /// Turns a pt4 name into a pt5 one. The constructor chains it with cd5_from_pt5, so a pt4
        /// file and a pt5 file with the same base name look for the same cd5 file.
        /// </summary>
        public static String pt5_from_pt4(String pt4)
        {
            return pt4.Replace(".PT4", ".pt5").Replace(".Pt4", ".pt5").Replace(".pT4", ".pt5").Replace(".pt4", ".pt5");
        }
        /// <summary>
        /// The running accumulator for the cd5 record being built. WritePt5Packet and pt5_to_cd5
        /// add observations to it with +=, write it with WriteCd4Point and empty it with
        /// SetMissing(0). It starts as a missing observation holding no samples.
        /// </summary>
        CalibratedObs cd4obs = CalibratedObs.Missing(0);
        #region OS version check

        /// <summary>
        /// Only ever set to true. It selects the -1 result that WriteSamplesBuffer and
        /// ModifyConfigTotalCount return on an IOException.
        /// </summary>
        private Boolean bIsNTFS = true;

        #endregion OS version check
        /// <summary>
        /// True when the file name ends in .pt4 in any casing. It selects the 2-byte current layout
        /// in ReadBlock, ReadSamplesBuffer and pt5_to_cd5.
        /// </summary>
        private bool _pt4SampleSize = false;
        /// <summary>
        /// Used only to pick the hardware-revision scaling of the voltage word, in the averaging
        /// read paths and in WritePt5Packet. The channel that receives the measured voltage comes
        /// from bit 3 of the status packet's leds instead.
        /// </summary>
        public Channel _voltageSelector=Channel.Main;

        public bool pt4sampleSize
        {
            get { return _pt4SampleSize; }
            set { _pt4SampleSize = value; }
        }


        /// <summary>
        /// Objects returned by static accessors. The header readers store the capture mask, the
        /// voltage-conversion flag and the running selection statistics into _setting, and every
        /// sample decoder reads them back, so a file's header must be read before its samples are
        /// decoded.
        /// </summary>
        Device _device = Device.Instance();
        GlobalSetting _setting = GlobalSetting.GetSettings();

        /// <summary>
        /// Twenty-nine positive infinities, one for each slot of the point layout built in
        /// SimplePt5Point: power, current and voltage triples for three channels make 27 slots,
        /// plus two markers. Every missing point is built from this one array, so all of its fields
        /// read as infinite.
        /// </summary>
        float[] missingDataArray = new float[] { float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity, 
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
        /// Opens the sample file twice, once to write and once to read. With Create it deletes and
        /// recreates the cd5 file. With Open it opens an existing cd5 file; if there is none it
        /// asks whether to build one, unless in automation or recover mode, and blocks until the
        /// worker thread finishes the build. Any exception is only shown in a message box, and the
        /// instance keeps whatever streams were opened before the failure.
        /// </summary>
        public DataFileOperator(String fileName, FileMode mode, bool ignoreRaw, bool recoverMode)
        {
            try
            {
                CloseFile();
                _fileName = fileName;
                // Case-insensitive, so "DATA.PT4" also selects the 2-byte layout.
                _pt4SampleSize = fileName.ToLower().EndsWith(".pt4");
                // The write stream is opened first, with the caller's mode. With Create the file
                // therefore exists before the read stream opens it with FileMode.Open.
                pt5Write = System.IO.File.Open(fileName, mode, FileAccess.ReadWrite, FileShare.ReadWrite);
                pt5Read = System.IO.File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                pt5Writer = new BinaryWriter(pt5Write);
                ptReader = new BinaryReader(pt5Read);

                if (mode == FileMode.Create)
                {
                    // Any earlier compressed file is deleted, then recreated empty, so no records
                    // from an earlier capture remain.
                    String cd5Name = cd5_from_pt5(fileName);
                    if (File.Exists(cd5Name))
                        File.Delete(cd5Name);
                    cd5Write = System.IO.File.Open(cd5Name, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                    cd5Read = System.IO.File.Open(cd5Name, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                    cd5Writer = new BinaryWriter(cd5Write);
                    cd5Reader = new BinaryReader(cd5Read);
                    // Both cd5 streams start at the beginning of the file. WriteCd4Point then
                    // writes each record at the writer's position, which moves forward record by
                    // record.
                    cd5Reader.BaseStream.Position = 0;
                    cd5Writer.BaseStream.Position = 0;
                }
                else if (mode== FileMode.Open)
                {
                    // A .pt4 name is first turned into .pt5, so both formats look for the same
                    // .cd5 file.
                    String cd5Name =  cd5_from_pt5( pt5_from_pt4(fileName));
                    if (!File.Exists(cd5Name))
                    {
                        // In automation or recover mode no prompt is shown and no cd5 is opened,
                        // so the display reads only from the sample file.
                        if (!FormPowerTool.automationMode && !recoverMode             
                          &&  MessageBox.Show("No compressed data found for\n" + fileName + "\n\nWould you like to create compressed data?\n(Compressed data speeds up graphics for long time spans)","No compressed data",MessageBoxButtons.YesNo) == DialogResult.Yes)
                        {
                            cd5Write = System.IO.File.Open(cd5Name, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                            cd5Read = System.IO.File.Open(cd5Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            cd5Writer = new BinaryWriter(cd5Write);
                            cd5Reader = new BinaryReader(cd5Read);
                            cd5Reader.BaseStream.Position = 0;
                            cd5Writer.BaseStream.Position = 0;

                            // The header is read first because it loads captureDataMask into the
                            // settings. The sample size used by the compression depends on that
                            // mask.
                            PowerToolBinData data=new PowerToolBinData();
                            ReadConfigSectionPt5(ref data);
                            ProgressDlg dlg = new ProgressDlg();
                            dlg.Text = "Compressing data (this could take a while)";
                            pt4_to_cd4_params prms= new pt4_to_cd4_params();
                            prms.progressDialog = dlg;

                            // The worker thread shows and closes the progress dialog. This thread
                            // blocks on WaitOne until the worker's finally block signals, which
                            // also happens when compression throws.
                            Thread thrd = new Thread(pt5_to_cd5_thread);
                            _writingCD5.Reset();
                            thrd.Start(prms);
                            _writingCD5.WaitOne();
                        }
                    }
                    else
                    {
                        // An existing cd5 file is used as it is; its records are not checked
                        // against the sample file.
                        cd5Write = System.IO.File.Open(cd5Name, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
                        cd5Read = System.IO.File.Open(cd5Name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        cd5Writer = new BinaryWriter(cd5Write);
                        cd5Reader = new BinaryReader(cd5Read);
                        cd5Reader.BaseStream.Position = 0;
                        cd5Writer.BaseStream.Position = 0;
                    }
                }
                if (pt5Engine != null)
                {
                    pt5Engine = null;
                }
                // A new engine is built from the device's status buffer and reset for each opened
                // file, so no state is carried over from an earlier file.
                pt5Engine = new SampleEngine(_device.statusBuffer, 1, false, true, false, true);
                pt5Engine.Reset();
                bIsNTFS = true;
                GlobalSetting _setting = GlobalSetting.GetSettings();
                // Setting the accumulator's count to 0 makes the first compressed record of this
                // file start empty.
                cd4obs.sampleCount = 0;
            }
            catch (Exception ex)
            {
                // Errors are only reported. The caller still receives the object, and its streams
                // may be null.
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Header space plus one sample per count, using the current capture mask. With all three
        /// channels a sample is 14 bytes, so a million samples give 1024 + 14,000,000 = 14,001,024
        /// bytes.
        /// </summary>
        public static long EstimatedFileSize(long samples)
        {
            return Pt5SampleOffset() + (long)(samples * Pt5SampleSize());
        }

        /// <summary>
        /// Returns true whenever free space cannot be checked: a null name, a UNC path, a path
        /// without a drive letter, or any exception from the drive query. Otherwise it returns true
        /// only when the drive has strictly more free bytes than EstimatedFileSize.
        /// </summary>
        public static bool SufficientDiskSpace(string fileName, long samples)
        {
            bool ok = false;
            try
            {
                if (fileName == null)
                    return true;
                // Resolves a relative name against the current directory, so the drive-letter
                // tests below see the full path.
                fileName = Path.GetFullPath(fileName);
                if (fileName.Length < 2)
                    return true;
                // A leading double backslash is a network path, which has no drive letter to
                // query, so the check is skipped.
                if (fileName.Substring(0, 2) == "\\\\")
                    return true;
                if (!char.IsLetter(fileName[0]))
                    return true;
                if (fileName[1] != ':')
                    return true;
                DriveInfo drive = new DriveInfo(Directory.GetDirectoryRoot(fileName));
                ok = (drive.AvailableFreeSpace > EstimatedFileSize(samples));
            }
            catch (Exception)
            {
                ok = true;
            }
            return ok;
        }
        /// <summary>
        /// Closes both sample-file streams and their binary wrappers and sets each field to null.
        /// Calling it twice, or before anything was opened, does nothing.
        /// </summary>
        public void ClosePt4()
        {
            if (pt5Write != null)
            {
                pt5Write.Close();
                pt5Write.Dispose();
                pt5Write = null;
            }
            if (pt5Read != null)
            {
                pt5Read.Close();
                pt5Read.Dispose();
                pt5Read = null;
            }
            if (pt5Writer != null)
            {
                pt5Writer.Close();
                pt5Writer.Dispose();
                pt5Writer = null;
            }
            if (ptReader != null)
            {
                ptReader.Close();
                ptReader.Dispose();
                ptReader = null;
            }
        }

        /// <summary>
        /// Closes the pt3 import streams the same way. The readers of pt3 data return early once
        /// these are null.
        /// </summary>
        public void ClosePt3()
        {
            if (pt3Read != null)
            {
                pt3Read.Close();
                pt3Read = null;
            }
            if (pt3Reader != null)
            {
                pt3Reader.Close();
                pt3Reader = null;
            }
        }
        /// <summary>
        /// Closes the cd5 streams the same way; the sample file stays open.
        /// </summary>
        public void CloseCd4()
        {
            if (cd5Write != null)
            {
                cd5Write.Close();
                cd5Write = null;
            }
            if (cd5Read != null)
            {
                cd5Read.Close();
                cd5Read = null;
            }
            if (cd5Writer != null)
            {
                cd5Writer.Close();
                cd5Writer = null;
            }
            if (cd5Reader != null)
            {
                cd5Reader.Close();
                cd5Reader = null;
            }
        }
        /// <summary>
        /// Closes every stream this instance holds. The constructor calls it before opening
        /// anything.
        /// </summary>
        public void CloseFile()
        {
            ClosePt4();
            ClosePt3();
            CloseCd4();
        }
        /// <summary>
        /// Public fields. ReadPt3Packet, ReadPt3Byte and ReadConfigSectionPt3 return at once when
        /// the reader is null.
        /// </summary>
        public BinaryReader pt3Reader = null;
        public FileStream pt3Read = null;

        /// <summary>
        /// Reads the header fields in the order the WriteConfigSection methods write them, then the
        /// capture mask and selection statistics from byte 158, and restores the reader's position.
        /// It also sets the global convertVoltage flag from the stored version, and fills
        /// totalCount when the header holds zero. A zero-length file is not read at all.
        /// </summary>
        public void ReadConfigSectionPt5(ref PowerToolBinData data)
        {
            try
            {
                Int64 oldPos = ptReader.BaseStream.Position;
                ptReader.BaseStream.Position = 0;
                // PeekChar returns -1 at the end of the stream, so an empty file leaves data
                // untouched.
                if (ptReader.PeekChar() != -1)
                {
                    data.headSize = ptReader.ReadInt32();

                    // ReadString reads a length-prefixed string, so the positions of later fields
                    // depend on the stored name and serial lengths. FillBinStruct pads both
                    // strings to 19 characters to keep those positions fixed.
                    data.name = ptReader.ReadString();
                    data.batterySize = ptReader.ReadUInt32();
                    data.captureDate = ptReader.ReadInt64();
                    data.serialNumber = ptReader.ReadString();
                    data.calibrationStatus = (CalibrationStatus)ptReader.ReadInt32();
                    data.voutSetting = (VoutSetting)ptReader.ReadInt32();
                    data.voutValue = ptReader.ReadSingle();
                    data.hardwareRate = ptReader.ReadInt32();
                    // The stored software rate is read only to move past it; softwareRate is set
                    // equal to hardwareRate.
                    float rt=ptReader.ReadSingle();
                    data.softwareRate = data.hardwareRate;
                    data.powerField = (SelectField)ptReader.ReadInt32();
                    data.currentField = (SelectField)ptReader.ReadInt32();
                    data.voutField = (SelectField)ptReader.ReadInt32();
                    data.captureSetting = ptReader.ReadString();
                    // Trimmed because the writers pad the version with spaces.
                    data.swVersion = ptReader.ReadString().Trim();
                    data.runMode = (RunMode)ptReader.ReadInt32();
                    data.exitCode = ptReader.ReadInt32();
                    data.totalCount = ptReader.ReadUInt64();

                    PowerToolVersion tmpVerc = new PowerToolVersion(data.swVersion);
                    // convertVoltage selects the older scaling of the voltage word in the sample
                    // decoders. It is set for files whose stored version compares at or below
                    // PowerToolVersion.V_4_0_3_d.
                    _setting.convertVoltage = tmpVerc <= PowerToolVersion.V_4_0_3_d;

                    ptReader.BaseStream.Position = Pt5StatusOffset();

                    byte packetLength = ptReader.ReadByte();
                    byte[] buffer = new byte[packetLength + 1];
                    buffer[0] = packetLength;

                    ptReader.ReadBytes(packetLength).CopyTo(buffer, 1);
                    // 270 - 112 is byte 158. After totalCount (bytes 136 to 144) the writers put
                    // seven UInt16 values: status offset, status size, sample offset, sample size
                    // and three voltages. They end at byte 158, where the mask and the statistics
                    // begin.
                    ptReader.BaseStream.Position = 270 - 112;
                    _setting.captureDataMask = ptReader.ReadUInt16();
                    // The sample and missing counts are read as unsigned values here, though the
                    // writers store them as Int64. The bytes are the same for non-negative counts.
                    _setting.selectionData.sampleCount = ptReader.ReadUInt64();
                    _setting.selectionData.missingCount = ptReader.ReadUInt64();
                    _setting.selectionData.sumMainVoltage = ptReader.ReadSingle();
                    _setting.selectionData.sumMainCurrent = ptReader.ReadSingle();
                    _setting.selectionData.sumMainPower = ptReader.ReadSingle();
                    _setting.selectionData.sumUsbVoltage = ptReader.ReadSingle();
                    _setting.selectionData.sumUsbCurrent = ptReader.ReadSingle();
                    _setting.selectionData.sumUsbPower = ptReader.ReadSingle();
                    _setting.selectionData.sumAuxVoltage = ptReader.ReadSingle();
                    _setting.selectionData.sumAuxCurrent = ptReader.ReadSingle();
                    _setting.selectionData.sumAuxPower = ptReader.ReadSingle();

                    ptReader.BaseStream.Position = oldPos;
                    // When the header count is zero, the saved sample count is used instead. If
                    // that is also zero, the count is derived from the file length: a file of 1024
                    // + 14 × 5000 bytes with all three channels gives 5000. A trailing partial
                    // sample is dropped by the integer division.
                    if (data.totalCount == 0)
                        data.totalCount = (UInt64)((_setting.selectionData.sampleCount != 0) ? (long)_setting.selectionData.sampleCount : (ptReader.BaseStream.Length - Pt5SampleOffset()) / Pt5SampleSize());


                }
            }
            catch (EndOfStreamException ex)
            {
                // Only the exception's type name is shown, and data is left partly filled.
                MessageBox.Show(ex.GetType().Name);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.GetType().Name);
            }

        }
        /// <summary>
        /// Uses the same header layout as ReadConfigSectionPt5. Unlike the pt5 reader, it also
        /// decodes the status packet at byte 272 into the device's current status, so later voltage
        /// decoding uses the file's settings. Only EndOfStreamException is caught; any other
        /// exception reaches the caller.
        /// </summary>
        public void ReadConfigSectionPt4(ref PowerToolBinData data)
        {
            try
            {
                Int64 oldPos = ptReader.BaseStream.Position;
                ptReader.BaseStream.Position = 0;
                if (ptReader.PeekChar() != -1)
                {
                    data.headSize = ptReader.ReadInt32();

                    data.name = ptReader.ReadString();
                    data.batterySize = ptReader.ReadUInt32();
                    data.captureDate = ptReader.ReadInt64();
                    data.serialNumber = ptReader.ReadString();
                    data.calibrationStatus = (CalibrationStatus)ptReader.ReadInt32();
                    data.voutSetting = (VoutSetting)ptReader.ReadInt32();
                    data.voutValue = ptReader.ReadSingle();
                    data.hardwareRate = ptReader.ReadInt32();
                    float rt = ptReader.ReadSingle();
                    data.softwareRate = data.hardwareRate;
                    data.powerField = (SelectField)ptReader.ReadInt32();
                    data.currentField = (SelectField)ptReader.ReadInt32();
                    data.voutField = (SelectField)ptReader.ReadInt32();
                    data.captureSetting = ptReader.ReadString();
                    data.swVersion = ptReader.ReadString().Trim();
                    data.runMode = (RunMode)ptReader.ReadInt32();
                    data.exitCode = ptReader.ReadInt32();
                    data.totalCount = ptReader.ReadUInt64();
                    PowerToolVersion tmpVerc = new PowerToolVersion(data.swVersion);
                    _setting.convertVoltage = tmpVerc <= PowerToolVersion.V_4_0_3_d;

                    ptReader.BaseStream.Position = Pt5StatusOffset();
                    byte packetLength = ptReader.ReadByte();
                    byte[] buffer = new byte[packetLength + 1];
                    buffer[0] = packetLength;
                    ptReader.ReadBytes(packetLength).CopyTo(buffer, 1);
                    // Replacing _device._statusPacket changes the reference voltages, the leds bit
                    // and the hardware revision that every sample decoder in this class reads.
                    _device._statusPacket = pmapi.MakeStatusPacket(buffer);

                    ptReader.BaseStream.Position = 270 - 112;
                    _setting.captureDataMask = ptReader.ReadUInt16();
                    _setting.selectionData.sampleCount = ptReader.ReadUInt64();
                    _setting.selectionData.missingCount = ptReader.ReadUInt64();
                    _setting.selectionData.sumMainVoltage = ptReader.ReadSingle();
                    _setting.selectionData.sumMainCurrent = ptReader.ReadSingle();
                    _setting.selectionData.sumMainPower = ptReader.ReadSingle();
                    _setting.selectionData.sumUsbVoltage = ptReader.ReadSingle();
                    _setting.selectionData.sumUsbCurrent = ptReader.ReadSingle();
                    _setting.selectionData.sumUsbPower = ptReader.ReadSingle();
                    _setting.selectionData.sumAuxVoltage = ptReader.ReadSingle();
                    _setting.selectionData.sumAuxCurrent = ptReader.ReadSingle();
                    _setting.selectionData.sumAuxPower = ptReader.ReadSingle();

                    ptReader.BaseStream.Position = oldPos;

                    if (data.totalCount == 0)
                        data.totalCount = (UInt64) ((_setting.selectionData.sampleCount != 0) ? (long) _setting.selectionData.sampleCount : (ptReader.BaseStream.Length - Pt5SampleOffset() ) / Pt5SampleSize());


                }
            }
            catch (EndOfStreamException ex)
            {
                MessageBox.Show(ex.GetType().Name);
            }

        }
        /// <summary>
        /// Reads a pt3 header with the same field order. The status packet follows the header
        /// directly rather than sitting at a fixed offset, and it is passed to the device. The
        /// reader's position is restored afterwards.
        /// </summary>
        public void ReadConfigSectionPt3(String fileName, ref PowerToolBinData data)
        {
            if (pt3Reader == null)
            {
                return;
            }
            try
            {
                Int64 oldPos = pt3Reader.BaseStream.Position;
                pt3Reader.BaseStream.Position = 0;
                if (pt3Reader.PeekChar() != -1)
                {
                    data.headSize = pt3Reader.ReadInt32();

                    data.name = pt3Reader.ReadString();
                    data.batterySize = pt3Reader.ReadUInt32();
                    data.captureDate = pt3Reader.ReadInt64();
                    data.serialNumber = pt3Reader.ReadString();
                    data.calibrationStatus = (CalibrationStatus)pt3Reader.ReadInt32();
                    data.voutSetting = (VoutSetting)pt3Reader.ReadInt32();
                    data.voutValue = pt3Reader.ReadSingle();
                    data.hardwareRate = pt3Reader.ReadInt32();
                    Single pt3SampleRate = pt3Reader.ReadSingle();
                    data.softwareRate = data.hardwareRate;
                    data.powerField = (SelectField)pt3Reader.ReadInt32();
                    data.currentField = (SelectField)pt3Reader.ReadInt32();
                    data.voutField = (SelectField)pt3Reader.ReadInt32();
                    data.captureSetting = pt3Reader.ReadString();
                    data.swVersion = pt3Reader.ReadString().Trim();
                    data.runMode = (RunMode)pt3Reader.ReadInt32();
                    data.exitCode = pt3Reader.ReadInt32();
                    data.totalCount = pt3Reader.ReadUInt64();
                    // When the stored rate differs from the hardware rate, the count is multiplied
                    // by their ratio so that it counts hardware-rate samples. The ratio is cut to
                    // a whole number first: a hardware rate of 5000 and a stored rate of 1000
                    // multiply the count by 5.
                    if (pt3SampleRate != data.hardwareRate) data.totalCount *= (UInt64)(data.hardwareRate / pt3SampleRate);
                    // The packet's first byte is its length. The buffer keeps that byte at index 0
                    // with the payload after it, the same framing that ReadPt3Packet returns.
                    byte packetLength = pt3Reader.ReadByte();
                    byte[] buffer = new byte[packetLength + 1];
                    buffer[0] = packetLength;
                    pt3Reader.ReadBytes(packetLength).CopyTo(buffer, 1);
                    _device.NewStatusPacket(buffer);


                    pt3Reader.BaseStream.Position = oldPos;
                }
            }
            catch (EndOfStreamException ex)
            {
                MessageBox.Show(ex.GetType().Name);
            }

        }
        /// <summary>
        /// Decodes count samples, starting at sampleNumber, into CalibratedObs entries whose min,
        /// avg and max all equal the one sample's value, or into missing entries. It stops early at
        /// the end of the file and restores the reader position. If an exception occurs, it returns
        /// null when the list was not yet made and otherwise whatever was collected.
        /// </summary>
        public ArrayList GetPt5Points(Int64 sampleNumber, Int64 count)
        {
            ArrayList sampleList = null;

            try
            {
                Int64 oldPos = ptReader.BaseStream.Position;
                
                UInt16 sampleSize = Pt5SampleSize();
                if (sampleSize == 0)
                    return null;
                sampleList = new ArrayList();
                // Sample n starts at byte 1024 + n × sampleSize; with all three channels, sample
                // 10 starts at byte 1164.
                ptReader.BaseStream.Position = Pt5SampleOffset() + sampleNumber * (Int64)sampleSize;
                // Defaults for channels whose voltage is not in the word. Main comes from the
                // setting code in steps of 10 mV above 2 V, so setting 170 gives 3.7 V. USB and
                // aux come from the status packet at 125 µV per count, halved on older hardware
                // revisions.
                float mainVoltageRef = 2.0f + _device._statusPacket.mainVoltageSetting * 0.01f;
                float usbVoltageRef = _device._statusPacket.usbVoltage * 125 / 1000000.0f;     /* --- In Volts --- */
                if (_device._statusPacket.hardwareRevision < 2)
                    usbVoltageRef /= 2.0f;

                float auxVoltageRef = _device._statusPacket.auxVoltage * 125 / 1000000.0f;     /* --- In Volts --- */
                if (_device._statusPacket.hardwareRevision < 3)
                    auxVoltageRef /= 2.0f;                                                                                                       

                int raw;
                UInt16 adcWord;
                float mainCurrent = 0, usbCurrent = 0, auxCurrent = 0;
                float voltage = 0.0f;
                bool marker0 = false, marker1 = false;
                // The loop ends when count entries are collected, or when a full sample no longer
                // fits before the end of the file.
                while (sampleList.Count < count)
                    if (ptReader.BaseStream.Position + sampleSize > ptReader.BaseStream.Length)
                        break;
                    else
                    {
                        bool missing = false;

                        if ((_setting.captureDataMask & _setting.chanMain) != 0)
                        {
                            // A stored current of 32769 marks a missing sample, and one missing
                            // channel makes the whole sample a missing entry. Other values are
                            // thousandths, as CalFromCurrent writes them. Channels not in the mask
                            // keep a current of 0, so their power is 0.
                            raw = ptReader.ReadInt32();
                            missing = missing || (raw == 32769);
                            if (!missing) mainCurrent = raw / 1000.0f;
                        }
                        if ((_setting.captureDataMask & _setting.chanUSB) != 0)
                        {
                            raw = ptReader.ReadInt32();
                            missing = missing || (raw == 32769);
                            if (!missing) usbCurrent = raw / 1000.0f;
                        }
                        if ((_setting.captureDataMask & _setting.chanAux) != 0)
                        {
                            raw = ptReader.ReadInt32();
                            missing = missing || (raw == 32769);
                            if (!missing) auxCurrent = raw / 1000.0f;
                        }

                        float mainVoltage = mainVoltageRef;
                        float usbVoltage = usbVoltageRef, auxVoltage = auxVoltageRef;

                        // The voltage word is always read: bits 0 and 1 are the markers and the
                        // rest is the voltage. 65535 marks a missing sample.
                        adcWord = ptReader.ReadUInt16();
                        missing = missing || (adcWord == 65535);
                        if (!missing)
                        {
                            marker0 = (adcWord & (ushort)1) != 0;
                            marker1 = (adcWord & (ushort)2) != 0;
                            adcWord &= 0xFFFC;

                            // One count is 500 µV here (125 µV × 4), so a word of 7400 gives 3.7
                            // V. When bit 3 of the status leds is set the value becomes the aux
                            // voltage; otherwise it becomes the main voltage, and the other
                            // channel keeps its default.
                            voltage = adcWord * 125 * 4 / 1000000.0f;
                            /* Voltage Field mapping */
                            if ((_device._statusPacket.leds & 8) != 0)
                            {
                                auxVoltage = voltage;
                                if (_device._statusPacket.hardwareRevision < 3)
                                    auxVoltage /= 2.0f;
                            }
                            else
                            {
                                mainVoltage = voltage;
                                if (_device._statusPacket.hardwareRevision < 2)
                                    mainVoltage /= 2.0f;

                                /* Correct for main voltage > 4V (out-of-range sample event) */
                                if (_setting.convertVoltage && _setting.voutEnable && (_setting.vout > 4.0f) && (adcWord <= 32767))
                                {
                                    /* wrap-around */
                                    float gWrap = 4.095875f;
                                    // For files stamped with an older version and Vout above 4 V,
                                    // a main reading with a word up to 32767 is compared with the
                                    // average main voltage from the saved statistics. It is raised
                                    // by 4.095875 V when that lands closer: an average of 4.2 V
                                    // and a reading of 0.11 V give 4.205875 V. Math.Max keeps the
                                    // divisor at 1 or more when no valid samples were counted.
                                    ulong gValidSamples = _setting.selectionData.sampleCount - _setting.selectionData.missingCount;
                                    float ref_volts = (float)(_setting.selectionData.sumMainVoltage / Math.Max(1, gValidSamples));
                                    if (Math.Abs(ref_volts - mainVoltage) > Math.Abs(ref_volts - (mainVoltage + gWrap)))
                                        mainVoltage += gWrap;
                                }
                            }
                        }

                        // Power is voltage times current for each channel. A missing sample still
                        // adds one entry, so the list holds one entry per sample read.
                        if (!missing)
                        {
                            float mainPower = mainVoltage * mainCurrent;
                            float usbPower = usbVoltage * usbCurrent;
                            float auxPower = auxVoltage * auxCurrent;
                            // Each value is passed three times, as min, avg and max, in the
                            // parameter order of CalibratedObs. The markers follow, each passed
                            // twice, then a sample count of 1 and a false flag.
                            sampleList.Add(new CalibratedObs(
                            mainCurrent, mainCurrent, mainCurrent,
                            usbCurrent, usbCurrent, usbCurrent,
                            auxCurrent, auxCurrent, auxCurrent,

                            mainVoltage, mainVoltage, mainVoltage,
                            usbVoltage, usbVoltage, usbVoltage,
                            auxVoltage, auxVoltage, auxVoltage,

                            mainPower, mainPower, mainPower,
                            usbPower, usbPower, usbPower,
                            auxPower, auxPower, auxPower,

                            marker0, marker0, marker1, marker1, 1, false));
                        }
                        else
                        {
                            sampleList.Add(CalibratedObs.Missing(1));
                        }
                    }

                // Restoring the position lets callers mix this with other reads on ptReader.
                ptReader.BaseStream.Position = oldPos;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return sampleList;
        }
        /// <summary>
        /// The pt4 counterpart of GetPt5Points, with 2-byte currents and 125 µV per voltage count.
        /// Sample positions start at Pt5SampleOffset, which has the same value as Pt4SampleOffset.
        /// Every exception is swallowed, and the method returns the partial list or null.
        /// </summary>
        public ArrayList GetPt4Points(Int64 sampleNumber, Int64 count)
        {
            ArrayList sampleList = null;

            try
            {
                Int64 oldPos = ptReader.BaseStream.Position;

                UInt16 sampleSize = Pt4SampleSize();
                if (sampleSize == 0)
                    return null;
                sampleList = new ArrayList();
                ptReader.BaseStream.Position = Pt5SampleOffset() + sampleNumber * (Int64)sampleSize;
                float mainVoltageRef = 2.0f + _device._statusPacket.mainVoltageSetting * 0.01f;
                float usbVoltageRef = _device._statusPacket.usbVoltage * 125 / 1000000.0f;     /* --- In Volts --- */
                if (_device._statusPacket.hardwareRevision < 2)
                    usbVoltageRef /= 2.0f;

                float auxVoltageRef = _device._statusPacket.auxVoltage * 125 / 1000000.0f;     /* --- In Volts --- */
                if (_device._statusPacket.hardwareRevision < 3)
                    auxVoltageRef /= 2.0f;

                Int16 raw;
                UInt16 adcWord;
                float mainCurrent = 0, usbCurrent = 0, auxCurrent = 0;
                float voltage = 0.0f;
                bool marker0=false, marker1=false;
                while (sampleList.Count < count)
                    if (ptReader.BaseStream.Position + sampleSize > ptReader.BaseStream.Length)
                        break;
                    else
                    {
                        bool missing = false;

                        if ((_setting.captureDataMask & _setting.chanMain) != 0)
                        {
                            // A pt4 current is an Int16 in thousandths with bit 0 as a range flag.
                            // When the flag is set, the value without it is multiplied by 250: a
                            // raw 401 gives 0.4 × 250 = 100, the value that ConvertToPt4Sample
                            // stores for a pt5 raw of 100000. -32767 marks a missing sample.
                            raw = ptReader.ReadInt16();
                            missing = missing || (raw == -32767);
                            if (!missing)
                            {
                                bool bRangeMinus = ( (raw & 1) != 0);
                                mainCurrent = ((raw & ~1) / 1000.0f);
                                if (bRangeMinus) mainCurrent = mainCurrent * 250;
                            }
                        }
                        if ((_setting.captureDataMask & _setting.chanUSB) != 0)
                        {
                            raw = ptReader.ReadInt16();
                            missing = missing || (raw == -32767);
                            if (!missing)
                            {
                                bool bRangeMinus = ((raw & 1) != 0);
                                usbCurrent = ((raw & ~1) / 1000.0f);
                                if (bRangeMinus) usbCurrent = usbCurrent * 250;
                            }
                        }
                        if ((_setting.captureDataMask & _setting.chanAux) != 0)
                        {
                            raw = ptReader.ReadInt16();
                            missing = missing || (raw == -32767);
                            if (!missing)
                            {
                                bool bRangeMinus = ((raw & 1) != 0);
                                auxCurrent = ((raw & ~1) / 1000.0f);
                                if (bRangeMinus) auxCurrent = auxCurrent * 250;
                            }
                        }

                        float mainVoltage = mainVoltageRef;
                        float usbVoltage = usbVoltageRef;
                        float auxVoltage = auxVoltageRef;

                        adcWord = ptReader.ReadUInt16();
                        missing = missing || (adcWord == 65535);
                        if (!missing)
                        {
                            marker0 = (adcWord & (ushort)1) != 0;
                            marker1 = (adcWord & (ushort)2) != 0;
                            adcWord &= 0xFFFC;

                            // One pt4 count is 125 µV, so a word of 29600 gives 3.7 V.
                            voltage = adcWord * 125 / 1000000.0f;
                            /* Voltage Field mapping */
                            if ((_device._statusPacket.leds & 8) != 0)
                            {
                                auxVoltage = voltage;
                                if (_device._statusPacket.hardwareRevision < 3)
                                    auxVoltage /= 2.0f;
                            }
                            else
                            {
                                mainVoltage = voltage;
                                if (_device._statusPacket.hardwareRevision < 2)
                                    mainVoltage /= 2.0f;
                                
                                /* Correct for main voltage > 4V (out-of-range sample event) */
                                if (_setting.convertVoltage && _setting.voutEnable && (_setting.vout > 4.0f) && (adcWord <= 32767))
                                {
                                    /* wrap-around */
                                    float gWrap = 4.095875f;
                                    // The same wrap test as in GetPt5Points, on the 125 µV scale.
                                    ulong gValidSamples = _setting.selectionData.sampleCount - _setting.selectionData.missingCount;
                                    float ref_volts = (float)(_setting.selectionData.sumMainVoltage / Math.Max(1, gValidSamples));
                                    if (Math.Abs(ref_volts - mainVoltage) > Math.Abs(ref_volts - (mainVoltage + gWrap)))
                                        mainVoltage += gWrap;
                                }
                            }
                        }

                        if (!missing)
                        {
                            float mainPower = mainVoltage * mainCurrent;
                            float usbPower = usbVoltage * usbCurrent;
                            float auxPower = auxVoltage * auxCurrent;
                            sampleList.Add(new CalibratedObs(
                            mainCurrent, mainCurrent, mainCurrent,
                            usbCurrent, usbCurrent, usbCurrent,
                            auxCurrent, auxCurrent, auxCurrent,

                            mainVoltage, mainVoltage, mainVoltage,
                            usbVoltage, usbVoltage, usbVoltage,
                            auxVoltage, auxVoltage, auxVoltage,

                            mainPower, mainPower, mainPower,
                            usbPower, usbPower, usbPower,
                            auxPower, auxPower, auxPower,

                            marker0, marker0, marker1, marker1, 1, false));
                        }
                        else
                        {
                            sampleList.Add(CalibratedObs.Missing(1));
                        }
                    }

                ptReader.BaseStream.Position = oldPos;
            }
            catch
            {
            }
            return sampleList;
        }
        /// <summary>
        /// Converts a time offset to a sample index at the hardware rate, truncating: 1.5 s at 1000
        /// samples per second is sample 1500.
        /// </summary>
        public ArrayList GetPt5Points(double offsetSeconds , Int64 count)
        {
            Int64 sampleNumber = (Int64) (offsetSeconds * _setting.hwSampleRate);
            return GetPt5Points(sampleNumber, count);
        }

        /// <summary>
        /// The same conversion for the pt4 layout.
        /// </summary>
        public ArrayList GetPt4Points(double offsetSeconds, Int64 count)
        {
            Int64 sampleNumber = (Int64)(offsetSeconds * _setting.hwSampleRate);
            return GetPt4Points(sampleNumber, count);
        }
        /// <summary>
        /// Decodes the pt5 sample at the reader's current position into a 29-value display point.
        /// The reads move the reader forward and nothing here seeks, so callers position the reader
        /// first. The voltage word is read only when the mask includes the marker channel or a
        /// voltage field. voltSel picks the channel that receives the measured voltage; the other
        /// channels keep reference values from the status packet.
        /// </summary>
        public newDataFilePoint SimplePt5Point(Channel voltSel, Int64 fileOffset)
        {
            newDataFilePoint point = null;
            float mainCurrent = 0;
            float usbCurrent = 0;
            float auxCurrent=0;

            float mainVolt = 0 ;
            float usbVolt = 0 ;
            float auxVoltage = 0;
            bool marker0 = false;
            bool marker1 = false;
            UInt16 adcWord = 0;
            bool missing = false;
            float voltage = 0.0f;

            
            Int32 raw;
            // This local hides the _setting field; both are fetched from GetSettings.
            GlobalSetting _setting = GlobalSetting.GetSettings();
            if ((_setting.captureDataMask & _setting.chanMain) != 0)
            {
                raw = ptReader.ReadInt32();
                missing = missing || (raw == 32769);
                if (!missing)
                {
                   mainCurrent = raw / 1000.0f;               
                }
            }
            
            if ((_setting.captureDataMask & _setting.chanUSB) != 0)
            {
                raw = ptReader.ReadInt32();
                missing = missing || raw == 32769;
                if (!missing)
                {
                    // For USB the low bit is cleared before scaling, so an odd raw value of 12345
                    // reads as 12.344.
                    raw = (Int32)(raw & ~1);
                   usbCurrent = raw / 1000.0f;
                }
            }
       
            if ((_setting.captureDataMask & _setting.chanAux) != 0)
            {
                raw = ptReader.ReadInt32();
                missing = missing || raw == 32769;
                if (!missing)
                {
                   auxCurrent = raw / 1000.0f;
                }
            }
      
            if ((_setting.captureDataMask & (_setting.chanMarker|_setting.fieldVoltMask)) != 0)
            {
                adcWord = ptReader.ReadUInt16();
                missing = missing || adcWord == 65535;
                if (!missing)
                {
                    marker0 = (adcWord & (ushort)1) != 0;
                    marker1 = (adcWord & (ushort)2) != 0;
                    adcWord &= 0xFFFC;

                    // The word has two scalings. With convertVoltage, one count is 250 µV, doubled
                    // to 500 µV from hardware revision 2 for main and USB, or from revision 3 for
                    // aux. Without it, one count is always 500 µV. A word of 7400 gives 3.7 V in
                    // the 500 µV cases.
                    if (_setting.convertVoltage)
                    {
                        voltage = adcWord * 62.5f / 1000000.0f;
                        voltage *= 4;
                        switch (voltSel)
                        {
                            case Channel.Main:
                            case Channel.USB :
                                if (_device._statusPacket.hardwareRevision >= 2)
                                {
                                    voltage *= 2.0f;
                                }
                            break;
                            case Channel.Aux :
                                if (_device._statusPacket.hardwareRevision >= 3)
                                {
                                    voltage *= 2.0f;
                                }
                            break;
                        }
                    }
                    else
                    {
                        voltage = adcWord * 8 * 62.5f / 1000000.0f;
                    }
                }
            }
            if (!missing)
            {
                // Reference voltages for the channels not measured: main from the setting code,
                // and USB and aux at 62.5 µV per count, doubled from revision 2 for USB and from
                // revision 3 for aux. These use _device._hardwareRevision, while the scaling of
                // the word above uses the status packet's revision.
                mainVolt = 2.0f + _device._statusPacket.mainVoltageSetting * 0.01f;
                usbVolt = 62.5f * _device._statusPacket.usbVoltage / 1000000.0f;
                if (_device._hardwareRevision >= 2)
                    usbVolt *= 2;
                auxVoltage = 62.5f * _device._statusPacket.auxVoltage / 1000000.0f;
                if (_device._hardwareRevision >= 3)
                    auxVoltage *= 2;
                switch (voltSel)
                {
                    case Channel.Main:
                        mainVolt = voltage;
                        // The same wrap test as in GetPt5Points, run only when the measured
                        // voltage is on main.
                        if (_setting.convertVoltage && _setting.voutEnable && (_setting.vout > 4.0f) && (adcWord <= 32767))
                        {
                            // correct for Vout of >4V 
                            float ADC_FULL_SCALE_4V095 = 4.095875f;
                            ulong gValidSamples = _setting.selectionData.sampleCount - _setting.selectionData.missingCount;
                            float ref_volts = (float)(_setting.selectionData.sumMainVoltage/Math.Max(1,gValidSamples));
                            if ( Math.Abs( ref_volts - mainVolt) > Math.Abs(ref_volts - (mainVolt+ADC_FULL_SCALE_4V095)))                                
                                mainVolt += ADC_FULL_SCALE_4V095;
                        }
                        break;
                    case Channel.USB:
                        usbVolt = voltage;
                        break;
                    case Channel.Aux:
                        auxVoltage = voltage;
                        break;
                }
                float mainPower =  mainVolt * mainCurrent;
                float usbPower = usbVolt * usbCurrent;
                float auxPower = auxVoltage * auxCurrent;
                // The 29-slot layout holds power, current and voltage for main, then USB, then
                // aux, each as min, avg and max (all equal here), followed by marker0 and marker1
                // as 1 or 0. The compressed and averaging paths in ReadBlock build the same order.
                float[] data = new float[29];
                data[0] = mainPower; data[1] = mainPower; data[2] = mainPower;
                data[3] = mainCurrent; data[4] = mainCurrent; data[5] = mainCurrent;
                data[6] = mainVolt; data[7] = mainVolt; data[8] = mainVolt;
                data[9] = usbPower; data[10] = usbPower; data[11] = usbPower;
                data[12] = usbCurrent; data[13] = usbCurrent; data[14] = usbCurrent;
                data[15] = usbVolt; data[16] = usbVolt; data[17] = usbVolt;
                data[18] = auxPower; data[19] = auxPower; data[20] = auxPower;
                data[21] = auxCurrent; data[22] = auxCurrent; data[23] = auxCurrent;
                data[24] = auxVoltage; data[25] = auxVoltage; data[26] = auxVoltage;
                data[27] = marker0 ? 1 : 0; data[28] = marker1 ? 1 : 0;
                point = new newDataFilePoint(data,_setting.captureDataMask,true);
            }
            else
            {
                // A missing sample produces a point from the shared array of infinities.
                point = new newDataFilePoint(missingDataArray, _setting.captureDataMask, true);
            }
            return point;
        }

        /// <summary>
        /// The pt4 counterpart of SimplePt5Point: 2-byte currents with the ×250 range flag. The
        /// voltage count is 62.5 µV, doubled by hardware revision as in the pt5 version, or a flat
        /// 125 µV when convertVoltage is off. Like the pt5 version, it reads from the reader's
        /// current position without seeking.
        /// </summary>
        public newDataFilePoint SimplePt4Point(Channel voltSel, Int64 fileOffset)
        {
            newDataFilePoint point = null;
            float mainCurrent = 0;
            float usbCurrent = 0;
            float auxCurrent=0;

            float mainVolt = 0 ;
            float usbVolt = 0 ;
            float auxVoltage = 0;
            bool marker0 = false;
            bool marker1 = false;
            UInt16 adcWord = 0;
            bool missing = false;
            float voltage = 0.0f;

            
            Int16 raw;
            GlobalSetting _setting = GlobalSetting.GetSettings();
            if ((_setting.captureDataMask & _setting.chanMain) != 0)
            {
                raw = ptReader.ReadInt16();
                missing = missing || (raw == -32767);
                if (!missing)
                {
                    // With bit 0 set, the value without the flag is multiplied by 250, so a raw
                    // 401 decodes to 100.
                    bool bRangeX250 = ((raw & 1) != 0);
                    raw &= ~1;
                   mainCurrent = raw / 1000.0f;
                   if (bRangeX250) mainCurrent *= 250;
                }
            }
            
            if ((_setting.captureDataMask & _setting.chanUSB) != 0)
            {
                raw = ptReader.ReadInt16();
                missing = missing || raw == -32767;
                if (!missing)
                {
                    bool bRangeX250 = ((raw & 1) != 0);
                    raw &= ~1;
                    usbCurrent = raw / 1000.0f;
                    if (bRangeX250) usbCurrent *= 250;
                }
            }
       
            if ((_setting.captureDataMask & _setting.chanAux) != 0)
            {
                raw = ptReader.ReadInt16();
                missing = missing || raw == -32767;
                if (!missing)
                {
                    bool bRangeX250 = ((raw & 1) != 0);
                    raw &= ~1;
                    auxCurrent = raw / 1000.0f;
                    if (bRangeX250) auxCurrent *= 250;
                }
            }
      
            if ((_setting.captureDataMask & (_setting.chanMarker|_setting.fieldVoltMask)) != 0)
            {
                adcWord = ptReader.ReadUInt16();
                missing = missing || adcWord == 65535;
                if (!missing)
                {
                    marker0 = (adcWord & (ushort)1) != 0;
                    marker1 = (adcWord & (ushort)2) != 0;
                    adcWord &= 0xFFFC;

                    if (_setting.convertVoltage)
                    {
                        voltage = adcWord * 62.5f / 1000000.0f;
                        switch (voltSel)
                        {
                            case Channel.Main:
                            case Channel.USB:
                                if (_device._statusPacket.hardwareRevision >= 2)
                                {
                                    voltage *= 2.0f;
                                }
                            break;
                            case Channel.Aux:
                                if (_device._statusPacket.hardwareRevision >= 3)
                                {
                                    voltage *= 2.0f;
                                }
                            break;
                        }
                    }
                    else
                    {
                        voltage = adcWord * 2 * 62.5f / 1000000.0f;
                    }
                }
            }
            if (!missing)
            {
                mainVolt = 2.0f + _device._statusPacket.mainVoltageSetting * 0.01f;
                usbVolt = 62.5f * _device._statusPacket.usbVoltage / 1000000.0f;
                if (_device._hardwareRevision >= 2)
                    usbVolt *= 2;
                auxVoltage = 62.5f * _device._statusPacket.auxVoltage / 1000000.0f;
                if (_device._hardwareRevision >= 3)
                    auxVoltage *= 2;
                switch (voltSel)
                {
                    case Channel.Main:
                        mainVolt = (float) voltage;
                        if (_setting.convertVoltage && _setting.voutEnable && (_setting.vout > 4.0f) && (adcWord <= 32767))
                        {
                            // correct for Vout of >4V 
                            float ADC_FULL_SCALE_4V095 = 4.095875f;
                            ulong gValidSamples = (ulong) _setting.selectionData.sampleCount - _setting.selectionData.missingCount;
                            float ref_volts = (float)(_setting.selectionData.sumMainVoltage/Math.Max(1,gValidSamples));
                            if ( Math.Abs( ref_volts - mainVolt) > Math.Abs(ref_volts - (mainVolt+ADC_FULL_SCALE_4V095)))                                
                                mainVolt += ADC_FULL_SCALE_4V095;
                        }
                        break;
                    case Channel.USB:
                        usbVolt = voltage;
                        break;
                    case Channel.Aux:
                        auxVoltage = voltage;
                        break;
                }
                float mainPower =  mainVolt * mainCurrent;
                float usbPower = usbVolt * usbCurrent;
                float auxPower = auxVoltage * auxCurrent;
                float[] data = new float[29];
                data[0] = mainPower; data[1] = mainPower; data[2] = mainPower;
                data[3] = mainCurrent; data[4] = mainCurrent; data[5] = mainCurrent;
                data[6] = mainVolt; data[7] = mainVolt; data[8] = mainVolt;
                data[9] = usbPower; data[10] = usbPower; data[11] = usbPower;
                data[12] = usbCurrent; data[13] = usbCurrent; data[14] = usbCurrent;
                data[15] = usbVolt; data[16] = usbVolt; data[17] = usbVolt;
                data[18] = auxPower; data[19] = auxPower; data[20] = auxPower;
                data[21] = auxCurrent; data[22] = auxCurrent; data[23] = auxCurrent;
                data[24] = auxVoltage; data[25] = auxVoltage; data[26] = auxVoltage;
                data[27] = marker0 ? 1 : 0; data[28] = marker1 ? 1 : 0;
                point = new newDataFilePoint(data,_setting.captureDataMask,true);
            }
            else
            {
                point = new newDataFilePoint(missingDataArray, _setting.captureDataMask, true);
            }
            return point;
        }

        /// <summary>
        /// Fills buffer with the display block that holds point offset. When pointsPerPixel reaches
        /// the compressed rate and a cd5 file is open, it reads cd5 records, each standing for
        /// compressedSampleRate samples. Otherwise it reads raw samples, averaging
        /// sampleRateMultiple of them into each point when the software rate is below the hardware
        /// rate. Returns false when the block starts past the data, and throws for a block too
        /// large.
        /// </summary>
        public bool ReadBlock(UInt64 offset, newDataFileBuffer buffer, UInt32 pointsPerPixel)
        {
            // pt4 files take their own path before any pt5 sizes are computed.
            if (_pt4SampleSize)
                return ReadPt4Block(offset, buffer, pointsPerPixel);
            if (ptReader == null) return false;
            GlobalSetting setting=GlobalSetting.GetSettings() ;
            // The number of raw samples folded into one displayed point, never below 1: a hardware
            // rate of 1000 and a software rate of 100 give 10.
            uint sampleRateMultiple = (uint) Math.Max(1,(uint)(setting.hwSampleRate/setting.swSampleRate));
            // Block index and block size in bytes. Offset 25000 falls in block 2; with 14-byte
            // samples and a multiple of 1, a block is 140,000 bytes, so it starts 280,000 bytes
            // into the sample area.
            UInt64 pointIndex = Convert.ToUInt64(offset/MaxPointCountOfBuffer);
            UInt64 dataSize = MaxPointCountOfBuffer * sampleRateMultiple * Pt5SampleSize(); // total size may exceed 32 bit int32.max
            Int64 rOffset = (Int64) ((Int64)(pointIndex) * (Int64) dataSize);
            // The voltage word belongs to aux when bit 3 of the status leds is set, and to main
            // otherwise; USB is never chosen here.
            Channel voltSel = (_device._statusPacket.leds & 8) != 0 ? Channel.Aux : Channel.Main;

            ushort sampleOffset = Pt5SampleOffset();
            ushort sampleSize = Pt5SampleSize();
            // The compressed file is used only when one pixel covers at least one record's worth
            // of samples, so zoomed-in views read raw samples.
            if ((long) pointsPerPixel >= setting.compressedSampleRate && cd5Reader!=null)
            {
                // Enough records to cover one block: a compressed rate of 100 gives 100 records,
                // each standing for 100 points, 10,000 in all.
                uint iterations = (uint) (10000 / setting.compressedSampleRate) ; 
                // Set before pointIndex is reused below for the record index, so it holds the
                // start point of the aligned block.
                buffer.Offset = pointIndex * MaxPointCountOfBuffer;
                buffer.FieldCount = _setting.fieldCount;
                buffer.PointCount = 0;
                // A cd5 record holds min, avg and max of every field, so it is three pt5 samples
                // long: 42 bytes with all three channels.
                sampleSize *= 3;
                // Record index of the requested point: offset 25000 at a rate of 100 is record
                // 250, which starts at byte 250 × 42 = 10,500.
                pointIndex = offset / (ulong)setting.compressedSampleRate;
                rOffset = (long)pointIndex * (long) sampleSize;
                // Nothing is read when the first record would reach the end of the file.
                if ((rOffset + sampleSize)>= cd5Read.Length)
                    return false;
                // Seeks only when needed, so reading consecutive blocks does not move the stream.
                if (cd5Reader.BaseStream.Position != rOffset)
                    cd5Reader.BaseStream.Position = rOffset;

                Int32 i32in;
                UInt16 ui16in=0;
                for (uint ii = 0; ii < iterations; ii++)
                {
                    // Stops when the next record would reach or pass the end of the cd5 file.
                    if ((cd5Reader.BaseStream.Position + sampleSize) >= cd5Reader.BaseStream.Length)
                        break;
                    // Records use the same missing codes as samples: 32769 for a current and 65535
                    // for a voltage word. One missing value marks the whole record missing, and
                    // values read after it are not converted.
                    bool missing = false;
                    float mainMinCurrent = float.PositiveInfinity;
                    float mainAvgCurrent = float.PositiveInfinity;
                    float mainMaxCurrent = float.PositiveInfinity;
                    if ((setting.captureDataMask & setting.chanMain) != 0)
                    {
                        //Current
                        i32in = cd5Reader.ReadInt32();
                        if (!_firstread)
                        {
                            _firstread = true;
                        }
                        missing = missing || (i32in == 32769);
                        if (!missing)
                            mainMinCurrent = (i32in) / 1000.0f;
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                             mainAvgCurrent = (i32in) / 1000.0f;
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                             mainMaxCurrent = (i32in) / 1000.0f;
                    }

                    float usbMinCurrent = float.PositiveInfinity;
                    float usbAvgCurrent = float.PositiveInfinity;
                    float usbMaxCurrent = float.PositiveInfinity;
                    if ((setting.captureDataMask & setting.chanUSB) != 0)
                    {
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                            usbMinCurrent =  (i32in ) / 1000.0f;
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                             usbAvgCurrent = (i32in ) / 1000.0f;
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                             usbMaxCurrent =  (i32in) / 1000.0f;
                    }

                    float auxMinCurrent=float.PositiveInfinity;
                    float auxAvgCurrent = float.PositiveInfinity;
                    float auxMaxCurrent = float.PositiveInfinity;
                    if ((setting.captureDataMask & setting.chanAux) != 0)
                    {
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                            auxMinCurrent = (i32in) / 1000.0f;
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                             auxAvgCurrent = (i32in) / 1000.0f;
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                             auxMaxCurrent = (i32in) / 1000.0f;
                    }
                    
                    // The three voltage words are min, avg and max at 125 µV per count, the scale
                    // cd4RawFromVolt writes, with no hardware-revision scaling. The markers are
                    // taken from the avg word; cd4RawFromVolt puts the same marker bits on all
                    // three words.
                    float minVoltage = float.PositiveInfinity;
                    float avgVoltage = float.PositiveInfinity;
                    float maxVoltage = float.PositiveInfinity;
                    bool andMarker0 = false;
                    bool andMarker1 = false;
                    //voltage
                    ui16in = cd5Reader.ReadUInt16();
                    missing = missing || ui16in == 65535;
                    if (!missing)
                    {
                        ui16in &= 0xFFFC;
                         minVoltage = (float)(ui16in) * 125 / 1e6f; 
                    }
                    ui16in = cd5Reader.ReadUInt16();
                    missing = missing || ui16in == 65535;
                    if (!missing)
                    {
                        andMarker0 = ((ui16in & 1) != 0);
                        andMarker1 = ((ui16in & 2) != 0);
                        ui16in &= 0xFFFC;
                         avgVoltage = (float)(ui16in) * 125 / 1e6f; 
                    }
                    ui16in = cd5Reader.ReadUInt16();
                    missing = missing || ui16in == 65535;
                    if (!missing)
                    {
                        ui16in &= 0xFFFC;
                         maxVoltage = (float)(ui16in) * 125 / 1e6f; 
                    }

                    float mainMinVoltage = float.PositiveInfinity;
                    float mainAvgVoltage = float.PositiveInfinity;
                    float mainMaxVoltage = float.PositiveInfinity;
                    float mainMinPower = float.PositiveInfinity;
                    float mainAvgPower = float.PositiveInfinity;
                    float mainMaxPower = float.PositiveInfinity;

                    float usbMinVoltage = float.PositiveInfinity;
                    float usbAvgVoltage = float.PositiveInfinity;
                    float usbMaxVoltage = float.PositiveInfinity;
                    float usbMinPower = float.PositiveInfinity;
                    float usbAvgPower = float.PositiveInfinity;
                    float usbMaxPower = float.PositiveInfinity;

                    float auxMinVoltage = float.PositiveInfinity;
                    float auxAvgVoltage = float.PositiveInfinity;
                    float auxMaxVoltage = float.PositiveInfinity;
                    float auxMinPower = float.PositiveInfinity;
                    float auxAvgPower = float.PositiveInfinity;
                    float auxMaxPower = float.PositiveInfinity;
                    if (!missing)
                    {
                        mainMinVoltage = _device._statusPacket.mainVoltageSetting * 0.01f + 2.0f;
                        mainAvgVoltage = mainMinVoltage;
                        mainMaxVoltage = mainMinVoltage;
                        usbMinVoltage = (_device._statusPacket.usbVoltage * 62.5f / 1e6f);
                        if (_device._hardwareRevision >= 2)
                            usbMinVoltage *= 2;
                        usbAvgVoltage = usbMinVoltage;
                        usbMaxVoltage = usbMinVoltage;
                        auxMinVoltage = (_device._statusPacket.auxVoltage * 62.5f / 1e6f);
                        if (_device._hardwareRevision >= 3)
                            auxMinVoltage *= 2;
                        auxAvgVoltage = auxMinVoltage;
                        auxMaxVoltage = auxMinVoltage;

                        // Only the voltSel channel gets the stored voltages; the others keep the
                        // status-packet references, as in SimplePt5Point. Each power bound is the
                        // product of the matching bounds, such as min current times min voltage,
                        // not the min or max of the per-sample powers.
                        switch (voltSel)
                        {
                            case Channel.Main:
                                mainMinVoltage = minVoltage;
                                mainAvgVoltage = avgVoltage;
                                mainMaxVoltage = maxVoltage;
                                break;
                            case Channel.USB:
                                usbMinVoltage = minVoltage;
                                usbAvgVoltage = avgVoltage;
                                usbMaxVoltage = maxVoltage;
                                break;
                            case Channel.Aux:
                                auxMinVoltage = minVoltage;
                                auxAvgVoltage = avgVoltage;
                                auxMaxVoltage = maxVoltage;
                                break;
                        }

                        //power
                        mainMinPower = mainMinCurrent * mainMinVoltage;
                        mainAvgPower = mainAvgCurrent * mainAvgVoltage;
                        mainMaxPower = mainMaxCurrent * mainMaxVoltage;

                        usbMinPower = usbMinVoltage * usbMinCurrent;
                        usbAvgPower = usbAvgVoltage * usbAvgCurrent;
                        usbMaxPower = usbMaxVoltage * usbMaxCurrent;

                        auxMinPower = auxMinVoltage * auxMinCurrent;
                        auxAvgPower = auxAvgVoltage * auxAvgCurrent;
                        auxMaxPower = auxMaxVoltage * auxMaxCurrent;
                    }
                    newDataFilePoint point=null;
                    if (!missing)
                    {
                        float[] data = {            mainMinPower, mainAvgPower, mainMaxPower, 
                                   mainMinCurrent, mainAvgCurrent, mainMaxCurrent,
                                   mainMinVoltage, mainAvgVoltage, mainMaxVoltage, 
                                   usbMinPower, usbAvgPower, usbMaxPower,
                                   usbMinCurrent, usbAvgCurrent, usbMaxCurrent,
                                   usbMinVoltage, usbAvgVoltage, usbMaxVoltage,
                                   auxMinPower, auxAvgPower, auxMaxPower,
                                   auxMinCurrent, auxAvgCurrent, auxMaxCurrent,
                                   auxMinVoltage, auxAvgVoltage, auxMaxVoltage,
                                   andMarker0?1:0,andMarker1?1:0};
                        point = new newDataFilePoint(data, setting.captureDataMask, true);
                    }
                    else
                    {
                        point = new newDataFilePoint(missingDataArray, setting.captureDataMask, true);
                    }

                    // Marks the point as standing for compressedSampleRate samples.
                    point.RepeatCount = (UInt32) setting.compressedSampleRate;
                    buffer.AddPoint(point);
                }

            }
            else
            {
                //Read from real files, append points because a point may only be a part of the content of the block.
                if (rOffset + Pt5SampleOffset() >= pt5Write.Length || rOffset<0)
                    return false;
                // Before this, a block that starts past the data, or an offset that turned
                // negative when cast to Int64, returns false. A block larger than Int32.MaxValue
                // bytes throws here; ReadSamplesBuffer catches the exception and logs it.
                if (dataSize > Int32.MaxValue)
                {
                    throw new InvalidDataException("size overflow.");
                }
                // Unlike the compressed path, the raw path always seeks, because the block start
                // is computed afresh for each call.
                ptReader.BaseStream.Position = sampleOffset + rOffset;

                // The number of points in this block is the smaller of a full block and the bytes
                // left, divided by the bytes one point uses. With 70,000 bytes left, 14-byte
                // samples and a multiple of 1, that is 5,000 points; a trailing partial point is
                // not read.
                Int32 readPointCount = (Int32)(Math.Min((Int64)dataSize, 
                    pt5Write.Length - sampleOffset - rOffset) 
                    / (sampleSize * sampleRateMultiple));

                buffer.Offset = pointIndex * MaxPointCountOfBuffer;
                buffer.FieldCount = _setting.fieldCount;
                buffer.PointCount = 0;
                long readOffset = ptReader.BaseStream.Position;
                newDataFilePoint point = null;
                for (Int32 i = 0; i < readPointCount; i++)
                {
                    // Without averaging, each point is one sample decoded by SimplePt5Point, which
                    // reads from wherever this loop has left the stream.
                    if (sampleRateMultiple == 1)
                    {
                        point = SimplePt5Point(voltSel, readOffset);
                    }
                    else
                    {
                        // Averaging path. Min and max start at the float extremes and the sums at
                        // 0, then each of sampleRateMultiple samples is folded in. A missing value
                        // in any of them makes the whole point missing.
                        Int32 raw = 0;
                        bool missing = false;
                        float mainAccumulatedCurrent = 0;
                        float mainMinCurrent = float.MaxValue;
                        float mainMaxCurrent = float.MinValue;
                        float usbAccumulatedCurrent = 0;
                        float usbMinCurrent = float.MaxValue;
                        float usbMaxCurrent = float.MinValue;
                        float auxAccumulatedCurrent = 0;
                        float auxMinCurrent = float.MaxValue;
                        float auxMaxCurrent = float.MinValue;
                        float accumulatedVoltage = 0;
                        float minVoltage = float.MaxValue;
                        float maxVoltage = float.MinValue;
                        bool marker0 = false;
                        bool marker1 = false;
                        for (UInt64 j = 0; j < sampleRateMultiple; ++j)
                        {

                            if ((setting.captureDataMask & setting.chanMain) != 0)
                            {
                                raw = ptReader.ReadInt32();
                                missing = missing || (raw == 32769);
                                if (!missing)
                                {
                                    float current = raw / 1000.0f;
                                    mainAccumulatedCurrent += current;
                                    mainMinCurrent = Math.Min(mainMinCurrent, current);
                                    mainMaxCurrent = Math.Max(mainMaxCurrent, current);
                                }
                            }

                            if ((setting.captureDataMask & setting.chanUSB) != 0)
                            {
                                raw = ptReader.ReadInt32();
                                missing = missing || (raw == 32769);
                                if (!missing)
                                {
                                    float current = raw / 1000.0f;
                                    usbAccumulatedCurrent += current;
                                    usbMinCurrent = Math.Min(usbMinCurrent, current);
                                    usbMaxCurrent = Math.Max(usbMaxCurrent, current);
                                }
                            }

                            if ((setting.captureDataMask & setting.chanAux) != 0)
                            {
                                raw = ptReader.ReadInt32();
                                missing = missing || (raw == 32769);
                                if (!missing)
                                {
                                    float current = raw / 1000.0f;
                                    auxAccumulatedCurrent += current;
                                    auxMinCurrent = Math.Min(auxMinCurrent, current);
                                    auxMaxCurrent = Math.Max(auxMaxCurrent, current);
                                }
                            }

                            // The word is read only when the mask has the marker channel or a
                            // voltage field. A marker set in any of the folded samples stays set
                            // on the point.
                            if ((setting.captureDataMask & (setting.chanMarker|setting.fieldVoltMask)) != 0)
                            {
                                ushort adcWord = ptReader.ReadUInt16();
                                missing = missing || (adcWord == 65535);
                                if (!missing)
                                {
                                    marker0 = marker0 || (adcWord & (ushort)1) != 0;
                                    marker1 = marker1 || (adcWord & (ushort)2) != 0;
                                    adcWord &= 0xFFFC;

                                    // Scaled at 250 µV per count and doubled by revision as in
                                    // SimplePt5Point, but the case is chosen by _voltageSelector
                                    // rather than voltSel, and convertVoltage is not consulted.
                                    float converted = adcWord * 62.5f / 1e6f * 4;
                                    switch (_voltageSelector)
                                    {
                                        case Channel.Main:
                                        case Channel.USB :
                                            if (_device._statusPacket.hardwareRevision >= 2)
                                                converted *= 2.0f;
                                        break;
                                        case Channel.Aux :
                                            if (_device._statusPacket.hardwareRevision >= 3)
                                                converted *= 2.0f;
                                        break;
                                    }
                                    accumulatedVoltage += converted;
                                    minVoltage = Math.Min(minVoltage, converted);
                                    maxVoltage = Math.Max(maxVoltage, converted);
                                }
                            }
                        }
                        // Every value is kept even when a later sample turns out missing; only the
                        // final flag decides whether the statistics or the array of infinities are
                        // used.
                        if (!missing)
                        {
                            /* Process the statistics */
                            if (sampleRateMultiple > 1)
                            {
                                // The sums become averages: with a multiple of 10, currents
                                // summing to 5.0 give an average of 0.5.
                                mainAccumulatedCurrent /= sampleRateMultiple;
                                usbAccumulatedCurrent /= sampleRateMultiple;
                                auxAccumulatedCurrent /= sampleRateMultiple;
                                accumulatedVoltage /= sampleRateMultiple;
                            }
                            float mainMinVoltage = (float)(2.0 + _device._statusPacket.mainVoltageSetting * .01);
                            float mainAverVoltage = mainMinVoltage;
                            float mainMaxVoltage = mainMinVoltage;

                            float usbMinVoltage = (_device._statusPacket.usbVoltage * 62.5f / 1e6f);
                            if (_device._hardwareRevision >= 2)
                                usbMinVoltage *=2;
                            float usbAverVoltage = usbMinVoltage;
                            float usbMaxVoltage = usbMinVoltage;

                            float auxMinVoltage = (_device._statusPacket.auxVoltage * 62.5f / 1e6f);
                            if (_device._hardwareRevision >= 3)
                                auxMinVoltage *=2;
                            float auxAverVoltage = auxMinVoltage;
                            float auxMaxVoltage = auxMinVoltage;
                            // Only the voltSel channel gets the measured min, average and max; the
                            // other channels keep their reference values.
                            switch (voltSel)
                            {
                                case Channel.Main:
                                    mainMinVoltage = (float)(minVoltage);
                                    mainAverVoltage = (float)(accumulatedVoltage);
                                    mainMaxVoltage = (float)(maxVoltage);
                                    break;
                                case Channel.USB:
                                    usbMinVoltage = (float)(minVoltage);
                                    usbAverVoltage = (float)(accumulatedVoltage);
                                    usbMaxVoltage = (float)(maxVoltage);
                                    break;
                                case Channel.Aux:
                                    auxMinVoltage = (float)(minVoltage);
                                    auxAverVoltage = (float)(accumulatedVoltage);
                                    auxMaxVoltage = (float)(maxVoltage);
                                    break;
                            }

                            // Min and max power pair min and max voltage with min and max current,
                            // while average power is average voltage times average current.
                            float mainMinPower = mainMinVoltage * mainMinCurrent;
                            float mainMaxPower = mainMaxVoltage * mainMaxCurrent;
                            float mainAverPower = mainAverVoltage * mainAccumulatedCurrent;

                            float usbMinPower = usbMinVoltage * usbMinCurrent;
                            float usbMaxPower = usbMaxVoltage * usbMaxCurrent;
                            float usbAverPower = usbAverVoltage * usbAccumulatedCurrent;

                            float auxMinPower = auxMinVoltage * auxMinCurrent;
                            float auxMaxPower = auxMaxVoltage * auxMaxCurrent;
                            float auxAverPower = auxAverVoltage * auxAccumulatedCurrent;

                            // The same 29-slot order as SimplePt5Point, with the averaged currents
                            // in the avg slots.
                            float[] data = {mainMinPower, mainAverPower, mainMaxPower, 
                                              mainMinCurrent, mainAccumulatedCurrent, mainMaxCurrent,
                                              mainMinVoltage, mainAverVoltage, mainMaxVoltage, 
                                              usbMinPower, usbAverPower, usbMaxPower,
                                              usbMinCurrent, usbAccumulatedCurrent, usbMaxCurrent,
                                              usbMinVoltage, usbAverVoltage, usbMaxVoltage,
                                              auxMinPower, auxAverPower, auxMaxPower,
                                              auxMinCurrent, auxAccumulatedCurrent, auxMaxCurrent,
                                              auxMinVoltage, auxAverVoltage, auxMaxVoltage,
                                              marker0?1:0,marker1?1:0};
                            point = new newDataFilePoint(data, setting.captureDataMask, true);
                        }
                        else
                        {
                            // A missing value in any folded sample replaces the whole point.
                            point = new newDataFilePoint(missingDataArray, setting.captureDataMask, true);
                        }
                    }
                    buffer.AddPoint(point);
                    readOffset += sampleSize;
                }

            }
            return true;
        }
        /// <summary>
        /// Mirrors ReadBlock for pt4 files. Raw blocks use Pt4SampleSize, and each sample is
        /// decoded with SimplePt4Point or the ×250 range flag; the compressed path matches
        /// ReadBlock's.
        /// </summary>
        public bool ReadPt4Block(UInt64 offset, newDataFileBuffer buffer, UInt32 pointsPerPixel)
        {
            if (ptReader == null) return false;
            GlobalSetting setting = GlobalSetting.GetSettings();
            uint sampleRateMultiple = Math.Max(1,(uint)(setting.hwSampleRate / setting.swSampleRate));
            UInt64 pointIndex = Convert.ToUInt64(offset / MaxPointCountOfBuffer);
            // With all three channels a pt4 sample is 8 bytes, so a block at a multiple of 1 is
            // 10,000 × 8 = 80,000 bytes.
            UInt64 dataSize = MaxPointCountOfBuffer * sampleRateMultiple * Pt4SampleSize(); // total size may exceed 32 bit int32.max
            Int64 rOffset = (Int64)((Int64)(pointIndex) * (Int64)dataSize);
            Channel voltSel = (_device._statusPacket.leds & 8) != 0 ? Channel.Aux : Channel.Main;

            ushort sampleOffset = Pt5SampleOffset();
            ushort sampleSize = Pt4SampleSize();
            // The cd5 records are written as for pt5, with 4-byte currents, so a record is three
            // pt5 samples long.
            if ((long)pointsPerPixel >= setting.compressedSampleRate && cd5Reader != null)
            {
                uint iterations = (uint)(10000 / setting.compressedSampleRate);
                buffer.Offset = pointIndex * MaxPointCountOfBuffer;
                buffer.FieldCount = _setting.fieldCount;
                buffer.PointCount = 0;
                // The record length comes from Pt5SampleSize, not the pt4 size; the product is at
                // most 42 bytes.
                sampleSize = (ushort)(Pt5SampleSize() * 3);
                pointIndex = offset / (ulong)setting.compressedSampleRate;
                rOffset = (long)pointIndex * (long)sampleSize;
                if ((rOffset + sampleSize) >= cd5Read.Length)
                    return false;
                if (cd5Reader.BaseStream.Position != rOffset)
                    cd5Reader.BaseStream.Position = rOffset;

                Int32 i32in;
                UInt16 ui16in = 0;
                for (uint ii = 0; ii < iterations; ii++)
                {
                    if ((cd5Reader.BaseStream.Position + sampleSize) >= cd5Reader.BaseStream.Length)
                        break;
                    bool missing = false;
                    float mainMinCurrent = float.PositiveInfinity;
                    float mainAvgCurrent = float.PositiveInfinity;
                    float mainMaxCurrent = float.PositiveInfinity;
                    if ((setting.captureDataMask & setting.chanMain) != 0)
                    {
                        //Current
                        i32in = cd5Reader.ReadInt32();
                        if (!_firstread)
                        {
                            _firstread = true;
                        }
                        missing = missing || (i32in == 32769);
                        if (!missing)
                            mainMinCurrent = (i32in) / 1000.0f;
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                            mainAvgCurrent = (i32in) / 1000.0f;
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                            mainMaxCurrent = (i32in) / 1000.0f;
                    }

                    float usbMinCurrent = float.PositiveInfinity;
                    float usbAvgCurrent = float.PositiveInfinity;
                    float usbMaxCurrent = float.PositiveInfinity;
                    if ((setting.captureDataMask & setting.chanUSB) != 0)
                    {
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                            usbMinCurrent = (i32in) / 1000.0f;
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                            usbAvgCurrent = (i32in) / 1000.0f;
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                            usbMaxCurrent = (i32in) / 1000.0f;
                    }

                    float auxMinCurrent = float.PositiveInfinity;
                    float auxAvgCurrent = float.PositiveInfinity;
                    float auxMaxCurrent = float.PositiveInfinity;
                    if ((setting.captureDataMask & setting.chanAux) != 0)
                    {
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                            auxMinCurrent = (i32in) / 1000.0f;
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                            auxAvgCurrent = (i32in) / 1000.0f;
                        i32in = cd5Reader.ReadInt32();
                        missing = missing || (i32in == 32769);
                        if (!missing)
                            auxMaxCurrent = (i32in) / 1000.0f;
                    }

                    float minVoltage = float.PositiveInfinity;
                    float avgVoltage = float.PositiveInfinity;
                    float maxVoltage = float.PositiveInfinity;
                    bool andMarker0 = false;
                    bool andMarker1 = false;
                    //voltage
                    ui16in = cd5Reader.ReadUInt16();
                    missing = missing || ui16in == 65535;
                    if (!missing)
                    {
                        ui16in &= 0xFFFC;
                        minVoltage = (float)(ui16in) * 125 / 1e6f;
                    }
                    ui16in = cd5Reader.ReadUInt16();
                    missing = missing || ui16in == 65535;
                    if (!missing)
                    {
                        andMarker0 = ((ui16in & 1) != 0);
                        andMarker1 = ((ui16in & 2) != 0);
                        ui16in &= 0xFFFC;
                        avgVoltage = (float)(ui16in) * 125 / 1e6f;
                    }
                    ui16in = cd5Reader.ReadUInt16();
                    missing = missing || ui16in == 65535;
                    if (!missing)
                    {
                        ui16in &= 0xFFFC;
                        maxVoltage = (float)(ui16in) * 125 / 1e6f;
                    }

                    float mainMinVoltage = float.PositiveInfinity;
                    float mainAvgVoltage = float.PositiveInfinity;
                    float mainMaxVoltage = float.PositiveInfinity;
                    float mainMinPower = float.PositiveInfinity;
                    float mainAvgPower = float.PositiveInfinity;
                    float mainMaxPower = float.PositiveInfinity;

                    float usbMinVoltage = float.PositiveInfinity;
                    float usbAvgVoltage = float.PositiveInfinity;
                    float usbMaxVoltage = float.PositiveInfinity;
                    float usbMinPower = float.PositiveInfinity;
                    float usbAvgPower = float.PositiveInfinity;
                    float usbMaxPower = float.PositiveInfinity;

                    float auxMinVoltage = float.PositiveInfinity;
                    float auxAvgVoltage = float.PositiveInfinity;
                    float auxMaxVoltage = float.PositiveInfinity;
                    float auxMinPower = float.PositiveInfinity;
                    float auxAvgPower = float.PositiveInfinity;
                    float auxMaxPower = float.PositiveInfinity;
                    if (!missing)
                    {
                        mainMinVoltage = _device._statusPacket.mainVoltageSetting * 0.01f + 2.0f;
                        mainAvgVoltage = mainMinVoltage;
                        mainMaxVoltage = mainMinVoltage;
                        usbMinVoltage = (_device._statusPacket.usbVoltage * 62.5f / 1e6f);
                        if (_device._hardwareRevision >= 2)
                            usbMinVoltage *= 2;
                        usbAvgVoltage = usbMinVoltage;
                        usbMaxVoltage = usbMinVoltage;
                        auxMinVoltage = (_device._statusPacket.auxVoltage * 62.5f / 1e6f);
                        if (_device._hardwareRevision >= 3)
                            auxMinVoltage *= 2;
                        auxAvgVoltage = auxMinVoltage;
                        auxMaxVoltage = auxMinVoltage;

                        switch (voltSel)
                        {
                            case Channel.Main:
                                mainMinVoltage = minVoltage;
                                mainAvgVoltage = avgVoltage;
                                mainMaxVoltage = maxVoltage;
                                break;
                            case Channel.USB:
                                usbMinVoltage = minVoltage;
                                usbAvgVoltage = avgVoltage;
                                usbMaxVoltage = maxVoltage;
                                break;
                            case Channel.Aux:
                                auxMinVoltage = minVoltage;
                                auxAvgVoltage = avgVoltage;
                                auxMaxVoltage = maxVoltage;
                                break;
                        }

                        //power
                        mainMinPower = mainMinCurrent * mainMinVoltage;
                        mainAvgPower = mainAvgCurrent * mainAvgVoltage;
                        mainMaxPower = mainMaxCurrent * mainMaxVoltage;

                        usbMinPower = usbMinVoltage * usbMinCurrent;
                        usbAvgPower = usbAvgVoltage * usbAvgCurrent;
                        usbMaxPower = usbMaxVoltage * usbMaxCurrent;

                        auxMinPower = auxMinVoltage * auxMinCurrent;
                        auxAvgPower = auxAvgVoltage * auxAvgCurrent;
                        auxMaxPower = auxMaxVoltage * auxMaxCurrent;
                    }
                    newDataFilePoint point = null;
                    if (!missing)
                    {
                        float[] data = {            mainMinPower, mainAvgPower, mainMaxPower, 
                                   mainMinCurrent, mainAvgCurrent, mainMaxCurrent,
                                   mainMinVoltage, mainAvgVoltage, mainMaxVoltage, 
                                   usbMinPower, usbAvgPower, usbMaxPower,
                                   usbMinCurrent, usbAvgCurrent, usbMaxCurrent,
                                   usbMinVoltage, usbAvgVoltage, usbMaxVoltage,
                                   auxMinPower, auxAvgPower, auxMaxPower,
                                   auxMinCurrent, auxAvgCurrent, auxMaxCurrent,
                                   auxMinVoltage, auxAvgVoltage, auxMaxVoltage,
                                   andMarker0?1:0,andMarker1?1:0};
                        point = new newDataFilePoint(data, setting.captureDataMask, true);
                    }
                    else
                    {
                        point = new newDataFilePoint(missingDataArray, setting.captureDataMask, true);
                    }

                    point.RepeatCount = (UInt32)setting.compressedSampleRate;
                    buffer.AddPoint(point);
                }

            }
            else
            {
                //Read from real files, append points because a point may only be a part of the content of the block.
                if (rOffset + Pt5SampleOffset() >= pt5Write.Length || rOffset < 0)
                    return false;
                if (dataSize > Int32.MaxValue)
                {
                    throw new InvalidDataException("size overflow.");
                }
                // Raw pt4 blocks are located from Pt5SampleOffset, the same 1024 as
                // Pt4SampleOffset.
                ptReader.BaseStream.Position = sampleOffset + rOffset;

                Int32 readPointCount = (Int32)(Math.Min((Int64)dataSize,
                    pt5Write.Length - sampleOffset - rOffset)
                    / (sampleSize * sampleRateMultiple));

                buffer.Offset = pointIndex * MaxPointCountOfBuffer;
                buffer.FieldCount = _setting.fieldCount;
                buffer.PointCount = 0;
                long readOffset = ptReader.BaseStream.Position;
                newDataFilePoint point = null;
                for (Int32 i = 0; i < readPointCount; i++)
                {
                    if (sampleRateMultiple == 1)
                    {
                        point = SimplePt4Point(voltSel, readOffset);
                    }
                    else
                    {
                        Int16 raw = 0;
                        bool missing = false;
                        float mainAccumulatedCurrent = 0;
                        float mainMinCurrent = float.MaxValue;
                        float mainMaxCurrent = float.MinValue;
                        float usbAccumulatedCurrent = 0;
                        float usbMinCurrent = float.MaxValue;
                        float usbMaxCurrent = float.MinValue;
                        float auxAccumulatedCurrent = 0;
                        float auxMinCurrent = float.MaxValue;
                        float auxMaxCurrent = float.MinValue;
                        float accumulatedVoltage = 0;
                        float minVoltage = float.MaxValue;
                        float maxVoltage = float.MinValue;
                        bool marker0 = false;
                        bool marker1 = false;
                        for (UInt64 j = 0; j < sampleRateMultiple; ++j)
                        {

                            if ((setting.captureDataMask & setting.chanMain) != 0)
                            {
                                raw = ptReader.ReadInt16();
                                missing = missing || (raw == -32767);
                                if (!missing)
                                {
                                    // The same range flag as GetPt4Points: a raw 401 becomes 0.4 ×
                                    // 250 = 100.
                                    bool bRangeX250 = ((raw & 1) != 0);
                                    raw &= ~1;
                                    float current = raw / 1000.0f;
                                    if (bRangeX250) current *= 250;
                                    mainAccumulatedCurrent += current;
                                    mainMinCurrent = Math.Min(mainMinCurrent, current);
                                    mainMaxCurrent = Math.Max(mainMaxCurrent, current);
                                }
                            }

                            if ((setting.captureDataMask & setting.chanUSB) != 0)
                            {
                                raw = ptReader.ReadInt16();
                                missing = missing || (raw == -32767);
                                if (!missing)
                                {
                                    bool bRangeX250 = ((raw & 1) != 0);
                                    raw &= ~1;
                                    float current = raw / 1000.0f;
                                    if (bRangeX250) current *= 250;
                                    usbAccumulatedCurrent += current;
                                    usbMinCurrent = Math.Min(usbMinCurrent, current);
                                    usbMaxCurrent = Math.Max(usbMaxCurrent, current);
                                }
                            }

                            if ((setting.captureDataMask & setting.chanAux) != 0)
                            {
                                raw = ptReader.ReadInt16();
                                missing = missing || (raw == -32767);
                                if (!missing)
                                {
                                    bool bRangeX250 = ((raw & 1) != 0);
                                    raw &= ~1;
                                    float current = raw / 1000.0f;
                                    if (bRangeX250) current *= 250;
                                    auxAccumulatedCurrent += current;
                                    auxMinCurrent = Math.Min(auxMinCurrent, current);
                                    auxMaxCurrent = Math.Max(auxMaxCurrent, current);
                                }
                            }

                            if ((setting.captureDataMask & (setting.chanMarker | setting.fieldVoltMask)) != 0)
                            {
                                ushort adcWord = ptReader.ReadUInt16();
                                missing = missing || (adcWord == 65535);
                                if (!missing)
                                {
                                    marker0 = marker0 || (adcWord & (ushort)1) != 0;
                                    marker1 = marker1 || (adcWord & (ushort)2) != 0;
                                    adcWord &= 0xFFFC;

                                    // pt4 words are 62.5 µV per count, doubled by revision: a word
                                    // of 29600 on revision 2 gives 3.7 V.
                                    float converted = adcWord * 62.5f / 1e6f;
                                    switch (_voltageSelector)
                                    {
                                        case Channel.Main:
                                        case Channel.USB:
                                            if (_device._statusPacket.hardwareRevision >= 2)
                                                converted *= 2.0f;
                                            break;
                                        case Channel.Aux:
                                            if (_device._statusPacket.hardwareRevision >= 3)
                                                converted *= 2.0f;
                                            break;
                                    }
                                    accumulatedVoltage += converted;
                                    minVoltage = Math.Min(minVoltage, converted);
                                    maxVoltage = Math.Max(maxVoltage, converted);
                                }
                            }
                        }
                        if (!missing)
                        {
                            /* Process the statistics */
                            if (sampleRateMultiple > 1)
                            {
                                mainAccumulatedCurrent /= sampleRateMultiple;
                                usbAccumulatedCurrent /= sampleRateMultiple;
                                auxAccumulatedCurrent /= sampleRateMultiple;
                                accumulatedVoltage /= sampleRateMultiple;
                            }
                            float mainMinVoltage = (float)(2.0 + _device._statusPacket.mainVoltageSetting * .01);
                            float mainAverVoltage = mainMinVoltage;
                            float mainMaxVoltage = mainMinVoltage;

                            float usbMinVoltage = (_device._statusPacket.usbVoltage * 62.5f / 1e6f);
                            if (_device._hardwareRevision >= 2)
                                usbMinVoltage *= 2;
                            float usbAverVoltage = usbMinVoltage;
                            float usbMaxVoltage = usbMinVoltage;

                            float auxMinVoltage = (_device._statusPacket.auxVoltage * 62.5f / 1e6f);
                            if (_device._hardwareRevision >= 3)
                                auxMinVoltage *= 2;
                            float auxAverVoltage = auxMinVoltage;
                            float auxMaxVoltage = auxMinVoltage;
                            switch (voltSel)
                            {
                                case Channel.Main:
                                    mainMinVoltage = (float)(minVoltage);
                                    mainAverVoltage = (float)(accumulatedVoltage);
                                    mainMaxVoltage = (float)(maxVoltage);
                                    break;
                                case Channel.USB:
                                    usbMinVoltage = (float)(minVoltage);
                                    usbAverVoltage = (float)(accumulatedVoltage);
                                    usbMaxVoltage = (float)(maxVoltage);
                                    break;
                                case Channel.Aux:
                                    auxMinVoltage = (float)(minVoltage);
                                    auxAverVoltage = (float)(accumulatedVoltage);
                                    auxMaxVoltage = (float)(maxVoltage);
                                    break;
                            }

                            float mainMinPower = mainMinVoltage * mainMinCurrent;
                            float mainMaxPower = mainMaxVoltage * mainMaxCurrent;
                            float mainAverPower = mainAverVoltage * mainAccumulatedCurrent;

                            float usbMinPower = usbMinVoltage * usbMinCurrent;
                            float usbMaxPower = usbMaxVoltage * usbMaxCurrent;
                            float usbAverPower = usbAverVoltage * usbAccumulatedCurrent;

                            float auxMinPower = auxMinVoltage * auxMinCurrent;
                            float auxMaxPower = auxMaxVoltage * auxMaxCurrent;
                            float auxAverPower = auxAverVoltage * auxAccumulatedCurrent;

                            float[] data = {mainMinPower, mainAverPower, mainMaxPower, 
                                              mainMinCurrent, mainAccumulatedCurrent, mainMaxCurrent,
                                              mainMinVoltage, mainAverVoltage, mainMaxVoltage, 
                                              usbMinPower, usbAverPower, usbMaxPower,
                                              usbMinCurrent, usbAccumulatedCurrent, usbMaxCurrent,
                                              usbMinVoltage, usbAverVoltage, usbMaxVoltage,
                                              auxMinPower, auxAverPower, auxMaxPower,
                                              auxMinCurrent, auxAccumulatedCurrent, auxMaxCurrent,
                                              auxMinVoltage, auxAverVoltage, auxMaxVoltage,
                                              marker0?1:0,marker1?1:0};
                            point = new newDataFilePoint(data, setting.captureDataMask, true);
                        }
                        else
                        {
                            point = new newDataFilePoint(missingDataArray, setting.captureDataMask, true);
                        }
                    }
                    buffer.AddPoint(point);
                    readOffset += sampleSize;
                }

            }
            return true;
        }

        /// <summary>
        /// Entry point for filling a display buffer. Any exception, including the size exception
        /// from the block readers, is written to the console, and the buffer keeps the points added
        /// up to that moment.
        /// </summary>
        public void ReadSamplesBuffer(UInt64 offset, newDataFileBuffer buffer, UInt32 pointFactor)
        {
            try
            {
                if (_pt4SampleSize)
                    ReadPt4Block(offset, buffer, pointFactor);
                else
                    ReadBlock(offset, buffer, pointFactor);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.GetType().Name + ex.Message);
            }
        }

        /// <summary>
        /// Argument passed through Thread.Start to pt5_to_cd5_thread, which casts it back to this
        /// struct.
        /// </summary>
        public struct pt4_to_cd4_params
        {
            public ProgressDlg progressDialog;
        }

        /// <summary>
        /// Argument for pt3_to_pt4_thread, cast back to this class inside the thread.
        /// </summary>
        public class pt3_to_pt4_params
        {
            public ProgressDlg progressDialog;
        }
        /// <summary>
        /// Reads the next length-prefixed packet into buf: buf[0] is the length byte, the payload
        /// follows, and the return value is length + 1. Returns 0 at end of file, or when fewer
        /// bytes remain than the length says; in that case the stream stays just past the length
        /// byte. buf must hold at least length + 1 bytes, or CopyTo throws.
        /// </summary>
        public int ReadPt3Packet(byte[] buf)
        {
            Int32 len = 0;
            if (pt3Reader == null) return 0;
            if (pt3Reader.PeekChar() != -1)
            {
                buf[0] = pt3Reader.ReadByte();
                Int64 oldPos = pt3Reader.BaseStream.Position;
                if (pt3Reader.BaseStream.Length - oldPos >= buf[0])
                {
                    pt3Reader.ReadBytes(buf[0]).CopyTo(buf, 1);
                    len = (Int32)(buf[0] + 1);
                    
                }
                else pt3Reader.BaseStream.Position = oldPos;
            }
            return len;
        }

        /// <summary>
        /// The same as ReadPt3Packet, but at an explicit position. The stream is always put back
        /// where it was, whether or not a packet was read.
        /// </summary>
        public int ReadPt3Packet(byte[] buf, Int64 pos)
        {
            if (pt3Reader == null) return 0;
            Int64 oldPos = pt3Reader.BaseStream.Position;
            pt3Reader.BaseStream.Position = pos;
            Int32 len = 0;
            if (pt3Reader.PeekChar() != -1)
            {
                buf[0] = pt3Reader.ReadByte();
                Int64 newPos = pt3Reader.BaseStream.Position;
                if (pt3Reader.BaseStream.Length - newPos >= buf[0])
                {
                    pt3Reader.ReadBytes(buf[0]).CopyTo(buf, 1);
                    len = (Int32)(buf[0] + 1);

                }
                else pt3Reader.BaseStream.Position = newPos;
            }
            pt3Reader.BaseStream.Position = oldPos;
            return len;
        }

        /// <summary>
        /// Reads one byte at pos without moving the reader. Returns the byte's value, or -1 when
        /// pos is at or past the end or no reader is set; val changes only on success.
        /// </summary>
        public int ReadPt3Byte(Int64 pos, ref byte val)
        {
            int result = -1;
            if (pt3Reader == null) return result;
            Int64 newPos = pt3Reader.BaseStream.Position;
            pt3Reader.BaseStream.Position = pos;
            if (pos < pt3Reader.BaseStream.Length)
            {
                // The byte is read through pt3Read after the position was set on pt3Reader's
                // stream, so this relies on both naming the same stream.
                result = pt3Read.ReadByte();
            }
            if (result != -1)
                val = (byte)result;
            pt3Reader.BaseStream.Position = newPos;
            return result;
        }

        /// <summary>
        /// Starts the import on a worker thread, then shows its progress dialog modally. ShowDialog
        /// returns when the worker closes the dialog, so the wait cursor stays until the import
        /// ends.
        /// </summary>
        public void pt3_to_pt4()
        {
            Cursor oldCursor = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;

            pt3_to_pt4_params prms = new pt3_to_pt4_params();
            prms.progressDialog = new ProgressDlg();
            prms.progressDialog.Text = "Importing PT3 file";

            Thread thrd = new Thread(pt3_to_pt4_thread);
            thrd.Start(prms);

            // Blocks here until pt3_to_pt4_thread closes the dialog.
            prms.progressDialog.ShowDialog();
            Cursor.Current = oldCursor;
        }
        /// <summary>
        /// Appends one compressed record: for each captured channel, the min, avg and max currents
        /// as Int32 thousandths, then three voltage words. With all three channels that is 3 × 3 ×
        /// 4 + 3 × 2 = 42 bytes. A missing observation writes the missing codes in every slot, and
        /// nothing is written when no cd5 writer is open.
        /// </summary>
        private void WriteCd4Point(CalibratedObs obs)
        {
            if (cd5Writer == null) return;
            GlobalSetting setting = GlobalSetting.GetSettings();
            if ((setting.captureDataMask & setting.chanMain) != 0)
            {
                if (obs.isMissing)
                {
                    cd5Writer.Write((Int32)32769);
                    cd5Writer.Write((Int32)32769);
                    cd5Writer.Write((Int32)32769);
                }
                else
                {
                    cd5Writer.Write(CalFromCurrent(obs.minMainCurrent));
                    cd5Writer.Write(CalFromCurrent(obs.avgMainCurrent));
                    cd5Writer.Write(CalFromCurrent(obs.maxMainCurrent));
                }
            }
            if ((setting.captureDataMask & setting.chanUSB) != 0)
            {
                if (obs.isMissing)
                {
                    cd5Writer.Write((Int32)32769);
                    cd5Writer.Write((Int32)32769);
                    cd5Writer.Write((Int32)32769);
                }
                else
                {
                    cd5Writer.Write(CalFromCurrent(obs.minUsbCurrent));
                    cd5Writer.Write(CalFromCurrent(obs.avgUsbCurrent));
                    cd5Writer.Write(CalFromCurrent(obs.maxUsbCurrent));
                }
            }
            if ((setting.captureDataMask & setting.chanAux) != 0)
            {
                if (obs.isMissing)
                {
                    cd5Writer.Write((Int32)32769);
                    cd5Writer.Write((Int32)32769);
                    cd5Writer.Write((Int32)32769);
                }
                else
                {
                    cd5Writer.Write(CalFromCurrent(obs.minAuxCurrent));
                    cd5Writer.Write(CalFromCurrent(obs.avgAuxCurrent));
                    cd5Writer.Write(CalFromCurrent(obs.maxAuxCurrent));
                }
            }

            if (obs.isMissing)
            {
                cd5Writer.Write((UInt16)65535);
                cd5Writer.Write((UInt16)65535);
                cd5Writer.Write((UInt16)65535);
            }
            else
            {
                // The voltage words come from cd4obs, the accumulator that both callers pass in,
                // using aux when bit 3 of the status leds is set and main otherwise.
                int voltSel = (_device._statusPacket.leds & 8) != 0 ? 2: 0;

                float v0 = (voltSel==2) ?  cd4obs.minAuxVoltage : cd4obs.minMainVoltage ;
                float v1 = (voltSel == 2) ? cd4obs.avgAuxVoltage : cd4obs.avgMainVoltage;
                float v2 = (voltSel == 2) ? cd4obs.maxAuxVoltage : cd4obs.maxMainVoltage;

                // Each of the three words carries the accumulated marker OR bits in its low two
                // bits.
                cd5Writer.Write(cd4RawFromVolt(v0, cd4obs.orMarker0, cd4obs.orMarker1));
                cd5Writer.Write(cd4RawFromVolt(v1, cd4obs.orMarker0, cd4obs.orMarker1));
                cd5Writer.Write(cd4RawFromVolt(v2, cd4obs.orMarker0, cd4obs.orMarker1));
            
            }

            // Flushed per record, so the cd5 reader stream sees each record as soon as it is
            // written.
            cd5Writer.Flush();
        }
        /// <summary>
        /// Rebuilds the whole cd5 file from the pt5 or pt4 samples. The file is truncated first, then one
        /// record is written per compressedSampleRate samples. A final partial bucket is still
        /// written, as one record.
        /// </summary>
        public void pt5_to_cd5(ProgressDlg dlg)
        {
            GlobalSetting setting = GlobalSetting.GetSettings();

            // Starts at the first sample. finiteLength is taken once, so samples appended during
            // the run are not included.
            ptReader.BaseStream.Position = Pt5SampleOffset();
            Int64 finiteLength = ptReader.BaseStream.Length;

            int percentDone = 0;
            if (dlg != null)
            {
                dlg.progressBar1.Minimum = 0;
                dlg.progressBar1.Maximum = 100;
                dlg.Show();
            }
            cd5Writer.BaseStream.Position = 0;
            cd5Writer.BaseStream.SetLength(0); // truncate the file  
            long pos = ptReader.BaseStream.Position;
            uint samSize = _pt4SampleSize ? Pt4SampleSize() : Pt5SampleSize();
            Int64 countDone = 0;
            if (cd4obs == null)
                cd4obs = CalibratedObs.Missing(0);
            while (pos+samSize <= finiteLength)
            {
                // Each pass decodes up to compressedSampleRate samples starting at countDone,
                // using the file's layout. An empty list ends the loop.
                ArrayList obsList = _pt4SampleSize ? GetPt4Points(countDone, (Int64)setting.compressedSampleRate) : GetPt5Points(countDone, (Int64)setting.compressedSampleRate);
                if (obsList.Count == 0)
                    break;
                // The accumulator is emptied before each bucket, so a record covers only its own
                // samples; missing samples in the list are added like the rest.
                cd4obs.SetMissing(0);
                foreach (CalibratedObs obs in obsList)
                    cd4obs += obs;
                WriteCd4Point(cd4obs);
                countDone += obsList.Count;
                // pos counts the bytes consumed, using the layout's sample size, and the loop ends
                // once no full sample remains.
                pos += samSize * obsList.Count;
                if (dlg != null)
                {
                    // Percent of bytes done: with a 1,000,000-byte file and pos at 500,000, this
                    // is 50.
                    percentDone = (int)(100.0 * (pos + 1) / finiteLength);
                    if (dlg.progressBar1.Value != percentDone)
                        dlg.NewValue(percentDone);
                }
            }
            cd5Writer.Flush();
        }

        /// <summary>
        /// Worker body started by the constructor. It runs the compression, reports errors in a
        /// message box, and signals _writingCD5 in its finally block before closing the dialog.
        /// </summary>
        public void pt5_to_cd5_thread(object obj)
        {
            GlobalSetting setting = GlobalSetting.GetSettings();

            ProgressDlg dlg = ((pt4_to_cd4_params)obj).progressDialog;
            dlg.progressBar1.Minimum = 0;
            // pt5_to_cd5 resets this range to 0 to 100, because it reports percentages.
            dlg.progressBar1.Maximum = (int)Math.Min(ptReader.BaseStream.Length, Int32.MaxValue);
            try
            {
                pt5_to_cd5(dlg);
                dlg.DialogResult = DialogResult.OK;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message); }
            finally
            {
                // Releases the constructor waiting on the event, whether compression succeeded or
                // threw.
                _writingCD5.Set();
                dlg.Close();
            }
        }
        /// <summary>
        /// Reset before each compression starts and set when it ends, so the constructor waits
        /// for every compression, not only the first one.
        /// </summary>
        public static ManualResetEvent _writingCD5 = new ManualResetEvent(false);

        /// <summary>
        /// Imports a pt3 file into the open sample file. It reads the pt3 header, takes the first
        /// packet after it as the status packet, writes a pt5 header, then feeds every remaining
        /// packet through WritePt5Packet with statistics on, and rewrites the header with the final
        /// count. Any exception ends the import silently, and the dialog is closed afterwards in
        /// either case.
        /// </summary>
        public void pt3_to_pt4_thread(object obj)
        {
            GlobalSetting setting = GlobalSetting.GetSettings();

            ProgressDlg dlg = ((pt3_to_pt4_params)obj).progressDialog;
            if (dlg != null)
            {
                dlg.progressBar1.Minimum = 0;
                dlg.progressBar1.Maximum = 100;
            }
            try
            {

                PowerToolBinData data = new PowerToolBinData();
                ReadConfigSectionPt3("",ref data);
                pt3Reader.BaseStream.Position = (Int64)HEADSIZE;
                pt5Writer.BaseStream.Position = Pt5StatusOffset();
                byte[] buffer = new byte[128];
                pt3Reader.BaseStream.Position = (Int64)HEADSIZE;
                // The first packet after the header is the status packet. It is handed to the
                // device before the header is written, because WriteConfigSectionPt5 takes the
                // status and voltage fields from the device's status packet.
                ReadPt3Packet(buffer);
                _device.NewStatusPacket(buffer);
                WriteConfigSectionPt5(ref data);

                if (pt5Engine != null)
                {
                    pt5Engine = null;
                }
                // The sample engine is rebuilt from this status packet and reset before any sample
                // packet reaches it.
                pt5Engine = new SampleEngine(buffer,1,false,true);
                pt5Engine.Reset();

                pt5Writer.BaseStream.Position = Pt5SampleOffset();

                // The statistics are zeroed so that WritePt5Packet's updates count only the
                // imported samples. The final sampleCount becomes the header's totalCount.
                _setting.selectionData.sumMainCurrent = 0.0;
                _setting.selectionData.sumMainPower = 0.0;
                _setting.selectionData.sumMainVoltage = 0.0;
                _setting.selectionData.sumUsbCurrent = 0.0;
                _setting.selectionData.sumUsbPower = 0.0;
                _setting.selectionData.sumUsbVoltage = 0.0;
                _setting.selectionData.sumAuxCurrent = 0.0;
                _setting.selectionData.sumAuxPower = 0.0;
                _setting.selectionData.sumAuxVoltage = 0.0;
                _setting.selectionData.sampleCount = 0;
                _setting.selectionData.missingCount = 0;

                // Each packet is decoded and appended. The loop also ends if pt3Reader has become
                // null.
                while (ReadPt3Packet(buffer) > 0)
                {
                    WritePt5Packet(buffer, true, false);
                    if (pt3Reader == null)
                        break;
                    if (dlg != null)
                    {
                        // Progress is the share of the pt3 file read so far.
                        int percentDone = (int)(100.0 * (pt3Reader.BaseStream.Position + 1) / pt3Reader.BaseStream.Length);
                        if (dlg.progressBar1.Value != percentDone)
                            dlg.NewValue(percentDone);
                    }

                }
                // sampleCount counted every imported observation, missing ones included.
                data.totalCount = _setting.selectionData.sampleCount;

                WriteConfigSectionPt5(ref data);
            }
            catch
            {
            }
            dlg.Close();
        }

        /// <summary>
        /// Fixed layout shared by both formats: the status packet at byte 272 and samples from byte
        /// 1024. The WriteConfigSection methods record these values in the header, and
        /// GetStatusPacket reads the status offset back.
        /// </summary>
        public static UInt16 Pt5StatusOffset()
        {
            return 272;
        }
        public static UInt16 Pt4StatusOffset()
        {
            return 272;
        }
        /// <summary>
        /// The status size is pmapi's packet size; the header records it at byte 146.
        /// </summary>
        public static UInt16 Pt4StatusSize()
        {
            return (UInt16)pmapi.LVstatusPacketSize;
        }
        public static UInt16 Pt5SampleOffset()
        {
            return 1024;
        }
        public static UInt16 Pt4SampleOffset()
        {
            return 1024;
        }
        /// <summary>
        /// Bytes per pt5 sample for the current capture mask: 4 for each captured current channel
        /// plus the 2-byte voltage word, so main only gives 6 and all three channels give 14. The
        /// result changes whenever a header read changes the mask.
        /// </summary>
        public static UInt16 Pt5SampleSize()
        {
            GlobalSetting setting = GlobalSetting.GetSettings();
            UInt16 eSize = 0;
            if ((setting.captureDataMask & setting.chanMain) != 0)
                eSize += 4;
            if ((setting.captureDataMask & setting.chanUSB) != 0)
                eSize += 4;
            if ((setting.captureDataMask & setting.chanAux) != 0)
                eSize += 4;
            eSize += 2;
            return eSize;
        }
        /// <summary>
        /// Bytes per pt4 sample: 2 for each captured channel plus 2, so 4 to 8 bytes.
        /// </summary>
        public static UInt16 Pt4SampleSize()
        {
            GlobalSetting setting = GlobalSetting.GetSettings();
            UInt16 eSize = 0;
            if ((setting.captureDataMask & setting.chanMain) != 0)
                eSize += 2;
            if ((setting.captureDataMask & setting.chanUSB) != 0)
                eSize += 2;
            if ((setting.captureDataMask & setting.chanAux) != 0)
                eSize += 2;
            eSize += 2;
            return eSize;
        }

        /// <summary>
        /// Writes zero bytes until the stream reaches length, largest writes first. Nothing is
        /// written when the stream is already there or past it. Going from byte 212 to 272 takes
        /// seven Int64 writes and one Int32.
        /// </summary>
        private void PadBinaryFile(BinaryWriter wr, Int64 length)
        {
            while (length - wr.BaseStream.Position >= 8)
                wr.Write((Int64)0);
            while (length - wr.BaseStream.Position >= 4)
                wr.Write((Int32)0);
            while (length - wr.BaseStream.Position >= 2)
                wr.Write((Int16)0);
            while (length - wr.BaseStream.Position > 0)
                wr.Write((byte)0);
        }

        /// <summary>
        /// Rewrites the header from byte 0 and restores the writer's position, so it can be called
        /// during a capture without disturbing appended samples. Layout: the length-prefixed
        /// strings and fixed fields, the slots from byte 136, zero padding to 272, the status
        /// packet, then padding to 1024. A null writer does nothing.
        /// </summary>
        public void WriteConfigSectionPt4(BinaryWriter wr, ref PowerToolBinData data)
        {
            if (wr != null)
            {
                Int64 oldPos = wr.BaseStream.Position;
                wr.BaseStream.Position = 0;
                wr.Write(data.headSize);

                wr.Write(data.name);
                wr.Write(data.batterySize);
                wr.Write(data.captureDate);
                wr.Write(data.serialNumber);
                wr.Write((Int32)data.calibrationStatus);
                wr.Write((Int32)data.voutSetting);
                wr.Write(data.voutValue);
                wr.Write(data.hardwareRate);
                // The rate slot always receives hardwareRate, and the assignment also sets
                // data.softwareRate to that value.
                wr.Write(data.softwareRate = data.hardwareRate);
                wr.Write((Int32)data.powerField);
                wr.Write((Int32)data.currentField);
                wr.Write((Int32)data.voutField);
                wr.Write(data.captureSetting);
                // The readers trim the version; padded to its 9 characters, the fields after it
                // stay at the fixed offsets (totalCount at 136, the mask at 158).
                wr.Write(data.swVersion.PadRight(9));
                wr.Write((Int32)data.runMode);
                wr.Write(data.exitCode);
                wr.Write(data.totalCount);

                UInt16 statusOffset = Pt4StatusOffset();
                // Header bytes 144 to 151 hold the status offset, status size, sample offset and
                // sample size; GetStatusPacket reads the first two back.
                wr.Write(statusOffset);
                UInt16 statusSize = Pt4StatusSize();
                wr.Write(statusSize);
                UInt16 sampleOffset = Pt4SampleOffset();
                wr.Write(sampleOffset);
                UInt16 sampleSize = Pt4SampleSize();
                wr.Write(sampleSize);

                UInt16 mainVoltage;
                UInt16 markerMask = 3;
                // When the status packet flags the main voltage setting as valid, the stored main
                // voltage is that setting in 125 µV counts: setting 170 gives 3.7 V and 29,600.
                // Otherwise it is the last measured main voltage word with the marker bits
                // cleared.
                if ((_device._statusPacket.pmStatus & (UInt32)PMStatusValue.PM_STATUS_MAIN_VOLTAGE_SETTING_VALID) != 0)
                    mainVoltage = (UInt16)(((_device._statusPacket.mainVoltageSetting * 0.01f) + 2) * 1e6f / 125);
                else 
                    mainVoltage = (UInt16)(_device._statusPacket.fineObs.mainVoltage & ~markerMask);
                wr.Write(mainVoltage);

                UInt16 usbVoltage = _device._statusPacket.usbVoltage;
                wr.Write(usbVoltage);

                UInt16 auxVoltage = _device._statusPacket.auxVoltage;
                wr.Write(auxVoltage);

                // The mask and running statistics come from the settings, not from data, and the
                // sums are narrowed to Single.
                wr.Write(_setting.captureDataMask);
                wr.Write((Int64)_setting.selectionData.sampleCount);
                wr.Write((Int64)_setting.selectionData.missingCount);
                wr.Write((Single)_setting.selectionData.sumMainVoltage);
                wr.Write((Single)_setting.selectionData.sumMainCurrent);
                wr.Write((Single)_setting.selectionData.sumMainPower);
                wr.Write((Single)_setting.selectionData.sumUsbVoltage);
                wr.Write((Single)_setting.selectionData.sumUsbCurrent);
                wr.Write((Single)_setting.selectionData.sumUsbPower);
                wr.Write((Single)_setting.selectionData.sumAuxVoltage);
                wr.Write((Single)_setting.selectionData.sumAuxCurrent);
                wr.Write((Single)_setting.selectionData.sumAuxPower);

                // The statistics end at byte 212, so this pads 60 zero bytes up to the status
                // offset at 272.
                PadBinaryFile(wr, statusOffset);

                // writeField serializes the status packet field by field, starting at byte 272.
                writeField(_device._statusPacket, wr);

                // Pads to byte 1024 so the first sample starts at the fixed sample offset.
                PadBinaryFile(wr, sampleOffset);
                wr.Flush();
                wr.BaseStream.Position = oldPos;
            }
        }
        /// <summary>
        /// Identical to WriteConfigSectionPt4, except that the sample-size slot holds the pt5 size;
        /// both use the same offsets.
        /// </summary>
        public void WriteConfigSectionPt5(BinaryWriter wr, ref PowerToolBinData data)
        {
            if (wr != null)
            {
                Int64 oldPos = wr.BaseStream.Position;
                wr.BaseStream.Position = 0;
                wr.Write(data.headSize);

                wr.Write(data.name);
                wr.Write(data.batterySize);
                wr.Write(data.captureDate);
                wr.Write(data.serialNumber);
                wr.Write((Int32)data.calibrationStatus);
                wr.Write((Int32)data.voutSetting);
                wr.Write(data.voutValue);
                wr.Write(data.hardwareRate);
                wr.Write(data.softwareRate = data.hardwareRate);
                wr.Write((Int32)data.powerField);
                wr.Write((Int32)data.currentField);
                wr.Write((Int32)data.voutField);
                wr.Write(data.captureSetting);
                // The readers trim the version; padded to its 9 characters, the fields after it
                // stay at the fixed offsets (totalCount at 136, the mask at 158).
                wr.Write(data.swVersion.PadRight(9));
                wr.Write((Int32)data.runMode);
                wr.Write(data.exitCode);
                wr.Write(data.totalCount);

                UInt16 statusOffset = Pt5StatusOffset();
                wr.Write(statusOffset);
                UInt16 statusSize = Pt4StatusSize();
                wr.Write(statusSize);
                UInt16 sampleOffset = Pt5SampleOffset();
                wr.Write(sampleOffset);
                UInt16 sampleSize = Pt5SampleSize();
                wr.Write(sampleSize);
                UInt16 mainVoltage;
                UInt16 markerMask = 3;
                if ((_device._statusPacket.pmStatus & (UInt32)PMStatusValue.PM_STATUS_MAIN_VOLTAGE_SETTING_VALID) != 0)
                    mainVoltage = (UInt16)(((_device._statusPacket.mainVoltageSetting * 0.01f) + 2) * 1e6f / 125);
                else
                    mainVoltage = (UInt16)(_device._statusPacket.fineObs.mainVoltage & ~markerMask);
                wr.Write(mainVoltage);
                UInt16 usbVoltage = _device._statusPacket.usbVoltage;
                wr.Write(usbVoltage);

                UInt16 auxVoltage = _device._statusPacket.auxVoltage;
                wr.Write(auxVoltage);

                wr.Write(_setting.captureDataMask);

                wr.Write((Int64)_setting.selectionData.sampleCount);
                wr.Write((Int64)_setting.selectionData.missingCount);
                wr.Write((Single)_setting.selectionData.sumMainVoltage);
                wr.Write((Single)_setting.selectionData.sumMainCurrent);
                wr.Write((Single)_setting.selectionData.sumMainPower);
                wr.Write((Single)_setting.selectionData.sumUsbVoltage);
                wr.Write((Single)_setting.selectionData.sumUsbCurrent);
                wr.Write((Single)_setting.selectionData.sumUsbPower);
                wr.Write((Single)_setting.selectionData.sumAuxVoltage);
                wr.Write((Single)_setting.selectionData.sumAuxCurrent);
                wr.Write((Single)_setting.selectionData.sumAuxPower);
                PadBinaryFile(wr, statusOffset);

                writeField(_device._statusPacket, wr);
                PadBinaryFile(wr, sampleOffset);
                wr.Flush();
                wr.BaseStream.Position = oldPos;
            }
        }
        /// <summary>
        /// Serializes an object's public fields through reflection, in the order GetFields returns
        /// them, choosing each write by the field's type name. Bytes and the two listed enum types
        /// take one byte, 16- and 32-bit integers take their own width, a Single is stored as one
        /// byte of its truncated value, and a nested Observation is written by recursion. Fields of
        /// any other type write nothing.
        /// </summary>
        public void writeField(Object dataStructure, BinaryWriter wr)
        {
            /* iterate through the member fields of data structure*/
            foreach (System.Reflection.FieldInfo fieldInfo in dataStructure.GetType().GetFields())
            {
                string name = fieldInfo.Name;
                string type = fieldInfo.FieldType.ToString();
                string value = fieldInfo.GetValue(dataStructure).ToString();
                switch (type)
                {
                    case "System.Byte" :
                    case "PowerTool.UsbPassthroughMode":
                    case "PowerTool.pmapi+PacketType":
                        wr.Write((Byte)fieldInfo.GetValue(dataStructure)); break;
                    case "System.SByte":
                        wr.Write((SByte)fieldInfo.GetValue(dataStructure)); break;
                    case "System.UInt16":
                        wr.Write((UInt16)fieldInfo.GetValue(dataStructure)); break;
                    case "System.Single":
                        wr.Write((Byte)float.Parse(value)); break;
                    case "System.UInt32":
                        wr.Write((UInt32)fieldInfo.GetValue(dataStructure)); break;
                    case "System.Int16":
                        wr.Write((Int16)fieldInfo.GetValue(dataStructure)); break;
                    case "System.Int32":
                        wr.Write((Int32)fieldInfo.GetValue(dataStructure)); break;
                    case "PowerTool.pmapi+Observation":
                        pmapi.Observation observation = 
                            (pmapi.Observation) fieldInfo.GetValue(dataStructure);
                        writeField(observation,wr);
                        break;
                }
            }
        }
        /// <summary>
        /// Writes the pt5 header through this file's own writer.
        /// </summary>
        public void WriteConfigSectionPt5(ref PowerToolBinData data)
        {
            WriteConfigSectionPt5(pt5Writer, ref data);
        }

        /// <summary>
        /// Stores a current as a whole number of thousandths, truncating toward zero: 12.3456
        /// becomes 12345. Positive infinity becomes 32769, the code the readers treat as missing.
        /// </summary>
        public int CalFromCurrent(float current)
        {
            Int32 result = 0;

            result = (Int32)(current * 1000.0f);

            if (current == float.PositiveInfinity)
                result = (Int32)32769;
            return result;
        }

        /// <summary>
        /// Adds addSamples to the header totalCount by reading it through the reader and writing it
        /// through the writer, restoring both positions. The writer is flushed so the reader stream
        /// sees the new value next time. Nothing happens when either stream is null or the count is
        /// zero.
        /// </summary>
        private void UpdatePt5SampleCount(ulong addSamples)
        {
            if (ptReader != null && pt5Writer != null && addSamples > 0)
            {
                Int64 oldReadPos = ptReader.BaseStream.Position;
                Int64 oldWritePos = pt5Writer.BaseStream.Position;
                // Byte 136 holds totalCount, right after the exit code.
                ptReader.BaseStream.Position = 136;
                UInt64 totalCount = ptReader.ReadUInt64();
                totalCount += addSamples;
                pt5Writer.BaseStream.Position = 136;
                pt5Writer.Write(totalCount);
                pt5Writer.Flush();
                ptReader.BaseStream.Position = oldReadPos;
                pt5Writer.BaseStream.Position = oldWritePos;
            }
        }

        /// <summary>
        /// Appends sampleCount missing samples in the pt5 layout, a 4-byte 32769 for each captured
        /// channel and a 65535 voltage word, then returns the writer to its earlier position. The
        /// header totalCount is not changed here, and errors are swallowed.
        /// </summary>
        public void WritePt4MissingData(uint sampleCount)
        {
            try
            {
                // Each loop pass writes one whole missing sample.
                uint writeCount = sampleCount;
                if (pt5Writer != null)
                {
                    Int64 oldPos = pt5Writer.BaseStream.Position;
                    pt5Writer.BaseStream.Seek(0, SeekOrigin.End);
                    for (uint i = 0; i < writeCount; i++)
                    {
                        if ((_setting.captureDataMask & _setting.chanMain) != 0)
                            pt5Writer.Write((Int32)32769);
                        if ((_setting.captureDataMask & _setting.chanUSB) != 0)
                            pt5Writer.Write((Int32)32769);
                        if ((_setting.captureDataMask & _setting.chanAux) != 0)
                            pt5Writer.Write((Int32)32769);
                        pt5Writer.Write((UInt16)65535);
                    }
                    pt5Writer.BaseStream.Position = oldPos;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Encodes a voltage as a cd5 word at 125 µV per count, clamping negatives to 0: 3.7 V
        /// gives 29,600, or 29,601 with marker0 set. The low two bits carry the marker OR bits.
        /// Positive infinity stays 65535, the missing code.
        /// </summary>
        private UInt16 cd4RawFromVolt(float voltage, bool orMarker0, bool orMarker1)
        {
            UInt16 raw = 65535;
            if (voltage != float.PositiveInfinity)
            {
                raw = (UInt16)(1e6 * Math.Max(0f, voltage) / 125.0);
                raw &= 0xFFFC;
                if (orMarker0) raw |= 1;
                if (orMarker1) raw |= 2;
            }
            return raw;
        }

        /// <summary>
        /// Appends the samples decoded from one device packet. Each calibrated observation becomes
        /// one pt5 sample, updates the selection statistics when updateStats is set, and is added
        /// to the cd5 accumulator. Returns the number of observations written; any exception is
        /// swallowed. With flush, a partial cd5 record is written after this packet.
        /// </summary>
        public ulong WritePt5Packet(byte[] buf, bool updateStats, bool flush)
        {
            ulong obsCount = 0;
            ulong inputSamples = 1;
            try
            {
                if (pt5Writer != null)
                {
                    Int64 oldPos = pt5Writer.BaseStream.Position;
                    // Samples are always appended at the end. The writer's earlier position is
                    // restored afterwards, so a header write in progress elsewhere is not moved.
                    pt5Writer.BaseStream.Seek(0, SeekOrigin.End);
                    // A .pt3 file holds framed packets of the older protocol (ReadPt3Packet), so
                    // they go to ProcessPacket whatever monitor is connected.
                    if (_device._HVPMProtcol && pt3Reader == null)
                    {
                        // Packets of the newer protocol are reordered by SwizzleUSB, then decoded
                        // by one of two engine methods depending on checkHardwareModel.
                        byte[] buffer = _device.SwizzleUSB(buf);
                        if (_device.checkHardwareModel)
                            pt5Engine.processUSBPacket(buffer);
                        else
                            pt5Engine.processLVUSBPacket(buffer);
                    }
                    else
                        pt5Engine.ProcessPacket(buf);
                    
                    if (pt5Engine.CalObsCount > 0)
                    {
                        
                        ArrayList calList = pt5Engine.GetCalObsList();
                        if (calList != null && calList.Count > 0)
                        {
                            foreach (CalibratedObs obs in calList)
                            {
                                // An observation counts as missing when the magnitude of its
                                // average main current is at least 1E+20; that one test decides
                                // missing for every channel.
                                bool missing = Math.Abs(obs.avgMainCurrent) >= 1E+20;
                                UInt16 samplesToOutput = 1;
                                for (int i = 0; i < samplesToOutput; i++)
                                {
                                    if (_setting.usbPassthroughMode == UsbPassthroughMode.Sync && samplesToOutput > 1)
                                    {
                                        obs.andMarker1 = obs.orMarker1 = (i == (samplesToOutput-1));
                                    }
                                    // Only the average fields are summed. These sums later give
                                    // the average main voltage used by the wrap correction, and
                                    // they are written to the header.
                                    if (updateStats)
                                    {
                                        if (missing)
                                        {
                                            if (!_device.checkFirmwareRevision)
                                                _setting.selectionData.missingCount++;
                                        }
                                        else
                                        {
                                            _setting.selectionData.sumMainCurrent += obs.avgMainCurrent;
                                            _setting.selectionData.sumMainPower += obs.avgMainPower;
                                            _setting.selectionData.sumMainVoltage += obs.avgMainVoltage;
                                            _setting.selectionData.sumUsbCurrent += obs.avgUsbCurrent;
                                            _setting.selectionData.sumUsbPower += obs.avgUsbPower;
                                            _setting.selectionData.sumUsbVoltage += obs.avgUsbVoltage;
                                            _setting.selectionData.sumAuxCurrent += obs.avgAuxCurrent;
                                            _setting.selectionData.sumAuxPower += obs.avgAuxPower;
                                            _setting.selectionData.sumAuxVoltage += obs.avgAuxVoltage;

                                        }
                                        // sampleCount grows by one for every observation,
                                        // including missing ones; a missing observation also
                                        // raises missingCount unless checkFirmwareRevision is set.
                                        _setting.selectionData.sampleCount++;
                                    }
                                    // Currents are written as thousandths; a missing observation
                                    // writes 32769 for each captured channel.
                                    if ((_setting.captureDataMask & _setting.chanMain)!=0)
                                    {
                                        if (!missing)
                                        {
                                            pt5Writer.Write(CalFromCurrent(obs.avgMainCurrent));
                                            if (!_firstwrite)
                                            {
                                                _firstwrite = true;
                                            }
                                        }
                                        else
                                        {
                                            pt5Writer.Write((Int32)32769);
                                        }
                                    }
                                    if ((_setting.captureDataMask & _setting.chanUSB)!=0)
                                    {
                                        if (!missing)
                                        {
                                            pt5Writer.Write(CalFromCurrent(obs.avgUsbCurrent));
                                        }
                                        else
                                        {
                                            pt5Writer.Write((Int32)32769);
                                        }
                                    }
                                    if ((_setting.captureDataMask & _setting.chanAux)!=0)
                                    {
                                        if (!missing)
                                        {
                                            pt5Writer.Write(CalFromCurrent(obs.avgAuxCurrent));
                                        }
                                        else
                                        {
                                            pt5Writer.Write((Int32)32769);
                                        }
                                    }
                                    if (_setting.usbPassthroughMode == UsbPassthroughMode.Sync && samplesToOutput > 1)
                                    {
                                        obs.orMarker1 = obs.andMarker1 =  (i >= (samplesToOutput - 1)) ;
                                    }
                                    {
                                        float voltage=0;
                                        // The voltage written comes from the channel named by
                                        // _device._voltChannel, while its scaling depends on
                                        // _voltageSelector.
                                        switch ( _device._voltChannel)
                                        {
                                            case Channel.Main:
                                                voltage=obs.avgMainVoltage;
                                                break;
                                            case Channel.USB :       
                                                voltage=obs.avgUsbVoltage;
                                                break;
                                            case Channel.Aux:       
                                                voltage=obs.avgAuxVoltage;
                                                break;
                                        }

                                        if (!missing)
                                        {
                                            // Encodes at 500 µV per count, doubled below hardware
                                            // revision 2 for main and USB, or below revision 3 for
                                            // aux: 3.7 V gives 7400, or 14,800 on older hardware.
                                            // The marker bits then take the low two bits.
                                            UInt16 adcWord = (UInt16)(1e6 * Math.Max(0f, voltage) / 62.5 / 8.0);
                                            switch (_voltageSelector)
                                             {
                                                    case Channel.Main:
                                                    case Channel.USB :
                                                        if (_device._statusPacket.hardwareRevision < 2)
                                                            adcWord *= 2;
                                                        break;
                                                    case Channel.Aux :
                                                        if (_device._statusPacket.hardwareRevision < 3) 
                                                             adcWord *= 2;
                                                        break;
                                             }

                                            adcWord &= 0xFFFC;
                                            if (obs.orMarker0) adcWord |= 1;
                                            if (obs.orMarker1) adcWord |= 2;
                                            pt5Writer.Write(adcWord);
                                        }
                                        else
                                        {
                                            pt5Writer.Write((UInt16)65535);
                                        }
                                        // Every observation also goes into the cd5 accumulator.
                                        // Once it holds compressedSampleRate samples, a record is
                                        // written and the accumulator is emptied.
                                        if (cd5Writer != null)
                                        {
                                            cd4obs += obs;
                                            if (cd4obs.sampleCount >= (ulong)_setting.compressedSampleRate)
                                            {
                                                WriteCd4Point(cd4obs);
                                                cd4obs.SetMissing(0);

                                            }
                                        }
                                    }
                                }
                            }
                            obsCount += (ulong)calList.Count;
                        }
                    }
                    // Both files are flushed after each packet, so the reader streams see the new
                    // data.
                    pt5Writer.Flush();
                    if (cd5Writer != null)
                        cd5Writer.Flush();
                    // With flush, a partial record is written even though it holds fewer than
                    // compressedSampleRate samples, so the cd5 file covers the end of the capture.
                    if (flush && cd5Writer != null)
                        if (cd4obs.sampleCount > 0)
                        {
                            WriteCd4Point(cd4obs);
                            cd4obs.SetMissing(0);
                        }
                    pt5Writer.BaseStream.Position = oldPos;
                }
            }
            catch (Exception ex)
            {
                string s = ex.Message;
            }
            return obsCount;
        }

        /// <summary>
        /// Drains the device's packet queue into the file. flush is passed only with the last
        /// packet, so each call writes at most one partial cd5 record. The header totalCount then
        /// grows by the number of observations written.
        /// </summary>
        public void WritePackets(bool flush,bool updateStats)
        {
            ulong obsCount = 0;

            List<byte[]> packets= new List<byte[]>();
            byte[] buf;
            _device.GetPacketsFromQueue(0, ref packets);
            if (packets.Count > 0)
            {
                for (int i = 0; i < packets.Count; i++)
                {
                    buf = packets[i];
                    obsCount += WritePt5Packet(buf,updateStats, flush && i == (packets.Count-1));
                }
                UpdatePt5SampleCount(obsCount);
            }
            
        }

        /// <summary>
        /// The counterpart of ReadSamplesBuffer: appends every point of the buffer as one pt5
        /// sample, the average current of each captured channel, then the voltage word of the
        /// voltage channel with the two markers. A missing point writes the missing codes. Returns
        /// 0, or -1 (-2 off NTFS) when the file cannot be written, as ModifyConfigTotalCount does.
        /// </summary>
        public int WriteSamplesBuffer(newDataFileBuffer buffer)
        {
            // The buffer's field codes in point order. Each value is found by looking up the code
            // for a channel combined with a statistic.
            ArrayList fields = Controller.GetFieldMaskUint16Array();
            // The voltage is taken from aux when bit 3 of the status leds is set and from main
            // otherwise, the same choice the readers make.
            ushort voltChannel = (_device._statusPacket.leds & 8) != 0 ? _setting.chanAux : _setting.chanMain;
            // The inverse of SimplePt5Point: one count of the word is 500 µV, or 250 µV (500 µV
            // from hardware revision 2) in files written before the voltage conversion changed.
            float voltsPerCount = _setting.convertVoltage ? ((_device._statusPacket.hardwareRevision >= 2) ? 500e-6f : 250e-6f) : 500e-6f;
            try
            {
                pt5Writer.BaseStream.Seek(0, SeekOrigin.End);
                for (int i = 0; i < buffer.PointCount; i++)
                {
                    float[] values = buffer.GetPoint(i).Point;
                    foreach (ushort channel in new ushort[] { _setting.chanMain, _setting.chanUSB, _setting.chanAux })
                    {
                        if ((_setting.captureDataMask & channel) != 0)
                        {
                            int k = fields.IndexOf((ushort)(channel | _setting.fieldAvgCurr));
                            // A channel captured in the mask but absent from the buffer's fields
                            // is written as missing.
                            pt5Writer.Write(CalFromCurrent(k < 0 ? float.PositiveInfinity : values[k]));
                        }
                    }
                    int v = fields.IndexOf((ushort)(voltChannel | _setting.fieldAvgVolt));
                    int m0 = fields.IndexOf((ushort)(_setting.chanMarker | _setting.fieldMarker0));
                    int m1 = fields.IndexOf((ushort)(_setting.chanMarker | _setting.fieldMarker1));
                    UInt16 word = 65535;
                    if (v >= 0 && Math.Abs(values[v]) < 1E+20)
                    {
                        // Rounded to the nearest count before the marker bits are cleared: 3.7 V
                        // at 500 µV per count is 7400.5, cut to 7400. A missing or absent voltage
                        // leaves 65535, with no markers.
                        word = (UInt16)((UInt16)(Math.Max(0f, values[v]) / voltsPerCount + 0.5f) & 0xFFFC);
                        if (m0 >= 0 && values[m0] != 0) word |= 1;
                        if (m1 >= 0 && values[m1] != 0) word |= 2;
                    }
                    pt5Writer.Write(word);
                }
                pt5Writer.Flush();
            }
            catch (IOException)
            {
                return bIsNTFS ? -1 : -2;
            }
            return 0;
        }

        /// <summary>
        /// Sets the header totalCount at byte 136 to lastPos + countOfLastPos and restores the
        /// writer position. Returns 0, or -1 on an IOException because bIsNTFS stays true. With no
        /// writer it returns 0 without writing.
        /// </summary>
        public int ModifyConfigTotalCount(ulong lastPos, ulong countOfLastPos)
        {
            if (pt5Writer != null)
            {
                try
                {
                    Int64 oldPos = pt5Writer.BaseStream.Position;

                    pt5Writer.BaseStream.Position = 136;
                    pt5Writer.Write(lastPos + countOfLastPos);
                    pt5Writer.Flush();
                    pt5Writer.BaseStream.Position = oldPos;
                }
                catch (IOException)
                {
                    if (bIsNTFS)
                        return -1;
                    else
                        return -2;
                }
            }
            return 0;
        }

        /// <summary>
        /// Overwrites the float at byte 72. With the 19-character name and serial that
        /// FillBinStruct produces, this is the rate slot after hardwareRate: 4 bytes of headSize,
        /// 20 for the name with its length byte, 4 and 8 for battery size and date, 20 for the
        /// serial, and four 4-byte fields make 72. Longer strings would move the slot.
        /// </summary>
        public void ModifyConfigSWSampleRate(float sampleRate)
        {
            if (pt5Writer != null)
            {
                Int64 oldPos = pt5Writer.BaseStream.Position;

                pt5Writer.BaseStream.Position = 72;
                pt5Writer.Write(sampleRate);
                pt5Writer.Flush();
                pt5Writer.BaseStream.Position = oldPos;
            }
        }

        /***************	File Operator Finished	*********************/

        public long getFileSize()
        {
            // Length of the read stream, which includes data the writer has flushed.
            return pt5Read.Length;
        }

        /***************	Normal Operator		*************/

        public static void CopyFileTo(String sourceFile, String targetFile)
        {
            // Overwrites the target if it exists.
            File.Copy(sourceFile, targetFile, true);
        }

        /// <summary>
        /// Deletes only a file that exists. An IOException is written to the console; other
        /// exceptions reach the caller.
        /// </summary>
        public static void DeleteFile(String sourceFile)
        {
            if (File.Exists(sourceFile))
            {
                try
                {
                    File.Delete(sourceFile);
                }
                catch (IOException ex)
                {
                    Console.WriteLine("Can't delete temp data file.  Reason:");
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Matches in the given directory only, not in its subdirectories.
        /// </summary>
        public static String[] SearchDataFile(String path, String pattern)
        {
            return Directory.GetFiles(path,pattern,SearchOption.TopDirectoryOnly);
        }

        /// <summary>
        /// Reads the version string at byte 0x76 (118). After the 72 bytes up to the rate slot come
        /// the 4-byte rate, three 4-byte field selectors and the capture setting, which is 30 bytes
        /// when FillBinStruct pads it to 29 characters. The reader position is restored.
        /// </summary>
        public PowerToolVersion GetFileVersion()
        {
            Int64 oldpos = ptReader.BaseStream.Position;
            ptReader.BaseStream.Position = 0x76;
            PowerToolVersion ver = new PowerToolVersion(ptReader.ReadString().Trim());
            ptReader.BaseStream.Position = oldpos;
            return ver;
        }

        /// <summary>
        /// Fills a header structure from the current settings for a new capture. The name and
        /// serial are padded to at least 19 characters, the capture setting to 29 and the version
        /// to 9, so the fixed offsets that other methods seek to hold. totalCount starts at 0.
        /// Exceptions are swallowed, leaving the fields set up to that point.
        /// </summary>
        public static void FillBinStruct(ref PowerToolBinData binData)
        {

            try
            {
                GlobalSetting setting = GlobalSetting.GetSettings();
                binData.headSize = (Int32)HEADSIZE;
                binData.name = GlobalString.GS_FormTitle.PadRight(19, ' ');
                binData.batterySize = setting.batterySize;
                // A stored capture date is kept; otherwise the current time is used, in
                // DateTime.ToBinary form.
                if (setting.captureDate != 0)
                    binData.captureDate = setting.captureDate;
                else
                    binData.captureDate = DateTime.Now.ToBinary();

                if (setting.serialNumber != null)
                    binData.serialNumber = setting.serialNumber.PadRight(19, ' ');
                else
                {
                    binData.serialNumber = "";
                    binData.serialNumber = binData.serialNumber.PadRight(19, ' ');
                }
                binData.calibrationStatus = CalibrationStatus.OK;
                binData.voutSetting = setting.voutSetting;
                binData.voutValue = setting.vout;
                binData.hardwareRate = setting.hwSampleRate;
                binData.softwareRate = setting.hwSampleRate;
                binData.powerField = setting.powerField;
                binData.currentField = setting.currentField;
                binData.voutField = setting.voltageField;
                binData.captureSetting = setting.triggerSettingCode.PadRight(29,' ');
                binData.swVersion = PowerToolVersion.Current.ToString().PadRight(9, ' ');
                binData.runMode = setting.runMode;
                binData.exitCode = (Int32)setting.exitCode;

                binData.totalCount = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Copies a header read from a file into the settings, so the display uses the file's
        /// capture parameters. The software rate is set equal to the hardware rate, and
        /// captureDataMask is recomputed by CmdLineParser from the settings, which also updates
        /// fieldCount.
        /// </summary>
        public static void ReadConfig(ref PowerToolBinData binData)
        {
            GlobalSetting setting = GlobalSetting.GetSettings();
            setting.batterySize = binData.batterySize;
            setting.captureDate = binData.captureDate;
            setting.serialNumber = binData.serialNumber.Trim();
            setting.calStatus = binData.calibrationStatus;
            setting.voutSetting = binData.voutSetting;
            setting.vout = binData.voutValue;
            setting.hwSampleRate = binData.hardwareRate;
            setting.swSampleRate = setting.hwSampleRate;
            setting.powerField = binData.powerField;
            setting.currentField = binData.currentField;
            setting.voltageField = binData.voutField;
            setting.triggerSettingCode = binData.captureSetting.Trim();
            setting.triggerSettingStruct = TriggerCodeAnalyzer.CodeToTriggerSetting(setting.triggerSettingCode);
            setting.runMode = binData.runMode;
            setting.exitCode = (ExitCode)binData.exitCode;
            setting.captureDataMask = CmdLineParser.ParseCaptureMask(setting, ref setting.fieldCount);
        }

        /// <summary>
        /// Packs a pt5 current, in thousandths, into the pt4 form. Values above 32767 are divided
        /// by 250 and flagged with bit 0, and other values have bit 0 cleared. 100000 becomes 401,
        /// which the pt4 readers decode back to 100; 12345 becomes 12344.
        /// </summary>
        public Int16 ConvertToPt4Sample(Int32 raw)
        {
            if (raw > 32767)
            {
                raw = (Int32)(raw / 250.0f);
                raw |= 1;
            }
            else
                raw &= ~1;
            return (Int16)raw;
        }

        /// <summary>
        /// One decoded sample: its index and time, whether each channel is present, current and
        /// voltage as doubles, the markers and a missing flag. GetSample and GetPt4Sample fill it.
        /// </summary>
        public struct Sample
        {
            public Int64 sampleIndex;
            public Double timeStamp;
            public bool mainPresent;
            public Double mainCurrent;
            public Double mainVoltage;
            public bool usbPresent;
            public Double usbCurrent;
            public Double usbVoltage;
            public bool auxPresent;
            public Double auxCurrent;
            public Double auxVoltage;
            public bool markerPresent;
            public bool marker0;
            public bool marker1;
            public bool missing;
        }
        /// <summary>
        /// The pt4 encoding of one sample: range-flagged Int16 currents and the voltage word with
        /// its markers.
        /// </summary>
        public struct PT4Sample
        {
            public Int16 mainCurrent;
            public Int16 USBCurrent;
            public Int16 AuxCurrent;
            public UInt16 Voltage;
        }
        /// <summary>
        /// Reads pt5 sample sampleIndex and returns it both decoded into sample and re-encoded in
        /// pt4 form. The status packet is read again from the file header to get the reference
        /// voltages, leds and revision. With restore false the reader is left after the sample, so
        /// the next index is read without a seek.
        /// </summary>
        public void GetSample(Int64 sampleIndex, bool restore,ref Sample sample,ref PT4Sample pt4sample)
        {
            sample.sampleIndex = sampleIndex;
            // The time divides by a fixed 5000, not by the file's hwSampleRate: index 10000 gives
            // 2.0.
            sample.timeStamp = 1.0 * sampleIndex / 5000.0;
            sample.mainPresent = (_setting.captureDataMask & _setting.chanMain) != 0;
            sample.usbPresent = (_setting.captureDataMask & _setting.chanUSB) != 0;
            sample.auxPresent = (_setting.captureDataMask & _setting.chanAux) != 0;
            // Markers are reported present for every sample, whatever the mask says.
            sample.markerPresent = true;
            sample.missing = false;
            Int64 sampleSize = Pt5SampleSize();
            if (sampleSize == 0)
                return ;
            Int64 oldPos = ptReader.BaseStream.Position;
            pmapi.StatusPacket status = GetStatusPacket(true);
            Int64 queryPosition = Pt5SampleOffset() + sampleSize * sampleIndex;
            if (oldPos != queryPosition)
                ptReader.BaseStream.Position = queryPosition;
            sample.mainVoltage = 2.0 + status.mainVoltageSetting * 0.01;
            sample.usbVoltage = (status.usbVoltage * 125.0 / 1e6);
            if (status.hardwareRevision < 2)
                sample.usbVoltage /= 2.0;
            sample.auxVoltage = status.auxVoltage * 125.0 / 1e6;
            if (status.hardwareRevision < 3)
                sample.auxVoltage /= 2.0;
            Int32 raw;
            if (sample.mainPresent)
            {
                    raw = ptReader.ReadInt32();
                    if (!_firstread)
                    {
                        _firstread = true;
                    }
                    // Once a channel is missing, the decoded fields of that channel and of the
                    // channels read after it keep whatever the caller's structs held.
                    sample.missing = sample.missing || (raw == 32769);
                    if (!sample.missing)
                    {
                        pt4sample.mainCurrent = ConvertToPt4Sample(raw);
                        sample.mainCurrent = (raw) / 1000.0f;
                    }
            }

            Int32 USB;

            if (sample.usbPresent)
            {
                 USB = ptReader.ReadInt32();
                sample.missing = sample.missing || (USB == 32769);
                if (!sample.missing)
                {
                    pt4sample.USBCurrent = ConvertToPt4Sample(USB);
                    sample.usbCurrent = (USB) / 1000.0f;
                }
            }
            Int32 Aux;
            if (sample.auxPresent)
            {
                 Aux = ptReader.ReadInt32();
                sample.missing = sample.missing || (Aux == 32769);
                if (!sample.missing)
                {
                    pt4sample.AuxCurrent = ConvertToPt4Sample(Aux);
                    sample.auxCurrent = (Aux) / 1000.0f;
                }
            }


            UInt16 adcWord = ptReader.ReadUInt16();
            // Multiplying by 4 converts the pt5 word scale to the pt4 scale. The marker bits keep
            // their places, a voltage past the pt4 range stays at its top, and 65535 stays missing.
            pt4sample.Voltage = (adcWord == 65535) ? adcWord : (UInt16)(Math.Min((adcWord & 0xFFFC) * 4, 0xFFFC) | (adcWord & 3));
            sample.missing = sample.missing || (adcWord == 65535);
            if (!sample.missing)
            {
                // Bit 3 of the leds shifted down gives 1 for aux and 0 for main.
                int voltSel = (status.leds & 8) >> 3;
                sample.marker0 = ((adcWord & 1) != 0);
                sample.marker1 = ((adcWord & 2) != 0);
                adcWord = (UInt16)(adcWord & 65532);
                // 500 µV per count as in GetPt5Points, halved on older revisions: a word of 7400
                // gives 3.7 V.
                double voltage = adcWord * 4 * 125.0 / 1e6;
                if (voltSel==1)
                {
                    sample.auxVoltage = voltage;
                    if (status.hardwareRevision < 3)
                        sample.auxVoltage /= 2.0;
                }
                else
                {
                    sample.mainVoltage = voltage;
                    if (status.hardwareRevision < 2)
                        sample.mainVoltage /= 2.0;
                }   
            }
            if (restore) 
                ptReader.BaseStream.Position = oldPos;
        }
        /// <summary>
        /// The pt4 counterpart of GetSample. Currents are decoded with the ×250 range flag and the
        /// voltage word at 125 µV per count. The PT4Sample fields receive the stored values
        /// unchanged, with the flag bit kept.
        /// </summary>
        public void GetPt4Sample(Int64 sampleIndex, bool restore, ref Sample sample, ref PT4Sample pt4sample)
        {
            sample.sampleIndex = sampleIndex;
            sample.timeStamp = 1.0 * sampleIndex / 5000.0;
            sample.mainPresent = (_setting.captureDataMask & _setting.chanMain) != 0;
            sample.usbPresent = (_setting.captureDataMask & _setting.chanUSB) != 0;
            sample.auxPresent = (_setting.captureDataMask & _setting.chanAux) != 0;
            sample.markerPresent = true;
            sample.missing = false;
            Int64 sampleSize = Pt4SampleSize();
            if (sampleSize == 0)
                return;
            Int64 oldPos = ptReader.BaseStream.Position;
            pmapi.StatusPacket status = GetStatusPacket(true);
            Int64 queryPosition = Pt5SampleOffset() + sampleSize * sampleIndex;
            if (oldPos != queryPosition)
                ptReader.BaseStream.Position = queryPosition;
            sample.mainVoltage = 2.0 + status.mainVoltageSetting * 0.01;
            sample.usbVoltage = (status.usbVoltage * 125.0 / 1e6);
            if (status.hardwareRevision < 2)
                sample.usbVoltage /= 2.0;
            sample.auxVoltage = status.auxVoltage * 125.0 / 1e6;
            if (status.hardwareRevision < 3)
                sample.auxVoltage /= 2.0;
            Int16 raw;
            if (sample.mainPresent)
            {
                raw = ptReader.ReadInt16();
                if (!_firstread)
                {
                    _firstread = true;
                }
                sample.missing = sample.missing || (raw == -32767);
                if (!sample.missing)
                {
                    bool b250x = ((raw & 1) != 0);
                    pt4sample.mainCurrent = raw;
                    raw &= ~1;
                    sample.mainCurrent = raw / 1000.0f;
                    if (b250x) sample.mainCurrent *= 250.0f;
                }
            }

            Int16 USB;

            if (sample.usbPresent)
            {
                USB = ptReader.ReadInt16();
                sample.missing = sample.missing || (USB == -32767);
                if (!sample.missing)
                {
                    bool b250x = ((USB & 1) != 0);
                    pt4sample.USBCurrent = USB;
                    USB &= ~1;
                    sample.usbCurrent = USB / 1000.0f;
                    if (b250x) sample.usbCurrent *= 250.0f;
                }
            }
            Int16 Aux;
            if (sample.auxPresent)
            {
                Aux = ptReader.ReadInt16();
                sample.missing = sample.missing || (Aux == -32767);
                if (!sample.missing)
                {
                    bool b250x = ((Aux & 1) != 0);
                    pt4sample.AuxCurrent = Aux;
                    Aux &= ~1;
                    sample.auxCurrent = Aux / 1000.0f;
                    if (b250x) sample.auxCurrent *= 250.0;
                }
            }


            UInt16 adcWord = ptReader.ReadUInt16();
            pt4sample.Voltage = adcWord;
            sample.missing = sample.missing || (adcWord == 65535);
            if (!sample.missing)
            {
                int voltSel = (status.leds & 8) >> 3;
                sample.marker0 = ((adcWord & 1) != 0);
                sample.marker1 = ((adcWord & 2) != 0);
                adcWord = (UInt16)(adcWord & 65532);
                double voltage = adcWord  * 125.0 / 1e6;
                if (voltSel == 1)
                {
                    sample.auxVoltage = voltage;
                    if (status.hardwareRevision < 3)
                        sample.auxVoltage /= 2.0;
                }
                else
                {
                    sample.mainVoltage = voltage;
                    if (status.hardwareRevision < 2)
                        sample.mainVoltage /= 2.0;
                }
            }
            if (restore)
                ptReader.BaseStream.Position = oldPos;
        }
        /// <summary>
        /// Reads the status offset and size from header bytes 144 and 146, reads that many bytes at
        /// that offset, and decodes them with pmapi.MakeStatusPacket. The size stored in the header
        /// is used, so exactly the bytes the header writer recorded are read.
        /// </summary>
        public pmapi.StatusPacket GetStatusPacket(bool restore)
        {
             Int64 oldPos = ptReader.BaseStream.Position;
             ptReader.BaseStream.Position = 144;
             ushort statusOffset = ptReader.ReadUInt16();
             ushort statusSize = ptReader.ReadUInt16();
             byte[] buf = new byte[statusSize];
             ptReader.BaseStream.Position = statusOffset;
             ptReader.Read(buf,0, statusSize);
             pmapi.StatusPacket status = pmapi.MakeStatusPacket(buf);
             if (restore) ptReader.BaseStream.Position = oldPos;
             return status;
        }
    }

}
