// Stand-in for GoDiagram's GoSelectionEventArgs: the object that entered or left the selection.
using System;

namespace Northwoods.Go
{
    public class GoSelectionEventArgs : EventArgs
    {
        public GoSelectionEventArgs(GoObject obj)
        {
            GoObject = obj;
        }

        public GoObject GoObject { get; }
    }
}
