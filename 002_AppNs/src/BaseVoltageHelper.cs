/*
 * Packs a base voltage in volts and an optional flags value into a BaseVoltage-scoped Guid and
 * unpacks it again, using the shared Utils encoding.
 */
using System;
using System.CodeDom;
using Belbeno.Oik.Tm;

namespace AppNs
{
    public static class BaseVoltageHelper
    {
        public static Guid EncodeGuid( int voltageInVolts, int voltageFlags = 0 )
        {
            return Utils.EncodeGuid( GuidScope.BaseVoltage, voltageInVolts, voltageFlags, 0 );
        }

        public static bool DecodeGuid( Guid guid, out int voltageInVolts, out int voltageFlags )
        {
            return Utils.DecodeGuid( guid, GuidScope.BaseVoltage, out voltageInVolts, out voltageFlags, out _ );
        }
    }
}
