using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Npgsql;

namespace AppNs.Tests
{
    /// <summary>
    /// Fresh PostgreSQL databases for tests, made from 002_AppNs/sql with the role of
    /// stubs/oik-stub-db.sh (cim/cim, port OIK_STUB_SQL_PORT or 5432).
    /// </summary>
    internal static class TestDb
    {
        public static readonly string RepoDir = GetRepoDir();
        public static readonly string FileStore = Path.Combine(RepoDir, "stubs", "oik-data", "filestore");

        static TestDb()
        {
            // The TM server stand-in's file store: the sample one, unless a test says otherwise.
            Environment.SetEnvironmentVariable("OIK_STUB_FILESTORE", FileStore);
        }

        private static int Port => int.TryParse(Environment.GetEnvironmentVariable("OIK_STUB_SQL_PORT"), out var port) ? port : 5432;

        private static string GetRepoDir([CallerFilePath] string path = null)
        {
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), "..", ".."));
        }

        /// <summary>
        /// Creates a database with a unique name; withSample also loads the sample Modus documents.
        /// </summary>
        public static string Create(bool withSample = false)
        {
            var name = "cimtest_" + Guid.NewGuid().ToString("N");
            Execute("postgres", "CREATE DATABASE " + name);
            var files = Directory.GetFiles(Path.Combine(RepoDir, "002_AppNs", "sql"), "*.sql").OrderBy(f => f, StringComparer.Ordinal).ToList();
            if (withSample)
                files.Add(Path.Combine(RepoDir, "stubs", "oik-data", "sample.sql"));
            foreach (var file in files)
                Execute(name, File.ReadAllText(file));
            return name;
        }

        public static void Drop(string name)
        {
            NpgsqlConnection.ClearAllPools();
            Execute("postgres", "DROP DATABASE IF EXISTS " + name + " WITH (FORCE)");
        }

        public static NpgsqlConnection Open(string name)
        {
            var builder = new NpgsqlConnectionStringBuilder { Host = "127.0.0.1", Port = Port, Database = name, Username = "cim", Password = "cim", Pooling = false };
            var connection = new NpgsqlConnection(builder.ConnectionString);
            connection.Open();
            return connection;
        }

        private static void Execute(string name, string sql)
        {
            using (var connection = Open(name))
            using (var cmd = new NpgsqlCommand(sql, connection))
            {
                cmd.ExecuteNonQuery();
            }
        }
    }
}
