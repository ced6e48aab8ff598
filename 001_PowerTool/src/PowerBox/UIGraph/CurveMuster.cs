/*
 * Holds the curves of one graph pane in a list, and computes axis ranges and drawing for all of
 * them. GetScopeRect asks each curve for its bounds against the pane's axis start and end points,
 * then files the y range under the current, voltage or power axis. Draw paints every curve in
 * order. While the global progress value is not -1, it also overlays a loading percentage and a
 * dashed marker at the last point of the first curve. PointSource is the stored sample type and
 * converts to a PointF.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using PowerTool;

namespace PowerBox.UIGraph
{
    public class CurveMuster : CollectionBase
    {
        public Curve this[int index]
        {
            get
            {
                // An index at or past Count yields null instead of throwing, but a negative index
                // still reaches List and throws.
                if (index >= List.Count)
                    return null;
                return (Curve)List[index];
            }
            set
            {
                List[index] = (Curve)value;
            }
        }
        public Curve this[string tag]
        {
            get
            {
                int cIndex = GetIndex(tag);
                if (cIndex != -1)
                    return (Curve)List[cIndex];
                return null;
            }
        }
        int GetIndex(string tag)
        {
            int iIndex = 0;
            foreach (Curve curve in this)
            {
                // The compare ignores case and stops at the first match, so a later curve with a
                // duplicate tag is never found by tag.
                if (string.Compare(curve.Tag, tag, true) == 0)
                {
                    return iIndex;
                }
                iIndex++;
            }
            return -1;
        }

        public void Add(Curve curve)
        {
            List.Add(curve);
        }

        public void GetScopeRect(out double xMinVal, out double xMaxVal, out double ypMinVal, out double ypMaxVal, out double ycMinVal, out double ycMaxVal, out double yvMinVal, out double yvMaxVal, UIGraphPane pane)
        {
            // If the collection is empty these defaults, 0 to 1 on every axis, are what the caller
            // gets.
            xMinVal = ypMinVal = ycMinVal = yvMinVal = 0f;
            xMaxVal = ypMaxVal = ycMaxVal = yvMaxVal = 1f;

            foreach (Curve curve in this)
            {
                // The x range is shared across all curves through ref, while each curve starts
                // from a fresh 0 to 1 y range.
                double yMinVal = 0;
                double yMaxVal = 1;
                // Voltage is tested before current, so a curve flagged for both is treated as
                // voltage; with neither flag it is power.
                double ydMinVal = (curve.IsYVAxis ? pane.YVoltageAxis.StartPoint : ((curve.IsYCAxis ? pane.YCurrentAxis.StartPoint : pane.YPowerAxis.StartPoint)));
                double ydMaxVal = (curve.IsYVAxis ? pane.YVoltageAxis.EndPoint : ((curve.IsYCAxis ? pane.YCurrentAxis.EndPoint : pane.YPowerAxis.EndPoint)));
                curve.GetScopeRect(ref xMinVal, ref xMaxVal, ref yMinVal, ref yMaxVal, pane.XTimeAxis.StartPoint, pane.XTimeAxis.EndPoint, ydMinVal, ydMaxVal, pane);
                // Curves flagged IsYMAxis feed only the x range. A later curve on the same axis
                // replaces an earlier curve's y range rather than merging with it.
                if (curve.IsYMAxis == false)
                {
                    if (curve.IsYCAxis)
                    {
                        ycMinVal = yMinVal;
                        ycMaxVal = yMaxVal;
                    }
                    else if (curve.IsYVAxis)
                    {
                        yvMinVal = yMinVal;
                        yvMaxVal = yMaxVal;
                    }
                    else
                    {
                        ypMinVal = yMinVal;
                        ypMaxVal = yMaxVal;
                    }
                }
            }
        }

        public void Draw(Graphics g, UIGraphPane pane)
        {
            for (int i = 0; i < Count; i++)
            {
                this[i].Draw(g, pane, 0);
            }

            GlobalSetting setting = GlobalSetting.GetSettings();
            if (setting.iCurrentProgress != -1)
            {
                SolidBrush fontBrush = new SolidBrush(Color.Red);
                // The box is 160 by 20, centred on the axis area; for example, width 400 at X 50
                // gives a left edge of 400/2 - 80 + 50 = 170.
                RectangleF fontRect = new RectangleF(pane.AxisRect.Width / 2 - 80 + pane.AxisRect.X, pane.AxisRect.Height / 2 - 10 + pane.AxisRect.Y, 160, 20);
                g.DrawString("Loading " + setting.iCurrentProgress.ToString() + "%", new System.Drawing.Font(FontFamily.GenericMonospace, 18, FontStyle.Bold, GraphicsUnit.Pixel), fontBrush, fontRect);

                Pen pen = new Pen(Color.Red, 1);
                pen.DashStyle = DashStyle.DashDotDot;

                int pcount = 0;
                try
                {
                    // With no curves the int indexer returns null and reading Points throws; the
                    // empty catch then leaves the marker undrawn.
                    pcount = pane.CurveMuster[0].Points.Count;
                    float xPos = 0;
                    if (pcount > 0)
                    {
                        // The marker goes at the screen position of the first curve's last x
                        // value, or at the left edge when it has no points.
                        PointSource pt = (PointSource)pane.CurveMuster[0].Points[pcount - 1];
                        xPos = pane.XTimeAxis.AxisToScreen(pt.X);
                    }
                    else
                    {
                        xPos = pane.AxisRect.X;
                    }
                    g.DrawLine(pen, xPos, pane.AxisRect.Y, xPos, pane.AxisRect.Y + pane.AxisRect.Height);
                }
                catch
                {

                }
            }
        }

        public void ChangeXAxisUnit(float factor)
        {
            for (int i = 0; i < Count; i++)
            {
                this[i].ChangeXAxisUnit(factor);
            }
        }
    }

    public class PointSource
    {
        /// <summary>
        /// Equals double.MaxValue.
        /// </summary>
        public const double Missing = 1.7976931348623157E+308;

        public double X;
        public double Y;

        public PointSource(double x, double y)
        {
            X = x;
            Y = y;
        }

        public PointSource(PointSource rPoint)
        {
            X = rPoint.X;
            Y = rPoint.Y;
        }

        /// <summary>
        /// Both coordinates are narrowed to float, so large or finely spaced values lose precision.
        /// </summary>
        public static implicit operator System.Drawing.PointF(PointSource pair)
        {
            return new System.Drawing.PointF((float)pair.X, (float)pair.Y);
        }
    }
}
