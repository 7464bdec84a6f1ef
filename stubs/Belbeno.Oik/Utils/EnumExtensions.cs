// Stand-in for Belbeno.Oik.Utils.EnumExtensions of the Belbeno.Oik SDK: enum helpers.
using System;

namespace Belbeno.Oik.Utils
{
    public static class EnumExtensions
    {
        public static T[] GetValues<T>() where T : struct, Enum
        {
            return (T[])Enum.GetValues(typeof(T));
        }

        /// <summary>The enum member name.</summary>
        public static string MyGetName(this Enum value)
        {
            return Enum.GetName(value.GetType(), value);
        }
    }
}
