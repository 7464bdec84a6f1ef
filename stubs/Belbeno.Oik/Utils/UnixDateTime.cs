// Stand-in for Belbeno.Oik.Utils.UnixDateTime of the Belbeno.Oik SDK: Unix time conversion.
using System;

namespace Belbeno.Oik.Utils
{
    public static class UnixDateTime
    {
        /// <summary>1970-01-01 UTC plus the seconds; the result is UTC.</summary>
        public static DateTime ToDateTime(uint seconds)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds);
        }
    }
}
