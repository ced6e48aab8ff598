/*
 * Holds one plotted series of PointSource values and draws it on a pane as straight polylines
 * against the time axis and one value axis chosen by its flags. Values with a magnitude of 1e20 or
 * more mark missing samples. Draw walks the list with FindNonMissing and FindMissing and draws
 * each unbroken run separately, so gaps stay open. The search and draw helpers and GetScopeRect
 * lock the list while reading it.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PowerBox.UIGraph
{
    /// <summary>
    /// Summary description for Curve.
    /// </summary>
    public class Curve
    {
        protected string strTag;// 标签
        protected bool isYCAxis;// 是否显示电流坐标
        protected bool isYVAxis;
        protected bool isYMAxis;// 是否是显示标记
        protected bool isVisible;// 是否显示
        /// <summary>
        /// ArrayList of PointSource; the search, drawing and scaling code casts every element to
        /// PointSource.
        /// </summary>
        protected ArrayList points;
        /// <summary>
        /// Multiplies each Y value at draw time only; the stored points are unchanged.
        /// </summary>
        private float unitValueY = 1.0f;// 单位X电流偏移量
        private Color color = Color.Red;// 颜色
        private DashStyle style;//线条样式
        private float width = 1.0f;
        public float UnitValueY { get { return unitValueY; } set { unitValueY = value; } }
        public Color Color { get { return color; } set { color = value; } }
        public DashStyle Style { get { return style; } set { style = value; } }

        public Curve(string tag, double[] x, double[] y,
            Color color, DashStyle style, float width)
            : this(tag, null, color, style, width)
        {
            // Pairs x[i] with y[i] up to the length of the shorter array; a null array leaves the
            // series empty.
            if ((x != null) && (y != null))
            {
                for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
                {
                    points.Add(new PointSource(x[i], y[i]));
                }
            }
        }

        public Curve(string tag, ArrayList points,
            Color color, DashStyle style, float width)
        {
            strTag = tag; 
            isYCAxis = false;
            isYVAxis = false;
            isYMAxis = false;
            isVisible = true;
            // The given list is used as it is, not copied; null becomes a new empty list.
            this.points = points ?? new ArrayList();
            this.color = color;
            this.style = style;
            this.width = width;
        }

        //属性定义
        public string Tag
        {
            get { return strTag; }
            set { strTag = value; }
        }

        public bool IsVisible
        {
            get { return isVisible; }
            set { isVisible = value; }
        }

        public bool IsYCAxis
        {
            get { return isYCAxis; }
            set { isYCAxis = value; }
        }

        public bool IsYVAxis
        {
            get { return isYVAxis; }
            set { isYVAxis = value; }
        }

        public bool IsYMAxis
        {
            get { return isYMAxis; }
            set { isYMAxis = value; }
        }

        public int CountPointNum
        {
            get
            {
                if (points == null)
                {
                    return 0;
                }
                return points.Count;
            }
        }

        public ArrayList Points
        {
            get { return points; }
            set { points = value; }
        }

        /// <summary>
        /// 索引器
        /// </summary>
        public PointSource this[int index]
        {
            get
            {
                // A null list yields a point at double.MaxValue, which the drawing code treats as
                // missing.
                if (points == null)
                {
                    return new PointSource(double.MaxValue, double.MaxValue);
                }
                return (PointSource)points[index];
            }
        }

        /// <summary>
        /// 找到下一个值合法的数据位置
        /// </summary>
        private int FindNonMissing(int start)
        {
            // Returns the index of the first point at or after start whose X and Y are both below
            // 1e20 in magnitude, or Count if there is none.
            lock (points)
            {
                int end = points.Count;

                for (int x = start; x < points.Count; x++)
                {
                    double xVal = ((PointSource)points[x]).X;
                    double yVal = ((PointSource)points[x]).Y;

                    if ((Math.Abs(xVal) < 1e20) && (Math.Abs(yVal) < 1e20))
                    {
                        end = x;
                        break;
                    }
                }
                return end;
            }
        }

        /// <summary>
        /// 查找下一个值不合法的数据的位置
        /// </summary>
        private int FindMissing(int start)
        {
            // Returns the first index at or after start holding a missing value, or Count if none,
            // so the points from start up to the result minus one are all valid.
            lock (points)
            {
                int end = points.Count;

                for (int x = start; x < points.Count; x++)
                {
                    double xVal = ((PointSource)points[x]).X;
                    double yVal = ((PointSource)points[x]).Y;

                    if ((Math.Abs(xVal) >= 1e20) || (Math.Abs(yVal) >= 1e20))
                    {
                        end = x;
                        break;
                    }
                }
                return end;
            }
        } 

        private void DrawSegment(Graphics g, UIGraphPane pane, int pos, int count)
        {
            // Maps count points from pos through the time axis and the chosen value axis and draws
            // them as connected lines; the value axis is picked in the order marker, voltage,
            // current, otherwise power.
            if (isVisible)
            {
                ArrayList curvePoints = Points;
                AxisBase yAxis = isYMAxis ? pane.YMarkerAxis : (IsYVAxis ? pane.YVoltageAxis : (IsYCAxis ? pane.YCurrentAxis : pane.YPowerAxis));
                using (Pen curvePen = new Pen(color, width))
                {
                    curvePen.DashStyle = style;

                    int j = 0;
                    // Sized to the whole list so any segment fits; j counts the points actually
                    // filled.
                    PointF[] pts = new PointF[curvePoints.Count];

                    lock (curvePoints)
                    {
                        if ((curvePoints != null) && !color.IsEmpty && IsVisible && (curvePoints.Count > 0))
                        {
                            for (int i = pos; i < (pos + count); i++)
                            {
                                if (i >= curvePoints.Count)
                                {
                                    break;
                                }

                                double xVal = ((PointSource)curvePoints[i]).X;
                                // Only Y is scaled by unitValueY before mapping; X is used as
                                // stored.
                                double yVal = ((PointSource)curvePoints[i]).Y * unitValueY;

                                if ((Math.Abs(xVal) <= 1e20) && (Math.Abs(yVal) <= 1e20))
                                {
                                    float newX, newY;
                                    newX = pane.XTimeAxis.AxisToScreen(xVal);
                                    newY = yAxis.AxisToScreen(yVal);

                                    pts[j++] = new PointF(newX, newY);
                                }
                            }
                        }

                        try
                        {
                            if (j > 1)
                            {
                                // Tension 0 makes DrawCurve draw straight segments through the j
                                // points; fewer than two points draw nothing.
                                g.DrawCurve(curvePen, pts, 0, j - 1, 0.0F);
                            }
                        }
                        catch (OverflowException)
                        {
                            // An OverflowException skips this segment, running out of memory ends
                            // the process, and any other error is shown in a message box.
                            return;
                        }
                        catch (OutOfMemoryException memE)
                        {
                            Console.WriteLine(memE.Message);
                            Environment.FailFast(memE.Message);
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(e.Message);
                        }
                    }
                }
            }
        }

        public void Draw(Graphics g, UIGraphPane pane, int pos)
        {
            if (isVisible)
            {
                // Splits the points from pos onward into runs between missing values. E.g. for
                // valid, valid, missing, valid, valid, valid starting at 0: FindNonMissing(0) = 0
                // and FindMissing(0) = 2 draw 0..1; FindNonMissing(2) = 3 and FindMissing(3) = 6
                // draw 3..5; newPos = 6 ends the loop.
                int newPos = pos;
                int newCount = 0;

                while (newPos < points.Count)
                {
                    newPos = FindNonMissing(newPos);
                    if (newPos >= points.Count)
                    {
                        break;
                    }

                    newCount = FindMissing(newPos);
                    // A zero-length run would leave newPos unchanged, so the loop stops instead of
                    // repeating forever.
                    if (newCount <= newPos)
                    {
                        break;
                    }
                    // Exceptions from one segment are swallowed so later runs still draw.
                    try
                    {
                        DrawSegment(g, pane, newPos, newCount - newPos);
                    }
                    // catch exceptions for now.. trying to catch and prevent 'System.Accessviolationexception'
                    catch (Exception)
                    {
                    }
                    newPos = newCount;
                }
            }
        }

        /// <summary>
        /// 添加数据点
        /// </summary>
        public void AddPoint(double x, double y)
        {
            AddPoint(new PointSource(x, y));
        }

        public void AddPoint(PointSource point)
        {
            // Creates the list on first use if it was set to null.
            if (points == null)
            {
                Points = new ArrayList();
            }
            points.Add(point);
        }

        /// <summary>
        /// 清除数据点
        /// </summary>
        public void Clear()
        {
            points.Clear();
        }

        /// <summary>
        /// 获得数据点的边界，只针对时间轴
        /// </summary>
        public void GetScopeRect(ref double xMin, ref double xMax, ref double yMin, ref double yMax,
            double xStartPt, double xEndPt, double yStartPt, double yEndPt, UIGraphPane pane)
        {
            // Bounds of the points whose X and Y lie inside the given window and below 1e20 in
            // magnitude; null entries are skipped. With no such point the minimums stay at
            // Double.MaxValue and the maximums at Double.MinValue, so xMin > xMax signals an empty
            // result.
            xMin = yMin = Double.MaxValue;
            xMax = yMax = Double.MinValue;
            bool isFirstMissingPt = false;

            lock (points)
            {
                try
                {
                    foreach (PointSource point in points)
                    {
                        if (point != null)
                        {
                            double xVal = point.X;
                            double yVal = point.Y;
                            //false等于在范围内
                            bool isOutRange = xVal < xStartPt || xVal > xEndPt || yVal < yStartPt || yVal > yEndPt;

                            if (isFirstMissingPt && yVal != 0.0 && Math.Abs(yVal) < 1e20)
                            {
                                isFirstMissingPt = false;
                            }

                            if ((!isFirstMissingPt) && (!isOutRange) &&
                                (Math.Abs(xVal) < 1e20) && (Math.Abs(yVal) < 1e20))
                            {
                                xMin = Math.Min(xMin, xVal);
                                xMax = Math.Max(xMax, xVal);
                                yMin = Math.Min(yMin, yVal);
                                yMax = Math.Max(yMax, yVal);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception during the scan is shown, and the bounds gathered so far are
                    // returned.
                    MessageBox.Show(e.Message);
                }
            }
        }

        public void ChangeXAxisUnit(float factor)    // 改变X轴单位
        {
            // Scales every stored X in place, e.g. factor 1000 turns 0.5 into 500; the PointSource
            // objects themselves change, so every reference to them sees the new value.
            for (int i = 0; i < points.Count; i++)
            {
                ((PointSource)points[i]).X *= factor;
            }
        }

        /// <summary>
        /// 克隆PointSource的ArrayList列表
        /// </summary>
        public ArrayList Clone()
        {
            // Builds a new list of new PointSource objects, each made from a stored point.
            ArrayList list = new ArrayList();
            for (int i = 0; i < points.Count; i++)
            {
                PointSource item = (PointSource)points[i];
                list.Add(new PointSource(item));
            }
            return list;
        }
    }
}
