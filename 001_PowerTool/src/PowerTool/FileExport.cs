/*
 * Exports a chosen range of captured samples from the open pt4 or pt5 data file, either as CSV
 * text or as a new pt4 or pt5 binary file. For CSV, WriteCSVFile walks the source in steps of
 * chanSkip raw points. GetPt4Point or GetPt5Point folds each step into one CalibratedObs holding
 * min, average and max per channel, which is then scaled, merged with earlier observations and
 * written as rows according to granularity and visibility. The binary writers copy the config
 * section with an adjusted count and capture time, then copy or convert each sample and patch
 * counts and sums into the header. All paths move the position of the shared
 * g_setting.dataFile.ptReader, and the binary writers put it back at the start of the range when
 * they finish.
 */
namespace PowerTool {
using System;
using System.IO;

public class FileExport
{
	/// <summary>
	/// Options for one CSV export. visible is indexed by the (channel | field) code. timeIndex
	/// selects both a timeFactors entry and a timeFormats entry. currentIndex, powerIndex and
	/// voltIndex select a scale factor and a decimal format. fieldUnits is indexed by the
	/// valueFields slot (0..8), so it must follow the valueLabels order.
	/// </summary>
	public class WriteCSVFileParams {
		public string	fileName;
		/// <summary>
		/// Sample numbers at the hardware sample rate. sampleStart sets the first file offset and
		/// the first timestamp, and sampleEnd only bounds the time loop.
		/// </summary>
		public ulong	sampleStart;
		public ulong	sampleEnd;
		/// <summary>
		/// One observation in every granularity observations becomes a row. It is used as a
		/// modulus, so it must be at least 1.
		/// </summary>
		public UInt32	granularity;

		/// <summary>
		/// Indexed directly by channel | field codes, so it must be longer than the largest code in
		/// channels combined with valueFields.
		/// </summary>
		public bool[]	visible;

		public string	timeUnit;
		public int		timeIndex;
		public int		currentIndex;
		public int		voltIndex;
		public int		powerIndex;
		public string[] fieldUnits;
		};

	/// <summary>
	/// Seconds divided by the chosen factor give the display unit. For example, 2.5 s with index 1
	/// (0.001) becomes 2500, and with index 3 (60) it becomes about 0.0417.
	/// </summary>
	internal static double[] timeFactors = {1.0, 0.001, 0.000001, 60, 3600};
	
	/// <summary>
	/// Same export without a debug column.
	/// </summary>
	public static void
	WriteCSVFile(
			GlobalSetting g_setting,
			Device g_device,
			WriteCSVFileParams Params
			) {
		WriteCSVFile(g_setting, g_device, Params, null, null);
		}
	/// <summary>
	/// Writes one line per element using ToString, and a null element becomes an empty line. A
	/// failure to open the file in the constructor is outside the try and reaches the caller.
	/// Errors while writing only print a console message.
	/// </summary>
	public static void DebugCSVOut(string filename, System.Collections.ArrayList debugArray) {
		StreamWriter	sw;
		sw = new StreamWriter(filename);
		try {
			for (int i = 0; i <= debugArray.Count - 1; i++) {
				sw.Write(debugArray[i]?.ToString() + "\n");
				}
			sw.Close();
			}
		catch {
			System.Console.WriteLine("Can't write Debug output. Do you lack permissions to write that file?");
			}
		}

	/// <summary>
	/// Writes the header, then reads the source one observation at a time until end of file or the
	/// stop time. Each observation is scaled per field, merged with the previous one for min and
	/// max, and folded into per-channel accumulators. Only every granularity-th observation is
	/// printed as a row, and after each printed row the accumulators are reset.
	/// </summary>
	public static void
	WriteCSVFile(
			GlobalSetting g_setting,
			Device g_device,
			WriteCSVFileParams Params,
			string debugColumnName,
			int[] debugArray
			) {

// measurement mask and index mapping

		// fields = (channel << 8) | field, This is the canonical order to write
		// fields, so that a users CSV files will always be independent of data
		// adding.
		var valueShortForm = new ushort[] {
			(ushort)(g_setting.chanMain | g_setting.fieldMinPwr),
			(ushort)(g_setting.chanMain | g_setting.fieldAvgPwr),
			(ushort)(g_setting.chanMain | g_setting.fieldMaxPwr),
			(ushort)(g_setting.chanMain | g_setting.fieldMinCurr),
			(ushort)(g_setting.chanMain | g_setting.fieldAvgCurr),
			(ushort)(g_setting.chanMain | g_setting.fieldMaxCurr),
			(ushort)(g_setting.chanMain | g_setting.fieldMinVolt),
			(ushort)(g_setting.chanMain | g_setting.fieldAvgVolt),
			(ushort)(g_setting.chanMain | g_setting.fieldMaxVolt),

			(ushort)(g_setting.chanUSB | g_setting.fieldMinPwr),
			(ushort)(g_setting.chanUSB | g_setting.fieldAvgPwr),
			(ushort)(g_setting.chanUSB | g_setting.fieldMaxPwr),
			(ushort)(g_setting.chanUSB | g_setting.fieldMinCurr),
			(ushort)(g_setting.chanUSB | g_setting.fieldAvgCurr),
			(ushort)(g_setting.chanUSB | g_setting.fieldMaxCurr),
			(ushort)(g_setting.chanUSB | g_setting.fieldMinVolt),
			(ushort)(g_setting.chanUSB | g_setting.fieldAvgVolt),
			(ushort)(g_setting.chanUSB | g_setting.fieldMaxVolt),

			(ushort)(g_setting.chanAux | g_setting.fieldMinPwr),
			(ushort)(g_setting.chanAux | g_setting.fieldAvgPwr),
			(ushort)(g_setting.chanAux | g_setting.fieldMaxPwr),
			(ushort)(g_setting.chanAux | g_setting.fieldMinCurr),
			(ushort)(g_setting.chanAux | g_setting.fieldAvgCurr),
			(ushort)(g_setting.chanAux | g_setting.fieldMaxCurr),
			(ushort)(g_setting.chanAux | g_setting.fieldMinVolt),
			(ushort)(g_setting.chanAux | g_setting.fieldAvgVolt),
			(ushort)(g_setting.chanAux | g_setting.fieldMaxVolt),

			(ushort)(g_setting.chanMarker | g_setting.fieldMarker0),
			(ushort)(g_setting.chanMarker | g_setting.fieldMarker1),
			};
		// short form: index as countable list: 0..valueShortForm.GetLength(0)
		// in short form various channel/field combos are then referred by cscFileShortIndex[] (below)
		
		// build a mapping that simplifies short form indexing from channel/field
		System.Collections.Hashtable cscFileShortIndex = new System.Collections.Hashtable();
		// Maps each channel | field code to its position in valueShortForm, which is also its
		// position in the curVal and prevVal arrays. Keys are boxed ushort values, so lookups must
		// also pass a ushort (as scfIdx does). A boxed int would not match.
		for (int i = 0; i < valueShortForm.GetLength(0); i++)
			cscFileShortIndex[valueShortForm[i]] = i;

		// arrangement of CSV columns, channels arranged left to right, left channel is:
		UInt16[] channels = {
			g_setting.chanMain,
			g_setting.chanUSB,
			g_setting.chanAux,
			} ;
			
		// field names and labels
		var valueTitle = new string[] {
			"Main", "USB", "Aux"
			};
		// The order is three averages, then three minimums, then three maximums. The accumulator
		// code below relies on this: f < 3 sums, f < 6 takes the minimum, and the rest take the
		// maximum. valueLabels and fieldUnits run in parallel with it.
		var valueFields = new ushort[] {
			g_setting.fieldAvgCurr,
			g_setting.fieldAvgPwr,
			g_setting.fieldAvgVolt,
			
			g_setting.fieldMinCurr,
			g_setting.fieldMinPwr,
			g_setting.fieldMinVolt,
			
			g_setting.fieldMaxCurr,
			g_setting.fieldMaxPwr,
			g_setting.fieldMaxVolt,
			};
		// One label per valueFields slot. It is combined with the channel title in the header, for
		// example "USB Max Power".
		var valueLabels = new string[] {
			"Avg Current", "Avg Power", "Avg Voltage",
			"Min Current", "Min Power", "Min Voltage",
			"Max Current", "Max Power", "Max Voltage"
			};
		// Decimal places per time unit, parallel to timeFactors: seconds f4, milliseconds f2,
		// microseconds f0, minutes f6, hours f8.
		var timeFormats = new string[] {
			"f4", "f2", "f0", "f6", "f8",
			};
		// Decimal places by the unit chosen for the field: f6 for A, W and V, f3 for the milli
		// units and f0 for the micro units, so every unit keeps down to about 1 micro unit.
		var unitIndexFormats = new string[] {
			"f6", "f3", "f0"
			};
		// Index 0 is the base unit, 1 the milli unit and 2 the micro unit, as in unitIndexFormats.
		// Current and power use 0.001 at index 0 while voltage uses 1, so observations carry
		// current and power in thousandths and voltage in base units. For example, a current of
		// 250 prints as 0.25, 250 or 250000.
		var currentFactors = new double[] { .001, 1, 1000 };
		var powerFactors = new double[] { .001, 1, 1000 };
		// Voltage 3.3 becomes 3.3, 3300 or 3300000 for indices 0, 1 and 2.
		var voltFactors = new double[] { 1, 1000, 1000 * 1000 };

	// Accumulators carried across the rows that granularity hides, one per channel and valueFields slot.
	// Averages start at 0 and are summed. Minimums start at MaxValue and maximums at MinValue, so
	// the first real value always replaces them. They are reset after every written row.
	double[]	revertFactor = {
		
		0, 0, 0,
		double.MaxValue, double.MaxValue, double.MaxValue,
		double.MinValue, double.MinValue, double.MinValue,
		0, 0, 0,
		double.MaxValue, double.MaxValue, double.MaxValue,
		double.MinValue, double.MinValue, double.MinValue,
		0, 0, 0,
		double.MaxValue, double.MaxValue, double.MaxValue,
		double.MinValue, double.MinValue, double.MinValue
		};

// General end

		{
			// Local granularity is the software sample rate, not Params.granularity.
			int sampleRate = g_setting.hwSampleRate;
			int granularity = (int)g_setting.swSampleRate;
			// Raw points folded into one observation. For example, 5000 / 50 = 100. A software
			// rate of 0, or one above the hardware rate, gives 1.
			int chanSkip = Math.Max(1, granularity > 0 ? sampleRate / granularity : 1);

			// Opened outside the try, so a failure to create the file reaches the caller. Failures
			// after this point are caught and the file is closed at the end.
			StreamWriter sw = new StreamWriter(Params.fileName);
			try {
				// Header columns follow the same channels × valueFields order and the same visible
				// test as the data rows, so each header lines up with its values.
				sw.Write("Time (" + Params.timeUnit + ")");

				UInt16 scfIdx;
				// Example header cell: channel 0, slot 1 gives "Main Avg Power (" + fieldUnits[1]
				// + ")".
				for (UInt16 c = 0; c < channels.GetLength(0); c++) {
					for (UInt16 f = 0; f < valueFields.GetLength(0); f++) {
						scfIdx = (ushort)(channels[c] | valueFields[f]);
						if (Params.visible[scfIdx] == false)
							continue;
						sw.Write("," + valueTitle[c] +
									" " + valueLabels[f] +
									" (" + Params.fieldUnits[f] + ")");
						}
					}

		// debug column written if there's a debug column name
				if (debugColumnName != null) {
					sw.Write("," + debugColumnName);
					}

				scfIdx = (ushort)(g_setting.chanMarker | g_setting.fieldMarker0);
		
				sw.WriteLine();

		// current timestamp index
				double timeFactor = FileExport.timeFactors[Params.timeIndex];

		// set up conveniences
				g_setting.dataFile.ptReader.BaseStream.Position = 152;
				// Seeks the shared reader to a fixed header offset and reads consecutive 16-bit
				// words, the first for main. Each becomes 62.5 × word / 1,000,000 and is doubled
				// from hardware revision 2. For example, 48000 gives 3.0, then 6.0. These are the
				// voltages a point keeps when its voltage word is absent or belongs to another
				// channel.
				UInt16 mainCalMilliVolt = g_setting.dataFile.ptReader.ReadUInt16();
				float initMainVoltage = 62.5f * mainCalMilliVolt / 1000000f;
				if (g_device._statusPacket.hardwareRevision >= 2)
					initMainVoltage *= 2.0f;
				// The next word gives the USB starting voltage, scaled the same way.
				mainCalMilliVolt = g_setting.dataFile.ptReader.ReadUInt16();
				float initUsbVoltage = 62.5f * mainCalMilliVolt / 1000000f;
				if (g_device._statusPacket.hardwareRevision >= 2)
					initUsbVoltage *= 2.0f;
				mainCalMilliVolt = g_setting.dataFile.ptReader.ReadUInt16();
				// The aux starting voltage comes from the device status packet, not the file, and
				// is doubled only from hardware revision 3.
				float initAuxVoltage = 62.5f * g_device._statusPacket.auxVoltage / 1000000f;
				if (g_device._statusPacket.hardwareRevision >= 3)
					initAuxVoltage *= 2.0f;
		// starting file position
				long filePos = 0;
				// Byte offset of sample sampleStart. The header size and per-sample size depend on
				// the format, chosen by the file name's extension.
				if (g_setting.dataFile.FileName.EndsWith("pt4")) {
					filePos = DataFileOperator.Pt4SampleOffset() +
					(long)Params.sampleStart * DataFileOperator.Pt4SampleSize();
				} else {
					filePos = DataFileOperator.Pt5SampleOffset() +
					(long)Params.sampleStart * DataFileOperator.Pt5SampleSize();
										}

		// temporary state
				int writeIndex = 0;
				// Start and stop in display units. For example, sampleStart 10000 at 5000 Hz is 2
				// s, shown as 2000 when timeIndex is 1.
				var startTimeSec = (double)((double)Params.sampleStart / (ulong)sampleRate) / timeFactor;
				var stopTimeSec = (double)((double)Params.sampleEnd / (ulong)sampleRate) / timeFactor;
				double currTimeSec = startTimeSec;
				// prevVal uses the same order as valueShortForm. It is read only once firstPoint
				// is false, and by then it holds real merged values.
				CalibratedObs obs = new CalibratedObs();
				float[] prevVal = {
					obs.minMainPower, obs.avgMainPower, obs.maxMainPower,
					obs.minMainCurrent, obs.avgMainCurrent, obs.maxMainCurrent,
					obs.minMainVoltage, obs.avgMainVoltage, obs.maxMainVoltage,

					obs.minUsbPower, obs.avgUsbPower, obs.maxUsbPower,
					obs.minUsbCurrent, obs.avgUsbCurrent, obs.maxUsbCurrent,
					obs.minUsbVoltage, obs.avgUsbVoltage, obs.maxUsbVoltage,

					obs.minAuxPower, obs.avgAuxPower, obs.maxAuxPower,
					obs.minAuxCurrent, obs.avgAuxCurrent, obs.maxAuxCurrent,
					obs.minAuxVoltage, obs.avgAuxVoltage, obs.maxAuxVoltage,

					(obs.orMarker0 == true) ? 1 : 0,
					(obs.orMarker1 == true) ? 1 : 0,
					};
				// Suppresses the min and max merge with prevVal for the first real observation.
				bool firstPoint = true;
		// for sub-sample averaging
				int granCount = 0;
				// Re-checked on every pass to pick the pt4 or pt5 point reader.
				string path = g_setting.dataFile.FileName;
		// sample output

				while (filePos < g_setting.dataFile.ptReader.BaseStream.Length &&
						currTimeSec < stopTimeSec) {

					// Each pass folds chanSkip raw points into obs. The point readers advance
					// filePos by ref, and on a read error they set it to the stream length, which
					// ends this loop.
					if (path.EndsWith("pt4")) {

					GetPt4Point(ref filePos, chanSkip, ref obs, initMainVoltage, initUsbVoltage, initAuxVoltage, 
						g_device, g_setting);

					} else {

				GetPt5Point(ref filePos, chanSkip, ref obs, initMainVoltage, initUsbVoltage, initAuxVoltage, 
					g_device, g_setting);
					}

					// Counts every observation read, including empty or skipped ones, so hiding
					// stays in step with the file.
					granCount++;

					bool hide = false;
					// With granularity 3, observations 1, 4, 7 and so on are printed and 2, 3, 5,
					// 6 are hidden. Hidden ones still update the accumulators, so the next printed
					// row's min and max cover them.
					if (granCount != 1 && ((granCount-1) % Params.granularity) != 0 ) {
						hide = true;
						}

					// An observation with no points read produces no row. The reset below still
					// runs if this observation is not hidden.
					if (obs.sampleCount > 0) {
						
						// Computed before writeIndex grows, so the first row is stamped at
						// startTimeSec. For example, chanSkip 100 at 5000 Hz and writeIndex 3
						// gives 0.06 s after the start, divided by timeFactor.
						currTimeSec = startTimeSec + ((double)(writeIndex * chanSkip) / sampleRate) / timeFactor;
						
						writeIndex++;
						// Observations whose average main current exceeds 1e20 in magnitude are
						// dropped after writeIndex advances. Time moves on, while prevVal,
						// firstPoint and the accumulators stay as they were.
						if (Math.Abs(obs.avgMainCurrent) > 1e20)
							continue;
						
						float[] curVal = { obs.minMainPower, obs.avgMainPower, obs.maxMainPower,
							obs.minMainCurrent, obs.avgMainCurrent, obs.maxMainCurrent,
							obs.minMainVoltage, obs.avgMainVoltage, obs.maxMainVoltage,

							obs.minUsbPower, obs.avgUsbPower, obs.maxUsbPower,
							obs.minUsbCurrent, obs.avgUsbCurrent, obs.maxUsbCurrent,
							obs.minUsbVoltage, obs.avgUsbVoltage, obs.maxUsbVoltage,

							obs.minAuxPower, obs.avgAuxPower, obs.maxAuxPower,
							obs.minAuxCurrent, obs.avgAuxCurrent, obs.maxAuxCurrent,
							obs.minAuxVoltage, obs.avgAuxVoltage, obs.maxAuxVoltage,

							
							(obs.orMarker0 == true) ? 1 : 0,
							(obs.orMarker1 == true) ? 1 : 0,
						};

						// Invariant culture keeps '.' as the decimal point whatever the system
						// locale.
						if (hide == false)
							sw.Write("" + currTimeSec.ToString(timeFormats[Params.timeIndex],
								System.Globalization.CultureInfo.InvariantCulture));

						// Same channel and field order as the header, so the row's cells match its
						// columns.
						for (UInt16 c = 0; c < channels.GetLength(0); c++) {
							for (UInt16 f = 0; f < valueFields.GetLength(0); f++) {
								scfIdx = (ushort)(channels[c] | valueFields[f]);

								if (Params.visible[scfIdx] == false)
									continue;

								// Position of this field in curVal and prevVal.
								int shortIdx = (int)cscFileShortIndex[scfIdx];

								// From the second observation on, each max field becomes the
								// larger of this value and prevVal, and each min field the
								// smaller. Because prevVal holds the previous merged array, the
								// merge carries forward from one observation to the next. Average
								// fields are left as read.
								if (firstPoint == false) {
									if ((valueFields[f] & g_setting.fieldMaxMask) != 0)
										curVal[shortIdx] =
											Math.Max(	curVal[shortIdx],
														prevVal[shortIdx]);
							if ((valueFields[f] & g_setting.fieldMinMask) != 0)
								curVal[shortIdx] =
												Math.Min(	curVal[shortIdx],
															prevVal[shortIdx]);
						}
								
					// Chosen by which measurement mask the field code carries. A field matching
					// none of them keeps a factor of 1.
					double factor =
						((valueFields[f] & g_setting.fieldCurrMask) != 0)
								? currentFactors[Params.currentIndex]
						: ((valueFields[f] & g_setting.fieldPwrMask) != 0)
								? powerFactors[Params.powerIndex]
						: ((valueFields[f] & g_setting.fieldVoltMask) != 0)
								? voltFactors[Params.voltIndex]
								: 1;

					double calValue = factor * curVal[shortIdx];

					// Accumulator slot is c × 9 + f. For example, Aux (c = 2) Max Power (f = 7)
					// uses slot 25. Averages are summed, minimums keep the lowest value and
					// maximums keep the highest.
					if (f < 3) {
						revertFactor[c * valueFields.Length + f] += calValue;
					} else if (f < 6) { // min
						if (calValue < revertFactor[c * valueFields.Length + f])
							revertFactor[c * valueFields.Length + f] = calValue;
					} else { // max
						if (calValue > revertFactor[c * valueFields.Length + f])
							revertFactor[c * valueFields.Length + f] = calValue;
					}
					
					if (hide == false) {
					// Min and max columns print the accumulated extreme since the last printed
					// row. Average columns print this observation's own scaled value.
					if (f >= 3)
						calValue = revertFactor[c * valueFields.Length + f];

					// Rounding to 4 places comes before formatting, so f6 output ends in two
					// zeros. For example, 0.1234567 becomes "0.123500".
					calValue =
					Math.Round(calValue, 4);

					// A field that is neither current nor power takes the voltage unit's format
					// index.
					string uif = unitIndexFormats[((valueFields[f] & g_setting.fieldCurrMask) != 0) ? Params.currentIndex
						: ((valueFields[f] & g_setting.fieldPwrMask) != 0) ? Params.powerIndex : Params.voltIndex];
									sw.Write("," + calValue.ToString(uif,
								System.Globalization.CultureInfo.InvariantCulture));
									}
							}
							}
						scfIdx = (ushort)(g_setting.chanMarker | g_setting.fieldMarker0);
							if (hide == false)
								sw.WriteLine();
						// curVal is a new array on every observation, so keeping its reference
						// does not alias the next one.
						prevVal = curVal;
						firstPoint = false;
						}
						// Resets after every printed observation, so the next printed row's min
						// and max start fresh.
						if (hide == false) {
							revertFactor = new double[] { 0,0,0,
								double.MaxValue,double.MaxValue,double.MaxValue,
								double.MinValue,double.MinValue,double.MinValue,
								0,0,0,
								double.MaxValue,double.MaxValue,double.MaxValue,
								double.MinValue,double.MinValue,double.MinValue,
								0,0,0,
								double.MaxValue,double.MaxValue,double.MaxValue,
								double.MinValue,double.MinValue,double.MinValue };
							}
					}

			} catch (Exception) {
			}
			// Runs after any caught exception as well, so a failed export still leaves the rows
			// written so far.
			sw.Close();
			}

		} // method end

	/// <summary>
	/// Reads pointsPerSample raw pt5 points starting at filePos and folds them into obs: min, max
	/// and an average for each channel, plus OR and AND of the markers. If any point holds an
	/// out-of-band value, obs is marked missing. Read errors are swallowed, so a short file yields
	/// whatever was gathered so far and filePos moves to the end of the file.
	/// </summary>
	static void
	GetPt5Point(
			ref long filePos,
			int pointsPerSample,
			ref CalibratedObs obs,
			float initMainVoltage,
			float initUsbVoltage,
			float initAuxVoltage,
			Device g_device,
			GlobalSetting g_setting
			) {

		// Starts each observation from zeroed values, so a reader that returns early leaves
		// sampleCount at 0.
		ZeroCalObs(ref obs);

		if (pointsPerSample <= 0)
			return;

		// Set by any out-of-band word in any point. The whole observation is then replaced by
		// MissingCalObs, whatever else was read.
		bool bMissing = false;
		UInt16 sampleSize = DataFileOperator.Pt5SampleSize();

		try {
		// set position ?
			if (g_setting.dataFile.ptReader.BaseStream.Position != filePos)
				g_setting.dataFile.ptReader.BaseStream.Position = filePos;

	 			// In this format the device decides which channel the voltage word belongs to.
	 			Channel voltageChannel = g_device._voltChannel;
				bool bFirstSample = true;
				// endPos is the byte just past the current point. A missing value jumps the reader
				// there, so the remaining words of that point are skipped and the next point
				// starts on a boundary. It moves forward by one point on every pass of the loop.
				long endPos = (filePos +
					sampleSize);
				// Each point holds, in order, a 4-byte current per captured channel and then a
				// 16-bit voltage-and-marker word.
				for (int i = 0; i < pointsPerSample; i++, endPos += sampleSize) {

					if ((g_setting.captureDataMask & g_setting.chanMain) != 0) {
						// Signed 32-bit current word. For example, 1500 becomes 1.5.
						int x = g_setting.dataFile.ptReader.ReadInt32();
						filePos += 4;
						if (x == 32769) { // out-of-band value
							bMissing = true;	// set missing flag
							g_setting.dataFile.ptReader.BaseStream.Position = filePos = endPos;
							continue;
							}
						// insert ADC to mA factor here
						float	y = x / 1000.0f;
						// The first complete point sets min, average and max together. Later
						// points update min and max, while average is a running sum divided at the
						// end.
						if (bFirstSample == true) {
							obs.minMainCurrent = obs.avgMainCurrent = obs.maxMainCurrent = y;
							}
						else 	{
							obs.minMainCurrent = Math.Min(obs.minMainCurrent, y);
							obs.avgMainCurrent += y;
							obs.maxMainCurrent = Math.Max(obs.maxMainCurrent, y);
							}
						}

					if ((g_setting.captureDataMask & g_setting.chanUSB) != 0) {
						int x = g_setting.dataFile.ptReader.ReadInt32();
						filePos += 4;
						if (x == 32769) { // out-of-band value
							bMissing = true;	// set missing flag
							g_setting.dataFile.ptReader.BaseStream.Position = filePos = endPos;
							continue;
							}
						// insert ADC to mA factor here
						float	y = x / 1000.0f;
						if (bFirstSample == true) {
							obs.minUsbCurrent = obs.avgUsbCurrent = obs.maxUsbCurrent = y;
							}
						else 	{
							obs.minUsbCurrent = Math.Min(obs.minUsbCurrent, y);
							obs.avgUsbCurrent += y;
							obs.maxUsbCurrent = Math.Max(obs.maxUsbCurrent, y);
							}
						}

					if ((g_setting.captureDataMask & g_setting.chanAux) != 0) {
						int x = g_setting.dataFile.ptReader.ReadInt32();
						filePos += 4;
						if (x == 32769) { // out-of-band value
							bMissing = true;	// set missing flag
							g_setting.dataFile.ptReader.BaseStream.Position = filePos = endPos;
							continue;
							}
						// insert ADC to mA factor here
						float	y = x / 1000.0f;
						if (bFirstSample == true) {
							obs.minAuxCurrent = obs.avgAuxCurrent = obs.maxAuxCurrent = y;
							}
						else 	{
							obs.minAuxCurrent = Math.Min(obs.minAuxCurrent, y);
							obs.avgAuxCurrent += y;
							obs.maxAuxCurrent = Math.Max(obs.maxAuxCurrent, y);
							}
						}

				// voltages taken from last sample
					float	mainV = initMainVoltage;
					float	usbV = initUsbVoltage;
					float	auxV = initAuxVoltage;

			// All the channels now:
			if ((g_setting.captureDataMask & g_setting.chanMarker) != 0 ||
				(g_setting.captureDataMask & g_setting.fieldVoltMask) != 0
				) {
						UInt16 x = g_setting.dataFile.ptReader.ReadUInt16();
						filePos += 2;
						if (x == 65535) { // out-of-band value
							bMissing = true;	// set missing flag
							g_setting.dataFile.ptReader.BaseStream.Position = filePos = endPos;
							continue;
							}
						
						// The two low bits are markers and are cleared before scaling. For
						// example, 0x3E81 gives marker0 true, marker1 false, and a value of
						// 0x3E80.
						bool marker0 = ((x & 0x0001) != 0);
						bool marker1 = ((x & 0x0002) != 0);
						x &= 0xfffc;

						// OR holds if any point in the observation had the marker, and AND holds
						// only if every point had it.
						if (bFirstSample == true)
							obs.orMarker0 = obs.andMarker0 = marker0;
						else {
							obs.orMarker0 |= marker0;
							obs.andMarker0 &= marker0;
							}
						if (bFirstSample == true)
							obs.orMarker1 = obs.andMarker1 = marker1;
						else {
							obs.orMarker1 |= marker1;
							obs.andMarker1 &= marker1;
							}

						// For example, 16000 gives 1.0. Main and USB then multiply by 8 from
						// hardware revision 2, and aux by 2 from revision 3.
						float	v = (x * 62.5f) / 1000000.0f;
						switch (voltageChannel) {
							case Channel.Main:
								if (g_device._statusPacket.hardwareRevision >= 2)
									v *= 8f;
								// insert ADC to V factor here
								mainV = v;
								// Adds 4.095875 when that brings the reading closer to the
								// selection's average main voltage. For example, with an average
								// of 8.0 and a reading of 3.95, the gap 4.05 is larger than 0.046,
								// so the reading becomes 8.045875.
								if (g_setting.convertVoltage && g_setting.voutEnable &&
									// not clipped voltage
									(x <= 32767) && g_setting.vout > 4.0) {

									// workaround for LPC8x gain change
									float	SmallerGain = 4.095875f;
									// Uses the selection totals in g_setting. The binary writers
									// overwrite selectionData.sampleCount, which changes this
									// average.
									ulong	actualCount = g_setting.selectionData.sampleCount -
										g_setting.selectionData.missingCount;
									float aveMainVSel = (
										float)(g_setting.selectionData.sumMainVoltage /
										// ulong division by zero check to be safe!
										Math.Max(1, actualCount));
									if (Math.Abs(aveMainVSel - mainV) >
										Math.Abs(aveMainVSel - (mainV + SmallerGain)))
										mainV += SmallerGain;
									}
								break;
							case Channel.USB:
								if (g_device._statusPacket.hardwareRevision >= 2)
									v *= 8f;
								// insert ADC to V factor here
								usbV = v;
								break;
							case Channel.Aux:
								if (g_device._statusPacket.hardwareRevision >= 3)
									v *= 2;
								// insert ADC to V factor here
								auxV = v;
								break;
							default:
								break;
							}	// switch (voltchan)
						}	// if (bufferIndex for v)
					// All three channels' voltages are folded for every point, so uncaptured
					// channels average their starting values.
					if (bFirstSample == true) {
						obs.minMainVoltage = obs.avgMainVoltage = obs.maxMainVoltage = mainV;
						obs.minUsbVoltage = obs.avgUsbVoltage = obs.maxUsbVoltage = usbV;
						obs.minAuxVoltage = obs.avgAuxVoltage = obs.maxAuxVoltage = auxV;
						}
					else {
						obs.minMainVoltage = Math.Min(obs.minMainVoltage, mainV);
						obs.avgMainVoltage += mainV;
						obs.maxMainVoltage = Math.Max(obs.maxMainVoltage, mainV);

						obs.minUsbVoltage = Math.Min(obs.minUsbVoltage, usbV);
						obs.avgUsbVoltage += usbV;
						obs.maxUsbVoltage = Math.Max(obs.maxUsbVoltage, usbV);

						obs.minAuxVoltage = Math.Min(obs.minAuxVoltage, auxV);
						obs.avgAuxVoltage += auxV;
						obs.maxAuxVoltage = Math.Max(obs.maxAuxVoltage, auxV);
						}

					// Count samples
					obs.sampleCount++;
					bFirstSample = false;
					}
			}	// try
		catch {
			// Moving filePos to the stream length makes the caller's while loop stop after this
			// observation.
			filePos = g_setting.dataFile.ptReader.BaseStream.Length;
			}	// catch

		if (bMissing == true) {
			MissingCalObs(ref obs);
			return;
			}

			// Averages are the sums divided by sampleCount. Power is computed per statistic, for
			// example min power = min current × min voltage. Channels that were not captured keep
			// the power values from ZeroCalObs.
			if (Math.Abs(obs.avgMainCurrent) < 1e20 && obs.sampleCount > 0) {
				obs.avgMainVoltage /= obs.sampleCount;
				obs.avgUsbVoltage /= obs.sampleCount;
				obs.avgAuxVoltage /= obs.sampleCount;
				if ((g_setting.captureDataMask & g_setting.chanMain) != 0) {
					obs.avgMainCurrent /= obs.sampleCount;
					obs.minMainPower = obs.minMainCurrent * obs.minMainVoltage;
					obs.avgMainPower = obs.avgMainCurrent * obs.avgMainVoltage;
					obs.maxMainPower = obs.maxMainCurrent * obs.maxMainVoltage;
					}
				if ((g_setting.captureDataMask & g_setting.chanUSB) != 0) {
					obs.avgUsbCurrent /= obs.sampleCount;
					obs.minUsbPower = obs.minUsbCurrent * obs.minUsbVoltage;
					obs.avgUsbPower = obs.avgUsbCurrent * obs.avgUsbVoltage;
					obs.maxUsbPower = obs.maxUsbCurrent * obs.maxUsbVoltage;
					}
				if ((g_setting.captureDataMask & g_setting.chanAux) != 0) {
					obs.avgAuxCurrent /= obs.sampleCount;
					obs.minAuxPower = obs.minAuxCurrent * obs.minAuxVoltage;
					obs.avgAuxPower = obs.avgAuxCurrent * obs.avgAuxVoltage;
					obs.maxAuxPower = obs.maxAuxCurrent * obs.maxAuxVoltage;
					}
				}
		}

		/// <summary>
		/// Reads pt4 points the same way GetPt5Point reads pt5 points. The differences: currents
		/// are signed 16-bit words whose low bit is a range flag, the voltage channel comes from
		/// the status LEDs, and main and USB voltages are doubled rather than multiplied by 8 from
		/// revision 2.
		/// </summary>
		static void
		GetPt4Point(
				ref long filePos,
				int pointsPerSample,
				ref CalibratedObs obs,
				float initMainVoltage,
				float initUsbVoltage,
				float initAuxVoltage,
				Device g_device,
				GlobalSetting g_setting
				) {

			ZeroCalObs(ref obs);

			if (pointsPerSample <= 0)
				return;

		bool bMissing = false;
		UInt16 sampleSize = DataFileOperator.Pt4SampleSize();

		try {
		// set position ?
			if (g_setting.dataFile.ptReader.BaseStream.Position != filePos)
			g_setting.dataFile.ptReader.BaseStream.Position = filePos;

 			// LED bit value 8 sends the voltage word to Aux, otherwise to Main. USB is never
 			// chosen here, so USB voltage always keeps its starting value.
 			Channel voltageChannel = (g_device._statusPacket.leds & 8) != 0 ?
									Channel.Aux : Channel.Main;
			bool bFirstSample = true;
			// Byte just past the current point. A missing word jumps the reader here so the next
			// point starts on its boundary.
			long endPos = (filePos +
				sampleSize);

			for (int i = 0; i < pointsPerSample; i++, endPos += sampleSize) {

					if ((g_setting.captureDataMask & g_setting.chanMain) != 0) {
						Int16 x = g_setting.dataFile.ptReader.ReadInt16();
						filePos += 2;
						if (x == -32767) { // -32767 is out-of-band value
							g_setting.dataFile.ptReader.BaseStream.Position = filePos = endPos;
							bMissing = true;	// set missing flag
							continue;
							}
						// The low bit flags the higher range and is cleared before scaling. For
						// example, 2001 gives range250, a value of 2000 and a current of 2.0 × 250
						// = 500.
						bool	range250 = ((x & 0x0001) != 0);
						x &= unchecked((short)~0x0001);
						// insert ADC to mA factor here
						float	y = x / 1000.0f;
						if (range250 == true)
							y *= 250;
						if (bFirstSample == true) {
							obs.minMainCurrent = obs.avgMainCurrent = obs.maxMainCurrent = y;
							}
						else 	{
							obs.minMainCurrent = Math.Min(obs.minMainCurrent, y);
							obs.avgMainCurrent += y;
							obs.maxMainCurrent = Math.Max(obs.maxMainCurrent, y);
							}
						}

					if ((g_setting.captureDataMask & g_setting.chanUSB) != 0) {
						Int16 x = g_setting.dataFile.ptReader.ReadInt16();
						filePos += 2;
						if (x == -32767) { // out-of-band value
							bMissing = true;	// set missing flag
							g_setting.dataFile.ptReader.BaseStream.Position = filePos = endPos;
							continue;
							}
						bool	range250 = ((x & 0x0001) != 0);
						x &= unchecked((short)~0x0001);
						// insert ADC to mA factor here
						float	y = x / 1000.0f;
						if (range250 == true)
							y *= 250;
						if (bFirstSample == true) {
							obs.minUsbCurrent = obs.avgUsbCurrent = obs.maxUsbCurrent = y;
							}
						else 	{
							obs.minUsbCurrent = Math.Min(obs.minUsbCurrent, y);
							obs.avgUsbCurrent += y;
							obs.maxUsbCurrent = Math.Max(obs.maxUsbCurrent, y);
							}
						}

					if ((g_setting.captureDataMask & g_setting.chanAux) != 0) {
						Int16 x = g_setting.dataFile.ptReader.ReadInt16();
						filePos += 2;
						if (x == -32767) { // out-of-band value
							bMissing = true;	// set missing flag
							g_setting.dataFile.ptReader.BaseStream.Position = filePos = endPos;
							continue;
							}
						bool	range250 = ((x & 0x0001) != 0);
						x &= unchecked((short)~0x0001);
						// insert ADC to mA factor here
						float	y = x / 1000.0f;
						if (range250 == true)
							y *= 250;
						if (bFirstSample == true) {
							obs.minAuxCurrent = obs.avgAuxCurrent = obs.maxAuxCurrent = y;
							}
						else 	{
							obs.minAuxCurrent = Math.Min(obs.minAuxCurrent, y);
							obs.avgAuxCurrent += y;
							obs.maxAuxCurrent = Math.Max(obs.maxAuxCurrent, y);
							}
						}

					// voltages taken from last sample
					float	mainV = initMainVoltage;
					float	usbV = initUsbVoltage;
					float	auxV = initAuxVoltage;

			// All the channels now:
			if ((g_setting.captureDataMask & g_setting.chanMarker) != 0 ||
				(g_setting.captureDataMask & g_setting.fieldVoltMask) != 0
				) {
						// Same voltage-and-marker word as in pt5, 65535 when missing.
						UInt16 x = g_setting.dataFile.ptReader.ReadUInt16();
						filePos += 2;
						if (x == 65535) { // out-of-band value
							bMissing = true;	// set missing flag
							g_setting.dataFile.ptReader.BaseStream.Position = filePos = endPos;
							continue;
							}
						
						bool marker0 = ((x & 0x0001) != 0);
						bool marker1 = ((x & 0x0002) != 0);
						x &= 0xfffc;

						if (bFirstSample == true)
							obs.orMarker0 = obs.andMarker0 = marker0;
						else {
							obs.orMarker0 |= marker0;
							obs.andMarker0 &= marker0;
							}
						if (bFirstSample == true)
							obs.orMarker1 = obs.andMarker1 = marker1;
						else {
							obs.orMarker1 |= marker1;
							obs.andMarker1 &= marker1;
							}

						// For example, 16000 gives 1.0, doubled to 2.0 on main from hardware
						// revision 2.
						float	v = (x * 62.5f) / 1000000.0f;
						switch (voltageChannel) {
							case Channel.Main:
								if (g_device._statusPacket.hardwareRevision >= 2)
									v *= 2f;
								// insert ADC to V factor here
								mainV = v;
								if (g_setting.convertVoltage && g_setting.voutEnable &&
									// not clipped voltage
									(x <= 32767) && g_setting.vout > 4.0) {

									// workaround for LPC8x gain change
									float	SmallerGain = 4.095875f;
									ulong	actualCount = g_setting.selectionData.sampleCount -
										g_setting.selectionData.missingCount;
									float aveMainVSel = (
										float)(g_setting.selectionData.sumMainVoltage /
										// ulong division by zero check to be safe!
										Math.Max(1, actualCount));
									if (Math.Abs(aveMainVSel - mainV) >
										Math.Abs(aveMainVSel - (mainV + SmallerGain)))
										mainV += SmallerGain;
									}
								break;
							case Channel.USB:
								if (g_device._statusPacket.hardwareRevision >= 2)
									v *= 2f;
								// insert ADC to V factor here
								usbV = v;
								break;
							case Channel.Aux:
								if (g_device._statusPacket.hardwareRevision >= 3)
									v *= 2;
								// insert ADC to V factor here
								auxV = v;
								break;
							default:
								break;
							}	// switch (voltchan)
						}	// if (bufferIndex for v)
					if (bFirstSample == true) {
						obs.minMainVoltage = obs.avgMainVoltage = obs.maxMainVoltage = mainV;
						obs.minUsbVoltage = obs.avgUsbVoltage = obs.maxUsbVoltage = usbV;
						obs.minAuxVoltage = obs.avgAuxVoltage = obs.maxAuxVoltage = auxV;
						}
					else {
						obs.minMainVoltage = Math.Min(obs.minMainVoltage, mainV);
						obs.avgMainVoltage += mainV;
						obs.maxMainVoltage = Math.Max(obs.maxMainVoltage, mainV);

						obs.minUsbVoltage = Math.Min(obs.minUsbVoltage, usbV);
						obs.avgUsbVoltage += usbV;
						obs.maxUsbVoltage = Math.Max(obs.maxUsbVoltage, usbV);

						obs.minAuxVoltage = Math.Min(obs.minAuxVoltage, auxV);
						obs.avgAuxVoltage += auxV;
						obs.maxAuxVoltage = Math.Max(obs.maxAuxVoltage, auxV);
						}

					// Count samples
					obs.sampleCount++;
					bFirstSample = false;
					}
			}	// try
		catch {
			// Ends the caller's loop after this observation, as in GetPt5Point.
			filePos = g_setting.dataFile.ptReader.BaseStream.Length;
			}	// catch

		if (bMissing == true) {
			MissingCalObs(ref obs);
			return;
			}

			// Same averaging and per-statistic power as in GetPt5Point.
			if (Math.Abs(obs.avgMainCurrent) < 1e20 && obs.sampleCount > 0) {
				obs.avgMainVoltage /= obs.sampleCount;
				obs.avgUsbVoltage /= obs.sampleCount;
				obs.avgAuxVoltage /= obs.sampleCount;
				if ((g_setting.captureDataMask & g_setting.chanMain) != 0) {
					obs.avgMainCurrent /= obs.sampleCount;
					obs.minMainPower = obs.minMainCurrent * obs.minMainVoltage;
					obs.avgMainPower = obs.avgMainCurrent * obs.avgMainVoltage;
					obs.maxMainPower = obs.maxMainCurrent * obs.maxMainVoltage;
					}
				if ((g_setting.captureDataMask & g_setting.chanUSB) != 0) {
					obs.avgUsbCurrent /= obs.sampleCount;
					obs.minUsbPower = obs.minUsbCurrent * obs.minUsbVoltage;
					obs.avgUsbPower = obs.avgUsbCurrent * obs.avgUsbVoltage;
					obs.maxUsbPower = obs.maxUsbCurrent * obs.maxUsbVoltage;
					}
				if ((g_setting.captureDataMask & g_setting.chanAux) != 0) {
					obs.avgAuxCurrent /= obs.sampleCount;
					obs.minAuxPower = obs.minAuxCurrent * obs.minAuxVoltage;
					obs.avgAuxPower = obs.avgAuxCurrent * obs.avgAuxVoltage;
					obs.maxAuxPower = obs.maxAuxCurrent * obs.maxAuxVoltage;
					}
				}
			}

		/// <summary>
		/// Clears obs before each observation is gathered.
		/// </summary>
		static void
		ZeroCalObs(
				ref CalibratedObs obs
				) {
				obs.SetZero();
				}
				
		/// <summary>
		/// Marks obs as missing.
		/// </summary>
		static void
		MissingCalObs(
				ref CalibratedObs obs
				) {
				obs.SetMissing(1);
				}

	/// <summary>
	/// Writes a pt4 file holding samples sampleStart up to sampleEnd. The config section is copied
	/// from the source with the new count, a capture time moved forward by the start offset and a
	/// padded version string. Samples follow, then the counts and per-channel sums are patched in.
	/// The source may be pt4 or pt5, and any exception is printed and ends the write.
	/// </summary>
	public static void WritePT4File(
			string fileName,
			ulong sampleStart,
			ulong sampleEnd,
			GlobalSetting g_setting
			) {
		try {
			using (var writer = new BinaryWriter(File.Open(fileName,
					FileMode.Create, FileAccess.ReadWrite,
					FileShare.ReadWrite))) {
				PowerToolBinData configSection;
				configSection = new PowerToolBinData();
				g_setting.dataFile.ReadConfigSectionPt4(
					ref configSection);

				// Unsigned subtraction. A sampleEnd below sampleStart wraps, and writeRemaining
				// below then starts negative, so no samples are copied.
				configSection.totalCount = sampleEnd - sampleStart;
				var captureDate = DateTime.FromBinary(configSection.captureDate);
				// Start offset in seconds, counted at the hardware sample rate.
				var offset = (double)sampleStart / g_setting.hwSampleRate;
				var adjustedCaptureTime = captureDate.AddSeconds(offset);

				configSection.captureDate = adjustedCaptureTime.ToBinary();
				PowerToolVersion version = g_setting.dataFile.GetFileVersion();
				// Padded with spaces to at least 9 characters.
				configSection.swVersion = version.ToString().PadRight(9, (Char)' ');

				g_setting.dataFile.WriteConfigSectionPt4(
					writer, ref configSection);

				// Flushes before the stream is repositioned for the samples.
				writer.Flush();

				var sampleSize = (Int32)DataFileOperator.Pt4SampleSize();
				double mainPwrSum = 0, usbPwrSum = 0, auxPwrSum = 0;
				long writeRemaining = (long)configSection.totalCount;

				long readPosition = DataFileOperator.Pt4SampleOffset() +
					(long)sampleStart *
					sampleSize;
				
				// Sample copy and trailer run only for a positive sample size.
				if (sampleSize > 0) {
					g_setting.dataFile.ptReader.BaseStream.Position = readPosition;
					// Samples go right after the header region, at the format's sample offset.
					writer.BaseStream.Position = (long)DataFileOperator.Pt4SampleOffset();

				long sampleNumber = (long)sampleStart;

				DataFileOperator.Sample sample = new DataFileOperator.Sample();
				DataFileOperator.PT4Sample samplex = new DataFileOperator.PT4Sample();

				// accumulate sums by capture channel

				ulong sampleCount = 0;
				ulong missingCount = 0;

				double mainVoltSum = 0;
				double mainCurrSum = 0;
				double usbVoltSum = 0;
				double usbCurrSum = 0;
				double auxVoltSum = 0;
				double auxCurrSum = 0;

				// Runs exactly totalCount times, once per sample in the range.
				while (writeRemaining-- > 0) {
					try {
						// The reader is chosen by the source file's extension and fills both the
						// decoded sample and its raw pt4 words.
						if (g_setting.dataFile.FileName.EndsWith("pt4")) {
							g_setting.dataFile.GetPt4Sample(sampleNumber++,
								true /* bounds check */, ref sample,
								ref samplex);
						} else {
							g_setting.dataFile.GetSample(sampleNumber++,
								true /* bounds check */, ref sample,
								ref samplex);
						}

						// Counted before any write, so a sample that hits EndOfStreamException is
						// still counted.
						sampleCount++;
						if (sample.missing == true) {
							++missingCount;
							// A missing sample is written as out-of-band current words followed by
							// 65535. For example, with a sample size of 6 that is two Int16 -32767
							// words plus one 65535 word.
							for (int k = 0; k < (sampleSize - 2) / 2; k++)
								writer.Write((Int16)(-32767));
							writer.Write((UInt16)65535);
							} else {
								// Present channels add voltage, current and voltage × current to
								// the sums and write their raw current word. The voltage word
								// follows.
								if (sample.mainPresent == true) {
								mainVoltSum += sample.mainVoltage;
								mainCurrSum += sample.mainCurrent;
								mainPwrSum += sample.mainVoltage * sample.mainCurrent;
								writer.Write(samplex.mainCurrent);
							}

									if (sample.usbPresent == true) {
								usbVoltSum += sample.usbVoltage;
								usbCurrSum += sample.usbCurrent;
								usbPwrSum += sample.usbVoltage * sample.usbCurrent;
								writer.Write(samplex.USBCurrent);
							}

									if (sample.auxPresent == true) {
								auxVoltSum += sample.auxVoltage;
								auxCurrSum += sample.auxCurrent;
								auxPwrSum += sample.auxVoltage * sample.auxCurrent;
								writer.Write(samplex.AuxCurrent);
							}
								writer.Write(samplex.Voltage);
						}	// of non-missing sample else

							// Advances the shared reader by one sample.
							g_setting.dataFile.ptReader.ReadBytes(sampleSize);
					} catch (EndOfStreamException) {
						// Silently eat alignment errors -- we
						// don't want to fail at the last sample!
					}
				}

		// finish writing trailer
					writer.BaseStream.Position = 136;
					// Sample count is written at two fixed header offsets. The second is followed
					// by the missing count and nine sums, voltage, current and power for main, USB
					// and aux, narrowed to Single.
					writer.Write(sampleCount);
					writer.BaseStream.Position = 160;
					writer.Write(sampleCount);

					writer.Write(missingCount);
					writer.Write((Single)mainVoltSum);
					writer.Write((Single)mainCurrSum);
					writer.Write((Single)mainPwrSum);

					writer.Write((Single)usbVoltSum);
					writer.Write((Single)usbCurrSum);
					writer.Write((Single)usbPwrSum);

					writer.Write((Single)auxVoltSum);
					writer.Write((Single)auxCurrSum);
					writer.Write((Single)auxPwrSum);
				}
				writer.Flush();

				// Puts the shared reader back at the start of the exported range.
				g_setting.dataFile.ptReader.BaseStream.Position = readPosition;

				// Later voltage averaging in the point readers reads this count.
				g_setting.selectionData.sampleCount =
					configSection.totalCount;
		} // end big using

			} catch (Exception e) {
				Console.WriteLine (e.Message);
			}
		}


		/// <summary>
		/// Same as WritePT4File but writes a pt5 file. Samples from a pt4 source are converted with
		/// ConvertSamplePt4toPt5, and those from a pt5 source are copied as raw bytes from the
		/// shared reader. Missing samples are only counted, and any exception ends the write
		/// without a message.
		/// </summary>
		public static void WritePT5File(
				string fileName,
				ulong sampleStart,
				ulong sampleEnd,
				GlobalSetting g_setting
				) {
			try {
				using (var writer = new BinaryWriter(File.Open
						(fileName, FileMode.Create, FileAccess.ReadWrite,
						FileShare.ReadWrite))) {
					PowerToolBinData configSection;
					configSection = new PowerToolBinData();
					g_setting.dataFile.ReadConfigSectionPt5(
						ref configSection);

					// Unsigned subtraction, as in WritePT4File.
					configSection.totalCount = sampleEnd - sampleStart;
					var captureDate = DateTime.FromBinary(configSection.captureDate);
					var offset = (double)sampleStart / g_setting.hwSampleRate;
					var adjustedCaptureTime = captureDate.AddSeconds(offset);

					configSection.captureDate = adjustedCaptureTime.ToBinary();
					PowerToolVersion version =
						g_setting.dataFile.GetFileVersion();
					configSection.swVersion = version.ToString().PadRight(9, (Char)' ');

				g_setting.dataFile.WriteConfigSectionPt5(
					writer, ref configSection);
				writer.Flush();
				
				var sampleSize = (Int32)DataFileOperator.Pt5SampleSize();
				double mainPwrSum = 0, usbPwrSum = 0, auxPwrSum = 0;
				long writeRemaining = (long)configSection.totalCount;

				long readPosition = DataFileOperator.Pt5SampleOffset() +
					(long)sampleStart *
					sampleSize;
				
				if (sampleSize > 0) {
					g_setting.dataFile.ptReader.BaseStream.Position = readPosition;
					writer.BaseStream.Position = (long)DataFileOperator.Pt5SampleOffset();

				long sampleNumber = (long)sampleStart;

				DataFileOperator.Sample sample = new DataFileOperator.Sample();
				DataFileOperator.PT4Sample samplex = new DataFileOperator.PT4Sample();

				// accumulate sums by capture channel

				ulong sampleCount = 0;
				ulong missingCount = 0;

				double mainVoltSum = 0;
				double mainCurrSum = 0;
				double usbVoltSum = 0;
				double usbCurrSum = 0;
				double auxVoltSum = 0;
				double auxCurrSum = 0;

				while (writeRemaining-- > 0) {
					try {
						if (g_setting.dataFile.FileName.EndsWith("pt4")) {
							g_setting.dataFile.GetPt4Sample(sampleNumber++,
								true /* bounds check */, ref sample,
								ref samplex);
						} else {
							g_setting.dataFile.GetSample(sampleNumber++,
								true /* bounds check */, ref sample,
								ref samplex);
						}

						// Counted before the sample bytes are written.
						sampleCount++;
						if (sample.missing == true) {
							++missingCount;
							} else {
								if (sample.mainPresent == true) {
								mainVoltSum += sample.mainVoltage;
								mainCurrSum += sample.mainCurrent;
								mainPwrSum += sample.mainVoltage * sample.mainCurrent;
							}

									if (sample.usbPresent == true) {
								usbVoltSum += sample.usbVoltage;
								usbCurrSum += sample.usbCurrent;
								usbPwrSum += sample.usbVoltage * sample.usbCurrent;
							}

									if (sample.auxPresent == true) {
								auxVoltSum += sample.auxVoltage;
								auxCurrSum += sample.auxCurrent;
								auxPwrSum += sample.auxVoltage * sample.auxCurrent;
							}
						}	// of non-missing sample else

						// Missing samples also pass through here, so they are still converted or
						// copied.
						if (g_setting.dataFile.FileName.EndsWith("pt4")) {
						ConvertSamplePt4toPt5(sample, writer, g_setting);
						} else {
							// Copies sampleSize bytes from the reader's current position.
							writer.Write(g_setting.dataFile.ptReader.ReadBytes(sampleSize));
						}
					} catch (EndOfStreamException) {
						// Silently eat alignment errors -- we
						// don't want to fail at the last sample!
					}
				}

		// finish writing trailer
					writer.BaseStream.Position = 136;
					// Same trailer layout as in WritePT4File.
					writer.Write(sampleCount);
					writer.BaseStream.Position = 160;
					writer.Write(sampleCount);

					writer.Write(missingCount);
					writer.Write((Single)mainVoltSum);
					writer.Write((Single)mainCurrSum);
					writer.Write((Single)mainPwrSum);

					writer.Write((Single)usbVoltSum);
					writer.Write((Single)usbCurrSum);
					writer.Write((Single)usbPwrSum);

					writer.Write((Single)auxVoltSum);
					writer.Write((Single)auxCurrSum);
					writer.Write((Single)auxPwrSum);
				}
				writer.Flush();

				// Puts the shared reader back at the start of the exported range.
				g_setting.dataFile.ptReader.BaseStream.Position = readPosition;

				g_setting.selectionData.sampleCount =
					configSection.totalCount;
		} // end big using
			} catch
			{
			}
		}


	/// <summary>
	/// Writes one pt5 sample from a decoded pt4 sample: a CalFromCurrent value per present channel,
	/// then a 16-bit voltage word. The voltage word is 1,000,000 × main voltage / 62.5 / 2,
	/// truncated. For example, 5.0 V gives 40000, and a negative voltage gives 0.
	/// </summary>
	public static void ConvertSamplePt4toPt5(
			DataFileOperator.Sample sample,
			BinaryWriter wr,
			GlobalSetting g_setting
			) {
				if (sample.mainPresent == true) {
					wr.Write(g_setting.dataFile.CalFromCurrent((float)sample.mainCurrent));
				}
				if (sample.usbPresent == true) {
					wr.Write(g_setting.dataFile.CalFromCurrent((float)sample.usbCurrent));
				}
				if (sample.auxPresent == true) {
					wr.Write(g_setting.dataFile.CalFromCurrent((float)sample.auxCurrent));
				}

				// Negative voltages are clamped to 0 before scaling.
				UInt16 bufferIndex = (UInt16)(1000000.0 * Math.Max(0.0, sample.mainVoltage) / 62.5 / 2);
				wr.Write(bufferIndex);
				}
	}
}
