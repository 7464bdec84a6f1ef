/*
 * Uses the same byte layout as terminal Guids (scheme id, item id, then a one-byte terminal number
 * at byte 9), but the scope byte written and checked is TransformerEnd.
 */
using System;
using Belbeno.Oik.Tm;

namespace AppNs
{
    public static class TransformerEndHelper
    {
        public static Guid EncodeGuid( int schemeId, int itemId, byte terminalNum )
        {
            byte[][] arrays = [BitConverter.GetBytes( schemeId ), BitConverter.GetBytes( itemId )];
            return Utils.EncodeGuid( GuidScope.TransformerEnd, arrays, terminalNum );
        }

        public static bool DecodeGuid( Guid guid, out int schemeId, out int itemId, out byte terminalNum )
        {
            return Utils.DecodeGuidIntIntByte( guid, GuidScope.TransformerEnd, out schemeId, out itemId, out terminalNum );
        }
    }
}
