// Stand-in for the Oracle client that hands the work to PostgreSQL (see OracleCommand.cs): rows come
// back as the real client gives them: every number as decimal (Oracle NUMBER), column names in
// upper case, a TIMESTAMP WITH TIME ZONE as DateTimeOffset in local time, and a typed getter that
// does not fit the column's type throws InvalidCastException.
using System.Globalization;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleDataReader : IDisposable
    {
        private readonly NpgsqlDataReader _inner;

        internal OracleDataReader(NpgsqlDataReader inner) { _inner = inner; }

        public int FieldCount => _inner.FieldCount;

        public bool HasRows => _inner.HasRows;

        public object this[int i] => GetValue(i);

        public object this[string name] => GetValue(GetOrdinal(name));

        public bool Read() => OracleException.Wrap(() => _inner.Read());

        public Task<bool> ReadAsync() => OracleException.WrapAsync(() => _inner.ReadAsync());

        public string GetName(int i)
        {
            string name = _inner.GetName(i);
            return name == name.ToLowerInvariant() ? name.ToUpperInvariant() : name;
        }

        public int GetOrdinal(string name)
        {
            for (int i = 0; i < FieldCount; i++)
                if (string.Equals(_inner.GetName(i), name, StringComparison.OrdinalIgnoreCase)) return i;
            throw new IndexOutOfRangeException("Unable to find specified column in result set");
        }

        public Type GetFieldType(int i)
        {
            var t = _inner.GetFieldType(i);
            if (t == typeof(DateTime) && _inner.GetDataTypeName(i).Contains("with time zone")) return typeof(DateTimeOffset);
            return IsNumber(t) ? typeof(decimal) : t;
        }

        public bool IsDBNull(int i) => _inner.IsDBNull(i);

        public object GetValue(int i)
        {
            object v = _inner.GetValue(i);
            if (v is DBNull) return v;
            if (IsNumber(v.GetType())) return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            if (v is DateTime d && d.Kind == DateTimeKind.Utc) return new DateTimeOffset(d).ToLocalTime();
            return v;
        }

        public string GetString(int i) => Get<string>(i);

        public decimal GetDecimal(int i) => Get<decimal>(i);

        public int GetInt32(int i) => Convert.ToInt32(Get<decimal>(i));

        public long GetInt64(int i) => Convert.ToInt64(Get<decimal>(i));

        public double GetDouble(int i) => Convert.ToDouble(Get<decimal>(i));

        public DateTime GetDateTime(int i)
        {
            object v = GetValue(i);
            return v is DateTimeOffset o ? o.DateTime : Get<DateTime>(i);
        }

        public T GetFieldValue<T>(int i) => Get<T>(i);

        private T Get<T>(int i)
        {
            object v = GetValue(i);
            if (v is T t) return t;
            throw new InvalidCastException($"Column {GetName(i)} ({_inner.GetDataTypeName(i)}) cannot be read as {typeof(T).Name}");
        }

        private static bool IsNumber(Type t) => t == typeof(short) || t == typeof(int) || t == typeof(long) || t == typeof(decimal) || t == typeof(double) || t == typeof(float);

        public void Close() => _inner.Close();

        public void Dispose() => _inner.Dispose();
    }
}
