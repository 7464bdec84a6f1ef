// Stand-in for parts of the Belbeno.Oik SDK that the program names only in using directives
// (Belbeno.Oik.Tm.Helpers, .Tm.Native.Api, .Tm.GI); nothing in them is used, so each holds only a
// marker to make the namespace exist (an empty namespace is not seen from another assembly).
namespace Belbeno.Oik.Tm.Helpers
{
    internal static class NamespaceMarker
    {
    }
}

namespace Belbeno.Oik.Tm.Native.Api
{
    internal static class NamespaceMarker
    {
    }
}

namespace Belbeno.Oik.Tm.GI
{
    internal static class NamespaceMarker
    {
    }
}
