// Stand-in for GoDiagram's GoDocument, GoLayer, the layer collection and GoChangedEventArgs: the
// model holding the diagram objects in layers and reporting each change to views and undo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Northwoods.Go
{
    public class GoDocument : IGoCollection
    {
        public const int RepaintAll = 100;
        public const int FinishedUndo = 106;
        public const int FinishedRedo = 107;
        public const int ChangedName = 205;

        public static readonly RectangleF NullRect = new RectangleF();

        GoLayer _linksLayer;
        GoUndoManager _undoManager;

        public GoDocument()
        {
            Layers = new GoLayerCollection(this);
        }

        /// <summary>Raised for every change, after the document handled it.</summary>
        public event EventHandler<GoChangedEventArgs> Changed;

        public GoLayerCollection Layers { get; }
        public GoLayer DefaultLayer => Layers.Default;

        /// <summary>The layer links are added to; the default layer unless set.</summary>
        public GoLayer LinksLayer
        {
            get { return _linksLayer ?? DefaultLayer; }
            set { _linksLayer = value; }
        }

        public RectangleF Bounds { get; set; }
        public bool IsModified { get; set; }
        public bool Initializing { get; set; }
        public bool SuspendsUpdates { get; set; }
        public bool SkipsUndoManager { get; set; }

        /// <summary>Setting a manager attaches it and drops its pending transactions and edits.</summary>
        public GoUndoManager UndoManager
        {
            get { return _undoManager; }
            set
            {
                if (_undoManager != null)
                    _undoManager.Document = null;
                _undoManager = value;
                if (value != null)
                {
                    value.Document = this;
                    value.Clear();
                }
            }
        }

        internal bool IsUndoing => _undoManager != null && _undoManager.IsUndoingRedoing;

        public bool StartTransaction()
        {
            return _undoManager != null && _undoManager.StartTransaction();
        }

        public bool FinishTransaction(string tname)
        {
            return _undoManager != null && _undoManager.FinishTransaction(tname);
        }

        /// <summary>Links go to LinksLayer, everything else to DefaultLayer.</summary>
        public void Add(GoObject obj)
        {
            (obj is IGoLink ? LinksLayer : DefaultLayer).Add(obj);
        }

        public void Remove(GoObject obj)
        {
            if (obj != null && obj.Document == this)
                obj.Remove();
        }

        /// <summary>Adds a copy of obj placed with its Location at loc, and returns it.</summary>
        public GoObject AddCopy(GoObject obj, PointF loc)
        {
            GoObject copy = obj.CopyObject(new GoCopyDictionary());
            copy.Location = loc;
            Add(copy);
            return copy;
        }

        /// <summary>Union of the bounds of all objects.</summary>
        public RectangleF ComputeBounds()
        {
            RectangleF r = RectangleF.Empty;
            bool first = true;
            foreach (GoObject obj in this)
            {
                r = first ? obj.Bounds : RectangleF.Union(r, obj.Bounds);
                first = false;
            }
            return r;
        }

        /// <summary>A document of the same type holding copies of all objects, links joined to the
        /// copies of their ports.</summary>
        public virtual GoDocument Copy()
        {
            GoDocument d = (GoDocument)Activator.CreateInstance(GetType());
            GoCopyDictionary env = new GoCopyDictionary();
            foreach (GoLayer layer in Layers)
            {
                GoLayer target = layer == LinksLayer ? d.LinksLayer : layer == DefaultLayer ? d.DefaultLayer : d.Layers.CreateNewLayerBefore(null);
                foreach (GoObject obj in layer)
                    target.Add(obj.CopyObject(env));
            }
            foreach (KeyValuePair<object, object> pair in env.Pairs)
            {
                if (pair.Key is IGoLink link && pair.Value is IGoLink copy)
                {
                    copy.FromPort = env[link.FromPort] as IGoPort;
                    copy.ToPort = env[link.ToPort] as IGoPort;
                }
            }
            d.Bounds = Bounds;
            return d;
        }

        /// <summary>Tells the undo manager that a change is about to be made.</summary>
        public virtual void RaiseChanging(int hint, int subhint, object obj)
        {
            if (!SuspendsUpdates && _undoManager != null && IsUndoable(hint, subhint, obj))
                _undoManager.EnsureCurrentEdit();
        }

        public virtual void RaiseChanged(int hint, int subhint, object obj, int oldI, object oldVal, RectangleF oldRect,
            int newI, object newVal, RectangleF newRect)
        {
            if (SuspendsUpdates)
                return;
            // The document bounds grow to take in objects added or moved beyond them.
            if (obj is GoObject o && o.Parent == null && (hint == GoLayer.InsertedObject || hint == GoLayer.ChangedObject && subhint == GoObject.ChangedBounds))
                Bounds = Bounds.IsEmpty ? o.Bounds : RectangleF.Union(Bounds, o.Bounds);
            OnChanged(new GoChangedEventArgs
            {
                Hint = hint,
                SubHint = subhint,
                Object = obj,
                OldInt = oldI,
                OldValue = oldVal,
                OldRect = oldRect,
                NewInt = newI,
                NewValue = newVal,
                NewRect = newRect
            });
        }

        protected virtual void OnChanged(GoChangedEventArgs e)
        {
            if (!IsUndoing && IsUndoable(e.Hint, e.SubHint, e.Object))
                IsModified = true;
            Changed?.Invoke(this, e);
            _undoManager?.DocumentChanged(this, e);
        }

        /// <summary>Whether a change is recorded: not a repaint or undo notice, and neither the
        /// document nor the object (or a group around it) skips the undo manager.</summary>
        internal bool IsUndoable(int hint, int subhint, object obj)
        {
            if (SkipsUndoManager || hint == RepaintAll || hint == FinishedUndo || hint == FinishedRedo
                || hint == GoLayer.ChangedObject && subhint == GoObject.RepaintAll)
                return false;
            for (GoObject o = obj as GoObject; o != null; o = o.Parent)
            {
                if (o.SkipsUndoManager)
                    return false;
            }
            return true;
        }

        /// <summary>Undo (undo true) or redo of one recorded change.</summary>
        public virtual void ChangeValue(GoChangedEventArgs e, bool undo)
        {
            GoObject obj = e.Object as GoObject;
            switch (e.Hint)
            {
                case GoLayer.ChangedObject:
                    obj?.ChangeValue(e, undo);
                    break;
                case GoLayer.InsertedObject:
                    if (undo)
                        ((GoLayer)e.NewValue).Remove(obj);
                    else
                        ((GoLayer)e.NewValue).Insert(e.NewInt, obj);
                    break;
                case GoLayer.RemovedObject:
                    if (undo)
                        ((GoLayer)e.OldValue).Insert(e.OldInt, obj);
                    else
                        ((GoLayer)e.OldValue).Remove(obj);
                    break;
            }
        }

        public virtual void UpdateRoute(IGoRoutable obj)
        {
            obj.CalculateRoute();
        }

        /// <summary>Re-routes the links attached to the moved nodes.</summary>
        public virtual void DoDelayedRouting(IGoCollection moved)
        {
            HashSet<IGoLink> done = new HashSet<IGoLink>();
            foreach (GoObject obj in moved)
            {
                if (!(obj is IGoNode node))
                    continue;
                foreach (IGoLink link in node.Links)
                {
                    if (done.Add(link) && link is IGoRoutable routable)
                        UpdateRoute(routable);
                }
            }
        }

        /// <summary>Whether routes should go around obj.</summary>
        public virtual bool IsAvoidable(GoObject obj)
        {
            return obj is IGoNode;
        }

        /// <summary>The top-level objects of all layers, in paint order.</summary>
        public IEnumerator<GoObject> GetEnumerator()
        {
            return Layers.SelectMany(l => l).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class GoLayer : IGoCollection
    {
        public const int ChangedObject = 901;
        public const int InsertedObject = 904;
        public const int RemovedObject = 905;

        readonly List<GoObject> _objects = new List<GoObject>();

        internal GoLayer(GoDocument document)
        {
            Document = document;
        }

        public GoDocument Document { get; }
        public object Identifier { get; set; }

        public void Add(GoObject obj)
        {
            Insert(_objects.Count, obj);
        }

        internal void Insert(int index, GoObject obj)
        {
            if (obj == null || obj._layer == this)
                return;
            obj.Remove();
            index = Math.Min(index, _objects.Count);
            _objects.Insert(index, obj);
            obj._layer = this;
            (obj as GoLabeledLink)?.RealLink.JoinPorts(true);
            Document?.RaiseChanged(InsertedObject, 0, obj, 0, null, GoObject.NullRect, index, this, GoObject.NullRect);
            obj.NotifyLayerChanged(null, this, obj);
        }

        public void Remove(GoObject obj)
        {
            int index = _objects.IndexOf(obj);
            if (index < 0)
                return;
            _objects.RemoveAt(index);
            obj._layer = null;
            (obj as GoLabeledLink)?.RealLink.JoinPorts(false);
            Document?.RaiseChanged(RemovedObject, 0, obj, index, this, GoObject.NullRect, 0, null, GoObject.NullRect);
            obj.NotifyLayerChanged(this, null, obj);
        }

        /// <summary>Puts obj just before dest in paint order (under it); null dest means the end.</summary>
        public void MoveBefore(GoObject dest, GoObject obj)
        {
            if (!_objects.Remove(obj))
                return;
            int i = dest == null ? -1 : _objects.IndexOf(dest);
            _objects.Insert(i < 0 ? _objects.Count : i, obj);
            Document?.RaiseChanged(GoDocument.RepaintAll, 0, obj, 0, null, GoObject.NullRect, 0, null, GoObject.NullRect);
        }

        /// <summary>Puts obj just after dest in paint order (over it); null dest means the start.</summary>
        public void MoveAfter(GoObject dest, GoObject obj)
        {
            if (!_objects.Remove(obj))
                return;
            int i = dest == null ? -1 : _objects.IndexOf(dest);
            _objects.Insert(i + 1, obj);
            Document?.RaiseChanged(GoDocument.RepaintAll, 0, obj, 0, null, GoObject.NullRect, 0, null, GoObject.NullRect);
        }

        public IEnumerator<GoObject> GetEnumerator()
        {
            return ((IEnumerable<GoObject>)_objects.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The layers of a document or view, in paint order.</summary>
    public class GoLayerCollection : IEnumerable<GoLayer>
    {
        readonly List<GoLayer> _layers = new List<GoLayer>();
        readonly GoDocument _document;

        public GoLayerCollection() : this(null)
        {
        }

        internal GoLayerCollection(GoDocument document)
        {
            _document = document;
            Default = new GoLayer(document);
            _layers.Add(Default);
        }

        public GoLayer Default { get; }

        /// <summary>A new layer painted just before (under) dest; null dest puts it first.</summary>
        public GoLayer CreateNewLayerBefore(GoLayer dest)
        {
            GoLayer layer = new GoLayer(_document);
            int i = dest == null ? 0 : _layers.IndexOf(dest);
            _layers.Insert(Math.Max(i, 0), layer);
            return layer;
        }

        public IEnumerator<GoLayer> GetEnumerator()
        {
            return ((IEnumerable<GoLayer>)_layers.ToArray()).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class GoChangedEventArgs : EventArgs
    {
        public int Hint { get; set; }
        public int SubHint { get; set; }
        public object Object { get; set; }
        public int OldInt { get; set; }
        public object OldValue { get; set; }
        public RectangleF OldRect { get; set; }
        public int NewInt { get; set; }
        public object NewValue { get; set; }
        public RectangleF NewRect { get; set; }

        /// <summary>The value before the change for undo, after it for redo.</summary>
        public object GetValue(bool undo)
        {
            return undo ? OldValue : NewValue;
        }

        public override string ToString()
        {
            return $"hint={Hint} subhint={SubHint} object={Object}";
        }
    }
}
