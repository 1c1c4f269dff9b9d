// Stand-in for the Oracle client (Oracle.ManagedDataAccess) that hands the work to PostgreSQL through
// Npgsql; only the members the program calls. The program's SQL goes through unchanged except where
// PostgreSQL cannot take the Oracle form: ':name' binds (by name with BindByName, otherwise by
// position, one value per occurrence, as Oracle binds SQL), RETURNING ... INTO output parameters,
// procedures and functions called as CommandType.StoredProcedure (Output and ReturnValue
// parameters), SYSDATE/SYSTIMESTAMP, seq.NEXTVAL, ROWNUM paging, CONNECT BY LEVEL row generators,
// alias-less subqueries, FOR UPDATE WAIT n, and the target alias in a MERGE's UPDATE SET.
// Oracle functions (NVL, ADD_MONTHS, TRUNC, DUAL, ...) come from the orafce extension.
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;
using Oracle.ManagedDataAccess.Types;

namespace Oracle.ManagedDataAccess.Client
{
    public sealed class OracleCommand : IDisposable
    {
        public OracleCommand() { }

        public OracleCommand(string commandText) { CommandText = commandText; }

        public OracleCommand(string commandText, OracleConnection connection) { CommandText = commandText; Connection = connection; }

        public string CommandText { get; set; }

        public OracleConnection Connection { get; set; }

        public CommandType CommandType { get; set; } = CommandType.Text;

        public bool BindByName { get; set; }

        public OracleParameterCollection Parameters { get; } = new();

        /// <summary>As with the real client, a command runs in its connection's transaction.</summary>
        public OracleTransaction Transaction { get; set; }

        public int CommandTimeout { get; set; }

        public int ExecuteNonQuery() => OracleException.Wrap(() =>
        {
            var (cmd, outputs) = Prepare();
            using (cmd)
            {
                if (outputs.Count == 0 && CommandType != CommandType.StoredProcedure) return cmd.ExecuteNonQuery();
                int rows = 0;
                using (var reader = new OracleDataReader(cmd.ExecuteReader()))
                    while (reader.Read())
                        if (rows++ == 0) SetOutputs(reader, outputs);
                return CommandType == CommandType.StoredProcedure ? -1 : rows;
            }
        });

        public Task<int> ExecuteNonQueryAsync() => Task.FromResult(ExecuteNonQuery());

        public object ExecuteScalar() => OracleException.Wrap(() =>
        {
            using var reader = ExecuteReader();
            return reader.Read() ? reader.GetValue(0) : null;
        });

        public OracleDataReader ExecuteReader() => OracleException.Wrap(() =>
        {
            var (cmd, _) = Prepare();
            return new OracleDataReader(cmd.ExecuteReader(CommandBehavior.Default));
        });

        public Task<OracleDataReader> ExecuteReaderAsync() => Task.FromResult(ExecuteReader());

        public void Dispose() { }

        private static void SetOutputs(OracleDataReader row, List<(OracleParameter Parameter, int Column)> outputs)
        {
            foreach (var (p, column) in outputs)
            {
                object v = row.GetValue(column < 0 ? row.GetOrdinal(p.BindName) : column);
                p.Value = v is DBNull ? DBNull.Value : p.OracleDbType switch
                {
                    OracleDbType.Int16 or OracleDbType.Int32 or OracleDbType.Int64 or OracleDbType.Decimal or OracleDbType.Double
                        => new OracleDecimal(Convert.ToDecimal(v)),
                    OracleDbType.Date or OracleDbType.TimeStamp or OracleDbType.TimeStampTZ => v,
                    _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)
                };
            }
        }

        private (NpgsqlCommand, List<(OracleParameter, int)>) Prepare()
        {
            var outputs = new List<(OracleParameter, int)>();
            var binds = new List<OracleParameter>();
            string sql = CommandType == CommandType.StoredProcedure ? CallText(binds, outputs) : SqlText(binds, outputs);
            var cmd = new NpgsqlCommand(sql, Connection.Inner);
            if (CommandTimeout > 0) cmd.CommandTimeout = CommandTimeout;
            foreach (var p in binds) cmd.Parameters.Add(p.ToNpgsql());
            return (cmd, outputs);
        }

        /// <summary>A function (it has a ReturnValue parameter) is selected, a procedure is CALLed;
        /// OUT arguments are passed as NULL and read back from the row the CALL returns.</summary>
        private string CallText(List<OracleParameter> binds, List<(OracleParameter, int)> outputs)
        {
            var args = new List<string>();
            var ret = Parameters.FirstOrDefault(p => p.Direction == ParameterDirection.ReturnValue);
            if (ret != null) outputs.Add((ret, 0));
            foreach (var p in Parameters.Where(p => p.Direction != ParameterDirection.ReturnValue))
            {
                string arg = p.IsInput ? "$" + (binds.Count + 1) : "NULL";
                if (p.IsInput) binds.Add(p);
                if (p.Direction != ParameterDirection.Input && ret == null) outputs.Add((p, -1));
                args.Add(BindByName ? p.BindName + " => " + arg : arg);
            }
            return (ret != null ? "SELECT " : "CALL ") + CommandText + "(" + string.Join(", ", args) + ")";
        }

        private string SqlText(List<OracleParameter> binds, List<(OracleParameter, int)> outputs)
        {
            var literals = new List<string>();
            string sql = Mask(CommandText, literals);

            // RETURNING ... INTO :a, :b  ->  RETURNING ... (the values are read from the returned row)
            var into = new List<string>();
            sql = Regex.Replace(sql, @"\bRETURNING\s+(.+?)\s+INTO\s+(:\w+(?:\s*,\s*:\w+)*)\s*$", m =>
            {
                into.AddRange(Regex.Matches(m.Groups[2].Value, @":(\w+)").Select(x => x.Groups[1].Value));
                return "RETURNING " + m.Groups[1].Value;
            }, RegexOptions.IgnoreCase | RegexOptions.Singleline);

            sql = Regex.Replace(sql, @"\bSYSDATE\b", "LOCALTIMESTAMP(0)", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bSYSTIMESTAMP\b", "CURRENT_TIMESTAMP", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bFOR\s+UPDATE\s+WAIT\s+\d+", "FOR UPDATE", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\b(\w+)\.NEXTVAL\b", "nextval('$1')", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bWHERE\s+ROWNUM\s*<=\s*(:\w+|\d+)", "LIMIT $1", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bROWNUM\b", "ROW_NUMBER() OVER ()", RegexOptions.IgnoreCase);
            sql = ConnectByLevel(sql);
            sql = MergeSetTargets(sql);
            sql = AliasSubqueries(sql);

            // Binds: by name, one PostgreSQL parameter per distinct name; by position, one per occurrence.
            var names = new List<string>();
            sql = Regex.Replace(sql, @"(?<![:\w$]):([A-Za-z_][\w$#]*)", m =>
            {
                string name = m.Groups[1].Value;
                int index = BindByName ? names.FindIndex(n => n.Equals(name, StringComparison.OrdinalIgnoreCase)) : -1;
                if (index < 0) { names.Add(name); index = names.Count - 1; }
                return "$" + (index + 1);
            });

            if (BindByName)
            {
                var used = new HashSet<OracleParameter>();
                foreach (var name in names.Concat(into))
                {
                    var p = Parameters.FirstOrDefault(x => x.BindName.Equals(name, StringComparison.OrdinalIgnoreCase))
                        ?? throw new OracleException("ORA-01008: not all variables bound", 1008);
                    used.Add(p);
                    if (binds.Count < names.Count) binds.Add(p); else outputs.Add((p, outputs.Count));
                }
                if (Parameters.Any(p => !used.Contains(p))) throw new OracleException("ORA-01036: illegal variable name/number", 1036);
            }
            else
            {
                if (Parameters.Count < names.Count + into.Count) throw new OracleException("ORA-01008: not all variables bound", 1008);
                if (Parameters.Count > names.Count + into.Count) throw new OracleException("ORA-01036: illegal variable name/number", 1036);
                binds.AddRange(Parameters.Take(names.Count));
                foreach (var p in Parameters.Skip(names.Count)) outputs.Add((p, outputs.Count));
            }
            return Unmask(sql, literals);
        }

        /// <summary>FROM DUAL CONNECT BY LEVEL &lt;= n  ->  FROM generate_series(1, n) AS level</summary>
        private static string ConnectByLevel(string sql)
        {
            var m = Regex.Match(sql, @"\bFROM\s+DUAL\s+CONNECT\s+BY\s+LEVEL\s*<=\s*", RegexOptions.IgnoreCase);
            if (!m.Success) return sql;
            int end = ClosingParen(sql, m.Index + m.Length - 1);
            string limit = sql.Substring(m.Index + m.Length, end - m.Index - m.Length).Trim();
            return sql.Substring(0, m.Index) + "FROM generate_series(1, CAST(" + limit + " AS INTEGER)) AS level " + sql.Substring(end);
        }

        /// <summary>MERGE INTO t a ... UPDATE SET a.col = ...  ->  UPDATE SET col = ...</summary>
        private static string MergeSetTargets(string sql)
        {
            var merge = Regex.Match(sql, @"\bMERGE\s+INTO\s+\w+\s+(\w+)", RegexOptions.IgnoreCase);
            var set = Regex.Match(sql, @"\bUPDATE\s+SET\b", RegexOptions.IgnoreCase);
            if (!merge.Success || !set.Success) return sql;
            var when = Regex.Match(sql.Substring(set.Index), @"\bWHEN\b", RegexOptions.IgnoreCase);
            int end = when.Success ? set.Index + when.Index : sql.Length;
            string part = Regex.Replace(sql.Substring(set.Index, end - set.Index), @"\b" + merge.Groups[1].Value + @"\.(\w+)(\s*=)", "$1$2", RegexOptions.IgnoreCase);
            return sql.Substring(0, set.Index) + part + sql.Substring(end);
        }

        /// <summary>Oracle lets a subquery in FROM go without an alias; PostgreSQL 15 does not.</summary>
        private static string AliasSubqueries(string sql)
        {
            int n = 0;
            foreach (Match m in Regex.Matches(sql, @"\bFROM\s*\(", RegexOptions.IgnoreCase).Reverse())
            {
                int close = ClosingParen(sql, m.Index + m.Length - 1);
                if (close >= sql.Length) continue;
                var next = Regex.Match(sql.Substring(close + 1), @"^\s*(\w*)");
                string word = next.Groups[1].Value.ToUpperInvariant();
                if (word == "" || word is "WHERE" or "ORDER" or "GROUP" or "HAVING" or "UNION" or "FETCH" or "OFFSET" or "LIMIT")
                    sql = sql.Insert(close + 1, " sq" + ++n);
            }
            return sql;
        }

        /// <summary>Index of the ')' that closes the one at start (or of the first unmatched ')' after start).</summary>
        private static int ClosingParen(string sql, int start)
        {
            int depth = sql[start] == '(' ? 0 : 1;
            for (int i = start; i < sql.Length; i++)
            {
                if (sql[i] == '(') depth++;
                else if (sql[i] == ')' && --depth == 0) return i;
            }
            return sql.Length;
        }

        /// <summary>Replaces string literals, quoted names and comments by \u0001n\u0001 so that the rewrites
        /// above never touch them.</summary>
        private static string Mask(string sql, List<string> literals)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < sql.Length; i++)
            {
                int end = -1;
                if (sql[i] == '\'' || sql[i] == '"')
                {
                    end = i + 1;
                    while (end < sql.Length && (sql[end] != sql[i] || (end + 1 < sql.Length && sql[end + 1] == sql[i] && ++end > 0))) end++;
                }
                else if (sql[i] == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    end = sql.IndexOf('\n', i);
                    if (end < 0) end = sql.Length - 1; else end--;
                }
                else if (sql[i] == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? sql.Length - 1 : end + 1;
                }
                if (end < 0) { sb.Append(sql[i]); continue; }
                end = Math.Min(end, sql.Length - 1);
                literals.Add(sql.Substring(i, end - i + 1));
                sb.Append('\u0001').Append(literals.Count - 1).Append('\u0001');
                i = end;
            }
            return sb.ToString();
        }

        private static string Unmask(string sql, List<string> literals)
            => Regex.Replace(sql, "\u0001(\\d+)\u0001", m => literals[int.Parse(m.Groups[1].Value)]);
    }
}
