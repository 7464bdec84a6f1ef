// Stand-in for the extension helpers of Belbeno.Oik.Utils in the Belbeno.Oik SDK.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Belbeno.Oik.Utils
{
    public static class DbExtensions
    {
        /// <summary>DBNull.Value for null, otherwise the value itself.</summary>
        public static object ToDbNull(this object value)
        {
            return value ?? DBNull.Value;
        }
    }

    public static class GuidExtensions
    {
        /// <summary>True for null and for Guid.Empty.</summary>
        public static bool IsEmpty(this Guid? value)
        {
            return value == null || value.Value == Guid.Empty;
        }
    }

    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
            {
                action(item);
            }
        }
    }

    public static class XmlWriterExtensions
    {
        /// <summary>Writes name="value" (Guid "D" text) when the condition is true.</summary>
        public static void WriteAttributeIfCondition(this XmlWriter writer, string name, Guid value, bool condition)
        {
            if (condition)
            {
                writer.WriteAttributeString(name, value.ToString());
            }
        }
    }
}
