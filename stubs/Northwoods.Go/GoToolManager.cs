// Stand-in for GoDiagram's GoToolManager: the default tool; it hands a mouse press to the first
// of the view's MouseDownTools that can start, and handles the Delete key.
using System;
using System.Windows.Forms;

namespace Northwoods.Go
{
    [Serializable]
    public class GoToolManager : GoTool
    {
        public GoToolManager(GoView view) : base(view)
        {
        }

        public bool Started { get; set; }

        public override void DoMouseDown()
        {
            foreach (var tool in View.MouseDownTools)
            {
                if (tool != null && tool.CanStart())
                {
                    View.Tool = tool;
                    tool.DoMouseDown();
                    return;
                }
            }
        }

        public override void DoMouseUp()
        {
        }

        /// <summary>
        /// Only Delete is mapped to a command here. Other keys fall through to GoTool, which reacts
        /// only to Escape. The library's tool manager also maps other keyboard commands, such as
        /// select-all and undo.
        /// </summary>
        public override void DoKeyDown()
        {
            if (LastInput.Key == Keys.Delete)
                View.EditDelete();
            else
                base.DoKeyDown();
        }

        public override void DoCancelMouse()
        {
        }
    }

    // Right button: on release shows the picked object's context menu or the background one.
    internal class GoToolContext : GoTool
    {
        public GoToolContext(GoView view) : base(view)
        {
        }

        public override bool CanStart()
        {
            return LastInput.IsContextButton;
        }

        public override void DoMouseUp()
        {
            var e = LastInput;
            StopTool();
            var obj = View.PickObject(true, false, e.DocPoint, false);
            if (obj == null)
            {
                View.RaiseBackgroundContextClicked(e);
                return;
            }
            var top = obj.TopLevelObject;
            if (!Selection.Contains(top))
                Selection.Select(top);
            for (var o = obj; o != null; o = o.Parent)
            {
                var menu = o.GetContextMenuStrip(View);
                if (menu != null)
                {
                    menu.Show(View, e.ViewPoint);
                    return;
                }
            }
        }
    }

    // Left press on an object: selects it and moves the selection while the mouse drags.
    internal class GoToolDragging : GoTool
    {
        System.Drawing.PointF _last;
        bool _moving;

        public GoToolDragging(GoView view) : base(view)
        {
        }

        public override bool CanStart()
        {
            return LastInput.Buttons == MouseButtons.Left && View.PickSelectable(LastInput.DocPoint) != null;
        }

        public override void DoMouseDown()
        {
            var obj = View.PickSelectable(LastInput.DocPoint);
            // In this stub, Ctrl or Shift only toggles the pressed object in the selection, and a
            // later drag always moves it. In the library, a Ctrl-drag copies the selection
            // instead.
            if (LastInput.Control || LastInput.Shift)
            {
                if (Selection.Contains(obj))
                    Selection.Remove(obj);
                else
                    Selection.Add(obj);
            }
            else if (!Selection.Contains(obj))
            {
                Selection.Select(obj);
            }
            _last = LastInput.DocPoint;
            _moving = false;
        }

        public override void DoMouseMove()
        {
            if (!_moving)
            {
                if (!IsBeyondDragSize())
                    return;
                _moving = true;
                View.StartTransaction();
            }
            var p = LastInput.DocPoint;
            var grid = View.BackgroundGrid;
            var primary = Selection.Primary;
            if (grid.SnapDrag == GoViewSnapStyle.Jump && primary != null)
            {
                // The primary object's position jumps from grid point to grid point.
                var pos = primary.Position;
                var snapped = grid.FindNearestGridPoint(new System.Drawing.PointF(pos.X + p.X - _last.X, pos.Y + p.Y - _last.Y), primary);
                p = new System.Drawing.PointF(_last.X + snapped.X - pos.X, _last.Y + snapped.Y - pos.Y);
            }
            View.MoveSelection(p.X - _last.X, p.Y - _last.Y);
            _last = p;
        }

        public override void DoMouseUp()
        {
            if (_moving)
            {
                View.Document.DoDelayedRouting(Selection);
                View.FinishTransaction("Move");
            }
            _moving = false;
            StopTool();
        }
    }

    // Left press on empty canvas: clears the selection.
    internal class GoToolSelecting : GoTool
    {
        public GoToolSelecting(GoView view) : base(view)
        {
        }

        public override bool CanStart()
        {
            return LastInput.Buttons == MouseButtons.Left;
        }

        public override void DoMouseDown()
        {
            if (!LastInput.Control && !LastInput.Shift)
                Selection.Clear();
        }
    }
}
