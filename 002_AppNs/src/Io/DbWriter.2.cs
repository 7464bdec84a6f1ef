using Dapper;
using Npgsql;

namespace AppNs.Io
{
    public enum DbWriterTarget
    {
        Custom = 0,
        Substation,
        GeneralScheme
    }

    /// <summary>
    /// Only Unknown is explicit; the rest take 1 to 9 by order, so reordering changes their values.
    /// </summary>
    enum SqlTableId
    {
        Unknown = 0,
        Resource,
        Substation,
        VoltageLevel,
        Bay,
        Equipment,
        Terminal,
        ConnectivityNode,
        BaseVoltage,
        TransformerEnd
    }

}
