// Stand-in for Belbeno.Oik.Tm.Api.OikSqlApi of the Belbeno.Oik SDK: keeps the application's SQL
// connection factory.
using System;
using Belbeno.Oik.Tm.Interfaces;

namespace Belbeno.Oik.Tm.Api
{
    public class OikSqlApi : IOikSqlApi
    {
        internal Func<ICommonOikSqlConnection> CreateConnection { get; private set; }

        public void SetCreateOikSqlConnection(Func<ICommonOikSqlConnection> createConnection)
        {
            CreateConnection = createConnection;
        }
    }
}
