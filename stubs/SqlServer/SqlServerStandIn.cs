// STAND-IN FOR SQL SERVER, which can't be had here. Not part of QUANERIX itself.
// An ADO.NET provider (registered in App.config's system.data/DbProviderFactories) that keeps the
// database in a SQLite file through Mono.Data.Sqlite and runs the T-SQL that QUANERIX sends,
// rewritten where SQLite's dialect differs. It covers only what the project sends: no general
// T-SQL engine. A new database file is created from the schema named by the connection
// string's "Schema" key (a path under the program's folder).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class StandInFactory : DbProviderFactory
    {
        public static readonly StandInFactory Instance = new StandInFactory();

        public override DbConnection CreateConnection() { return new StandInConnection(); }
        public override DbCommand CreateCommand() { return new StandInCommand(); }
        public override DbDataAdapter CreateDataAdapter() { return new StandInDataAdapter(); }
    }

    class StandInDataAdapter : DbDataAdapter
    {
    }

    public class StandInConnection : DbConnection
    {
        static readonly object schemaLock = new object();
        internal readonly SqliteConnection Sqlite = new SqliteConnection();

        public override string ConnectionString { get; set; }
        /// <summary>
        /// Database always reports "main" here, unlike SqlConnection, which reports the current
        /// catalog.
        /// </summary>
        public override string Database { get { return "main"; } }
        public override string DataSource { get { return Sqlite.DataSource; } }
        /// <summary>
        /// ServerVersion gives SQLite's version string here, not a SQL Server version.
        /// </summary>
        public override string ServerVersion { get { return Sqlite.ServerVersion; } }
        public override ConnectionState State { get { return Sqlite.State; } }

        public override void Open()
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = ConnectionString };
            string schema = builder.ContainsKey("Schema") ? builder["Schema"].ToString() : null;
            builder.Remove("Schema");
            // Data Source is taken as a file path under the program's folder, not a server name. A
            // missing file is created and filled from the Schema file, whereas SQL Server makes
            // Open fail for a database that does not exist.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, builder["Data Source"].ToString());
            builder["Data Source"] = file;
            Sqlite.ConnectionString = builder.ConnectionString;
            lock (schemaLock)
            {
                bool isNew = !File.Exists(file);
                Sqlite.Open();
                new SqliteCommand("PRAGMA busy_timeout = 30000", Sqlite).ExecuteNonQuery();
                if (isNew && schema != null)
                {
                    LoadSchema(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, schema)));
                }
            }
        }

        // Batches end at a line "GO"; a procedure's body is kept and run by EXEC.
        void LoadSchema(string schema)
        {
            new SqliteCommand("CREATE TABLE StandIn_Procedures(name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)", Sqlite).ExecuteNonQuery();
            foreach (string batch in Regex.Split(schema, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
            {
                List<string> literals = new List<string>();
                Match procedure = Regex.Match(TSql.Mask(batch, literals), @"^\s*CREATE\s+PROC(?:EDURE)?\s+(?:dbo\.)?(\w+)\s+AS\s+(?:BEGIN\b(.*)\bEND|(.*))\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
                if (procedure.Success)
                {
                    SqliteCommand insert = new SqliteCommand("INSERT INTO StandIn_Procedures(name, body) VALUES (@name, @body)", Sqlite);
                    insert.Parameters.AddWithValue("@name", procedure.Groups[1].Value);
                    insert.Parameters.AddWithValue("@body", TSql.Unmask(procedure.Groups[2].Value + procedure.Groups[3].Value, literals));
                    insert.ExecuteNonQuery();
                }
                else
                {
                    using (StandInCommand command = new StandInCommand { Connection = this, CommandText = batch })
                    {
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        internal string ProcedureBody(string name)
        {
            SqliteCommand select = new SqliteCommand("SELECT body FROM StandIn_Procedures WHERE name = @name", Sqlite);
            select.Parameters.AddWithValue("@name", name);
            object body = select.ExecuteScalar();
            if (body == null)
            {
                // A missing procedure throws InvalidOperationException here, whereas SqlClient
                // throws SqlException.
                throw new InvalidOperationException("Could not find stored procedure '" + name + "'.");
            }
            return body.ToString();
        }

        public override void Close() { Sqlite.Close(); }
        /// <summary>
        /// ChangeDatabase always throws here, unlike SqlConnection, which switches to the named
        /// catalog.
        /// </summary>
        public override void ChangeDatabase(string databaseName) { throw new NotSupportedException(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Sqlite.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return new StandInCommand { Connection = this }; }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Sqlite.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    public class StandInCommand : DbCommand
    {
        readonly SqliteCommand parameters = new SqliteCommand();

        public override string CommandText { get; set; }
        /// <summary>
        /// CommandTimeout is stored but never applied, and CommandType is never read, so a
        /// StoredProcedure command still runs its text as T-SQL. SqlCommand enforces the timeout,
        /// which defaults to 30 seconds, and calls the named procedure.
        /// </summary>
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        /// <summary>
        /// Parameters added to this collection stay on an inner SqliteCommand and are never handed
        /// to the commands that actually run, unlike SqlCommand, which binds them.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection { get { return parameters.Parameters; } }
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Cancel and Prepare do nothing here.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return parameters.CreateParameter(); }

        // Runs every statement but the last, and hands the last one back to be run as asked.
        SqliteCommand RunAllButLast()
        {
            StandInConnection connection = (StandInConnection)Connection;
            List<string> statements = TSql.Translate(CommandText, connection);
            for (int i = 0; i < statements.Count - 1; i++)
            {
                new SqliteCommand(statements[i], connection.Sqlite).ExecuteNonQuery();
            }
            // Empty text runs a query that returns no rows, whereas SqlCommand throws
            // InvalidOperationException when CommandText is not set.
            return new SqliteCommand(statements.Count > 0 ? statements[statements.Count - 1] : "SELECT NULL WHERE 0", connection.Sqlite);
        }

        /// <summary>
        /// Only the last statement's result comes back, whereas SqlCommand's reader offers each
        /// statement's result set through NextResult.
        /// </summary>
        public override int ExecuteNonQuery() { return RunAllButLast().ExecuteNonQuery(); }
        public override object ExecuteScalar() { return RunAllButLast().ExecuteScalar(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return RunAllButLast().ExecuteReader(behavior); }
    }

    // The T-SQL that the project sends, and what SQLite says instead. Rewriting works on the
    // text with its string literals masked, so that subjects and bodies stay as they are.
    static class TSql
    {
        static readonly string[,] rewrites =
        {
            { @"\bWITH\s*\(\s*NOLOCK\s*\)", "" },
            { @"\bdbo\.", "" },
            { @"\bISNULL\s*\(", "ifnull(" },
            { @"\bLEN\s*\(", "length(" },
            { @"\bSCOPE_IDENTITY\s*\(\s*\)", "last_insert_rowid()" },
            { @"\bCONVERT\s*\(\s*date\s*,\s*([^()]+?)\s*\)", "date($1)" },
            { @"\bCONVERT\s*\(\s*n?varchar\s*\(\s*\d+\s*\)\s*,\s*([^(),]+?)\s*,\s*112\s*\)", "strftime('%Y%m%d', $1)" },
            { @"\bDATEDIFF\s*\(\s*MINUTE\s*,\s*([\w.]+)\s*,\s*(GETDATE\s*\(\s*\)|[\w.]+)\s*\)", "CAST((julianday($2) - julianday($1)) * 1440 AS INTEGER)" },
            { @"\bGETDATE\s*\(\s*\)", "(datetime('now','localtime'))" },
            { @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+PRIMARY\s+KEY\b", "INTEGER PRIMARY KEY AUTOINCREMENT" },
            { @"\(\s*MAX\s*\)", "" },
            { @"(=|<>|!=)\s*(\x01\d+\x01)", "$1 $2 COLLATE NOCASE" },
            { @"(\x01\d+\x01)\s*\+", "$1 ||" },
            { @"\+\s*(\x01\d+\x01)", "|| $1" },
        };

        // Masks the string literals and drops the comments.
        internal static string Mask(string sql, List<string> literals)
        {
            return Regex.Replace(sql, @"--[^\n]*|(?:(?<!\w)N)?('(?:[^']|'')*')", m =>
            {
                if (!m.Groups[1].Success)
                {
                    return "";
                }
                literals.Add(m.Groups[1].Value);
                return "\x01" + (literals.Count - 1) + "\x01";
            });
        }

        internal static string Unmask(string sql, List<string> literals)
        {
            return Regex.Replace(sql, @"\x01(\d+)\x01", m => literals[int.Parse(m.Groups[1].Value)]);
        }

        internal static List<string> Translate(string sql, StandInConnection connection)
        {
            List<string> literals = new List<string>();
            string masked = Mask(sql, literals);
            for (int i = 0; i < rewrites.GetLength(0); i++)
            {
                masked = Regex.Replace(masked, rewrites[i, 0], rewrites[i, 1], RegexOptions.IgnoreCase);
            }
            List<string> statements = new List<string>();
            foreach (string statement in Split(masked))
            {
                Match exec = Regex.Match(statement, @"^\s*EXEC(?:UTE)?\s+(\w+)\s*$", RegexOptions.IgnoreCase);
                if (exec.Success)
                {
                    statements.AddRange(Translate(connection.ProcedureBody(exec.Groups[1].Value), connection));
                }
                else
                {
                    statements.Add(Unmask(Rewrite(statement), literals));
                }
            }
            return statements;
        }

        // Statements end at ';' or where a new INSERT, UPDATE or DELETE begins outside parentheses.
        static IEnumerable<string> Split(string sql)
        {
            int depth = 0, start = 0;
            for (int i = 0; i <= sql.Length; i++)
            {
                bool end = i == sql.Length;
                if (!end)
                {
                    depth += sql[i] == '(' ? 1 : sql[i] == ')' ? -1 : 0;
                    end = depth == 0 && (sql[i] == ';' || i > start && !(char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] == '_')
                        && Regex.IsMatch(sql.Substring(i, Math.Min(7, sql.Length - i)), @"^(INSERT|UPDATE|DELETE)\b", RegexOptions.IgnoreCase));
                }
                if (end)
                {
                    string statement = sql.Substring(start, i - start).Trim();
                    if (statement.Length > 0)
                    {
                        yield return statement;
                    }
                    start = i < sql.Length && sql[i] == ';' ? i + 1 : i;
                }
            }
        }

        static string Rewrite(string statement)
        {
            Match top = Regex.Match(statement, @"^SELECT\s+TOP\s+(\d+)\s+(.*)$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (top.Success)
            {
                return "SELECT " + top.Groups[2].Value + " LIMIT " + top.Groups[1].Value;
            }
            Match update = Regex.Match(statement, @"^UPDATE\s+(\w+)\s+SET\s+(.*?)\s+FROM\s+(\w+)\s+\1\s+JOIN\s+(\w+)\s+(\w+)\s+ON\s+(.*?)(?:\s+WHERE\s+(.*))?$", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (update.Success)
            {
                string sets = Regex.Replace(update.Groups[2].Value, @"\b" + update.Groups[1].Value + @"\.(\w+)\s*=", "$1 =", RegexOptions.IgnoreCase);
                return "UPDATE " + update.Groups[3].Value + " AS " + update.Groups[1].Value + " SET " + sets + " FROM " + update.Groups[4].Value + " AS " + update.Groups[5].Value
                    + " WHERE (" + update.Groups[6].Value + ")" + (update.Groups[7].Success ? " AND (" + update.Groups[7].Value + ")" : "");
            }
            return statement;
        }
    }
}
