/*
 * Turns captured samples into graph curves and saves or loads PowerTool capture files for the main
 * form. Three GetGraphDataFromBuffer overloads feed the graph pane. Two of them rebuild every
 * curve from whole buffers. The third streams new samples in, reducing each group of samples to
 * one point per screen pixel. SaveFile updates the open file's header and copies or filters it
 * into a new pt5 file, with SaveFilterFile doing range and compression filtering. LoadDataFile
 * opens a pt5, pt4 or converted pt3 file, sets the time scale and empty curves, reads the first
 * buffer and then signals the mapping thread to draw.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using PowerBox.UIGraph;

namespace PowerTool
{
	public partial class FormPowerTool : Form
	{
		/// <summary>
		/// Rebuilds every curve: the points of prebuffer from the index equal to buffer's point
		/// count onward come first, then all of buffer's points. For example, with 300 points in
		/// buffer and 1000 in prebuffer, prebuffer indexes 300 to 999 are used, at samples
		/// prebuffer.Offset + 300 onward. The x value is the absolute sample number times
		/// RangeOfMinTime, so it is in the selected time unit.
		/// </summary>
		private void GetGraphDataFromBuffer(newDataFileBuffer buffer, newDataFileBuffer prebuffer)
		{
			// One ArrayList of PointSource per field, in the order of
			// Controller.GetFieldMaskUint16Array.
			ArrayList curvePoints = new ArrayList();
			for (int k = 0; k < this.g_setting.fieldCount; k++)
			{
				curvePoints.Add(new ArrayList());
			}
			int pointCount = (int)buffer.PointCount;
			if (prebuffer != null)
			{
				ulong sample = (ulong)pointCount + prebuffer.Offset;
				int index = pointCount;
				while (index < prebuffer.PointCount)
				{
					newDataFilePoint point = prebuffer.GetPoint(index);
					for (int i = 0; i < this.g_setting.fieldCount; i++)
					{
						((ArrayList)curvePoints[i]).Add(new PointSource((double)((float)sample * this.g_setting.RangeOfMinTime), (double)point.Point[i]));
					}
					index++;
					sample++;
				}
			}
			ArrayList fieldMasks = Controller.GetFieldMaskUint16Array();
			if (buffer != null)
			{
				ulong sample = buffer.Offset;
				int index = 0;
				while (index < pointCount)
				{
					newDataFilePoint point2 = buffer.GetPoint(index);
					for (int j = 0; j < this.g_setting.fieldCount; j++)
					{
						((ArrayList)curvePoints[j]).Add(new PointSource((double)((float)sample * this.g_setting.RangeOfMinTime), (double)point2.Point[j]));
					}
					index++;
					sample++;
				}
			}
			// All existing curves are dropped and new ones are created from the lists built above.
			this.uiGraph.MainPane.CurveMuster.Clear();
			Hashtable fieldMaskColorArray = Controller.GetFieldMaskColorArray();
			Hashtable fieldMaskStyleArray = Controller.GetFieldMaskStyleArray();
			Hashtable fieldMaskWidthArray = Controller.GetFieldMaskWidthArray();
			try
			{
				// The curve name is the field mask as a decimal string, the same key LoadDataFile
				// uses to look curves up. Color, dash style and width come from hashtables keyed
				// by that mask.
				for (int l = 0; l < this.g_setting.fieldCount; l++)
				{
					ushort fieldMask = (ushort)fieldMasks[l];
					Curve curve = this.uiGraph.MainPane.AddCurve(fieldMask.ToString(), (ArrayList)curvePoints[l], (Color)fieldMaskColorArray[fieldMask], (DashStyle)fieldMaskStyleArray[fieldMask], (float)fieldMaskWidthArray[fieldMask]);
					// Axis flags are not exclusive here: a mask can set more than one of the
					// current, voltage and marker axes.
					if (fieldMask == this.g_setting.fieldMinCurr || fieldMask == this.g_setting.fieldAvgCurr || fieldMask == this.g_setting.fieldMaxCurr)
					{
						curve.IsYCAxis = true;
					}
					if (fieldMask == this.g_setting.fieldMinVolt || fieldMask == this.g_setting.fieldAvgVolt || fieldMask == this.g_setting.fieldMaxVolt)
					{
						curve.IsYVAxis = true;
					}
					if (((uint)fieldMask & this.g_setting.chanMarker) != 0u)
					{
						curve.IsYMAxis = true;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			this.refreshCurve();
		}
		/// <summary>
		/// Appends to the existing curves the samples from absolute position startPos up to, but
		/// not including, endPos. Groups of samplesPerPoint samples are reduced to one point per
		/// curve. The partial group is kept in lCountOfPoint, captureValue and captureCount, so a
		/// group can span several calls.
		/// </summary>
		private void GetGraphDataFromBuffer(newDataFileBuffer buffer, ulong startPos, ulong endPos)
		{
			AxisBase xTimeAxis = this.uiGraph.MainPane.XTimeAxis;
			if ((double)this.uiGraph.MainPane.AxisRect.Width > 0.0)
			{
				// A zero width pane keeps the previous fPixelCount.
				this.fPixelCount = this.uiGraph.MainPane.AxisRect.Width;
			}
			int pixelCount = Convert.ToInt32(this.fPixelCount);
			int samplesPerPoint = 1;
			try
			{
				// Samples shown per pixel. For example, a 1000 ms span at 0.2 ms per sample is
				// 5000 samples, and over 500 pixels gives 10 samples per point.
				samplesPerPoint = Convert.ToInt32((xTimeAxis.EndPoint - xTimeAxis.StartPoint) / this.g_setting.RangeOfMinTime / (float)pixelCount);
				if (samplesPerPoint < 1)
				{
					samplesPerPoint = 1;
				}
			}
			catch
			{
			}
			if (this.uiGraph.MainPane.CurveMuster.Count <= 0)
			{
				return;
			}
			// The point count of the first curve decides, before anything is added, whether old
			// points will be trimmed from the front.
			int countPointNum = this.uiGraph.MainPane.CurveMuster[0].CountPointNum;
			ArrayList fieldMaskUint16Array = Controller.GetFieldMaskUint16Array();
			// Starting a new group clears the accumulators. Infinity marks a field that has no
			// value yet.
			if (this.lCountOfPoint == 0)
			{
				int field = 0;
				while (field < fieldMaskUint16Array.Count)
				{
					this.captureValue[field] = float.PositiveInfinity;
					this.captureCount[field] = 0;
					field++;
				}
			}
			bool trimFront = countPointNum >= pixelCount;
			if (buffer != null)
			{
				// The positions become indexes into this buffer, whose first sample is at
				// buffer.Offset.
				startPos -= buffer.Offset;
				endPos -= buffer.Offset;
				int pointsAdded = 0;
				// The visible span is kept so the axis can later be shifted without being
				// rescaled.
				double span = (double)(this.uiGraph.MainPane.XTimeAxis.EndPoint - this.uiGraph.MainPane.XTimeAxis.StartPoint);
				ulong index = startPos;
				while (index < endPos)
				{
					ulong sample = index + buffer.Offset;
					double time = (double)sample * (double)this.g_setting.RangeOfMinTime;
					this.capturePoint = buffer.GetPoint(checked((int)index));
					// The first sample of a group seeds each field. A value whose magnitude is
					// above 1E+20 is stored but counts as zero samples.
					if (this.lCountOfPoint == 0)
					{
						int i = 0;
						while (i < this.g_setting.fieldCount)
						{
							this.captureValue[i] = this.capturePoint.Point[i];
							this.captureCount[i] = ((Math.Abs(this.capturePoint.Point[i]) > 1E+20) ? 0 : 1);
							i++;
						}
					}
					else
					{
						int j = 0;
						while (j < this.g_setting.fieldCount)
						{
							// Values whose magnitude is above 1E+20 are skipped entirely for later
							// samples of the group.
							if (!(Math.Abs(this.capturePoint.Point[j]) > 1E+20))
							{
								// If no counted value exists yet, the new value replaces whatever
								// is stored.
								if (this.captureCount[j] == 0)
								{
									this.captureValue[j] = this.capturePoint.Point[j];
								}
								else
								{
									// The kind of reduction comes from the field mask: max, sum
									// for averages, min, or marker. For a marker, the result is 1
									// if either the stored or new value is nonzero.
									ushort fieldMask = Convert.ToUInt16(fieldMaskUint16Array[j]);
									if (((uint)fieldMask & this.g_setting.fieldMaxMask) != 0u)
									{
										this.captureValue[j] = Math.Max(this.captureValue[j], this.capturePoint.Point[j]);
									}
									else if (((uint)fieldMask & this.g_setting.fieldAvgMask) != 0u)
									{
										this.captureValue[j] += this.capturePoint.Point[j];
									}
									else if (((uint)fieldMask & this.g_setting.fieldMinMask) != 0u)
									{
										this.captureValue[j] = Math.Min(this.captureValue[j], this.capturePoint.Point[j]);
									}
									else if (((uint)fieldMask & this.g_setting.fieldMarkerMask) != 0u)
									{
										this.captureValue[j] = ((this.captureValue[j] != 0f || this.capturePoint.Point[j] != 0f) ? 1 : 0);
									}
								}
								// The count is raised only while the combined value stays within
								// 1E+20. For averages it is the divisor used when the point is
								// emitted.
								if (Math.Abs(this.captureValue[j]) <= 1E+20)
								{
									this.captureCount[j]++;
								}
							}
							j++;
						}
					}
					this.lCountOfPoint += 1L;
					// A full bucket of samplesPerPoint samples has been gathered, so one point per
					// curve is emitted and the bucket state is reset.
					if (this.lCountOfPoint >= (long)samplesPerPoint)
					{
						// The sample lies past the right edge of the visible range, so the time
						// axis is shifted while keeping its span. With an empty curve the
						// view jumps to start at this sample. Otherwise the right edge follows the
						// sample, except while zooming during a run.
						if ((float)sample * this.g_setting.RangeOfMinTime > this.uiGraph.MainPane.XTimeAxis.EndPoint)
						{
							if (countPointNum == 0)
							{
								this.uiGraph.MainPane.XTimeAxis.StartPoint = (float)sample * this.g_setting.RangeOfMinTime;
								this.uiGraph.MainPane.XTimeAxis.EndPoint = this.uiGraph.MainPane.XTimeAxis.StartPoint + span;
							}
							else if (this.g_setting.runState != RunState.RunningZoomWhenRun)
							{
								this.uiGraph.MainPane.XTimeAxis.EndPoint = (float)sample * this.g_setting.RangeOfMinTime;
								this.uiGraph.MainPane.XTimeAxis.StartPoint = this.uiGraph.MainPane.XTimeAxis.EndPoint - span;
							}
						}
						// The emitted point uses the time of the last sample in the group.
						pointsAdded++;
						for (int k = 0; k < fieldMaskUint16Array.Count; k++)
						{
							// Average fields are divided by their count; Math.Max keeps a zero
							// count from dividing by zero. Other kinds are emitted as stored.
							if ((Convert.ToUInt16(fieldMaskUint16Array[k]) & this.g_setting.fieldAvgMask) != 0u)
							{
								object points = this.uiGraph.MainPane.CurveMuster[k].Points;
								bool lockTaken = false;
								try
								{
									// Each change to a curve's Points is made under a Monitor lock
									// on that list, so code locking the same list never sees a
									// half-added point.
									Monitor.Enter(points, ref lockTaken);
									this.uiGraph.MainPane.CurveMuster[k].Points.Add(new PointSource(time, (double)(this.captureValue[k] / (float)Math.Max(1, this.captureCount[k]))));
								}
								finally
								{
									if (lockTaken)
									{
										Monitor.Exit(points);
									}
								}
							}
							else
							{
								object points2 = this.uiGraph.MainPane.CurveMuster[k].Points;
								bool lockTaken2 = false;
								try
								{
									Monitor.Enter(points2, ref lockTaken2);
									this.uiGraph.MainPane.CurveMuster[k].Points.Add(new PointSource(time, (double)this.captureValue[k]));
								}
								finally
								{
									if (lockTaken2)
									{
										Monitor.Exit(points2);
									}
								}
							}
						}
						// New arrays replace the accumulators; they are sized by fieldCount and
						// then filled for as many entries as there are field masks.
						this.lCountOfPoint = 0L;
						this.captureValue = new float[(int)this.g_setting.fieldCount];
						this.captureCount = new int[(int)this.g_setting.fieldCount];
						for (int l = 0; l < fieldMaskUint16Array.Count; l++)
						{
							this.captureValue[l] = float.PositiveInfinity;
							this.captureCount[l] = 0;
						}
					}
					index += 1uL;
				}
				// Trimming happens only if points were actually emitted in this call, and the same
				// pointsAdded points are removed from every curve so all curves stay aligned.
				if (trimFront && endPos > startPos && pointsAdded != 0)
				{
					int field = 0;
					while (field < fieldMaskUint16Array.Count)
					{
						object points = this.uiGraph.MainPane.CurveMuster[field].Points;
						bool lockTaken3 = false;
						try
						{
							Monitor.Enter(points, ref lockTaken3);
							this.uiGraph.MainPane.CurveMuster[field].Points.RemoveRange(0, pointsAdded);
						}
						finally
						{
							if (lockTaken3)
							{
								Monitor.Exit(points);
							}
						}
						field++;
					}
				}
			}
		}
		/// <summary>
		/// Rebuilds every curve from preBuffer, buffer and nxtBuffer, in that order, using every
		/// point of each non-null buffer. Each x value is that buffer's Offset plus the point
		/// index, times RangeOfMinTime.
		/// </summary>
		private void GetGraphDataFromBuffer(newDataFileBuffer buffer, newDataFileBuffer preBuffer, newDataFileBuffer nxtBuffer)
		{
			ArrayList curvePoints = new ArrayList();
			for (int i = 0; i < this.g_setting.fieldCount; i++)
			{
				curvePoints.Add(new ArrayList());
			}
			ArrayList fieldMaskUint16Array = Controller.GetFieldMaskUint16Array();
			try
			{
				if (preBuffer != null)
				{
					ulong sample = preBuffer.Offset;
					int index = 0;
					while (index < preBuffer.PointCount)
					{
						newDataFilePoint point = preBuffer.GetPoint(index);
						for (int j = 0; j < this.g_setting.fieldCount; j++)
						{
							((ArrayList)curvePoints[j]).Add(new PointSource((double)((float)sample * this.g_setting.RangeOfMinTime), (double)point.Point[j]));
						}
						index++;
						sample++;
					}
				}
				if (buffer != null)
				{
					ulong sample = buffer.Offset;
					int index = 0;
					while (index < buffer.PointCount)
					{
						newDataFilePoint point2 = buffer.GetPoint(index);
						for (int k = 0; k < this.g_setting.fieldCount; k++)
						{
							((ArrayList)curvePoints[k]).Add(new PointSource((double)((float)sample * this.g_setting.RangeOfMinTime), (double)point2.Point[k]));
						}
						index++;
						sample++;
					}
				}
				if (nxtBuffer != null)
				{
					ulong sample = nxtBuffer.Offset;
					int index = 0;
					while (index < nxtBuffer.PointCount)
					{
						newDataFilePoint point3 = nxtBuffer.GetPoint(index);
						for (int l = 0; l < this.g_setting.fieldCount; l++)
						{
							((ArrayList)curvePoints[l]).Add(new PointSource((double)((float)sample * this.g_setting.RangeOfMinTime), (double)point3.Point[l]));
						}
						index++;
						sample++;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			this.uiGraph.MainPane.CurveMuster.Clear();
			Hashtable fieldMaskColorArray = Controller.GetFieldMaskColorArray();
			Hashtable fieldMaskStyleArray = Controller.GetFieldMaskStyleArray();
			Hashtable fieldMaskWidthArray = Controller.GetFieldMaskWidthArray();
			try
			{
				for (int m = 0; m < this.g_setting.fieldCount; m++)
				{
					ushort fieldMask = (ushort)fieldMaskUint16Array[m];
					Curve curve = this.uiGraph.MainPane.AddCurve(fieldMask.ToString(), (ArrayList)curvePoints[m], (Color)fieldMaskColorArray[fieldMask], (DashStyle)fieldMaskStyleArray[fieldMask], (float)fieldMaskWidthArray[fieldMask]);
					// Here the axes are chosen by the current, voltage and marker masks, and a
					// field can set more than one axis flag.
					if (((uint)fieldMask & this.g_setting.fieldCurrMask) != 0u)
					{
						curve.IsYCAxis = true;
					}
					if (((uint)fieldMask & this.g_setting.fieldVoltMask) != 0u)
					{
						curve.IsYVAxis = true;
					}
					if (((uint)fieldMask & this.g_setting.chanMarker) != 0u)
					{
						curve.IsYMAxis = true;
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
			}
			this.refreshCurve();
		}
		/// <summary>
		/// Reads the config section through the static DataFileOperator.ReadConfig into binData.
		/// </summary>
		private void ReadConfig(ref PowerToolBinData binData)
		{
			DataFileOperator.ReadConfig(ref binData);
		}
		/// <summary>
		/// Asks for a target file with no filter, which SaveFile treats as a full copy.
		/// </summary>
		private void SaveToFile()
		{
			this.SaveToFile(null);
		}
		/// <summary>
		/// Writes the current sample count into the header of the open data file, then copies or
		/// filters that file into fileName. The working directory is restored at each exit.
		/// </summary>
		public void SaveFile(string fileName, SaveFilter sf)
		{
			// Waits on the event LoadDataFile creates, so a save does not run while it is still
			// unsignaled.
			if (FormPowerTool._loadingFile != null)
			{
				FormPowerTool._loadingFile.WaitOne();
			}
			string currentDirectory = Directory.GetCurrentDirectory();
			PowerToolVersion fileVersion = this.g_setting.dataFile.GetFileVersion();
			PowerToolBinData powerToolBinData = default(PowerToolBinData);
			DataFileOperator.FillBinStruct(ref powerToolBinData);
			// With convertVoltage set, the header's software version is the file's own version,
			// padded to nine characters.
			if (this.g_setting.convertVoltage)
			{
				powerToolBinData.swVersion = fileVersion.ToString().PadRight(9);
			}
			// Sample count is the file length after the header divided by the size of one sample.
			this.g_setting.selectionData.sampleCount = (ulong)((this.g_setting.dataFile.ptReader.BaseStream.Length - DataFileOperator.Pt5SampleOffset()) / DataFileOperator.Pt5SampleSize());
			powerToolBinData.totalCount = this.g_setting.selectionData.sampleCount;
			this.g_setting.dataFile.WriteConfigSectionPt5(ref powerToolBinData);
			Directory.SetCurrentDirectory(currentDirectory);
			// While a trigger start is set, the filter always covers samples 0 to sampleCount,
			// creating a filter if none was given.
			if (this.g_setting.trggStart != null)
			{
				if (sf == null)
				{
					sf = new SaveFilter();
				}
				sf.fromValue = 0f;
				sf.toValue = (float)this.g_setting.selectionData.sampleCount;
			}
			// A file recovered at startup is an opened file like a New one, so it is copied too.
			if (this.g_setting.saveState == SaveState.TempSaved ||this.g_setting.saveState == SaveState.New || this.g_setting.saveState == SaveState.Recovery)
			{
				string sourceFile;
				// A file opened or recovered is copied from its own path; a temp-saved capture
				// lives in tempDirectory\serialNumber\tempFile.
				if (this.g_setting.saveState != SaveState.TempSaved)
				{
					sourceFile = this.g_setting.dataFile.FileName;
				}
				else
				{
					sourceFile = this.g_setting.tempDirectory + "\\" + this.g_setting.serialNumber + "\\" + this.g_setting.tempFile;
				}
				// The source file stays open, so saving onto it (compared without regard to case)
				// is refused.
				if (sourceFile.ToUpper().Equals(fileName.ToUpper()))
				{
					if (!FormPowerTool.automationMode)
					{
						MessageBox.Show("Can't save data to this file because it is opened by another process", "Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					}
					Directory.SetCurrentDirectory(currentDirectory);
					return;
				}
				else
				{
					// Without a filter the pt5 and, if it exists, its cd5 companion are copied
					// unchanged.
					if (sf == null)
					{
						DataFileOperator.CopyFileTo(sourceFile, fileName);
						string sourceCd5 = DataFileOperator.cd5_from_pt5(sourceFile);
						string targetCd5 = DataFileOperator.cd5_from_pt5(fileName);
						if (File.Exists(sourceCd5))
						{
							DataFileOperator.CopyFileTo(sourceCd5, targetCd5);
						}
						if (File.Exists(fileName))
						{
							this.g_setting.lastSaveDirectory = Path.GetDirectoryName(fileName);
						}
					}
					else
					{
						this.SaveFilterFile(sourceFile, fileName, sf);
						if (File.Exists(fileName))
						{
							this.g_setting.lastSaveDirectory = Path.GetDirectoryName(fileName);
						}
					}
				}
			}
			if (!FormPowerTool.automationMode)
			{
				// The confirmation box runs on its own thread, so SaveFile returns without waiting
				// for the user to close it.
				new Thread(delegate()
				{
					MessageBox.Show("File saved to " + fileName, "Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}).Start();
			}
			// A temp capture becomes Saved after its first save, and the title and status bar show
			// the new file name.
			if (this.g_setting.saveState == SaveState.TempSaved)
			{
				this.Text = GlobalString.GS_FormTitle + " --" + fileName.Substring(fileName.LastIndexOf('\\') + 1) + "--";
				this.toolStripStatusLabelState.Text = this.g_device.ToString() + this.g_device.Status.ToString() + " ...(" + fileName.Substring(fileName.LastIndexOf('\\') + 1) + ")";
				this.g_setting.saveState = SaveState.Saved;
			}
			if (File.Exists(fileName))
			{
				this.g_setting.lastSaveDirectory = Path.GetDirectoryName(fileName);
			}
			Directory.SetCurrentDirectory(currentDirectory);
		}
		/// <summary>
		/// Shows a Save dialog for pt5 files, starting in the last save directory if it still
		/// exists, and passes the chosen path and filter to SaveFile.
		/// </summary>
		private void SaveToFile(SaveFilter sf)
		{
			string currentDirectory = Directory.GetCurrentDirectory();
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.RestoreDirectory = true;
			saveFileDialog.InitialDirectory = ".";
			if (this.g_setting.lastSaveDirectory != "" && Directory.Exists(this.g_setting.lastSaveDirectory))
			{
				saveFileDialog.InitialDirectory = this.g_setting.lastSaveDirectory;
			}
			saveFileDialog.Filter = "PowerTool 5.0 data file (PT5)|*.pt5";
			if (saveFileDialog.ShowDialog() == DialogResult.OK)
			{
				this.SaveFile(saveFileDialog.FileName, sf);
			}
			Directory.SetCurrentDirectory(currentDirectory);
		}
		/// <summary>
		/// Writes a copy of sourceFile holding only the chosen sample range, optionally with every
		/// step-th sample. The header is updated with the new count and the filter's sample rate.
		/// </summary>
		private void SaveFilterFile(string sourceFile, string targetFile, SaveFilter filter)
		{
			if (filter.rangeType == 0 && filter.sampleType == SampleType.Original)
			{
				DataFileOperator.CopyFileTo(sourceFile, targetFile);
				// The compressed companion goes along, as SaveFile copies it for a save without a
				// filter.
				string cd5File = DataFileOperator.cd5_from_pt5(DataFileOperator.pt5_from_pt4(sourceFile));
				if (File.Exists(cd5File))
				{
					DataFileOperator.CopyFileTo(cd5File, DataFileOperator.cd5_from_pt5(targetFile));
				}
				return;
			}
			// The source is read through a separate operator. The shared data file stays open,
			// because the graph, a later save and the export go on reading it.
			DataFileOperator sourceOperator = new DataFileOperator(sourceFile, FileMode.Open, false, false);
			PowerToolBinData powerToolBinData = default(PowerToolBinData);
			sourceOperator.ReadConfigSectionPt5(ref powerToolBinData);
			DataFileOperator targetOperator = new DataFileOperator(targetFile, FileMode.Create, false, false);
			targetOperator.WriteConfigSectionPt5(ref powerToolBinData);
			// rangeType 0 means the whole file. Otherwise the range is turned into sample indexes.
			if (filter.rangeType == 0)
			{
				filter.fromValueLong = 0uL;
				filter.toValueLong = powerToolBinData.totalCount;
			}
			else
			{
				if (filter.rangeUnit == TimeUnit.Sample)
				{
					filter.fromValueLong = Convert.ToUInt64(filter.fromValue);
					filter.toValueLong = Convert.ToUInt64(filter.toValue);
				}
				else if (filter.rangeUnit == TimeUnit.us)
				{
					// Time units are turned into samples by dividing by the duration of one
					// sample. For example, at a softwareRate of 5000 one sample is 200 us, so 1000
					// us becomes sample 5.
					filter.fromValueLong = Convert.ToUInt64(filter.fromValue / (1E+06f / powerToolBinData.softwareRate));
					filter.toValueLong = Convert.ToUInt64(filter.toValue / (1E+06f / powerToolBinData.softwareRate));
				}
				else if (filter.rangeUnit == TimeUnit.ms)
				{
					filter.fromValueLong = Convert.ToUInt64(filter.fromValue / (1000f / powerToolBinData.softwareRate));
					filter.toValueLong = Convert.ToUInt64(filter.toValue / (1000f / powerToolBinData.softwareRate));
				}
				else if (filter.rangeUnit == TimeUnit.second)
				{
					filter.fromValueLong = Convert.ToUInt64(filter.fromValue / (1f / powerToolBinData.softwareRate));
					filter.toValueLong = Convert.ToUInt64(filter.toValue / (1f / powerToolBinData.softwareRate));
				}
			}
			uint pointFactor = 1u;
			ulong blockStart = 0uL;
			ulong targetCount = 0uL;
			if (filter.fromValueLong < powerToolBinData.totalCount)
			{
				// Reading starts at the 10000-sample block containing fromValueLong. For example,
				// from 23456 the read starts at 20000, and blockFrom = 3456 is the first index used
				// inside that buffer.
				blockStart = Convert.ToUInt64(Math.Truncate((double)filter.fromValueLong / 10000.0)) * 10000uL;
				newDataFileBuffer buffer = new newDataFileBuffer();
				sourceOperator.ReadSamplesBuffer(blockStart, buffer, pointFactor);
				// The count is limited to the samples that exist after fromValueLong. Because
				// fromValueLong is below totalCount, the subtraction on the right cannot wrap.
				targetCount = Math.Min(filter.toValueLong - filter.fromValueLong, Math.Max(0uL, powerToolBinData.totalCount - filter.fromValueLong));
				// The write buffer starts at offset 0 in the target file.
				newDataFileBuffer bufferw = new newDataFileBuffer(0uL, buffer.FieldCount);
				bool done = false;
				ulong blockFrom = filter.fromValueLong - blockStart;
				// Only indexes below the end of the range, and within the read buffer, are copied.
				ulong blockEnd = Math.Min((ulong)buffer.PointCount, filter.toValueLong - blockStart);
				ulong step = 1uL;
				if (filter.sampleType == SampleType.Compress)
				{
					// Compression keeps every step-th sample. For example, 5000 / 500 keeps every
					// 10th sample, and the target count shrinks by the same factor.
					step = (ulong)this.g_setting.swSampleRate / (ulong)filter.sampleValue;
					targetCount /= step;
				}
				int writeResult = 0;
				while (!done)
				{
					ulong index = blockFrom;
					// Points are gathered and flushed in blocks of 10000. Each new write buffer
					// starts where the previous one ended in the target.
					while (index < blockEnd)
					{
						bufferw.AddPoint(buffer.GetPoint((int)index));
						if (bufferw.PointCount >= 10000u)
						{
							writeResult = targetOperator.WriteSamplesBuffer(bufferw);
							if (writeResult != 0)
							{
								// The break leaves only the inner copy loop; the result is checked
								// after the outer loop ends.
								break;
							}
							bufferw = new newDataFileBuffer(bufferw.Offset + bufferw.PointCount, buffer.FieldCount);
						}
						index += step;
					}
					// Offset plus PointCount is the number of points written or waiting so far;
					// once it reaches targetCount, reading stops.
					if (bufferw.PointCount + bufferw.Offset >= targetCount)
					{
						done = true;
					}
					else
					{
						// Otherwise the next block is read from just after the current one, and
						// indexes restart at 0 in it.
						ulong offset = buffer.Offset + (ulong)buffer.PointCount;
						buffer = new newDataFileBuffer();
						sourceOperator.ReadSamplesBuffer(offset, buffer, pointFactor);
						blockFrom = 0uL;
						blockEnd = Math.Min(filter.toValueLong - buffer.Offset, (ulong)buffer.PointCount);
					}
				}
				// A nonzero write result closes both files without updating the target header. -1
				// is reported as a lack of disk space; any other value is reported as the FAT32
				// size limit.
				if (writeResult != 0)
				{
					string message = (writeResult == -1) ? "Please check avaliable disk space." : "Maximum file size on FAT32 disk is 4 Giga bytes.";
					if (!FormPowerTool.automationMode)
					{
						MessageBox.Show("Disk write error!\r\n" + message);
					}
					sourceOperator.CloseFile();
					targetOperator.CloseFile();
					return;
				}
				// Points left over, fewer than 10000, are written last.
				if (bufferw.PointCount > 0u)
				{
					writeResult = targetOperator.WriteSamplesBuffer(bufferw);
				}
				if (writeResult != 0)
				{
					string message = (writeResult == -1) ? "Please check avaliable disk space." : "Maximum file size on FAT32 disk is 4 Giga bytes.";
					if (!FormPowerTool.automationMode)
					{
						MessageBox.Show("Disk write error!\r\n" + message);
					}
					sourceOperator.CloseFile();
					targetOperator.CloseFile();
					return;
				}
			}
			// If fromValueLong was at or past the end, targetCount is still 0, and the header
			// records no samples.
			powerToolBinData.totalCount = targetCount;
			targetOperator.ModifyConfigTotalCount(0uL, powerToolBinData.totalCount);
			targetOperator.ModifyConfigSWSampleRate(filter.sampleValue);
			// The new file's compressed companion, created empty with it, is built from its samples.
			targetOperator.pt5_to_cd5(null);
			sourceOperator.CloseFile();
			targetOperator.CloseFile();
		}
		/// <summary>
		/// Called from any thread: the load is marshalled to the form's UI thread with Invoke
		/// before LoadDataFile runs.
		/// </summary>
		public void LoadFile(string fileName)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new FormPowerTool.LoadFileCallback(this.LoadFile), new object[]
				{
					fileName
				});
				return;
			}
			this.LoadDataFile(fileName);
		}
		/// <summary>
		/// Divides the three sums by count into averages and stores six overall values. The fourth
		/// is sample time (1 / swSampleRate × count) divided by 3600, times the average current,
		/// times 1000. For example, 5000 samples at 5000 per second give 1 / 3600 × current × 1000.
		/// A zero count gives Infinity or NaN rather than an exception.
		/// </summary>
		public void AverageStats(double current, double voltage, double power, ulong count)
		{
			double current2 = current / count;
			double power2 = power / count;
			double volt = voltage / count;
			this.g_setting.overallStats = new double[]
			{
				current2,
				volt,
				power2,
				1f / this.g_setting.swSampleRate * count / 3600f * current2 * 1000.0,
				(double)this.g_setting.selectionData.sampleCount / (double)this.g_setting.hwSampleRate,
				(double)this.g_setting.selectionData.sampleCount
			};
		}
		/// <summary>
		/// Opens a capture file as the shared dataFile, sets the graph's time scale and curves from
		/// its header, reads the first buffer, and then signals the mapping thread. Any exception
		/// shows a message unless in automation mode, and it closes and clears dataFile.
		/// </summary>
		public void LoadDataFile(string fileName)
		{
			try
			{
				// A new unsignaled event is created for each load; SaveFile waits on it.
				FormPowerTool._loadingFile = new ManualResetEvent(false);
				bool pt4sampleSize = false;
				this.g_setting.lCurBufferPos = 0uL;
				if (this.g_setting.dataFile != null)
				{
					this.g_setting.dataFile.CloseFile();
					this.g_setting.dataFile = null;
				}
				FileMode fileMode = FileMode.Open;
				string pt3FileName = "";
				// A pt3 file is not read directly. It is converted into a freshly created temp
				// file in tempDirectory\serialNumber, and that temp file becomes the data file.
				if (fileName.ToLower().EndsWith(".pt3"))
				{
					pt3FileName = fileName;
					string tempFolder = this.g_setting.tempDirectory + "\\" + this.g_setting.serialNumber;
					if (!Directory.Exists(tempFolder))
					{
						Directory.CreateDirectory(tempFolder);
					}
					fileName = tempFolder + "\\" + this.g_setting.tempFile;
					fileMode = FileMode.Create;
				}
				// The pt4 flag is passed to the data file before its first buffer is read.
				if (fileName.ToLower().EndsWith(".pt4"))
				{
					pt4sampleSize = true;
				}
				this.g_setting.dataFile = new DataFileOperator(fileName, fileMode, true, false);
				if (pt3FileName != "")
				{
					this.g_setting.dataFile.pt3Read = File.Open(pt3FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
					this.g_setting.dataFile.pt3Reader = new BinaryReader(this.g_setting.dataFile.pt3Read);
					this.g_setting.dataFile.pt3_to_pt4();
					this.g_setting.dataFile.pt3Read.Close();
					this.g_setting.dataFile.pt3Reader.Close();
					this.g_setting.dataFile.pt3Read = null;
					this.g_setting.dataFile.pt3Reader = null;
				}
				// A file shorter than the header only gets a warning; loading goes on, and reading
				// the config may then fail into the catch.
				if (this.g_setting.dataFile.ptReader.BaseStream.Length < DataFileOperator.Pt5SampleOffset() && !FormPowerTool.automationMode)
				{
					MessageBox.Show("The file is too short to be valid.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
				PowerToolBinData powerToolBinData = default(PowerToolBinData);
				this.g_setting.dataFile.ReadConfigSectionPt5(ref powerToolBinData);
				// loading is true only while the three channel boxes are set from the capture
				// mask.
				this.loading = true;
				this.checkBLegMain.Checked = (((ulong)this.g_setting.captureDataMask & (ulong)this.g_setting.chanMain) != 0uL);
				this.checkBLegUsb.Checked = (((ulong)this.g_setting.captureDataMask & (ulong)this.g_setting.chanUSB) != 0uL);
				this.checkBLegAux.Checked = (((ulong)this.g_setting.captureDataMask & (ulong)this.g_setting.chanAux) != 0uL);
				this.loading = false;
				// Overall stats are computed only when exactly one of Main and USB is checked and
				// that channel's voltage sum is the larger one.
				if (this.checkBLegMain.Checked && !this.checkBLegUsb.Checked && this.g_setting.selectionData.sumMainVoltage > this.g_setting.selectionData.sumUsbVoltage)
				{
					this.AverageStats(this.g_setting.selectionData.sumMainCurrent, this.g_setting.selectionData.sumMainVoltage, this.g_setting.selectionData.sumMainPower, this.g_setting.selectionData.sampleCount);
				}
				else if (!this.checkBLegMain.Checked && this.checkBLegUsb.Checked && this.g_setting.selectionData.sumMainVoltage < this.g_setting.selectionData.sumUsbVoltage)
				{
					this.AverageStats(this.g_setting.selectionData.sumUsbCurrent, this.g_setting.selectionData.sumUsbVoltage, this.g_setting.selectionData.sumUsbPower, this.g_setting.selectionData.sampleCount);
				}
				this.labelCapStatsTimeUnit.Text = this.comboBUnitTime.SelectedItem.ToString();
				this.SetCheckAll();
				// The header name must match the form title, or the file is rejected with a
				// message and nothing more is set up.
				if (powerToolBinData.name.Trim() != GlobalString.GS_FormTitle)
				{
					MessageBox.Show("Error: The specified file is not a valid PowerTool Capture file!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
				else
				{
					if (this.g_setting.selectionData == null)
					{
						this.g_setting.selectionData = new SelectionData();
					}
					// RangeOfMinTime is the length of one sample in the chosen time unit. For
					// example, ms at a swSampleRate of 5000 gives 1000 / 5000 = 0.2 ms per sample.
					// An unknown unit leaves the previous value.
					string timeUnit = this.comboBUnitTime.SelectedItem.ToString().ToLower();
					if (timeUnit != null)
					{
						if (!(timeUnit == "us"))
						{
							if (!(timeUnit == "ms"))
							{
								if (!(timeUnit == "s"))
								{
									if (!(timeUnit == "min"))
									{
										if (timeUnit == "hr")
										{
											this.g_setting.RangeOfMinTime = 0.000277777785f / this.g_setting.swSampleRate;
										}
									}
									else
									{
										this.g_setting.RangeOfMinTime = 0.0166666675f / this.g_setting.swSampleRate;
									}
								}
								else
								{
									this.g_setting.RangeOfMinTime = 1f / this.g_setting.swSampleRate;
								}
							}
							else
							{
								this.g_setting.RangeOfMinTime = 1000f / this.g_setting.swSampleRate;
							}
						}
						else
						{
							this.g_setting.RangeOfMinTime = 1E+06f / this.g_setting.swSampleRate;
						}
					}
					// A converted pt3 counts as TempSaved, so a later save copies it from the temp
					// folder.
					this.g_setting.saveState = (this.g_setting.IsRecovery ? SaveState.Recovery : SaveState.New);
					if (pt3FileName != "")
					{
						this.g_setting.saveState = SaveState.TempSaved;
					}
					this.InitForm();
					this.uiGraph.MainPane.XTimeAxis.StartPoint = 0.0;
					this.textBOffsetTime.Text = "0.00";
					// The graph is mapped once the first buffer is read below. ChangeTime must not
					// wake the mapping thread before that, or both threads read the file at once.
					this.mappingEvent = false;
					this.ChangeTime();
					this.mappingEvent = true;
					this.SetCaptureMask(ref this.g_setting.captureDataMask, ref this.g_setting.fieldCount);
					this.uiGraph.MainPane.ZoomSelRect = null;
					this.g_setting.newCurBuffer = new newDataFileBuffer();
					this.g_setting.dataFile.pt4sampleSize = pt4sampleSize;
					// The first buffer is read from position 0, which was reset at the start of
					// the load.
					this.g_setting.dataFile.ReadSamplesBuffer(this.g_setting.lCurBufferPos, this.g_setting.newCurBuffer, 1u);
					this.g_setting.discCache = null;
					this.g_setting.discCache = new DiscCache();
					// A header total of 0 falls back to the sample count from selectionData.
					if (powerToolBinData.totalCount == 0u)
					{
						powerToolBinData.totalCount = this.g_setting.selectionData.sampleCount;
					}
					// The scroll range covers the whole file in the current time unit.
					this.uiGraph.XMaxScroll = (float)powerToolBinData.totalCount * this.g_setting.RangeOfMinTime;
					this.uiGraph.XMinScroll = 0.0;
					ArrayList fieldMaskUint16Array = Controller.GetFieldMaskUint16Array();
					Hashtable fieldMaskColorArray = Controller.GetFieldMaskColorArray();
					Hashtable fieldMaskStyleArray = Controller.GetFieldMaskStyleArray();
					Hashtable fieldMaskWidthArray = Controller.GetFieldMaskWidthArray();
					this.uiGraph.MainPane.CurveMuster.Clear();
					for (int i = 0; i < fieldMaskUint16Array.Count; i++)
					{
						ushort fieldMask = (ushort)fieldMaskUint16Array[i];
						// Curves start empty and are keyed by the decimal field mask. Here the
						// current, voltage and marker axes are exclusive, in that order.
						Curve curve = this.uiGraph.MainPane.AddCurve(fieldMask.ToString(), (double[])null, (double[])null, (Color)fieldMaskColorArray[fieldMask], (DashStyle)fieldMaskStyleArray[fieldMask], (float)fieldMaskWidthArray[fieldMask]);
						if (((uint)fieldMask & this.g_setting.fieldCurrMask) != 0u)
						{
							curve.IsYCAxis = true;
						}
						else if (((uint)fieldMask & this.g_setting.fieldVoltMask) != 0u)
						{
							curve.IsYVAxis = true;
						}
						else if (((uint)fieldMask & this.g_setting.chanMarker) != 0u)
						{
							curve.IsYMAxis = true;
						}
					}
					this.SetCheckAll();
					// Factors picked by a unit combo's index; an index of -1 (nothing selected) is
					// clamped to 0. Voltage curves get an extra factor of 1000.
					float[] unitFactors = new float[]
					{
						0.001f,
						1f,
						1000f
					};
					for (int j = 0; j < fieldMaskUint16Array.Count; j++)
					{
						ushort key = (ushort)fieldMaskUint16Array[j];
						Curve curve2 = this.uiGraph.MainPane.CurveMuster[key.ToString()];
						if (curve2 != null)
						{
							if (((uint)key & this.g_setting.fieldCurrMask) != 0u)
							{
								curve2.IsYCAxis = true;
								int selectedIndex = this.comboBUnitCurrent.SelectedIndex;
								curve2.UnitValueY = unitFactors[Math.Max(selectedIndex, 0)];
							}
							else if (((uint)key & this.g_setting.fieldVoltMask) != 0u)
							{
								curve2.IsYVAxis = true;
								int selectedIndex2 = this.comboBUnitVout.SelectedIndex;
								curve2.UnitValueY = 1000f * unitFactors[Math.Max(selectedIndex2, 0)];
							}
							else if (((uint)key & this.g_setting.fieldPwrMask) != 0u)
							{
								int selectedIndex3 = this.comboBUnitPower.SelectedIndex;
								curve2.UnitValueY = unitFactors[Math.Max(selectedIndex3, 0)];
							}
						}
					}
					this.uiGraph.ChangeScale();
					this.uiGraph.Invalidate();
					this.Text = GlobalString.GS_FormTitle + " --" + fileName.Substring(fileName.LastIndexOf('\\') + 1) + "--";
					this.toolStripStatusLabelDate.Text = GlobalString.GS_CAPTUREDATE + " " + DateTime.FromBinary(powerToolBinData.captureDate).ToString();
					if (this.g_device != null)
					{
						this.toolStripStatusLabelState.Text = this.g_device.ToString() + this.g_device.Status.ToString() + " ...(" + fileName.Substring(fileName.LastIndexOf('\\') + 1) + ")";
					}
					this.g_setting.voutSetting = (VoutSetting)Enum.Parse(typeof(VoutSetting), powerToolBinData.voutSetting.ToString());
					this.g_setting.vout = powerToolBinData.voutValue;
					this.labelVout.Text = this.g_setting.vout.ToString("N2", CultureInfo.InvariantCulture);
					this.bOpenFile = true;
					// Everything the mapping thread reads is set up before this point, so the
					// event is raised last.
					Win32.SetEvent(this.hEventStartMapping);
				}
			}
			catch (Exception ex)
			{
				if (!FormPowerTool.automationMode)
				{
					MessageBox.Show("File load error!\n" + ex.Message + "\n" + ex.StackTrace, "Information", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				}
				if (this.g_setting.dataFile != null)
				{
					this.g_setting.dataFile.CloseFile();
				}
				this.g_setting.dataFile = null;
			}
		}
	}
}
