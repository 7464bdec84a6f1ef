// Stand-in for GoDiagram's linking tools: the shared base of GoToolLinkingNew (draw a new link
// from a port) and GoToolRelinking (drag an end of a selected link to another port).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Northwoods.Go
{
    [Serializable]
    public abstract class GoToolLinking : GoTool
    {
        // How near (in view pixels) the mouse must come to a port to snap to it.
        const int PortGravity = 12;

        GoPort _endPort;

        protected GoToolLinking(GoView view) : base(view)
        {
        }

        // The port the temporary line starts at (it stays fixed while the mouse moves).
        internal IGoPort FixedPort { get; set; }
        // True when the fixed port is the link's destination (dragging the "from" end).
        internal bool Backwards { get; set; }

        public IGoPort EndPort => _endPort;

        public virtual IGoPort PickNearestPort(PointF dc)
        {
            float max = PortGravity / View.DocScale;
            IGoPort best = null;
            float bestDist = float.MaxValue;
            foreach (var port in View.DocumentPorts())
            {
                if (port == _endPort || !IsValidTarget(port))
                    continue;
                var b = port.Bounds;
                float dx = Math.Max(0, Math.Max(b.Left - dc.X, dc.X - b.Right));
                float dy = Math.Max(0, Math.Max(b.Top - dc.Y, dc.Y - b.Bottom));
                float d = (float)Math.Sqrt(dx * dx + dy * dy);
                if (d <= max && d < bestDist)
                {
                    best = port;
                    bestDist = d;
                }
            }
            return best;
        }

        internal virtual bool IsValidTarget(GoPort port)
        {
            return Backwards ? port.IsValidLink(FixedPort) : ((GoPort)FixedPort.GoObject).IsValidLink(port);
        }

        public override void Start()
        {
            _endPort = new GoPort();
            _endPort.Style = GoPortStyle.None;
            _endPort.Center = LastInput.DocPoint;
            View.Layers.Default.Add(_endPort);
        }

        public override void Stop()
        {
            if (_endPort != null)
            {
                _endPort.Remove();
                _endPort = null;
            }
            FixedPort = null;
            View.Invalidate();
        }

        public override void DoMouseMove()
        {
            var np = PickNearestPort(LastInput.DocPoint);
            if (_endPort == null)
                return;
            if (np != null)
                _endPort.Bounds = np.GoObject.Bounds;
            else
                _endPort.Center = LastInput.DocPoint;
            View.Invalidate();
        }

        public override void DoMouseUp()
        {
            var np = PickNearestPort(LastInput.DocPoint);
            if (np != null)
                DoLink(np);
            StopTool();
        }

        internal abstract void DoLink(IGoPort target);

        // The rubber line from the fixed port to the mouse, drawn by the view over the objects.
        internal void PaintLine(Graphics g)
        {
            if (_endPort == null || FixedPort == null)
                return;
            using (var pen = new Pen(View.PrimarySelectionColor, 0))
                g.DrawLine(pen, FixedPort.GoObject.Center, _endPort.Center);
        }

        internal static GoPort PortAt(GoView view, PointF p)
        {
            for (var o = view.PickObject(true, false, p, false); o != null; o = o.Parent)
                if (o is GoPort port)
                    return port;
            return null;
        }
    }

    [Serializable]
    public class GoToolLinkingNew : GoToolLinking
    {
        public GoToolLinkingNew(GoView view) : base(view)
        {
        }

        public override bool CanStart()
        {
            if (LastInput.Buttons != MouseButtons.Left || LastInput.Alt)
                return false;
            var port = PortAt(View, LastInput.DocPoint);
            return port != null && port.CanLinkFrom;
        }

        public override void Start()
        {
            FixedPort = PortAt(View, LastInput.DocPoint);
            Backwards = false;
            base.Start();
        }

        internal override void DoLink(IGoPort target)
        {
            View.StartTransaction();
            View.CreateLink(FixedPort, target);
            View.FinishTransaction("New link");
        }
    }

    [Serializable]
    public class GoToolRelinking : GoToolLinking
    {
        IGoLink _link;
        IGoPort _oldPort;

        public GoToolRelinking(GoView view) : base(view)
        {
        }

        public override bool CanStart()
        {
            if (LastInput.Buttons != MouseButtons.Left)
                return false;
            var h = View.PickHandle(LastInput.ViewPoint);
            return h != null && h.SelectedObject is IGoLink
                && (h.HandleID == GoLink.RelinkableFromHandle || h.HandleID == GoLink.RelinkableToHandle);
        }

        public override void Start()
        {
            var h = View.PickHandle(LastInput.ViewPoint);
            _link = (IGoLink)h.SelectedObject;
            Backwards = h.HandleID == GoLink.RelinkableFromHandle;
            FixedPort = Backwards ? _link.ToPort : _link.FromPort;
            _oldPort = Backwards ? _link.FromPort : _link.ToPort;
            base.Start();
        }

        // The link's current end is a valid target too: dropping it there changes nothing. A
        // fixed port that takes a single link holds just this link, which must not count.
        internal override bool IsValidTarget(GoPort port)
        {
            if (port == _oldPort)
                return true;
            var fixedPort = FixedPort as GoPort;
            bool detach = fixedPort != null && fixedPort.IsValidSingleLink;
            if (detach)
                fixedPort.RemoveLink(_link);
            try
            {
                return base.IsValidTarget(port);
            }
            finally
            {
                if (detach)
                    fixedPort.AddLink(_link);
            }
        }

        internal override void DoLink(IGoPort target)
        {
            if (target == _oldPort)
                return;
            View.StartTransaction();
            if (Backwards)
                _link.FromPort = target;
            else
                _link.ToPort = target;
            View.Selection.Select(_link.GoObject);
            View.FinishTransaction("Relink");
        }
    }
}
