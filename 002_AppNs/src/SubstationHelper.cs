/*
 * Maps a substation's scheme id to a Substation-scoped Guid and back. The other two number slots
 * of the encoding stay zero.
 */
using System;
using Belbeno.Oik.Tm;

namespace AppNs
{
    public static class SubstationHelper
    {
        public static Guid EncodeGuid( int schemeId )
        {
            return Utils.EncodeGuid( GuidScope.Substation, schemeId, 0, 0 );
        }

        public static bool DecodeGuid( Guid guid, out int schemeId )
        {
            return Utils.DecodeGuid( guid, GuidScope.Substation, out schemeId, out _, out _ );
        }
    }
}
