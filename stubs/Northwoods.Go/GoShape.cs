// Stand-in for GoDiagram's shapes (GoShape, GoRectangle, GoRoundedRectangle, GoEllipse, GoDrawing,
// GoFigure) and GoText: outline and fill drawn in the object's bounds.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace Northwoods.Go
{
    public class GoShape : GoObject
    {
        Pen _pen = new Pen(Color.Black, 1);
        Brush _brush;

        public Pen Pen
        {
            get { return _pen; }
            set
            {
                _pen = value;
                InvalidateViews();
            }
        }

        public Color PenColor
        {
            get { return _pen?.Color ?? Color.Empty; }
            set { Pen = value.IsEmpty ? null : new Pen(value, PenWidth); }
        }

        /// <summary>0 draws a hairline.</summary>
        public float PenWidth
        {
            get { return _pen?.Width ?? 0; }
            set { Pen = new Pen(_pen?.Color ?? Color.Black, value); }
        }

        public Brush Brush
        {
            get { return _brush; }
            set
            {
                _brush = value;
                InvalidateViews();
            }
        }

        public Color BrushColor
        {
            get { return (_brush as SolidBrush)?.Color ?? Color.Empty; }
            set { Brush = value.IsEmpty ? null : new SolidBrush(value); }
        }

        public override void Paint(Graphics g, GoView view)
        {
            RectangleF b = Bounds;
            if (Brush != null)
                g.FillRectangle(Brush, b);
            if (Pen != null)
                g.DrawRectangle(Pen, b.X, b.Y, b.Width, b.Height);
        }

        public static void DrawEllipse(Graphics g, GoView view, Pen pen, Brush brush, float x, float y, float width, float height)
        {
            if (brush != null)
                g.FillEllipse(brush, x, y, width, height);
            if (pen != null)
                g.DrawEllipse(pen, x, y, width, height);
        }

        internal static void DrawPath(Graphics g, Pen pen, Brush brush, GraphicsPath path)
        {
            if (brush != null)
                g.FillPath(brush, path);
            if (pen != null)
                g.DrawPath(pen, path);
        }
    }

    public class GoRectangle : GoShape
    {
    }

    public class GoRoundedRectangle : GoRectangle
    {
        public SizeF Corner { get; set; } = new SizeF(10, 10);

        public override void Paint(Graphics g, GoView view)
        {
            RectangleF b = Bounds;
            float w = Math.Min(Corner.Width * 2, b.Width);
            float h = Math.Min(Corner.Height * 2, b.Height);
            if (w <= 0 || h <= 0)
            {
                base.Paint(g, view);
                return;
            }
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddArc(b.X, b.Y, w, h, 180, 90);
                path.AddArc(b.Right - w, b.Y, w, h, 270, 90);
                path.AddArc(b.Right - w, b.Bottom - h, w, h, 0, 90);
                path.AddArc(b.X, b.Bottom - h, w, h, 90, 90);
                path.CloseFigure();
                DrawPath(g, Pen, Brush, path);
            }
        }
    }

    public class GoEllipse : GoShape
    {
        public override void Paint(Graphics g, GoView view)
        {
            RectangleF b = Bounds;
            DrawEllipse(g, view, Pen, Brush, b.X, b.Y, b.Width, b.Height);
        }
    }

    public enum GoFigure
    {
        Lightning
    }

    /// <summary>A predefined figure scaled into the bounds.</summary>
    public class GoDrawing : GoShape
    {
        // Outline of the figure in a unit square.
        static readonly PointF[] LightningOutline =
        {
            new PointF(0.55f, 0f), new PointF(0.15f, 0.55f), new PointF(0.45f, 0.55f), new PointF(0.3f, 1f),
            new PointF(0.85f, 0.4f), new PointF(0.55f, 0.4f), new PointF(0.75f, 0f)
        };

        /// <summary>Lightning is the only figure, so its outline is always drawn.</summary>
        public GoDrawing(GoFigure figure)
        {
        }

        public override void Paint(Graphics g, GoView view)
        {
            RectangleF b = Bounds;
            PointF[] unit = LightningOutline;
            PointF[] pts = new PointF[unit.Length];
            for (int i = 0; i < unit.Length; i++)
                pts[i] = new PointF(b.X + unit[i].X * b.Width, b.Y + unit[i].Y * b.Height);
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddPolygon(pts);
                DrawPath(g, Pen, Brush, path);
            }
        }
    }

    /// <summary>A line of text; its size follows the text.</summary>
    public class GoText : GoObject
    {
        /// <summary>
        /// Every text here is drawn and measured in this one 8-point sans-serif font, with no
        /// per-object choice; the library's GoText lets each text object set its own font family
        /// and size.
        /// </summary>
        static readonly Font TextFont = new Font(FontFamily.GenericSansSerif, 8);
        string _text;

        public Color TextColor { get; set; } = Color.Black;

        public string Text
        {
            get { return _text; }
            set
            {
                _text = value;
                using (Bitmap bmp = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    Size = g.MeasureString(value ?? "", TextFont);
                }
                InvalidateViews();
            }
        }

        public override void Paint(Graphics g, GoView view)
        {
            if (string.IsNullOrEmpty(_text))
                return;
            using (SolidBrush brush = new SolidBrush(TextColor))
                g.DrawString(_text, TextFont, brush, Bounds.Location);
        }
    }
}
