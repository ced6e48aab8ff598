/*
 * Holds the look of one chart element (border pen, fill colour or text font) and draws it. The
 * font constructor builds a World-unit font at once. FontSize discards and rebuilds the font, and
 * DrawFont calls RebuildFont, which creates one only when none exists. DrawFont moves and rotates
 * the Graphics transform around the text anchor and then restores it, while Workaround measures
 * text with whatever font already exists.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PowerBox.UIGraph
{
    /// <summary>
    /// Summary description for BackDrop.
    /// </summary>
    [Serializable]
    public class BackDrop
    {
        private Color borderColor;// 坐标表边界线颜色
        /// <summary>
        /// Brush colour for DrawFont text and the border colour the font constructor sets.
        /// </summary>
        private Color DefaultColor = Color.Black;
        private Color fillColor = Color.White;// 坐标表填充颜色
        private float borderPenWidth;// 坐标表边界线宽
        private bool isBorderVisible;// 坐标是否显示边界
        private DashStyle borderDashStyle;// 边界线样式
        private PaintMethod paintMethod;// 填充类型
        private string fontFamily;// 字体
        private Font font;// 字体
        private bool fontIsBold;// 是否设置为粗体
        private float fontAngle;// 倾斜角度
        private float fontSize;// 字体大小
        private float fontScaledSize;//坐标表字体缩小后的大小

        public bool IsBorderVisible { set { isBorderVisible = value; } }
        public Color FillColor { set { fillColor = value; } }
        public float FontAngle { set { fontAngle = value; } }

        public float FontHeight
        {
            get
            {
                return font.Height;
            }
        }

        public float FontSize
        {
            get
            {
                return fontSize;
            }
            set
            {
                // RebuildFont only creates a font when none exists, so the existing font object
                // is dropped and rebuilt at the new size here. fontSize itself is updated.
                if (value != fontSize)
                {
                    font = null;
                    RebuildFont(value, ref font);
                }
                fontSize = value;
            }
        }

        /// <summary>
        /// Border-only style; the dash style stays at DashStyle's default, Solid.
        /// </summary>
        public BackDrop(bool isVisible, Color color, float penWidth)
        {
            borderColor = color;
            borderPenWidth = penWidth;
            isBorderVisible = isVisible;
        }

        /// <summary>
        /// A border is shown only when the colour is not Color.Empty.
        /// </summary>
        public BackDrop(Color color, float penWidth, DashStyle dash)
            : this(!color.IsEmpty, color, penWidth)
        {
            borderDashStyle = dash;
        }

        public BackDrop(Color color, PaintMethod sort)
        {
            fillColor = color;
            paintMethod = sort;
        }

        public BackDrop(string family, float size, bool isBold)
        {
            fontFamily = family;
            fontIsBold = isBold;
            fontSize = size;

            fontAngle = 0.0F;

            isBorderVisible = false;
            borderColor = DefaultColor;
            borderPenWidth = 1.0F;

            RebuildFont(fontSize, ref font);
        }

        /// <summary>
        /// Builds the font only when none exists, in GraphicsUnit.World so its size follows the
        /// Graphics transform; fontScaledSize records the size used.
        /// </summary>
        private void RebuildFont(float size, ref Font font)
        {
            if (font == null)
            {
                FontStyle style = FontStyle.Regular;
                style = fontIsBold ? FontStyle.Bold : style;
                fontScaledSize = size;
                font = new Font(fontFamily, fontScaledSize, style, GraphicsUnit.World);
            }
        }

        public void DrawBorder(Graphics g, RectangleF rect)
        {
            if (isBorderVisible)
            {
                using (Pen pen = new Pen(borderColor, borderPenWidth))
                {
                    pen.DashStyle = borderDashStyle;
                    g.DrawRectangle(pen, rect.X, rect.Y, rect.Width, rect.Height);
                }
            }
        }

        public void DrawFill(Graphics g, RectangleF rect)
        {
            if (paintMethod != PaintMethod.None)
            {
                Brush brush = new SolidBrush(fillColor);
                g.FillRectangle(brush, rect);
                brush.Dispose();
            }
        }

        /// <summary>
        /// Draws text anchored at (x, y) and rotated by -fontAngle; since the axes rotate the
        /// canvas by +90 or -90 and set fontAngle to match, their labels come out upright.
        /// Layout.Center centres the text vertically on y, any other layout puts its top at y, and
        /// it is always centred horizontally on x.
        /// </summary>
        public void DrawFont(Graphics g, string text, float x, float y, Layout layType, bool xAxis)
        {
            RebuildFont(FontSize, ref font);
            SizeF Size = g.MeasureString(text, font);
            Matrix oldMatrix = g.Transform;

            // For x-axis labels the anchor stays at least half the text width from 0, so the text
            // does not start left of 0.
            if (xAxis)
                x = Math.Max(x, Size.Width / 2.0F);

            // Prepended transforms act on the text first and in reverse order: shift by YY, rotate
            // about the anchor, then move to (x, y).
            g.TranslateTransform(x, y, MatrixOrder.Prepend);
            g.RotateTransform(-fontAngle, MatrixOrder.Prepend);

            float YY;
            if (layType == Layout.Center)
            {
                YY = -Size.Height / 2;
            }
            else
            {
                YY = 0.0F;
            }

            float XX = 0;

            g.TranslateTransform(XX, YY, MatrixOrder.Prepend);

            RectangleF rect = new RectangleF(-Size.Width / 2.0F, 0F, Size.Width, Size.Height);
            StringFormat format = new StringFormat();
            SolidBrush brush = new SolidBrush(DefaultColor);
            g.DrawString(text, font, brush, rect, format);

            g.Transform = oldMatrix;
        }

        public SizeF Workaround(Graphics g, string text)
        {
            // Measures with the existing font without rebuilding it, so it needs a font already
            // built by the font constructor, FontSize or DrawFont.
            return g.MeasureString(text, font);
        }
    }
}
