// Stand-in for GoDiagram's IGoHandle: a selection handle shown on a selected object.
using System.Drawing;

namespace Northwoods.Go
{
    public interface IGoHandle
    {
        GoObject HandledObject { get; }
        GoObject SelectedObject { get; }
        int HandleID { get; }
        RectangleF Bounds { get; set; }
    }

    internal class GoHandle : IGoHandle
    {
        public GoHandle(GoObject handled, int id)
        {
            HandledObject = handled;
            HandleID = id;
        }

        public GoObject HandledObject { get; }
        public GoObject SelectedObject { get; internal set; }
        public int HandleID { get; }
        public RectangleF Bounds { get; set; }
    }
}
