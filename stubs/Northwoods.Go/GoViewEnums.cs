// Stand-in for GoDiagram's view enums (GoViewDisableKeys, GoViewGridStyle, GoViewSnapStyle).
using System;

namespace Northwoods.Go
{
    [Flags]
    public enum GoViewDisableKeys
    {
        None = 0,
        ArrowScroll = 1,
        Page = 2,
        Home = 4,
        End = 8,
    }

    public enum GoViewGridStyle
    {
        None,
        Dot,
        Cross,
        Line,
    }

    public enum GoViewSnapStyle
    {
        None,
        Jump,
    }
}
