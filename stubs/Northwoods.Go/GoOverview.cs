// Stand-in for GoDiagram's GoOverview and GoOverviewRectangle: a small view that shows the
// document of another (observed) view and a rectangle for the part that view shows; dragging
// the rectangle scrolls the observed view.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Northwoods.Go
{
    public class GoOverview : GoView
    {
        GoView _observed;
        GoOverviewRectangle _rect;

        public GoOverview()
        {
            _mouseDownTools.Clear();
            _mouseDownTools.Add(new GoToolOverviewRectangle(this));
        }

        public GoView Observed
        {
            get => _observed;
            set
            {
                if (_observed == value)
                    return;
                if (_observed != null)
                {
                    _observed.PropertyChanged -= ObservedPropertyChanged;
                    _observed.Resize -= ObservedResized;
                }
                _rect?.Remove();
                _rect = null;
                _observed = value;
                if (_observed == null)
                    return;
                _observed.PropertyChanged += ObservedPropertyChanged;
                _observed.Resize += ObservedResized;
                _rect = CreateOverviewRectangle(_observed);
                Layers.Default.Add(_rect);
                InitializeLayersFromDocument();
            }
        }

        // Shows the observed view's document, fitted into this view.
        public virtual void InitializeLayersFromDocument()
        {
            Document = _observed.Document;
            RescaleToFit();
            UpdateRectangle();
        }

        public virtual GoOverviewRectangle CreateOverviewRectangle(GoView observed)
        {
            return new GoOverviewRectangle { PenWidth = 0 };
        }

        void ObservedPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Document))
                InitializeLayersFromDocument();
            else
                UpdateRectangle();
        }

        void ObservedResized(object sender, EventArgs e)
        {
            UpdateRectangle();
        }

        void UpdateRectangle()
        {
            if (_rect == null)
                return;
            _rect.Bounds = _observed.DocExtent;
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Observed = null;
            base.Dispose(disposing);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (_observed != null)
                RescaleToFit();
        }
    }

    public class GoOverviewRectangle : GoRectangle
    {
    }

    // Left press: the observed view is scrolled so that the rectangle follows the mouse; a press
    // outside the rectangle first centres it there.
    internal class GoToolOverviewRectangle : GoTool
    {
        PointF _offset;

        public GoToolOverviewRectangle(GoOverview view) : base(view)
        {
        }

        GoOverview Overview => (GoOverview)View;

        public override bool CanStart()
        {
            return LastInput.Buttons == MouseButtons.Left && Overview.Observed != null;
        }

        public override void DoMouseDown()
        {
            var r = Overview.Observed.DocExtent;
            var p = LastInput.DocPoint;
            _offset = r.Contains(p) ? new PointF(p.X - r.X, p.Y - r.Y) : new PointF(r.Width / 2, r.Height / 2);
            MoveTo(p);
        }

        public override void DoMouseMove()
        {
            MoveTo(LastInput.DocPoint);
        }

        public override void DoMouseUp()
        {
            MoveTo(LastInput.DocPoint);
            StopTool();
        }

        void MoveTo(PointF p)
        {
            Overview.Observed.DocPosition = new PointF(p.X - _offset.X, p.Y - _offset.Y);
        }
    }
}
