/*
 * Exposes read-only access to the document version, an optional model timestamp and an update
 * flag.
 */
using System;

namespace AppNs.Model
{
    public interface IDbState
    {
        int XmlDocVersion { get; }
        DateTime? ModelTimestamp { get; }
        bool ModelNeedUpdate { get; }
    }
}
