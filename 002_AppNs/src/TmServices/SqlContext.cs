/*
 * Wraps an OikSqlConnection that it owns. Callers open the connection, may begin a transaction,
 * run their commands and commit, and Dispose then frees any transaction and the connection.
 * Transactions happen only when both the caller and AppConsts.AllowTransactions allow them;
 * otherwise begin and commit do nothing.
 */
using System;
using Npgsql;

namespace AppNs.TmServices
{
    /// <summary>
    /// Соединение с необязательной транзакцией; незавершённая транзакция откатывается при Dispose.
    /// </summary>
    public class SqlContext : IDisposable
    {
        private readonly bool _allowTransactions;
        private NpgsqlTransaction _transaction;

        public OikSqlConnection OikSqlConnection { get; }

        public SqlContext(OikSqlConnection connection, bool allowTransactions)
        {
            OikSqlConnection = connection;
            _allowTransactions = allowTransactions && AppConsts.AllowTransactions;
        }

        public void OpenConnection()
        {
            OikSqlConnection.Open();
        }

        /// <summary>
        /// Без разрешения транзакций команды выполняются каждая сама по себе.
        /// </summary>
        public void BeginTransaction()
        {
            if (!_allowTransactions)
                return;

            // The connection must already be open through OpenConnection.
            _transaction = OikSqlConnection.DbConnection.BeginTransaction();
        }

        public void CommitTransaction()
        {
            if (_transaction == null)
                return;

            _transaction.Commit();
            _transaction.Dispose();
            // Cleared so that Dispose does not touch a committed transaction.
            _transaction = null;
        }

        public void Dispose()
        {
            // An uncommitted transaction is disposed before its connection, which rolls it back.
            _transaction?.Dispose();
            _transaction = null;
            OikSqlConnection.Dispose();
        }
    }
}
