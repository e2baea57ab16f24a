// STAND-IN for Microsoft SQL Server, which these machines can't run.
// An ADO.NET provider (factory, connection, command, reader: only what the program's DAL calls)
// that hands each command to SQLite through Debian's Mono.Data.Sqlite, after rewriting the T-SQL
// forms that the program sends and SQLite lacks. Whatever else SQLite can't do fails with an
// exception, as SQL Server fails what it can't do. A run chooses it by configuration alone: the
// provider name "SqlServerStandIn" in Syvonix.config and its registration in the run's own
// .config file (system.data/DbProviderFactories).
// Run as a program, it creates a database from a T-SQL script whose statements are separated by
// GO lines: mono SqlServerStandIn.exe <database file> <script>

using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;

using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    /// <summary>
    /// The provider factory that DbProviderFactories loads.
    /// </summary>
    public sealed class SqlServerStandInFactory : DbProviderFactory
    {
        public static readonly SqlServerStandInFactory Instance = new SqlServerStandInFactory();

        public override DbConnection CreateConnection() => new StandInConnection();

        /// <summary>
        /// Creates the database file (when absent) from a T-SQL script of GO-separated statements.
        /// </summary>
        public static void RunScript(string databaseFile, string scriptFile)
        {
            using (DbConnection connection = new StandInConnection { ConnectionString = "Data Source=" + databaseFile })
            {
                connection.Open();
                foreach (string statement in Regex.Split(File.ReadAllText(scriptFile), @"^\s*GO\s*$", RegexOptions.Multiline))
                {
                    if (statement.Trim().Length == 0)
                    {
                        continue;
                    }
                    DbCommand command = connection.CreateCommand();
                    command.CommandText = statement;
                    command.ExecuteNonQuery();
                }
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono SqlServerStandIn.exe <database file> <T-SQL script>");
                return 2;
            }
            RunScript(args[0], args[1]);
            return 0;
        }
    }

    /// <summary>
    /// A connection to a SQLite file; the connection string is SQLite's ("Data Source=file").
    /// The WAL journal lets a connection write while another one's reader is open.
    /// </summary>
    public sealed class StandInConnection : DbConnection
    {
        private SqliteConnection _mInner;

        public override string ConnectionString { get; set; }
        public override string Database => string.Empty;
        public override string DataSource => string.Empty;
        public override string ServerVersion => "SQLite";
        public override ConnectionState State => _mInner == null ? ConnectionState.Closed : _mInner.State;

        public override void Open()
        {
            _mInner = new SqliteConnection(ConnectionString + ";Journal Mode=WAL");
            _mInner.Open();
        }

        public override void Close()
        {
            if (_mInner != null)
            {
                _mInner.Close();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Close();
            }
            base.Dispose(disposing);
        }

        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => _mInner.BeginTransaction();
        protected override DbCommand CreateDbCommand() => new StandInCommand(this, _mInner.CreateCommand());
    }

    /// <summary>
    /// A command whose T-SQL is rewritten for SQLite when it runs.
    /// </summary>
    public sealed class StandInCommand : DbCommand
    {
        private static readonly Regex _sLiteral = new Regex("('(?:[^']|'')*')");
        private static readonly Regex _sIdentity = new Regex(@"\[int\]\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)\s+NOT\s+NULL\s+PRIMARY\s+KEY\s+CLUSTERED", RegexOptions.IgnoreCase);
        private static readonly Regex _sTop = new Regex(@"^(\s*SELECT\s+)TOP\s+(\d+)\s+(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex _sConvert = new Regex(@"CONVERT\s*\(\s*VARCHAR\s*,\s*([^()]*?)\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex _sLastIdentity = new Regex(@"SCOPE_IDENTITY\s*\(\s*\)|@@IDENTITY", RegexOptions.IgnoreCase);
        private static readonly Regex _sAlterColumn = new Regex(@"^\s*ALTER\s+TABLE\s+\S+\s+ALTER\s+COLUMN\s", RegexOptions.IgnoreCase);

        private readonly StandInConnection _mConnection;
        private readonly SqliteCommand _mInner;

        public StandInCommand(StandInConnection connection, SqliteCommand inner)
        {
            _mConnection = connection;
            _mInner = inner;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get => _mConnection; set => throw new NotSupportedException(); }
        protected override DbParameterCollection DbParameterCollection => _mInner.Parameters;
        protected override DbTransaction DbTransaction { get => _mInner.Transaction; set => _mInner.Transaction = (SqliteTransaction)value; }

        public override void Cancel() => _mInner.Cancel();
        public override void Prepare() => throw new NotSupportedException();
        protected override DbParameter CreateDbParameter() => _mInner.CreateParameter();

        /// <summary>
        /// ALTER COLUMN has nothing to do: SQLite text has no length.
        /// </summary>
        public override int ExecuteNonQuery() => _sAlterColumn.IsMatch(CommandText) ? 0 : Prepared().ExecuteNonQuery();

        public override object ExecuteScalar() => StandInReader.Narrow(Prepared().ExecuteScalar());

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new StandInReader(Prepared().ExecuteReader(behavior));

        private SqliteCommand Prepared()
        {
            _mInner.CommandText = Rewrite(CommandText);
            return _mInner;
        }

        /// <summary>
        /// Rewrites the T-SQL forms that SQLite lacks, outside the string literals: identity keys,
        /// TOP n, CONVERT(VARCHAR, x), string +, N'…' and the last identity.
        /// </summary>
        public static string Rewrite(string sql)
        {
            Match top = _sTop.Match(sql);
            if (top.Success)
            {
                sql = top.Groups[1].Value + top.Groups[3].Value + " LIMIT " + top.Groups[2].Value;
            }
            string[] parts = _sLiteral.Split(sql);
            for (int i = 0; i < parts.Length; i += 2)
            {
                string part = _sIdentity.Replace(parts[i], "INTEGER PRIMARY KEY AUTOINCREMENT");
                part = _sConvert.Replace(part, "CAST($1 AS TEXT)");
                part = _sLastIdentity.Replace(part, "last_insert_rowid()");
                if (i + 1 < parts.Length)
                {
                    part = Regex.Replace(part, @"(^|\W)N$", "$1");
                    part = Regex.Replace(part, @"\+(\s*)$", "||$1");
                }
                if (i > 0)
                {
                    part = Regex.Replace(part, @"^(\s*)\+", "$1||");
                }
                parts[i] = part;
            }
            return string.Concat(parts);
        }
    }

    /// <summary>
    /// A reader that gives an integer that fits as Int32, as SQL Server gives COUNT(*).
    /// </summary>
    public sealed class StandInReader : DbDataReader
    {
        private readonly SqliteDataReader _mInner;

        public StandInReader(SqliteDataReader inner)
        {
            _mInner = inner;
        }

        public static object Narrow(object value) => value is long && (long)value >= int.MinValue && (long)value <= int.MaxValue ? (object)(int)(long)value : value;

        public override object GetValue(int ordinal) => Narrow(_mInner.GetValue(ordinal));
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(_mInner.GetOrdinal(name));
        public override int GetInt32(int ordinal) => Convert.ToInt32(_mInner.GetValue(ordinal));
        public override Type GetFieldType(int ordinal) => _mInner.GetFieldType(ordinal);

        public override int Depth => _mInner.Depth;
        public override int FieldCount => _mInner.FieldCount;
        public override bool HasRows => _mInner.HasRows;
        public override bool IsClosed => _mInner.IsClosed;
        public override int RecordsAffected => _mInner.RecordsAffected;
        public override void Close() => _mInner.Close();
        public override bool Read() => _mInner.Read();
        public override bool NextResult() => _mInner.NextResult();
        public override DataTable GetSchemaTable() => _mInner.GetSchemaTable();
        public override string GetName(int ordinal) => _mInner.GetName(ordinal);
        public override int GetOrdinal(string name) => _mInner.GetOrdinal(name);
        public override bool IsDBNull(int ordinal) => _mInner.IsDBNull(ordinal);
        public override string GetDataTypeName(int ordinal) => _mInner.GetDataTypeName(ordinal);
        public override bool GetBoolean(int ordinal) => _mInner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => _mInner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => _mInner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => _mInner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => _mInner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override DateTime GetDateTime(int ordinal) => _mInner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => _mInner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => _mInner.GetDouble(ordinal);
        public override float GetFloat(int ordinal) => _mInner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => _mInner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => _mInner.GetInt16(ordinal);
        public override long GetInt64(int ordinal) => _mInner.GetInt64(ordinal);
        public override string GetString(int ordinal) => _mInner.GetString(ordinal);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++)
            {
                values[i] = GetValue(i);
            }
            return count;
        }
    }
}
