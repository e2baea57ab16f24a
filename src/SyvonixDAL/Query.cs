#region usings

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;

using SyvonixCommon;

#endregion

namespace SyvonixDAL
{
    /// <summary>
    /// Creates the queries of the application's databases.
    /// </summary>
    public static class QueryFactory
    {
        /// <summary>
        /// A query on the main database.
        /// </summary>
        public static Query GetQuery()
        {
            return GetQuery(string.Empty);
        }

        /// <summary>
        /// A query on the database of the connection string; an empty string is the main database.
        /// </summary>
        public static Query GetQuery(string connectionString)
        {
            AppSettings settings = AppSettings.GetInstance();
            string providerName = settings[AppSettings.eKey.ProviderName];
            return new Query(
                connectionString.Length == 0 ? settings[AppSettings.eKey.ConnectionString] : connectionString,
                providerName.Length == 0 ? "System.Data.SqlClient" : providerName);
        }
    }

    /// <summary>
    /// SQL statements run together, all or nothing.
    /// </summary>
    public class QueryTransaction : List<string>
    {
    }

    /// <summary>
    /// Runs SQL on one database through the ADO.NET provider of the settings. A failed statement
    /// never throws: it gives false or null and sets LastException.
    /// </summary>
    public class Query
    {
        #region Fields

        private readonly string _mConnectionString;
        private readonly string _mProviderName;

        #endregion

        #region Constructors

        internal Query(string connectionString, string providerName)
        {
            _mConnectionString = connectionString;
            _mProviderName = providerName;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The error of the last statement that failed.
        /// </summary>
        public Exception LastException { get; private set; }

        #endregion

        #region Execute

        public bool Execute(string sql)
        {
            return Execute(sql, new object[0]);
        }

        /// <summary>
        /// Runs a statement whose values @p0, @p1… are given as parameters.
        /// </summary>
        internal bool Execute(string sql, params object[] values)
        {
            int identity = 0;
            return Run(new[] { sql }, values, ref identity, false);
        }

        /// <summary>
        /// Runs the statements in one database transaction, rolled back at the first failure.
        /// </summary>
        public bool Execute(QueryTransaction transaction)
        {
            int identity = 0;
            return Run(transaction, new object[0], ref identity, false);
        }

        /// <summary>
        /// Runs an INSERT and gives the identity of the new row.
        /// </summary>
        public bool Execute(string sql, ref int identity, string table, string idField)
        {
            return Run(new[] { sql }, new object[0], ref identity, true);
        }

        /// <summary>
        /// Runs an INSERT whose values are given as parameters, and gives the identity of the new
        /// row.
        /// </summary>
        internal bool Execute(string sql, ref int identity, object[] values)
        {
            return Run(new[] { sql }, values, ref identity, true);
        }

        private bool Run(IEnumerable<string> statements, object[] values, ref int identity, bool readIdentity)
        {
            try
            {
                using (IDbConnection connection = Open())
                using (IDbTransaction transaction = connection.BeginTransaction())
                {
                    foreach (string statement in statements)
                    {
                        CreateCommand(connection, transaction, statement, values).ExecuteNonQuery();
                    }
                    if (readIdentity)
                    {
                        identity = Converter.ToInt(CreateCommand(connection, transaction, "SELECT @@IDENTITY", new object[0]).ExecuteScalar());
                    }
                    transaction.Commit();
                }
                return true;
            }
            catch (Exception ex)
            {
                LastException = ex;
                return false;
            }
        }

        #endregion

        #region Read

        /// <summary>
        /// A reader of the statement's rows, or null when it fails. Closing the reader closes its
        /// connection.
        /// </summary>
        public IDataReader GetReader(string sql)
        {
            return GetReader(sql, new object[0]);
        }

        /// <summary>
        /// A reader of the statement's rows, whose values @p0, @p1… are given as parameters.
        /// </summary>
        internal IDataReader GetReader(string sql, params object[] values)
        {
            return Read(sql, values, CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// The columns of a table (one row a column: ColumnName, DataType, IsAutoIncrement…),
        /// or null when the table can't be read.
        /// </summary>
        public DataTable GetSchemaTable(string table)
        {
            IDataReader reader = Read("SELECT * FROM [" + table + "] WHERE 1=0", new object[0],
                CommandBehavior.CloseConnection | CommandBehavior.KeyInfo | CommandBehavior.SchemaOnly);
            if (reader == null)
            {
                return null;
            }
            DataTable schema = reader.GetSchemaTable();
            reader.Close();
            return schema;
        }

        private IDataReader Read(string sql, object[] values, CommandBehavior behavior)
        {
            IDbConnection connection = null;
            try
            {
                connection = Open();
                return CreateCommand(connection, null, sql, values).ExecuteReader(behavior);
            }
            catch (Exception ex)
            {
                LastException = ex;
                if (connection != null)
                {
                    connection.Close();
                }
                return null;
            }
        }

        #endregion

        #region Helpers

        private IDbConnection Open()
        {
            IDbConnection connection = DbProviderFactories.GetFactory(_mProviderName).CreateConnection();
            connection.ConnectionString = _mConnectionString;
            connection.Open();
            return connection;
        }

        private static IDbCommand CreateCommand(IDbConnection connection, IDbTransaction transaction, string sql, object[] values)
        {
            IDbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            for (int i = 0; i < values.Length; i++)
            {
                IDbDataParameter parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = values[i] ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        /// <summary>
        /// Doubles the quotes of a text that goes between quotes in SQL.
        /// </summary>
        public static string FormatString(string text)
        {
            return text.Replace("'", "''");
        }

        /// <summary>
        /// A value as SQL text: text quoted, numbers in the invariant culture, booleans as 1/0.
        /// </summary>
        internal static string FormatValue(object value)
        {
            if (value == null || value is DBNull)
            {
                return "NULL";
            }
            if (value is string)
            {
                return "N'" + FormatString((string)value) + "'";
            }
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The INSERT text of the fields; auto-increment fields and fields never given a value are
        /// left out, so the columns' defaults apply.
        /// </summary>
        public static string GetInsertQuery(string table, IDbFieldCollection fields)
        {
            List<string> names = new List<string>();
            List<string> values = new List<string>();
            foreach (DbField field in fields)
            {
                if (field.IsAutoIncrement || !field.HasValue)
                {
                    continue;
                }
                names.Add("[" + field.Name + "]");
                values.Add(FormatValue(field.Value));
            }
            return "INSERT INTO [" + table + "] (" + string.Join(", ", names.ToArray()) + ") VALUES (" + string.Join(", ", values.ToArray()) + ")";
        }

        #endregion
    }
}
