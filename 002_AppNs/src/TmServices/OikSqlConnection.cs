using Belbeno.Oik.Tm.Interfaces;
using Dapper;
using Npgsql;

namespace AppNs.TmServices
{
    /// <summary>
    /// Соединение с базой ОИК через порт SQL, выданный сервером при входе.
    /// </summary>
    public class OikSqlConnection : ICommonOikSqlConnection
    {
        public NpgsqlConnection DbConnection { get; }

        static OikSqlConnection()
        {
            // Столбцы вида model_need_update читаются в свойства ModelNeedUpdate.
            DefaultTypeMap.MatchNamesWithUnderscores = true;
        }

        /// <summary>
        /// Хост берётся из адреса сервера ("." - этот компьютер), порт - RbPort, остальное - из
        /// данных входа.
        /// </summary>
        public OikSqlConnection(AppInfrastructure infr)
            : this(infr.LoginInfo, infr.RbPort)
        {
        }

        /// <summary>
        /// Для проверки входа до того, как данные входа зарегистрированы.
        /// </summary>
        internal OikSqlConnection(LoginInfo info, int port)
        {
            var machine = info.MainMachineTms;
            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = string.IsNullOrEmpty(machine) || machine == "." ? "127.0.0.1" : machine,
                Port = port,
                Database = info.SqlDbname,
                Username = info.SqlUser,
                Password = info.SqlPassword,
                Timeout = info.SqlConnectTimeoutInSec
            };
            DbConnection = new NpgsqlConnection(builder.ConnectionString);
        }

        public void Open()
        {
            DbConnection.Open();
        }

        public NpgsqlCommand CreateCommand()
        {
            return DbConnection.CreateCommand();
        }

        public void Dispose()
        {
            DbConnection.Dispose();
        }
    }
}
