// Stand-in for GoDiagram's GoSelection: the selected objects of a view and their handles.
using System.Collections;
using System.Collections.Generic;
using System.Drawing;

namespace Northwoods.Go
{
    public class GoSelection : IGoCollection
    {
        const float HandleSize = 6;

        readonly List<GoObject> _items = new List<GoObject>();
        internal readonly List<IGoHandle> Handles = new List<IGoHandle>();

        public GoSelection(GoView view)
        {
            View = view;
        }

        public GoView View { get; }
        public int Count => _items.Count;
        public GoObject Primary => _items.Count > 0 ? _items[0] : null;

        public bool Contains(GoObject obj)
        {
            return _items.Contains(obj);
        }

        public void Add(GoObject obj)
        {
            if (obj == null || _items.Contains(obj))
                return;
            _items.Add(obj);
            obj.AddSelectionHandles(this, obj);
            View?.RaiseObjectGotSelection(obj);
        }

        public void Remove(GoObject obj)
        {
            if (obj == null || !_items.Remove(obj))
                return;
            obj.RemoveSelectionHandles(this);
            View?.RaiseObjectLostSelection(obj);
        }

        public void Clear()
        {
            while (_items.Count > 0)
                Remove(_items[_items.Count - 1]);
        }

        public GoObject Select(GoObject obj)
        {
            foreach (var o in _items.ToArray())
                if (o != obj)
                    Remove(o);
            Add(obj);
            return obj;
        }

        public virtual IGoHandle CreateBoundingHandle(GoObject obj, GoObject selectedObj)
        {
            var h = new GoHandle(obj, 0) { SelectedObject = selectedObj, Bounds = obj.Bounds };
            Handles.Add(h);
            return h;
        }

        // Called by GoObject.AddSelectionHandles: a stroke gets a resize handle at each point
        // (first 1024, last 1025), a labeled link those of its real link, others a bounding box.
        internal void AddHandles(GoObject obj, GoObject selectedObj)
        {
            RemoveHandles(obj);
            if (obj is GoLabeledLink ll)
            {
                ll.RealLink.AddSelectionHandles(this, selectedObj);
                return;
            }
            if (obj is GoStroke s)
            {
                int n = s.PointsCount;
                for (int i = 0; i < n; i++)
                {
                    int id = i == 0 ? GoLink.RelinkableFromHandle : i == n - 1 ? GoLink.RelinkableToHandle : GoLink.RelinkableFromHandle + 2 + i;
                    if (obj.CreateResizeHandle(id) is GoHandle h)
                    {
                        var p = s.GetPoint(i);
                        h.SelectedObject = selectedObj;
                        h.Bounds = new RectangleF(p.X - HandleSize / 2, p.Y - HandleSize / 2, HandleSize, HandleSize);
                        Handles.Add(h);
                    }
                }
                return;
            }
            CreateBoundingHandle(obj, selectedObj);
        }

        internal void RemoveHandles(GoObject obj)
        {
            Handles.RemoveAll(h => h.HandledObject == obj || h.SelectedObject == obj);
        }

        public IEnumerator<GoObject> GetEnumerator()
        {
            return new List<GoObject>(_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
