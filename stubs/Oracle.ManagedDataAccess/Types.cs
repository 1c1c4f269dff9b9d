// Stand-in for the Oracle client that hands the work to PostgreSQL (see OracleCommand.cs): a NUMBER
// as an output parameter returns it, as the real client does.
namespace Oracle.ManagedDataAccess.Types
{
    public readonly struct OracleDecimal
    {
        public OracleDecimal(decimal value) { Value = value; }

        public decimal Value { get; }

        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
