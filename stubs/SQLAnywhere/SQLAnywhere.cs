// Stand-in for the SQL Anywhere client (iAnywhere.Data.SQLAnywhere and Sap.Data.SQLAnywhere), which
// can't be had here: the SA* classes the project calls, handing on to MariaDB through MySql.Data.
// The SQL Anywhere connection string (UserID, Password, DBN, DSN) becomes MariaDB's: the server comes
// from the environment variable SQLANYWHERE_SERVER (host[:port], default 127.0.0.1:3306) and DBN names
// the database.
using MySql.Data.MySqlClient;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

namespace iAnywhere.Data.SQLAnywhere
{
    public class SAException : DbException
    {
        public SAException(string message, Exception inner) : base(message, inner) { }
    }

    public class SAConnection : DbConnection
    {
        internal readonly MySqlConnection Inner = new MySqlConnection();
        private string connectionString;

        public SAConnection() { }

        public SAConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set
            {
                connectionString = value;
                // Only UID or UserID, PWD or Password, and DBN or DatabaseName are read, with key
                // case ignored. The server always comes from SQLANYWHERE_SERVER, so DSN and any
                // other key have no effect here, unlike the real client, which connects by them.
                var parts = (value ?? "").Split(';').Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                    .ToDictionary(p => p[0].Trim().ToUpperInvariant(), p => p[1].Trim());
                string[] server = (Environment.GetEnvironmentVariable("SQLANYWHERE_SERVER") ?? "127.0.0.1:3306").Split(':');
                var builder = new MySqlConnectionStringBuilder
                {
                    Server = server[0],
                    Port = server.Length > 1 ? uint.Parse(server[1]) : 3306,
                    UserID = Value(parts, "UID", "USERID"),
                    Password = Value(parts, "PWD", "PASSWORD"),
                    Database = Value(parts, "DBN", "DATABASENAME"),
                    AllowUserVariables = true
                };
                Inner.ConnectionString = builder.ConnectionString;
            }
        }

        private static string Value(System.Collections.Generic.Dictionary<string, string> parts, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (parts.TryGetValue(key, out string value)) return value;
            }
            return "";
        }

        public override string Database => Inner.Database;
        public override string DataSource => Inner.DataSource;
        public override string ServerVersion => Inner.ServerVersion;
        public override ConnectionState State => Inner.State;
        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);
        public override void Close() => Inner.Close();

        public override void Open()
        {
            try { Inner.Open(); }
            catch (MySqlException ex) { throw new SAException(ex.Message, ex); }
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => Inner.BeginTransaction(isolationLevel);
        protected override DbCommand CreateDbCommand() => new SACommand("", this);
    }

    public class SACommand : DbCommand
    {
        private readonly MySqlCommand inner = new MySqlCommand();
        private SAConnection connection;

        public SACommand(string commandText, SAConnection connection)
        {
            CommandText = commandText;
            DbConnection = connection;
        }

        public override string CommandText
        {
            get { return inner.CommandText; }
            // The real SACommand keeps its text as given, but here it is rewritten for MariaDB
            // when set, and CommandText reads back the rewritten form. For example, "WHERE id = ?
            // AND d = ?" reads back as "WHERE id = @p0 AND d = @p1", while a ? inside quotes stays
            // as it is.
            set { inner.CommandText = SqlDialect.ToMariaDb(value); }
        }

        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return inner.CommandType; } set { inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return inner.UpdatedRowSource; } set { inner.UpdatedRowSource = value; } }

        protected override DbConnection DbConnection
        {
            get { return connection; }
            set { connection = (SAConnection)value; inner.Connection = connection?.Inner; }
        }

        protected override DbParameterCollection DbParameterCollection => inner.Parameters;
        protected override DbTransaction DbTransaction { get { return inner.Transaction; } set { inner.Transaction = (MySqlTransaction)value; } }
        public override void Cancel() => inner.Cancel();
        public override void Prepare() => inner.Prepare();
        protected override DbParameter CreateDbParameter() => inner.CreateParameter();

        public override int ExecuteNonQuery() => Run(() => inner.ExecuteNonQuery());
        public override object ExecuteScalar() => Run(() => inner.ExecuteScalar());
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => Run(() => inner.ExecuteReader(behavior));

        private T Run<T>(Func<T> action)
        {
            try
            {
                // A closed connection is opened here before the command runs, whereas the real
                // SACommand expects its connection to be open already.
                if (connection != null && connection.State == ConnectionState.Closed) connection.Open();
                return action();
            }
            catch (MySqlException ex)
            {
                throw new SAException(ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// The SQL Anywhere forms that MariaDB lacks, rewritten before a query is handed on: CAST to
    /// TIMESTAMP or INT, convert(varchar(n), x), + between strings, DATEDIFF(unit, a, b), the column
    /// name interval (a reserved word in MariaDB), the ? placeholders (as @p0, @p1 ...). DATEFORMAT
    /// and INTTOHEX are stored functions of the practice database's stand-in.
    /// </summary>
    public static class SqlDialect
    {
        private const string Operand = @"(?:CAST\([^()]*\)|'[^']*')";

        public static string ToMariaDb(string sql)
        {
            sql = sql ?? "";
            sql = Regex.Replace(sql, @"\bAS\s+TIMESTAMP\s*\)", "AS DATETIME)", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bAS\s+INT(EGER)?\s*\)", "AS SIGNED)", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bconvert\s*\(\s*varchar\s*\(\s*\d+\s*\)\s*,\s*([^()]+?)\s*\)", "CAST($1 AS CHAR)", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, Operand + @"(?:\s*\+\s*" + Operand + ")+",
                m => "CONCAT(" + string.Join(", ", Regex.Split(m.Value, @"\s*\+\s*(?=" + Operand + ")")) + ")");
            sql = Regex.Replace(sql, @"\binterval\b(?!\s*[-'0-9(])", "`interval`", RegexOptions.IgnoreCase);
            int value = 0;
            sql = Regex.Replace(sql, @"'[^']*'|\?", m => m.Value == "?" ? "@p" + value++ : m.Value);
            sql = Regex.Replace(sql, @"\bDATEDIFF\s*\(\s*(minute|hour|day)\s*,", "TIMESTAMPDIFF($1,", RegexOptions.IgnoreCase);
            return sql;
        }
    }
}

namespace Sap.Data.SQLAnywhere
{
    public class SAException : iAnywhere.Data.SQLAnywhere.SAException
    {
        public SAException(string message, Exception inner) : base(message, inner) { }
    }

    public class SAConnection : iAnywhere.Data.SQLAnywhere.SAConnection
    {
        public SAConnection(string connectionString) : base(connectionString) { }
    }

    public class SACommand : iAnywhere.Data.SQLAnywhere.SACommand
    {
        public SACommand(string commandText, SAConnection connection) : base(commandText, connection) { }
    }
}
