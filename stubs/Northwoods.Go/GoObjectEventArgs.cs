// Stand-in for GoDiagram's GoObjectEventArgs: an input event aimed at an object.
namespace Northwoods.Go
{
    public class GoObjectEventArgs : GoInputEventArgs
    {
        public GoObjectEventArgs(GoObject obj, GoInputEventArgs input) : base(input)
        {
            GoObject = obj;
        }

        public GoObject GoObject { get; }
    }
}
