// Stand-in for GoDiagram's GoInputEventArgs: the state of one mouse/keyboard input on a view.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Northwoods.Go
{
    public class GoInputEventArgs : EventArgs
    {
        public GoInputEventArgs()
        {
        }

        public GoInputEventArgs(GoInputEventArgs e)
        {
            ViewPoint = e.ViewPoint;
            DocPoint = e.DocPoint;
            Buttons = e.Buttons;
            Modifiers = e.Modifiers;
            Key = e.Key;
            Delta = e.Delta;
            MouseEventArgs = e.MouseEventArgs;
        }

        public Point ViewPoint { get; set; }
        public PointF DocPoint { get; set; }
        public MouseButtons Buttons { get; set; }
        public Keys Modifiers { get; set; }
        public Keys Key { get; set; }
        public int Delta { get; set; }
        public MouseEventArgs MouseEventArgs { get; set; }

        public bool Alt => (Modifiers & Keys.Alt) != 0;
        public bool Control => (Modifiers & Keys.Control) != 0;
        public bool Shift => (Modifiers & Keys.Shift) != 0;
        public bool IsContextButton => (Buttons & MouseButtons.Right) != 0;
    }
}
