// Stand-in for the Oracle client that hands the work to PostgreSQL (see OracleCommand.cs): rows come
// back as the real client gives them: every number as decimal (Oracle NUMBER), column names in
// upper case, a TIMESTAMP WITH TIME ZONE as DateTimeOffset in local time, GetString gives the text
// of a number or date column, and another typed getter that does not fit the column's type throws
// InvalidCastException. The rows are read in full when the command runs, so that, as with the real
// client, the connection takes further commands while a reader of it is open.
using System.Globalization;
using Npgsql;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleDataReader : IDisposable
    {
        private readonly string[] _names, _typeNames;
        private readonly Type[] _types;
        private readonly List<object[]> _rows = new();
        private int _row = -1;

        internal OracleDataReader(NpgsqlDataReader inner)
        {
            using (inner)
            {
                _names = Enumerable.Range(0, inner.FieldCount).Select(inner.GetName).ToArray();
                _typeNames = Enumerable.Range(0, inner.FieldCount).Select(inner.GetDataTypeName).ToArray();
                _types = Enumerable.Range(0, inner.FieldCount).Select(inner.GetFieldType).ToArray();
                while (inner.Read())
                {
                    var values = new object[inner.FieldCount];
                    inner.GetValues(values);
                    _rows.Add(values);
                }
            }
        }

        public int FieldCount => _names.Length;

        public bool HasRows => _rows.Count > 0;

        public object this[int i] => GetValue(i);

        public object this[string name] => GetValue(GetOrdinal(name));

        public bool Read() => ++_row < _rows.Count;

        public Task<bool> ReadAsync() => Task.FromResult(Read());

        public string GetName(int i)
        {
            string name = _names[i];
            return name == name.ToLowerInvariant() ? name.ToUpperInvariant() : name;
        }

        public int GetOrdinal(string name)
        {
            for (int i = 0; i < FieldCount; i++)
                if (string.Equals(_names[i], name, StringComparison.OrdinalIgnoreCase)) return i;
            throw new IndexOutOfRangeException("Unable to find specified column in result set");
        }

        public Type GetFieldType(int i)
        {
            var t = _types[i];
            if (t == typeof(DateTime) && _typeNames[i].Contains("with time zone")) return typeof(DateTimeOffset);
            return IsNumber(t) ? typeof(decimal) : t;
        }

        public bool IsDBNull(int i) => _rows[_row][i] is DBNull;

        public object GetValue(int i)
        {
            object v = _rows[_row][i];
            if (v is DBNull) return v;
            if (IsNumber(v.GetType())) return Convert.ToDecimal(v, CultureInfo.InvariantCulture);
            if (v is DateTime d && d.Kind == DateTimeKind.Utc) return new DateTimeOffset(d).ToLocalTime();
            return v;
        }

        /// <summary>As the real client: the text of a number (no trailing zeros, as Oracle keeps a NUMBER) or a date.</summary>
        public string GetString(int i) => GetValue(i) switch
        {
            decimal d => (d / 1.000000000000000000000000000000000m).ToString(CultureInfo.InvariantCulture),
            DateTime or DateTimeOffset => GetValue(i).ToString(),
            _ => Get<string>(i)
        };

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
            throw new InvalidCastException($"Column {GetName(i)} ({_typeNames[i]}) cannot be read as {typeof(T).Name}");
        }

        private static bool IsNumber(Type t) => t == typeof(short) || t == typeof(int) || t == typeof(long) || t == typeof(decimal) || t == typeof(double) || t == typeof(float);

        public void Close() { }

        public void Dispose() { }
    }
}
