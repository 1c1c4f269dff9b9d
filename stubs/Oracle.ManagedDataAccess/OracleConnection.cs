// Stand-in for the Oracle client that hands the work to PostgreSQL (see OracleCommand.cs): the
// connection string is an Npgsql one (Host=...;Database=...), and a transaction covers every command
// of its connection, as with the real client.
using System.Data;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleConnection : IDisposable
    {
        internal readonly NpgsqlConnection Inner;

        public OracleConnection(string connectionString) { Inner = new NpgsqlConnection(connectionString); }

        public ConnectionState State => Inner.State;

        public void Open() => OracleException.Wrap(() => { Inner.Open(); return 0; });

        public Task OpenAsync() => OracleException.WrapAsync(async () => { await Inner.OpenAsync(); return 0; });

        public void Close() => Inner.Close();

        public void Dispose() => Inner.Dispose();

        public OracleTransaction BeginTransaction() => new OracleTransaction(Inner.BeginTransaction());

        public OracleTransaction BeginTransaction(IsolationLevel level) => new OracleTransaction(Inner.BeginTransaction(level));
    }

    public sealed class OracleTransaction : IDisposable
    {
        private readonly NpgsqlTransaction _inner;

        internal OracleTransaction(NpgsqlTransaction inner) { _inner = inner; }

        public void Commit() => OracleException.Wrap(() => { _inner.Commit(); return 0; });

        public void Rollback() => OracleException.Wrap(() => { _inner.Rollback(); return 0; });

        public void Dispose() => _inner.Dispose();
    }

    public sealed class OracleException : System.Data.Common.DbException
    {
        public OracleException(string message, int number, Exception inner = null) : base(message, inner) { Number = number; }

        /// <summary>The ORA- error number; 20000 for any PostgreSQL error.</summary>
        public int Number { get; }

        internal static T Wrap<T>(Func<T> work)
        {
            try { return work(); }
            catch (NpgsqlException ex) { throw new OracleException("ORA-20000: " + ex.Message, 20000, ex); }
        }

        internal static async Task<T> WrapAsync<T>(Func<Task<T>> work)
        {
            try { return await work(); }
            catch (NpgsqlException ex) { throw new OracleException("ORA-20000: " + ex.Message, 20000, ex); }
        }
    }

    /// <summary>Fills a DataTable from its select command, opening the connection if needed.</summary>
    public sealed class OracleDataAdapter
    {
        public OracleDataAdapter(string selectCommandText, OracleConnection connection)
        {
            SelectCommand = new OracleCommand(selectCommandText, connection);
        }

        public OracleCommand SelectCommand { get; }

        public int Fill(DataTable table)
        {
            var conn = SelectCommand.Connection;
            bool open = conn.State == ConnectionState.Open;
            if (!open) conn.Open();
            try
            {
                using var reader = SelectCommand.ExecuteReader();
                int start = table.Rows.Count;
                for (int i = 0; i < reader.FieldCount; i++)
                    if (!table.Columns.Contains(reader.GetName(i)))
                        table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                while (reader.Read())
                {
                    var row = table.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.GetValue(i);
                    table.Rows.Add(row);
                }
                return table.Rows.Count - start;
            }
            finally { if (!open) conn.Close(); }
        }
    }
}
