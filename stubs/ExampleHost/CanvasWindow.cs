// Part of the example host program (a stand-in for Grasshopper): the window that shows the canvas.
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using Grasshopper.GUI.Canvas;

namespace ExampleHost
{
    /// <summary>
    /// Paints the canvas (wires, then objects) through GDI+ and shows the picture; clicks and
    /// double-clicks go to the attributes under the pointer. It is redrawn after each solve.
    /// </summary>
    public sealed class CanvasWindow : Form
    {
        private readonly GH_Canvas _canvas;
        private readonly Drawable _drawable = new Drawable();

        public CanvasWindow(GH_Canvas canvas)
        {
            _canvas = canvas;
            Title = "Grasshopper - " + canvas.Document.DisplayName;
            ClientSize = new Size(900, 600);
            Content = _drawable;

            _drawable.Paint += (s, e) => e.Graphics.DrawImage(Picture(), 0, 0);
            _drawable.MouseDown += (s, e) =>
            {
                _canvas.MouseDown(new System.Drawing.PointF(e.Location.X, e.Location.Y));
                _drawable.Invalidate();
            };
            _drawable.MouseDoubleClick += (s, e) =>
            {
                _canvas.MouseDoubleClick(new System.Drawing.PointF(e.Location.X, e.Location.Y));
                _drawable.Invalidate();
            };
            canvas.Document.SolutionEnd += (s, e) => Application.Instance.AsyncInvoke(_drawable.Invalidate);
        }

        private Bitmap Picture()
        {
            var size = _drawable.Size;
            using (var picture = new System.Drawing.Bitmap(System.Math.Max(size.Width, 1), System.Math.Max(size.Height, 1)))
            using (var stream = new MemoryStream())
            {
                using (var graphics = System.Drawing.Graphics.FromImage(picture))
                {
                    graphics.Clear(System.Drawing.Color.WhiteSmoke);
                    _canvas.Paint(graphics);
                }
                picture.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                return new Bitmap(stream);
            }
        }
    }
}
