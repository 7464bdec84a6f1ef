/*
 * Encodes a terminal as scheme id, item id and terminal number in a Terminal-scoped Guid, and
 * decodes it back.
 */
using System;
using Belbeno.Oik.Tm;

namespace AppNs
{
    public static class TerminalHelper
    {
        public static Guid EncodeGuid( int schemeId, int itemId, byte terminalNum )
        {
            // The two fragments fill bytes 1–4 and 5–8, which puts terminalNum at byte 9, exactly
            // where DecodeGuidIntIntByte reads it.
            byte[][] arrays = [BitConverter.GetBytes( schemeId ), BitConverter.GetBytes( itemId )];
            return Utils.EncodeGuid( GuidScope.Terminal, arrays, terminalNum );
        }

        public static bool DecodeGuid( Guid guid, out int schemeId, out int itemId, out byte terminalNum )
        {
            return Utils.DecodeGuidIntIntByte( guid, GuidScope.Terminal, out schemeId, out itemId, out terminalNum );
        }

        public static bool IsGeneralScheme( Guid guid )
        {
            return DecodeGuid( guid, out int schemeId, out _, out _ ) && schemeId == AppConsts.GeneralSchemeId;
        }
    }
}
