/*
 * Event handlers for the main form. They turn typed axis offsets, tick steps and a capture sample
 * rate into changes on the uiGraph axes and g_setting, and they copy axis state back into the text
 * boxes after a zoom or scroll. Each text handler parses invariant-culture text, clamps or rejects
 * it against g_setting limits, and writes StartPoint/EndPoint or StepValue. It then redraws
 * through refreshCurve, ChangeScale and Invalidate; for the time axis while stopped or zoomed, it
 * signals hEventStartMapping instead. Errors show a warning titled with the device serial number
 * unless automationMode is set. getAxisUnit and setAxisUnit share g_setting.unitSetFlag, so units
 * are restored only after a snapshot has been taken.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using PowerBox.UIGraph;
using System.Globalization;

using System.Diagnostics;
namespace PowerTool
{
    public partial class FormPowerTool : Form
    {
        /// <summary>
        /// Applies a typed current-axis offset when Enter is pressed. The axis keeps its present
        /// span (EndPoint minus StartPoint); only the window position moves, unless the span has to
        /// shrink to stay under the axis maximum.
        /// </summary>
        void textBOffsetCurrent_KeyDown(object sender, KeyEventArgs e)
        {
            TextBox textB = (TextBox)sender;

            // Other keys are ignored, so the axis changes only on Enter and not on each keystroke.
            if (e.KeyCode == Keys.Return)
            {
                try
                {
                    double v2 = double.Parse(textB.Text.Trim(), CultureInfo.InvariantCulture);
                    // The span is read before StartPoint is changed, so it reflects the window as
                    // it was before the edit.
                    double range = uiGraph.MainPane.YCurrentAxis.EndPoint - uiGraph.MainPane.YCurrentAxis.StartPoint;

                    // The g_setting limits are multiplied by the integer value of the axis
                    // UnitSort before comparing. A value under the minimum is raised to it, and
                    // the box is rewritten to show the value actually used.
                    if (v2 < g_setting.MINSCALE_OF_CURRENTAXIS * (int)uiGraph.MainPane.YCurrentAxis.UnitSort)
                    {
                        v2 = g_setting.MINSCALE_OF_CURRENTAXIS * (int)uiGraph.MainPane.YCurrentAxis.UnitSort;
                        textB.Text = v2.ToString(CultureInfo.InvariantCulture);
                    }

                    // A start at or above the maximum is not clamped to the maximum: it is
                    // replaced by the current StartPoint, so the window stays where it was.
                    if (v2 >= g_setting.MAXSCALE_OF_CURRENTAXIS * (int)uiGraph.MainPane.YCurrentAxis.UnitSort)
                    {
                        v2 = uiGraph.MainPane.YCurrentAxis.StartPoint;
                        textB.Text = v2.ToString(CultureInfo.InvariantCulture);
                    }

                    // The span is cut so the end lands exactly on the maximum. For example, with
                    // maximum 100, span 30 and input 80, range becomes 20 and the axis becomes
                    // 80..100.
                    if (v2 + range > g_setting.MAXSCALE_OF_CURRENTAXIS * (int)uiGraph.MainPane.YCurrentAxis.UnitSort)
                    {
                        range = g_setting.MAXSCALE_OF_CURRENTAXIS * (int)uiGraph.MainPane.YCurrentAxis.UnitSort - v2;
                    }

                    // StartPoint is written before EndPoint, and both are set before refreshCurve
                    // and ChangeScale, so the redraw sees the new window.
                    uiGraph.MainPane.YCurrentAxis.StartPoint = v2;
                    uiGraph.MainPane.YCurrentAxis.EndPoint = v2 + range;
                    this.refreshCurve();

                    uiGraph.ChangeScale();
                    uiGraph.Invalidate();
                }
                catch
                {
                    // Any exception in the try block lands here, including text that does not
                    // parse as an invariant-culture double. In automation mode the warning dialog
                    // is suppressed and only the selection is made.
                    if (!automationMode)
                    {
                        MessageBox.Show("Invalid data format of current offset", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    // Selecting the text lets the user type over the bad entry directly.
                    textB.SelectAll();
                }
            }
        }

        /// <summary>
        /// Same Enter-driven offset logic as the current box, applied to the voltage axis with the
        /// voltage limits from g_setting.
        /// </summary>
        private void textBOffsetVout_KeyDown(object sender, KeyEventArgs e)
        {
            TextBox textB = (TextBox)sender;

            if (e.KeyCode == Keys.Return)
            {
                try
                {
                    double v2 = double.Parse(textB.Text.Trim(), CultureInfo.InvariantCulture);
                    double range = uiGraph.MainPane.YVoltageAxis.EndPoint - uiGraph.MainPane.YVoltageAxis.StartPoint;

                    if (v2 < g_setting.MINSCALE_OF_VOLTAGEAXIS * (int)uiGraph.MainPane.YVoltageAxis.UnitSort)
                    {
                        v2 = g_setting.MINSCALE_OF_VOLTAGEAXIS * (int)uiGraph.MainPane.YVoltageAxis.UnitSort;
                        textB.Text = v2.ToString(CultureInfo.InvariantCulture);
                    }

                    if (v2 >= g_setting.MAXSCALE_OF_VOLTAGEAXIS * (int)uiGraph.MainPane.YVoltageAxis.UnitSort)
                    {
                        v2 = uiGraph.MainPane.YVoltageAxis.StartPoint;
                        textB.Text = v2.ToString(CultureInfo.InvariantCulture);
                    }

                    if (v2 + range > g_setting.MAXSCALE_OF_VOLTAGEAXIS * (int)uiGraph.MainPane.YVoltageAxis.UnitSort)
                    {
                        range = g_setting.MAXSCALE_OF_VOLTAGEAXIS * (int)uiGraph.MainPane.YVoltageAxis.UnitSort - v2;
                    }

                    uiGraph.MainPane.YVoltageAxis.StartPoint = v2;
                    uiGraph.MainPane.YVoltageAxis.EndPoint = v2 + range;
                    this.refreshCurve();

                    uiGraph.ChangeScale();
                    uiGraph.Invalidate();
                }
                catch
                {
                    if (!automationMode)
                    {
                        MessageBox.Show("Invalid data format of vout offset", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    textB.SelectAll();
                }
            }
        }

        /// <summary>
        /// Runs when the voltage offset box loses focus and applies the same clamp rules as the
        /// Enter handler. It calls ChangeScale and Invalidate but not refreshCurve.
        /// </summary>
        private void textBOffsetVout_Validating(object sender, CancelEventArgs e)
        {
            TextBox textB = (TextBox)sender;

            try
            {
                double v2 = double.Parse(textB.Text.Trim(), CultureInfo.InvariantCulture);
                double range = uiGraph.MainPane.YVoltageAxis.EndPoint - uiGraph.MainPane.YVoltageAxis.StartPoint;

                if (v2 < g_setting.MINSCALE_OF_VOLTAGEAXIS * (int)uiGraph.MainPane.YVoltageAxis.UnitSort)
                {
                    v2 = g_setting.MINSCALE_OF_VOLTAGEAXIS * (int)uiGraph.MainPane.YVoltageAxis.UnitSort;
                    textB.Text = v2.ToString(CultureInfo.InvariantCulture);
                }

                if (v2 >= g_setting.MAXSCALE_OF_VOLTAGEAXIS * (int)uiGraph.MainPane.YVoltageAxis.UnitSort)
                {
                    v2 = uiGraph.MainPane.YVoltageAxis.StartPoint;
                    textB.Text = v2.ToString(CultureInfo.InvariantCulture);
                }

                if (v2 + range > g_setting.MAXSCALE_OF_VOLTAGEAXIS * (int)uiGraph.MainPane.YVoltageAxis.UnitSort)
                {
                    range = g_setting.MAXSCALE_OF_VOLTAGEAXIS * (int)uiGraph.MainPane.YVoltageAxis.UnitSort - v2;
                }

                uiGraph.MainPane.YVoltageAxis.StartPoint = v2;
                uiGraph.MainPane.YVoltageAxis.EndPoint = v2 + range;

                // The box is rewritten with the "F" format, which under the invariant culture
                // shows two decimals, e.g. 3.14159 becomes 3.14.
                textB.Text = v2.ToString("F", CultureInfo.InvariantCulture);

                uiGraph.ChangeScale();
                uiGraph.Invalidate();

            }
            catch
            {
                // Setting Cancel keeps focus in the box in WinForms. The null check lets this
                // handler be called directly with no event args.
                if (e != null)
                {
                    e.Cancel = true;
                }

                if (!automationMode)
                {
                    MessageBox.Show("Invalid data format of vout offset", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Moves the time window to a typed start when Enter is pressed. Input is ignored while
        /// capture is running (Running or RunningCapturing).
        /// </summary>
        private void textBOffsetTime_KeyDown(object sender, KeyEventArgs e)
        {
            TextBox textB = (TextBox)sender;

            if (e.KeyCode == Keys.Return && g_setting.runState != RunState.Running && g_setting.runState != RunState.RunningCapturing)
            {
                try
                {
                    double v2 = double.Parse(textB.Text.Trim(), CultureInfo.InvariantCulture);
                    double range = uiGraph.MainPane.XTimeAxis.EndPoint - uiGraph.MainPane.XTimeAxis.StartPoint;

                    // A negative start is rejected with a warning and no change. Zero is accepted
                    // even though the message asks for a number greater than 0.
                    if (v2 < 0)
                    {
                        if (!automationMode)
                        {
                            MessageBox.Show("Please input a number > 0", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                        return;
                    }

                    // The window moves only when XMaxScroll is positive and the whole shifted
                    // window fits. For example, with XMaxScroll 100 and span 20, input 80 gives
                    // 80..100, while input 81 is refused.
                    if (uiGraph.XMaxScroll > 0)
                    {
                        if (v2 + range <= uiGraph.XMaxScroll)
                        {
                            uiGraph.MainPane.XTimeAxis.StartPoint = v2;
                            uiGraph.MainPane.XTimeAxis.EndPoint = v2 + range;
                        }
                        else
                        {
                            // On refusal, the box reverts to the current start, but control still
                            // falls through to the redraw branch below.
                            textB.Text = uiGraph.MainPane.XTimeAxis.StartPoint.ToString(CultureInfo.InvariantCulture);
                        }
                    }
                    // In the stopped and zoom states, the handler signals hEventStartMapping
                    // instead of redrawing here. The redraw is then left to whatever waits on that
                    // event.
                    if (g_setting.runState == RunState.Stop || g_setting.runState == RunState.RunningZoomWhenStop || g_setting.runState == RunState.RunningZoomWhenRun)
                    {
                        Win32.SetEvent(this.hEventStartMapping);
                    }
                    else
                    {
                        uiGraph.ChangeScale();
                        uiGraph.Invalidate();
                    }

                }
                catch
                {
                    if (!automationMode)
                    {
                        MessageBox.Show("Invalid data format of time offset", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }
        /// <summary>
        /// Focus-loss counterpart of the time-offset Enter handler. Unlike the Enter handler, it
        /// signals the mapping event only when newCurBuffer exists, and otherwise redraws directly.
        /// </summary>
        public void textBOffsetTime_Validating(object sender, CancelEventArgs e)
        {
            // While capture is running, validation is skipped entirely and the text is accepted
            // without touching the axis.
            if (g_setting.runState == RunState.Running || g_setting.runState == RunState.RunningCapturing)
            {
                return;
            }
            TextBox textB = (TextBox)sender;

            try
            {
                double v2 = double.Parse(textB.Text.Trim(), CultureInfo.InvariantCulture);
                double range = uiGraph.MainPane.XTimeAxis.EndPoint - uiGraph.MainPane.XTimeAxis.StartPoint;

                if (v2 < 0)
                {
                    e.Cancel = true;
                    if (!automationMode)
                    {
                        MessageBox.Show("Please input a number > 0", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    return;
                }

                if (uiGraph.XMaxScroll > 0)
                {
                    if (v2 + range <= uiGraph.XMaxScroll)
                    {
                        uiGraph.MainPane.XTimeAxis.StartPoint = v2;
                        uiGraph.MainPane.XTimeAxis.EndPoint = v2 + range;
                    }
                    else
                    {
                        textB.Text = uiGraph.MainPane.XTimeAxis.StartPoint.ToString(CultureInfo.InvariantCulture);
                    }
                }
                // Both conditions must hold: a stopped or zoom state, and a non-null newCurBuffer.
                // Without a buffer, the handler falls back to ChangeScale and Invalidate.
                if ((g_setting.runState == RunState.Stop || g_setting.runState == RunState.RunningZoomWhenStop || g_setting.runState == RunState.RunningZoomWhenRun)
                    && g_setting.newCurBuffer != null)
                {
                    Win32.SetEvent(this.hEventStartMapping);
                }
                else
                {
                    uiGraph.ChangeScale();
                    uiGraph.Invalidate();
                }

            }
            catch
            {
                e.Cancel = true;
                if (!automationMode)
                {
                    MessageBox.Show("Invalid data format of time offset", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

        }
        /// <summary>
        /// Validates a new tick step for the power axis. Zero or negative input is rejected, input
        /// above the limit is clamped to it, and a step that would give too many ticks is silently
        /// reverted.
        /// </summary>
        private void textBTickPower_Validating(object sender, CancelEventArgs e)
        {
            TextBox textB = (TextBox)sender;

            try
            {
                double v2 = double.Parse(textB.Text.Trim(), CultureInfo.InvariantCulture);
                if (v2 <= 0)
                {
                    e.Cancel = true;
                    if (!automationMode)
                    {
                        MessageBox.Show("Please input a number > 0", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    return;
                }

                // An oversized step is replaced by the MAXTICK limit times the integer UnitSort.
                // It is applied and redrawn immediately, and the handler returns before the
                // tick-count check below.
                if (v2 > g_setting.MAXTICK_OF_POWERAXIS * (int)uiGraph.MainPane.YPowerAxis.UnitSort)
                {
                    uiGraph.MainPane.YPowerAxis.StepValue = g_setting.MAXTICK_OF_POWERAXIS * (int)uiGraph.MainPane.YPowerAxis.UnitSort;
                    textB.Text = uiGraph.MainPane.YPowerAxis.StepValue.ToString(CultureInfo.InvariantCulture);
                    uiGraph.ChangeScale();
                    uiGraph.Invalidate();
                    return;
                }

                // A step is refused when the span exceeds 100 steps. For example, with span 1000,
                // step 5 reverts the box to the old StepValue (1000 > 500), while step 10 is
                // accepted (1000 is not > 1000).
                if (uiGraph.MainPane.YPowerAxis.EndPoint - uiGraph.MainPane.YPowerAxis.StartPoint > v2 * 100)
                {
                    textB.Text = uiGraph.MainPane.YPowerAxis.StepValue.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    uiGraph.MainPane.YPowerAxis.StepValue = v2;
                    uiGraph.ChangeScale();
                    uiGraph.Invalidate();
                }
            }
            catch
            {
                e.Cancel = true;
                if (!automationMode)
                {
                    MessageBox.Show("Invalid data format of power tick", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Empty handler: the current tick box reacts only through its Validating handler.
        /// </summary>
        private void textBTickCurrent_KeyDown(object sender, KeyEventArgs e)
        {
        }
        /// <summary>
        /// Same tick-step rules as the power tick handler, using the current axis and
        /// MAXTICK_OF_CURRENTAXIS: reject at or below zero, clamp above the maximum, and revert
        /// when the span exceeds 100 steps.
        /// </summary>
        private void textBTickCurrent_Validating(object sender, CancelEventArgs e)
        {
            TextBox textB = (TextBox)sender;
            try
            {
                double v2 = double.Parse(textB.Text.Trim(), CultureInfo.InvariantCulture);
                if (v2 <= 0)
                {
                    e.Cancel = true;
                    if (!automationMode)
                    {
                        MessageBox.Show("Please input a number > 0", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    return;
                }

                if (v2 > g_setting.MAXTICK_OF_CURRENTAXIS * (int)uiGraph.MainPane.YCurrentAxis.UnitSort)
                {
                    uiGraph.MainPane.YCurrentAxis.StepValue = g_setting.MAXTICK_OF_CURRENTAXIS * (int)uiGraph.MainPane.YCurrentAxis.UnitSort;
                    textB.Text = uiGraph.MainPane.YCurrentAxis.StepValue.ToString(CultureInfo.InvariantCulture);
                    uiGraph.ChangeScale();
                    uiGraph.Invalidate();
                    return;
                }

                if (uiGraph.MainPane.YCurrentAxis.EndPoint - uiGraph.MainPane.YCurrentAxis.StartPoint > v2 * 100)
                {
                    textB.Text = uiGraph.MainPane.YCurrentAxis.StepValue.ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    uiGraph.MainPane.YCurrentAxis.StepValue = v2;
                    uiGraph.ChangeScale();
                    uiGraph.Invalidate();
                }
            }
            catch
            {
                e.Cancel = true;
                if (!automationMode)
                {
                    MessageBox.Show("Invalid data format of current tick", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Enter-driven offset for the power axis, with the same clamp sequence as the current and
        /// voltage handlers: raise to the minimum, keep the old start at or above the maximum, then
        /// trim the span.
        /// </summary>
        void textBOffsetPower_KeyDown(object sender, KeyEventArgs e)
        {
            TextBox textB = (TextBox)sender;

            if (e.KeyCode == Keys.Return)
            {
                try
                {
                    double v2 = double.Parse(textB.Text.Trim(), CultureInfo.InvariantCulture);
                    double range = uiGraph.MainPane.YPowerAxis.EndPoint - uiGraph.MainPane.YPowerAxis.StartPoint;

                    if (v2 < g_setting.MINSCALE_OF_POWERAXIS * (int)uiGraph.MainPane.YPowerAxis.UnitSort)
                    {
                        v2 = g_setting.MINSCALE_OF_POWERAXIS * (int)uiGraph.MainPane.YPowerAxis.UnitSort;
                        textB.Text = v2.ToString(CultureInfo.InvariantCulture);
                    }

                    if (v2 >= g_setting.MAXSCALE_OF_POWERAXIS * (int)uiGraph.MainPane.YPowerAxis.UnitSort)
                    {
                        v2 = uiGraph.MainPane.YPowerAxis.StartPoint;
                        textB.Text = v2.ToString(CultureInfo.InvariantCulture);
                    }

                    if (v2 + range > g_setting.MAXSCALE_OF_POWERAXIS * (int)uiGraph.MainPane.YPowerAxis.UnitSort)
                    {
                        range = g_setting.MAXSCALE_OF_POWERAXIS * (int)uiGraph.MainPane.YPowerAxis.UnitSort - v2;
                    }

                    uiGraph.MainPane.YPowerAxis.StartPoint = v2;
                    uiGraph.MainPane.YPowerAxis.EndPoint = v2 + range;
                    this.refreshCurve();

                    uiGraph.ChangeScale();
                    uiGraph.Invalidate();
                }
                catch
                {
                    if (!automationMode)
                    {
                        // Unlike the current-offset handler, this catch does not select the text
                        // after the warning.
                        MessageBox.Show("Invalid data format of power offset", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
        }
        /// <summary>
        /// Focus-loss version of the power offset. Unlike the voltage Validating handler, it calls
        /// refreshCurve before rescaling.
        /// </summary>
        private void textBOffsetPower_Validating(object sender, CancelEventArgs e)
        {
            TextBox textB = (TextBox)sender;
            try
            {
                double v2 = double.Parse(textB.Text.Trim(), CultureInfo.InvariantCulture);
                double range = uiGraph.MainPane.YPowerAxis.EndPoint - uiGraph.MainPane.YPowerAxis.StartPoint;

                if (v2 < g_setting.MINSCALE_OF_POWERAXIS * (int)uiGraph.MainPane.YPowerAxis.UnitSort)
                {
                    v2 = g_setting.MINSCALE_OF_POWERAXIS * (int)uiGraph.MainPane.YPowerAxis.UnitSort;
                    textB.Text = v2.ToString(CultureInfo.InvariantCulture);
                }

                if (v2 >= g_setting.MAXSCALE_OF_POWERAXIS * (int)uiGraph.MainPane.YPowerAxis.UnitSort)
                {
                    v2 = uiGraph.MainPane.YPowerAxis.StartPoint;
                    textB.Text = v2.ToString(CultureInfo.InvariantCulture);
                }

                if (v2 + range > g_setting.MAXSCALE_OF_POWERAXIS * (int)uiGraph.MainPane.YPowerAxis.UnitSort)
                {
                    range = g_setting.MAXSCALE_OF_POWERAXIS * (int)uiGraph.MainPane.YPowerAxis.UnitSort - v2;
                }

                uiGraph.MainPane.YPowerAxis.StartPoint = v2;
                uiGraph.MainPane.YPowerAxis.EndPoint = v2 + range;
                this.refreshCurve();

                uiGraph.ChangeScale();
                uiGraph.Invalidate();

            }
            catch
            {

                if (e != null)
                {
                    e.Cancel = true;
                }
                if (!automationMode)
                {
                    MessageBox.Show("Invalid data format of power offset", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        /// <summary>
        /// Parses the capture sample rate and works in hundredths as an int. Valid input is snapped
        /// through Controller.calClosestValueOfSampleRate and stored in g_setting.swSampleRate;
        /// invalid input flashes the box red, warns, and cancels the focus change.
        /// </summary>
        private void textBCaptureRate_Validating(object sender, CancelEventArgs e)
        {
            TextBox textB = (TextBox)sender;
            try
            {
                // The text is rounded to two decimals and scaled by 100. For example, "0.5"
                // becomes 50 and "2.25" becomes 225. Convert.ToInt32 rounds any remaining fraction
                // to the nearest int.
                int rate = Convert.ToInt32(Math.Round((double)float.Parse(textB.Text, CultureInfo.InvariantCulture), 2) * 100);
                bool isValid = true;

                // Valid rates lie from 1 to hwSampleRate*100 hundredths. For example, with
                // hwSampleRate 10, inputs 0.01..10 pass, while 0 or 10.01 fail.
                if (rate > g_setting.hwSampleRate * 100 || rate < 1 || rate == 0)
                {
                    isValid = false;
                }

                if (isValid)
                {
                    // Both the hardware limit and the request are passed in hundredths, and the
                    // returned value replaces rate before it is stored.
                    rate = Controller.calClosestValueOfSampleRate(g_setting.hwSampleRate * 100, rate);
                }

                if (isValid)
                {
                    // The stored rate and the displayed text are both converted back from
                    // hundredths, so the box shows the value actually kept rather than the typed
                    // one.
                    g_setting.swSampleRate = rate / 100f;
                    textB.Text = (float.Parse(rate.ToString(), CultureInfo.InvariantCulture) / 100f).ToString(CultureInfo.InvariantCulture);
                }
                else
                {
                    // The red background is set before the modal dialog and restored after it, so
                    // the highlight is visible only while the warning is open. In automation mode,
                    // the colour is restored at once.
                    Color backColor = textB.BackColor;
                    textB.BackColor = Color.Red;
                    if (!automationMode)
                    {
                        MessageBox.Show("Capture sample rate input error!\r\nThe valid value is between 0.01 to " + g_setting.hwSampleRate.ToString() + " except 0.", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    textB.BackColor = backColor;
                    textB.SelectAll();
                    e.Cancel = true;
                }
            }
            catch
            {
                Color backColor = textB.BackColor;
                textB.BackColor = Color.Red;
                if (!automationMode)
                {
                    MessageBox.Show("Capture sample rate input error!\r\nThe valid value is between 0.01 to " + g_setting.hwSampleRate.ToString() + " except 0.", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                textB.BackColor = backColor;
                textB.SelectAll();
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs before a zoom. It always approves the zoom through bSuccess, logs the current
        /// time-axis window, and turns on IsAdjustStep for all four axes.
        /// </summary>
        private void uiGraph_BeforeZoomEvent(ref bool bSuccess)
        {
            bSuccess = true;

            Debug.Write("  -----------------------------------------------------------------------\r\n");
            Debug.WriteLine("<Span:[BeforeZoom] graph refresh>\r\n  StartPoint:{0} , EndPoint:{1} , Step:{2} , Zoom:{3}", uiGraph.MainPane.XTimeAxis.StartPoint.ToString(), uiGraph.MainPane.XTimeAxis.EndPoint.ToString(), uiGraph.MainPane.XTimeAxis.StepValue.ToString(), uiGraph.MainPane.XTimeAxis.ZoomValue.ToString());
            Debug.Write("  -----------------------------------------------------------------------\r\n");

            // Setting IsAdjustStep on the X axis and all three Y axes lets each axis adjust its
            // own step for the zoomed range.
            uiGraph.MainPane.XTimeAxis.IsAdjustStep = true;
            uiGraph.MainPane.YPowerAxis.IsAdjustStep = true;
            uiGraph.MainPane.YCurrentAxis.IsAdjustStep = true;
            uiGraph.MainPane.YVoltageAxis.IsAdjustStep = true;

        }
        /// <summary>
        /// Takes a snapshot of the four unit combo boxes into the g_setting *Old fields. It does
        /// this only once until setAxisUnit clears unitSetFlag.
        /// </summary>
        private void getAxisUnit()
        {
            // While the flag is set, a snapshot is already held, and later calls return without
            // overwriting it.
            if (g_setting.unitSetFlag)
            {
                return;
            }

            // Combo indices map in order to W, mW and uW. Any other index, including -1 for no
            // selection, leaves the stored unit unchanged. The current and voltage boxes follow
            // the same pattern.
            switch (comboBUnitPower.SelectedIndex)
            {
                case 0:
                    g_setting.unitOfPowerOld = UnitOfPower.W;
                    break;
                case 1:
                    g_setting.unitOfPowerOld = UnitOfPower.mW;
                    break;
                case 2:
                    g_setting.unitOfPowerOld = UnitOfPower.uW;
                    break;
                default:
                    break;
            }
            switch (comboBUnitCurrent.SelectedIndex)
            {
                case 0:
                    g_setting.unitOfCurrentOld = UnitOfCurrent.A;
                    break;
                case 1:
                    g_setting.unitOfCurrentOld = UnitOfCurrent.mA;
                    break;
                case 2:
                    g_setting.unitOfCurrentOld = UnitOfCurrent.uA;
                    break;
                default:
                    break;
            }
            switch (comboBUnitVout.SelectedIndex)
            {
                case 0:
                    g_setting.unitOfVoutOld = UnitOfVoltage.V;
                    break;
                case 1:
                    g_setting.unitOfVoutOld = UnitOfVoltage.mV;
                    break;
                case 2:
                    g_setting.unitOfVoutOld = UnitOfVoltage.uV;
                    break;
                default:
                    break;
            }
            // The time combo has five entries: 0 S, 1 mS, 2 uS, 3 M, 4 H.
            switch (comboBUnitTime.SelectedIndex)
            {
                case 0:
                    g_setting.unitOfTime_Old = UnitOfTime.S;
                    break;
                case 1:
                    g_setting.unitOfTime_Old = UnitOfTime.mS;
                    break;
                case 2:
                    g_setting.unitOfTime_Old = UnitOfTime.uS;
                    break;
                case 3:
                    g_setting.unitOfTime_Old = UnitOfTime.M;
                    break;
                case 4:
                    g_setting.unitOfTime_Old = UnitOfTime.H;
                    break;
                default:
                    break;
            }
            // Marks the snapshot as taken, so the next getAxisUnit call is a no-op and setAxisUnit
            // is allowed to restore.
            g_setting.unitSetFlag = true;
        }
        /// <summary>
        /// Restores the combo boxes from the snapshot taken by getAxisUnit, then clears
        /// unitSetFlag. Without a prior snapshot it does nothing.
        /// </summary>
        private void setAxisUnit()
        {
            if (!g_setting.unitSetFlag)
            {
                return;
            }
            // changeTimeUnitScrollMax receives unitOfTimeOld and unitOfTime_Old, two separate
            // fields, before any combo box is changed.
            changeTimeUnitScrollMax(g_setting.unitOfTimeOld, g_setting.unitOfTime_Old);

            // Assigning SelectedIndex raises the combo box's SelectedIndexChanged event whenever
            // the index actually changes, so any unit-change handlers run as part of this restore.
            switch (g_setting.unitOfPowerOld)
            {
                case UnitOfPower.W:
                    this.comboBUnitPower.SelectedIndex = 0;
                    break;
                case UnitOfPower.mW:
                    this.comboBUnitPower.SelectedIndex = 1;
                    break;
                case UnitOfPower.uW:
                    this.comboBUnitPower.SelectedIndex = 2;
                    break;
            }

            switch (g_setting.unitOfCurrentOld)
            {
                case UnitOfCurrent.A:
                    this.comboBUnitCurrent.SelectedIndex = 0;
                    break;
                case UnitOfCurrent.mA:
                    this.comboBUnitCurrent.SelectedIndex = 1;
                    break;
                case UnitOfCurrent.uA:
                    this.comboBUnitCurrent.SelectedIndex = 2;
                    break;
            }
            switch (g_setting.unitOfVoutOld)
            {
                case UnitOfVoltage.V:
                    this.comboBUnitVout.SelectedIndex = 0;
                    break;
                case UnitOfVoltage.mV:
                    this.comboBUnitVout.SelectedIndex = 1;
                    break;
                case UnitOfVoltage.uV:
                    this.comboBUnitVout.SelectedIndex = 2;
                    break;
            }
            switch (g_setting.unitOfTime_Old)
            {
                case UnitOfTime.S:
                    this.comboBUnitTime.SelectedIndex = 0;
                    break;
                case UnitOfTime.mS:
                    this.comboBUnitTime.SelectedIndex = 1;
                    break;
                case UnitOfTime.uS:
                    this.comboBUnitTime.SelectedIndex = 2;
                    break;
                case UnitOfTime.M:
                    this.comboBUnitTime.SelectedIndex = 3;
                    break;
                case UnitOfTime.H:
                    this.comboBUnitTime.SelectedIndex = 4;
                    break;
            }
            // Clearing the flag lets the next getAxisUnit call take a new snapshot.
            g_setting.unitSetFlag = false;
        }
        /// <summary>
        /// After a zoom, each axis StartPoint is copied into its offset box. The capture status is
        /// updated when a selection rectangle exists, then the unit snapshot is taken and the curve
        /// is refreshed.
        /// </summary>
        private void uiGraph_ZoomEvent(object sender)
        {

            AxisBase axis;

            // X time axis
            axis = uiGraph.MainPane.XTimeAxis;
            double v2 = axis.StartPoint;
            double range = axis.EndPoint;
            double step = axis.StepValue;
            // The "f" format shows two decimals under the invariant culture, so a start of 12.3456
            // appears as 12.35. The range and step locals read here are not used further.
            textBOffsetTime.Text = v2.ToString("f", CultureInfo.InvariantCulture);

            // Y power axis
            axis = uiGraph.MainPane.YPowerAxis;
            v2 = axis.StartPoint;
            range = axis.EndPoint;
            step = axis.StepValue;
            textBOffsetPower.Text = v2.ToString("f", CultureInfo.InvariantCulture);

            // Y Current axis
            axis = uiGraph.MainPane.YCurrentAxis;
            v2 = axis.StartPoint;
            range = axis.EndPoint;
            step = axis.StepValue;
            textBOffsetCurrent.Text = v2.ToString("f", CultureInfo.InvariantCulture);

            // Y Voltage axis
            axis = uiGraph.MainPane.YVoltageAxis;
            v2 = axis.StartPoint;
            range = axis.EndPoint;
            step = axis.StepValue;
            textBOffsetVout.Text = v2.ToString("f", CultureInfo.InvariantCulture);


            // updateCaptureStatus is called only when the zoom came from a selection rectangle on
            // the main pane.
            if (uiGraph.MainPane.ZoomSelRect != null)
            {
                updateCaptureStatus();
            }
            // The unit snapshot is taken after the text boxes are filled and before refreshCurve.
            // Because unitSetFlag guards it, only the first zoom since the last setAxisUnit
            // records the units.
            getAxisUnit();
            this.refreshCurve();
        }
        /// <summary>
        /// Called on horizontal scroll with the graph as sender. It may signal a remap, and it
        /// always copies the X-axis start into the time-offset box.
        /// </summary>
        private void uiGraph_HScrollEvent(object sender, bool bRefresh)
        {
            PowerBox.UIGraph.UIGraph graph = (PowerBox.UIGraph.UIGraph)sender;
            AxisBase axis = graph.MainPane.XTimeAxis;

            double numOffset = axis.StartPoint;
            double range = axis.EndPoint;
            double step = axis.StepValue;

            if (g_setting.runState == RunState.Stop || g_setting.runState == RunState.RunningZoomWhenStop || g_setting.runState == RunState.RunningZoomWhenRun)
            {
                // A remap is signalled only if a buffer exists, no mapping is already marked as
                // started, and the caller asked for a refresh. The non-short-circuit & is applied
                // to two plain bools here.
                if (g_setting.newCurBuffer != null && !g_setting.bStartMapping & bRefresh)
                {
                    Debug.Write("  -----------------------------------------------------------------------\r\n");
                    Debug.WriteLine("<Do:SetEvent [HScrollRefresh] In the Events> A");
                    Win32.SetEvent(this.hEventStartMapping);
                }
                else
                {
                    // When the signal is skipped, the debug output records whether the buffer was
                    // missing or a mapping was already flagged. When bRefresh alone was false,
                    // nothing is logged.
                    if (g_setting.newCurBuffer == null)
                    {
                        Debug.WriteLine("<newCurBuffer is NULL>");
                    }
                    if (g_setting.bStartMapping == true)
                    {
                        Debug.WriteLine("bStartMapping is TRUE.");
                    }
                }
            }
            // This runs in every run state, including Running, so the box follows the scroll even
            // when no remap is signalled.
            textBOffsetTime.Text = numOffset.ToString("F", CultureInfo.InvariantCulture);
        }
    }
}
