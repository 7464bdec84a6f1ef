// Stand-in for GoDiagram's GoObject: the root of every diagram object (bounds, spots, parent and
// layer, change notification, copying, the hooks the views call).
using System.Drawing;
using System.Windows.Forms;

namespace Northwoods.Go
{
    public abstract class GoObject
    {
        public const int NoSpot = 0;
        public const int Middle = 1;
        public const int MiddleTop = 32;
        public const int MiddleRight = 64;
        public const int MiddleBottom = 128;
        public const int MiddleLeft = 256;
        public const int TopSide = 65;
        public const int RightSide = 66;
        public const int BottomSide = 67;
        public const int LeftSide = 68;

        public static readonly RectangleF NullRect = new RectangleF();

        // Subhints of GoLayer.ChangedObject raised by the stand-in itself.
        internal const int RepaintAll = 1000;
        internal const int ChangedBounds = 1001;

        RectangleF _bounds;
        internal GoGroup _parent;
        internal GoLayer _layer;

        public GoGroup Parent => _parent;
        internal GoLayer Layer => _parent != null ? _parent.Layer : _layer;
        public GoDocument Document => Layer?.Document;

        public bool Selectable { get; set; } = true;
        public bool Movable { get; set; } = true;
        public bool Resizable { get; set; } = true;
        public bool Copyable { get; set; } = true;
        public bool AutoRescales { get; set; } = true;
        public bool Initializing { get; set; }
        public bool SuspendsUpdates { get; set; }
        public bool SkipsUndoManager { get; set; }
        public int UserFlags { get; set; }

        public virtual RectangleF Bounds
        {
            get { return _bounds; }
            set
            {
                RectangleF old = _bounds;
                if (old == value)
                    return;
                Changing(ChangedBounds);
                _bounds = value;
                OnBoundsChanged(old);
                Changed(ChangedBounds, 0, null, old, 0, null, value);
                _parent?.ChildBoundsChanged();
            }
        }

        /// <summary>Follow-up of a Bounds change: groups move their children, strokes their points,
        /// ports re-route their links.</summary>
        internal virtual void OnBoundsChanged(RectangleF old)
        {
        }

        protected virtual RectangleF ComputeBounds()
        {
            return _bounds;
        }

        /// <summary>Sets bounds derived from the contents (children, points) without moving them.</summary>
        internal void UpdateBounds()
        {
            RectangleF old = _bounds;
            RectangleF value = ComputeBounds();
            if (old == value)
                return;
            _bounds = value;
            Changed(ChangedBounds, 0, null, old, 0, null, value);
            _parent?.ChildBoundsChanged();
        }

        public PointF Position
        {
            get { return Bounds.Location; }
            set { Bounds = new RectangleF(value, Bounds.Size); }
        }

        public virtual PointF Location
        {
            get { return Position; }
            set { Position = value; }
        }

        public SizeF Size
        {
            get { return Bounds.Size; }
            set { Bounds = new RectangleF(Bounds.Location, value); }
        }

        public PointF Center
        {
            get { return GetSpotLocation(Middle); }
            set { SetSpotLocation(Middle, value); }
        }

        public float Left => Bounds.Left;
        public float Top => Bounds.Top;
        public float Right => Bounds.Right;
        public float Bottom => Bounds.Bottom;

        internal PointF GetSpotLocation(int spot)
        {
            RectangleF b = Bounds;
            float cx = b.X + b.Width / 2;
            float cy = b.Y + b.Height / 2;
            switch (spot)
            {
                case MiddleTop:
                case TopSide:
                    return new PointF(cx, b.Top);
                case MiddleRight:
                case RightSide:
                    return new PointF(b.Right, cy);
                case MiddleBottom:
                case BottomSide:
                    return new PointF(cx, b.Bottom);
                case MiddleLeft:
                case LeftSide:
                    return new PointF(b.Left, cy);
                // Any other spot value, corner spots among them, gives the centre in this stub,
                // whereas the real GoObject places a corner spot at that corner of the bounds.
                default:
                    return new PointF(cx, cy);
            }
        }

        public void SetSpotLocation(int spot, PointF p)
        {
            PointF now = GetSpotLocation(spot);
            PointF pos = Position;
            Position = new PointF(pos.X + p.X - now.X, pos.Y + p.Y - now.Y);
        }

        public void SetSpotLocation(int spot, GoObject obj, int otherSpot)
        {
            SetSpotLocation(spot, obj.GetSpotLocation(otherSpot));
        }

        public GoObject TopLevelObject
        {
            get
            {
                GoObject o = this;
                while (o._parent != null)
                    o = o._parent;
                return o;
            }
        }

        /// <summary>The nearest enclosing node, or the top-level object when there is none.</summary>
        public GoObject ParentNode
        {
            get
            {
                for (GoObject o = this; o != null; o = o._parent)
                {
                    if (o is GoNode)
                        return o;
                }
                return TopLevelObject;
            }
        }

        public void Remove()
        {
            if (_parent != null)
                _parent.Remove(this);
            else
                _layer?.Remove(this);
        }

        public virtual void Changing(int subhint)
        {
            Document?.RaiseChanging(GoLayer.ChangedObject, subhint, this);
        }

        public virtual void Changed(int subhint, int oldI, object oldVal, RectangleF oldRect, int newI, object newVal, RectangleF newRect)
        {
            if (SuspendsUpdates)
                return;
            Document?.RaiseChanged(GoLayer.ChangedObject, subhint, this, oldI, oldVal, oldRect, newI, newVal, newRect);
        }

        /// <summary>Undo (undo true) or redo of one recorded change of this object.</summary>
        internal virtual void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            // Only bounds records are undone or redone in this stub, while the real GoObject also
            // restores its other recorded properties, such as visibility and selectability.
            if (e.SubHint == ChangedBounds)
            {
                // Children and points are restored by their own records; views are told.
                RectangleF old = _bounds;
                _bounds = undo ? e.OldRect : e.NewRect;
                Changed(ChangedBounds, 0, null, old, 0, null, _bounds);
            }
        }

        protected void InvalidateViews()
        {
            Changed(RepaintAll, 0, null, NullRect, 0, null, NullRect);
        }

        public virtual GoObject CopyObject(GoCopyDictionary env)
        {
            GoObject copy = (GoObject)MemberwiseClone();
            copy._parent = null;
            copy._layer = null;
            env[this] = copy;
            return copy;
        }

        internal void NotifyLayerChanged(GoLayer oldLayer, GoLayer newLayer, GoObject mainObj)
        {
            OnLayerChanged(oldLayer, newLayer, mainObj);
            if (this is GoGroup group)
            {
                foreach (GoObject child in group)
                    child.NotifyLayerChanged(oldLayer, newLayer, mainObj);
            }
        }

        /// <summary>Called when mainObj (this object or its top-level group) enters a layer
        /// (oldLayer null) or leaves it (newLayer null).</summary>
        protected virtual void OnLayerChanged(GoLayer oldLayer, GoLayer newLayer, GoObject mainObj)
        {
        }

        public abstract void Paint(Graphics g, GoView view);

        public virtual ContextMenuStrip GetContextMenuStrip(GoView view)
        {
            return null;
        }

        public virtual string GetToolTip(GoView view)
        {
            return null;
        }

        public virtual bool OnDoubleClick(GoInputEventArgs evt, GoView view)
        {
            return false;
        }

        public virtual bool OnHover(GoInputEventArgs evt, GoView view)
        {
            return false;
        }

        public virtual void AddSelectionHandles(GoSelection sel, GoObject selectedObj)
        {
            sel.AddHandles(this, selectedObj);
        }

        public virtual void RemoveSelectionHandles(GoSelection sel)
        {
            sel.RemoveHandles(this);
        }

        public virtual IGoHandle CreateResizeHandle(int handleid)
        {
            return new GoHandle(this, handleid);
        }
    }
}
