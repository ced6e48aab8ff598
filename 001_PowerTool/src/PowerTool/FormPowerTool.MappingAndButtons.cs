/*
 * Part of the FormPowerTool form that turns recorded samples into plotted curves and handles the
 * main buttons and shutdown. HandleMappingProc runs on its own thread and wakes on
 * hEventStartMapping. It maps the visible time-axis window to sample indices and reads those
 * samples from the live buffer, the disk cache or the data file. It reduces each group of
 * strictTimeInterval samples to one point per curve and writes the points into the graph's curve
 * lists. The button handlers and FormPowerTool_Closing share state with that thread through
 * g_setting, g_device, bMappingBreak and bRunThreadHandleMapping. Closing clears that flag and
 * joins the thread, and the thread then closes the event handle itself.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using PowerBox.UIGraph;
using System.Threading;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PowerTool
{
    public partial class FormPowerTool : System.Windows.Forms.Form
    {
        /// <summary>
        /// Each wake of the loop makes one drawing pass. Values from the last completed pass are
        /// kept across passes so that an unchanged window can be skipped and a small horizontal
        /// shift can redraw only the newly exposed part.
        /// </summary>
        public void HandleMappingProc()
        {
            IntPtr INVALID_HANDLE_VALUE = Win32.INVALID_HANDLE_VALUE;

            // These hold the aligned start index, the bar count and the samples per bar of the
            // last pass that finished without a break. The value -1 means no pass has completed
            // yet.
            Int64 bEndPointTime = -1;
            Int64 bTotalStep = -1;
            Int64 OldTimeInterval = -1;

            while (bRunThreadHandleMapping)
            {
                // 258 is WAIT_TIMEOUT. Waiting at most 500 ms lets the loop notice
                // bRunThreadHandleMapping going false. Any other result, whether signalled or
                // failed, runs a pass.
                if (Win32.WaitForSingleObject(hEventStartMapping, 500) != 258)
                {
                    // The request is cleared before the pass. It is cleared again on every exit
                    // path below, so a signal that arrives during the pass is dropped.
                    Win32.ResetEvent(hEventStartMapping);
                    // YES is true while a live capture runs. A live pass needs newCurBuffer, so
                    // with no buffer yet the request is skipped and the event stays reset.
                    bool YES = (g_setting.runState == RunState.Running || g_setting.runState == RunState.RunningCapturing);
                    if (YES && g_setting.newCurBuffer == null)
                        continue;
                    // bStartMapping is set for the length of the pass. Every path that leaves the
                    // pass below clears it again.
                    g_setting.bStartMapping = true;

                    // bMappingBreak is cleared so that a stop from an earlier pass does not abort
                    // this one. The flag is then checked once per sample step.
                    bMappingBreak = false;

                    // While capturing, the axis scrolls so its end reaches at least the end of the
                    // live buffer in time units, and the span is kept. For example, with span 10,
                    // EndPoint 100, Offset 900, PointCount 200 and RangeOfMinTime 0.1, the window
                    // becomes 100 to 110.
                    if (g_setting.runState == RunState.Running || g_setting.runState == RunState.RunningCapturing)
                    {
                        double range =
                            uiGraph.MainPane.XTimeAxis.EndPoint - uiGraph.MainPane.XTimeAxis.StartPoint;

                        uiGraph.MainPane.XTimeAxis.EndPoint =
                            Math.Max(
                                uiGraph.MainPane.XTimeAxis.EndPoint,
                                (g_setting.newCurBuffer.Offset + g_setting.newCurBuffer.PointCount) *
                                    g_setting.RangeOfMinTime
                            );

                        uiGraph.MainPane.XTimeAxis.StartPoint =
                            uiGraph.MainPane.XTimeAxis.EndPoint - range;
                    }

                    //  当前刻度线的起始时间。
                    PowerBox.UIGraph.AxisBase xaxis = uiGraph.MainPane.XTimeAxis;
                    double EndPoint = xaxis.EndPoint;
                    double StartPoint = xaxis.StartPoint;
                    double subinterval = Math.Abs(xaxis.EndPoint - xaxis.StartPoint);

                    Int64 end = 0;
                    Int64 begin = 0;
                    try
                    {
                        // Times are divided by RangeOfMinTime to give sample indices.
                        // Convert.ToInt64 rounds to the nearest value and throws OverflowException
                        // when the result does not fit. Equal indices mean the window is narrower
                        // than one sample, so the pass is abandoned.
                        end = Convert.ToInt64(EndPoint / g_setting.RangeOfMinTime);
                        begin = Convert.ToInt64(StartPoint / g_setting.RangeOfMinTime);
                        if (end == begin)
                        {
                            Console.WriteLine("cannot paint, scale too small");
                            Win32.ResetEvent(hEventStartMapping);
                            g_setting.bStartMapping = false;
                            continue;
                        }
                    }
                    catch (OverflowException ex)
                    {
                        Console.WriteLine(ex.ToString());
                        Win32.ResetEvent(hEventStartMapping);
                        g_setting.bStartMapping = false;
                        continue;
                    }

                    // strictTimeInterval is the number of samples folded into one pixel column. A
                    // result of 0 means fewer samples than pixels, so it is raised to 1. It is
                    // also raised by one if the bucket count would fall short of the pixel width.
                    // For example, begin 0, end 10000 and width 800 give 12, which makes 833
                    // buckets.
                    Int64 mainWidth = Convert.ToInt64(uiGraph.MainPane.AxisRect.Width);
                    Int64 strictTimeInterval = (end - begin) / mainWidth;
                    if (strictTimeInterval == 0)
                        strictTimeInterval = 1;
                    else if (end / strictTimeInterval - begin / strictTimeInterval < mainWidth)
                        strictTimeInterval++;
                    // width counts the buckets the window touches. One more is added when end lies
                    // further into its bucket than begin does. With interval 12 and begin 5, end
                    // 101 gives 8 buckets and end 102 gives 9.
                    Int64 width = end / strictTimeInterval - begin / strictTimeInterval;
                    if (end % strictTimeInterval > begin % strictTimeInterval)
                        width ++;
                    //  从整数点开始作线。
                    Int64 iBeginPoint = begin - begin % strictTimeInterval;

                    // At one sample per bar, the read starts one sample earlier (not below 0) and
                    // covers two more bars, so the line reaches past both edges of the pane.
                    if (strictTimeInterval == 1)
                    {
                        iBeginPoint = Math.Max(0, iBeginPoint - 1);
                        width += 2;
                    }

                    //  横轴没有进行方向或者缩放，只有纵轴（电流轴）的缩放，则纵轴的缩放不影响作图象。
                    if (bEndPointTime == iBeginPoint &&
                        bTotalStep == width &&
                        OldTimeInterval == strictTimeInterval &&
                        bOpenFile == false
                        )
                    {
                        Win32.ResetEvent(hEventStartMapping);
                        g_setting.bStartMapping = false;
                        continue;
                    }

                    // bOpenFile is consumed here. Set after a file load, it forces a full pass
                    // even when the window matches the previous one.
                    bOpenFile = false;
                    bool isMove = false;
                    bool isRaise = false;
                    Int64 distance = 0;

                    // A shift counts as a move only when the bar count and interval are unchanged
                    // and the start moved by less than one full window span. Only then can the old
                    // points be reused. With interval 12 and width 833, a shift of 120 samples is
                    // a move, and a shift of 10000 is a full redraw.
                    if (bTotalStep == width &&
                        OldTimeInterval == strictTimeInterval)
                    {
                        distance = iBeginPoint - bEndPointTime;

                        if (Math.Abs(distance) < strictTimeInterval * width)
                        {
                            isMove = true;
                        }
                    }

                    // Each curve's points are copied before anything changes, so an interrupted
                    // pass can put back exactly what was shown.
                    ArrayList[] backupPoints = new ArrayList[uiGraph.MainPane.CurveMuster.Count];
                    for (int i = 0; i < uiGraph.MainPane.CurveMuster.Count; i++)
                    {
                        backupPoints[i] = (ArrayList)uiGraph.MainPane.CurveMuster[i].Clone();
                    }

                    // A full redraw empties every curve under the same list lock that the inserts
                    // below take.
                    if (isMove == false)
                    {
                        for (int i = 0; i < uiGraph.MainPane.CurveMuster.Count; i++)
                        {
                            lock (uiGraph.MainPane.CurveMuster[i].Points)
                            {
                                uiGraph.MainPane.CurveMuster[i].Points.Clear();
                            }
                        }
                    }

                    newDataFileBuffer dataFileBuffer = null;

                    Int64 iCurStep = 0;
                    Int64 CurStep = 0;
                    // alFieldMask holds one UInt16 mask per field. The mask is tested against the
                    // average, maximum, minimum and marker masks in g_setting to choose how
                    // samples combine.
                    ArrayList alFieldMask = Controller.GetFieldMaskUint16Array();
                    // These are the accumulators for the bar being built, one slot per field. They
                    // are reset at the start of each bar.
                    double[] sampleSum = new double[29];
                    Int64[] sampleCount = new Int64[29];

                    // t marks the time of the last progress update and throttles the updates
                    // below.
                    long t = DateTime.Now.Ticks;
                    Int64 idx = iBeginPoint;
                    bool finish = false;
                    int addPointCount = 0;
                    // On a shift to the right, reading starts just past the old window's end. For
                    // example, an old start of 0, interval 12 and width 833 give index 9997.
                    if (isMove && distance > 0)
                    {
                        idx = bEndPointTime + strictTimeInterval * width + 1;
                    }
                    
                    int totalPointNum = 0;
                    while (finish == false)
                    {
                        if (bMappingBreak)
                        {
                            break;
                        }
                        // The time-axis controls stay disabled while the pass runs. They are
                        // re-enabled after a break restore and at the end of the pass.
                        textBOffsetTime.Enabled = comboBNumTicksTime.Enabled = comboBTickSizeTime.Enabled = false;

                        // On a shift to the left, only samples before the old start are new, so
                        // reading stops once idx reaches the old start.
                        if (isMove)
                        {
                            if (distance < 0)
                            {
                                if (idx >= bEndPointTime)
                                {
                                    break;
                                }
                            }
                        }

                        //  索引数据文件，获取下一个数据块。（buffer）
                        if (dataFileBuffer == null && g_setting.newCurBuffer != null)
                        {
                            lock (g_setting.newCurBuffer)
                            {
                                // The live buffer covers indices Offset through Offset +
                                // PointCount - 1.
                                if ((ulong)idx >= g_setting.newCurBuffer.Offset && (ulong)idx < g_setting.newCurBuffer.Offset + g_setting.newCurBuffer.PointCount)
                                {
                                    dataFileBuffer = new newDataFileBuffer();
                                    g_setting.newCurBuffer.CopyTo(dataFileBuffer);
                                    totalPointNum = (int)dataFileBuffer.PointCount;
                                }
                            }
                        }
                        if (dataFileBuffer == null && g_setting.discCache != null && g_setting.discCache.BufferCount > 0)
                        {
                            lock (g_setting.discCache)
                            {
                                uint bufCnt = g_setting.discCache.BufferCount;
                                if (bufCnt > 0)
                                {
                                    newDataFileBuffer dataFileBuffer_Begin = g_setting.discCache.GetBuffer(0);
                                    newDataFileBuffer dataFileBuffer_End = g_setting.discCache.GetBuffer((int)bufCnt - 1);
                                    // The cache is asked for a buffer only when idx lies between
                                    // the first buffer's start and the last buffer's end. A null
                                    // result for a gap clears the snapshot, and the data file is
                                    // tried next.
                                    if ((ulong)idx >= dataFileBuffer_Begin.Offset && (ulong)idx < dataFileBuffer_End.Offset + dataFileBuffer_End.PointCount )
                                    {
                                        dataFileBuffer = new newDataFileBuffer();

                                        var tmpBuf = g_setting.discCache.GetBufferForPoint((ulong)idx);
                                        if (tmpBuf != null)
                                        {
                                            tmpBuf.CopyTo(dataFileBuffer);
                                            tmpBuf = null;
                                            totalPointNum = (int)dataFileBuffer.PointCount;
                                        }
                                        else
                                        {
                                            dataFileBuffer = null;
                                        }
                                    }
                                    dataFileBuffer_Begin = null;
                                    dataFileBuffer_End = null;
                                }
                            }
                        }
                        if (dataFileBuffer == null && g_setting.dataFile != null)
                        {
                            dataFileBuffer = new newDataFileBuffer();
                            // ReadBlock also receives the interval. If the read fails, or the
                            // block returned does not reach idx, the snapshot stays null.
                            if (!g_setting.dataFile.ReadBlock((ulong)idx, dataFileBuffer, (UInt32)strictTimeInterval))
                            {
                                dataFileBuffer = null;
                            }
                            else if ((ulong)idx >= dataFileBuffer.Offset + dataFileBuffer.PointCount)
                            {
                                dataFileBuffer = null;
                            }
                            else
                            {
                                totalPointNum = (int)dataFileBuffer.PointCount;
                            }
                        }

                        // When no source holds idx the pass ends early. The bars built so far stay
                        // in the curves.
                        if (dataFileBuffer == null)
                        {
                            break;
                        }

                        // uiIdx is the position of idx inside the snapshot, counted from the
                        // snapshot's Offset.
                        int uiIdx = (int)(idx - (long)dataFileBuffer.Offset);
                        newDataFilePoint dfPoint = dataFileBuffer.GetPoint(uiIdx);
                        // dfPoint.RepeatedCount=0，次数为0，不愿意
                        dfPoint.RepeatCount = Math.Max(1, dfPoint.RepeatCount);

                        // The run is consumed only up to the samples left in the snapshot and the
                        // room left in the bar. With RepeatCount 50, interval 12 and iCurStep 5, 7
                        // samples are taken and the rest go to the next bar.
                        uint curRepeatNum = (uint)Math.Min(
                            dfPoint.RepeatCount,
                            Math.Min(totalPointNum, strictTimeInterval - iCurStep));
                        // fieldCount is clamped to the smallest of the configured count, the
                        // point's length, the mask list and the curve list, so index j is valid in
                        // all four.
                        int fieldCount = (int)g_setting.fieldCount;
                        fieldCount = Math.Min(fieldCount, dfPoint.Point.GetLength(0));
                        fieldCount = Math.Min(fieldCount, alFieldMask.Count);
                        fieldCount = Math.Min(fieldCount, uiGraph.MainPane.CurveMuster.Count);

                        // At the start of each bar the accumulators are reset. A field whose
                        // samples are all out of range in that bar ends with the sum still at
                        // double.MaxValue and a count of 0.
                        if (iCurStep == 0)
                        {
                            for (int j = 0; j < Math.Min(sampleSum.GetLength(0), sampleCount.GetLength(0)); j++)
                            {
                                sampleSum[j] = double.MaxValue;            // 解决读文件和回放时第一个点无法显示的问题
                                sampleCount[j] = 0;
                            }
                        }
                        for (int j = 0; j < fieldCount; j++)
                        {
                            if (Math.Abs(dfPoint.Point[j]) < 1E+20)     //  系统默认值：V:100000,I:100000000。有效数据:<10000
                            {
                                UInt16 Mask = (UInt16)alFieldMask[j];
                                // The first valid sample of a bar seeds the sum. Average fields
                                // store value times repeat, marker fields store 1 when nonzero,
                                // and all others store the raw value.
                                if (sampleCount[j] == 0)
                                {
                                    if ((Mask & g_setting.fieldAvgMask) != 0)
                                        sampleSum[j] = dfPoint.Point[j] * curRepeatNum;
                                    else
                                        if ((Mask & g_setting.fieldMarkerMask) != 0)
                                        sampleSum[j] = dfPoint.Point[j] == 0 ? 0 : 1;
                                    else
                                        sampleSum[j] = dfPoint.Point[j];
                                }
                                else
                                {
                                    // Later samples are tested in order: marker (logical OR of
                                    // nonzero), then maximum, then average (weighted sum), then
                                    // minimum. A mask matching none of these keeps the first
                                    // value. For example, average values 2 repeated 3 times and 5
                                    // once give sum 11 and count 4.
                                    if ((Mask & g_setting.fieldMarkerMask) != 0)
                                        sampleSum[j] = (sampleSum[j] == 0 && dfPoint.Point[j] == 0) ? 0 : 1;
                                    else
                                        if ((Mask & g_setting.fieldMaxMask) != 0)
                                        sampleSum[j] = Math.Max(sampleSum[j], dfPoint.Point[j]);
                                    else
                                        if ((Mask & g_setting.fieldAvgMask) != 0)
                                        sampleSum[j] += dfPoint.Point[j] * curRepeatNum;
                                    else
                                        if ((Mask & g_setting.fieldMinMask) != 0)
                                        sampleSum[j] = Math.Min(sampleSum[j], dfPoint.Point[j]);
                                }
                                sampleCount[j] += curRepeatNum;
                            }
                        } /// for (int j = 0; j < fieldCount; j++)
                        // When the samples consumed reach the interval, the bar is complete and
                        // one point per field is emitted.
                        iCurStep += curRepeatNum;
                        if (iCurStep >= strictTimeInterval)
                        {
                            if (uiGraph.MainPane != null)
                            {
                                // The bar's time is the index of the sample that completed it,
                                // floored to a multiple of the interval and scaled to time units.
                                // With idx 35 and interval 12 that is 24 × RangeOfMinTime.
                                double time = (double)(idx / strictTimeInterval * strictTimeInterval) * g_setting.RangeOfMinTime;

                                // On a left shift the new bars are inserted at the front in
                                // ascending order, at position addPointCount, so they stay ahead
                                // of the kept points and in time order.
                                if (isMove && distance < 0)
                                {
                                    for (int j = 0; j < fieldCount; j++)
                                    {
                                        UInt16 Mask = System.Convert.ToUInt16(alFieldMask[j]);
                                        double sampleValue = sampleSum[j];
                                        if ((Mask & g_setting.fieldAvgMask) != 0)
                                        {
                                            // The weighted sum becomes the mean. With the earlier
                                            // example, 11 / 4 = 2.75. The divisor is at least 1,
                                            // so an empty bar does not divide by zero.
                                            sampleValue /= Math.Max(1, sampleCount[j]);
                                        }
                                        lock (uiGraph.MainPane.CurveMuster[j].Points)
                                        {
                                            uiGraph.MainPane.CurveMuster[j].Points.Insert(addPointCount, new PointSource(time, sampleValue));
                                        }
                                    }

                                    // addPointCount counts the bars prepended. The trim after the
                                    // loop removes the same number of points from the tail.
                                    if (fieldCount > 0)
                                    {
                                        addPointCount++;
                                    }
                                }
                                else
                                {
                                    for (int j = 0; j < fieldCount; j++)
                                    {
                                        UInt16 Mask = System.Convert.ToUInt16(alFieldMask[j]);
                                        double sampleValue = sampleSum[j];
                                        if ((Mask & g_setting.fieldAvgMask) != 0)
                                        {
                                            sampleValue /= Math.Max(1, sampleCount[j]);
                                        }
                                        lock (uiGraph.MainPane.CurveMuster[j].Points)
                                        {
                                            uiGraph.MainPane.CurveMuster[j].Points.Add(new PointSource(time, sampleValue));
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // Setting the break flag ends the pass. Below, the flag also
                                // restores the backed-up points.
                                bMappingBreak = true;
                                Console.WriteLine("uiGraph.GraphPane == null, break");
                            }

                            iCurStep = 0;   //  当前作图竖条的真实起点。增量。
                            CurStep ++;     //  当前作图竖条的索引。增量。
                            if (bMappingBreak)
                                break;
                            // While no progress is shown (-1), the first update waits for more
                            // than 500 ms and is skipped during a live capture. Once shown, it
                            // refreshes every 200 ms. For example, CurStep 200 of width 800 gives
                            // 25.
                            if (g_setting.iCurrentProgress == -1)   //  整体作图完成时
                            {
                                long currentTMP = DateTime.Now.Ticks;
                                TimeSpan ts3 = TimeSpan.FromTicks(currentTMP - t);
                                if (ts3.Milliseconds > 500 && YES == false)
                                {
                                    g_setting.iCurrentProgress = Convert.ToInt32(100 *
                                        CurStep / width);
                                    uiGraph.Invalidate();

                                    t = currentTMP;
                                }
                            }
                            if (g_setting.iCurrentProgress != -1)
                            {
                                long currentTMP = DateTime.Now.Ticks;
                                TimeSpan ts3 = TimeSpan.FromTicks(currentTMP - t);
                                if (ts3.Milliseconds >= 200)
                                {
                                    g_setting.iCurrentProgress = Convert.ToInt32(100 *
                                        CurStep / width);
                                    uiGraph.Invalidate();

                                    t = currentTMP;
                                }
                            }
                        }
                        // idx and the remaining count advance by the samples consumed. The
                        // snapshot is dropped at its end or when its count runs out, so the next
                        // step looks the source up again.
                        idx += curRepeatNum;
                        totalPointNum -= (int)curRepeatNum;

                        if ((ulong)idx >= dataFileBuffer.PointCount + dataFileBuffer.Offset)
                        {
                            dataFileBuffer = null;
                            totalPointNum = 0;
                        }
                        else if (totalPointNum <= 0)
                        {
                            dataFileBuffer = null;
                        }
                        // The pass ends once idx passes the aligned window end, iBeginPoint +
                        // interval × width. For example, 0 + 12 × 833 = 9996.
                        if (idx > iBeginPoint + strictTimeInterval * width)
                        {
                            finish = true;
                        }
                    } /// 作图结束

                    // After a shift, the points that scrolled out are removed. A right shift
                    // removes CurStep points from the front, one for each bar appended. A left
                    // shift removes addPointCount points from the tail, positioned by curve 0's
                    // count after the inserts.
                    if (isMove == true && uiGraph.MainPane.CurveMuster.Count > 0)
                    {
                        int nCurvePointsCountNow = uiGraph.MainPane.CurveMuster[0].Points.Count;
                        if (distance > 0)
                        {
                            for (int i = 0; i < uiGraph.MainPane.CurveMuster.Count; i++)
                            {
                                int iIndex = 0;
                                int deleteCount = Math.Min((int)CurStep, uiGraph.MainPane.CurveMuster[i].Points.Count);
                                if (deleteCount > 0)
                                {
                                    lock (uiGraph.MainPane.CurveMuster[i].Points)
                                    {
                                        uiGraph.MainPane.CurveMuster[i].Points.RemoveRange(iIndex, deleteCount);
                                    }
                                }
                            }
                        }
                        else if (distance < 0)
                        {
                            for (int i = 0; i < uiGraph.MainPane.CurveMuster.Count; i++)
                            {
                                int iIndex = Math.Max(0, nCurvePointsCountNow - addPointCount);
                                int deleteCount = Math.Min(addPointCount, uiGraph.MainPane.CurveMuster[i].Points.Count);
                                if (deleteCount > 0)
                                {
                                    lock (uiGraph.MainPane.CurveMuster[i].Points)
                                    {
                                        uiGraph.MainPane.CurveMuster[i].Points.RemoveRange(iIndex, deleteCount);
                                    }
                                }
                            }
                        }
                    }
                    if (bMappingBreak == true) //  如果按停止键回图，则恢复点集合为起作图前的数据。
                    {
                        for (int i = 0; i < uiGraph.MainPane.CurveMuster.Count; i++)
                        {
                            if (backupPoints != null)
                            {
                                //  清除已经作过的数据。
                                lock (uiGraph.MainPane.CurveMuster[i].Points)
                                {
                                    uiGraph.MainPane.CurveMuster[i].Points.Clear();
                                }

                                // The curve gets a new list of copied PointSource objects rather
                                // than the backup list itself.
                                ArrayList ArrList = new ArrayList();
                                for (int iPoins = 0; iPoins < backupPoints[i].Count; iPoins++)
                                {
                                    PointSource pSrc = new PointSource((PointSource)backupPoints[i][iPoins]);
                                    ArrList.Add(pSrc);
                                }
                                uiGraph.MainPane.CurveMuster[i].Points = ArrList;
                            }
                        }
                        textBOffsetTime.Enabled = comboBNumTicksTime.Enabled = comboBTickSizeTime.Enabled = true;
                    }
                    else //  否则，说明顺利走完作图的全过程。则保存区域参数。
                    {
                        // Only a pass that finishes without a break records its window. After a
                        // break, the next request is compared against the window that matches the
                        // restored points.
                        bEndPointTime = iBeginPoint;
                        bTotalStep = width;
                        OldTimeInterval = strictTimeInterval;
                    }

                    if (backupPoints != null)
                    {
                        backupPoints = null;
                    }

                    // Progress returns to -1 so that the next pass starts with its progress
                    // hidden.
                    g_setting.iCurrentProgress = -1;
                    // The graph is sorted only when the state is Finished, Running or
                    // RunningCapturing.
                    switch (g_setting.runState)
                    {
                        case RunState.Finished:
                        case RunState.Running:
                        case RunState.RunningCapturing:
                            this.uiGraph.Sort();
                            break;
                        default:
                            break;
                    }
                    //  作图。
                    uiGraph.Invalidate(); //  整体作图完成后执行一次。
                    // _loadingFile is set only by passes that reach this point. Passes skipped
                    // with continue do not set it.
                    if (_loadingFile != null)
                        _loadingFile.Set();
                    Win32.ResetEvent(hEventStartMapping);
                    g_setting.bStartMapping = false;

                    textBOffsetTime.Enabled = comboBNumTicksTime.Enabled = comboBTickSizeTime.Enabled = true;

                }
            }  //  while (bRunThreadHandleMapping)

            // After the loop ends, the thread releases the load event reference and closes
            // hEventStartMapping itself, marking it invalid.
            _loadingFile = null;

            Win32.CloseHandle(hEventStartMapping);
            hEventStartMapping = Win32.INVALID_HANDLE_VALUE;
        }

        /// <summary>
        /// A trailing backslash is added before the directory check and search. Each match from
        /// SearchDataFile that still exists is deleted. A missing directory does nothing.
        /// </summary>
        private void DeleteAllFiles(string path, string file)
        {
            string tmpdir = path;

            if (!tmpdir.EndsWith("\\"))
            {
                tmpdir += "\\";
            }

            if (Directory.Exists(tmpdir))
            {
                string[] sfilename = DataFileOperator.SearchDataFile(tmpdir, file);
                foreach (string sf in sfilename)
                {
                    if (File.Exists(sf))
                        DataFileOperator.DeleteFile(sf);
                }
            }
        }

        /// <summary>
        /// Teardown order matters. The user is prompted first, and Cancel aborts before anything
        /// stops. Worker threads are then joined with timeouts, the data file is closed, temporary
        /// files are deleted and the device is stopped and closed. Settings are written last, then
        /// the process ends.
        /// </summary>
        public void FormPowerTool_Closing(object sender, FormClosingEventArgs e)
        {
            _closing = true;

            // Only unsaved or temporarily saved data triggers the prompt. In automation mode the
            // answer is No, and the data is discarded.
            if (g_setting.saveState == SaveState.UnSaved || g_setting.saveState == SaveState.TempSaved)
            {
                DialogResult result = (automationMode == true) ? DialogResult.No :
                    MessageBox.Show("The data have not been saved, do you want to save now?", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                switch (result)
                {
                    case DialogResult.Cancel:
                        e.Cancel = true;
                        return;
                    case DialogResult.Yes:
                        SaveToFile();
                        break;
                    default:
                        break;
                }

                // Drawing is stopped only when the prompt ran and the run state is not Initial.
                if (g_setting.runState != RunState.Initial)
                {
                    stopDrawGraph();
                }
            }

            // The disconnect thread gets up to 5 s to finish.
            if (threadDisconnect != null)
                threadDisconnect.Join(5000);

            //  关闭绘图处理线程。
            bRunThreadHandleMapping = false;
            // Clearing the flag lets the mapping loop exit within its 500 ms wait. The 1 s join
            // gives it time to close its event handle.
            if (threadMapping != null)
            {
                threadMapping.Join(1000);
                threadMapping = null;
            }

            if (g_setting.dataFile != null)
                g_setting.dataFile.CloseFile();

            //  关闭 储存线程。
            bRunThreadRefresh = false;
            if (threadRefresh != null)
                threadRefresh.Join(1000);            
            // Both the flag and the event are set. The event wakes the save thread so it sees the
            // flag.
            stopSaveThread = true;
            Win32.SetEvent(saveThreadEvent);
            if (saveThread != null)
                saveThread.Join(1000);

            //  删除临时文件。
            DataFileOperator.DeleteFile(g_setting.tempDirectory + "\\" + g_setting.serialNumber + "\\" + g_setting.tempFile);
            // The companion file name of the temporary file is derived with cd4_from_pt4 and
            // deleted as well.
            DataFileOperator.DeleteFile(g_setting.tempDirectory + "\\" + g_setting.serialNumber + "\\" + DataFileOperator.cd4_from_pt4(g_setting.tempFile));
            //  关闭设备。
            if (g_device != null && g_device.IsOpened)
            {
                if (_isRunning) {
                    g_device.StopCapture();
                }
                // The user is asked only when Vout is enabled and automation mode is off.
                // Answering No sets the output to 0 with the command that matches the firmware
                // type.
                if (g_setting.voutEnable && !automationMode && MessageBox.Show("Vout is enabled.\nDo you want to leave it that way?", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                {
                    if (g_device.checkFirmwareRevision) {
                        g_device.SetHvVout(0);
                    }
                    else {
                        g_device.SetVout(0);
                    }
                }

                //阻塞执行
                if (g_device.checkFirmwareRevision) {
                    // stopSampling is looked up by name in the library the device loaded and
                    // called through a delegate. The code then waits up to 1 s on the bulk handle
                    // before closing.
                    Win32.Stop stopSampling = (Win32.Stop)Marshal.GetDelegateForFunctionPointer(
                        Win32.GetProcAddress(
                            g_device._MonsoonDll.gethandle(),
                            "stopSampling"
                        ),
                        typeof(Win32.Stop));
                    stopSampling();
                    Win32.WaitForSingleObject(g_device._BulkHandle, 1000);
                }

                g_device.CloseDevice();
            }
            //  清空临时文件夹。
            DeleteTempFiles();
            //  按下"Esc"键。
            KeyEventArgs key = new KeyEventArgs(Keys.Escape);
            // An Escape key press is passed to both graph key handlers before the settings are
            // saved.
            uiGraph.UIGraph_KeyDown(uiGraph, key);
            this.uiGraph_KeyDown(uiGraph, key);
            //  保存“Setting.ini”。
            WriteIniFile();
            instance = null;
            // Outside automation mode the process is terminated with exit code 0 once cleanup is
            // done, and any exception from that call is ignored.
            if (automationMode == false) {
                try {
                    Win32.TerminateProcess(Win32.GetCurrentProcess(), 0);
                }
                catch {
                }
            }
        }

        /// <summary>
        /// From another thread the call is marshalled to the UI thread through Invoke and returns
        /// that result. Exceptions print the whole inner-exception chain, and the method returns
        /// false. On the UI thread a manual start trigger is marked fired, beginSampling is called,
        /// and the method returns true.
        /// </summary>
        public bool StartRun()
        {
            bool result = false;
            if (this.InvokeRequired)
            {
                StartRunCallback d = new StartRunCallback(StartRun);
                try
                {
                    if (d != null)
                    {
                        result = (bool)this.Invoke(d);
                    }
                }
                catch (Exception ex)
                {
                    for (Exception e = ex; e != null; e = e.InnerException)
                    {
                        Console.WriteLine(e.Message);
                        Console.WriteLine(e.StackTrace);
                    }
                }
            }
            else
            {
                if (g_setting.trggStart is TrggManual)
                {
                    g_setting.trggStart.CurState = true;
                }
                _updateStatus = false;
                g_setting.voutError = false;
                this.beginSampling();
                result = true;
            }
            return result;
        }

        public void buttonRun_Click(object sender, System.EventArgs e)
        {
            // Clicks that arrive within InvokeDelay of the last accepted click are ignored. Each
            // accepted click records the test start time.
            if (DateTime.Now - LastInvoked > InvokeDelay)
            {
                LastInvoked = DateTime.Now;
                g_setting.testStartDateMicro = DateTime.Now;
                _updateStatus = false;
                g_setting.voutError = false;
                StartRun();
            }
        }

        /// <summary>
        /// After the dialog, Vout is sent only on OK with the device open and Vout enabled.
        /// High-voltage firmware takes volts × 1048576, so 3.7 V becomes 3879731. Older firmware
        /// takes a byte of (volts − 2.0) × 100, so 3.7 V becomes 170.
        /// </summary>
        private void buttonSetVout_Click(object sender, System.EventArgs e)
        {
            SetVout w = new SetVout();
            w.ShowDialog();

            int vout = 0;

            int ratio = 1048576;

            if (w.dlgResult == DialogResult.OK && g_device.IsOpened && g_setting.voutEnable)
            {
                if (g_device.checkFirmwareRevision)
                {
                    vout = Convert.ToInt32(g_setting.vout * ratio);
                    if (!g_device.IsOpened)
                    {
                        Reconnect(false);
                    }
                    g_device.SetHvVout(vout);
                }
                else
                {
                    vout = Convert.ToInt32((g_setting.vout - 2.0F) * 100);
                    if (!g_device.IsOpened)
                    {
                        Reconnect(false);
                    }
                    try
                    {
                        // Values outside the range 0 to 255, meaning voltages below 2.0 V or above
                        // 4.55 V, throw OverflowException here. The exception is reported and the
                        // value is not sent.
                        g_device.SetVout(Convert.ToByte(vout));
                    }
                    catch (System.OverflowException)
                    {
                        Console.WriteLine("Invalid setting");
                    }
                }

                // A computed value of 0 (2.0 V on older firmware, or 0 V on the high-voltage path)
                // resets the setting to 3.7 and runs the toggle handler, which turns Vout off.
                if (vout == 0)
                {
                    g_setting.vout = 3.7f;
                    this.buttonVoutDisable_Click(buttonVoutDisable, null);
                }

            }
        }

        private void buttonSetBatt_Click(object sender, System.EventArgs e)
        {
            SetBatterySize w = new SetBatterySize();
            w.ShowDialog();

            // The label is refreshed from g_setting whatever the dialog returned.
            labelBatterySize.Text = g_setting.batterySize.ToString();
        }

        private void buttonSetTrigger_Click(object sender, System.EventArgs e)
        {
            TriggerSettings w = new TriggerSettings();
            w.ShowDialog();
            if (w.DlgResult == DialogResult.OK)
            {
                // The trigger labels are rebuilt from TriggerCodeAnalyzer only when the dialog
                // returns OK.
                this.labelStartType.Text = TriggerCodeAnalyzer.getStartTypeInfo();
                this.labelStartAdd.Text = TriggerCodeAnalyzer.getStartAddInfo();
                this.labelEndType.Text = TriggerCodeAnalyzer.getEndTypeInfo();
                this.labelEndAdd.Text = TriggerCodeAnalyzer.getEndAddInfo();
            }
        }

        public void StopRun()
        {
            // Invoke blocks until the stop handler has run on the UI thread.
            if (this.InvokeRequired)
                this.Invoke(new StopRunCallback(StopRun));
            else
                buttonStop_Click(null, null);
        }

        /// <summary>
        /// The handler records the end time, marks the device as stopping, stops drawing and
        /// redraws. It wakes the save thread with its stop flag set, resets the sampling timer and
        /// allows status updates again.
        /// </summary>
        private void buttonStop_Click(object sender, System.EventArgs e)
        {
            g_setting.testEndDateMicro = DateTime.Now;
            g_setting.ignoreVoutDiable = false;
            g_device._stopping = true;
            stopDrawGraph();
            uiGraph.ChangeScale();
            uiGraph.Invalidate();

            //  停止保存线程。
            stopSaveThread = true;
            Win32.SetEvent(saveThreadEvent);

            _samplingTimer.Reset();
            _updateStatus = true;
        }
        private void buttonVoutDisable_Click(object sender, System.EventArgs e)
        {
            // If the device is closed, the handler reconnects and returns without toggling Vout.
            if (!g_device.IsOpened)
            {
                Reconnect(false);
                return;
            }
            Button softBtn = (Button)sender;
            // The flag is flipped before any command is sent, and the value sent follows the new
            // state.
            g_setting.voutEnable = !g_setting.voutEnable;
            labelVoutEnabled.Text = (g_setting.voutEnable == true) ? "ENABLED" : "DISABLED";
            labelVout.Text = g_setting.vout.ToString("N2", CultureInfo.InvariantCulture);
            labelVout.Refresh();
            buttonVoutDisable.Refresh();
            EnableControls();
            buttonVoutDisable.Enabled = false;
            // High-voltage firmware takes volts × 0x100000 (1048576). Disabling sends 0.
            if (g_device.checkFirmwareRevision)
            {
                if (g_setting.voutEnable == true)
                {
                    int vout = (int)System.Convert.ToInt32(g_setting.vout * ((float)(0x100000)));
                    g_device.SetHvVout(vout);
                }
                else
                {
                    g_device.SetHvVout(0);
                }
            }
            else if (pmapi.TryLock())
            {
                try
                {
                    if (g_setting.voutEnable == true)
                    {
                        try
                        {
                            int value = System.Convert.ToInt32((g_setting.vout - 2.0F) * 100);
                            g_device.SetVout(System.Convert.ToByte(value));
                        }
                        catch (System.OverflowException)
                        {
                            Console.WriteLine("Invalid setting");
                        }
                        // The fault dialog appears only outside automation mode, and only when
                        // either fault bit is set after SetVout.
                        if (((g_device._statusPacket.pmStatus & (0x01 << 1)) != 0 || //  PM_STATUS_PARAM_FAULT (bit 1 of pmStatus in status packet)
                            (g_device._statusPacket.leds & (0x01 << 1)) != 0) &&     //  MAIN_FAULT (bit 1 of leds in the status packet)
                            automationMode == false
                            )
                        {
                            MessageBox.Show(
                                "Power Monitor cannot successfully power main supply due to excessive current.\n" +
                                    "See the instruction manual for complete information.\n\nAny of the following methods may alleviate this (Use extreme caution and care)\n\n" +
                                    "1. Always check your connection first:\n" +
                                    "       - Is the polarity correct?\n" +
                                    "       - Is the battery disconnected?\n" +
                                    "       - Are there inadvertant shorts against a metal case or component?\n\n" +
                                    "2. Retry the attempt to power up twice.\n\n" +
                                    "3. Modify the startup current limit, startup duration, or run current\n" +
                                    "     limit in the settings and retry power up.\n\n" +
                                    "4. Try this sequence:\n" +
                                    "       - Press and hold down the power button on the mobile device.\n" +
                                    "       - Enable main power on the Power Monitor.\n" +
                                    "       - Release the mobile device power button.",
                                    "Error S/N: " + g_device.SerialNumber,
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Error
                            );
                        }
                    } // if voutEnable == true
                    else
                    {
                        g_device.SetVout(0);
                    }
                }
                finally
                {
                    // The lock is released in finally so a throwing device call does not leave it
                    // held.
                    pmapi.Unlock();
                }
            }
            UpdateVoutEnable();
            softBtn.Text = "Vout " + (g_setting.voutEnable ? "Disable" : "Enable");
            labelVoutEnabled.Text = (g_setting.voutEnable == true) ? "ENABLED" : "DISABLED";
            labelInstPower.Text = ((g_setting.voutEnable) ? "-.--" : statusFormat(0)) + ((bIsInstPower) ? " " + currentUnits() : " " + currentUnits());
            buttonVoutDisable.Enabled = (automationMode == true) ? false : true;
            buttonVoutDisable.Refresh();
            buttonVoutDisable.Enabled = true;
        }

        /// <summary>
        /// Only high-voltage firmware is written, using volts × 1048576. Older firmware gets no
        /// command here.
        /// </summary>
        private void voutEnable()
        {
            if (g_device.checkFirmwareRevision)
            {
                int vout = (int)System.Convert.ToInt32(g_setting.vout * 1048576.0F);
                g_device.SetHvVout(vout);
            }
        }

        private void buttonOpen_Click(object sender, System.EventArgs e)
        {
            // The working directory is saved and restored on every exit path, Cancel included.
            string strPath = Directory.GetCurrentDirectory();

            if (g_setting.saveState == SaveState.UnSaved || g_setting.saveState == SaveState.TempSaved)
            {
                // In automation mode unsaved data is discarded without a prompt. Cancel leaves the
                // current data loaded.
                DialogResult result = (automationMode == true) ? DialogResult.No :
                    MessageBox.Show("Current data have not been saved, do you want to save now?", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
                if (result == DialogResult.Cancel)
                {
                    Directory.SetCurrentDirectory(strPath);
                    return;
                }
                if (result == DialogResult.Yes)
                {
                    SaveToFile();
                }
            }

            OpenFileDialog dlg = new OpenFileDialog();
            dlg.RestoreDirectory = true;
            // 默认搜素目录,如果为空的话,那么是默认定位为Bin下边的路径
            dlg.InitialDirectory = ".";
            //  如果最近打开的数据文件路径合法。
            if (g_setting.lastOpenDirectory != "" && Directory.Exists(g_setting.lastOpenDirectory))
            {
                dlg.InitialDirectory = g_setting.lastOpenDirectory;
            }
            dlg.Filter = "PowerTool 5.0 data file (PT5)|*.pt5|PowerTool 4.0 data file (PT4)|*.pt4|PowerTool 3.0 data file (PT3)|*.pt3";
            if (dlg.ShowDialog() == DialogResult.OK)
            {
                LoadDataFile(dlg.FileName);
                // The folder is remembered for next time only if the chosen file exists after
                // LoadDataFile.
                if (File.Exists(dlg.FileName))
                {
                    g_setting.lastOpenDirectory = Path.GetDirectoryName(dlg.FileName);
                }
            }
            Directory.SetCurrentDirectory(strPath);
        }

        private void buttonSaveAs_Click(object sender, System.EventArgs e)
        {
            // With no data there is nothing to save. The warning appears only outside automation
            // mode.
            if (g_setting.saveState == SaveState.NoData)
            {
                if (!automationMode) {
                    MessageBox.Show("No captured data save to a file.", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                SaveFilter filter = new SaveFilter();
                // The options dialog that fills the filter opens only when Ctrl alone is held.
                // Otherwise SaveToFile receives null.
                if (Control.ModifierKeys == Keys.Control)
                {
                    DataOptions di = new DataOptions(filter);
                    di.ShowDialog();
                }
                else
                {
                    filter = null;
                }
                SaveToFile(filter);
            }
        }

        private void CopyControlToClipboard(Control control)
        {

            // The client area's origin is converted to screen coordinates, and that rectangle is
            // captured. Passing true to SetDataObject keeps the image on the clipboard after the
            // application exits.
            Graphics graphics = control.CreateGraphics();
            Point p = control.PointToScreen(new Point(control.ClientRectangle.Left, control.ClientRectangle.Top));
            Clipboard.SetDataObject(GraphCapture.Capture(graphics, p.X, p.Y,
                                                        control.ClientRectangle.Width, control.ClientRectangle.Height, control.Handle), true);
            graphics.Dispose();
        }

        private void buttonCopyGraph_Click(object sender, System.EventArgs e)
        {
            CopyControlToClipboard(uiGraph);
        }

        private void buttonCopyScreen_Click(object sender, System.EventArgs e)
        {
            CopyControlToClipboard(this);
        }

        private void buttonCopyStatus_Click(object sender, System.EventArgs e)
        {
            // The battery button is hidden and the group repainted before the capture, so the
            // button does not appear in the image. Its previous visibility is then put back.
            bool temp = buttonSetBatt.Visible;
            buttonSetBatt.Visible = false;
            groupBStats.Refresh();
            CopyControlToClipboard(groupBStats);
            buttonSetBatt.Visible = temp;
        }

        /// <summary>
        /// The typed start is clamped between the axis limits, each scaled by the axis UnitSort. A
        /// value below the minimum snaps to the minimum. A value at or above the maximum reverts to
        /// the current start. The span is kept unless the end would pass the maximum: with a
        /// maximum of 100, start 90 and span 20, the axis becomes 90 to 100.
        /// </summary>
        private void textBOffsetCurrent_Validating(object sender, System.ComponentModel.CancelEventArgs e)
        {
            TextBox tb = (TextBox)sender;
            try
            {
                double startValue = Double.Parse(tb.Text.Trim(), CultureInfo.InvariantCulture);
                double dif = uiGraph.MainPane.YCurrentAxis.EndPoint - uiGraph.MainPane.YCurrentAxis.StartPoint;

                if (startValue < g_setting.MINSCALE_OF_CURRENTAXIS * (int)uiGraph.MainPane.YCurrentAxis.UnitSort)
                {
                    startValue = g_setting.MINSCALE_OF_CURRENTAXIS * (int)uiGraph.MainPane.YCurrentAxis.UnitSort;
                    tb.Text = startValue.ToString(CultureInfo.InvariantCulture);
                }
                if (startValue >= g_setting.MAXSCALE_OF_CURRENTAXIS * (int)uiGraph.MainPane.YCurrentAxis.UnitSort)
                {
                    startValue = uiGraph.MainPane.YCurrentAxis.StartPoint;
                    tb.Text = startValue.ToString(CultureInfo.InvariantCulture);
                }
                if (startValue + dif > g_setting.MAXSCALE_OF_CURRENTAXIS * (int)uiGraph.MainPane.YCurrentAxis.UnitSort)
                {
                    dif = g_setting.MAXSCALE_OF_CURRENTAXIS * (int)uiGraph.MainPane.YCurrentAxis.UnitSort - startValue;
                }

                uiGraph.MainPane.YCurrentAxis.StartPoint = startValue;
                uiGraph.MainPane.YCurrentAxis.EndPoint = startValue + dif;

                refreshCurve();
                uiGraph.ChangeScale();
                uiGraph.Invalidate();
            }
            catch
            {
                // Any failure, such as text that does not parse, cancels validation so that focus
                // stays in the box. A warning is shown outside automation mode.
                if (e != null)
                {
                    e.Cancel = true;
                }
                if (!automationMode)
                {
                    MessageBox.Show("Invalid data format of current offset", "Warning S/N: " + g_device.SerialNumber, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
    }
}
