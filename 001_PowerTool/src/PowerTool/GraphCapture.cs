using System;
using System.Drawing;

namespace PowerTool
{
    /// <summary>
    /// Copies a rectangle of the screen into a bitmap, for putting a window area on the
    /// clipboard.
    /// </summary>
    public static class GraphCapture
    {
        /// <summary>
        /// Captures width x height pixels whose top left corner is at screen point (x, y). The
        /// bitmap takes its resolution from graphics, the surface of the captured window.
        /// </summary>
        public static Bitmap Capture(Graphics graphics, int x, int y, int width, int height, IntPtr handle)
        {
            Bitmap bitmap = new Bitmap(width, height, graphics);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.CopyFromScreen(x, y, 0, 0, new Size(width, height));
            }
            return bitmap;
        }
    }
}
