using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PowerTool.Tests
{
    /// <summary>
    /// Capture files as the main window saves, opens and exports them, on one capture of the
    /// simulated monitor 20001 at 3.5 V over 10 ohm.
    /// </summary>
    public class FileTests
    {
        private static string captureFile;
        private static ulong capturedCount;
        private static float capturedCurrentSum, capturedVoltageSum;
        private readonly GlobalSetting setting = GlobalSetting.GetSettings();
        private readonly FormPowerTool form = new FormPowerTool();

        public FileTests()
        {
            // The window's controls as Restore Defaults sets them; the form is never shown.
            typeof(FormPowerTool).GetMethod("DefaultSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            if (captureFile == null)
            {
                captureFile = TempName(".pt5");
                Capture(captureFile);
                // The header takes the sums as Single; the count is the one Save As derives from
                // the file length.
                capturedCurrentSum = (float)setting.selectionData.sumMainCurrent;
                capturedVoltageSum = (float)setting.selectionData.sumMainVoltage;
                capturedCount = (ulong)(new FileInfo(captureFile).Length - DataFileOperator.Pt5SampleOffset()) / DataFileOperator.Pt5SampleSize();
            }
        }

        /// <summary>
        /// Captures a second into a new pt5 file as a run does: the header, then the queued packets
        /// through WritePackets, which also sums the statistics. Packets still queued when the
        /// sampling stops are left out.
        /// </summary>
        private void Capture(string fileName)
        {
            Device device = Fresh.Monitor();
            Assert.True(device.SetHvVout((int)(3.5 * 0x100000)));
            setting.captureDataMask = 0x1777;
            PowerToolBinData header = new PowerToolBinData();
            DataFileOperator.FillBinStruct(ref header);
            DataFileOperator file = new DataFileOperator(fileName, FileMode.Create, false, false);
            file.WriteConfigSectionPt5(ref header);

            device.StartCapture(0);
            for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 10000 && file.getFileSize() < 1024 + 5000 * 6; Thread.Sleep(50))
                file.WritePackets(true, true);
            device._stopping = true;
            ((Win32.Stop)Marshal.GetDelegateForFunctionPointer(Win32.GetProcAddress(device._MonsoonDll.gethandle(), "stopSampling"), typeof(Win32.Stop)))();
            for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 5000 && !(device.getState() is Stopped && !device._stopping); )
                Thread.Sleep(50);
            // The run ends as Controller ends it: the header again, now with the count and sums.
            DataFileOperator.FillBinStruct(ref header);
            header.totalCount = (ulong)(file.getFileSize() - DataFileOperator.Pt5SampleOffset()) / DataFileOperator.Pt5SampleSize();
            file.WriteConfigSectionPt5(ref header);
            file.CloseFile();
        }

        private static string TempName(string extension)
        {
            return Path.Combine(Path.GetTempPath(), "FileTests_" + Guid.NewGuid().ToString("N") + extension);
        }

        /// <summary>
        /// Opens or saves as the window's buttons do, in automation mode so no message box waits.
        /// </summary>
        private void Quietly(Action action)
        {
            FormPowerTool.automationMode = true;
            try
            {
                action();
            }
            finally
            {
                FormPowerTool.automationMode = false;
            }
        }

        /// <summary>
        /// Opens a file as the Open button does. The graph's mapping thread, which does not run
        /// for a form never shown, signals the end of a load after its first paint.
        /// </summary>
        private void Open(string fileName)
        {
            Quietly(() => form.LoadDataFile(fileName));
            FormPowerTool._loadingFile.Set();
        }

        private float LoadedAverageCurrent(int point)
        {
            return Average(setting.newCurBuffer, point, setting.fieldAvgCurr);
        }

        private float Average(newDataFileBuffer buffer, int point, ushort field)
        {
            return buffer.GetPoint(point).Point[Controller.GetFieldMaskUint16Array().IndexOf((ushort)(setting.chanMain | field))];
        }

        /// <summary>
        /// The capture's header with every sample replaced by one stored current of 350.001 mA and
        /// the voltage word of 3.5 V with marker 0 set.
        /// </summary>
        private static string OddSampleFile()
        {
            string fileName = TempName(".pt5");
            byte[] head = File.ReadAllBytes(captureFile).Take((int)DataFileOperator.Pt5SampleOffset()).ToArray();
            using (BinaryWriter writer = new BinaryWriter(File.Create(fileName)))
            {
                writer.Write(head);
                for (ulong i = 0; i < capturedCount; i++)
                {
                    writer.Write(350001);
                    writer.Write((ushort)(7000 | 1));
                }
            }
            return fileName;
        }

        [Fact]
        public void SaveAsAndOpenGiveTheSameSamplesAndStatistics()
        {
            string target = TempName(".pt5");
            Open(captureFile);
            // As in the window, where a start trigger is always set.
            Controller.CalTriggerClass(ref setting.trggStart, ref setting.trggStop, TriggerCodeAnalyzer.CodeToTriggerSetting("ATA"));

            Quietly(() => form.SaveFile(target, null));
            setting.selectionData = new SelectionData();
            Open(target);

            Assert.Equal(target, setting.dataFile.FileName);
            Assert.Equal(capturedCount, setting.selectionData.sampleCount);
            Assert.Equal(capturedCurrentSum, (float)setting.selectionData.sumMainCurrent);
            Assert.Equal(capturedVoltageSum, (float)setting.selectionData.sumMainVoltage);
            Assert.True(File.Exists(DataFileOperator.cd5_from_pt5(target)));
            Assert.InRange(LoadedAverageCurrent(100), 349.5f, 350.5f);
            setting.dataFile.CloseFile();
        }

        [Fact]
        public void ExportAndOpenGiveTheSamplesBeforeTheEnd()
        {
            string target = TempName(".pt5");
            Open(captureFile);
            ulong end = capturedCount / 2;

            // As Export and Automation.SaveFile call it: the end is one past the last sample.
            form.ExportPTFile(target, 0, end, setting);
            Open(target);

            Assert.Equal(end, setting.selectionData.sampleCount);
            Assert.InRange(setting.selectionData.sumMainCurrent / end, 349.5, 350.5);
            Assert.InRange(setting.selectionData.sumMainVoltage / end, 3.49, 3.51);
            CalibratedObs last = (CalibratedObs)Assert.Single(setting.dataFile.GetPt5Points((long)end - 1, 2));
            Assert.False(last.isMissing);
            Assert.InRange(last.avgMainCurrent, 349.5f, 350.5f);
            setting.dataFile.CloseFile();
        }

        [Fact]
        public void StoredValuesReadTheSameOneByOneAndMerged()
        {
            Open(OddSampleFile());
            DataFileOperator.Sample sample = new DataFileOperator.Sample();
            DataFileOperator.PT4Sample pt4 = new DataFileOperator.PT4Sample();
            setting.dataFile.GetSample(10, true, ref sample, ref pt4);
            Assert.Equal(350.001, sample.mainCurrent, 3);
            Assert.Equal(3.5, sample.mainVoltage, 3);
            Assert.Equal(28000 | 1, pt4.Voltage);

            // Two samples to a point when the software rate is half the hardware rate.
            newDataFileBuffer buffer = new newDataFileBuffer();
            setting.swSampleRate = setting.hwSampleRate / 2;
            try
            {
                Assert.True(setting.dataFile.ReadBlock(0, buffer, 1));
            }
            finally
            {
                setting.swSampleRate = setting.hwSampleRate;
            }
            Assert.Equal(350.001f, Average(buffer, 10, setting.fieldAvgCurr), 3);
            Assert.Equal(3.5f, Average(buffer, 10, setting.fieldAvgVolt), 3);
            setting.dataFile.CloseFile();
        }

        [Fact]
        public void Pt4ExportOpensWithItsValuesAlsoWhenCompressed()
        {
            string pt4 = TempName(".pt4");
            Open(captureFile);
            FileExport.WritePT4File(pt4, 0, capturedCount, setting);
            // An empty companion, filled below as a Yes to the window's offer to compress fills it.
            File.Create(DataFileOperator.cd5_from_pt5(DataFileOperator.pt5_from_pt4(pt4))).Close();
            Open(pt4);
            setting.dataFile.pt5_to_cd5(null);

            newDataFileBuffer buffer = new newDataFileBuffer();
            // From the tenth compressed record on, as a view scrolled to 0.2 s reads it.
            Assert.True(setting.dataFile.ReadBlock(1000, buffer, (uint)setting.compressedSampleRate));
            Assert.InRange(Average(buffer, 5, setting.fieldAvgCurr), 349.5f, 350.5f);
            Assert.InRange(Average(buffer, 5, setting.fieldAvgVolt), 3.49f, 3.51f);
            setting.dataFile.CloseFile();
        }

        [Fact]
        public void MissingSamplesAreAppendedOneForEachAndLeaveTheOperandsOfASumAlone()
        {
            string target = TempName(".pt5");
            File.Copy(captureFile, target);
            DataFileOperator file = new DataFileOperator(target, FileMode.Open, false, true);
            file.WritePt4MissingData(3);
            file.CloseFile();
            Assert.Equal(new FileInfo(captureFile).Length + 3 * DataFileOperator.Pt5SampleSize(), new FileInfo(target).Length);

            CalibratedObs present = CalibratedObs.Missing();
            present.SetZero();
            present.sampleCount = 1;
            CalibratedObs sum = CalibratedObs.Missing(3) + present;
            Assert.Equal(4ul, sum.sampleCount);
            Assert.Equal(1ul, present.sampleCount);
        }

        [Fact]
        public void SaveWithOptionsWritesTheRangeAtTheReducedRate()
        {
            string target = TempName(".pt5");
            Open(captureFile);
            setting.trggStart = null;
            // 0.2 s to 0.6 s at 2500 Hz: every second one of 2000 samples.
            SaveFilter filter = new SaveFilter { rangeType = 1, rangeUnit = FormPowerTool.TimeUnit.second, fromValue = 0.2f, toValue = 0.6f,
                                                 sampleType = FormPowerTool.SampleType.Compress, sampleValue = 2500 };

            Quietly(() => form.SaveFile(target, filter));
            Open(target);

            Assert.Equal(1000u, setting.newCurBuffer.PointCount);
            Assert.InRange(LoadedAverageCurrent(999), 349.5f, 350.5f);
            Assert.True(new FileInfo(DataFileOperator.cd5_from_pt5(target)).Length > 0);
            setting.dataFile.CloseFile();
        }

        [Fact]
        public void CsvExportHoldsTheVisibleChannelsOfEveryTenthSample()
        {
            string csv = TempName(".csv");
            Open(captureFile);
            ulong count = capturedCount;

            form.WriteCSVFile(csv, 0, count, 10);

            string[] lines = File.ReadAllLines(csv);
            // Restore Defaults shows the main average current and voltage, in mA and V, over
            // minutes.
            Assert.Equal("Time (min),Main Avg Current (mA),Main Avg Voltage (V)", lines[0]);
            Assert.Equal((int)((count + 9) / 10), lines.Length - 1);
            double[] row = lines[200].Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(199 * 10 / 5000.0 / 60, row[0], 6);
            Assert.InRange(row[1], 349.5, 350.5);
            Assert.Equal(3.5, row[2], 3);
            setting.dataFile.CloseFile();
        }

        [Fact]
        public void CsvExportOfAFileWhoseLastSampleIsCutShortEnds()
        {
            string cut = TempName(".pt5");
            string csv = TempName(".csv");
            byte[] bytes = File.ReadAllBytes(captureFile);
            File.WriteAllBytes(cut, bytes.Take(bytes.Length - 3).ToArray());
            Open(cut);

            Assert.True(Task.Run(() => form.WriteCSVFile(csv, 0, capturedCount, 10)).Wait(20000));
            Assert.Equal((int)((capturedCount - 1 + 9) / 10), File.ReadAllLines(csv).Length - 1);
            setting.dataFile.CloseFile();
        }

        /// <summary>
        /// A framed packet of the older protocol: length, kind 0x20, sample type, a byte, the low
        /// drop count, four words for each observation, then the high drop count and a checksum.
        /// </summary>
        private static byte[] Pt3Packet(pmapi.SampleType type, int observations, params short[] words)
        {
            List<byte> packet = new List<byte> { 0, 0x20, (byte)type, 0, 0 };
            for (int i = 0; i < observations; i++)
                foreach (short word in words)
                    packet.AddRange(BitConverter.GetBytes(word));
            packet.AddRange(new byte[] { 0, 0 });
            packet[0] = (byte)(packet.Count - 1);
            return packet.ToArray();
        }

        [Fact]
        public void OpenConvertsAPt3FileIntoAPt5File()
        {
            string pt3 = TempName(".pt3");
            Open(captureFile);
            using (BinaryWriter writer = new BinaryWriter(File.Create(pt3)))
            {
                // The header fields up to the total count, as the program writes them.
                PowerToolBinData header = new PowerToolBinData();
                DataFileOperator.FillBinStruct(ref header);
                MemoryStream head = new MemoryStream();
                setting.dataFile.WriteConfigSectionPt5(new BinaryWriter(head), ref header);
                writer.Write(head.ToArray(), 0, (int)DataFileOperator.HEADSIZE);
                // The first packet stands for the status packet; then two zero and two reference
                // calibrations (fine and coarse in turn) before 50 packets of 10 measurements.
                writer.Write(Pt3Packet(pmapi.SampleType.measurement, 0));
                for (int i = 0; i < 2; i++)
                {
                    writer.Write(Pt3Packet(pmapi.SampleType.zeroCal, 4, 100, 100, 100, 0));
                    writer.Write(Pt3Packet(pmapi.SampleType.refCal, 4, 1100, 1100, 1100, 0));
                }
                for (int i = 0; i < 50; i++)
                    writer.Write(Pt3Packet(pmapi.SampleType.measurement, 10, 600, 600, 600, 28000));
            }
            setting.tempDirectory = Path.GetTempPath();
            setting.tempFile = "FileTests_" + Guid.NewGuid().ToString("N") + ".pt5";

            Open(pt3);

            Assert.EndsWith(setting.tempFile, setting.dataFile.FileName);
            Assert.Equal(500u, setting.newCurBuffer.PointCount);
            float current = LoadedAverageCurrent(0);
            Assert.True(current > 0 && current < 1E+20);
            Assert.All(Enumerable.Range(0, 500), i => Assert.Equal(current, LoadedAverageCurrent(i)));
            setting.dataFile.CloseFile();
        }
    }
}
