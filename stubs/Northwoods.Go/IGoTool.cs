// Stand-in for GoDiagram's IGoTool: a tool the view hands its input to.
namespace Northwoods.Go
{
    public interface IGoTool
    {
        bool CanStart();
        void Start();
        void Stop();
        void DoMouseDown();
        void DoMouseMove();
        void DoMouseUp();
        void DoMouseWheel();
        void DoKeyDown();
        void DoCancelMouse();
    }
}
