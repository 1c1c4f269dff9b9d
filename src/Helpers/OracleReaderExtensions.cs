/*
 * Adds null-tolerant column readers to OracleDataReader: each looks up the column's ordinal by
 * name and returns a fallback instead of reading a database NULL.
 */
using Oracle.ManagedDataAccess.Client;

namespace taxpayer_terminal.Helpers
{
    public static class OracleReaderExtensions
    {
        public static string SafeGetString(this OracleDataReader reader, string columnName)
        {
            int ordinal = reader.GetOrdinal(columnName);

            // NULL becomes a C# null.
            return !reader.IsDBNull(ordinal) ? reader.GetString(ordinal) : null;
        }

        public static decimal SafeGetDecimal(this OracleDataReader reader, string columnName)
        {
            int ordinal = reader.GetOrdinal(columnName);

            // NULL becomes 0, so callers cannot tell NULL from a stored zero.
            return !reader.IsDBNull(ordinal) ? reader.GetDecimal(ordinal) : 0;
        }
    }
}
