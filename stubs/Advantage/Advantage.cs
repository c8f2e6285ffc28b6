// Stand-in for the Advantage Database Server client (Advantage.Data.Provider), which can't be had
// here: the two classes DatabaseTools names. No Advantage server runs here, so opening a connection
// or running a command fails with AdsException.
using System;
using System.Data;
using System.Data.Common;

namespace Advantage.Data.Provider
{
    public class AdsException : DbException
    {
        public AdsException() : base("No Advantage Database Server is available") { }
    }

    public class AdsConnection : DbConnection
    {
        public override string ConnectionString { get; set; }
        public override string Database => "";
        public override string DataSource => "";
        public override string ServerVersion => "";
        public override ConnectionState State => ConnectionState.Closed;
        public override void ChangeDatabase(string databaseName) => throw new AdsException();
        public override void Close() { }
        /// <summary>
        /// Here Open always throws AdsException and State always reports Closed, unlike the real
        /// client, whose Open connects to an Advantage server. Every command that would run SQL
        /// throws as well.
        /// </summary>
        public override void Open() => throw new AdsException();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new AdsException();
        protected override DbCommand CreateDbCommand() => new AdsCommand("", this);
    }

    public class AdsCommand : DbCommand
    {
        public AdsCommand(string commandText, AdsConnection connection)
        {
            CommandText = commandText;
            DbConnection = connection;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => throw new AdsException();
        protected override DbTransaction DbTransaction { get; set; }
        public override void Cancel() { }
        public override void Prepare() => throw new AdsException();
        protected override DbParameter CreateDbParameter() => throw new AdsException();
        public override int ExecuteNonQuery() => throw new AdsException();
        public override object ExecuteScalar() => throw new AdsException();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => throw new AdsException();
    }
}
