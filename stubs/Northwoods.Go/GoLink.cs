// Stand-in for GoDiagram's GoStroke, GoStrokeStyle, GoLink and GoLabeledLink: a polyline, the link
// stroke between two ports with its route, and the link group the application derives from.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace Northwoods.Go
{
    /// <summary>
    /// Only two styles exist in this stub, while the real GoStrokeStyle also offers others, such as
    /// Bezier.
    /// </summary>
    public enum GoStrokeStyle
    {
        Line,
        RoundedLine
    }

    public class GoStroke : GoShape
    {
        internal const int ChangedPoints = 1401;

        List<PointF> _points = new List<PointF>();
        bool _highlight;
        Color _highlightPenColor = Color.Black;
        float _highlightPenWidth = 3;

        public GoStrokeStyle Style { get; set; }

        public bool Highlight
        {
            get { return _highlight; }
            set
            {
                _highlight = value;
                InvalidateViews();
            }
        }

        public Color HighlightPenColor
        {
            get { return _highlightPenColor; }
            set
            {
                _highlightPenColor = value;
                InvalidateViews();
            }
        }

        public float HighlightPenWidth
        {
            get { return _highlightPenWidth; }
            set
            {
                _highlightPenWidth = value;
                InvalidateViews();
            }
        }

        /// <summary>Distance within which a point counts as on the stroke.</summary>
        public virtual float PickMargin => 3;

        /// <summary>Setting true recomputes the bounds from the points.</summary>
        protected bool InvalidBounds
        {
            set
            {
                if (value)
                    UpdateBounds();
            }
        }

        public int PointsCount => _points.Count;

        public PointF GetPoint(int i)
        {
            return _points[i];
        }

        public PointF[] CopyPointsArray()
        {
            return _points.ToArray();
        }

        public void SetPoints(PointF[] points)
        {
            PointF[] old = CopyPointsArray();
            _points = new List<PointF>(points ?? new PointF[0]);
            Changed(ChangedPoints, 0, old, NullRect, 0, CopyPointsArray(), NullRect);
            UpdateBounds();
        }

        public void SetPoint(int i, PointF p)
        {
            PointF[] pts = CopyPointsArray();
            pts[i] = p;
            SetPoints(pts);
        }

        public void InsertPoint(int i, PointF p)
        {
            List<PointF> pts = new List<PointF>(_points);
            pts.Insert(i, p);
            SetPoints(pts.ToArray());
        }

        public void RemovePoint(int i)
        {
            List<PointF> pts = new List<PointF>(_points);
            pts.RemoveAt(i);
            SetPoints(pts.ToArray());
        }

        /// <summary>Index i of the segment i..i+1 nearest to p, or -1 without segments.</summary>
        public int GetSegmentNearPoint(PointF p)
        {
            int best = -1;
            float bestDist = float.MaxValue;
            for (int i = 0; i + 1 < _points.Count; i++)
            {
                PointF q;
                NearestPointOnLine(_points[i], _points[i + 1], p, out q);
                float d = (q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>q is the point of segment a-b nearest to p; false when p's projection falls
        /// outside the segment or the segment has no length.</summary>
        public static bool NearestPointOnLine(PointF a, PointF b, PointF p, out PointF q)
        {
            float dx = b.X - a.X;
            float dy = b.Y - a.Y;
            float len2 = dx * dx + dy * dy;
            if (len2 == 0)
            {
                q = a;
                return false;
            }
            float t = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / len2;
            bool inside = t >= 0 && t <= 1;
            t = Math.Max(0, Math.Min(1, t));
            q = new PointF(a.X + t * dx, a.Y + t * dy);
            return inside;
        }

        /// <summary>Angle of (dx, dy) in degrees, clockwise from +X with Y down, in [0, 360).</summary>
        public static float GetAngle(float dx, float dy)
        {
            double a = Math.Atan2(dy, dx) * 180 / Math.PI;
            if (a < 0)
                a += 360;
            return a >= 360 ? 0 : (float)a;
        }

        protected override RectangleF ComputeBounds()
        {
            if (_points.Count == 0)
                return base.ComputeBounds();
            float minX = _points[0].X, minY = _points[0].Y, maxX = minX, maxY = minY;
            foreach (PointF p in _points)
            {
                minX = Math.Min(minX, p.X);
                minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X);
                maxY = Math.Max(maxY, p.Y);
            }
            RectangleF r = RectangleF.FromLTRB(minX, minY, maxX, maxY);
            r.Inflate(PenWidth / 2, PenWidth / 2);
            return r;
        }

        internal override void OnBoundsChanged(RectangleF old)
        {
            float dx = Bounds.X - old.X;
            float dy = Bounds.Y - old.Y;
            if (_points.Count == 0 || dx == 0 && dy == 0)
                return;
            PointF[] pts = CopyPointsArray();
            for (int i = 0; i < pts.Length; i++)
                pts[i] = new PointF(pts[i].X + dx, pts[i].Y + dy);
            SetPoints(pts);
        }

        internal override void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            if (e.SubHint == ChangedPoints)
            {
                _points = new List<PointF>((PointF[])e.GetValue(undo));
                UpdateBounds();
            }
            else
            {
                base.ChangeValue(e, undo);
            }
        }

        public override GoObject CopyObject(GoCopyDictionary env)
        {
            GoStroke copy = (GoStroke)base.CopyObject(env);
            copy._points = new List<PointF>(_points);
            return copy;
        }

        public override void Paint(Graphics g, GoView view)
        {
            if (_points.Count < 2)
                return;
            PointF[] pts = CopyPointsArray();
            if (_highlight)
            {
                using (Pen hp = new Pen(_highlightPenColor, _highlightPenWidth) { LineJoin = LineJoin.Round })
                    g.DrawLines(hp, pts);
            }
            if (Pen == null)
                return;
            using (Pen p = (Pen)Pen.Clone())
            {
                // RoundedLine only rounds the pen's line joins in this stub, whereas the real
                // GoDiagram stroke draws each corner of the route as a curve.
                if (Style == GoStrokeStyle.RoundedLine)
                    p.LineJoin = LineJoin.Round;
                g.DrawLines(p, pts);
            }
        }
    }

    /// <summary>The stroke of a GoLabeledLink: it keeps the link's ports and computes its route.</summary>
    public class GoLink : GoStroke, IGoRoutable
    {
        public const int ChangedFromPort = 1301;
        public const int ChangedToPort = 1302;
        public const int RelinkableFromHandle = 1024;
        public const int RelinkableToHandle = 1025;

        IGoPort _fromPort;
        IGoPort _toPort;

        public bool Orthogonal { get; set; }
        /// <summary>
        /// AvoidsNodes is stored but never read by CalculateRoute in this stub, while the real
        /// GoLink routes an orthogonal link around nodes when it is set.
        /// </summary>
        public bool AvoidsNodes { get; set; }

        /// <summary>The link that ports list and changes name: the enclosing labeled link.</summary>
        GoLabeledLink Owner => (GoLabeledLink)Parent;

        public IGoPort FromPort
        {
            get { return _fromPort; }
            set { SetPort(true, value); }
        }

        public IGoPort ToPort
        {
            get { return _toPort; }
            set { SetPort(false, value); }
        }

        void SetPort(bool from, IGoPort value)
        {
            IGoPort old = from ? _fromPort : _toPort;
            if (old == value)
                return;
            GoLabeledLink owner = Owner;
            (old as GoPort)?.RemoveLink(owner);
            if (from)
                _fromPort = value;
            else
                _toPort = value;
            (value as GoPort)?.AddLink(owner);
            owner.Changed(from ? ChangedFromPort : ChangedToPort, 0, old, NullRect, 0, value, NullRect);
            if (CanRoute)
                CalculateRoute();
        }

        /// <summary>A link entering a layer joins its ports' link lists (join true); one leaving it
        /// leaves them, keeping FromPort and ToPort.</summary>
        internal void JoinPorts(bool join)
        {
            foreach (GoPort port in new[] { _fromPort, _toPort }.OfType<GoPort>())
            {
                port.RemoveLink(Owner);
                if (join)
                    port.AddLink(Owner);
            }
        }

        internal bool CanRoute => _fromPort != null && _toPort != null && !Initializing && !Parent.Initializing
                                  && Document?.IsUndoing != true;

        /// <summary>A plain route: from each port's spot (its centre without one) a stub of the
        /// port's EndSegmentLength in its link direction; orthogonal links join the stubs with a
        /// bend pair, giving six points.</summary>
        public virtual void CalculateRoute()
        {
            GoPort from = _fromPort as GoPort;
            GoPort to = _toPort as GoPort;
            if (from == null || to == null)
                return;
            IGoLink owner = Owner;
            PointF a = from.GetSpotLocation(from.FromSpot);
            PointF b = to.GetSpotLocation(to.ToSpot);
            float dirA = from.GetFromLinkDir(owner);
            float dirB = to.GetToLinkDir(owner);
            if (!Orthogonal)
            {
                // With no spots at either end, the link runs between the two port centres in this
                // stub, whereas the real GoLink ends it at the edge of each port, on the side
                // facing the other end.
                if (from.FromSpot == NoSpot && to.ToSpot == NoSpot)
                    SetPoints(new[] { a, b });
                else
                    SetPoints(new[] { a, Step(a, dirA, from.EndSegmentLength), Step(b, dirB, to.EndSegmentLength), b });
                return;
            }
            dirA = (float)(Math.Round(dirA / 90) % 4 * 90);
            dirB = (float)(Math.Round(dirB / 90) % 4 * 90);
            PointF a1 = Step(a, dirA, from.EndSegmentLength);
            PointF b1 = Step(b, dirB, to.EndSegmentLength);
            PointF m1, m2;
            if (dirA == 0 || dirA == 180)
            {
                float mx = (a1.X + b1.X) / 2;
                m1 = new PointF(mx, a1.Y);
                m2 = new PointF(mx, b1.Y);
            }
            else
            {
                float my = (a1.Y + b1.Y) / 2;
                m1 = new PointF(a1.X, my);
                m2 = new PointF(b1.X, my);
            }
            SetPoints(new[] { a, a1, m1, m2, b1, b });
        }

        static PointF Step(PointF p, float dir, float len)
        {
            switch ((int)dir)
            {
                case 0:
                    return new PointF(p.X + len, p.Y);
                case 90:
                    return new PointF(p.X, p.Y + len);
                case 180:
                    return new PointF(p.X - len, p.Y);
                case 270:
                    return new PointF(p.X, p.Y - len);
            }
            double r = dir * Math.PI / 180;
            return new PointF(p.X + (float)Math.Cos(r) * len, p.Y + (float)Math.Sin(r) * len);
        }

        public override GoObject CopyObject(GoCopyDictionary env)
        {
            GoLink copy = (GoLink)base.CopyObject(env);
            // A copied link always starts with no ports in this stub, while the real GoDiagram
            // reconnects the copy to the copies of its ports when they are copied in the same
            // operation.
            copy._fromPort = null;
            copy._toPort = null;
            return copy;
        }
    }

    /// <summary>A link group around its RealLink stroke; ports, pen and routing settings go to the
    /// RealLink, while port link lists hold this group.</summary>
    public class GoLabeledLink : GoGroup, IGoLink, IGoRoutable
    {
        GoLink _realLink;

        public GoLabeledLink()
        {
            _realLink = CreateRealLink();
            Add(_realLink);
        }

        public virtual GoLink CreateRealLink()
        {
            return new GoLink();
        }

        public GoLink RealLink => _realLink;
        public GoObject GoObject => this;

        public IGoPort FromPort
        {
            get { return _realLink.FromPort; }
            set { _realLink.FromPort = value; }
        }

        public IGoPort ToPort
        {
            get { return _realLink.ToPort; }
            set { _realLink.ToPort = value; }
        }

        public IGoNode FromNode => FromPort?.Node;
        public IGoNode ToNode => ToPort?.Node;

        public IGoPort GetOtherPort(IGoPort port)
        {
            if (port == FromPort)
                return ToPort;
            return port == ToPort ? FromPort : null;
        }

        /// <summary>Disconnects both ports, then takes the link out of its layer.</summary>
        public void Unlink()
        {
            FromPort = null;
            ToPort = null;
            Remove();
        }

        public void CalculateRoute()
        {
            _realLink.CalculateRoute();
        }

        /// <summary>Called when a port of this link changes; a moved port re-routes the link.</summary>
        public virtual void OnPortChanged(IGoPort port, int subhint, int oldI, object oldVal, RectangleF oldRect,
            int newI, object newVal, RectangleF newRect)
        {
            if (subhint != ChangedBounds || !_realLink.CanRoute)
                return;
            GoDocument doc = Document;
            if (doc != null)
                doc.UpdateRoute(this);
            else
                CalculateRoute();
        }

        public bool Orthogonal
        {
            get { return _realLink.Orthogonal; }
            set { _realLink.Orthogonal = value; }
        }

        public bool AvoidsNodes
        {
            get { return _realLink.AvoidsNodes; }
            set { _realLink.AvoidsNodes = value; }
        }

        public GoStrokeStyle Style
        {
            get { return _realLink.Style; }
            set { _realLink.Style = value; }
        }

        public Color PenColor
        {
            get { return _realLink.PenColor; }
            set { _realLink.PenColor = value; }
        }

        public float PenWidth
        {
            get { return _realLink.PenWidth; }
            set { _realLink.PenWidth = value; }
        }

        public Color BrushColor
        {
            get { return _realLink.BrushColor; }
            set { _realLink.BrushColor = value; }
        }

        public bool Highlight
        {
            get { return _realLink.Highlight; }
            set { _realLink.Highlight = value; }
        }

        public Color HighlightPenColor
        {
            get { return _realLink.HighlightPenColor; }
            set { _realLink.HighlightPenColor = value; }
        }

        public float HighlightPenWidth
        {
            get { return _realLink.HighlightPenWidth; }
            set { _realLink.HighlightPenWidth = value; }
        }

        internal override void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            if (e.SubHint == GoLink.ChangedFromPort)
                FromPort = (IGoPort)e.GetValue(undo);
            else if (e.SubHint == GoLink.ChangedToPort)
                ToPort = (IGoPort)e.GetValue(undo);
            else
                base.ChangeValue(e, undo);
        }

        protected override void CopyChildren(GoGroup newgroup, GoCopyDictionary env)
        {
            base.CopyChildren(newgroup, env);
            ((GoLabeledLink)newgroup)._realLink = (GoLink)env[_realLink];
        }
    }
}
