// Stand-in for GoDiagram's GoGrid: the background grid of a view and its snapping.
using System;
using System.Drawing;

namespace Northwoods.Go
{
    public class GoGrid
    {
        GoViewGridStyle _style = GoViewGridStyle.None;
        PointF _origin;
        SizeF _cellSize = new SizeF(50, 50);

        /// <summary>The view that shows the grid; a change of Style, Origin or CellSize repaints it.</summary>
        internal GoView View { get; set; }
        public GoViewGridStyle Style { get => _style; set { _style = value; View?.Invalidate(); } }
        public GoViewSnapStyle SnapDrag { get; set; } = GoViewSnapStyle.None;
        public PointF Origin { get => _origin; set { _origin = value; View?.Invalidate(); } }
        public SizeF CellSize { get => _cellSize; set { _cellSize = value; View?.Invalidate(); } }

        public PointF FindNearestGridPoint(PointF p, GoObject obj)
        {
            var c = CellSize;
            if (c.Width <= 0 || c.Height <= 0)
                return p;
            return new PointF(Origin.X + (float)Math.Round((p.X - Origin.X) / c.Width) * c.Width,
                              Origin.Y + (float)Math.Round((p.Y - Origin.Y) / c.Height) * c.Height);
        }

        internal void Paint(Graphics g, RectangleF clip, float scale)
        {
            var c = CellSize;
            // Cells smaller than 3 pixels would fill the view with dots.
            if (Style == GoViewGridStyle.None || c.Width * scale < 3 || c.Height * scale < 3)
                return;
            float x0 = Origin.X + (float)Math.Floor((clip.Left - Origin.X) / c.Width) * c.Width;
            float y0 = Origin.Y + (float)Math.Floor((clip.Top - Origin.Y) / c.Height) * c.Height;
            // In this stub every grid is drawn with this fixed gray hairline pen, unlike
            // GoDiagram's GoGrid, whose line color, width and dash style are settable properties.
            using (var pen = new Pen(Color.Gray, 0))
            {
                if (Style == GoViewGridStyle.Line)
                {
                    for (float x = x0; x <= clip.Right; x += c.Width)
                        g.DrawLine(pen, x, clip.Top, x, clip.Bottom);
                    for (float y = y0; y <= clip.Bottom; y += c.Height)
                        g.DrawLine(pen, clip.Left, y, clip.Right, y);
                    return;
                }
                float d = (Style == GoViewGridStyle.Cross ? 3 : 0.5f) / scale;
                for (float x = x0; x <= clip.Right; x += c.Width)
                    for (float y = y0; y <= clip.Bottom; y += c.Height)
                    {
                        g.DrawLine(pen, x - d, y, x + d, y);
                        g.DrawLine(pen, x, y - d, x, y + d);
                    }
            }
        }
    }
}
