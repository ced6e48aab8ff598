/*
 * Event handlers for a partial Form that turn user edits into changes on the uiGraph control and
 * on the shared g_setting object. Tick-size and tick-count combo boxes go through ChangeTime,
 * ChangePower, ChangeCurrent or ChangeVout. Each sets an axis step and end point, then calls
 * ChangeScale and Invalidate. Every legend check box ends in SetCheckAll, which rebuilds the
 * plotted curves, the g_setting field flags, the parallel fieldMasks/fieldNames lists and the two
 * cursor combo boxes. Warning and error dialogs are skipped when automationMode is set. The
 * checkControl, loading and _isRunning flags decide which parts of a rebuild run.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Resources;
using System.Globalization;
using System.Security.Principal;
using PowerBox.UIGraph;
using MathNet.Numerics;

namespace PowerTool
{
	/// <summary>
	/// Description of FormPowerTool.
	/// </summary>
	public partial class FormPowerTool : Form
	{
		#region Form Event Handler

		/// <summary>
		/// Validates a typed voltage tick size, parsed with the invariant culture. A value of zero
		/// or less cancels validation, so focus stays in the box. A value above
		/// MAXTICK_OF_VOLTAGEAXIS times the integer value of the axis UnitSort is clamped to that
		/// limit, and the clamp is written back to the box. A tick that would give more than 100
		/// ticks across the current span is refused by putting the old step back in the box.
		/// Otherwise the tick becomes the new step.
		/// </summary>
		private void textBTickVout_Validating(object sender, CancelEventArgs e)
		{
			TextBox box = (TextBox)sender;
			try
			{
				// A non-numeric entry throws here and ends in the catch block, which cancels
				// validation.
				double tick = double.Parse(box.Text.Trim(), CultureInfo.InvariantCulture);
				if (tick <= 0)
				{
					e.Cancel = true;
					if (!automationMode)
					{
						MessageBox.Show("Please input a number > 0", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
					return;
				}
				// The clamp case does not cancel validation: the user leaves the box with the
				// clamped value already applied and shown.
				if (tick > g_setting.MAXTICK_OF_VOLTAGEAXIS
					 * (int)this.uiGraph.MainPane.YVoltageAxis.UnitSort)
				{
					this.uiGraph.MainPane.YVoltageAxis.StepValue = g_setting.MAXTICK_OF_VOLTAGEAXIS
						 * (int)this.uiGraph.MainPane.YVoltageAxis.UnitSort;
					box.Text = this.uiGraph.MainPane.YVoltageAxis.StepValue.ToString(CultureInfo.InvariantCulture);
					this.uiGraph.ChangeScale();
					this.uiGraph.Invalidate();
					return;
				}
				// Example: an axis from 0 to 5 with a typed tick of 0.01 gives 0.01 * 100 = 1, and
				// 5 > 1, so the entry is refused. A tick of 0.05 gives 5, which is not greater
				// than 5, so it is accepted.
				if ((this.uiGraph.MainPane.YVoltageAxis.EndPoint
				       - this.uiGraph.MainPane.YVoltageAxis.StartPoint) > tick * 100)
				{
					box.Text = this.uiGraph.MainPane.YVoltageAxis.StepValue.ToString(CultureInfo.InvariantCulture);
				}
				else
				{
					this.uiGraph.MainPane.YVoltageAxis.StepValue = tick;
					this.uiGraph.ChangeScale();
					this.uiGraph.Invalidate();
				}
			}
			catch
			{
				// Any exception in the try block lands here, including ones thrown by the graph
				// calls, and keeps focus in the box.
				e.Cancel = true;
				if (!automationMode)
				{
					MessageBox.Show("Invalid data format of vout tick", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
		}

		/// <summary>
		/// Switches the voltage axis unit. The selected index 0, 1 or 2 sets the axis UnitSort,
		/// g_setting.voltStatUnit and the voltMulti factor (1, 1000 or 1000000) that other code
		/// uses to scale voltages. Any other index leaves those settings as they were, but the
		/// title, offset text and curves are still refreshed.
		/// </summary>
		private void comboBUnitVout_SelectedIndexChanged(object sender, EventArgs e)
		{
			// The handler can run before the graph pane exists, and also when
			// pictureBoxResetDefault_DoubleClick calls it directly.
			if (this.uiGraph.MainPane == null)
			{
				return;
			}

			// Any pending zoom selection rectangle is dropped before the unit changes.
			this.uiGraph.MainPane.ZoomSelRect = null;

			try
			{
				string title = comboBUnitVout.SelectedItem.ToString();
				switch (comboBUnitVout.SelectedIndex)
				{
					case 0: /* Volts */
						this.uiGraph.MainPane.YVoltageAxis.ScaleFormat = "g";
						this.uiGraph.MainPane.YVoltageAxis.UnitSort = UnitScale.PreUnit;
						g_setting.voltStatUnit = (int) VoltStatUnit.V;
						g_setting.voltMulti = 1.0;
						break;
					case 1: /* MilliVolts */
						this.uiGraph.MainPane.YVoltageAxis.ScaleFormat = "g";
						this.uiGraph.MainPane.YVoltageAxis.UnitSort = UnitScale.MilUnit;
						g_setting.voltStatUnit = (int)VoltStatUnit.mV;
						g_setting.voltMulti = 1000.0;
						break;
					case 2: /* MicroVolts */
						this.uiGraph.MainPane.YVoltageAxis.ScaleFormat = "g";
						this.uiGraph.MainPane.YVoltageAxis.UnitSort = UnitScale.MicUnit;
						g_setting.voltStatUnit = (int)VoltStatUnit.uV;
						g_setting.voltMulti = 1000000.0;
						break;
				}
				// The offset box is rewritten in fixed-point format from the axis StartPoint, so
				// it shows the start as the axis now holds it.
				this.textBOffsetVout.Text = this.uiGraph.MainPane.YVoltageAxis.StartPoint.ToString("F", CultureInfo.InvariantCulture);
				this.label43.Text = this.voltUnits();
				this.refreshCurve();
				// The axis title is the combo item's display text, captured before the switch.
				this.uiGraph.MainPane.YVoltageAxis.AxisTitle = title;
				this.uiGraph.Invalidate();
				this.uiGraph.Focus();
			}
			catch
			{
			}
		}

		/// <summary>
		/// Rebuilds the whole curve selection from the check boxes rather than applying a single
		/// change. It first removes every channel and field key combination and both marker keys.
		/// It then adds back the checked ones in display order: Main, USB, Aux, and within each
		/// channel power, current, voltage as min, avg, max. Each curve key is a channel mask ORed
		/// with a field mask. Nothing happens while checkControl is false.
		/// </summary>
		private void SetCheckAll()
		{
			if (!checkControl)
			{
				return;
			}
			ushort[] chanMasks = {(ushort) g_setting.chanMain, (ushort) g_setting.chanUSB, (ushort) g_setting.chanAux};
			ushort[] fieldMasks = {
				(ushort) g_setting.fieldMinPwr, (ushort) g_setting.fieldAvgPwr, (ushort) g_setting.fieldMaxPwr,
				(ushort) g_setting.fieldMinCurr, (ushort) g_setting.fieldAvgCurr, (ushort) g_setting.fieldMaxCurr,
				(ushort) g_setting.fieldMinVolt, (ushort) g_setting.fieldAvgVolt, (ushort) g_setting.fieldMaxVolt
			};

			// The quantity flags are cleared here because the adds below only OR bits in.
			g_setting.powerField = SelectField.None;
			g_setting.currentField = SelectField.None;
			g_setting.voltageField = SelectField.None;
			g_setting.markerField = SelectField.None;

			/* Clear existing channels.
			 * I do most code explicitly, but here on the remove side it is easy to iterate though
			 * them.
			 */
			for (int iChan = 0; iChan < chanMasks.Length; iChan++)
			{
				// 3 channel masks times 9 field masks gives 27 keys, all removed whether or not
				// they are currently shown.
				for (int iField = 0; iField < fieldMasks.Length; iField++)
				{
					removeCurve((ushort)(chanMasks[iChan] | fieldMasks[iField]));
				}
			}

			/* Remove trigger markers if present */
			ushort Key = (ushort)(g_setting.chanMarker | g_setting.fieldMarker0);
			// The two marker keys are removed here and are not added back anywhere in this method.
			removeCurve(Key);
			Key = (ushort)(g_setting.chanMarker | g_setting.fieldMarker1);
			removeCurve(Key);

			// fieldMasks and fieldNames are parallel lists whose entry 0 is always mask 0 named
			// "None". A cursor index chosen in the combo boxes therefore lines up with both lists.
			this.fieldMasks.Clear();
			this.fieldNames.Clear();
			this.fieldMasks.Add(0);
			this.fieldNames.Add("None");

			ushort chan;
			SelectField channan;

			/* Add field masks in the order that they will be displayed
			 */
			chan = g_setting.chanMain;
			// The Main block keeps its channel in locals, while the USB and Aux blocks repeat the
			// same pattern with their channel mask and flag written inline.
			channan = SelectField.Main;
			if (this.checkBLegMain.Checked)
			{
				if (this.checkBLegPowerMin.Checked)
				{
					addCurve((ushort)(chan | g_setting.fieldMinPwr));
					// Each quantity's flag gathers channel and statistic bits. For example, Main
					// with Min and Avg checked for power gives powerField = Main | Min | Avg.
					g_setting.powerField |= (channan | SelectField.Min);
					this.fieldMasks.Add((ushort)(chan | g_setting.fieldMinPwr));
					this.fieldNames.Add("Min Main Power");
				}

				if (this.checkBLegPowerAvg.Checked)
				{
					addCurve((ushort)(chan | g_setting.fieldAvgPwr));
					g_setting.powerField |= (channan | SelectField.Avg);
					this.fieldMasks.Add((ushort)(chan | g_setting.fieldAvgPwr));
					this.fieldNames.Add("Avg Main Power");
				}

				if (this.checkBLegPowerMax.Checked)
				{
					addCurve((ushort)(chan | g_setting.fieldMaxPwr));
					g_setting.powerField |= (channan | SelectField.Max);
					this.fieldMasks.Add((ushort)(chan | g_setting.fieldMaxPwr));
					this.fieldNames.Add("Max Main Power");
				}

				if (this.checkBLegCurrentMin.Checked)
				{
					addCurve((ushort)(chan | g_setting.fieldMinCurr));
					g_setting.currentField |= (channan | SelectField.Min);
					this.fieldMasks.Add((ushort)(chan | g_setting.fieldMinCurr));
					this.fieldNames.Add("Min Main Current");
				}

				if (this.checkBLegCurrentAvg.Checked)
				{
					addCurve((ushort)(chan | g_setting.fieldAvgCurr));
					g_setting.currentField |= (channan | SelectField.Avg);
					this.fieldMasks.Add((ushort)(chan | g_setting.fieldAvgCurr));
					this.fieldNames.Add("Avg Main Current");
				}

				if (this.checkBLegCurrentMax.Checked)
				{
					addCurve((ushort)(chan | g_setting.fieldMaxCurr));
					g_setting.currentField |= (channan | SelectField.Max);
					this.fieldMasks.Add((ushort)(chan | g_setting.fieldMaxCurr));
					this.fieldNames.Add("Max Main Current");
				}

				if (this.checkBLegVoltageMin.Checked)
				{
					addCurve((ushort)(chan | g_setting.fieldMinVolt));
					g_setting.voltageField |= (channan | SelectField.Min);
					this.fieldMasks.Add((ushort)(chan | g_setting.fieldMinVolt));
					this.fieldNames.Add("Min Main Voltage");
				}

				if (this.checkBLegVoltageAvg.Checked)
				{
					addCurve((ushort)(chan | g_setting.fieldAvgVolt));
					g_setting.voltageField |= (channan | SelectField.Avg);
					this.fieldMasks.Add((ushort)(chan | g_setting.fieldAvgVolt));
					this.fieldNames.Add("Avg Main Voltage");
				}

				if (this.checkBLegVoltageMax.Checked)
				{
					addCurve((ushort)(chan | g_setting.fieldMaxVolt));
					g_setting.voltageField |= (channan | SelectField.Max);
					this.fieldMasks.Add((ushort)(chan | g_setting.fieldMaxVolt));
					this.fieldNames.Add("Max Main Voltage");
				}
			}

			if (this.checkBLegUsb.Checked)
			{
				if (this.checkBLegPowerMin.Checked)
				{
					addCurve((ushort) (g_setting.chanUSB | g_setting.fieldMinPwr));
					g_setting.powerField |= (SelectField.Min | SelectField.Usb);
					this.fieldMasks.Add((ushort)(g_setting.chanUSB | g_setting.fieldMinPwr));
					this.fieldNames.Add("Min USB Power");
				}

				if (this.checkBLegPowerAvg.Checked)
				{
					addCurve((ushort) (g_setting.chanUSB | g_setting.fieldAvgPwr));
					g_setting.powerField |= (SelectField.Avg | SelectField.Usb);
					this.fieldMasks.Add((ushort)(g_setting.chanUSB | g_setting.fieldAvgPwr));
					this.fieldNames.Add("Avg USB Power");
				}

				if (this.checkBLegPowerMax.Checked)
				{
					addCurve((ushort) (g_setting.chanUSB | g_setting.fieldMaxPwr));
					g_setting.powerField |= (SelectField.Max | SelectField.Usb);
					this.fieldMasks.Add((ushort)(g_setting.chanUSB | g_setting.fieldMaxPwr));
					this.fieldNames.Add("Max USB Power");
				}

				if (this.checkBLegCurrentMin.Checked)
				{
					addCurve((ushort) (g_setting.chanUSB | g_setting.fieldMinCurr));
					g_setting.currentField |= (SelectField.Min | SelectField.Usb);
					this.fieldMasks.Add((ushort)(g_setting.chanUSB | g_setting.fieldMinCurr));
					this.fieldNames.Add("Min USB Current");
				}

				if (this.checkBLegCurrentAvg.Checked)
				{
					addCurve((ushort) (g_setting.chanUSB | g_setting.fieldAvgCurr));
					g_setting.currentField |= (SelectField.Avg | SelectField.Usb);
					this.fieldMasks.Add((ushort)(g_setting.chanUSB | g_setting.fieldAvgCurr));
					this.fieldNames.Add("Avg USB Current");
				}

				if (this.checkBLegCurrentMax.Checked)
				{
					addCurve((ushort) (g_setting.chanUSB | g_setting.fieldMaxCurr));
					g_setting.currentField |= (SelectField.Max | SelectField.Usb);
					this.fieldMasks.Add((ushort)(g_setting.chanUSB | g_setting.fieldMaxCurr));
					this.fieldNames.Add("Max USB Current");
				}

				if (this.checkBLegVoltageMin.Checked)
				{
					addCurve((ushort) (g_setting.chanUSB | g_setting.fieldMinVolt));
					g_setting.voltageField |= (SelectField.Min | SelectField.Usb);
					this.fieldMasks.Add((ushort)(g_setting.chanUSB | g_setting.fieldMinVolt));
					this.fieldNames.Add("Min USB Voltage");
				}

				if (this.checkBLegVoltageAvg.Checked)
				{
					addCurve((ushort) (g_setting.chanUSB | g_setting.fieldAvgVolt));
					g_setting.voltageField |= (SelectField.Avg | SelectField.Usb);
					this.fieldMasks.Add((ushort)(g_setting.chanUSB | g_setting.fieldAvgVolt));
					this.fieldNames.Add("Avg USB Voltage");
				}

				if (this.checkBLegVoltageMax.Checked)
				{
					addCurve((ushort) (g_setting.chanUSB | g_setting.fieldMaxVolt));
					g_setting.voltageField |= (SelectField.Max | SelectField.Usb);
					this.fieldMasks.Add((ushort)(g_setting.chanUSB | g_setting.fieldMaxVolt));
					this.fieldNames.Add("Max USB Voltage");
				}
			}
			if (this.checkBLegAux.Checked)
			{
				if (this.checkBLegPowerMin.Checked)
				{
					addCurve((ushort) (g_setting.chanAux | g_setting.fieldMinPwr));
					g_setting.powerField |= (SelectField.Min | SelectField.Aux);
					this.fieldMasks.Add((ushort)(g_setting.chanAux | g_setting.fieldMinPwr));
					this.fieldNames.Add("Min Aux Power");
				}

				if (this.checkBLegPowerAvg.Checked)
				{
					addCurve((ushort) (g_setting.chanAux | g_setting.fieldAvgPwr));
					g_setting.powerField |= (SelectField.Avg | SelectField.Aux);
					this.fieldMasks.Add((ushort)(g_setting.chanAux | g_setting.fieldAvgPwr));
					this.fieldNames.Add("Avg Aux Power");
				}

				if (this.checkBLegPowerMax.Checked)
				{
					addCurve((ushort) (g_setting.chanAux | g_setting.fieldMaxPwr));
					g_setting.powerField |= (SelectField.Max | SelectField.Aux);
					this.fieldMasks.Add((ushort)(g_setting.chanAux | g_setting.fieldMaxPwr));
					this.fieldNames.Add("Max Aux Power");
				}

				if (this.checkBLegCurrentMin.Checked)
				{
					addCurve((ushort) (g_setting.chanAux | g_setting.fieldMinCurr));
					g_setting.currentField |= (SelectField.Min | SelectField.Aux);
					this.fieldMasks.Add((ushort)(g_setting.chanAux | g_setting.fieldMinCurr));
					this.fieldNames.Add("Min Aux Current");
				}

				if (this.checkBLegCurrentAvg.Checked)
				{
					addCurve((ushort) (g_setting.chanAux | g_setting.fieldAvgCurr));
					g_setting.currentField |= (SelectField.Avg | SelectField.Aux);
					this.fieldMasks.Add((ushort)(g_setting.chanAux | g_setting.fieldAvgCurr));
					this.fieldNames.Add("Avg Aux Current");
				}

				if (this.checkBLegCurrentMax.Checked)
				{
					addCurve((ushort) (g_setting.chanAux | g_setting.fieldMaxCurr));
					g_setting.currentField |= (SelectField.Max | SelectField.Aux);
					this.fieldMasks.Add((ushort)(g_setting.chanAux | g_setting.fieldMaxCurr));
					this.fieldNames.Add("Max Aux Current");
				}

				if (this.checkBLegVoltageMin.Checked)
				{
					addCurve((ushort) (g_setting.chanAux | g_setting.fieldMinVolt));
					g_setting.voltageField |= (SelectField.Min | SelectField.Aux);
					this.fieldMasks.Add((ushort)(g_setting.chanAux | g_setting.fieldMinVolt));
					this.fieldNames.Add("Min Aux Voltage");
				}

				if (this.checkBLegVoltageAvg.Checked)
				{
					addCurve((ushort) (g_setting.chanAux | g_setting.fieldAvgVolt));
					g_setting.voltageField |= (SelectField.Avg | SelectField.Aux);
					this.fieldMasks.Add((ushort)(g_setting.chanAux | g_setting.fieldAvgVolt));
					this.fieldNames.Add("Avg Aux Voltage");
				}

				if (this.checkBLegVoltageMax.Checked)
				{
					addCurve((ushort) (g_setting.chanAux | g_setting.fieldMaxVolt));
					g_setting.voltageField |= (SelectField.Max | SelectField.Aux);
					this.fieldMasks.Add((ushort)(g_setting.chanAux | g_setting.fieldMaxVolt));
					this.fieldNames.Add("Max Aux Voltage");
				}
			}

			// The old cursor selections are saved by display name before the combos are cleared,
			// so a cursor that still exists after the rebuild stays selected.
			string redName = comboBCursorRed.SelectedIndex != -1 ? comboBCursorRed.SelectedItem.ToString() : "";
			string blueName = comboBCursorBlue.SelectedIndex != -1 ? comboBCursorBlue.SelectedItem.ToString() : "";
			bool foundRed = false;
			bool foundBlue = false;

			comboBCursorRed.Items.Clear();
			comboBCursorBlue.Items.Clear();
			for (int i = 0; i < this.fieldNames.Count; i++)
			{
				string str = (string) this.fieldNames[i];

				comboBCursorRed.Items.Add(str);
				comboBCursorBlue.Items.Add(str);

				if (redName == str)
				{
					foundRed = true;
					// The list entry is turned into text and parsed back to get the ushort curve
					// key handed to the graph cursor.
					string mask = this.fieldMasks[i].ToString();
					this.uiGraph.RedCursor = ushort.Parse(mask);
					comboBCursorRed.SelectedIndex = i;
				}

				if (blueName == str)
				{
					foundBlue = true;
					string mask = this.fieldMasks[i].ToString();
					this.uiGraph.BlueCursor = ushort.Parse(mask);
					comboBCursorBlue.SelectedIndex = i;
				}
			}

			/* Size the drop-down lists to fit the longest entry. */

			Font comboFont = comboBCursorBlue.Font;
			// The Graphics object is made only to measure text and is disposed after both lists
			// are measured.
			Graphics g = CreateGraphics();
			int longest = 0;
			foreach (object o in comboBCursorBlue.Items)
			{
				string str = o.ToString();
				longest = Math.Max(longest, (int)g.MeasureString(str, comboFont).Width);
			}
			foreach (object o in comboBCursorRed.Items)
			{
				string str = o.ToString();
				longest = Math.Max(longest, (int)g.MeasureString(str, comboFont).Width);
			}
			// Both drop-downs get the width of the widest entry in either list, plus 24 pixels of
			// padding.
			comboBCursorBlue.DropDownWidth = comboBCursorRed.DropDownWidth = longest + 24;
			g.Dispose();

			// A cursor whose field is no longer plotted falls back to the "None" entry at index 0
			// and key 0.
			if (!foundRed)
			{
				comboBCursorRed.SelectedIndex = 0;
				this.uiGraph.RedCursor = 0;
			}

			if (!foundBlue)
			{
				comboBCursorBlue.SelectedIndex = 0;
				this.uiGraph.BlueCursor = 0;
			}

			// The voltage and statistics radio buttons are reset only while no capture is running.
			if (!this._isRunning)
			{
				/* Don't select first voltage if it's not available. */
				this.SetVoltageRadioButtons();
				this.SetStatsRadioButtons();
			}
		}

		/// <summary>
		/// Each legend check box handler below just rebuilds the full selection through
		/// SetCheckAll.
		/// </summary>
		private void checkBLegPowerAvg_CheckedChanged(object sender, EventArgs e)
		{
			SetCheckAll();
		}

		private void checkBLegPowerMin_CheckedChanged(object sender, EventArgs e)
		{
			SetCheckAll();
		}

		private void checkBLegPowerMax_CheckedChanged(object sender, EventArgs e)
		{
			SetCheckAll();
		}

		private void checkBLegCurrentAvg_CheckedChanged(object sender, EventArgs e)
		{
			SetCheckAll();
		}

		private void checkBLegCurrentMin_CheckedChanged(object sender, EventArgs e)
		{
			SetCheckAll();
		}

		private void checkBLegCurrentMax_CheckedChanged(object sender, EventArgs e)
		{
			SetCheckAll();
		}

		private void checkBLegVoutAvg_CheckedChanged(object sender, EventArgs e)
		{
			SetCheckAll();
		}

		private void checkBLegVoutMin_CheckedChanged(object sender, EventArgs e)
		{
			SetCheckAll();
		}

		private void checkBLegVoutMax_CheckedChanged(object sender, EventArgs e)
		{
			SetCheckAll();
		}

		private void labelPower_DoubleClick(object sender, EventArgs e)
		{
		}

		private void labelScaleCurrent_DoubleClick(object sender, EventArgs e)
		{
		}

		private void labelScaleVout_DoubleClick(object sender, EventArgs e)
		{
		}

		private void labelScaleTime_DoubleClick(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Saving is refused with a warning while saveState is NoData. Otherwise the SaveFilter
		/// handed to the DataOptions dialog is passed to SaveToFile, but only when that dialog
		/// returns OK.
		/// </summary>
		private void buttonSaveOption_Click(object sender, System.EventArgs e)
		{
			if (g_setting.saveState == SaveState.NoData)
			{
				if (!automationMode)
				{
					MessageBox.Show("No captured data save to a file.", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			else
			{
				SaveFilter save = new SaveFilter();
				DataOptions dataOpt = new DataOptions(save);
				if (dataOpt.ShowDialog() == DialogResult.OK)
				{
					SaveToFile(save);
				}
			}
		}

		#region Control Property switch(Trigger,offset,Tick size, Tick number)

		/// <summary>
		/// Selects the whole text on click, so a new offset can be typed over the old one.
		/// </summary>
		private void textBOffsetTime_MouseClick(object sender, MouseEventArgs e)
		{
			((TextBox)sender).SelectAll();
		}

		private void textBOffsetCurrent_MouseClick(object sender, MouseEventArgs e)
		{
			((TextBox)sender).SelectAll();
		}

		private void textBOffsetVout_MouseClick(object sender, MouseEventArgs e)
		{
			((TextBox)sender).SelectAll();
		}

		private void textBOffsetPower_MouseClick(object sender, MouseEventArgs e)
		{
			((TextBox)sender).SelectAll();
		}

		/// <summary>
		/// Toggle between showing inst power and inst current.
		/// </summary>
		private void labelInstPower_DoubleClick(object sender, EventArgs e)
		{
			// bIsInstPower being false means current is shown now, so this click switches the
			// display to power. The flag is flipped afterwards, so it is true while power is
			// displayed.
			if (!bIsInstPower)
			{
				this.labelTileInstPower.Text = "Inst Power";
				this.labelInstPowerUnit.Text = powerUnits();
			}
			else
			{
				this.labelTileInstPower.Text = "Inst Current";
				this.labelInstPowerUnit.Text = currentUnits();
			}
			bIsInstPower = !bIsInstPower;
		}

		private void textBOffsetTime_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Character 13 is Enter. Marking it handled stops the single-line TextBox from acting
			// on it further.
			if (e.KeyChar == 13)
			{
				e.Handled = true;
			}
		}

		private void textBOffsetPower_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == 13)
			{
				e.Handled = true;
			}
		}

		private void textBOffsetCurrent_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == 13)
			{
				e.Handled = true;
			}
		}

		private void textBOffsetVout_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (e.KeyChar == 13)
			{
				e.Handled = true;
			}
		}

		/// <summary>
		/// Same toggle as labelInstPower_DoubleClick. The button caption always shows the other
		/// unit, the one the next click will switch to.
		/// </summary>
		private void buttonInstPower_Click(object sender, EventArgs e)
		{
			if (!bIsInstPower)
			{
				this.labelTileInstPower.Text = "Inst Power";
				this.labelInstPowerUnit.Text = powerUnits();
				this.buttonInstPower.Text = currentUnits();
			}
			else
			{
				this.labelTileInstPower.Text = "Inst Current";
				this.labelInstPowerUnit.Text = currentUnits();
				this.buttonInstPower.Text = powerUnits();
			}
			bIsInstPower = !bIsInstPower;
		}

		private void buttonParameters_Click(object sender, EventArgs e)
		{
			try
			{
				SetParameters f = new SetParameters();
				// The button is disabled while the modal dialog is open. Afterwards it is
				// re-enabled only outside automation mode.
				buttonParameters.Enabled = false;

				f.ShowDialog();
				buttonParameters.Enabled = !automationMode;
			}
			catch
			{
			}
		}

		private void pictureBoxResetDefault_DoubleClick(object sender, EventArgs e)
		{
			// Re-runs the scale and unit handlers with their current selections and null event
			// args, to reapply each axis setting.
			this.labelScaleTime_DoubleClick(this.labelScaleTime, null);
			this.comboBUnitPower_SelectedIndexChanged(this.comboBUnitPower, null);
			this.comboBUnitCurrent_SelectedIndexChanged(this.comboBUnitCurrent, null);
			this.comboBUnitVout_SelectedIndexChanged(this.comboBUnitVout, null);
		}
		#endregion

		/// <summary>
		/// Returns how many of the three channel check boxes are checked, from 0 to 3.
		/// </summary>
		int ChannelCount()
		{
			int chCount = 0;

			if (this.checkBLegMain.Checked)
			{
				chCount += 1;
			}
			if (this.checkBLegUsb.Checked)
			{
				chCount += 1;
			}
			if (this.checkBLegAux.Checked)
			{
				chCount += 1;
			}

			return chCount;
		}

		private void checkBLegMain_CheckedChanged(object sender, EventArgs e)
		{
			// While loading is set, the one-channel rule is skipped so saved settings can be
			// applied in any order.
			if (!this.loading)
			{
				// The box is already unchecked when this event fires, so a count of 0 means the
				// last active channel was just cleared. Setting Checked back to true raises this
				// event again, which runs SetCheckAll before the outer call runs it once more.
				if (!this.checkBLegMain.Checked &&
					 ChannelCount() == 0)
				{
					if (!automationMode)
					{
						MessageBox.Show("At least one channel must be active.", "Error S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					this.checkBLegMain.Checked = true;
				}
			}

			SetCheckAll();
		}

		private void checkBLegUsb_CheckedChanged(object sender, EventArgs e)
		{
			if (!this.loading)
			{
				if (!this.checkBLegUsb.Checked &&
					 ChannelCount() == 0)
				{
					if (!automationMode)
					{
						MessageBox.Show("At least one channel must be active.", "Error S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					this.checkBLegUsb.Checked = true;
				}
			}

			SetCheckAll();
		}

		private void checkBLegAux_CheckedChanged(object sender, EventArgs e)
		{
			if (!this.loading)
			{
				if (!this.checkBLegAux.Checked &&
					 ChannelCount() == 0)
				{
					if (!automationMode)
					{
						MessageBox.Show("At least one channel must be active.", "Error S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					this.checkBLegAux.Checked = true;
				}
			}

			SetCheckAll();
		}

		/// <summary>
		/// Sets the time axis so that it spans the tick count times the tick size, starting from
		/// its current start. For example, 10 ticks of 0.5 gives a span of 5, so a start of 2 gives
		/// an end of 7. Both combo items must parse as invariant-culture numbers. Nothing changes
		/// until both combos have a selection.
		/// </summary>
		private void ChangeTime()
		{
			if (this.comboBNumTicksTime.SelectedItem == null
				 || this.comboBTickSizeTime.SelectedItem == null)
			{
				return;
			}
			double iNumTick = Double.Parse(this.comboBNumTicksTime.SelectedItem.ToString(), System.Globalization.CultureInfo.InvariantCulture);

			double iTickSize = Double.Parse(this.comboBTickSizeTime.SelectedItem.ToString(), System.Globalization.CultureInfo.InvariantCulture);
			double iScaleTotleTime = iNumTick * iTickSize;
			this.uiGraph.MainPane.XTimeAxis.StepValue = iTickSize;
			this.uiGraph.MainPane.XTimeAxis.EndPoint =
				this.uiGraph.MainPane.XTimeAxis.StartPoint
			   + iScaleTotleTime;

			// When stopped or zoomed, the end point is set from the start again, and the mapping
			// thread's event is signalled through Win32.SetEvent if mappingEvent is set.
			if (g_setting.runState == RunState.Stoping ||
				 g_setting.runState == RunState.RunningZoomWhenStop ||
				 g_setting.runState == RunState.RunningZoomWhenRun)
			{
				this.uiGraph.MainPane.XTimeAxis.EndPoint =
					this.uiGraph.MainPane.XTimeAxis.StartPoint
					 + iScaleTotleTime;

				if (this.mappingEvent)
				{
					Win32.SetEvent(this.hEventStartMapping);
				}
			}
			else if (g_setting.runState == RunState.Running ||
					    g_setting.runState == RunState.RunningCapturing)
			{
				// While running or capturing, if the span differs from the new total, the start
				// moves to curvePointCount times RangeOfMinTime. All curves are then cleared, so
				// data from the old window is not drawn on the new scale.
				if ((this.uiGraph.MainPane.XTimeAxis.EndPoint
					  - this.uiGraph.MainPane.XTimeAxis.StartPoint)
					 != iScaleTotleTime)
				{
					this.uiGraph.MainPane.XTimeAxis.StartPoint =
						(g_setting.curvePointCount * g_setting.RangeOfMinTime);
					this.uiGraph.MainPane.XTimeAxis.EndPoint =
						this.uiGraph.MainPane.XTimeAxis.StartPoint
						 + iScaleTotleTime;

					for (int i = 0; i < this.uiGraph.MainPane.CurveMuster.Count; i++)
					{
						this.uiGraph.MainPane.CurveMuster[i].Clear();
					}
				}
			}
			this.uiGraph.ChangeScale();
			this.uiGraph.Invalidate();
		}

		private void comboBTickSizeTime_SelectedIndexChanged(object sender, EventArgs e)
		{
			ChangeTime();
			this.uiGraph.Focus();
		}

		private void comboBNumTicksTime_SelectedIndexChanged(object sender, EventArgs e)
		{
			ChangeTime();
			this.uiGraph.Focus();
		}

		/// <summary>
		/// Uses the shared comboBNumTicksY count, so the power, current and voltage axes always
		/// have the same number of ticks. The end point becomes start + ticks * tick size, and
		/// curves are refreshed before the scale is rebuilt.
		/// </summary>
		private void ChangePower()
		{
			if (this.comboBTickSizePower.SelectedItem == null
				 || this.comboBNumTicksY.SelectedItem == null)
			{
				return;
			}
			double ticks = Double.Parse(this.comboBNumTicksY.SelectedItem.ToString(), System.Globalization.CultureInfo.InvariantCulture);

			double tickSize = Double.Parse(this.comboBTickSizePower.SelectedItem.ToString(), System.Globalization.CultureInfo.InvariantCulture);
			double scaleTotle = ticks * tickSize;
			this.uiGraph.MainPane.YPowerAxis.StepValue = tickSize;
			this.uiGraph.MainPane.YPowerAxis.EndPoint =
				this.uiGraph.MainPane.YPowerAxis.StartPoint + scaleTotle;

			refreshCurve();
			this.uiGraph.ChangeScale();
			this.uiGraph.Invalidate();
		}

		/// <summary>
		/// Same calculation for the current axis. Unlike the power and voltage versions, it also
		/// moves focus to the graph itself.
		/// </summary>
		private void ChangeCurrent()
		{
			if (this.comboBTickSizeCurrent.SelectedItem == null
				 || this.comboBNumTicksY.SelectedItem == null)
			{
				return;
			}
			double tickSize = Double.Parse(this.comboBTickSizeCurrent.SelectedItem.ToString(), System.Globalization.CultureInfo.InvariantCulture);

			double ticks = Double.Parse(this.comboBNumTicksY.SelectedItem.ToString(), System.Globalization.CultureInfo.InvariantCulture);
			double scaleTotle = tickSize * ticks;
			this.uiGraph.MainPane.YCurrentAxis.StepValue = tickSize;
			this.uiGraph.MainPane.YCurrentAxis.EndPoint =
				this.uiGraph.MainPane.YCurrentAxis.StartPoint + scaleTotle;

			refreshCurve();
			this.uiGraph.ChangeScale();
			this.uiGraph.Invalidate();
			this.uiGraph.Focus();
		}

		private void comboBTickSizePower_SelectedIndexChanged(object sender, EventArgs e)
		{
			ChangePower();
			this.uiGraph.Focus();
		}

		/// <summary>
		/// Calls ChangePower, which reads the shared Y tick count combo, not a power-specific one.
		/// </summary>
		private void comboBNumTicksPower_SelectedIndexChanged(object sender, EventArgs e)
		{
			ChangePower();
			this.uiGraph.Focus();
		}

		private void comboBTickSizeCurrent_SelectedIndexChanged(object sender, EventArgs e)
		{
			ChangeCurrent();
			this.uiGraph.Focus();
		}

		private void comboBNumTicksCurrent_SelectedIndexChanged(object sender, EventArgs e)
		{
			ChangeCurrent();
			this.uiGraph.Focus();
		}

		private void ChangeVout()
		{
			if (this.comboBNumTicksY.SelectedItem == null
				 || this.comboBTickSizeVout.SelectedItem == null)
			{
				return;
			}
			double ticks = Double.Parse(this.comboBNumTicksY.SelectedItem.ToString(), System.Globalization.CultureInfo.InvariantCulture);

			double tickSize = Double.Parse(this.comboBTickSizeVout.SelectedItem.ToString(), System.Globalization.CultureInfo.InvariantCulture);
			double scaleTotle = ticks * tickSize;
			this.uiGraph.MainPane.YVoltageAxis.StepValue = tickSize;
			this.uiGraph.MainPane.YVoltageAxis.EndPoint =
				this.uiGraph.MainPane.YVoltageAxis.StartPoint + scaleTotle;

			refreshCurve();
			this.uiGraph.ChangeScale();
			this.uiGraph.Invalidate();
		}

		private void comboBTickSizeVout_SelectedIndexChanged(object sender, EventArgs e)
		{
			ChangeVout();
			this.uiGraph.Focus();
		}

		/// <summary>
		/// The Y tick count is shared, so a change is applied to all three Y axes in turn.
		/// </summary>
		private void comboBNumTicksY_SelectedIndexChanged(object sender, EventArgs e)
		{
			ChangeVout();
			ChangePower();
			ChangeCurrent();
			this.uiGraph.Focus();
		}

		private void checkBoxSubgrid_CheckedChanged(object sender, System.EventArgs e)
		{
			// Only a fully checked state turns the subgrid on.
			this.uiGraph.SetSubgrid(this.checkBoxSubgrid.CheckState == CheckState.Checked);
		}

		private void checkBLegMarker_CheckedChanged(object sender, EventArgs e)
		{
			SetCheckAll();
		}

		/// <summary>
		/// Mark a calibration observation missing
		/// </summary>
		private void MissingCalObs(ref CalibratedObs obs)
		{
			 // The observation is passed by ref and marked missing with ObsInvalidReason.Error as
			 // the reason.
			 obs.SetMissing(ObsInvalidReason.Error);
		}

		/// <summary>
		/// Set a calibration observation to zero
		/// </summary>
		private void ZeroCalObs(ref CalibratedObs obs)
		{
			// The observation is passed by ref and set to zero through its own SetZero method.
			obs.SetZero();
		}

		#endregion
	}
}
