/*
 * Lets the user move a control by dragging it, or resize it by dragging within Edge pixels of its
 * right or bottom edge. Mouse down records the grab point, the size and which edges are held.
 * Mouse move with the left button then resizes or moves the control. The grab state is static, so
 * every control passed to Init shares it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ControlManager
{
    /// <summary>
    /// Lets the user drag a control to move it, or drag near its right or bottom edge to resize it.
    /// </summary>
    static class ControlMoverOrResizer
    {
        private const int Edge = 6;
        private static Point _start;
        private static Size _size;
        private static bool _resizeX, _resizeY;

        public static void Init(Control control)
        {
            control.MouseDown += (sender, e) =>
            {
                _start = e.Location;
                _size = control.Size;
                _resizeX = e.X >= control.Width - Edge;
                _resizeY = e.Y >= control.Height - Edge;
            };
            control.MouseMove += (sender, e) =>
            {
                if (e.Button != MouseButtons.Left)
                {
                    bool x = e.X >= control.Width - Edge, y = e.Y >= control.Height - Edge;
                    control.Cursor = (x && y) ? Cursors.SizeNWSE : x ? Cursors.SizeWE : y ? Cursors.SizeNS : Cursors.Default;
                }
                else if (_resizeX || _resizeY)
                {
                    // Size grows by the pointer's travel since the grab and never drops below
                    // Edge: a 100-wide control grabbed at x 98 and dragged to x 40 becomes 42
                    // wide.
                    control.Size = new Size(_resizeX ? System.Math.Max(Edge, _size.Width + e.X - _start.X) : _size.Width,
                                            _resizeY ? System.Math.Max(Edge, _size.Height + e.Y - _start.Y) : _size.Height);
                }
                else
                {
                    control.Location = new Point(control.Left + e.X - _start.X, control.Top + e.Y - _start.Y);
                }
            };
        }
    }
}
