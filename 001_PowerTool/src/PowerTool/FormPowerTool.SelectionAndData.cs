/*
 * Handles the power graph's selection, mouse and unit controls, and the live data path behind it.
 * A rectangle selection averages the chosen channel's power, current and voltage over the selected
 * time span, fills the stats labels and the stats window, and stores the rectangle on the graph.
 * The mouse handlers move g_setting.runState between capturing, zoom-while-running and
 * zoom-while-stopped, and signal hEventStartMapping to request a redraw. A reader thread waits on
 * g_setting._event and calls HandleData, which decodes device packets through the engine, applies
 * start and stop triggers, and fills 10000-point buffers. Full buffers are copied into a locked
 * queue that SaveThread drains. Device status callbacks close the device and run the reconnect
 * loop.
 */
using System;
using System.Globalization;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Threading;
using System.IO;
using System.Runtime.InteropServices;
using System.Timers;
using System.Management;
using PowerTool;
using PowerTool.Dialog;
using PowerBox.UIGraph;



namespace PowerTool
{
	public partial class FormPowerTool : Form
	{

        #region slot functions

        /// <summary>
        /// Handles a finished rectangle selection. It sets a zoom run state, orders and clamps the
        /// x range, averages the selected channel's curves over the points inside it, and writes
        /// the results to the stats labels and statWindow. It then stores a ZoomSelRect with the
        /// same x span on the power, current and voltage axes and repaints.
        /// </summary>
        private void uiGraph_RectSelectEvent(double xStart, double xEnd, double yPwrStart, double yPwrEnd, double yCurStart, double yCurEnd, double yVolStart, double yVolEnd)
        {
            // ... on select rectangle, swith to auto zoom
            if (g_setting.runState == RunState.RunningCapturing)
            {
                // Scroll limits run from the pre-buffer offset to the current point count,
                // converted to axis time by RangeOfMinTime (time per sample in the selected unit).
                // RunningZoomWhenRun also stops HandleData from pushing new buffer data into the
                // graph, so the zoomed view stays put.
                uiGraph.XMaxScroll = (double)g_setting.curvePointCount * g_setting.RangeOfMinTime;
                uiGraph.XMinScroll = (float)g_setting.newPreBuffer.Offset * g_setting.RangeOfMinTime;
                uiGraph.IsEnableZoom = true;
                g_setting.runState = RunState.RunningZoomWhenRun;
            }
            else if (g_setting.runState == RunState.Stopped)
            {
                g_setting.runState = RunState.RunningZoomWhenStop;
            }
            Double captureTime, xStartCorrected, xEndCorrected;
            // The drag may run right to left, so the smaller x becomes the start, and the start is
            // clamped at 0. For example, xStart=5 and xEnd=2 give 2..5, and xStart=-3 and xEnd=4
            // give 0..4.
            if (xStart < xEnd)
            {
                xStartCorrected = Math.Max(0, xStart);
                xEndCorrected = xEnd;
            }
            else
            {
                xStartCorrected = Math.Max(0, xEnd);
                xEndCorrected = xStart;

            }

            #region zoomRect area

            // Stats are computed only when at least one curve exists. The first curve supplies the
            // x positions, and index i is then used to read the power, current and voltage curves.
            // Those curves therefore need at least as many points as the first one.
            if (uiGraph.MainPane.CurveMuster.Count > 0)
            {
                ArrayList pointCollection = uiGraph.MainPane.CurveMuster[0].Points;
                captureTime = (xEndCorrected - xStartCorrected) * g_setting.RangeOfMinTime; // (xEnd - xStart)
                int timeUnit = comboBUnitTime.SelectedIndex;
                switch (timeUnit)
                {
                    case 0:
                        captureTime = captureTime / 3600.0;
                        break;
                    case 1:
                        captureTime = captureTime / 1000.0 / 3600.0;
                        break;
                    case 2:
                        captureTime = captureTime / 1000000.0 / 3600.0;
                        break;
                    case 3:
                        captureTime = 60.0 * captureTime / 3600.0;
                        break;
                    case 4:
                        break;
                    case 5:
                        break;
                }
                // Shows the selected width in the current time-axis unit, with the unit text
                // beside it.
                labelStatsTime.Text = statusFormat(xEndCorrected - xStartCorrected);
                labelCapStatsTimeUnit.Text = comboBUnitTime.SelectedItem.ToString();
                double avgPower = 0, avgCurrent = 0;
                double avgVoltage = 0;
                double avgPowerMin = 0, avgCurrentMin = 0;
                double xMin = -1, xMax = -1;
                UInt64 count = 0;
                // Curve keys are the field flag ORed with the channel flag, looked up by their
                // decimal text. The chosen statsChannel decides which channel's average curves are
                // read. A channel outside the three cases leaves the bare field flags as keys.
                ushort fieldAvgPwrChanged = g_setting.fieldAvgPwr;
                ushort fieldAvgCurrChanged = g_setting.fieldAvgCurr;
                ushort fieldAvgVoltChanged = g_setting.fieldAvgVolt;
                switch (statsChannel)
                {
                    case Channel.Main:
                        fieldAvgPwrChanged |= g_setting.chanMain;
                        fieldAvgCurrChanged |= g_setting.chanMain;
                        fieldAvgVoltChanged |= g_setting.chanMain;
                        break;
                    case Channel.USB:
                        fieldAvgPwrChanged |= g_setting.chanUSB;
                        fieldAvgCurrChanged |= g_setting.chanUSB;
                        fieldAvgVoltChanged |= g_setting.chanUSB;
                        break;
                    case Channel.Aux:
                        fieldAvgPwrChanged |= g_setting.chanAux;
                        fieldAvgCurrChanged |= g_setting.chanAux;
                        fieldAvgVoltChanged |= g_setting.chanAux;
                        break;
                }
                UInt64 voltageMissingCount = 0;
                // The loop breaks at the first point past the end, so it relies on the points
                // being in ascending X. xMin keeps the first in-range X and xMax the last one.
                for (int i = 0; i < pointCollection.Count; i++)
                {
                    if (xEndCorrected < ((PointSource)pointCollection[i]).X)
                        break;
                    if (xStartCorrected <= ((PointSource)pointCollection[i]).X)
                    {
                        if (xMin == -1)
                            xMin = ((PointSource)pointCollection[i]).X;
                        xMax = ((PointSource)pointCollection[i]).X;
                        double avg = 0.0, pwrVal = 0.0, curVal = 0.0;
                        // If a curve is missing, its value stays 0.0 and the point is still
                        // counted. For example, with no power curve, avgPower ends up 0 while
                        // current is still averaged.
                        if (uiGraph.MainPane.CurveMuster[fieldAvgPwrChanged.ToString()] != null)
                        {
                            avg = ((PointSource)uiGraph.MainPane.CurveMuster[fieldAvgPwrChanged.ToString()].Points[i]).Y;
                            // A value above 1e20 or a missing float counts as missing. The point
                            // is skipped before count is raised, so it does not affect any
                            // average. Power and current for the point are only added to the
                            // totals once all its values are valid.
                            if (Math.Abs(avg) > 1.0e+20 || SampleEngine.IsMissingFloat((float)avg))
                            {
                                // The same counter is raised whichever of the three values is
                                // missing.
                                voltageMissingCount++;
                                continue;
                            }
                            pwrVal = avg;
                        }
                        if (uiGraph.MainPane.CurveMuster[fieldAvgCurrChanged.ToString()] != null)
                        {
                            avg = ((PointSource)uiGraph.MainPane.CurveMuster[fieldAvgCurrChanged.ToString()].Points[i]).Y;
                            if (Math.Abs(avg) > 1.0e+20 || SampleEngine.IsMissingFloat((float)avg))
                            {
                                voltageMissingCount++;
                                continue;
                            }
                            curVal = avg;
                        }

                        if (uiGraph.MainPane.CurveMuster[fieldAvgVoltChanged.ToString()] != null)
                        {
                            avg = ((PointSource)uiGraph.MainPane.CurveMuster[fieldAvgVoltChanged.ToString()].Points[i]).Y;
                            if (Math.Abs(avg) > 1.0e+20 || SampleEngine.IsMissingFloat((float)avg))
                            {
                                voltageMissingCount++;
                                continue;
                            }
                            avgVoltage += avg;
                        }
                        avgPowerMin += pwrVal;
                        avgCurrentMin += curVal;
                        count++;
                    }
                }

                // The sample count comes from the span between the first and last in-range points,
                // not from count. For example, xMin=2.0, xMax=3.0 and RangeOfMinTime=0.2 give 5.
                // With no point in range, both stay -1 and the result is 0. The count is capped at
                // the samples captured so far.
                UInt64 totalCount = (ulong)((xMax - xMin) / g_setting.RangeOfMinTime);
                if (totalCount > g_setting.selectionData.sampleCount)
                    totalCount = g_setting.selectionData.sampleCount;

                labelStatsSamples.Text = statusFormat((double)totalCount, "g", false);
                // Divides the sample count by the software sample rate and by 3600. For example,
                // 5000 samples at 5000 per second give 1/3600. Consumed energy below is this value
                // times the average current times 1000.
                float capTimeSeconds = (float)totalCount / (float)g_setting.swSampleRate / 3600.0f;

                // Averages are taken only over points whose every present value was valid. If no
                // point qualifies, the averages are 0 instead of a division by zero.
                avgPower = (count == 0 ? 0 : avgPowerMin / count);
                avgCurrent = (count == 0 ? 0 : avgCurrentMin / count);
                avgVoltage = (count == 0 ? 0 : avgVoltage / count);

                // Battery life is batterySize divided by the average current and stays 0 when that
                // average is 0. It is shown in whatever unit batterySize and the current are in.
                double batteryLife = 0;
                if (avgCurrent != 0)
                {
                    batteryLife = g_setting.batterySize / avgCurrent;
                }
                labelStatsConsEnergy.Text = statusFormat(avgCurrent * capTimeSeconds * 1000);
                // The multipliers come from the unit combo handlers. For example, with powerMulti
                // at 0.001 an average of 250 is shown as 0.25.
                labelStatsAvgPower.Text = statusFormat(avgPower * g_setting.powerMulti);
                labelStatsAvgCur.Text = statusFormat(avgCurrent * g_setting.currentMulti);
                labelStatsAvgVout.Text = statusFormat(avgVoltage * g_setting.voltMulti);
                labelBattery.Text = statusFormat(batteryLife);

                // The stats window gets the same formatted texts, plus the instantaneous current
                // that HandleData keeps updating in selectionData.
                statWindow.RefreshStats(labelStatsTime.Text, labelStatsSamples.Text, labelStatsConsEnergy.Text,
                                        statusFormat(g_setting.selectionData.instCurrent * g_setting.currentMulti),
                                        labelStatsAvgPower.Text, labelStatsAvgCur.Text, labelStatsAvgVout.Text,
                                        labelBattery.Text, currentUnits(), powerUnits(), timingUnits(), voltUnits());
            }


            #endregion
            groupBStats.Text = "SELECTION STATS";
            // Clears the previous rectangle before the new one is built from the raw, unclamped
            // drag coordinates.
            uiGraph.MainPane.ZoomSelRect = null;
            // x is the smaller drag end and the width is the absolute difference. On each y axis
            // the larger value is stored as y and the height is the absolute difference.
            float xSel = Convert.ToSingle(Math.Min(xEnd, xStart));
            float ySelPwr = Convert.ToSingle(Math.Max(yPwrEnd, yPwrStart));
            float wSel = Convert.ToSingle(Math.Abs(xEnd - xStart));
            float hSelPwr = Convert.ToSingle(Math.Abs(yPwrEnd - yPwrStart));

            float ySelCur = Convert.ToSingle(Math.Max(yCurEnd, yCurStart));
            float hSelCur = Convert.ToSingle(Math.Abs(yCurEnd - yCurStart));

            float ySelVol = Convert.ToSingle(Math.Max(yVolEnd, yVolStart));
            float hSelVol = Convert.ToSingle(Math.Abs(yVolEnd - yVolStart));

            RectangleF zoomSelRectPwr = new RectangleF(xSel, ySelPwr, wSel, hSelPwr);
            RectangleF zoomSelRectCur = new RectangleF(xSel, ySelCur, wSel, hSelCur);
            RectangleF zoomSelRectVol = new RectangleF(xSel, ySelVol, wSel, hSelVol);

            // A single ZoomSelRect carries the shared x span and the three separate y spans. It is
            // drawn behind the axes.
            ZoomSelRect selectRect = new ZoomSelRect(zoomSelRectPwr, zoomSelRectCur, zoomSelRectVol, Color.Black, Color.BlanchedAlmond);
            selectRect.ZOrder = ShowOrder.BackwardAxis;
            uiGraph.MainPane.ZoomSelRect = selectRect;

            uiGraph.Invalidate();

        }

        /// <summary>
        /// Requests a redraw on double-click only in a zoom state, only when mapping has not
        /// started, and only when no selection rectangle is set. Since a rectangle selection always
        /// sets one, this fires only after the rectangle has been cleared, for example by a power
        /// or current unit change.
        /// </summary>
        private void uiGraph_DoubleClick(object sender, System.EventArgs e)
        {
            if (g_setting.runState == RunState.RunningZoomWhenStop || g_setting.runState == RunState.RunningZoomWhenRun)
            {
                if (!g_setting.bStartMapping)
                {
                    if (uiGraph.MainPane.ZoomSelRect == null)//not cancel zoom
                    {
                        Win32.SetEvent(hEventStartMapping);//draw signal
                    }
                }
            }
        }

        /// <summary>
        /// A right click leaves zoom-while-stopped for Stopped before updateCaptureStatus runs, so
        /// the status shows the new state. A middle click in either zoom state requests a redraw.
        /// </summary>
        private void uiGraph_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {

            if (e.Button == MouseButtons.Right)
            {
                if (g_setting.runState == RunState.RunningZoomWhenStop)
                {
                    g_setting.runState = RunState.Stopped;
                }
            }

            if (e.Button == MouseButtons.Right)
            {
                updateCaptureStatus();
            }

            if (e.Button == MouseButtons.Middle)
            {
                if (g_setting.runState == RunState.RunningZoomWhenStop || g_setting.runState == RunState.RunningZoomWhenRun)
                {
                    Win32.SetEvent(hEventStartMapping);//draw signal
                }
            }
        }

        /// <summary>
        /// A left press inside the axis area while capturing enters zoom-while-running, with the
        /// same scroll limits as a rectangle selection. A right press inside it while zoomed during
        /// a run turns zoom off and returns to RunningCapturing, so HandleData refreshes the graph
        /// again.
        /// </summary>
        private void uiGraph_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (uiGraph.MainPane.AxisRect.Contains(e.X, e.Y))
                {
                    if (g_setting.runState == RunState.RunningCapturing)
                    {
                        uiGraph.XMaxScroll = (double)g_setting.curvePointCount * g_setting.RangeOfMinTime;
                        uiGraph.XMinScroll = (float)g_setting.newPreBuffer.Offset * g_setting.RangeOfMinTime;
                        uiGraph.IsEnableZoom = true;
                        g_setting.runState = RunState.RunningZoomWhenRun;
                    }
                }
            }

            if (e.Button == MouseButtons.Right)
            {
                if (uiGraph.MainPane.AxisRect.Contains(e.X, e.Y))
                {
                    if (g_setting.runState == RunState.RunningZoomWhenRun)
                    {
                        uiGraph.IsEnableZoom = false;
                        g_setting.runState = RunState.RunningCapturing;
                    }
                }
            }
        }
        /// <summary>
        /// Any zoom start on the graph signals the mapping event to redraw.
        /// </summary>
        private void uiGraph_BeginZoomEvent()
        {
            Win32.SetEvent(hEventStartMapping);//draw signal
        }

        private void uiGraph_MouseEnter(object sender, EventArgs e)
        {
        }

        private void uiGraph_KeyDown(object sender, KeyEventArgs e)
        {
        }

        #endregion

        #region CheckBox events

        /// <summary>
        /// Shows or hides the time-axis markers that HandleData adds at trigger points.
        /// </summary>
        private void checkBLegMarker_Click(object sender, System.EventArgs e)
        {
            uiGraph.MainPane.XTimeAxis.IsShowMarkers = ((CheckBox)sender).Checked;
            uiGraph.Invalidate();
        }
        #endregion

        #region ComboBox events

        /// <summary>
        /// Converts the graph to the chosen time unit. RangeOfMinTime becomes the duration of one
        /// sample in that unit; for example, swSampleRate=5000 and "ms" give 0.2. timeStatUnit
        /// stores a code per unit. An unmatched item leaves RangeOfMinTime unchanged and targets
        /// seconds. Any exception is swallowed, and the steps after it are skipped.
        /// </summary>
        private void comboBUnitTime_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (uiGraph.MainPane == null) return;

            try
            {
                string unit = comboBUnitTime.SelectedItem.ToString();
                UnitOfTime unitOfTime = UnitOfTime.S;
                switch (unit.ToLower())
                {
                    case "us":
                        g_setting.RangeOfMinTime = 1000000.0f / g_setting.swSampleRate;
                        unitOfTime = UnitOfTime.uS;
                        g_setting.timeStatUnit = 2;
                        break;
                    case "ms":
                        g_setting.RangeOfMinTime = 1000.0f / g_setting.swSampleRate;
                        unitOfTime = UnitOfTime.mS;
                        g_setting.timeStatUnit = 1;
                        break;
                    case "s":
                        g_setting.RangeOfMinTime = 1.0f / g_setting.swSampleRate;
                        unitOfTime = UnitOfTime.S;
                        g_setting.timeStatUnit = 0;
                        break;
                    case "min":
                        g_setting.RangeOfMinTime = (1.0f / 60.0f) / g_setting.swSampleRate;
                        unitOfTime = UnitOfTime.M;
                        g_setting.timeStatUnit = 3;
                        break;
                    case "hr":
                        g_setting.RangeOfMinTime = (1.0f / 3600.0f) / g_setting.swSampleRate;
                        unitOfTime = UnitOfTime.H;
                        g_setting.timeStatUnit = 4;
                        break;
                }
                // changeTimeUnit scales from unitOfTimeOld and then records the new unit, so
                // repeated changes always convert from the unit that is currently shown.
                changeTimeUnit(g_setting.unitOfTimeOld, unitOfTime, uiGraph.MainPane.XTimeAxis);

                textBOffsetTime.Text = uiGraph.MainPane.XTimeAxis.StartPoint.ToString("F", CultureInfo.InvariantCulture);
                uiGraph.MainPane.XTimeAxis.AxisTitle = "Time(" + comboBUnitTime.SelectedItem + ")";
                // A rescale here runs only in the zoom states or Stopped. During live capture,
                // HandleData's refresh calls ChangeScale itself.
                if (g_setting.runState == RunState.RunningZoomWhenRun || g_setting.runState == RunState.RunningZoomWhenStop || g_setting.runState == RunState.Stopped)
                {
                    uiGraph.ChangeScale();
                    uiGraph.Invalidate();
                }

                ChangeTime();
                uiGraph.Focus();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns how many seconds one unit holds. For example, mS gives 1e-3 and H gives 3600. An
        /// unlisted unit gives 1.
        /// </summary>
        private double seconds(UnitOfTime unit)
        {
            double factor = 1;
            switch (unit)
            {
                case UnitOfTime.uS:
                    factor = 1e-6;
                    break;
                case UnitOfTime.mS:
                    factor = 1e-3;
                    break;
                case UnitOfTime.S:
                    factor = 1;
                    break;
                case UnitOfTime.M:
                    factor = 60;
                    break;
                case UnitOfTime.H:
                    factor = 3600;
                    break;
            }
            return factor;

        }

        /// <summary>
        /// Multiplies every time value on the graph by old/new seconds-per-unit. For example, going
        /// from mS to S gives 0.001, so a cursor at 2500 moves to 2.5. The cursors, axis limits,
        /// selection rectangle x, start point, scroll maximum and curve x values are all scaled.
        /// The end point is instead rebuilt from the tick combos.
        /// </summary>
        private void changeTimeUnit(UnitOfTime oldValue, UnitOfTime newValue, AxisBase axis)
        {
            double oldFactor = seconds(oldValue);
            double newFactor = seconds(newValue);

            double div = oldFactor / newFactor;

            uiGraph.BlueTime *= div;
            uiGraph.RedTime *= div;

            axis.MinScale *= div;
            axis.MaxScale *= div;

            if (uiGraph.MainPane.ZoomSelRect != null)
            {
                uiGraph.MainPane.ZoomSelRect.InflateX((float)div);
            }

            // The axis span is tick size times tick count. For example, 0.5 × 10 gives a span of
            // 10 from the scaled start point. A value that does not parse throws here, which
            // comboBUnitTime_SelectedIndexChanged swallows, leaving the remaining steps undone.
            double ticksize = double.Parse(comboBTickSizeTime.SelectedItem.ToString(), CultureInfo.InvariantCulture);
            double ticknum = double.Parse(comboBNumTicksTime.SelectedItem.ToString(), CultureInfo.InvariantCulture);
            double range = ticksize * ticknum;

            axis.StartPoint *= div;
            axis.EndPoint = axis.StartPoint + range;
            axis.StepValue = ticksize;

            uiGraph.XMaxScroll *= div;
            uiGraph.MainPane.CurveMuster.ChangeXAxisUnit((float)div);

            // The unit is recorded before the redraw, so a later change starts from this unit. The
            // Graphics object is created only for AdjustScale and disposed right after.
            g_setting.unitOfTimeOld = newValue;
            Graphics g = this.CreateGraphics();
            uiGraph.MainPane.XTimeAxis.AdjustScale(axis.StartPoint, axis.EndPoint, uiGraph.MainPane, g);
            g.Dispose();

            refreshCurve();
            uiGraph.ChangeScale();
            uiGraph.Invalidate();
        }

        /// <summary>
        /// Rescales only the scroll maximum, by new/old seconds-per-unit; going from mS to S
        /// multiplies it by 1000. It records the new unit without touching the axis or the curves.
        /// </summary>
        private void changeTimeUnitScrollMax(UnitOfTime oldValue, UnitOfTime newValue)
        {
            double oldFactor = seconds(oldValue);
            double newFactor = seconds(newValue);

            double div = newFactor / oldFactor;
            uiGraph.XMaxScroll *= div;
            g_setting.unitOfTimeOld = newValue;
        }

        /// <summary>
        /// Switches the power axis unit and the multiplier used for the power stats. Indices 0, 1
        /// and 2 set powerMulti to 0.001, 1 and 1000 and powerStatUnit to 2, 0 and 1. The selection
        /// rectangle is cleared, and any exception is swallowed.
        /// </summary>
        private void comboBUnitPower_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (uiGraph.MainPane == null)
                return;
            uiGraph.MainPane.ZoomSelRect = null;
            try
            {
                string unit = comboBUnitPower.SelectedItem.ToString();
                switch (comboBUnitPower.SelectedIndex)
                {
                    case 0:
                        uiGraph.MainPane.YPowerAxis.ScaleFormat = "g";
                        uiGraph.MainPane.YPowerAxis.UnitSort = UnitScale.PreUnit;
                        g_setting.powerStatUnit = 2;
                        g_setting.powerMulti = .001;
                        break;
                    case 1:
                        uiGraph.MainPane.YPowerAxis.ScaleFormat = "g";
                        uiGraph.MainPane.YPowerAxis.UnitSort = UnitScale.MilUnit;
                        g_setting.powerStatUnit = 0;
                        g_setting.powerMulti = 1;
                        break;
                    case 2:
                        uiGraph.MainPane.YPowerAxis.ScaleFormat = "g";
                        uiGraph.MainPane.YPowerAxis.UnitSort = UnitScale.MicUnit;
                        g_setting.powerStatUnit = 1;
                        g_setting.powerMulti = 1000;
                        break;
                }
                textBOffsetPower.Text = uiGraph.MainPane.YPowerAxis.StartPoint.ToString("F", CultureInfo.InvariantCulture);
                label39.Text = powerUnits();
                refreshCurve();
                uiGraph.MainPane.YPowerAxis.AxisTitle = unit;
                uiGraph.Invalidate();
                uiGraph.Focus();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs on the reader thread while _bThreadExit is true and the device is not stopping. The
        /// timeout makes the loop recheck both flags even when no data arrives. On a signal it
        /// processes the device queue, resets the event, and calls StopRun if the state has become
        /// Stopped.
        /// </summary>
        public void ReadDataProc()
        {
            while (g_setting._bThreadExit && !g_device._stopping)
            {
                int totalCount = 0;
                if (Win32.WaitForSingleObject(g_setting._event, g_device.DEFAULT_TIMEOUT) == (int)Win32.WAIT_EXIT.WAIT_OBJECT_0)
                {
                    if (g_device != null)
                    {
                        totalCount = g_device._DataQueue.Count;
                        HandleData(g_device, totalCount);
                        Win32.ResetEvent(g_setting._event);
                        if (g_setting.runState == RunState.Stopped)
                            StopRun();
                    }
                }
            }
            Console.WriteLine("ReadDataProc finished.");
        }

        /// <summary>
        /// Every access to saveThreadQueue takes its lock, because the reader thread adds buffers
        /// and SaveThread removes them.
        /// </summary>
        int BufferQueueCount()
        { 
            int result = 0;
            lock (saveThreadQueue)
            { 
                result = saveThreadQueue.Count;
            }

            return result;
        }
        /// <summary>
        /// Appends the buffer and returns the queue length after the add, both under the same lock.
        /// </summary>
        private int AddBufferToThreadQueue(object obj)
        {
            newDataFileBuffer nextBuffer = null;

            nextBuffer = (newDataFileBuffer)obj;
            int result = 0;
            lock (saveThreadQueue)
            {
                saveThreadQueue.Add(nextBuffer);
                result = saveThreadQueue.Count;
            }
            return result;
        }
        /// <summary>
        /// Removes buffers in FIFO order and returns null when the queue is empty.
        /// </summary>
        private newDataFileBuffer RemoveBufferFromThreadQueue()
        {
            newDataFileBuffer nextBuffer = null;
            lock (saveThreadQueue)
            {
                if (saveThreadQueue.Count > 0)
                {
                    nextBuffer = (newDataFileBuffer)saveThreadQueue[0];
                    saveThreadQueue.RemoveAt(0);
                }
            }

            return nextBuffer;
        }

        /// <summary>
        /// Save worker. It waits without a time limit on saveThreadEvent, then drains the queue,
        /// writing each buffer and then calling SavePacketsToFileThread. stopSaveThread is checked
        /// before each wait, so it exits only once the flag is set and the event is signalled. On
        /// exit with checkFirmwareRevision set, it calls the native stopSampling export and waits
        /// up to 1000 ms on the bulk handle.
        /// </summary>
        private void SaveThread()
        {
            while (!stopSaveThread && Win32.WaitForSingleObject(saveThreadEvent, uint.MaxValue) == (int)Win32.WAIT_EXIT.WAIT_OBJECT_0)
            {
                while (BufferQueueCount() > 0)
                {
                    newDataFileBuffer nextBuffer = RemoveBufferFromThreadQueue();
                    if (nextBuffer != null)
                        SaveBufferToFileThread(nextBuffer);
                    nextBuffer = null;
                    SavePacketsToFileThread();
                }
            }

            int success = 0;
            if (g_device.checkFirmwareRevision)
            {
                IntPtr p1 = Win32.GetProcAddress(g_device._MonsoonDll.gethandle(), "stopSampling");
                success = ((Win32.Stop)Marshal.GetDelegateForFunctionPointer(p1, typeof(Win32.Stop)))();
                Win32.WaitForSingleObject(g_device._BulkHandle, 1000);
            }
            Console.WriteLine(success);
        }
        #endregion

        /// <summary>
        /// Device & data process
        /// </summary>
        /// <param name="device"></param>
        /// <param name="size"></param>
        public void HandleData(Device device, int size)
        {
            // Returns without work if there is no device or graph, the run is Stopped, or the
            // device has no engine.
            if (g_device == null || uiGraph == null) return;
            if (g_setting.runState == RunState.Stopped)
                return;
            if (g_device._engine == null)
                return;

            // The capture date is fixed by the first data that arrives. It is stored as
            // DateTime.ToBinary in the settings, and the status label is posted on every call.
            if (captureDate == DateTime.MinValue)
                captureDate = DateTime.Now;

            OnWindowThread(delegate { toolStripStatusLabelDate.Text = GlobalString.GS_CAPTUREDATE + " " + captureDate.ToString(); });
            g_setting.captureDate = captureDate.ToBinary();

            List<byte[]> ltmp = new List<byte[]>();
            byte[] packet = new byte[64];
            
            // With checkFirmwareRevision set, each queued packet is reordered by SwizzleUSB and
            // decoded by one of two engine methods chosen by checkHardwareModel. Once the engine
            // reports calibration, the sampling timer is started. Otherwise, raw packets go to
            // ProcessPacket.
            if (g_device.checkFirmwareRevision)
            {
                if (g_device.GetDataFromQueue(ref ltmp) == true)
                {
                    foreach (byte[] usbPkt in ltmp)
                    {
                        packet = g_device.SwizzleUSB(usbPkt);
                        if (g_device.checkHardwareModel)
                        {
                            g_device._engine.processUSBPacket(packet);
                            if (g_device._engine.IsCalibrated())
                            {
                                _samplingTimer.Start();
                            }
                        }
                        else
                        {
                            g_device._engine.processLVUSBPacket(packet);
                            if (g_device._engine.IsCalibrated())
                            {
                                _samplingTimer.Start();
                            }
                        }
                    }
                }
            }
            else
            {
                if (g_device.GetDataFromQueue(ref ltmp) == true)
                {
                    foreach (byte[] usbPkt in ltmp)
                    {
                        g_device._engine.ProcessPacket(usbPkt);
                    }
                }
            }

            // Decoded points and calibrated observations are paired by index, up to the shorter
            // list. If either list is null or empty, the call ends here.
            ArrayList pointList = g_device._engine.GetPointList();
            if (pointList == null || pointList.Count == 0) return;
            ArrayList calObsList = g_device._engine.GetCalObsList();
            if (calObsList == null || calObsList.Count == 0) return;

            bool hasStarted = false; // check if ever started from waiting condition

            for (int i = 0; i < Math.Min(pointList.Count, calObsList.Count); i++)
            {
                newDataFilePoint value = (newDataFilePoint)pointList[i];
                CalibratedObs calrec = (CalibratedObs)calObsList[i];

                // A missing observation skips the point entirely. It is not tested against
                // triggers, not buffered and not counted.
                if (calrec.isMissing)
                    continue; // skip sample

                #region START trigger processing
                bool stopChecked = false;
                // The start trigger is tested while capture is off or no trigger has fired yet.
                // Its result is kept so the stop trigger is not tested on the same point.
                if (!g_setting.trggStart.CurState || !g_setting.trggStart.CaptureState)
                {
                    // If trigger not on or both on and off
                    stopChecked = g_setting.trggStart.IsOK(value, hasStarted);
                }
                #endregion

                #region CAPTURING
                if (g_setting.trggStart.CurState) // if capturing state is true
                {
                    // The buffer is created on demand at lCurBufferPos and set back to null each
                    // time 10000 points fill it.
                    if (g_setting.newCurBuffer == null)
                    {
                        g_setting.newCurBuffer = new newDataFileBuffer(g_setting.lCurBufferPos, g_setting.fieldCount);
                    }

                    if (!g_setting.trggStart.CaptureState)
                    {
                        // if trigger not on -OR- on and still waiting for start trigger
                        g_setting.curvePointCount = g_setting.trggStart.AddBufferBeforeTrigger(g_setting.newCurBuffer, g_setting.lCurBufferPos, g_setting.fieldCount);

                        uiGraph.MainPane.XTimeAxis.markerArray.Add((g_setting.curvePointCount - 1) * g_setting.RangeOfMinTime);
                    }
                    else
                    {
                        // WA = fix issues where every once in a while an erroneous low value is recorded for current mode.
                        if (calrec != null && calrec.avgMainCurrent != Double.MaxValue && Math.Abs(calrec.avgMainCurrent) < 1.0e+20)
                        {
                            // Instantaneous values are overwritten and running sums are added for
                            // the main, USB and aux channels. An invalid main current instead
                            // raises missingCount, but the point is still buffered and counted
                            // below.
                            g_setting.selectionData.instMainPower = calrec.avgMainPower;
                            g_setting.selectionData.instMainVoltage = calrec.avgMainVoltage;
                            g_setting.selectionData.instMainCurrent = calrec.avgMainCurrent;

                            g_setting.selectionData.sumMainCurrent += calrec.avgMainCurrent;
                            g_setting.selectionData.sumMainPower += calrec.avgMainPower;
                            g_setting.selectionData.sumMainVoltage += calrec.avgMainVoltage;

                            g_setting.selectionData.instUsbPower = calrec.avgUsbPower;
                            g_setting.selectionData.instUsbVoltage = calrec.avgUsbVoltage;
                            g_setting.selectionData.instUsbCurrent = calrec.avgUsbCurrent;

                            g_setting.selectionData.sumUsbCurrent += calrec.avgUsbCurrent;
                            g_setting.selectionData.sumUsbPower += calrec.avgUsbPower;
                            g_setting.selectionData.sumUsbVoltage += calrec.avgUsbVoltage;

                            g_setting.selectionData.instAuxPower = calrec.avgAuxPower;
                            g_setting.selectionData.instAuxVoltage = calrec.avgAuxVoltage;
                            g_setting.selectionData.instAuxCurrent = calrec.avgAuxCurrent;

                            g_setting.selectionData.sumAuxCurrent += calrec.avgAuxCurrent;
                            g_setting.selectionData.sumAuxPower += calrec.avgAuxPower;
                            g_setting.selectionData.sumAuxVoltage += calrec.avgAuxVoltage;
                        }
                        else
                        {
                            g_setting.selectionData.missingCount++;
                        }
                        // sampleCount takes the point count from before this point is added. The
                        // selection stats use it as an upper bound.
                        g_setting.selectionData.sampleCount = (ulong)g_setting.curvePointCount;

                        g_setting.saveFilter = new SaveFilter();  // reset filter so first point in block is saved.
                        g_setting.newCurBuffer.AddPoint(value);
                        g_setting.curvePointCount++;
                        // At 10000 points, the graph is fed from prePos to the current count,
                        // unless zooming during a run. Then prePos and lCurBufferPos advance, and
                        // the buffer is copied into a new object for the save queue before the
                        // event is set. The copy is needed because the current buffer is cleared
                        // and dropped right after.
                        if (g_setting.newCurBuffer.PointCount >= 10000)
                        {
                            if (g_setting.runState != RunState.RunningZoomWhenRun) // when zooming while running, zoom to fit
                            {
                                GetGraphDataFromBuffer(g_setting.newCurBuffer, (ulong)g_setting.prePos, (ulong)g_setting.curvePointCount);
                            }
                            g_setting.prePos = (long)g_setting.curvePointCount;
                            g_setting.lCurBufferPos += 10000;
                            newDataFileBuffer nextBuffer = new newDataFileBuffer();
                            g_setting.newCurBuffer.SyncCopyObject(nextBuffer);
                            AddBufferToThreadQueue(nextBuffer);
                            Win32.SetEvent(saveThreadEvent);
                            g_setting.newCurBuffer.Clear();
                            g_setting.newCurBuffer = null;
                        }
                    }
                }
                #endregion

                if (g_setting.trggStart.CurState && g_setting.trggStart.CaptureState && !stopChecked)
                {
                    //  If trigger STARTED and it wasn't just started, then check for trigger stopped.
                    g_setting.trggStop.IsOK(value, hasStarted);

                    if (g_setting.trggStop.CurState && g_setting.trggStop.CaptureState)
                    {
                        // Stop Capture then FALL THRU to handle partially filled buffer.
                        System.Console.WriteLine("Exit On Trigger Stopped:{0}", g_setting.curvePointCount);
                        // A marker is placed at the stop point's time before StopRun.
                        uiGraph.MainPane.XTimeAxis.markerArray.Add(g_setting.curvePointCount * g_setting.RangeOfMinTime);
                        StopRun();

                        // Attempt to ensure last point is graphed.
                        OnWindowThread(uiGraph.Invalidate);

                        ltmp.Clear();

                        DateTime date = DateTime.Now;

                        #region Auto Export CSV
                        // With export on stop enabled, a CSV is written under the documents
                        // folder's PowerTool directory, which is created if absent. The file name
                        // carries the serial number and the date as DateTime.ToBinary.
                        if (g_setting.triggerSettingStruct.stop.exportCsv)
                        {

                            string directoryPath = g_setting.myDocumentsFolder + "\\" + "PowerTool";

                            string fileName = "onStopTriggerExport_" + g_setting.serialNumber + "_" + date.ToBinary().ToString() + ".csv";
                            string fullFilePath = directoryPath + "\\" + fileName;

                            if (!Directory.Exists(directoryPath))
                            {
                                Directory.CreateDirectory(directoryPath);
                            }
                            double startTime = 0.0;
                            double endTime = uiGraph.XMaxScroll;

                            // Axis times are turned into sample indices: the time times the
                            // selected unit's timeFactors entry times hwSampleRate. For example, a
                            // factor of 0.001, hwSampleRate 5000 and endTime 2000 give 10000.
                            int unit = comboBUnitTime.SelectedIndex;
                            double toSeconds = timeFactors[unit];
                            UInt64 start = (UInt64)(startTime * toSeconds * g_setting.hwSampleRate);
                            UInt64 end = (UInt64)(endTime * toSeconds * g_setting.hwSampleRate);
                            WriteCSVFile(fullFilePath, start, end, (uint)g_setting.triggerSettingStruct.stop.exportGranularity);
                        }
                        #endregion

                        // Returning here skips the graph refresh and the prePos update below.
                        return;  // all done, exit handler
                    }
                }
            }

            #region Refresh graph

            // Graph data is fed from prePos to the current count only while capturing live. The
            // offset text, rescale and repaint are posted to the window thread, and bIsFresh flips
            // on each refresh.
            if (g_setting.runState == RunState.RunningCapturing)
            {
                if (g_setting.runState != RunState.RunningZoomWhenRun) // when zooming while running, zoom to fit
                {
                    GetGraphDataFromBuffer(g_setting.newCurBuffer, (ulong)g_setting.prePos, Convert.ToUInt64(g_setting.curvePointCount));
                }
                OnWindowThread(delegate
                {
                    textBOffsetTime.Text = uiGraph.MainPane.XTimeAxis.StartPoint.ToString(CultureInfo.InvariantCulture);
                    uiGraph.ChangeScale();
                    uiGraph.Invalidate();
                });
                bIsFresh = !bIsFresh;
            }

            #endregion

            // Moving prePos to the current count means the next call feeds only points added after
            // this one.
            g_setting.prePos = (long)g_setting.curvePointCount;
            ltmp.Clear();
        }

        /// <summary>
        /// HandleData runs on the reader thread: its control updates are posted to the window's
        /// thread, and the data work goes on without waiting for them.
        /// </summary>
        private void OnWindowThread(MethodInvoker update)
        {
            // From another thread the update is queued with BeginInvoke and not awaited. On the
            // window thread it runs at once.
            if (this.InvokeRequired)
                this.BeginInvoke(update);
            else
                update();
        }

        #region show message & reconnect device functions
        /// <summary>
        /// In automation mode it returns Cancel without a dialog. Otherwise it asks Retry or Cancel
        /// and puts the device serial number in the caption.
        /// </summary>
        private DialogResult PopupMessage()
        {
            if (automationMode)
            {
                return DialogResult.Cancel;
            }
            return MessageBox.Show("Disconnected from PowerMonitor.\n\n" + 
                                                      "Please check power, USB cable connection,\n" + 
                                                      "current limits, or restart PowerTool.", 
                                                      "Warning S/N: " + g_device.SerialNumber, 
                                                      MessageBoxButtons.RetryCancel, 
                                                      MessageBoxIcon.Warning);
        }
        /// <summary>
        /// Runs outside Config state with the pmapi lock held, and releases it in finally. In
        /// automation mode it only closes the device. Otherwise it loops: Retry reopens the device
        /// by the stored serial number until that succeeds, and Cancel closes the device. noWarning
        /// skips the dialog and always retries, so the loop repeats until the open succeeds.
        /// </summary>
        private void Reconnect(bool noWarning)
        {
            if (g_setting.runState != RunState.Config)
            {
                pmapi.Lock();
                try
                {
                    if (!automationMode)
                    {
                        bool bWhilePopup = true;
                        while (bWhilePopup)
                        {
                            buttonParameters.Enabled = false;
                            DialogResult result;
                            if (!noWarning)
                            {
                                ShowMessage showMessage = new ShowMessage(PopupMessage);
                                // Invoke runs PopupMessage on the window thread and blocks until
                                // the dialog returns. The boxed result is cast back to
                                // DialogResult.
                                result = (DialogResult)Invoke(showMessage);
                            }
                            else
                            {
                                result = DialogResult.Retry;
                            }
                            if (result == DialogResult.Retry)
                            {
                                // A missing device object is created before it is refreshed and
                                // reopened. The previous cursor is restored whether or not the
                                // open succeeds.
                                if (g_device == null)
                                    g_device = Device.Instance();

                                g_device.Refresh(false);
                                System.Windows.Forms.Cursor cu = this.Cursor;
                                this.Cursor = Cursors.WaitCursor;
                                if (!g_device.OpenDevice(g_setting.serialNumber))
                                {
                                    buttonParameters.Enabled = false;
                                }
                                else
                                {
                                    bWhilePopup = false;
                                    buttonParameters.Enabled = !automationMode;
                                }
                                this.Cursor = cu;
                            }
                            else
                            {
                                g_device.CloseDevice();
                                bWhilePopup = false;
                            }
                        }
                    }
                    else
                    {
                        g_device.CloseDevice();
                    }
                }
                finally
                {
                    pmapi.Unlock();
                }
            }
        }
        #endregion

        #region handle device events
        /// <summary>
        /// on status callback function
        /// </summary>
        /// <param name="device"></param>
        /// <param name="status"></param>
        public void HandleStatus(Device device, NotificationStatus status)
        {
            // Device status callback. Every exception is caught and written to the console. A
            // failure while setting the status label is ignored, so the disconnect handling still
            // runs.
            try
            {
                try
                {
                    toolStripStatusLabelState.Text = device.ToString() + status.ToString() + " ... (" + g_setting.saveState.ToString() + ")";
                }
                catch
                {

                }

                System.Console.WriteLine(status.ToString());
                // On disconnect, automation is told first. Drawing is stopped in any running
                // state, the device is closed, and the reconnect dialog starts.
                if (status == NotificationStatus.Disconnected)
                {
                    if (automationMode)
                    { 
                        Automation.instance.DeviceDisconnected();
                    }

                    // Stop capture threads
                    if (g_setting.runState == RunState.Running || g_setting.runState == RunState.RunningArmed
                        || g_setting.runState == RunState.RunningCapturing || g_setting.runState == RunState.RunningZoomWhenRun)
                    {
                        stopDrawGraph();
                    }

                    g_device.CloseDevice();

                    // Disconnected from PowerMonitor.  Please check power, USB cable connection, or current limits...
                    Reconnect(false);
                }
                // Sent-packet and checksum errors take the same path as a disconnect: notify
                // automation, stop drawing, close the device and reconnect.
                if (status == NotificationStatus.SentPacketError || status == NotificationStatus.ChecksumError)
                {
                    // exit capture now
                    if (automationMode)
                    {
                        try
                        {
                            uint serialNumber = UInt16.Parse(g_setting.serialNumber);
                        }
                        catch
                        { 
                        }

                        Automation.instance.DeviceDisconnected();
                    }

                    // Stop capture threads
                    if (g_setting.runState == RunState.Running || g_setting.runState == RunState.RunningArmed
                        || g_setting.runState == RunState.RunningCapturing || g_setting.runState == RunState.RunningZoomWhenRun)
                    {
                        stopDrawGraph();
                    }

                    g_device.CloseDevice();

                    // Disconnected from PowerMonitor.  Please check power, USB cable connection, or current limits...
                    Reconnect(false);
                }
            }
            catch(Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
        #endregion

        /// <summary>
        /// Switches the current axis unit and the current-stats multiplier. Indices 0, 1 and 2 set
        /// currentMulti to 0.001, 1 and 1000 and currentStatUnit to 2, 0 and 1. The selection
        /// rectangle is cleared, label40 gets the new unit text, and any exception is swallowed.
        /// </summary>
        private void comboBUnitCurrent_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (uiGraph.MainPane == null)
                return;
            uiGraph.MainPane.ZoomSelRect = null;
            try
            {
                string unit = comboBUnitCurrent.SelectedItem.ToString();
                switch (comboBUnitCurrent.SelectedIndex)
                {
                    case 0:
                        uiGraph.MainPane.YCurrentAxis.ScaleFormat = "g";
                        uiGraph.MainPane.YCurrentAxis.UnitSort = UnitScale.PreUnit;
                        g_setting.currentStatUnit = 2;
                        g_setting.currentMulti = 0.001;
                        break;
                    case 1:
                        uiGraph.MainPane.YCurrentAxis.ScaleFormat = "g";
                        uiGraph.MainPane.YCurrentAxis.UnitSort = UnitScale.MilUnit;
                        g_setting.currentStatUnit = 0;
                        g_setting.currentMulti = 1;
                        break;
                    case 2:
                        uiGraph.MainPane.YCurrentAxis.ScaleFormat = "g";
                        uiGraph.MainPane.YCurrentAxis.UnitSort = UnitScale.MicUnit;
                        g_setting.currentStatUnit = 1;
                        g_setting.currentMulti = 1000;
                        break;
                }
                textBOffsetCurrent.Text = uiGraph.MainPane.YCurrentAxis.StartPoint.ToString("F", CultureInfo.InvariantCulture);

                label40.Text = currentUnits();
                refreshCurve();
                uiGraph.MainPane.YCurrentAxis.AxisTitle = unit;
                uiGraph.Invalidate();
                uiGraph.Focus();
            }
            catch
            {
            }
        }
	}
}
