/*
 * Sets up an isolated installation for each test. The constructor builds Syvonix.db in a new
 * temporary folder from src/Setup/Database.sql with the SqlServerStandIn provider, points the
 * AppSettings instance at it, and routes CompleteSetup's traces and log lines into Traces and
 * Steps. The helpers then run and read SQL through QueryFactory, which uses those settings. Tests
 * run one at a time because every Installation writes into that one settings object.
 */
#region usings

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

using SqlServerStandIn;
using SyvonixCommon;
using SyvonixDAL;
using ValneTec.CompleteSetup;
using Xunit;

#endregion

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValneTec.Tests
{
    /// <summary>
    /// An installation for one test: a folder, a database made from the shipped schema on the
    /// SQL Server stand-in, the settings naming it, and the traces and log steps of CompleteSetup
    /// as the service joins them.
    /// </summary>
    public sealed class Installation : IDisposable
    {
        /// <summary>
        /// Climbs five directories from the test binary's folder to reach the directory holding
        /// src/Setup/Database.sql.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        /// <summary>
        /// A fresh GUID gives each instance its own folder and database file.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "valnetec-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Traces = new List<string>();
        public readonly List<string> Steps = new List<string>();
        public readonly ICompleteSetup Setup = CompleteSetup.CompleteSetup.GetInstance();
        public readonly AppSettings Settings = AppSettings.GetInstance();

        public Installation()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Setup/Translations"));
            // Only Syvonix.db is built from the schema here; SyvonixReport.db is named in the
            // settings but not created.
            SqlServerStandInFactory.RunScript(Path.Combine(Folder, "Syvonix.db"), Path.Combine(Root, "src/Setup/Database.sql"));
            Settings[AppSettings.eKey.ProviderName] = "SqlServerStandIn";
            Settings[AppSettings.eKey.ConnectionString] = "Data Source=" + Path.Combine(Folder, "Syvonix.db");
            Settings[AppSettings.eKey.ReportConnectionString] = "Data Source=" + Path.Combine(Folder, "SyvonixReport.db");
            // The trailing slash lets this path be joined with file names; Setup/Translations was
            // created under it above.
            Settings[AppSettings.eKey.SETUP_FILE_PATH] = Folder + "/Setup/";
            Settings[AppSettings.eKey.IsFreshInstallation] = "0";
            Setup.OnTrace += Trace;
            Setup.OnWriteInLogFile += Steps.Add;
        }

        /// <summary>
        /// Detaches both handlers from Setup; the folder and its databases are left on disk.
        /// </summary>
        public void Dispose()
        {
            Setup.OnTrace -= Trace;
            Setup.OnWriteInLogFile -= Steps.Add;
        }

        private void Trace(string message, System.Diagnostics.EventLogEntryType type)
        {
            Traces.Add(type + ": " + message);
        }

        public void Execute(string sql)
        {
            Query query = QueryFactory.GetQuery();
            // A false result fails the test, with the SQL and LastException as the message.
            Assert.True(query.Execute(sql), sql + ": " + query.LastException);
        }

        /// <summary>
        /// The first column of each row.
        /// </summary>
        public List<object> Column(string sql, string connectionString = "")
        {
            List<object> values = new List<object>();
            IDataReader reader = QueryFactory.GetQuery(connectionString).GetReader(sql);
            Assert.NotNull(reader);
            while (reader.Read())
            {
                values.Add(reader[0]);
            }
            reader.Close();
            return values;
        }

        public object Scalar(string sql)
        {
            // With no rows, indexing [0] throws ArgumentOutOfRangeException.
            return Column(sql)[0];
        }

        public List<string> Columns(string table, string connectionString = "")
        {
            List<string> columns = new List<string>();
            DataTable schema = QueryFactory.GetQuery(connectionString).GetSchemaTable(table);
            // A null schema yields an empty list.
            if (schema != null)
            {
                foreach (DataRow row in schema.Rows)
                {
                    columns.Add(row["ColumnName"].ToString());
                }
            }
            return columns;
        }
    }
}
