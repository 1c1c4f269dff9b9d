// Stand-in for the Oracle client that hands the work to PostgreSQL (see OracleCommand.cs): bind
// parameters. A value is converted to the parameter's OracleDbType (or the type inferred from the
// value) the way the real client converts it, and sent to PostgreSQL with the matching type; where
// the SQL compares or stores text as a number, the database converts it as Oracle does (start.sh).
using System.Collections;
using System.Data;
using System.Globalization;
using Npgsql;
using NpgsqlTypes;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>
    /// Bind parameters: an OracleParameter holds a name, a direction, a value and an optional
    /// OracleDbType, which is inferred from the value when it is unset. ToNpgsql converts the value
    /// with invariant culture to the matching PostgreSQL type and keeps null as DBNull. The
    /// collection looks names up ignoring case and any leading ':'.
    /// </summary>
    public enum OracleDbType { Char, Date, Decimal, Double, Int16, Int32, Int64, NVarchar2, TimeStamp, TimeStampTZ, Varchar2 }

    public sealed class OracleParameter
    {
        private OracleDbType? _type;

        public OracleParameter() { }

        public OracleParameter(string name, object value) { ParameterName = name; Value = value; }

        public OracleParameter(string name, OracleDbType type) { ParameterName = name; _type = type; }

        public OracleParameter(string name, OracleDbType type, ParameterDirection direction) : this(name, type) { Direction = direction; }

        public string ParameterName { get; set; }

        public OracleDbType OracleDbType { get => _type ?? Infer(Value); set => _type = value; }

        public ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        /// <summary>
        /// ToNpgsql does not read Size, unlike the Oracle client, which uses it to size the buffer
        /// of output text parameters.
        /// </summary>
        public int Size { get; set; }

        public object Value { get; set; }

        /// <summary>The bind name: a leading ':' is not part of it.</summary>
        internal string BindName => (ParameterName ?? "").TrimStart(':');

        internal bool IsInput => Direction == ParameterDirection.Input || Direction == ParameterDirection.InputOutput;

        private static OracleDbType Infer(object value) => value switch
        {
            short or int or byte => OracleDbType.Int32,
            long => OracleDbType.Int64,
            decimal or double or float => OracleDbType.Decimal,
            DateTime => OracleDbType.Date,
            DateTimeOffset => OracleDbType.TimeStampTZ,
            _ => OracleDbType.Varchar2
        };

        internal NpgsqlParameter ToNpgsql()
        {
            object v = Value is null || Value is DBNull ? DBNull.Value : Value;
            var type = OracleDbType;
            switch (type)
            {
                case OracleDbType.Int16:
                case OracleDbType.Int32:
                    return Typed(NpgsqlDbType.Integer, v, x => Convert.ToInt32(x, CultureInfo.InvariantCulture));
                case OracleDbType.Int64:
                    return Typed(NpgsqlDbType.Bigint, v, x => Convert.ToInt64(x, CultureInfo.InvariantCulture));
                case OracleDbType.Decimal:
                case OracleDbType.Double:
                    return Typed(NpgsqlDbType.Numeric, v, x => Convert.ToDecimal(x, CultureInfo.InvariantCulture));
                case OracleDbType.Date:
                case OracleDbType.TimeStamp:
                    return Typed(NpgsqlDbType.Timestamp, v, x => x is DateTimeOffset o ? o.DateTime : DateTime.SpecifyKind(Convert.ToDateTime(x, CultureInfo.InvariantCulture), DateTimeKind.Unspecified));
                case OracleDbType.TimeStampTZ:
                    return Typed(NpgsqlDbType.TimestampTz, v, x => x is DateTimeOffset o ? o.UtcDateTime : Convert.ToDateTime(x, CultureInfo.InvariantCulture).ToUniversalTime());
                default:
                    return Typed(NpgsqlDbType.Text, v, x => x is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(x, CultureInfo.InvariantCulture));
            }
        }

        private static NpgsqlParameter Typed(NpgsqlDbType type, object v, Func<object, object> convert)
            => new NpgsqlParameter { NpgsqlDbType = type, Value = v is DBNull ? v : convert(v) };
    }

    public sealed class OracleParameterCollection : IEnumerable<OracleParameter>
    {
        private readonly List<OracleParameter> _items = new();

        public int Count => _items.Count;

        public OracleParameter this[int index] => _items[index];

        public OracleParameter this[string name] => _items.FirstOrDefault(p => string.Equals(p.BindName, name.TrimStart(':'), StringComparison.OrdinalIgnoreCase))
            ?? throw new IndexOutOfRangeException("No parameter named " + name);

        public OracleParameter Add(OracleParameter parameter) { _items.Add(parameter); return parameter; }

        public OracleParameter Add(string name, object value) => Add(new OracleParameter(name, value));

        public OracleParameter Add(string name, OracleDbType type) => Add(new OracleParameter(name, type));

        public OracleParameter Add(string name, OracleDbType type, int size) => Add(new OracleParameter(name, type) { Size = size });

        public void AddRange(OracleParameter[] parameters) => _items.AddRange(parameters);

        public void Clear() => _items.Clear();

        public IEnumerator<OracleParameter> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
