/*
 * Draws one chart axis, either a horizontal time axis or a rotated value axis, and converts
 * between axis values and screen pixels. Draw first saves the Graphics transform. It then copies
 * the pane's AxisRect edges into minPixel/maxPixel and the start and end values into
 * minScale/maxScale. Next it moves and rotates the origin so the axis always runs along local x,
 * and draws the line, zero line, ticks, grid lines, labels, title and markers. Finally it restores
 * the transform. AxisToScreen and ScreenToAxis use the ranges stored by the last SetScaleProperty
 * call, while GetBlankSpace and AdjustScale size and format the tick labels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections;
using System.Globalization;

namespace PowerBox.UIGraph
{
    /// <summary>
    /// Summary description for AxisBase.
    /// </summary>
    public class AxisBase
    {
        private AxisType genre;
        private UnitScale unitSort;
        protected string titleName;
        protected double startVal;                      // 坐标面板X轴（PowerNet）或Y轴（PowerTool）的开始值
        protected double endVal;                        // 坐标面板X轴（PowerNet）或Y轴（PowerTool）的结束值
        /// <summary>
        /// Reset to startVal/endVal by SetScaleProperty on every Draw; TranslateToPix, AxisToScreen
        /// and ScreenToAxis map between this range and the pixel range.
        /// </summary>
        protected double minScale;                      // 坐标轴的最小刻度
        protected double maxScale;                      // 坐标轴的最大刻度
        /// <summary>
        /// For the time axis these are the left and right edges of AxisRect, otherwise its top and
        /// bottom; SetScaleProperty sets them.
        /// </summary>
        protected float minPixel;                       // 坐标面板X轴（PowerNet）或Y轴（PowerTool）可显示像素起始坐标
        protected float maxPixel;                       // 坐标面板X轴（PowerNet）或Y轴（PowerTool）可显示像素截止坐标
        protected double stepVal;                       // 坐标轴刻度的步进值
        /// <summary>
        /// Floor applied to both results of GetBlankSpace; the private constructor sets it to zero.
        /// </summary>
        private float minSpace;                         // 坐标面板X轴（PowerNet）或Y轴（PowerTool）坐标表可显示的最小范围
        /// <summary>
        /// A .NET numeric format string; when null, GetScaleFormat stores "g" on first use, and
        /// AdjustScale overwrites it with an fN format.
        /// </summary>
        protected string scaleFormat;                   // 精度，格式为 f5，e2等等
        protected bool isAdjustStep;                    // 是否调整步进
        protected bool isAdjustScaleFormat;             // 是否需要调整格式
        /// <summary>
        /// SetAxisProperty moves the Voltage and Marker axes this far right of the plot; grid lines
        /// subtract it again in local y so they still start at the plot edge.
        /// </summary>
        protected float axisOffset;                     // 坐标轴偏移量，即单位轴偏移量
        protected bool isVisible;                       // 是否显示坐标轴
        protected bool isTitleVisible;                  // 是否显示坐标轴标题
        protected bool showMarkers;                     // 是否显示标签
        protected bool isZeroLineVisible;               // 是否显示0值轴
        protected BackDrop titleFont;                   // 坐标轴标题的字体
        protected BackDrop scaleFont;                   // 坐标值的字体

        public AxisType Genre { get { return genre; } set { genre = value; } }
        public UnitScale UnitSort { get { return unitSort; } set { unitSort = value; } }
        public string AxisTitle { get { return titleName; } set { titleName = value; } }
        public float MinPixel { get { return minPixel; } set { minPixel = value; } }
        public float MaxPixel { get { return maxPixel; } set { maxPixel = value; } }
        public double StartPoint { get { return startVal; } set { startVal = value; } }
        public double EndPoint { get { return endVal; } set { endVal = value; } }
        public double StepValue
        {
            get { return stepVal; }
            set
            {
                stepVal = value;
                isAdjustStep = false;
            }
        }

        /// <summary>
        /// Marker positions on the time axis as boxed doubles; DrawMarkers unboxes each with a
        /// cast, so any other element type throws InvalidCastException, and it stops at the first
        /// value past endVal, so entries must be in ascending order.
        /// </summary>
        public System.Collections.ArrayList markerArray = new System.Collections.ArrayList();

        public bool IsAdjustStep { get { return isAdjustStep; } set { isAdjustStep = value; } }
        public float AxisOffset { get { return axisOffset; } set { axisOffset = value; } }
        public bool IsVisible { get { return isVisible; } set { isVisible = value; } }
        public bool IsZeroLineVisible { get { return isZeroLineVisible; } set { isZeroLineVisible = value; } }
        public string ScaleFormat { get { return scaleFormat; } set { scaleFormat = value; } }
        public bool IsAdjustScaleFormat { get { return isAdjustScaleFormat; } set { isAdjustScaleFormat = value; } }
        public bool IsShowMarkers { get { return showMarkers; } set { showMarkers = value; } }
        public BackDrop ScaleFont { get { return scaleFont; } }
        public BackDrop TitleFont { get { return titleFont; } }

        public double MinScale { get { return minScale; } set { minScale = value; } }
        public double MaxScale { get { return maxScale; } set { maxScale = value; } }
        /// <summary>How many times the visible span fits in the full scale.</summary>
        public double ZoomValue { get { return (maxScale - minScale) / (endVal - startVal); } }

        #region Constructors

        /// <summary>
        /// Shared defaults: a 0..1 range with step 0.1, visible axis and title, no format yet, and
        /// a bold 14-unit title font and a 10-unit label font, both without borders.
        /// </summary>
        private AxisBase()
        {
            startVal = 0.0;
            endVal = 1.0;
            stepVal = 0.1;
            minSpace = 0.0F;
            isAdjustStep = false;
            isAdjustScaleFormat = true;
            isVisible = true;
            isTitleVisible = true;
            titleName = "";
            scaleFormat = null;
            titleFont = new BackDrop("Arial", 14.0F, true);
            titleFont.IsBorderVisible = false;
            scaleFont = new BackDrop("Microsoft Sans Serif", 10.0F, false);
            scaleFont.IsBorderVisible = false;
        }

        /// <summary>
        /// Applies the per-genre layout. Time keeps horizontal labels. Power turns its fonts by 90
        /// to match its +90 canvas rotation. Marker starts hidden. Every other genre, including
        /// Current and Voltage, uses -90 fonts to match its -90 canvas rotation. Only Time hides
        /// the zero line.
        /// </summary>
        public AxisBase(string title, AxisType genre)
            : this()
        {
            titleName = title;
            this.genre = genre;

            switch (Genre)
            {
                case AxisType.Time:
                    isVisible = true;
                    isZeroLineVisible = false;

                    scaleFont.FontAngle = 0.0F;

                    unitSort = UnitScale.MilUnit;

                    break;
                case AxisType.Power:
                    isVisible = true;
                    isZeroLineVisible = true;

                    scaleFont.FontAngle = 90.0F;
                    titleFont.FontAngle = 90.0F;

                    unitSort = UnitScale.MilUnit;

                    break;
                case AxisType.Marker:
                    isVisible = false;
                    isZeroLineVisible = true;

                    scaleFont.FontAngle = -90.0F;
                    titleFont.FontAngle = -90.0F;

                    unitSort = UnitScale.PreUnit;

                    break;
                default:
                    isVisible = true;
                    isZeroLineVisible = true;

                    scaleFont.FontAngle = -90.0F;
                    titleFont.FontAngle = -90.0F;

                    unitSort = UnitScale.PreUnit;

                    break;
            }
        }

        #endregion

        #region PublicMethod

        /// <summary>
        /// 绘制坐标轴
        /// </summary>
        private void DrawAxis(Graphics g, UIGraphPane pane)
        {
            // Nothing is drawn for an empty or reversed range, a non-positive step, or more than
            // 1000 steps; e.g. 0..1 with step 0.0005 gives 2000 steps and is skipped.
            if ((startVal >= endVal) || (stepVal <= 0.0) || (((endVal - startVal) / stepVal) > 1000.0))
            {
                return;
            }

            if (IsVisible)
            {
                // After SetAxisProperty's transform the axis line lies on local y = 0; ticks and
                // labels are placed relative to shift.
                float shift = 0.0F;

                float length;
                float start;
                // length is the axis extent along local x; start is negative so grid lines drawn
                // from 0 to start cross the whole plot on the inner side of the axis.
                if (genre == AxisType.Time)
                {
                    length = pane.AxisRect.Width;
                    start = -pane.AxisRect.Height;
                }
                else
                {
                    length = pane.AxisRect.Height;
                    start = -pane.AxisRect.Width;
                }

                Pen pen = new Pen(Color.Black, 1.0F);

                // draw axis line
                g.DrawLine(pen, 0.0F, shift, length, shift);

                // draw axis zero line
                if (this.isZeroLineVisible && (startVal < 0.0) && (endVal > 0.0))
                {
                    // Drawn only when zero lies strictly inside the range, as a line across the
                    // plot at zero's pixel offset.
                    float zeroPix = TranslateToPix(0.0);

                    g.DrawLine(pen, zeroPix, 0.0F, zeroPix, start);
                }

                // Tick values begin at the first step multiple at or above startVal, and
                // GetScaleNum ticks are tried, clamped to 1..500.
                double startScale = GetStartScale();
                int scaleNum = GetScaleNum();

                DrawAxisLabels(g, pane, startScale, scaleNum, start, shift);
                DrawPaneTitle(g, pane, shift);
                DrawMarkers(g, pane);
            }
        }

        /// <summary>
        /// Draws dotted lines at quarter steps between main ticks, only for non-time axes and only
        /// when the pane's sub-grid switch is on.
        /// </summary>
        private void DrawSubGrid(Graphics g, UIGraphPane pane, double startScale, int scaleNum, float topPix, float shift)
        {
            if (!isVisible || genre == AxisType.Time)
            {
                return;
            }

            if (!pane.GetSubgrid())
            {
                return;
            }

            float[] dashValues = { 1, 10 };
            Pen pen = new Pen(Color.LightSlateGray, 1.0F);
            pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
            pen.DashPattern = dashValues;

            // Index of the first quarter tick not below minScale, rounded up; a negative result is
            // clamped to zero.
            int offset = (int)((minScale - startScale) / stepVal / 4.0 + 0.99);

            if (offset < 0)
            {
                offset = 0;
            }

            // A tolerance of 1e-5 of the span keeps a tick that lands on maxScale despite
            // floating-point drift; e.g. a span of 1 accepts values up to maxScale + 0.00001.
            double epsilon = (maxScale - minScale) * 1e-5;
            for (int i = offset; i < 4 * scaleNum + offset; i++)
            {
                double val = GetPartialScaleValue(startScale, i, 4);

                if (val < minScale)
                    continue;

                if (val > maxScale + epsilon)
                    break;

                // Every fourth quarter tick coincides with a main tick, which DrawAxisLabels draws
                // with its own grid line.
                if ((i % 4) == 0)
                    continue;

                float pixVal = TranslateToPix(val);
                if (isVisible && genre != AxisType.Time)
                {
                    g.DrawLine(pen, pixVal, 0.0F - axisOffset, pixVal, topPix - axisOffset);
                }
            }
        }

        /// <summary>
        /// Draws the sub-grid first, so main grid lines and ticks paint over it. Then, for each
        /// main tick in range, it draws a tick mark, a dotted grid line (except on the time axis)
        /// and the value label.
        /// </summary>
        private void DrawAxisLabels(Graphics g, UIGraphPane pane, double startScale, int scaleNum, float topPix, float shift)
        {
            DrawSubGrid(g, pane, startScale, scaleNum, topPix, shift);

            float[] dashValues = { 1, 5 };
            Pen pen = new Pen(Color.Black, 1.0F);
            Pen gridPen = new Pen(Color.Black, 1.0F);
            gridPen.DashStyle = System.Drawing.Drawing2D.DashStyle.Custom;
            gridPen.DashPattern = dashValues;

            int offset = (int)((minScale - startScale) / stepVal + 0.99);

            if (offset < 0)
            {
                offset = 0;
            }

            // scaleUnit is the half-length of a tick mark; strH = 8.25 puts labels just beyond the
            // tick, the same offset DrawPaneTitle adds.
            float scaleUnit = 5.5F;
            float strH = 0.75F * 2.0F * scaleUnit;

            double epsilon = (maxScale - minScale) * 1e-5;
            for (int i = offset; i < scaleNum + offset; i++)
            {
                double val = GetScaleValue(startScale, i);

                if (val < minScale)
                    continue;
                if (val > maxScale + epsilon)
                    break;

                float pixVal = TranslateToPix(val);

                DrawScale(g, pen, pixVal, shift, scaleUnit);
                if (isVisible && genre != AxisType.Time)
                {
                    g.DrawLine(gridPen, pixVal, 0.0F - axisOffset, pixVal, topPix - axisOffset);
                }

                if (isVisible)
                {
                    string strScale;
                    GetScaleFormat(pane, val, out strScale);

                    // Labels are centred at 8.25 plus half the tallest label height, so every
                    // label sits the same distance from the axis line.
                    float tmpY = this.GetScaleTextlength(g, pane).Height;
                    float strV = strH + (tmpY / 2.0F) + shift;
                    ScaleFont.DrawFont(g, strScale, pixVal, strV, Layout.Center, false);
                }
            }
        }

        /// <summary>
        /// Draws a symbol and a "Marker n" caption above each marker strictly inside the visible
        /// time range, where n is its index in markerArray; only the time axis with markers enabled
        /// draws any.
        /// </summary>
        private void DrawMarkers(Graphics g, UIGraphPane pane)
        {
            if (this.genre != AxisType.Time || !this.showMarkers)
            {
                return;
            }
            float fontSize = scaleFont.FontSize;

            for (int i = 0; i < this.markerArray.Count; i++)
            {
                double val = (double)(this.markerArray[i]);

                if (val < startVal)
                    continue;
                if (val > endVal)
                    break;
                if (startVal < val && endVal > val)
                {
                    float pixVal = TranslateToPix(val);

                    // Each size change goes through FontSize, which rebuilds the font; the
                    // original size is restored after the loop.
                    scaleFont.FontSize = 16.0F;
                    ScaleFont.DrawFont(g, "¡ï", (pixVal + 1.0F), 0.0F, Layout.Top, false);

                    scaleFont.FontSize = 12.0F;
                    ScaleFont.DrawFont(g, "Marker " + i.ToString(), (pixVal + 1.0F), 15.0F, Layout.Top, false);
                }
            }
            scaleFont.FontSize = fontSize;
        }



        /// <summary>
        /// The tick mark spans scaleUnit on both sides of the axis line, 11 units in total.
        /// </summary>
        private void DrawScale(Graphics g, Pen pen, float pixVal, float shift, float scaleUnit)
        {
            if (IsVisible)
            {
                g.DrawLine(pen, pixVal, shift, pixVal, (shift + scaleUnit));
                g.DrawLine(pen, pixVal, shift, pixVal, (shift - scaleUnit));
            }
        }

        /// <summary>
        /// Returns the offset in pixels from the axis origin in the rotated frame: 0 at minScale
        /// and maxPixel - minPixel at maxScale. Power is inverted because its +90 rotation makes
        /// local x run downward from the top edge. E.g. pixels 10..110, scale 0..50, value 10 gives
        /// 20, or 80 for Power. A zero-width scale returns 0.
        /// </summary>
        private float TranslateToPix(double scaleValue)
        {
            if (maxScale == minScale)
            {
                return 0.0F;
            }

            double val = ((scaleValue - minScale) / (maxScale - minScale));
            if (genre == AxisType.Power)
            {
                val = 1.0 - val;
            }
            return Convert.ToSingle(val * (maxPixel - minPixel));
        }

        /// <summary>
        /// First multiple of stepVal at or above startVal; subtracting 1e-8 stops a quotient such
        /// as 3.0000000001 from rounding up a whole step. E.g. start 0.25, step 0.1: ceil(2.5) = 3,
        /// giving 0.3.
        /// </summary>
        private double GetStartScale()
        {
            return (Math.Ceiling(startVal / stepVal - 1.0e-8) * stepVal);
        }

        private double GetScaleValue(double baseVal, double ticCount)
        {
            return (baseVal + (double)(stepVal * ticCount));
        }

        /// <summary>
        /// Value of the ticCount-th subdivision when each step is split into divs parts; e.g. base
        /// 0.3, step 0.1, divs 4, ticCount 5 gives 0.425.
        /// </summary>
        private double GetPartialScaleValue(double baseVal, double ticCount, uint divs)
        {
            return (baseVal + (double)(stepVal / divs * ticCount));
        }

        private int GetScaleNum()
        {
            // The step count is rounded to the nearest integer, plus one for the end tick; e.g.
            // 0..1 with step 0.1 gives 10 + 1 = 11. The result is kept between 1 and 500.
            int scaleNum = Convert.ToInt32((endVal - startVal) / stepVal + 0.01) + 1;

            return Math.Max(1, Math.Min(scaleNum, 500));
        }


        /// <summary>
        /// 按当前格式生成刻度标签文本，未设置格式时使用 "g"
        /// </summary> 

        private void GetScaleFormat(UIGraphPane pane, double scaleValue, out string strScale)
        {
            // A null format is replaced in the field itself, so later calls reuse "g".
            if (scaleFormat == null)
            {
                scaleFormat = "g";
            }
            // Invariant culture keeps '.' as the decimal separator whatever the machine locale.
            strScale = scaleValue.ToString(scaleFormat, CultureInfo.InvariantCulture);
        }

        private void DrawPaneTitle(Graphics g, UIGraphPane pane, float shift)
        {
            // Places the title beyond the labels, at 8.25 plus the tallest label plus half the
            // title height from the axis. On the time axis it is centred along the axis. Value
            // axes halve that distance and put the title at the far end (Power) or at -40
            // (others).
            string text = titleName;

            if (isVisible && isTitleVisible && (text.Length > 0))
            {
                float xpos = 0.0F;
                float ypos = shift + 8.25F + GetScaleTextlength(g, pane).Height + (TitleFont.Workaround(g, text).Height / 2);

                if (genre == AxisType.Time)
                {
                    xpos = (maxPixel - minPixel) / 2.0F;
                }
                else if (genre == AxisType.Power)
                {
                    xpos = maxPixel;
                    ypos /= 2.0F;
                }
                else
                {
                    xpos = -40.0F;
                    ypos /= 2.0F;
                }

                TitleFont.DrawFont(g, text, xpos, ypos, Layout.Center, false);
            }
        }
        /// <summary>
        /// 绘制坐标轴
        /// </summary>
        public void Draw(Graphics g, UIGraphPane pane)
        {
            // The transform is saved before SetAxisProperty moves and rotates it and restored
            // afterwards, so later drawing on the same Graphics is unaffected.
            Matrix oldMatrix = g.Transform;
            // The ranges must be set before drawing because TranslateToPix reads minScale,
            // maxScale and the pixel bounds.
            SetScaleProperty(pane);
            SetAxisProperty(g, pane);

            DrawAxis(g, pane);
            g.Transform = oldMatrix;
        }

        /// <summary>
        /// 设置坐标轴像素和刻度的范围
        /// </summary>
        public void SetScaleProperty(UIGraphPane pane)
        {
            if (genre == AxisType.Time)
            {
                minPixel = pane.AxisRect.Left;
                maxPixel = pane.AxisRect.Right;
            }
            else
            {
                minPixel = pane.AxisRect.Top;
                maxPixel = pane.AxisRect.Bottom;
            }

            // Overwrites any value set through MinScale or MaxScale with the current start and end
            // values.
            minScale = startVal;
            maxScale = endVal;
        }

        /// <summary> 
        /// 设置坐标轴的属性
        /// </summary>
        public void SetAxisProperty(Graphics g, UIGraphPane pane)
        {
            // After these transforms the axis runs along local +x from its origin corner: right
            // for Time, down for Power, and up for Current, Voltage and Marker. Any other genre
            // keeps the untransformed frame.
            switch (genre)
            {
                case AxisType.Time:
                    g.TranslateTransform(pane.AxisRect.Left, pane.AxisRect.Bottom);
                    break;
                case AxisType.Power:      //绘制功率
                    g.TranslateTransform(pane.AxisRect.Left, pane.AxisRect.Top);
                    g.RotateTransform(90.0f);
                    break;
                case AxisType.Current:      //绘制电流
                    g.TranslateTransform(pane.AxisRect.Right, pane.AxisRect.Bottom);
                    g.RotateTransform(-90.0f);
                    break;
                case AxisType.Voltage:      //绘制电压
                case AxisType.Marker:       //绘制标记
                    g.TranslateTransform(pane.AxisRect.Right + axisOffset, pane.AxisRect.Bottom);
                    g.RotateTransform(-90.0f);
                    break;
            }
        }

        /// <summary>
        /// 将坐标轴的x或y值转化为屏幕坐标
        /// </summary>
        public float AxisToScreen(double scaleValue)
        {
            if (maxScale == minScale)
            {
                return 0.0F;
            }

            // Gives an absolute screen coordinate, unlike TranslateToPix. Time runs left to right;
            // every other axis runs bottom to top, so larger values get smaller y. E.g. Top 10,
            // Bottom 110, scale 0..50, value 25 gives 110 - 100 * 0.5 = 60.
            double val = ((scaleValue - minScale) / (maxScale - minScale));
            if (genre == AxisType.Time)
            {
                return (float)(minPixel + ((maxPixel - minPixel) * val));
            }
            else
            {
                return (float)(maxPixel - ((maxPixel - minPixel) * val));
            }
        }

        /// <summary>
        /// 将屏幕坐标转化为坐标轴的x或y值
        /// </summary>
        public double ScreenToAxis(float pixValue)
        {
            if (maxPixel == minPixel)
            {
                return 0.0;
            }

            // Inverse of AxisToScreen; with the same bounds, pixel 60 gives (60 - 110) / (10 -
            // 110) = 0.5, so 25. A zero pixel span returns 0.
            double val;
            if (genre == AxisType.Time)
            {
                val = ((float)(pixValue - minPixel) / (maxPixel - minPixel));
            }
            else
            {
                val = ((float)(pixValue - maxPixel) / (minPixel - maxPixel));
            }
            return ((val * (maxScale - minScale)) + minScale);
        }

        /// <summary>
        /// 在绘制坐标轴时计算坐标表可显示的区域大小
        /// </summary>
        public float GetBlankSpace(Graphics g, UIGraphPane pane, out float minSpace)
        {
            // Space needed outside the plot: tick length 5.5, then the tallest label plus 2.75,
            // then the title height on the time axis only; a hidden axis needs none. The out value
            // is 8.25 when visible. Both results are floored at the minSpace field, which the out
            // parameter shadows, hence this.minSpace.
            float scaleUnit = 5.5F;
            float blank = 0.0F;

            minSpace = 0.0F;

            if (isVisible)
            {
                blank = blank + scaleUnit;
                blank += (GetScaleTextlength(g, pane).Height + (scaleUnit / 2.0F));

                string strTitle = titleName;

                if (isTitleVisible && (strTitle.Length > 0) && (genre == AxisType.Time))
                {
                    blank += TitleFont.Workaround(g, strTitle).Height;
                }

                minSpace = scaleUnit * 1.5F;
            }
            blank = Math.Max(blank, this.minSpace);
            minSpace = Math.Max(minSpace, this.minSpace);
            return blank;
        }

        // 计算刻度文本的最大尺寸
        protected SizeF GetScaleTextlength(Graphics g, UIGraphPane pane)
        {
            // Formats every tick label with the current format and returns the largest width and
            // the largest height separately; the two need not come from the same label.
            int scaleNum = GetScaleNum();
            double startScale = GetStartScale();
            string strScale;
            double val;
            SizeF AxisLen;
            SizeF temLen = new SizeF(0.0F, 0.0F);

            for (int i = 0; i < scaleNum; i++)
            {
                val = GetScaleValue(startScale, i);

                // 计算精度
                GetScaleFormat(pane, val, out strScale);

                // 计算尺寸
                AxisLen = scaleFont.Workaround(g, strScale);

                if (AxisLen.Width > temLen.Width)
                {
                    temLen.Width = AxisLen.Width;
                }
                if (AxisLen.Height > temLen.Height)
                {
                    temLen.Height = AxisLen.Height;
                }
            }
            return temLen;
        }


        /// <summary>
        /// 根据step的值对格式进行矫正
        /// </summary>
        public void AdjustScale(double minVal, double maxVal, UIGraphPane pane, Graphics g)
        {
            if (isAdjustScaleFormat)
            {
                int prec;

                // Decimal places follow the position of the step's leading digit; e.g. step 0.05
                // has log10 -1.30, floor -2, giving "f2", while step 10 gives -1, clamped to "f0".
                prec = Math.Max(0, 0 - (int)Math.Floor(Math.Log10(stepVal)));
                scaleFormat = "f" + prec.ToString();
            }
        }

        #endregion
    }
}
