/*
 * Builds and reads connectivity-node Guids that carry a scheme id and a node number, and tests
 * whether such a Guid belongs to the general scheme.
 */
using System;
using Belbeno.Oik.Tm;

namespace AppNs
{
    public static class ConnectivityNodeHelper
    {
        public static Guid EncodeGuid( int schemeId, int nodeNumber )
        {
            return Utils.EncodeGuid( GuidScope.ConnectivityNode, schemeId, nodeNumber, 0 );
        }

        public static bool DecodeGuid( Guid guid, out int schemeId, out int nodeNumber )
        {
            return Utils.DecodeGuid( guid, GuidScope.ConnectivityNode, out schemeId, out nodeNumber, out _ );
        }

        public static bool IsGeneralScheme( Guid guid )
        {
            // A Guid of another scope fails to decode, so the result is false rather than a
            // comparison against a zeroed scheme id.
            return DecodeGuid( guid, out int schemeId, out _ ) && schemeId == AppConsts.GeneralSchemeId;
        }
    }
}
