// Stand-in for GoDiagram's GoTool: base of the tools a view hands its input to.
using System;
using System.Windows.Forms;

namespace Northwoods.Go
{
    [Serializable]
    public class GoTool : IGoTool
    {
        public GoTool(GoView view)
        {
            View = view;
        }

        public GoView View { get; }
        public GoSelection Selection => View.Selection;
        public GoInputEventArgs LastInput => View.LastInput;
        public GoInputEventArgs FirstInput => View.FirstInput;

        public virtual bool CanStart()
        {
            return false;
        }

        public virtual void Start()
        {
        }

        public virtual void Stop()
        {
        }

        public virtual void DoMouseDown()
        {
        }

        public virtual void DoMouseMove()
        {
        }

        public virtual void DoMouseUp()
        {
            StopTool();
        }

        public virtual void DoMouseWheel()
        {
            View.DoWheel(LastInput);
        }

        public virtual void DoKeyDown()
        {
            if (LastInput.Key == Keys.Escape)
                DoCancelMouse();
        }

        public virtual void DoCancelMouse()
        {
            StopTool();
        }

        public void StopTool()
        {
            if (View.Tool == this)
                View.Tool = null;
        }

        protected bool IsBeyondDragSize()
        {
            var a = FirstInput.ViewPoint;
            var b = LastInput.ViewPoint;
            var s = SystemInformation.DragSize;
            return Math.Abs(a.X - b.X) > s.Width / 2 || Math.Abs(a.Y - b.Y) > s.Height / 2;
        }
    }
}
