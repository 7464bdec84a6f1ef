// Stand-in for GoDiagram's GoGroup, GoNode, GoBasicNode, the node port list and GoCopyDictionary:
// objects made of child objects that move, paint and copy together.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Northwoods.Go
{
    public class GoGroup : GoObject, IEnumerable<GoObject>
    {
        internal const int InsertedChild = 1051;
        internal const int RemovedChild = 1052;

        List<GoObject> _children = new List<GoObject>();
        bool _movingChildren;

        public bool PickableBackground { get; set; }

        public void Add(GoObject obj)
        {
            Insert(_children.Count, obj);
        }

        void Insert(int index, GoObject obj)
        {
            if (obj == null || obj._parent == this)
                return;
            obj.Remove();
            _children.Insert(index, obj);
            obj._parent = this;
            Changed(InsertedChild, index, null, NullRect, index, obj, NullRect);
            UpdateBounds();
        }

        public void Remove(GoObject obj)
        {
            int index = _children.IndexOf(obj);
            if (index < 0)
                return;
            _children.RemoveAt(index);
            obj._parent = null;
            Changed(RemovedChild, index, obj, NullRect, index, null, NullRect);
            UpdateBounds();
        }

        /// <summary>Removes every child; links on removed ports stay in the document.</summary>
        public virtual void Clear()
        {
            for (int i = _children.Count - 1; i >= 0; i--)
                Remove(_children[i]);
        }

        internal void ChildBoundsChanged()
        {
            if (!_movingChildren)
                UpdateBounds();
        }

        protected override RectangleF ComputeBounds()
        {
            if (_children.Count == 0)
                return base.ComputeBounds();
            RectangleF r = _children[0].Bounds;
            for (int i = 1; i < _children.Count; i++)
                r = RectangleF.Union(r, _children[i].Bounds);
            return r;
        }

        internal override void OnBoundsChanged(RectangleF old)
        {
            float dx = Bounds.X - old.X;
            float dy = Bounds.Y - old.Y;
            if (dx == 0 && dy == 0)
                return;
            _movingChildren = true;
            try
            {
                foreach (GoObject child in _children.ToArray())
                {
                    RectangleF b = child.Bounds;
                    b.Offset(dx, dy);
                    child.Bounds = b;
                }
            }
            finally
            {
                _movingChildren = false;
            }
        }

        internal override void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            if (e.SubHint == InsertedChild)
            {
                if (undo)
                    Remove((GoObject)e.NewValue);
                else
                    Insert(e.NewInt, (GoObject)e.NewValue);
            }
            else if (e.SubHint == RemovedChild)
            {
                if (undo)
                    Insert(e.OldInt, (GoObject)e.OldValue);
                else
                    Remove((GoObject)e.OldValue);
            }
            else
            {
                base.ChangeValue(e, undo);
            }
        }

        public override void Paint(Graphics g, GoView view)
        {
            foreach (GoObject child in _children.ToArray())
                child.Paint(g, view);
        }

        public override GoObject CopyObject(GoCopyDictionary env)
        {
            GoGroup copy = (GoGroup)base.CopyObject(env);
            copy._children = new List<GoObject>();
            CopyChildren(copy, env);
            return copy;
        }

        /// <summary>Copies each child into newgroup, registering original to copy in env.</summary>
        protected virtual void CopyChildren(GoGroup newgroup, GoCopyDictionary env)
        {
            foreach (GoObject child in _children)
            {
                GoObject c = child.CopyObject(env);
                c._parent = newgroup;
                newgroup._children.Add(c);
            }
        }

        public IEnumerator<GoObject> GetEnumerator()
        {
            return ((IEnumerable<GoObject>)_children.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class GoNode : GoGroup, IGoNode
    {
        public GoObject GoObject => this;

        public GoPortCollection Ports => new GoPortCollection(this.OfType<IGoPort>().ToArray());

        /// <summary>The links on all ports of this node, each once.</summary>
        public IEnumerable<IGoLink> Links => Ports.SelectMany(p => p.Links).Distinct().ToArray();

        public virtual string Text { get; set; }
    }

    /// <summary>The ports of a node.</summary>
    public class GoPortCollection : IEnumerable<IGoPort>
    {
        readonly IGoPort[] _ports;

        internal GoPortCollection(IGoPort[] ports)
        {
            _ports = ports;
        }

        public int Count => _ports.Length;

        public IEnumerator<IGoPort> GetEnumerator()
        {
            return ((IEnumerable<IGoPort>)_ports).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>A node made of a shape with one port at its centre and an optional text label below.
    /// Its Location is the centre of the shape.</summary>
    public class GoBasicNode : GoNode
    {
        GoPort _port;
        GoShape _shape;
        GoText _label;

        public GoBasicNode()
        {
            _port = CreatePort();
            _shape = CreateShape(_port);
            Add(_shape);
            _port.Center = _shape.Center;
            Add(_port);
        }

        protected virtual GoPort CreatePort()
        {
            return new GoPort { Style = GoPortStyle.None };
        }

        protected virtual GoShape CreateShape(GoPort p)
        {
            return new GoEllipse { Size = new SizeF(20, 20) };
        }

        public GoPort Port => _port;
        public GoShape Shape => _shape;
        public GoText Label => _label;

        public override string Text
        {
            get { return _label?.Text; }
            set
            {
                if (_label == null)
                {
                    if (value == null)
                        return;
                    _label = new GoText { Selectable = false };
                    Add(_label);
                }
                _label.Text = value;
                _label.SetSpotLocation(MiddleTop, _shape, MiddleBottom);
            }
        }

        public override PointF Location
        {
            get { return _shape.Center; }
            set
            {
                PointF c = _shape.Center;
                PointF p = Position;
                Position = new PointF(p.X + value.X - c.X, p.Y + value.Y - c.Y);
            }
        }

        protected override void CopyChildren(GoGroup newgroup, GoCopyDictionary env)
        {
            base.CopyChildren(newgroup, env);
            GoBasicNode copy = (GoBasicNode)newgroup;
            copy._port = (GoPort)env[_port];
            copy._shape = (GoShape)env[_shape];
            copy._label = (GoText)env[_label];
        }
    }

    /// <summary>Maps each copied original to its copy during a copy operation.</summary>
    public class GoCopyDictionary
    {
        readonly Dictionary<object, object> _map = new Dictionary<object, object>();

        public object this[object original]
        {
            get
            {
                object copy;
                return original != null && _map.TryGetValue(original, out copy) ? copy : null;
            }
            internal set { _map[original] = value; }
        }

        internal IEnumerable<KeyValuePair<object, object>> Pairs => _map.ToArray();
    }
}
