/*
 * Lays out and paints a graph of power, current and voltage against time. Draw fills the pane,
 * draws the title and then an axis rectangle: the client area minus the margins each axis asks
 * for. Inside it go four data axes, a hidden marker axis, an optional zoom selection and the
 * curves, clipped to that rectangle. AdjustScale sets axis ranges from the curves' extents. Draw
 * and TranslateSelScale call each axis's SetScaleProperty first, so conversions use the current
 * axisRect. ZoomingSave stores time-axis form settings and per-axis format flags; ZoomSelRect
 * keeps a selection in axis units and converts it to pixels on each draw.
 */
using System;
using System.Drawing;
using System.Collections;

namespace PowerBox.UIGraph
{
	/// <summary>
	/// Includes the entire graph display (axes and curves).
	/// </summary>
    public class UIGraphPane
    {
		#region Private Members
        private string			paneTitle;						// Title for the graph
        private bool			isZoomIn;						// Whether we're currently zooming
        private ZoomingSave		zoomSave;						// Saves zooming state
        /// <summary>
        /// Time axis along X; the next three are the Y axes for power, current and voltage, and
        /// yMAxis is a fixed marker axis.
        /// </summary>
        private AxisBase		xTAxis;                        
        private AxisBase		yPAxis;                        
        private AxisBase		yCAxis;                        
        private AxisBase		yVAxis;
        private AxisBase		yMAxis;                        
        private CurveMuster		curveMuster;                   
        /// <summary>
        /// Fills the axis rectangle; paintBorder outlines it, while setPaneFill and paneBorder do
        /// the same for the whole pane.
        /// </summary>
        private BackDrop		paintAxis;
        private BackDrop		paintBorder;
        private BackDrop		setPaneFont;					// Text parameters
        private BackDrop		setPaneFill;                   
        private BackDrop		paneBorder;                   
        /// <summary>
        /// Recomputed by GetAxisArea on every Draw and AdjustScale; ZoomSelRect clips to it through
        /// AxisRect.
        /// </summary>
        private RectangleF		axisRect;						// The any graph rectangle
        private RectangleF		paneRect;						// The overall graph rectangle
        private ZoomSelRect		zoomSelRect;					// Zooming state
        private UIGraph			uiGraph;						// The graph interface
        private bool			subGrid;						// Whether subgridlines are drawing
		#endregion

        /// <summary>
        /// Setter only; the new title is measured again on the next Draw, which moves the axis area
        /// down by its height.
        /// </summary>
        public string PaneTitle
        {
            set { this.paneTitle = value; }
        }

        public bool IsZoomIn
        {
            get { return isZoomIn; }
            set { isZoomIn = value; }
        }

        public RectangleF PaneRect
        {
            get { return paneRect; }
            set { paneRect = value; }
        }

        public BackDrop SetPaneFont
        {
            get { return setPaneFont; }
            set { setPaneFont = value; }
        }

        public void SetSubgrid( bool state )
        {
            subGrid = state;
        }

        public bool GetSubgrid()
        {
            return subGrid;
        }

        public ZoomSelRect ZoomSelRect
        {
            get { return zoomSelRect; }
            set { zoomSelRect = value; }
        }

        public CurveMuster CurveMuster
        {
            get { return curveMuster; }
        }

        public AxisBase XTimeAxis
        {
            get { return xTAxis; }
        }

        public AxisBase YPowerAxis
        {
            get { return yPAxis; }
        }

        public AxisBase YCurrentAxis
        {
            get { return yCAxis; }
        }

        public AxisBase YVoltageAxis
        {
            get { return yVAxis; }
        }

        public AxisBase YMarkerAxis
        {
            get { return yMAxis; }
        }

        public RectangleF AxisRect
        {
            get { return axisRect; }
            set { axisRect = value; }
        }

        public ZoomingSave ZoomingSave
        {
            get { return zoomSave; }
            set { zoomSave = value; }
        }

        /// <summary>
        /// Constructor for the whole graph pane
        /// </summary>
        /// <param name="paneRect"></param>
        /// <param name="paneTitle"></param>
        /// <param name="xtTitle"></param>
        /// <param name="ypTitle"></param>
        /// <param name="ycTitle"></param>
        public UIGraphPane(RectangleF paneRect, string paneTitle, string xtTitle, string ypTitle, string ycTitle, string yvTitle, UIGraph uiGraph)
        {
            this.paneRect = paneRect;
            // A null title becomes an empty string, so the title is always measured and drawn as a
            // string.
            this.paneTitle = (paneTitle != null) ? paneTitle : "";
            //Time axis
            xTAxis = new AxisBase(xtTitle, AxisType.Time );
            //Power axis
            yPAxis = new AxisBase(ypTitle, AxisType.Power);
            //Current axis
            yCAxis = new AxisBase(ycTitle, AxisType.Current);
            //Voltage axis
            yVAxis = new AxisBase(yvTitle, AxisType.Voltage);
            //Marker axis
            yMAxis = new AxisBase("", AxisType.Marker);
            // The marker axis keeps a fixed, hidden 0 to 1 range with 0.1 steps; AdjustScale never
            // passes it curve extents.
            yMAxis.StartPoint = 0;
            yMAxis.StepValue = 0.1;
            yMAxis.EndPoint = 1.0;
            yMAxis.IsVisible = false;

            // Paint the pane according to the following parameters
            curveMuster = new CurveMuster();
            paintBorder = new BackDrop(true, Color.Black, 1.0f);
            paintAxis = new BackDrop(Color.White, PaintMethod.Brush);
            setPaneFill = new BackDrop(Color.FromKnownColor(KnownColor.Control), PaintMethod.Solid);
            paneBorder = new BackDrop(true, Color.Black, 1f);
            setPaneFont = new BackDrop("Arial", 16, true);
            setPaneFont.IsBorderVisible = false;
            zoomSelRect = null;
            this.uiGraph = uiGraph;
        }
        
		/// <summary>
		/// Returns the graph's client area. The client area includes interior margins and area
		/// for the graph's title
		/// </summary>
		/// <param name="g"></param>
		/// <returns></returns>
        private RectangleF GetClientArea(Graphics g)
        {
            // Half the font height is added as a gap below the title band.
            float zeroOffset = SetPaneFont.FontHeight;
            // Insets the pane by 10 on each side, then moves the top below the title. Example:
            // pane 0,0,400,300, title height 20, FontHeight 16 gives 10,10,380,280, then Y 38 and
            // Height 252.
            RectangleF clipRect = new RectangleF(paneRect.Left + 10, paneRect.Top + 10, paneRect.Width - 20, paneRect.Height - 20);
            SizeF boxSize = setPaneFont.Workaround(g, paneTitle);
            clipRect.Y += boxSize.Height + zeroOffset / 2.0f;
            clipRect.Height -= boxSize.Height + zeroOffset / 2.0f;
            return clipRect;
        }

		/// <summary>
		/// Returns the axis portion (rectangular area containing 0,0) of the graph
		/// </summary>
		/// <param name="g"></param>
		/// <returns></returns>
        private RectangleF GetAxisArea(Graphics g)
        {
            RectangleF clipRect = GetClientArea(g);

			// determine the spacing required for each axis
			float ptime, ppwr, pcur, pvol;
            // Each axis returns one space value and an out value; the out values seed the left
            // (power), right (current) and bottom (time) margins, and the top margin starts at 0.
            float sptime = xTAxis.GetBlankSpace(g, this, out ptime);
            float sppwr = yPAxis.GetBlankSpace(g, this, out ppwr);
            float spcur = yCAxis.GetBlankSpace(g, this, out pcur);
            float spvol = yVAxis.GetBlankSpace(g, this, out pvol);

			float spy = ppwr;
			float spvstall = pcur;
            float spystall = 0f;
            float spxstall = ptime;

			// adjust the spacing so no axis is too small
            AdjustSpace(xTAxis, sptime, ref spxstall);
            // AdjustSpace raises each margin to at least the returned space, so the larger of the
            // two values wins.
            AdjustSpace(yPAxis, sppwr, ref spy);
            AdjustSpace(yCAxis, spcur, ref spvstall);
			// The voltage axis sits outside the current axis on the right, so the right margin
			// must hold both plus a 10 pixel gap. Example: pcur 20, spcur 25, spvol 30 gives 25,
			// then 65.
			AdjustSpace(yVAxis, spvol + spcur + 10.0f, ref spvstall);
			// Shifts the voltage axis past the current axis by the same amount reserved above.
			yVAxis.AxisOffset = spcur + 10.0f;

			// return the axis area.  should represent the area containing 0,0 and should be
			// proportinal for all axes
            RectangleF axisArea = clipRect;
            // Width loses the left and right margins and X moves right by the left margin; height
            // loses top (always 0 here) and bottom.
            axisArea.Height -= spystall + spxstall;
            axisArea.Width -= spy + spvstall;
            axisArea.X += spy;
            axisArea.Y += spystall;

            return axisArea;
        }

        /// <summary>
        /// Negative space counts as zero; the axis argument is not read.
        /// </summary>
        private void AdjustSpace(AxisBase axis, float spaceIn, ref float spaceOut)
        {
            if (spaceIn < 0.0f) spaceIn = 0.0f;
            if (spaceIn > spaceOut) spaceOut = spaceIn;
        }

        public void Draw(Graphics g)
        {
			// first, draw the entire pane and the title at the top
            if (paneRect.Width <= 1.0f || paneRect.Height <= 1.0f) return;
            // One pixel smaller so the right and bottom border lines land inside paneRect.
            RectangleF paneBorderRect = new RectangleF(paneRect.X, paneRect.Y, paneRect.Width - 1, paneRect.Height - 1);
            setPaneFill.DrawFill(g, paneRect);
            paneBorder.DrawBorder(g, paneBorderRect);

            g.SetClip(paneRect);
            SizeF boxSize = SetPaneFont.Workaround(g, paneTitle);
            // Centres the title horizontally, with its vertical centre 10 pixels plus half its
            // height below the top, inside the band GetClientArea reserves.
            SetPaneFont.DrawFont(g, paneTitle, ((paneRect.Left + paneRect.Right) / 2), paneRect.Top + 10 + (boxSize.Height / 2), Layout.Center, false);

			g.ResetClip();

            if (paneRect.Width <= 1.0f || paneRect.Height <= 1.0f) return;
            g.SetClip(paneRect);
            // use paneRect instead. Work the clip rect into GetAxisArea to make it work easier
            axisRect = GetAxisArea(g);

            // If margins leave less than one pixel for the axis area, axes and curves are skipped.
            if (axisRect.Width < 1.0f || axisRect.Height < 1.0f) return;

			// now, draw the axes and their titles
            bool IsEnoughData = (xTAxis.StartPoint < xTAxis.EndPoint) &&
                ( yPAxis.StartPoint < yPAxis.EndPoint) &&
                ( yCAxis.StartPoint < yCAxis.EndPoint) &&
                ( yVAxis.StartPoint < yVAxis.EndPoint);

			// Scale properties are set before anything inside the axis area is painted, since
			// drawing converts values with them.
			xTAxis.SetScaleProperty(this);
            yPAxis.SetScaleProperty(this);
            yCAxis.SetScaleProperty(this);
            yVAxis.SetScaleProperty(this);
            yMAxis.SetScaleProperty(this);
            paintAxis.DrawFill(g, axisRect);

            if (IsEnoughData)
            {
                // Only a selection whose order is BackwardAxis is drawn here, under the axes; the
                // constructor default is ForwardAxis.
                if (zoomSelRect != null) zoomSelRect.DrawZoomSel(g, this, ShowOrder.BackwardAxis);
                xTAxis.Draw(g, this);
                yPAxis.Draw(g, this);
                yCAxis.Draw(g, this);
                yVAxis.Draw(g, this);
                yMAxis.Draw(g, this);

				// set clipping to prevent the axes from bleeding onto the curves
				// and vice versa
                g.SetClip(axisRect);
                curveMuster.Draw(g, this);
                g.SetClip(paneRect);
            }
            // The axis border is drawn even when there is not enough data.
            paintBorder.DrawBorder(g, axisRect);

            g.ResetClip();
            return;
        }

		/// <summary>
		/// Recalculates the scaling for each axis in the graph. This function
		/// should be called when the graph changes size or displays different data.
		/// </summary>
		/// <param name="g"></param>
        public void AdjustScale(System.Drawing.Graphics g)
        {
			// find the rectangle needed by the scale, given the data on the graph
			double minX, minPwr, minCur, minVol, maxX, maxPwr, maxCur, maxVol;
            // Extents come back as min/max pairs per quantity, X first, then power, current and
            // voltage.
            curveMuster.GetScopeRect(out minX, out maxX, out minPwr, out maxPwr, out minCur, out maxCur, out minVol, out maxVol, this);

            // The axis area is computed before the axes rescale, so each AdjustScale sees the
            // current rectangle.
            axisRect = GetAxisArea(g);
			xTAxis.AdjustScale(minX, maxX, this, g);
			yPAxis.AdjustScale(minPwr, maxPwr, this, g);
			yCAxis.AdjustScale(minCur, maxCur, this, g);
			yVAxis.AdjustScale(minVol, maxVol, this, g);
        }

		/// <summary>
		/// Translates a selection point into a time, power, current, and voltage
		/// </summary>
		/// <param name="ptF"></param>
		/// <param name="xTime"></param>
		/// <param name="yPwr"></param>
		/// <param name="yCur"></param>
		/// <param name="yVol"></param>
        public void TranslateSelScale(PointF ptF, out double xTime, out double yPwr, out double yCur, out double yVol)
        {
            xTAxis.SetScaleProperty(this);
            yPAxis.SetScaleProperty(this);
            yCAxis.SetScaleProperty(this);
            yVAxis.SetScaleProperty(this);
			// One screen point gives one time from X, and the same Y pixel maps through all three
			// Y axes to three values.
			xTime = XTimeAxis.ScreenToAxis(ptF.X);
			yPwr = YPowerAxis.ScreenToAxis(ptF.Y);
			yCur = YCurrentAxis.ScreenToAxis(ptF.Y);
			yVol = YVoltageAxis.ScreenToAxis(ptF.Y);
		}

        /// <summary>
        /// Only stores the rectangle; layout is recomputed on the next Draw or AdjustScale.
        /// </summary>
        public void ReSize(Graphics g, RectangleF paneRect)
        {
            this.paneRect = paneRect;
        }

        public Curve AddCurve(string tag, double[] x, double[] y, Color color, System.Drawing.Drawing2D.DashStyle style, float width)
        {
            // The new curve is returned so the caller can still change it after it is added.
            Curve newCurve = new Curve( tag, x, y, color, style, width);
            curveMuster.Add(newCurve);
            return newCurve;
        }

        public Curve AddCurve(string tag, ArrayList points, Color color, System.Drawing.Drawing2D.DashStyle style, float width)
        {
            Curve newCurve = new Curve(tag, points, color, style, width);
            curveMuster.Add(newCurve);
            return newCurve;
        }
    }

    // saves the zooming state of the graph. Essentially, all axis properties in the graph that are changed
    // during zooming get saved here
    public class ZoomingSave
    {
        // the stored axis properties
        private struct ZoomData
        {
            public bool isAdjustStep;
            public bool isAdjustscaleFormat;
            public string scaleFormat;
        }

        /// <summary>
        /// One snapshot for each of the four data axes; the marker axis is not saved.
        /// </summary>
        private ZoomData ZoomXT, ZoomYP, ZoomYC, ZoomYV;

        /// <summary>
        /// -1 stays until the constructor reads the form's selected indices.
        /// </summary>
        public int numTicksIndex = -1, tickSizeIndex = -1, unitsIndex = -1;
        public double offset = 0;

        public ZoomingSave( UIGraphPane pane, PowerTool.FormPowerTool form )
        {
            // Parsed with the invariant culture; text that double.Parse rejects makes construction
            // throw.
            offset = double.Parse(form.textBOffsetTime.Text, System.Globalization.CultureInfo.InvariantCulture);
            unitsIndex = form.comboBUnitTime.SelectedIndex;
            numTicksIndex = form.comboBNumTicksTime.SelectedIndex;
            tickSizeIndex = form.comboBTickSizeTime.SelectedIndex;
            SetZoomData( pane.XTimeAxis, out ZoomXT );
            SetZoomData( pane.YPowerAxis, out ZoomYP );
            SetZoomData( pane.YCurrentAxis, out ZoomYC );
            SetZoomData( pane.YVoltageAxis, out ZoomYV );
        }

        public void GetZoomingState(UIGraphPane pane, PowerTool.FormPowerTool form)
        {
            // The form flag is false while controls are set back and true again at the end.
            form.mappingEvent = false;
            form.comboBNumTicksTime.SelectedIndex = numTicksIndex;
            form.comboBTickSizeTime.SelectedIndex = tickSizeIndex;
            form.comboBUnitTime.SelectedIndex = unitsIndex;
            form.textBOffsetTime.Text = offset.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Keeps the current time span but moves its start to the saved offset. Example: axis 2
            // to 5 with offset 10 becomes 10 to 13.
            double range = pane.XTimeAxis.EndPoint - pane.XTimeAxis.StartPoint;
            pane.XTimeAxis.StartPoint = offset;
            pane.XTimeAxis.EndPoint = offset + range;
            GetZoomData(pane.XTimeAxis, ZoomXT);
            GetZoomData(pane.YPowerAxis, ZoomYP);
            GetZoomData(pane.YCurrentAxis, ZoomYC);
            GetZoomData(pane.YVoltageAxis, ZoomYV);
            form.mappingEvent = true;
        }

        /// <summary>
        /// An out struct must have every field assigned before return, so all three are set.
        /// </summary>
        private void SetZoomData(AxisBase axis, out ZoomData zoomData)
        {
            zoomData.scaleFormat = axis.ScaleFormat;
            zoomData.isAdjustStep = axis.IsAdjustStep;
            zoomData.isAdjustscaleFormat = axis.IsAdjustScaleFormat;
        }

        private void GetZoomData(AxisBase axis, ZoomData zoomData)
        {
            axis.ScaleFormat = zoomData.scaleFormat;
            axis.IsAdjustStep = zoomData.isAdjustStep;
            axis.IsAdjustScaleFormat = zoomData.isAdjustscaleFormat;
        }
    }

    /// <summary>
    /// Zooming selection rectangle on the graph.
    /// </summary>
    [Serializable]
    public class ZoomSelRect
    {
        private struct Default
        {
            /// <summary>
            /// Width of the dashed selection border built in the constructor.
            /// </summary>
            public static float PenWidth = 1.0f;
            public static Color BorderColor = Color.Black;
            public static Color FillColor = Color.White;
        }

        private ShowOrder showOrder;
        private BackDrop fill;
        private BackDrop border;
        /// <summary>
        /// Selections in axis units, one per Y axis; only rectPwr is drawn.
        /// </summary>
        private RectangleF rectPwr, rectCur, rectVol;

        public ShowOrder ZOrder
        {
            set { showOrder = value; }
        }

        public BackDrop Fill
        {
            set { fill = value; }
        }

        public BackDrop Border
        {
            set { border = value; }
        }

        public System.Drawing.RectangleF RectPwr
        {
            get { return rectPwr; }
            set { rectPwr = value; }
        }

        public System.Drawing.RectangleF RectCur
        {
            get { return rectCur; }
        }

        public System.Drawing.RectangleF RectVol
        {
            get { return rectVol; }
        }

        public ZoomSelRect(RectangleF rect, RectangleF rect2, RectangleF rect3, Color borderColor, Color fillColor)
        {
            // Defaults to ForwardAxis, so UIGraphPane.Draw, which asks for BackwardAxis, skips it
            // until ZOrder changes.
            showOrder = ShowOrder.ForwardAxis;
            this.Border = new BackDrop(borderColor, Default.PenWidth, System.Drawing.Drawing2D.DashStyle.Dash);
            this.Fill = new BackDrop(fillColor, PaintMethod.Brush);
            rectPwr = rect;
            rectCur = rect2;
            rectVol = rect3;
        }

        public void DrawZoomSel(Graphics g, UIGraphPane pane, ShowOrder order)
        {
            if (showOrder != order)
                return;

            // The caller's clip is cloned and restored after, so clipping to the axis area doesn't
            // leak out.
            Region oldClip = g.Clip.Clone();
            g.SetClip(pane.AxisRect);
            RectangleF newRect = TranslateRect(pane);
            // Draws only when all four edges lie within 100000 pixels of the origin.
            if (Math.Abs(newRect.Left) < 100000 &&
				Math.Abs(newRect.Top) < 100000 &&
                Math.Abs(newRect.Right) < 100000 &&
				Math.Abs(newRect.Bottom) < 100000)
            {
                this.fill.DrawFill(g, newRect);
                this.border.DrawBorder(g, newRect);
            }
            g.Clip = oldClip;
        }

        private PointF TranslatePoint(UIGraphPane pane, PointF inPoint)
        {
            PointF outPoint = new PointF();
            UIGraphPane p = pane;
            // X converts through the time axis and Y through the power axis, so rectCur and
            // rectVol never affect drawing.
            outPoint.X = p.XTimeAxis.AxisToScreen(inPoint.X);
            outPoint.Y = p.YPowerAxis.AxisToScreen(inPoint.Y);
            return outPoint;
        }

        private RectangleF TranslateRect(UIGraphPane pane)
        {
            PointF newUpperLeft = TranslatePoint(pane, new PointF(rectPwr.Left, rectPwr.Top));
            PointF newBottomRight = TranslatePoint(pane, new PointF(rectPwr.Left + rectPwr.Width, rectPwr.Top + rectPwr.Height));
            // Abs keeps width and height non-negative when the bottom-right maps to smaller
            // pixels; the origin is still the converted upper-left corner.
            return new RectangleF(newUpperLeft.X, newUpperLeft.Y,
                Math.Abs(newBottomRight.X - newUpperLeft.X), Math.Abs(newBottomRight.Y - newUpperLeft.Y));
        }

		/// <summary>
		/// Zooms in/out the X axis of this zooming rectangle.
		/// </summary>
		/// <param name="factor"></param>
        public void InflateX(float factor)
        {
            // Scales X position and width of all three rectangles; Y is untouched. Example: X 2,
            // Width 3, factor 0.5 gives X 1, Width 1.5.
            rectPwr.X *= factor;
            rectPwr.Width *= factor;
            rectCur.X *= factor;
            rectCur.Width *= factor;
            rectVol.X *= factor;
            rectVol.Width *= factor;
        }
    }
}
