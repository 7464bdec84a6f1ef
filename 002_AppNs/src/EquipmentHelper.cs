/*
 * Converts between an equipment Guid and its scheme id and item id, using the Equipment scope of
 * the shared Utils encoding.
 */
using System;
using Belbeno.Oik.Tm;

namespace AppNs
{
    public static class EquipmentHelper
    {
        public static Guid EncodeGuid( int schemeId, int itemId )
        {
            return Utils.EncodeGuid( GuidScope.Equipment, schemeId, itemId, 0 );
        }

        public static bool DecodeGuid( Guid guid, out int schemeId, out int itemId )
        {
            return Utils.DecodeGuid( guid, GuidScope.Equipment, out schemeId, out itemId, out _ );
        }
    }
}
