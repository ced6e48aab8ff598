/*
 * Turns raw capture-file samples into per-group summary statistics, exports a chosen sample range
 * to CSV or pt4/pt5 files, and keeps the statistics and voltage channel selectors consistent with
 * the legend checkboxes and device state. GetPt4Point reads one group of samples from the shared
 * g_setting.dataFile reader at a caller-tracked file position and fills a CalibratedObs with
 * min/avg/max current, voltage, power and marker flags. The export button resolves a file name and
 * a sample range, then hands both to WriteCSVFile or ExportPTFile; each of these first waits on
 * _loadingFile. The radio-button handlers share the statsChannel and voltageChannel fields, and a
 * stats change replays the current zoom selection so the statistics are recomputed. The remaining
 * helpers choose numeric formats and rescale values between unit prefixes for cursor readouts.
 */
using System;
using System.IO;
using System.Windows.Forms;

using PowerBox.UIGraph;
using MathNet.Numerics.Statistics;


namespace PowerTool
{
	partial class FormPowerTool
	{
		/// <summary>
		/// Reads pointsPerSample consecutive samples starting at filePos and folds them into obs.
		/// filePos is passed by ref and left just past the bytes consumed, so repeated calls walk
		/// through the file group by group. The init*Voltage arguments stand in for any voltage
		/// that is not present in the sample stream.
		/// </summary>
		void GetPt4Point(ref long filePos, int pointsPerSample, 
			ref CalibratedObs obs, float initMainVoltage, float initUsbVoltage, float initAuxVoltage)
		{
			// obs is reset first, so a non-positive pointsPerSample returns a zeroed observation
			// and reads nothing.
			ZeroCalObs(ref obs);
			if (pointsPerSample <= 0)
				return;
			bool missingData = false;
			ushort sampleSize = DataFileOperator.Pt5SampleSize();
			try
			{
				// Seeking only on a mismatch avoids touching the stream when calls arrive in file
				// order.
				if (g_setting.dataFile.ptReader.BaseStream.Position != filePos)
					g_setting.dataFile.ptReader.BaseStream.Position = filePos;
				// Bit 3 (value 8) of the status LEDs selects which rail the single voltage word
				// belongs to: Aux when set, otherwise Main.
				Channel chanVoltage = (g_device._statusPacket.leds & 8) != 0 ? Channel.Aux : Channel.Main;
				bool firstSample = true;
				// filePosNext is the end of this group. Missing-data branches jump there, so one
				// bad word skips the rest of the group rather than leaving the reader partway
				// through a sample.
				long filePosNext = filePos + pointsPerSample * sampleSize;
				for (int i = 0; i < pointsPerSample; i++)
				{
					// Within a sample the words appear in a fixed order: Main, USB and Aux
					// current, then the voltage/marker word. Each word is present only when its
					// bit is set in captureDataMask, so these reads must stay in this order and
					// use the same tests.
					if ((g_setting.captureDataMask & g_setting.chanMain) != 0)
					{
						short scaled = g_setting.dataFile.ptReader.ReadInt16();
						filePos += 2;
						// The value -32767 marks a missing reading. The position is moved to the
						// end of the group and the loop ends, which discards the whole group.
						if (scaled == -32767)
						{
							missingData = true;
							filePos = filePosNext;
							g_setting.dataFile.ptReader.BaseStream.Position = filePos;
							break;
						}
						// Bit 0 is a range flag and is cleared before scaling. For example, a raw
						// value of 5 becomes 4, giving 0.004, which is then multiplied by 250 to
						// give 1.0. A raw value of 4 stays 0.004.
						bool scale250 = (scaled & 1) != 0;
						scaled &= ~1;
						float cur = scaled / 1000.0F;      // in amperes
						if (scale250)
							cur *= 250;
						// The first sample seeds min, avg and max. Later samples update min and
						// max and add into avg, which is divided by sampleCount after the loop.
						if (firstSample)
						{
							obs.minMainCurrent = obs.avgMainCurrent = obs.maxMainCurrent = cur;
						} else {
							obs.minMainCurrent = Math.Min(obs.minMainCurrent, cur);
							obs.avgMainCurrent += cur;
							obs.maxMainCurrent = Math.Max(obs.maxMainCurrent, cur);
						}					
					}
					if ((g_setting.captureDataMask & g_setting.chanUSB) != 0)
					{
						short scaled = g_setting.dataFile.ptReader.ReadInt16();
						filePos += 2;
						if (scaled == -32767)
						{
							missingData = true;
							filePos = filePosNext;
							g_setting.dataFile.ptReader.BaseStream.Position = filePos;
							break;
						}
						bool scale250 = (scaled & 1) != 0;
						scaled &= ~1;
						float cur = scaled / 1000.0F;      // in amperes
						if (scale250)
							cur *= 250;
						if (firstSample)
						{
							obs.minUsbCurrent = obs.avgUsbCurrent = obs.maxUsbCurrent = cur;
						} else {
							obs.minUsbCurrent = Math.Min(obs.minUsbCurrent, cur);
							obs.avgUsbCurrent += cur;
							obs.maxUsbCurrent = Math.Max(obs.maxUsbCurrent, cur);
						}					
					}
					if ((g_setting.captureDataMask & g_setting.chanAux) != 0)
					{
						short scaled = g_setting.dataFile.ptReader.ReadInt16();
						filePos += 2;
						if (scaled == -32767)
						{
							missingData = true;
							filePos = filePosNext;
							g_setting.dataFile.ptReader.BaseStream.Position = filePos;
							break;
						}
						bool scale250 = (scaled & 1) != 0;
						scaled &= ~1;
						float cur = scaled / 1000.0F;      // in amperes
						if (scale250)
							cur *= 250;
						if (firstSample)
						{
							obs.minAuxCurrent = obs.avgAuxCurrent = obs.maxAuxCurrent = cur;
						} else {
							obs.minAuxCurrent = Math.Min(obs.minAuxCurrent, cur);
							obs.avgAuxCurrent += cur;
							obs.maxAuxCurrent = Math.Max(obs.maxAuxCurrent, cur);
						}
					}

					float mainVoltage = initMainVoltage;
					float usbVoltage = initUsbVoltage;
					float auxVoltage = initAuxVoltage;
					// One 16-bit word carries both the marker bits and the voltage. It is read
					// when markers or any voltage field were captured; otherwise the init voltages
					// are used for every sample.
					if ((g_setting.captureDataMask & g_setting.chanMarker) != 0 ||
						(g_setting.captureDataMask & g_setting.fieldVoltMask) != 0)
					{
						ushort scaled = g_setting.dataFile.ptReader.ReadUInt16();
						filePos += 2;
						if (scaled == 0xFFFF)
						{
							missingData = true;
							filePos = filePosNext;
							g_setting.dataFile.ptReader.BaseStream.Position = filePos;
							break;
						}
						// The two marker flags sit in the low two bits and are masked off before
						// the word is scaled to volts.
						bool marker0 = ((scaled & 1) != 0);
						bool marker1 = ((scaled & 2) != 0);
						scaled &= 0xFFFC;
						// Across the group, orMarker becomes true if any sample had the marker
						// set, and andMarker stays true only if every sample did.
						if (firstSample)
						{
							obs.orMarker0 = obs.andMarker0 = marker0;
							obs.orMarker1 = obs.andMarker1 = marker1;
						} else {
							obs.orMarker0 |= marker0;
							obs.orMarker1 |= marker1;
							obs.andMarker0 &= marker0;
							obs.andMarker1 &= marker1;
						}
						// Each count is 62.5 microvolts. For example, 0x8000 (32768) gives 2.048
						// V, which the hardware revision check below may double to 4.096 V.
						float volt = scaled * 62.5F / 1E6F;     // in volts
						switch (chanVoltage)
						{
							case Channel.Main:
								// The doubling threshold differs by rail: revision 2 and later for
								// Main and USB, revision 3 and later for Aux.
								if (g_device._statusPacket.hardwareRevision >= 2)
									volt *= 2;
								mainVoltage = volt;
								if (g_setting.convertVoltage && g_setting.voutEnable && 
									scaled <= 0x7FFF && g_setting.vout > 4.0F)
								{
									float voffset = 4.095875F;	// 65534*62.5/1E6
									float avg = (float)(g_setting.selectionData.sumMainVoltage/
										Math.Max(1,(g_setting.selectionData.sampleCount-g_setting.selectionData.missingCount)));
									// The code keeps whichever of the raw value and the raw value
									// plus voffset lies closer to the selection's running mean.
									// For example, with a mean of 5.0 and a raw value of 0.9, the
									// distances are 4.1 versus about 0.004, so the offset is
									// added.
									if (Math.Abs(avg-mainVoltage) > Math.Abs(avg-(mainVoltage+voffset)))
									{
										// VOUT appears to be converted...
										mainVoltage += voffset;
									}
								}
								break;
							case Channel.USB:
								if (g_device._statusPacket.hardwareRevision >= 2)
									volt *= 2;
								usbVoltage = volt;
								break;
							case Channel.Aux:
								if (g_device._statusPacket.hardwareRevision >= 3)
									volt *= 2;
								auxVoltage = volt;
								break;
						}
					}
					// Voltage statistics are updated for every sample, even if no voltage word was
					// read, using the init values in that case. As a result, uncaptured rails
					// report min = avg = max = init.
					if (firstSample)
					{
						obs.minMainVoltage = obs.avgMainVoltage = obs.maxMainVoltage = mainVoltage;
						obs.minUsbVoltage = obs.avgUsbVoltage = obs.maxUsbVoltage = usbVoltage;
						obs.minAuxVoltage = obs.avgAuxVoltage = obs.maxAuxVoltage = auxVoltage;
					} else {
						obs.minMainVoltage = Math.Min(obs.minMainVoltage, mainVoltage);
						obs.avgMainVoltage += mainVoltage;
						obs.maxMainVoltage = Math.Max(obs.maxMainVoltage, mainVoltage);	

						obs.minUsbVoltage = Math.Min(obs.minUsbVoltage, usbVoltage);
						obs.avgUsbVoltage += usbVoltage;
						obs.maxUsbVoltage = Math.Max(obs.maxUsbVoltage, usbVoltage);
						
						obs.minAuxVoltage = Math.Min(obs.minAuxVoltage, auxVoltage);
						obs.avgAuxVoltage += auxVoltage;
						obs.maxAuxVoltage = Math.Max(obs.maxAuxVoltage, auxVoltage);
					}

					++obs.sampleCount;
					firstSample = false;
					// Keeps the skip target at the end of the current group for the
					// missing-data jump.
					filePosNext = filePos + (pointsPerSample - 1 - i) * sampleSize;		// end of this group
				}
			} catch {}

			// A single missing word marks the whole group as missing through MissingCalObs. No
			// partial averages are produced.
			if (missingData)
			{
				MissingCalObs(ref obs);
				return;
			}

			// If the read loop stopped on an exception, the empty catch leaves the samples
			// gathered so far, and they are averaged here with the count reached.
			if (Math.Abs(obs.avgMainCurrent) < 1e20 && obs.sampleCount > 0)		// assume any change to avg means that processing happened
			{
				obs.avgMainVoltage /= obs.sampleCount;
				obs.avgUsbVoltage /= obs.sampleCount;
				obs.avgAuxVoltage /= obs.sampleCount;
				if ((g_setting.captureDataMask & g_setting.chanMain) != 0)
				{
					obs.avgMainCurrent /= obs.sampleCount;
					// Min and max power are products of the extreme current and extreme voltage,
					// not the extremes of per-sample power.
					obs.minMainPower = obs.minMainCurrent * obs.minMainVoltage;
					obs.avgMainPower = obs.avgMainCurrent * obs.avgMainVoltage;
					obs.maxMainPower = obs.maxMainCurrent * obs.maxMainVoltage;
				}
				if ((g_setting.captureDataMask & g_setting.chanUSB) != 0)
				{
					obs.avgUsbCurrent /= obs.sampleCount;
					obs.minUsbPower = obs.minUsbCurrent * obs.minUsbVoltage;
					obs.avgUsbPower = obs.avgUsbCurrent * obs.avgUsbVoltage;
					obs.maxUsbPower = obs.maxUsbCurrent * obs.maxUsbVoltage;
				}
				if ((g_setting.captureDataMask & g_setting.chanAux) != 0)
				{
					obs.avgAuxCurrent /= obs.sampleCount;
					obs.minAuxPower = obs.minAuxCurrent * obs.minAuxVoltage;
					obs.avgAuxPower = obs.avgAuxCurrent * obs.avgAuxVoltage;
					obs.maxAuxPower = obs.maxAuxCurrent * obs.maxAuxVoltage;
				}
			}
		}

		/// <summary>
		/// Forwards prepared parameters to FileExport.WriteCSVFile using this form's settings and
		/// device.
		/// </summary>
		void WriteCSVFileProc(FileExport.WriteCSVFileParams param)
		{
			FileExport.WriteCSVFile(g_setting, g_device, param);
		}

		/// <summary>
		/// Collects the graph's visible curves and the unit combo selections into a
		/// WriteCSVFileParams, then writes the CSV synchronously on the calling thread.
		/// </summary>
		public void WriteCSVFile(
			string fileName, ulong sampleStart, ulong sampleEnd, uint granularity)
		{
			// Blocks until any file load in progress signals _loadingFile, so the export never
			// reads a partly loaded file.
			if (_loadingFile != null)
				_loadingFile.WaitOne();
			FileExport.WriteCSVFileParams param = new FileExport.WriteCSVFileParams();
							
			ushort [] chanVal  = {g_setting.chanMain, g_setting.chanUSB, g_setting.chanAux};
			ushort [] fieldVal = {g_setting.fieldAvgCurr, g_setting.fieldAvgPwr, g_setting.fieldAvgVolt, 
						 g_setting.fieldMinCurr, g_setting.fieldMinPwr, g_setting.fieldMinVolt,
						 g_setting.fieldMaxCurr, g_setting.fieldMaxPwr, g_setting.fieldMaxVolt};

			string timeUnit = comboBUnitTime.SelectedItem.ToString();
			ComboBox [] fieldCombo = {comboBUnitCurrent, comboBUnitPower, comboBUnitVout,
						 comboBUnitCurrent, comboBUnitPower, comboBUnitVout,
						 comboBUnitCurrent, comboBUnitPower, comboBUnitVout	};

			string [] fieldUnits = new string [fieldVal.GetLength(0)];
			// visible is indexed directly by the ushort mask (channel | field), so it is sized to
			// cover any such mask value. Combinations not set here stay false.
			bool [] visible = new bool [65535];

			// mark all channel/field combinations (under graph max channel & field mask) as invisible
			// for combinations of channel and field that are under the current graph masks and are visible
			// in graph, mark them as visible and record the data units.

			for (ushort c=0 ; c < chanVal.GetLength(0) ; ++c)
			{
				for (ushort f=0 ; f < fieldVal.GetLength(0) ; ++f)
				{
					ushort mask = (ushort) (chanVal[c] | fieldVal[f]);
					// Curves are keyed by the decimal string of their mask. A missing or hidden
					// curve leaves that combination invisible.
					Curve curve = uiGraph.MainPane.CurveMuster[mask.ToString()];
					if (curve != null && curve.IsVisible)
					{
						// The same unit combo serves every channel for a field, so repeated writes
						// store the same text. A field with no visible curve keeps a null unit.
						fieldUnits[f] = fieldCombo[f].SelectedItem.ToString();
						visible[mask] = true;
					} else {
						visible[mask] = false;
					}
				}
			}
			ProgressDlg progressDlg = new ProgressDlg();
			param.fieldUnits = fieldUnits;
			param.visible = visible;
			param.timeUnit = timeUnit;
			param.timeIndex = comboBUnitTime.SelectedIndex;
			param.fileName = fileName;
			param.sampleStart = sampleStart;
			param.sampleEnd = sampleEnd;
			param.granularity = granularity;
			param.currentIndex = comboBUnitCurrent.SelectedIndex;
			param.powerIndex = comboBUnitPower.SelectedIndex;
			param.voltIndex = comboBUnitVout.SelectedIndex;
			FileExport.WriteCSVFile(g_setting, g_device, param);
		}

		/// <summary>
		/// The record always occupies 1 + maxLen bytes. For example, "abc" with maxLen 5 writes 03
		/// 'a' 'b' 'c' 00 00, and longer strings are cut to maxLen characters.
		/// </summary>
		void WritePaddedString(BinaryWriter wr, string str, byte maxLen)
		{
			// writes string preceeded by a length byte and followed by padding to a maximum length
			byte len = (byte) Math.Min((int) maxLen, (int) str.Length);
			
			wr.Write(len);
			int c;
			for (c=0 ; c < len ; ++c)
			{
				// Casting a char to byte keeps only its low 8 bits.
				byte b = (byte) str[c];
				wr.Write(b);
			}						
			for (; c < maxLen ; ++c)
			{
				byte b = 0;
				wr.Write(b);
			}						
		}

		/// <summary>
		/// Shows the export options dialog and then a save dialog, converts the chosen range into
		/// sample indices, and dispatches on the chosen file extension. The wait cursor and the
		/// working directory are restored afterwards.
		/// </summary>
		private void buttonExport_Click(object sender, EventArgs e)
		{
			if (g_setting.dataFile == null)
			{
				if (!automationMode)
					MessageBox.Show("No data to export");
				return;
			}
			
			FormExportOptions dlg = new FormExportOptions();
			dlg.ShowDialog();
			if (dlg.Cancelled)
				return;
			uint granularity = dlg.Granularity;

			string oldDirectory = Directory.GetCurrentDirectory();
			SaveFileDialog saveDlg = new SaveFileDialog();
			saveDlg.RestoreDirectory = true;
			// Falls back to the current directory when no export directory has been remembered or
			// the remembered one no longer exists.
			saveDlg.InitialDirectory = g_setting.lastExportDirectory != "" ? 
						g_setting.lastExportDirectory : ".";
			if (!Directory.Exists(saveDlg.InitialDirectory))
				saveDlg.InitialDirectory = ".";
			saveDlg.Filter = dlg.FileFilter;
			// The suggested name is the data file name cut at its first dot, with the new
			// extension added and then stripped along with the folder. For example,
			// "C:\data\run1.pt5" gives "run1".
			string fileName = g_setting.dataFile.FileName.Substring(0, g_setting.dataFile.FileName.IndexOf('.'));
			saveDlg.FileName = Path.GetFileNameWithoutExtension(fileName + dlg.FileExtension);
			if (saveDlg.ShowDialog(this) != DialogResult.OK)
				return;
			string file = saveDlg.FileName;

			bool useWholeFileRange = dlg.EntireRange;

			double startSec, stopSec;
			int hwSampleRate = g_setting.hwSampleRate;

			int   timeUnitIndex = comboBUnitTime.SelectedIndex;
			double timeUnitScale = timeFactors[timeUnitIndex];
			// The whole-file range uses triggerStart and sampleCount directly as sample indices.
			// Despite their names, startSec and stopSec hold sample positions in every branch.
			if (useWholeFileRange)
			{
				startSec = g_setting.selectionData.triggerStart;
				stopSec = g_setting.selectionData.sampleCount;
			} else {
				if (uiGraph.MainPane.ZoomSelRect != null)
				{
					// Graph X coordinates are multiplied by the time-unit factor and the hardware
					// sample rate. For example, a scale of 0.001 with a rate of 5000 turns an edge
					// at 2 into sample 10.
					startSec = uiGraph.MainPane.ZoomSelRect.RectCur.Left * timeUnitScale * hwSampleRate;
					stopSec = uiGraph.MainPane.ZoomSelRect.RectCur.Right * timeUnitScale * hwSampleRate;
				} else {
					startSec = uiGraph.MainPane.XTimeAxis.StartPoint * timeUnitScale * hwSampleRate;
					stopSec = uiGraph.MainPane.XTimeAxis.EndPoint * timeUnitScale * hwSampleRate;
				}
			}
			
			// The casts to ulong drop any fractional sample.
			ulong start = (ulong) startSec;
			ulong stop = (ulong) stopSec;

			// The wait cursor is set at both form and application level and restored after the
			// export call returns.
			Cursor oldCursor = Cursor;
			Cursor.Current = Cursor = Cursors.WaitCursor;
			bool oldUseWait = UseWaitCursor; 
			Application.UseWaitCursor = UseWaitCursor = true;

			// The extension test is case-insensitive. Both pt5 and pt4 go to ExportPTFile, which
			// chooses the writer again by extension.
			if (file.ToLower().EndsWith(".csv"))
			{
				WriteCSVFile(file, start, stop, granularity);
			} else if (file.ToLower().EndsWith(".pt5"))
			{
				ExportPTFile(file, start, stop, g_setting);
			} else if (file.ToLower().EndsWith(".pt4"))
			{
				ExportPTFile(file, start, stop, g_setting);
			} else if (!automationMode) {
				MessageBox.Show("Unknown file format");
			}
			
			Application.UseWaitCursor = UseWaitCursor = oldUseWait;
			Cursor.Current = Cursor = oldCursor;

			// The export directory is remembered only when the output file actually exists
			// afterwards.
			if (File.Exists(saveDlg.FileName))
				g_setting.lastExportDirectory = Path.GetDirectoryName(saveDlg.FileName);

			// The previous working directory is restored in case the file dialog changed it.
			Directory.SetCurrentDirectory(oldDirectory);
		}

		/// <summary>
		/// Waits for any load in progress, then writes a pt5 or pt4 file by extension; any other
		/// extension writes nothing. The g_setting parameter hides the form field of the same name
		/// inside this method.
		/// </summary>
		public void ExportPTFile(string fileName, ulong sampleStart, ulong sampleEnd, GlobalSetting g_setting)
		{
			if (_loadingFile != null)
				_loadingFile.WaitOne();

			if (fileName.ToLower().EndsWith(".pt5"))
			{
				FileExport.WritePT5File(fileName, sampleStart, sampleEnd, g_setting);
				return;
			}
			if (fileName.ToLower().EndsWith(".pt4"))
			{
				FileExport.WritePT4File(fileName, sampleStart, sampleEnd, g_setting);
				return;
			}
		}

		private void uiGraph_Load(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Position is recorded only in the Normal window state, so minimizing or maximizing does
		/// not overwrite the restore bounds.
		/// </summary>
		private void FormPowerTool_Move(object sender, EventArgs e)
		{
			if (WindowState == FormWindowState.Normal)
			{
				normalTop = Top;
				normalLeft = Left;
			}
		}

		/// <summary>
		/// Size is recorded only in the Normal state, for the same reason as the position.
		/// </summary>
		private void FormPowerTool_Resize(object sender, EventArgs e)
		{
			if (WindowState == FormWindowState.Normal)
			{
				normalWidth = Width;
				normalHeight = Height;
			}			
		}

		private void buttonDefaults_Click(object sender, EventArgs e)
		{
			DefaultSettings();
		}

		/// <summary>
		/// After the stats channel changes, the current zoom selection is replayed through
		/// uiGraph_RectSelectEvent so the statistics are recomputed for the new channel.
		/// </summary>
		private void radioStatsMain_CheckedChanged(object sender, EventArgs e)
		{
			if (radioStatsMain.Checked)
				statsChannel = Channel.Main;
			SetStatsRadioButtons();
			if (statsChannel == Channel.Main && uiGraph.MainPane.ZoomSelRect != null)
			{
				ZoomSelRect rect = uiGraph.MainPane.ZoomSelRect;
				double from = rect.RectCur.Left;
				double to = rect.RectCur.Right;
				double maxPower = rect.RectPwr.Top;
				// Each rectangle's Top is its upper bound, so lower bound = Top − Height. For
				// example, Top 5 with Height 2 gives the range 3 to 5.
				double minPower = maxPower - rect.RectPwr.Height;
				double maxCurr = rect.RectCur.Top;
				double minCurr = maxCurr - rect.RectCur.Height;
				double maxVolt = rect.RectVol.Top;
				double minVolt = maxVolt - rect.RectVol.Height;
				uiGraph_RectSelectEvent(from, to, maxPower, minPower, maxCurr, minCurr, maxVolt, minVolt);
			}
		}

		private void radioStatsUsb_CheckedChanged(object sender, EventArgs e)
		{
			if (radioStatsMain.Checked)
				statsChannel = Channel.USB;
			SetStatsRadioButtons();
			if (statsChannel == Channel.USB && uiGraph.MainPane.ZoomSelRect != null)
			{
				ZoomSelRect rect = uiGraph.MainPane.ZoomSelRect;
				double from = rect.RectCur.Left;
				double to = rect.RectCur.Right;
				double maxPower = rect.RectPwr.Top;
				double minPower = maxPower - rect.RectPwr.Height;
				double maxCurr = rect.RectCur.Top;
				double minCurr = maxCurr - rect.RectCur.Height;
				double maxVolt = rect.RectVol.Top;
				double minVolt = maxVolt - rect.RectVol.Height;
				uiGraph_RectSelectEvent(from, to, maxPower, minPower, maxCurr, minCurr, maxVolt, minVolt);
			}
		}
		private void radioStatsAux_CheckedChanged(object sender, EventArgs e)
		{
			if (radioStatsMain.Checked)
				statsChannel = Channel.Aux;
			SetStatsRadioButtons();
			if (statsChannel == Channel.Aux && uiGraph.MainPane.ZoomSelRect != null)
			{
				ZoomSelRect rect = uiGraph.MainPane.ZoomSelRect;
				double from = rect.RectCur.Left;
				double to = rect.RectCur.Right;
				double maxPower = rect.RectPwr.Top;
				double minPower = maxPower - rect.RectPwr.Height;
				double maxCurr = rect.RectCur.Top;
				double minCurr = maxCurr - rect.RectCur.Height;
				double maxVolt = rect.RectVol.Top;
				double minVolt = maxVolt - rect.RectVol.Height;
				uiGraph_RectSelectEvent(from, to, maxPower, minPower, maxCurr, minCurr, maxVolt, minVolt);
			}
		}

		/// <summary>
		/// Checks exactly one stats button and sets statsChannel to match. Only the first true
		/// flag, in the order main, usb, aux, counts; with all flags false nothing changes.
		/// </summary>
		void CheckStatsRadioButtons(bool main, bool usb, bool aux)
		{
			if (main)
			{
				statsChannel = Channel.Main;
				radioStatsMain.Checked = true ;
				radioStatsUsb.Checked = false ;
				radioStatsAux.Checked = false ;
				return;
			}
			if (usb)
			{
				statsChannel = Channel.USB;
				radioStatsMain.Checked = false ;
				radioStatsUsb.Checked = true ;
				radioStatsAux.Checked = false ;
				return;
			}
			if (aux)
			{
				statsChannel = Channel.Aux;
				radioStatsMain.Checked = false ;
				radioStatsUsb.Checked = false ;
				radioStatsAux.Checked = true ;
			}
		}
		/// <summary>
		/// Moves the stats selection off a channel whose legend checkbox was cleared, enables each
		/// button from its legend checkbox, then forces a selection when only one channel remains.
		/// Setting Checked here raises CheckedChanged, so the handlers above can run in the middle
		/// of this method.
		/// </summary>
		void SetStatsRadioButtons()
		{
			if (!checkBLegMain.Checked && radioStatsMain.Checked)
			{
				if (radioStatsUsb.Enabled)
					CheckStatsRadioButtons(false, true, false);
				else if (radioStatsAux.Enabled)
					CheckStatsRadioButtons(false, false, true);
			} else if (!checkBLegUsb.Checked && radioStatsUsb.Checked)
			{
				if (radioStatsMain.Enabled)
					CheckStatsRadioButtons(true, false, false);
				else if (radioStatsAux.Enabled)
					CheckStatsRadioButtons(false, false, true);
			} else if (!checkBLegAux.Checked && radioStatsAux.Checked)
			{
				if (radioStatsMain.Enabled)
					CheckStatsRadioButtons(true, false, false);
				else if (radioStatsUsb.Enabled)
					CheckStatsRadioButtons(false, false, true);
			}
			// A stats button is usable only while its channel is shown in the legend.
			radioStatsMain.Enabled = checkBLegMain.Checked;
			radioStatsUsb.Enabled = checkBLegUsb.Checked;
			radioStatsAux.Enabled = checkBLegAux.Checked;

			if (!radioStatsMain.Enabled)
				radioStatsMain.Checked = false;
			if (!radioStatsUsb.Enabled)
				radioStatsUsb.Checked = false;
			if (!radioStatsAux.Enabled)
				radioStatsAux.Checked = false;

			// When exactly one channel is enabled, it becomes the selection regardless of the
			// earlier state.
			if (radioStatsMain.Enabled && !radioStatsUsb.Enabled && !radioStatsAux.Enabled)
			{
				statsChannel = Channel.Main;
				radioStatsMain.Checked = true;
			} else if (!radioStatsMain.Enabled && radioStatsUsb.Enabled && !radioStatsAux.Enabled)
			{
				statsChannel = Channel.USB;
				radioStatsUsb.Checked = true;
			} else if (!radioStatsMain.Enabled && !radioStatsUsb.Enabled && radioStatsAux.Enabled)
			{
				statsChannel = Channel.Aux;
				radioStatsAux.Checked = true;
			}

			// statsChannel is resynchronized from the button that is both enabled and checked, and
			// then written back through CheckStatsRadioButtons.
			if (radioStatsMain.Enabled && radioStatsMain.Checked)
				statsChannel = Channel.Main;
			else if (radioStatsUsb.Enabled && radioStatsUsb.Checked)
				statsChannel = Channel.USB;
			else if (radioStatsAux.Enabled && radioStatsAux.Checked)
				statsChannel = Channel.Aux;
		
			if (statsChannel == Channel.Main && radioStatsMain.Enabled)
				CheckStatsRadioButtons(true, false, false);
			else if (statsChannel == Channel.USB && radioStatsUsb.Enabled)
				CheckStatsRadioButtons(false, true, false);
			else if (statsChannel == Channel.Aux && radioStatsAux.Enabled)
				CheckStatsRadioButtons(false, false, true);

			int count = 0;
			if (radioStatsMain.Enabled) ++count;
			if (radioStatsUsb.Enabled) ++count;
			if (radioStatsAux.Enabled) ++count;

			if (count == 1)
			{
				if (radioStatsMain.Enabled && !radioStatsMain.Checked)
					CheckStatsRadioButtons(true, false, false);
				else if (radioStatsUsb.Enabled && !radioStatsUsb.Checked)
					CheckStatsRadioButtons(false, true, false);
				else if (radioStatsAux.Enabled && !radioStatsAux.Checked)
					CheckStatsRadioButtons(false, false, true);
			}
		}
		/// <summary>
		/// The flags are ordered main, aux, usb. USB is honoured only when
		/// g_device.checkFirmwareRevision is true; otherwise, and when all flags are false, Main is
		/// selected.
		/// </summary>
		void CheckVoltageRadioButtons(bool main, bool aux, bool usb)
		{
			if (main)
			{
				voltageChannel = Channel.Main;
				radioVoltageMain.Checked = true ;
				radioVoltageUSB.Checked = false;
				radioVoltageAux.Checked = false ;
				return;
			}
			if (aux)
			{
				voltageChannel = Channel.Aux;
				radioVoltageMain.Checked=false ;
				radioVoltageUSB.Checked=false;
				radioVoltageAux.Checked=true ;
				return;
			}
			if (usb && g_device.checkFirmwareRevision)
			{
				voltageChannel = Channel.USB;
				radioVoltageMain.Checked=false;
				radioVoltageAux.Checked=false;
				radioVoltageUSB.Checked=true;
				return;
			}
			voltageChannel = Channel.Main;
			radioVoltageMain.Checked=true ;
			radioVoltageUSB.Checked=false;
			radioVoltageAux.Checked=false ;
		}
		/// <summary>
		/// Sets which voltage buttons are usable. Without the firmware check USB is disabled; in
		/// automation mode the device LEDs decide; otherwise the legend checkboxes decide, and the
		/// previous voltageChannel is kept when its button is still enabled.
		/// </summary>
		void SetVoltageRadioButtons()
		{
			if (!g_device.checkFirmwareRevision)
			{
				radioVoltageUSB.Enabled = false;
			} else if (automationMode)
			{
				// In automation mode the rail is read from LED bit 3, as in GetPt4Point, and the
				// Main and Aux buttons are locked.
				voltageChannel = (g_device._statusPacket.leds & 8) != 0 ? Channel.Aux : Channel.Main;
				radioVoltageMain.Checked = voltageChannel == Channel.Main;
				radioVoltageAux.Checked = voltageChannel == Channel.Aux;
				radioVoltageUSB.Checked = voltageChannel == Channel.USB;
				radioVoltageMain.Enabled = radioVoltageAux.Enabled = false;
			} else {
				// The Aux and USB voltage buttons are never both enabled, because each requires
				// the other's legend checkbox to be cleared. Main stays available while Main or
				// USB is shown.
				radioVoltageMain.Enabled = checkBLegMain.Checked || checkBLegUsb.Checked;
				radioVoltageAux.Enabled = checkBLegAux.Checked && !checkBLegUsb.Checked;
				radioVoltageUSB.Enabled = checkBLegUsb.Checked && !checkBLegAux.Checked && g_device.checkFirmwareRevision;
			
				switch (voltageChannel)
				{
					case Channel.Main:
						if (radioVoltageMain.Enabled)
							radioVoltageMain.Checked = true;
						else if (radioVoltageUSB.Enabled && g_device.checkFirmwareRevision)
							radioVoltageUSB.Checked = true;
						else
							radioVoltageAux.Checked = true;
						break;
					case Channel.Aux:
						if (radioVoltageAux.Enabled)
							radioVoltageAux.Checked = true;
						else
							radioVoltageMain.Checked = true;
						break;
					case Channel.USB:
						if (!g_device.checkFirmwareRevision)
						{
							voltageChannel = Channel.Main;
							SetVoltageRadioButtons();
						}
						else if (radioVoltageUSB.Enabled)
							radioVoltageUSB.Checked = true;
						else if (radioVoltageMain.Enabled)
							radioVoltageMain.Checked = true;
						else
							radioVoltageAux.Checked = true;
						break;
				}
			}
		}

		/// <summary>
		/// All three voltage handlers read every button rather than just the sender, so the outcome
		/// depends only on which one is checked now. The matching stats button is then checked,
		/// which ties the stats channel to the voltage channel.
		/// </summary>
		private void radioVoltageMain_CheckedChanged(object sender, EventArgs e)
		{
			if (radioVoltageMain.Checked)
			{
				voltageChannel = Channel.Main;
				radioStatsMain.Checked = true;
			} else if (radioVoltageUSB.Checked)
			{
				voltageChannel = Channel.USB;
				radioStatsUsb.Checked = true;
			} else if (radioVoltageAux.Checked)
			{
				voltageChannel = Channel.Aux;
				radioStatsAux.Checked = true;
			}
		}

		private void radioVoltageAux_CheckedChanged(object sender, EventArgs e)
		{
			if (radioVoltageMain.Checked)
			{
				voltageChannel = Channel.Main;
				radioStatsMain.Checked = true;
			} else if (radioVoltageUSB.Checked)
			{
				voltageChannel = Channel.USB;
				radioStatsUsb.Checked = true;
			} else if (radioVoltageAux.Checked)
			{
				voltageChannel = Channel.Aux;
				radioStatsAux.Checked = true;
			}		
		}

		private void radioVoltageUSB_CheckedChanged(object sender, EventArgs e)
		{
			if (radioVoltageMain.Checked)
			{
				voltageChannel = Channel.Main;
				radioStatsMain.Checked = true;
			} else if (radioVoltageUSB.Checked)
			{
				voltageChannel = Channel.USB;
				radioStatsUsb.Checked = true;
			} else if (radioVoltageAux.Checked)
			{
				voltageChannel = Channel.Aux;
				radioStatsAux.Checked = true;
			}		
		}

		private void comboBCursorRed_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The selected entry of fieldMasks is turned into text and parsed back as a ushort
			// mask. The combo index must therefore line up with the fieldMasks order.
			string maskStr = fieldMasks[comboBCursorRed.SelectedIndex].ToString();
			uiGraph.RedCursor = ushort.Parse(maskStr);
		}

		private void comboBCursorBlue_SelectedIndexChanged(object sender, EventArgs e)
		{
			string maskStr = fieldMasks[comboBCursorBlue.SelectedIndex].ToString();
			uiGraph.BlueCursor = ushort.Parse(maskStr);
		}

		/// <summary>
		/// Returns a format string whose number of decimals is 3 − ⌊log10|value|⌋, truncated toward
		/// zero. For example, 0.05 gives "f4" and 250 gives "f1". Zero returns "f3" directly,
		/// because log10 of 0 is undefined.
		/// </summary>
		string FormatValue(double value)
		{
			if (value == 0)
				return "f3";
			int log = 3 - (int) Math.Log10(Math.Abs(value));
			return "f" + log.ToString();
		}

		/// <summary>
		/// Rescales delta between the micro, milli and base prefixes until its magnitude lies
		/// between 1 and 1000 where possible. The last character of unit is kept as the base
		/// symbol. For example, 0.0005 with "A" becomes 500 with "uA".
		/// </summary>
		void ScaleY(ref double delta, ref string unit)
		{
			if (delta == 0)
			{
				unit = "u" + unit[unit.Length-1];
				return;
			}
			int [] factor = {1000, 1000, 1};
			string [] names = {"u", "m", ""};
			int u;

			// Only "u" and "m" are tested as prefixes; any other first character leaves u at 2,
			// the unprefixed base unit.
			for (u=0 ; u < names.Length-1 ; ++u)
			{
				if (unit[0] == names[u][0])
					break;
			}
			while (Math.Abs(delta) < 1.0 && u > 0)
				delta *= factor[--u];
			// The base unit (u = 2) is the largest step, so u stops there.
			while (Math.Abs(delta) > 1000 && u < names.Length-1)
				delta /= factor[u++];
			unit = names[u] + unit[unit.Length-1];
		}

		/// <summary>
		/// Rescales a time delta along us, ms, s, min and hr so its magnitude falls between 1 and
		/// 1000 where possible. Zero maps to "us".
		/// </summary>
		void ScaleX(ref double delta, ref string unit)
		{
			if (delta == 0)
			{
				unit = "us";
				return;
			}
			// factor[i] is the step from names[i] up to names[i+1]. For example, 90000 ms becomes
			// 90 s, and 5400 s becomes 90 min.
			int [] factor = {1000, 1000, 60, 60, 1};
			string [] names = {"us", "ms", "s", "min", "hr"};
		
			int u;
			for (u=0 ; u < names.Length ; ++u)
			{
				if (unit == names[u])
					break;
			}
			while (Math.Abs(delta) < 1.0 && u > 0)
				delta *= factor[--u];
			while (Math.Abs(delta) > 1000 && u < names.Length-1)
				delta /= factor[u++];
			unit = names[u];			
		}

		/// <summary>
		/// Two readouts are compatible when both contain the same base symbol, W, A or V, whatever
		/// their prefixes. For example, "mA" and "uA" match, while "mW" and "V" do not.
		/// </summary>
		bool CompatibleUnits(string redUnits, string blueUnits)
		{
			if (redUnits.Contains("W") && blueUnits.Contains("W"))
				return true;
			if (redUnits.Contains("A") && blueUnits.Contains("A"))
				return true;
			if (redUnits.Contains("V") && blueUnits.Contains("V"))
				return true;

			return false;
		}

		/// <summary>
		/// "u" leaves the value unchanged, "m" multiplies it by 1000, and any other unit is treated
		/// as the base unit and multiplied by 1,000,000. For example, 2.5 in ms gives 2500.
		/// </summary>
		double ScaleToMicros(double value, string units)
		{
			if (units.StartsWith("u"))
				return value;
			else if (units.StartsWith("m"))
				return value * 1000;
			else
				return value * 1000000;
		}
	}
}
