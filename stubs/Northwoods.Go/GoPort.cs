// Stand-in for GoDiagram's GoPort, GoPortStyle and the port link list: the place on a node where
// links end; it keeps the list of links that end on it.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Northwoods.Go
{
    public enum GoPortStyle
    {
        None,
        Rectangle,
        Ellipse
    }

    public class GoPort : GoShape, IGoPort
    {
        List<IGoLink> _links = new List<IGoLink>();

        public GoPort()
        {
            Size = new SizeF(6, 6);
        }

        public GoObject GoObject => this;

        public GoPortStyle Style { get; set; } = GoPortStyle.Ellipse;
        public int FromSpot { get; set; }
        public int ToSpot { get; set; }
        public float EndSegmentLength { get; set; } = 10;
        public bool IsValidFrom { get; set; } = true;
        public bool IsValidTo { get; set; } = true;
        public bool IsValidSingleLink { get; set; }

        public IGoNode Node
        {
            get
            {
                for (GoGroup g = Parent; g != null; g = g.Parent)
                {
                    if (g is IGoNode node)
                        return node;
                }
                return null;
            }
        }

        public GoPortLinkEnumerator Links => new GoPortLinkEnumerator(_links.Distinct().ToArray());

        /// <summary>Links whose FromPort is this port.</summary>
        public GoPortLinkEnumerator DestinationLinks => new GoPortLinkEnumerator(_links.Where(l => l.FromPort == this).Distinct().ToArray());

        /// <summary>Links whose ToPort is this port.</summary>
        public GoPortLinkEnumerator SourceLinks => new GoPortLinkEnumerator(_links.Where(l => l.ToPort == this).Distinct().ToArray());

        public int LinksCount => _links.Count;

        internal void AddLink(IGoLink link)
        {
            _links.Add(link);
        }

        internal void RemoveLink(IGoLink link)
        {
            _links.Remove(link);
        }

        /// <summary>Whether a new link may start here: valid as a source and not a single-link port
        /// that already has its link.</summary>
        internal bool CanLinkFrom => IsValidFrom && !(IsValidSingleLink && LinksCount > 0);

        /// <summary>Whether a new link may go from this port to toPort.</summary>
        public virtual bool IsValidLink(IGoPort toPort)
        {
            GoPort to = toPort as GoPort;
            if (to == null || to == this || !CanLinkFrom || !to.IsValidTo)
                return false;
            return !(to.IsValidSingleLink && to.LinksCount > 0);
        }

        /// <summary>Direction in degrees (0 right, 90 down) in which link leaves this port.</summary>
        public virtual float GetFromLinkDir(IGoLink link)
        {
            return GetLinkDir(FromSpot, link);
        }

        public virtual float GetToLinkDir(IGoLink link)
        {
            return GetLinkDir(ToSpot, link);
        }

        float GetLinkDir(int spot, IGoLink link)
        {
            switch (spot)
            {
                case MiddleTop:
                case TopSide:
                    return 270;
                case MiddleRight:
                case RightSide:
                    return 0;
                case MiddleBottom:
                case BottomSide:
                    return 90;
                case MiddleLeft:
                case LeftSide:
                    return 180;
            }
            // Without a side, the link leaves towards the port at its other end.
            GoObject other = link?.GetOtherPort(this)?.GoObject;
            if (other == null)
                return 0;
            PointF a = Center;
            PointF b = other.Center;
            return GoStroke.GetAngle(b.X - a.X, b.Y - a.Y);
        }

        internal override void OnBoundsChanged(RectangleF old)
        {
            foreach (GoLabeledLink link in _links.Distinct().ToArray())
                link.OnPortChanged(this, ChangedBounds, 0, null, old, 0, null, Bounds);
        }

        /// <summary>A port leaving the document takes its links out of it too.</summary>
        protected override void OnLayerChanged(GoLayer oldLayer, GoLayer newLayer, GoObject mainObj)
        {
            if (newLayer != null || oldLayer?.Document?.IsUndoing == true)
                return;
            foreach (IGoLink link in _links.Distinct().ToArray())
            {
                if (link.GoObject.Layer != null)
                    link.Unlink();
            }
        }

        public override GoObject CopyObject(GoCopyDictionary env)
        {
            GoPort copy = (GoPort)base.CopyObject(env);
            copy._links = new List<IGoLink>();
            return copy;
        }

        public override void Paint(Graphics g, GoView view)
        {
            RectangleF b = Bounds;
            if (Style == GoPortStyle.Ellipse)
                DrawEllipse(g, view, Pen, Brush, b.X, b.Y, b.Width, b.Height);
            else if (Style == GoPortStyle.Rectangle)
                base.Paint(g, view);
        }
    }

    /// <summary>The links of a port, taken when asked for.</summary>
    public class GoPortLinkEnumerator : IEnumerable<IGoLink>
    {
        readonly IGoLink[] _links;

        internal GoPortLinkEnumerator(IGoLink[] links)
        {
            _links = links;
        }

        public IGoLink First => _links.Length > 0 ? _links[0] : null;

        public IEnumerator<IGoLink> GetEnumerator()
        {
            return ((IEnumerable<IGoLink>)_links).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
