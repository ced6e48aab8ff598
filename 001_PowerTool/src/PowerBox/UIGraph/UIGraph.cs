/*
 * A WinForms chart control that hosts a graph pane, a horizontal scroll bar and two draggable
 * marker images, the red and blue cursors, that read values off the plotted curves. Mouse drags,
 * the wheel and keys feed zoom and scroll actions. Each action rewrites the start and end points
 * of the pane's axes, which the pane then rescales, and the control raises events so the hosting
 * form can remap and redraw data. Each cursor keeps both a pixel position and a time. Painting
 * first syncs the scroll bar, then draws the pane, then re-derives cursor positions from their
 * times, and only then draws the cursor lines. The zoom-to-selection path also pushes unit and
 * tick settings into combo boxes on the main form and signals its mapping event.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Forms.DataVisualization.Charting;
using PowerTool;

namespace PowerBox.UIGraph
{
	public class UIGraph : UserControl	// { UIGraph contains HScrollBar and UIGraphPane. }
	{
		//Zoom
		private bool isZoomScope;
		/// <summary>
		/// Raised when a left-drag box is released, with the box's two edges translated into time,
		/// power, current and voltage values.
		/// </summary>
		public delegate void RectSelectedEventHandler( double xStart, double xEnd , double yPwrStart, double yPwrEnd, double yCurStart, double yCurEnd, double yVolStart, double yVolEnd);
		public event RectSelectedEventHandler RectSelectedEvent;
		public delegate void ZoomInSelEventHandler(object sender);
		public event ZoomInSelEventHandler ZoomInSelEvent;
		/// <summary>
		/// Raised before every zoom; the handler receives a flag by reference.
		/// </summary>
		public delegate void BeforeZoomEventHandler(ref bool bSuccess);
		public event BeforeZoomEventHandler BeforeZoomEvent;
		public delegate void BeginZoomEventHandler();
		public event BeginZoomEventHandler BeginZoomEvent;
		/// <summary>
		/// Set when a Ctrl or Shift wheel zoom starts, so that releasing the modifier key raises
		/// BeginZoomEvent once.
		/// </summary>
		private bool isPreZoom;
		//show graph
		private UIGraphPane mainPane;
		// zoom
		bool isZoom = false;
		/// <summary>
		/// Drag box in screen coordinates, since ControlPaint.DrawReversibleFrame draws in screen
		/// space; its width doubles as the "a selection exists" test for double-click and
		/// middle-click zoom.
		/// </summary>
		Rectangle dragRect;
		//
		double xMinScrollStep;
		/// <summary>
		/// Time limits of the whole data set; scrolling and zooming keep the time axis inside
		/// xMinScrollStep..xMaxScrollStep.
		/// </summary>
		double xMaxScrollStep;
		// { ScrollBar form showing option setting.
		bool isScrollBarVisible = false;
		// ScrollBar for horizental axis.
		private HScrollBar ScrollBar;
		private bool isEnableZoom = true;
		public event HScrollEventHandler HScrollEvent;
		public delegate void HScrollEventHandler(object sender, bool bRefresh);
		private bool isEnableScroll = true;
		private PictureBox cursorRed;
		private PictureBox cursorBlue;
		/// <summary>
		/// Scroll bar positions run 0..scrollRange and map linearly onto the scrollable time range.
		/// </summary>
		private const int scrollRange = 1000;
		// draw cursor lines over the data
		private void DrawCursorLine(Graphics g, PictureBox cursor, ushort field, Color color)
		{
			// Disabled or hidden cursors draw nothing; the dotted line runs through the cursor
			// image's center across the full height of the axis rectangle.
			if (!cursor.Visible || !cursor.Enabled) return;
			int x = cursor.Location.X + cursor.Width / 2;
			double time = (cursor == cursorRed) ? redTime : blueTime;
			using (Pen pen = new Pen(color))
			{
				pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
				g.DrawLine(pen, x, mainPane.AxisRect.Y, x,
					mainPane.AxisRect.Y + mainPane.AxisRect.Height);
			}
			// Raised on every paint so the form's readouts follow the cursors even when only the
			// view changed.
			CursorMove(this, null);		// update live values for cursors
			double value = 0.0;
			if (!GetDataPoint(cursor, field, time, ref value)) return;
			// Values beyond 1e20 in magnitude mark points that have no plottable value.
			if (Math.Abs(value) > 1e20)
				return;		// can't plot this value
			GlobalSetting setting = GlobalSetting.GetSettings();
			AxisBase yAxis = null;
			// The field's bit mask picks the y axis, testing current first, then power, then
			// voltage; a field that matches none of these draws only the line.
			if ((field & setting.fieldCurrMask) != 0)
				yAxis = mainPane.YCurrentAxis;
			else if ((field &  setting.fieldPwrMask) != 0)
				yAxis = mainPane.YPowerAxis;
			else if ((field &  setting.fieldVoltMask) != 0)
				yAxis = mainPane.YVoltageAxis;
			if (yAxis == null) return;
			double maxY = Math.Max(yAxis.StartPoint, yAxis.EndPoint);
			double minY = Math.Min(yAxis.StartPoint, yAxis.EndPoint);
			int cursorSize = 5;
			// Maps the value into the axis rectangle, bottom up, e.g. min 0, max 10, value 2.5,
			// Bottom 200, Height 100 gives k 0.25 and y 175, then 173 after centering the 5-pixel
			// dot; values outside the axis range get no dot.
			double k = (value - minY) / (maxY - minY);
			if (value < minY || value > maxY) return;
			int y = (int)(mainPane.AxisRect.Bottom - k * mainPane.AxisRect.Height);
			x -= cursorSize / 2;
			y -= cursorSize / 2;
			using (SolidBrush brush = new SolidBrush(Color.Black))
			{
				// A black disk one pixel larger on each side is drawn first, so the colored dot
				// keeps an outline on any background.
				g.FillEllipse(brush, x-1, y-1, cursorSize+2, cursorSize+2);
				brush.Color = color;
				g.FillEllipse(brush, x, y, cursorSize, cursorSize);
			}
		}
		public void DrawCursorLines(Graphics g)
		{
			DrawCursorLine(g, cursorRed, redCursorField, Color.Red);	// 9/14/09
			DrawCursorLine(g, cursorBlue, blueCursorField, Color.Blue);	// 9/14/09
		}

		/// <summary>
		/// Converts the cursor's current pixel position back to a time; called after every drag
		/// step so the time stays the authoritative position.
		/// </summary>
		private void SetCursorTime(PictureBox cursor)
		{
			if (cursor == cursorRed)
				redTime = TimeFromX(cursor.Location.X);
			else
				blueTime = TimeFromX(cursor.Location.X);
		}
		/// <summary>
		/// A drag starts only with the left button on a visible, enabled cursor; e.X is relative to
		/// the cursor image, so it is added to the image's left edge.
		/// </summary>
		private void cursor_MouseDown(object sender, MouseEventArgs e)		// 9/10/09
		{
			if (draggingCursor || e.Button != MouseButtons.Left)
				return;
			PictureBox cursor = (PictureBox)sender;
			if (!cursor.Visible || !cursor.Enabled) return;
			draggingCursor = true;
			NewCursorPos(cursor, cursor.Location.X + e.X);
			SetCursorTime(cursor);
		}
		/// <summary>
		/// Leaving the image ends the drag, so moving the mouse quickly off the small image stops
		/// the cursor.
		/// </summary>
		private void cursor_MouseLeave(object sender, EventArgs e)
		{
			draggingCursor = false;
		}
		private void cursor_MouseMove(object sender, MouseEventArgs e)		// 9/10/09
		{
			if (!draggingCursor || e.Button != MouseButtons.Left)
				return;
			PictureBox cursor = (PictureBox)sender;
			if (!cursor.Visible || !cursor.Enabled)
				return;
			NewCursorPos(cursor, cursor.Location.X + e.X);
			SetCursorTime(cursor);
		}
		private void cursor_MouseUp(object sender, MouseEventArgs e)			// 9/10/09
		{
			if (!draggingCursor || e.Button != MouseButtons.Left)
				return;
			PictureBox cursor = (PictureBox)sender;
			if (!cursor.Visible || !cursor.Enabled)
				return;
			NewCursorPos(cursor, cursor.Location.X + e.X);
			draggingCursor = false;
			SetCursorTime(cursor);
		}
		private void cursor_MouseEnter(object sender, EventArgs e)
		{
		}
		/// <summary>
		/// Reports the cursor's stored time as x and the interpolated curve value as y; returns
		/// false when there are no curves, the field's curve is missing or hidden, or the field
		/// maps to no y axis.
		/// </summary>
		private bool GetCursorValue(PictureBox cursor, ushort field,		// added 9/14/09
			ref double x,
			ref double y,
			ref int xDec,
			ref int yDec)
		{
			int center = cursor.Location.X + cursor.Width/2;
			x = (cursor == cursorRed) ? redTime : blueTime;
			if (mainPane.CurveMuster.Count <= 0) return false;
			// Curves are looked up by the field value's decimal text.
			Curve curve = mainPane.CurveMuster[field.ToString()];
			if (curve == null || !curve.IsVisible) return false;
			GlobalSetting setting = GlobalSetting.GetSettings();
			AxisBase yAxis = null;
			if ((field & setting.fieldCurrMask) != 0)
				yAxis = mainPane.YCurrentAxis;
			else if ((field &  setting.fieldPwrMask) != 0)
				yAxis = mainPane.YPowerAxis;
			else if ((field &  setting.fieldVoltMask) != 0)
				yAxis = mainPane.YVoltageAxis;
			if (yAxis == null) return false;
			return GetDataPoint(cursor, field, x, ref y);
		}
		// returns true if the cursor is visible
		public bool GetRedCursorValues( // 9/14/09
			ref double x,
			ref double y,
			ref int xDec,
			ref int yDec)
		{
			return GetCursorValue(cursorRed, redCursorField, ref x, ref y, ref xDec, ref yDec);
		}
		// returns true if the cursor is visible
		public bool GetBlueCursorValues( // 9/14/09
			ref double x,
			ref double y,
			ref int xDec,
			ref int yDec)
		{
			return GetCursorValue(cursorBlue, blueCursorField, ref x, ref y, ref xDec, ref yDec);
		}
		//
		public bool RedCursorVisible {
			get
			{
				return cursorRed.Visible;
			}
		}
		public bool BlueCursorVisible {
			get
			{
				return cursorBlue.Visible;
			}
		}
		/// <summary>
		/// Starts with an empty handler so raising it never needs a null check.
		/// </summary>
		public event CursorMoveHandler CursorMove = delegate { };	// a paint can come before the form subscribes
		public double BlueTime
		{
			get { return blueTime; }
			set { blueTime = value; }
		}
		public double RedTime
		{
			get { return redTime; }
			set { redTime = value; }
		}
		/// <summary>
		/// Linear map from time to the cursor image's left edge. For example, axis 0..10 over
		/// pixels 50..450 with an 11-pixel cursor: time 2.5 gives p 0.25 and 50 + 100 - 5 = 145.
		/// TimeFromX is the exact inverse.
		/// </summary>
		private int XFromTime(double time)
		{
			double minTime = mainPane.XTimeAxis.StartPoint;
			double maxTime = mainPane.XTimeAxis.EndPoint;
			double minPixel = mainPane.XTimeAxis.MinPixel;
			double maxPixel = mainPane.XTimeAxis.MaxPixel;
			double p = (time - minTime) / (maxTime - minTime);
			return (int)(minPixel + p * (maxPixel - minPixel) - cursorRed.Width / 2);
		}
		private double TimeFromX(int x)
		{
			double minTime = mainPane.XTimeAxis.StartPoint;
			double maxTime = mainPane.XTimeAxis.EndPoint;
			double minPixel = mainPane.XTimeAxis.MinPixel;
			double maxPixel = mainPane.XTimeAxis.MaxPixel;
			// A zero-width axis has no time scale, so 0 is returned instead of dividing by zero.
			if (minPixel == maxPixel)
			{
				return 0.0;
			}
			// Adds the half width back so the time belongs to the cursor's center, e.g. x 145
			// gives (150 - 50) / 400 = 0.25, that is 2.5 on a 0..10 axis.
			double p = ((x + cursorRed.Width / 2) - minPixel) / (maxPixel - minPixel);
			return minTime + p * (maxTime - minTime);
		}
		public void RestoreCursors() // added 08/28/2009
		{																		// added 09/10/2009 fix modeless behavior
			if (cursorRed.Visible && cursorRed.Enabled)
				NewCursorPos(cursorRed, XFromTime(redTime));
			if (cursorBlue.Visible && cursorBlue.Enabled)
				NewCursorPos(cursorBlue, XFromTime(blueTime));
		}
		/// <summary>
		/// Setting a nonzero field shows the red cursor on that curve; 0 hides it.
		/// </summary>
		public ushort RedCursor
		{
			get { return redCursorField; }
			set
			{
				redCursorField = value;
				cursorRed.Visible = (redCursorField != 0);
				Invalidate();
			}
		}
		public ushort BlueCursor
		{
			get { return blueCursorField; }
			set
			{
				blueCursorField = value;
				cursorBlue.Visible = (blueCursorField != 0);
				Invalidate();
			}
		}
		private ushort redCursorField = 0;
		private ushort blueCursorField = 0;
		private bool draggingCursor = false;
		private double blueTime = 0;
		private double redTime = 0;
		
		/// <summary>
		/// Clamps the image so its center stays within the axis rectangle's left and right edges
		/// and puts it just above the rectangle's top. It invalidates and raises CursorMove only
		/// when X actually changes, which prevents repaint loops when OnPaint calls back in here.
		/// </summary>
		private void NewCursorPos(PictureBox cursor, int mouseX)	//9/10/09 call refresh after
		{
			if (cursor.Visible && cursor.Enabled)
			{
				int halfW = cursor.Width/2;
				int minPosX = (int)(mainPane.AxisRect.Left) - halfW;
				int maxPosX = (int)(mainPane.AxisRect.Right) - halfW;
				int newPosX = Math.Min(maxPosX, Math.Max(minPosX, mouseX));
				int newPosY = (int)(mainPane.AxisRect.Top - cursor.Height);
				if (newPosX != cursor.Location.X)
				{
					cursor.Location = new Point(
						newPosX,
						newPosY);
					Invalidate();
					CursorMove(this, null);
				}
			}
		}
		private void AdjustCursor(PictureBox cursor, double time)
		{
			NewCursorPos(cursor, XFromTime(time));
		}
		/// <summary>
		/// While running or capturing, the cursors keep their screen positions and their times are
		/// recomputed, because the data scrolls under them. In any other state the cursors move to
		/// match their stored times.
		/// </summary>
		public void AdjustCursors()					// 9/10/09
		{																		// 12/10/09 don't adjust cursor if running
			RunState state = GlobalSetting.GetSettings().runState;
			if ((state == RunState.Running) ||
				(state == RunState.RunningCapturing) ||
				(state == RunState.RunningCaptureFile))
			{
				redTime = TimeFromX(cursorRed.Location.X);
				blueTime = TimeFromX(cursorBlue.Location.X);
				return;
			}
			AdjustCursor(cursorRed, redTime);
			AdjustCursor(cursorBlue, blueTime);
		}
		/// <summary>
		/// Curve 0 serves as the shared time base: all curves are expected to be index-aligned with
		/// it and sorted by X. Returns false when x is outside the data or the field's curve is
		/// missing or shorter than needed.
		/// </summary>
		private bool GetDataPoint(PictureBox cursor, ushort field, double x, ref double value)
		{
			if (mainPane.CurveMuster.Count <= 0) return false;
			int npts = mainPane.CurveMuster[0].Points.Count;
			if (npts <= 0) return false;
			int lo = 0;
			int hi = npts - 1;
			ArrayList points = mainPane.CurveMuster[0].Points;						// 12/28/09
			if ((x < ((PointSource)points[lo]).X) || (x > ((PointSource)points[hi]).X)) return false;	// 12/28/09
			// Binary search leaves lo and hi on adjacent points that bracket x, or both on an
			// exact match.
			while (hi - lo > 1)
			{
				int mid = ((hi + lo) / 2);
				double X = ((PointSource)points[mid]).X;
				if (x == X)
					lo = hi = mid;
				else if (x < X)
					hi = mid;
				else
					lo = mid;
			}
			if (lo > hi) return false;
			double xLo = ((PointSource)points[lo]).X;
			double xHi = ((PointSource)points[hi]).X;
			if (x < xLo || x > xHi) return false;
			Curve curve = mainPane.CurveMuster[field.ToString()];
			if (curve == null) return false;
			if (hi >= curve.Points.Count) return false;
			if (lo == hi)
			{
				value = ((PointSource)curve.Points[lo]).Y;
			}
			else
			{
				double yLo;
				double yHi;
				try
				{
					yLo = ((PointSource)curve.Points[lo]).Y;
					yHi = ((PointSource)curve.Points[hi]).Y;
				}
				catch (Exception)
				{
					return false;
				}
				// If one neighbour is an unplottable marker, the other neighbour's value is used.
				if (Math.Abs(yLo) > 1e20)
					value = yHi;
				else if (Math.Abs(yHi) > 1e20)
					value = yLo;
				else
					if (points.Count < (int)(mainPane.XTimeAxis.MaxPixel -
						mainPane.XTimeAxis.MinPixel)/(cursor.Width-1))
					{	// interpolate because there is more screen space than points
						double k = (yHi - yLo) / (xHi - xLo);
						value = yLo + (x - xLo) * k;
					}
					else
					{
						// pick the closest point
						value = ((x - xLo) < (xHi - x)) ? yLo : yHi;
					}
			}
			// Scaling by the curve's Y unit is skipped for unplottable markers, so they keep their
			// magnitude test.
			if (Math.Abs(value) <= 1e20)
				value *= curve.UnitValueY;
			return true;
		}
		/// <summary>
		/// Swaps the coordinates stored inside two point objects; the list entries keep their
		/// object references.
		/// </summary>
		private static void SwapPoint(PointSource point1, PointSource point2)
		{
			double tempx, tempy;

			tempx = point1.X;
			tempy = point1.Y;
			point1.X = point2.X;
			point1.Y = point2.Y;
			point2.X = tempx;
			point2.Y = tempy;
		}
		/// <summary>
		/// Applies the same index swap to every curve so all curves stay aligned with the curve 0
		/// time base; curves too short for either index are left alone.
		/// </summary>
		private void SwapPoints(int i, int j)
		{
			if (i == j) return;
			for (int LRF = 0; LRF < mainPane.CurveMuster.Count; LRF++)
			{
				Curve curve = mainPane.CurveMuster[LRF];
				if (curve == null) continue;
				int count = curve.Points.Count;
				if (i >= count || j >= count) continue;
				SwapPoint((PointSource)curve.Points[i], (PointSource)curve.Points[j]);
			}
		}
		/// <summary>
		/// Counts adjacent pairs on curve 0 whose times are descending; C# evaluates i before ++i,
		/// so each call compares i with i + 1.
		/// </summary>
		private int PointsOutOfOrder() // is incremental sort needed?
		{
			int count = 0;
			Curve curve = mainPane.CurveMuster[0];
			if (curve == null || curve.Points.Count <= 0) return count;
			int i = 0;
			int last = curve.Points.Count;
			while (i < last-1)
				count += (PointsNeedSwapping(i, ++i) > 0) ? 1 : 0;
			return count;
		}
		/// <summary>
		/// Returns the sign of time i minus time j, falling back to i - j when the times are equal.
		/// A positive result means i belongs after j, and equal times keep their index order.
		/// </summary>
		private int PointsNeedSwapping(int i, int j)
		{
			int compare = 0;
			Curve curve = mainPane.CurveMuster[0];
			if (curve != null)
			{
				int count = curve.Points.Count;
				if (i < count && j < count)
				{
					// we really only need the time values.
					double xi = ((PointSource)curve.Points[i]).X;
					double xj = ((PointSource)curve.Points[j]).X;
					compare = Math.Sign(xi - xj);
				}
			}
			if (compare == 0)
				compare = i - j;
			return compare;
		}
		/// <summary>
		/// Picks the algorithm by disorder, e.g. 1000 points with 150 descending pairs use
		/// IntroSort, 50 use insertion sort, and 0 skips sorting; both sorts work through index
		/// callbacks, so every curve is reordered together.
		/// </summary>
		public void Sort() // editted 11/20/2007 put Sort like insertion/heap/quick but no allocation
		{
			if (mainPane.CurveMuster.Count <= 0) return;
			int count = mainPane.CurveMuster[0].Points.Count;
			if (count <= 1) return;
			int unsorted = PointsOutOfOrder();
			if (unsorted > count/10)
				PowerTool.Sort.IntroSort( new PowerTool.Sort.CompareFunc(PointsNeedSwapping), new PowerTool.Sort.SwapFunc(SwapPoints), count);
			else if (unsorted > 0)
				PowerTool.Sort.InsertionSort( new PowerTool.Sort.CompareFunc(PointsNeedSwapping), new PowerTool.Sort.SwapFunc(SwapPoints), count); // fast nearly sorted incremental
		}
		/// <summary>
		/// Rescaling is needed because the pane's layout depends on the subgrid setting.
		/// </summary>
		public void SetSubgrid(bool state)
		{
			mainPane.SetSubgrid(state);
			ChangeScale();
			Invalidate();
		}
		#region Public property Interface

		public UIGraphPane MainPane
		{
			set { mainPane = value; }
			get { return mainPane; }
		}

		public bool IsEnableZoom
		{
			set { isEnableZoom = value; }
			get { return isEnableZoom; }
		}
		/// <summary>
		/// Also enables or disables the scroll bar control itself.
		/// </summary>
		public bool IsEnableScroll
		{
			set {
				isEnableScroll = value;
				ScrollBar.Enabled = value;
			}
			get { return isEnableScroll; }
		}
		/// <summary>
		/// Runs the resize logic at once, so the pane gives up or takes back the scroll bar's
		/// strip.
		/// </summary>
		public bool IsShowHScrollBar
		{
			set
			{
				isScrollBarVisible = value;
				ReSize(this, new EventArgs());
			}
			get { return isScrollBarVisible; }
		}
		public double XMinScroll
		{
			set { xMinScrollStep = value; }
			get { return xMinScrollStep; }
		}
		public double XMaxScroll
		{
			set { xMaxScrollStep = value; }
			get { return xMaxScrollStep; }
		}
		/// <summary>
		/// Used as a guard by paint, resize and scale code, which all bail out once the pane has
		/// been cleared.
		/// </summary>
		public bool DisposePane
		{
			get
			{
				lock (this) return mainPane == null;
			}
		}
		#endregion
		//
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UIGraph));
			this.ScrollBar = new System.Windows.Forms.HScrollBar();
			this.cursorRed = new System.Windows.Forms.PictureBox();
			this.cursorBlue = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.cursorRed)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.cursorBlue)).BeginInit();
			this.SuspendLayout();
			// 
			// ScrollBar
			// 
			this.ScrollBar.Location = new System.Drawing.Point(0, 128);
			this.ScrollBar.Name = "ScrollBar";
			this.ScrollBar.Size = new System.Drawing.Size(128, 17);
			this.ScrollBar.TabIndex = 0;
			this.ScrollBar.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.ScrollBar_MouseWheel);
			this.ScrollBar.Scroll += new System.Windows.Forms.ScrollEventHandler(this.hScrollBar_Scroll);
			// 
			// cursorRed
			// 
			this.cursorRed.BackColor = System.Drawing.Color.Transparent;
			this.cursorRed.Image = ((System.Drawing.Image)(resources.GetObject("cursorRed.Image")));
			this.cursorRed.Location = new System.Drawing.Point(0, 0);
			this.cursorRed.Name = "cursorRed";
			this.cursorRed.Size = new System.Drawing.Size(11, 11);
			this.cursorRed.TabIndex = 1;
			this.cursorRed.TabStop = false;
			this.cursorRed.MouseLeave += new System.EventHandler(this.cursor_MouseLeave);
			this.cursorRed.MouseDown += new System.Windows.Forms.MouseEventHandler(this.cursor_MouseDown);
			this.cursorRed.MouseMove += new System.Windows.Forms.MouseEventHandler(this.cursor_MouseMove);
			this.cursorRed.MouseUp += new System.Windows.Forms.MouseEventHandler(this.cursor_MouseUp);
			this.cursorRed.MouseEnter += new System.EventHandler(this.cursor_MouseEnter);
			// 
			// cursorBlue
			// 
			this.cursorBlue.Image = ((System.Drawing.Image)(resources.GetObject("cursorBlue.Image")));
			this.cursorBlue.Location = new System.Drawing.Point(139, 0);
			this.cursorBlue.Name = "cursorBlue";
			this.cursorBlue.Size = new System.Drawing.Size(11, 11);
			this.cursorBlue.TabIndex = 2;
			this.cursorBlue.TabStop = false;
			this.cursorBlue.MouseLeave += new System.EventHandler(this.cursor_MouseLeave);
			this.cursorBlue.MouseDown += new System.Windows.Forms.MouseEventHandler(this.cursor_MouseDown);
			this.cursorBlue.MouseMove += new System.Windows.Forms.MouseEventHandler(this.cursor_MouseMove);
			this.cursorBlue.MouseUp += new System.Windows.Forms.MouseEventHandler(this.cursor_MouseUp);
			this.cursorBlue.MouseEnter += new System.EventHandler(this.cursor_MouseEnter);
			// 
			// Control
			// 
			this.Controls.Add(this.cursorBlue);
			this.Controls.Add(this.cursorRed);
			this.Controls.Add(this.ScrollBar);
			this.DoubleBuffered = true;
			this.Name = "UIGraph";
			this.DoubleClick += new System.EventHandler(this.UIGraph_DoubleClick);
			this.MouseWheel += new MouseEventHandler(this.UIGraph_MouseWheel);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.UIGraph_MouseDown);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.UIGraph_MouseMove);
			this.Resize += new System.EventHandler(this.ReSize);
			this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.UIGraph_KeyUp);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.UIGraph_MouseUp);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.UIGraph_KeyDown);
			((System.ComponentModel.ISupportInitialize)(this.cursorRed)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.cursorBlue)).EndInit();
			this.ResumeLayout(false);
		}
		#region Constructor and Destructor

		/// <summary>
		/// The pane is sized to the control, scaled with a temporary Graphics and only then stored
		/// in mainPane.
		/// </summary>
		public UIGraph()
		{
			InitializeComponent();

			SetStyle(ControlStyles.UserPaint |
					ControlStyles.ResizeRedraw |
					ControlStyles.SupportsTransparentBackColor |
					ControlStyles.AllPaintingInWmPaint |
					ControlStyles.DoubleBuffer |
					ControlStyles.OptimizedDoubleBuffer,
					true); // control will take care of it
			SetStyle(ControlStyles.Opaque, false);

			// initialize the pane
			UIGraphPane pane = new UIGraphPane(
				(System.Drawing.RectangleF)new Rectangle(0, 0, Size.Width, Size.Height),
				"Title", "XT-Axis", "YP-Axis", "YC-Axis", "YV-Axis", this);
			Graphics g = CreateGraphics();
			// adjust the scale
			pane.AdjustScale(g);
			g.Dispose();
			// set the mainPane
			mainPane = pane;
			// make cursor transparent
			Bitmap bitmap = new Bitmap(cursorRed.Image);
			// The bottom-right pixel's color is treated as the background of the cursor image and
			// made transparent.
			Color pixel = bitmap.GetPixel(cursorRed.Height - 1, cursorRed.Width - 1);
			bitmap.MakeTransparent(pixel);
			cursorRed.Image = bitmap;
			bitmap = new Bitmap(cursorBlue.Image);
			pixel = bitmap.GetPixel(cursorBlue.Height - 1, cursorBlue.Width - 1);
			bitmap.MakeTransparent(pixel);
			cursorBlue.Image = bitmap;
			// The red cursor starts at the left edge of the axis area and the blue cursor at the
			// right edge, both resting just above it.
			cursorRed.Location = new Point((int)(pane.AxisRect.Left) - cursorRed.Width/2, (int)(pane.AxisRect.Top) - cursorRed.Height);
			cursorBlue.Location = new Point((int)(pane.AxisRect.Right) - cursorBlue.Width/2, (int)(pane.AxisRect.Top) - cursorBlue.Height);
		}
		#endregion

		#region Public function
		protected override void OnPaint(PaintEventArgs e)
		{
			if (DisposePane) return;
			// The scroll bar thumb is resynced from the time axis on every paint, because zooms
			// and scrolls only change the axis.
			SetScrollProperty(ScrollBar, MainPane.XTimeAxis, xMinScrollStep,
				xMaxScrollStep);
			base.OnPaint(e);
			lock(mainPane)
				mainPane.Draw(e.Graphics);
			// Cursor positions are recalculated after the pane is drawn, since drawing can change
			// the axis pixel limits.
			AdjustCursors();
			DrawCursorLines(e.Graphics);
		}

		private void ReSize(object sender, EventArgs e)
		{
			if (DisposePane) return;
			// { set mainPane and scrollbar.
			Size size = this.Size;
			// When visible, the scroll bar takes a strip of its own height at the bottom and the
			// pane gets the rest.
			if (isScrollBarVisible)
			{
				ScrollBar.Visible = true;
				size.Height = size.Height - ScrollBar.Size.Height;
				ScrollBar.Location = new Point(0, size.Height);
				ScrollBar.Size = new Size(size.Width, ScrollBar.Height);
			}
			else
			{
				ScrollBar.Visible = false;
			}
			Graphics g = CreateGraphics();
			mainPane.ReSize(g, new RectangleF(0.0f, 0.0f, size.Width, size.Height));
			g.Dispose();
			// }
			Invalidate();
		}
		public void ChangeScale()
		{
			if (DisposePane) return;
			if (IsDisposed) return;
			// create the Graphics object
			Graphics g = CreateGraphics();
			// adjust the scale
			mainPane.AdjustScale(g);
			g.Dispose();
		}

		#endregion

		/// <summary>
		/// Removes all curves and the selection, and shifts the time axis to start at 0 while
		/// keeping its span. It also resets the form's offset box, disables zoom, zeroes the scroll
		/// limits and then rescales.
		/// </summary>
		public void Clear()
		{
			MainPane.CurveMuster.Clear();
			MainPane.ZoomSelRect = null;
			MainPane.XTimeAxis.EndPoint -= MainPane.XTimeAxis.StartPoint;
			MainPane.XTimeAxis.StartPoint = 0;
			if (FormPowerTool.instance != null)
			{
				FormPowerTool.instance.textBOffsetTime.Text = "0.00";
			}
			IsEnableZoom = false;
			XMaxScroll = 0;
			XMinScroll = 0;

			ChangeScale();
			Invalidate();
		}

		#region Zoom

		private void UIGraph_DoubleClick(object sender, EventArgs e)
		{
			GlobalSetting setting = GlobalSetting.GetSettings();
			// Zooming to the selection needs no modifier keys, a drag box with width, and no
			// mapping or running in progress.
			if (Control.ModifierKeys != Keys.None || Math.Abs(dragRect.Width) <= 0 ||
				setting.bStartMapping || setting.runState == RunState.Running || setting.runState == RunState.RunningCapturing)
				return;
			if (BeforeZoomEvent != null)
			{
				bool bSuccess = false;
				BeforeZoomEvent(ref bSuccess);
			}
			if (mainPane != null && mainPane.ZoomSelRect != null && !isPreZoom)
				SetUIGraphAxis();
		}

		/// <summary>
		/// Right click drops the selection; middle click zooms to it under the same conditions as a
		/// double-click.
		/// </summary>
		private void UIGraph_MouseDown(object sender, MouseEventArgs e)
		{
			isZoomScope = true;
			GlobalSetting setting = GlobalSetting.GetSettings();
			if (e.Button == MouseButtons.Right)
			{
				mainPane.ZoomSelRect = null;
				Invalidate();
			}
			else if (e.Button == MouseButtons.Middle)
			{
				if (Control.ModifierKeys == Keys.None && Math.Abs(dragRect.Width) > 0 &&
					!setting.bStartMapping && setting.runState != RunState.Running && setting.runState != RunState.RunningCapturing)
				{
					if (BeforeZoomEvent != null)
					{
						bool bSuccess = false;
						BeforeZoomEvent(ref bSuccess);
					}
					if (mainPane != null && mainPane.ZoomSelRect != null && !isPreZoom)
						SetUIGraphAxis();
				}
			}
			// { only when mouse down in axis rect, the zoom can be produce
			isZoom = false;
			UIGraphPane graphPane = mainPane;
			if (graphPane != null)
			{
				// The press point's y is forced just inside the top of the axis area, so any press
				// whose x falls within the axis area starts a drag box.
				int DRAG_MARGIN = (int)graphPane.AxisRect.Top + 1;
				Point thePoint = new Point(e.X, DRAG_MARGIN);
				if (graphPane.AxisRect.Contains(thePoint))
				{
					isZoom = true;
					dragRect = new Rectangle(((Control)sender).PointToScreen(new Point(e.X, DRAG_MARGIN)), new Size(1, 1));
				}
			}
			// }
		}
		/// <summary>
		/// Ctrl or Shift plus the wheel zooms around the pointer; without a modifier the wheel
		/// scrolls the time axis by one step.
		/// </summary>
		public void UIGraph_MouseWheel(object sender, MouseEventArgs e)
		{
			// Zooming in Mouse wheel
			if (!isEnableZoom) return;

			if ((Control.ModifierKeys == Keys.Control) ||
				(Control.ModifierKeys == Keys.Shift))
			{
				if (GlobalSetting.GetSettings().bStartMapping) return;
				isPreZoom = true;
				this.Focus();
				UIGraphPane graphPane = mainPane;
				if (graphPane != null)
				{
					if (e.Delta != 0)
					{
						if (BeforeZoomEvent != null)
						{
							bool bSuccess = false;
							BeforeZoomEvent(ref bSuccess);
						}
						// Converts the pointer to axis values, so each zoom keeps the point under
						// the pointer fixed.
						PointF pt = new PointF(e.X,e.Y);
						double tx, yps, yps1, yps2;
						graphPane.TranslateSelScale(pt, out tx, out yps, out yps1, out yps2);
						ResetScale(graphPane.XTimeAxis, e.Delta, tx);
						// Shift zooms only time; Ctrl zooms time and all three y axes.
						if (Control.ModifierKeys == Keys.Control)
						{
							ResetScale(graphPane.YPowerAxis, e.Delta, yps);
							ResetScale(graphPane.YCurrentAxis, e.Delta, yps1);
							ResetScale(graphPane.YVoltageAxis, e.Delta, yps2);
						}
						Graphics g = CreateGraphics();
						graphPane.AdjustScale(g);
						if (ZoomInSelEvent != null) ZoomInSelEvent(this);
						g.Dispose();
						Refresh();
					}
				}
			}
			else
			{
				int iScrollPos = ScrollBar.Value;
				int iOffset = 10;
				if ((xMaxScrollStep - xMinScrollStep) / 100 >= (MainPane.XTimeAxis.EndPoint - MainPane.XTimeAxis.StartPoint))
					iOffset = 1;
				if (e.Delta < 0 && iScrollPos <= scrollRange)
					iScrollPos += iOffset;
				else if (e.Delta > 0 && iScrollPos >= 0)
					iScrollPos -= iOffset;
				// Negative delta, wheel toward the user, moves the view later in time.
				ScrollProcess(MainPane.XTimeAxis, e.Delta);
			}
		}

		/// <summary>
		/// Searches the form's unit, tick size and tick count combo boxes for the shortest time
		/// span that still covers the selected width, preferring more ticks on a tie. The left edge
		/// is snapped down to a tick multiple as the new offset. Returns false without a selection
		/// or without the main form.
		/// </summary>
		bool OptimizeZoomedXAxisSettings(ref int bestUnitIndex, ref int bestNumTicksIndex, ref int bestTickSizeIndex, ref double bestOffset)
		{
			if (mainPane.ZoomSelRect == null || FormPowerTool.instance == null)
				return false;
			// Factors are indexed by the unit combo's SelectedIndex; candidates are tried in the
			// order 2, 1, 0, 3, 4, so the unit combo must hold at most five items.
			double[] units = { 1, 1000, 1e6, 1f/60f, 1f/3600f };
			int[] unitIndices = { 2, 1, 0, 3, 4 };
			double bestSpan = double.MaxValue;
			bestUnitIndex = -1;
			bestNumTicksIndex = -1;
			bestTickSizeIndex = -1;
			bestOffset = 0;
			RectangleF sel = mainPane.ZoomSelRect.RectPwr;
			// The selection's edges are divided by the factor of the unit currently selected.
			double left = sel.Left / units[FormPowerTool.instance.comboBUnitTime.SelectedIndex];
			double width = sel.Right / units[FormPowerTool.instance.comboBUnitTime.SelectedIndex] - left;
			for (int iUnit = 0; iUnit < FormPowerTool.instance.comboBUnitTime.Items.Count; ++iUnit)
			{
				int unitIndex = unitIndices[iUnit];
				double scaling = 1.0 / units[unitIndex];
				for (int tickSizeIndex = 0; tickSizeIndex < FormPowerTool.instance.comboBTickSizeTime.Items.Count; ++tickSizeIndex)
				{
					int tickSize = int.Parse(FormPowerTool.instance.comboBTickSizeTime.Items[tickSizeIndex].ToString());
					for (int numTicksIndex = 0; numTicksIndex < FormPowerTool.instance.comboBNumTicksTime.Items.Count; ++numTicksIndex)
					{
						int numTicks = int.Parse(FormPowerTool.instance.comboBNumTicksTime.Items[numTicksIndex].ToString());
						double span = scaling * tickSize * numTicks;
						// Example with scaling 1: for width 3.5, tick size 1 with 4 ticks spans 4
						// and qualifies, while 3 ticks spans 3 and is skipped.
						if (span < width)
							continue;
						if (span < bestSpan || span == bestSpan && numTicksIndex > bestNumTicksIndex )
						{
							bestSpan = span;
							bestUnitIndex = unitIndex;
							bestNumTicksIndex = numTicksIndex;
							bestTickSizeIndex = tickSizeIndex;
						}
					}
				}
			}
			if (bestUnitIndex >= 0 && bestNumTicksIndex >= 0 && bestTickSizeIndex >= 0)
			{
				double modelUnits = units[bestUnitIndex];
				int tickSize = int.Parse(FormPowerTool.instance.comboBTickSizeTime.Items[bestTickSizeIndex].ToString());
				// The left edge is truncated to whole ticks, e.g. left 12.3 with tick size 2 gives
				// 6 grids and offset 12.
				int grids = (int)((left * modelUnits)/tickSize);
				bestOffset = tickSize * grids;
			}
			return bestOffset >= 0 && bestUnitIndex >= 0 && bestNumTicksIndex >= 0 && bestTickSizeIndex >= 0;
		}
		// 07/28/2009 09/11/09
		private void SetUIGraphAxis()
		{
			double spanZoomSel = Math.Abs(mainPane.XTimeAxis.EndPoint -
				mainPane.XTimeAxis.StartPoint);
			// remove the lasted dragRect
			ControlPaint.DrawReversibleFrame(dragRect, BackColor, FrameStyle.Dashed);

			// The state before the first zoom is saved once; nested zooms keep it, so Escape
			// returns to the original view.
			if (mainPane != null && !mainPane.IsZoomIn)
			{
				mainPane.ZoomingSave = new ZoomingSave(mainPane, FormPowerTool.instance);
				// Is this the first time to zoom in?
				mainPane.IsZoomIn = true;
			}

			int unitIndex = -1;
			int numTicksIndex = -1;
			int tickSizeIndex = -1;
			double offset = 0.0;
			// The combo boxes are set while mappingEvent is false. The time axis moves to the
			// offset with its span kept, then mappingEvent is restored and the form's mapping
			// event is signalled.
			if (OptimizeZoomedXAxisSettings(ref unitIndex, ref numTicksIndex, ref tickSizeIndex, ref offset))
			{
				FormPowerTool ft = FormPowerTool.instance;
				ft.mappingEvent = false;
				ft.comboBUnitTime.SelectedIndex = unitIndex;
				ft.comboBNumTicksTime.SelectedIndex = numTicksIndex;
				ft.comboBTickSizeTime.SelectedIndex = tickSizeIndex;
				ft.textBOffsetTime.Text = offset.ToString(CultureInfo.InvariantCulture);
				double span = mainPane.XTimeAxis.EndPoint - mainPane.XTimeAxis.StartPoint;
				mainPane.XTimeAxis.StartPoint = offset;
				mainPane.XTimeAxis.EndPoint = offset + span;
				ft.mappingEvent = true;
				Win32.SetEvent(ft.hEventStartMapping);
			}

			// show it in this UIGraph control
			Graphics g = CreateGraphics();
			mainPane.AdjustScale(g);
			// A visible cursor whose time falls outside the new range is pinned to the nearer axis
			// edge; otherwise it moves to its time.
			if (cursorRed.Visible) {
				if (redTime < mainPane.XTimeAxis.StartPoint) {
					NewCursorPos(
						cursorRed,
						(int)mainPane.XTimeAxis.MinPixel - cursorRed.Width/2);
				} else if (redTime > mainPane.XTimeAxis.EndPoint) {
					NewCursorPos(
						cursorRed,
						(int)mainPane.XTimeAxis.MaxPixel - cursorRed.Width/2);
				} else {
					NewCursorPos(
						cursorRed,
						XFromTime(redTime));
				}
			}
			if (cursorBlue.Visible) {
				if (blueTime < mainPane.XTimeAxis.StartPoint) {
					NewCursorPos(
						cursorBlue,
						(int)mainPane.XTimeAxis.MinPixel - cursorBlue.Width/2);
				} else if (blueTime > mainPane.XTimeAxis.EndPoint) {
					NewCursorPos(
						cursorBlue,
						(int)mainPane.XTimeAxis.MaxPixel - cursorBlue.Width/2);
				} else {
					NewCursorPos(
						cursorBlue,
						XFromTime(blueTime));
				}
			}
			if (ZoomInSelEvent != null) ZoomInSelEvent(this);
			g.Dispose();
			Refresh();
		}
		/// <summary>
		/// Zooms all the way out: restores the saved view and signals the mapping event; does
		/// nothing when no zoom is active.
		/// </summary>
		private void ZoomInSelc()
		{
			if (mainPane != null && mainPane.IsZoomIn)
			{
				// zoom out
				// restore origin axis
				if (mainPane.ZoomingSave != null)
				{
					mainPane.ZoomingSave.GetZoomingState(mainPane, FormPowerTool.instance);
					// The restore turns the change events off, so the data of the restored view
					// is mapped here, as SetUIGraphAxis does after a zoom in.
					Win32.SetEvent(FormPowerTool.instance.hEventStartMapping);
				}
				if (ZoomInSelEvent != null) ZoomInSelEvent(this);
				mainPane.IsZoomIn = false;
				Refresh();
			}
		}
		/// <summary>
		/// Narrows the span by 10% for positive delta and widens it by 10% otherwise, keeping
		/// centerVal at the same fraction z of the axis. For example, 0..100 around 25 zooming in
		/// gives 2.5..92.5.
		/// </summary>
		private void ResetScale(AxisBase axis, int delta, double centerVal)
		{
			GlobalSetting psValue = GlobalSetting.GetSettings();
			float d = psValue.RangeOfMinTime;
			if (axis.Genre == AxisType.Time)
			{
				// Zooming in stops once the time span is below the configured minimum, and each
				// value axis stops below 0.001.
				if ( axis.EndPoint - axis.StartPoint < d && delta > 0 ||
					axis.EndPoint > Int64.MaxValue && delta < 0)
					return;
			}
			if ((axis.Genre == AxisType.Power) &&
				(axis.EndPoint - axis.StartPoint < 0.001) && (delta > 0))
				return;
			if ((axis.Genre == AxisType.Current) &&
				(axis.EndPoint - axis.StartPoint < 0.001) && (delta > 0))
				return;
			if ((axis.Genre == AxisType.Voltage) &&
				(axis.EndPoint - axis.StartPoint < 0.001) && (delta > 0))
				return;
			double oldX = axis.StartPoint;
			double range = ((axis.EndPoint - axis.StartPoint) *
				(1 + ((delta < 0) ? 1 : -1) * 0.1)) / 2;
			double z = (centerVal - axis.StartPoint) /
				(axis.EndPoint - axis.StartPoint);
			axis.StartPoint = centerVal - 2 * range * z;
			axis.EndPoint = centerVal + 2 * range * (1 - z);


			if (axis.Genre == AxisType.Time)
			{
				// A time axis pushed below zero is shifted right to start at 0, keeping its span.
				if (axis.StartPoint < 0)
				{
					axis.EndPoint = axis.EndPoint - axis.StartPoint;
					axis.StartPoint = axis.StartPoint - axis.StartPoint;
				}
				// If the span falls below the minimum, the old start is kept and the span is set
				// to exactly the minimum.
				if (axis.EndPoint - axis.StartPoint < d)
				{
					axis.StartPoint = oldX;
					axis.EndPoint = axis.StartPoint + d;
				}
				if (axis.EndPoint >= Int64.MaxValue) axis.EndPoint =
														 Int64.MaxValue;
				// The end is capped at the data's maximum time, which can shorten the span.
				if (axis.EndPoint >= xMaxScrollStep) axis.EndPoint =
														 xMaxScrollStep;
			}

			if (axis.Genre == AxisType.Power)
			{
				// Each value axis is clamped to its configured min and max scale, multiplied by
				// the axis's integer unit.
				if (axis.StartPoint <=
					(psValue.MINSCALE_OF_POWERAXIS * (int)axis.UnitSort))
				{
					axis.StartPoint =
						psValue.MINSCALE_OF_POWERAXIS * (int)axis.UnitSort;
				}
				if (axis.EndPoint >=
					(psValue.MAXSCALE_OF_POWERAXIS *
						(int)axis.UnitSort))
				{
					axis.EndPoint =
						psValue.MAXSCALE_OF_POWERAXIS * (int)axis.UnitSort;
				}

			}
			if (axis.Genre == AxisType.Current)
			{
				if (axis.StartPoint <=
					(psValue.MINSCALE_OF_CURRENTAXIS * (int)axis.UnitSort))
				{
					axis.StartPoint =
						psValue.MINSCALE_OF_CURRENTAXIS * (int)axis.UnitSort;
				}
				if (axis.EndPoint >=
					(psValue.MAXSCALE_OF_CURRENTAXIS *
						(int)axis.UnitSort))
				{
					axis.EndPoint =
						psValue.MAXSCALE_OF_CURRENTAXIS * (int)axis.UnitSort;
				}
			}
			if (axis.Genre == AxisType.Voltage)
			{
				if (axis.StartPoint <=
					(psValue.MINSCALE_OF_VOLTAGEAXIS * (int)axis.UnitSort))
				{
					axis.StartPoint =
						psValue.MINSCALE_OF_VOLTAGEAXIS * (int)axis.UnitSort;
				}
				if (axis.EndPoint >=
					(psValue.MAXSCALE_OF_VOLTAGEAXIS *
						(int)axis.UnitSort))
				{
					axis.EndPoint =
						psValue.MAXSCALE_OF_VOLTAGEAXIS * (int)axis.UnitSort;
				}
			}
		}
		#endregion
		/// <summary>
		/// Shows a hand while Ctrl or Shift is held, and a crosshair otherwise when zoom is
		/// enabled.
		/// </summary>
		private void SetCursor(Point ptMouse)
		{
			UIGraphPane graphPane = mainPane;
			if (Control.ModifierKeys == Keys.Shift ||
				Control.ModifierKeys == Keys.Control)
			{
				if (graphPane != null)
				{
					System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Hand;
					return;
				}
			}
			if (isEnableZoom)
			{
				if (graphPane != null || isZoom)
					System.Windows.Forms.Cursor.Current = System.Windows.Forms.Cursors.Cross;
			}
		}
		#region Zoom

		private void UIGraph_MouseUp(object sender, MouseEventArgs e)
		{
			if (!isZoomScope)
			{
				isZoomScope = false;
				return;
			}

			GlobalSetting setting = GlobalSetting.GetSettings();
			if (mainPane != null && isZoom && e.Button == MouseButtons.Left && !setting.bStartMapping)
			{
				Point point = new Point(e.X, e.Y);
				Point dropPosition = ((Control)sender).PointToScreen(point);
				// A selection needs more than 4 pixels of movement in both directions; smaller
				// drags count as clicks.
				if (Math.Abs(dropPosition.X - dragRect.X) > 4 && Math.Abs(dropPosition.Y - dragRect.Y) > 4)

				{
					// zoom in
					float x = e.X < mainPane.AxisRect.Left ? mainPane.AxisRect.Left :
							  (e.X > mainPane.AxisRect.Right ? mainPane.AxisRect.Right : e.X);
					float y = e.Y < mainPane.AxisRect.Top ? mainPane.AxisRect.Top :
							  (e.Y > mainPane.AxisRect.Bottom ? mainPane.AxisRect.Bottom : e.Y);
					// The end point is clamped into the axis area and given the bottom edge, while
					// the start gets the top edge, so the box always spans the full height of
					// every y axis.
					PointF ptEnd = new PointF(x, mainPane.AxisRect.Bottom);
					PointF ptStart = ((PointF)((Control)sender).PointToClient(dragRect.Location));
					ptStart.Y = mainPane.AxisRect.Top;
					double origXmin, origYPwrMin, origYCurMin, origYVolMin;
					double origXmax, origYPwrMax, origYCurMax, origYVolMax;
					mainPane.TranslateSelScale(ptStart,
						out origXmin, out origYPwrMin, out origYCurMin, out origYVolMin);
					mainPane.TranslateSelScale(ptEnd,
						out origXmax, out origYPwrMax, out origYCurMax, out origYVolMax);
					// Reports the selection without zooming; the zoom itself happens on a
					// double-click or middle click.
					if (RectSelectedEvent != null) RectSelectedEvent(origXmin, origXmax,
						 origYPwrMin, origYPwrMax, origYCurMin, origYCurMax, origYVolMin, origYVolMax);
				}
				isZoomScope = false;
			}
			isZoom = false;
			System.Windows.Forms.Cursor.Current = Cursors.Default;
		}

		/// <summary>
		/// Updates the pointer shape and, during a left drag, redraws the dashed box.
		/// </summary>
		private void UIGraph_MouseMove(object sender, MouseEventArgs e)
		{
			Point ptMouse = new Point(e.X, e.Y);
			SetCursor(ptMouse);		// added 9/14/09
									// Zooming in rectangle
			if (isZoom && e.Button == MouseButtons.Left)
			{
				Point dropPosition = ((Control)sender).PointToScreen(ptMouse);
				if (Math.Abs(dropPosition.X - dragRect.X) > 4 && Math.Abs(dropPosition.Y - dragRect.Y) > 4)
				{

					// Drawing the reversible frame a second time erases it, so the old box is
					// removed before its size changes and redrawn afterwards.
					ControlPaint.DrawReversibleFrame(dragRect, BackColor, FrameStyle.Dashed);
					// The width only follows the pointer while it is inside the time axis pixels,
					// so the box stops at the last position inside.
					if (ptMouse.X < mainPane.XTimeAxis.MaxPixel &&		// Scroll zoom box no longer bleeding into Axes
						ptMouse.X > mainPane.XTimeAxis.MinPixel)
					{
						dragRect.Width = dropPosition.X - dragRect.X;
					}
					if (ptMouse.Y < MainPane.YPowerAxis.MaxPixel &&		// zoom box spans the full axis height
						ptMouse.Y > MainPane.YPowerAxis.MinPixel)
					{
						dragRect.Height = (int)(MainPane.YPowerAxis.MaxPixel - MainPane.YPowerAxis.MinPixel);
					}
					ControlPaint.DrawReversibleFrame(dragRect, BackColor, FrameStyle.Dashed);
				}
			}
		}

		private void UIGraph_KeyUp(object sender, KeyEventArgs e)
		{
			SetCursor(this.PointToClient(Control.MousePosition));
			if (e.KeyCode == Keys.ControlKey || e.KeyCode == Keys.ShiftKey)
			{
				// Releasing Ctrl or Shift after a wheel zoom raises BeginZoomEvent once for the
				// whole series of wheel steps.
				if (isPreZoom)
				{
					isPreZoom = false;
					if (BeginZoomEvent != null) BeginZoomEvent();
				}
			}
		}

		/// <summary>
		/// Escape zooms out fully unless mapping is in progress, and cancels any drag.
		/// </summary>
		public void UIGraph_KeyDown(object sender, KeyEventArgs e)
		{
			// Set cursors looks.
			SetCursor(this.PointToClient(Control.MousePosition));

			// Zooming out
			if (!GlobalSetting.GetSettings().bStartMapping && e.KeyCode == Keys.Escape)
			{
				ZoomInSelc();
				isZoom = false;
			}
		}
		#endregion

		#region event of back-scrollBar
		/// <summary>
		/// Maps the bar position to a view start in xMinScrollStep..xMaxScrollStep minus the span.
		/// For example, limits 0..100 with span 20 give rangeMax 80, so position 250 shows 20..40.
		/// The result is clamped to the limits and to zero.
		/// </summary>
		private void hScrollBar_Scroll(object sender, ScrollEventArgs e)
		{
			bool bProcess = GlobalSetting.GetSettings().bStartMapping;
			if (bProcess) return;

			int newVal = e.NewValue,
				refresh = (e.Type == ScrollEventType.EndScroll) ? 1 : 0;
				double range = (double)
					mainPane.XTimeAxis.EndPoint -
					mainPane.XTimeAxis.StartPoint;
				double rangeMax = (double)xMaxScrollStep - range;
				double startPoint = xMinScrollStep + (double)newVal *
					((double)rangeMax - (double)xMinScrollStep) / 1000d;
			if (startPoint < xMinScrollStep)
				startPoint = xMinScrollStep;
			if ((double)startPoint + range > xMaxScrollStep)
			{
				startPoint = (double)xMaxScrollStep - range;
			}
			if (startPoint < 0)
			{
				startPoint = 0;
			}
			MainPane.XTimeAxis.StartPoint = startPoint;
			MainPane.XTimeAxis.EndPoint = startPoint + range;
			// The flag is true only for EndScroll, so listeners can defer heavy refreshes until
			// the drag ends.
			HScrollEvent(this, (refresh == 0) ? false : true);
			Invalidate();
		}

		/// <summary>
		/// Inverse of the scroll handler: the thumb position is the view start's fraction of the
		/// scrollable range. Start 20 with limits 0 and rangeMax 80 gives 250.
		/// </summary>
		private void SetScrollProperty(System.Windows.Forms.ScrollBar scrollBar,
			AxisBase axis, double minScrollStep, double maxScrollStep)
		{
			int iValue = 0;
			double rangeMax = (double)maxScrollStep -
				((double)axis.EndPoint - (double)axis.StartPoint);
			// When the view already covers all scrollable time, the bar is disabled and collapsed
			// to 0.
			if (minScrollStep >= rangeMax)
			{
				scrollBar.Enabled = false;
				scrollBar.Value = 0;
				scrollBar.Minimum = 0;
				scrollBar.Maximum = 0;
				return;
			}
			scrollBar.Enabled = true;
			scrollBar.Minimum = 0;
			// WinForms caps Value at Maximum minus LargeChange plus 1, so this makes
			// 0..scrollRange fully reachable.
			scrollBar.Maximum = scrollRange + scrollBar.LargeChange - 1;
			// get the percent of slider ex 0..1000
			iValue = (int)(((double)((double)axis.StartPoint - minScrollStep) /
				(rangeMax - minScrollStep) * 1000d) + 0.5);
			if (iValue < 0) iValue = 0;
			else if (iValue > scrollRange) iValue = scrollRange;
			// Value axes scroll in reverse, so their position is mirrored.
			if (axis.Genre != AxisType.Time)
				iValue = scrollRange - iValue;
			scrollBar.Value = iValue;
		}

		/// <summary>
		/// Shifts the time axis by one StepValue, forward for a negative wheel delta, keeping the
		/// span and staying inside the scroll limits.
		/// </summary>
		private void ScrollProcess(AxisBase axis, int increasement)
		{
			bool bProcess = GlobalSetting.GetSettings().bStartMapping;
			if (bProcess) return;

				double oldrang = ((double)axis.EndPoint -
					(double)axis.StartPoint);
				double startPoint = axis.StepValue * ((increasement < 0) ? 1 : -1)
									+ (double)axis.StartPoint;
				if ((double)startPoint + oldrang > xMaxScrollStep)
					startPoint = (double)xMaxScrollStep - oldrang;
				if (startPoint < xMinScrollStep)
					startPoint = xMinScrollStep;
				axis.StartPoint = startPoint;
				axis.EndPoint = startPoint + oldrang;
				HScrollEvent(this, true);
				Invalidate();
		}
		#endregion

		private void ScrollBar_MouseWheel(object sender, MouseEventArgs e)
		{
			if (ScrollBar.Focused)
			{
				// Disabling the bar makes it give up focus, so later wheel events reach the
				// graph's own handler.
				ScrollBar.Enabled = false;
				// refresh for get mousewheel to UIGraph
				this.Focus();
				ScrollBar.Enabled = true;
			}
		}
	}
}
