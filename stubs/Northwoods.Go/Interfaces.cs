// Stand-in for GoDiagram's graph interfaces (IGoCollection, IGoGraphPart, IGoNode, IGoPort, IGoLink,
// IGoRoutable, IGoUndoableEdit), written from how the application calls them.
using System.Collections.Generic;

namespace Northwoods.Go
{
    public interface IGoCollection : IEnumerable<GoObject>
    {
        void Add(GoObject obj);
    }

    public interface IGoGraphPart
    {
        GoObject GoObject { get; }
        int UserFlags { get; set; }
    }

    public interface IGoNode : IGoGraphPart
    {
        IEnumerable<IGoLink> Links { get; }
        GoPortCollection Ports { get; }
    }

    public interface IGoPort : IGoGraphPart
    {
        GoPortLinkEnumerator Links { get; }
        IGoNode Node { get; }
    }

    public interface IGoLink : IGoGraphPart
    {
        IGoPort FromPort { get; set; }
        IGoPort ToPort { get; set; }
        IGoNode FromNode { get; }
        IGoNode ToNode { get; }
        IGoPort GetOtherPort(IGoPort port);
        void Unlink();
    }

    public interface IGoRoutable
    {
        void CalculateRoute();
    }

    public interface IGoUndoableEdit
    {
        string PresentationName { get; }
    }
}
