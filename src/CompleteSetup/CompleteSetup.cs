/*
 * Checks the application database at startup and brings its schema and data up to the running
 * version. Verify first stores the current config path in the registry, then
 * VerifyDatabaseStructure records this server's version in AV_Servers, reads the stored database
 * version and compares it with the assembly version. Databases below the 5.3.1/5.3.2 threshold are
 * only checked for a matching major.minor.build. Newer ones run a fixed chain of structure and
 * data upgrades, and three upgrades run on both branches. Structure steps mostly issue a CREATE
 * TABLE and then list columns to a TableUpdater; data steps run SQL through Query and
 * QueryTransaction objects from QueryFactory. Progress goes to WriteInLogFile and warnings to
 * WriteEvent.
 */
#region usings

using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Timers;

using SyvonixCommon;
using SyvonixDAL;
using Microsoft.Win32;
using Timer = System.Timers.Timer;

#endregion

namespace ValneTec.CompleteSetup
{
    public partial class CompleteSetup : ICompleteSetup
    {
        private bool _mHasWebSite;
        /// <summary>
        /// Holds the report database connection string that UpdateStructReportActivity passes to
        /// both QueryFactory and TableUpdater; every other step calls QueryFactory.GetQuery() with
        /// no connection string.
        /// </summary>
        private readonly AppSettings _mAppSettings;
        private static ICompleteSetup _sInstance;
        private bool _mIsGenerateExampleSurveyStructure;
        private int _mNExampleSurveyId;
        private Timer _mGenerateSurveyStructureTimer;


        /// <summary>
        /// Runs the registry sync, the structure check and the fresh-install check in that order.
        /// IsDatabaseUpdated is only assigned inside VerifyDatabaseStructure, so callers should
        /// read it after Verify returns.
        /// </summary>
        public void Verify()
        {

            #region Version Manager

            UpdateDatabaseRegistry();
            VerifyDatabaseStructure();
            VerifyFreshInstall();


            #endregion
        }

        public bool IsCompleteSetup { get; private set; }
        /// <summary>
        /// Set to true either when an older database matches the assembly on major, minor and
        /// build, or once the full upgrade chain has returned. It keeps its previous value (false
        /// unless set before) when the database version cannot be read.
        /// </summary>
        public bool IsDatabaseUpdated { get; private set; }

        #region Update manager methods

        /// <summary>
        /// Reads the SyvonixConfigPath value under the server's Settings key and overwrites it only
        /// when it differs from the path AppSettings reports, so an unchanged value causes no
        /// registry write.
        /// </summary>
        private void UpdateDatabaseRegistry()
        {
            #region Update Database registry

            string currentSyvonixConfigPath = DbRegistry.ReadKey(
                "Software\\Example Vendor\\SyvonixVistaServer\\Settings\\", "SyvonixConfigPath");
            string newSyvonixConfigPath = AppSettings.GetSyvonixConfigPath();

            if (currentSyvonixConfigPath != newSyvonixConfigPath)
            {
                DbRegistry.WriteKey(
                    "Software\\Example Vendor\\SyvonixVistaServer\\Settings\\", "SyvonixConfigPath", newSyvonixConfigPath,
                    RegistryValueKind.String);
            }

            #endregion
        }

        private void VerifyDatabaseStructure()
        {
            WriteInLogFile("Verifying database structure...");

            WriteInLogFile("Update application version in database");
            Query query = QueryFactory.GetQuery();
            // Values go through Query.FormatString before being placed between quotes. Only the
            // AV_Servers row whose ServerName equals this machine's name is changed; if no such
            // row exists, the statement updates nothing.
            string sqlQuery = "UPDATE AV_Servers SET [Version]='" + Query.FormatString(AppContext.ApplicationVersion.ToString()) + "' WHERE ServerName='" + Query.FormatString(MachineInfo.GetName()) + "'";
            query.Execute(sqlQuery);

            WriteInLogFile("Read database version");
            // Get database version
            sqlQuery = "SELECT * FROM AV_DatabaseVersion";
            // Only the first row of AV_DatabaseVersion is read. If the table has no rows,
            // databaseVersion stays empty and the check below stops the method.
            IDataReader reader = query.GetReader(sqlQuery);
            string databaseVersion = string.Empty;
            if (reader.Read())
            {
                databaseVersion = reader["Version"].ToString();
            }
            reader.Close();

            // Returning here skips every upgrade step, including UpdateStructTableServers,
            // UpgradeSurveys and UpgradeReportActivity at the end, and leaves IsDatabaseUpdated
            // unchanged.
            if (databaseVersion.Length == 0)
            {
                WriteEvent("Cannot found the version of database", EventLogEntryType.Warning);
                return;
            }

            #region Compares the Database version with ValneTec assembly.

            Version currentVersion = AppContext.ApplicationVersion;
            // System.Version throws if the stored text is not a version string of two to four
            // numeric parts, and that exception leaves this method before any upgrade runs.
            Version databaseDBVersion = new Version(databaseVersion);
            bool isEqualMajor = (currentVersion.Major == databaseDBVersion.Major);
            bool isEqualMinor = (currentVersion.Minor == databaseDBVersion.Minor);
            bool isEqualBuild = (currentVersion.Build == databaseDBVersion.Build);

            // Concatenates Major, Minor, Build and Revision as text before converting. With a
            // Version built from only two or three parts, Build or Revision is -1, and the minus
            // sign ends up inside the string. These numbers only bound the translation files
            // (5400_Translations.txt); the versions themselves are compared below.
            int verCurrent =
                Converter.ToInt(currentVersion.Major.ToString() + currentVersion.Minor + currentVersion.Build +
                                currentVersion.Revision);
            int verDBDatabase =
                Converter.ToInt(databaseDBVersion.Major.ToString() + databaseDBVersion.Minor + databaseDBVersion.Build +
                                databaseDBVersion.Revision);

            #endregion

            if ((currentVersion < new Version(5, 3, 2)) || (databaseDBVersion < new Version(5, 3, 1)))
            {
                // On this branch only an exact major.minor.build match counts as up to date;
                // nothing is changed in the schema, and a mismatch only raises a warning.
                IsDatabaseUpdated = (isEqualMajor && isEqualMinor && isEqualBuild);

                if (!IsDatabaseUpdated)
                {
                    WriteEvent("The database must be upgraded by the updater", EventLogEntryType.Warning);
                }
            }
            else
            {
                // Order matters where a data step reads columns a structure step adds: the
                // language, company and cache structure steps each run before their data step.
                // UpdateTranslations receives the concatenated database number first and the
                // assembly number second.
                UpgradeCalculatedQuestions();
                UpdateDataTableMenus();

                UpdateStructTableGroupSurveyPackages();

                UpdateDataTableScriptKeywords();

                UpgradeUsers();

                UpdateStructTableCcaServers();

                UpgradeTasks();

                UpgradeGroups();

                UpdateStructTableCompanies();

                UpdateDataTableCompanies();

                UpdateStructTableUsersContacts();

                UpgradeTableUsersSharing();

                UpdateStructTableUsersDefaultSharing();

                UpdateStructTableXTabSettings();

                UpdateStructTableLanguages();

                UpdateDataTableLanguages();

                UpgradeRights();

                UpdateStructCache();

                UpdateDataTableCache();

                UpgradeTableTabStyles();

                UpdateDataTablePortfolioItems();

                UpgradeResources();

                UpgradePortfolioLinks();

                UpgradeImportationMap();

                UpgradePackagesRemovedItems();

                UpdateTranslations(verDBDatabase, verCurrent);

                AddAdditionalTranslations();

                UpgradeDatabaseVersion();

                UpgradeTableChart();

                // Set once the chain has returned; none of the steps called here returns a status,
                // so a step that logs a failure and goes on does not prevent this. An exception
                // from any step leaves it unset.
                IsDatabaseUpdated = true;
            }

            // These three steps run on both branches, even when the older-database check found a
            // mismatch.
            UpdateStructTableServers();

            UpgradeSurveys();

            UpgradeReportActivity();
        }

        /// <summary>
        /// The table is AV_Language. TwoIsoLetter (text, size 4, empty default) and IsTranslated
        /// (boolean, default 0) must exist before UpdateDataTableLanguages, which filters on both.
        /// </summary>
        private void UpdateStructTableLanguages()
        {
            WriteInLogFile("Add or update the AV_Languages table");

            const string tableName = "AV_Language";
            TableUpdater tableUpdater = new TableUpdater(tableName);
            tableUpdater.AddField(new FieldUpdater("TwoIsoLetter", FieldUpdater.eFieldType.Text, 4, ""));
            tableUpdater.AddField(new FieldUpdater("IsTranslated", FieldUpdater.eFieldType.Boolean, 0));
            tableUpdater.Update();
        }

        /// <summary>
        /// The CREATE TABLE statement runs every time and defines only the identity key column; the
        /// remaining columns are listed to TableUpdater, which is given the table name and then
        /// Update.
        /// </summary>
        private void UpdateStructTableCcaServers()
        {
            WriteInLogFile("Add or update the AV_CCAServers table");

            string queryCreateTable = "CREATE TABLE [AV_CCAServers] ([CCAServerId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED)";
            QueryFactory.GetQuery().Execute(queryCreateTable);
            
            const string tableName = "AV_CCAServers";
            TableUpdater tableUpdater = new TableUpdater(tableName);

            tableUpdater.AddField(new FieldUpdater("ServerName", FieldUpdater.eFieldType.Text, 255, string.Empty));
            tableUpdater.AddField(new FieldUpdater("Description", FieldUpdater.eFieldType.Memo, string.Empty));
            tableUpdater.AddField(new FieldUpdater("SurveysConnectionString", FieldUpdater.eFieldType.Memo, string.Empty));


            tableUpdater.AddDbObjectFields();
            tableUpdater.Update();
        }

        /// <summary>
        /// The table is created with only a GroupId column; UserId, ContactType and ContactId are
        /// added through TableUpdater as Long fields defaulting to 0.
        /// </summary>
        private void UpdateStructTableUsersContacts()
        {
            WriteInLogFile("Add or update the AV_Users_Contacts table");

            string queryCreateTable = "CREATE TABLE [AV_Users_Contacts] ([GroupId] [int])";
            QueryFactory.GetQuery().Execute(queryCreateTable);

            const string tableName = "AV_Users_Contacts";
            TableUpdater tableUpdater = new TableUpdater(tableName);
            tableUpdater.AddField(new FieldUpdater("UserId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("ContactType", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("ContactId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.Update();
        }

        /// <summary>
        /// Created with only a Name column. Permission defaults to 1 while every other numeric
        /// column defaults to 0, and the object fields are added with AddDbObjectFields as for
        /// AV_CCAServers.
        /// </summary>
        private void UpgradeTableUsersSharing()
        {
            WriteInLogFile("Add or update the AV_Users_Sharing table");

            string queryCreateTable = "CREATE TABLE [AV_Users_Sharing] ([Name] nvarchar(255))";
            QueryFactory.GetQuery().Execute(queryCreateTable);

            const string tableName = "AV_Users_Sharing";
            TableUpdater tableUpdater = new TableUpdater(tableName);
            tableUpdater.AddField(new FieldUpdater("ObjectType", FieldUpdater.eFieldType.Text, 50, string.Empty));
            tableUpdater.AddField(new FieldUpdater("ObjectId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("ContactType", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("ContactId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("SurveyId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("Permission", FieldUpdater.eFieldType.Long, 1));
            tableUpdater.AddField(new FieldUpdater("ReSharingPermission", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddDbObjectFields();
            tableUpdater.Update();
        }

        /// <summary>
        /// Same pattern as AV_Users_Sharing but keyed on UserId and without the object fields;
        /// Permission again defaults to 1.
        /// </summary>
        private void UpdateStructTableUsersDefaultSharing()
        {
            WriteInLogFile("Add or update the AV_Users_DefaultSharing table");

            string queryCreateTable = "CREATE TABLE [AV_Users_DefaultSharing] ([UserId] [int])";
            QueryFactory.GetQuery().Execute(queryCreateTable);

            const string tableName = "AV_Users_DefaultSharing";
            TableUpdater tableUpdater = new TableUpdater(tableName);
            tableUpdater.AddField(new FieldUpdater("SurveyId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("ContactType", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("ContactId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("Permission", FieldUpdater.eFieldType.Long, 1));
            tableUpdater.AddField(new FieldUpdater("ReSharingPermission", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.Update();
        }

        /// <summary>
        /// No CREATE TABLE is issued here; AV_Servers is already written to by
        /// VerifyDatabaseStructure before this step runs. The three Mode columns default to 1 and
        /// the port and timeout columns to 0.
        /// </summary>
        private void UpdateStructTableServers()
        {
            WriteInLogFile("Add or update the AV_Servers table");

            string tableName = "AV_Servers";
            TableUpdater tableUpdater = new TableUpdater(tableName);
            tableUpdater.AddField(new FieldUpdater("GUID", FieldUpdater.eFieldType.Text, 255, string.Empty));
            tableUpdater.AddField(new FieldUpdater("ServerType", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("Description", FieldUpdater.eFieldType.Memo, string.Empty));
            tableUpdater.AddField(new FieldUpdater("ServerReferenceId", FieldUpdater.eFieldType.Long, 1));
            tableUpdater.AddField(new FieldUpdater("SyvonixVistaServerMode", FieldUpdater.eFieldType.Long, 1));
            tableUpdater.AddField(new FieldUpdater("SyvonixVistaServerPort", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("SyvonixVistaServerTimeout", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("AVTasksManagerMode", FieldUpdater.eFieldType.Long, 1));
            tableUpdater.AddField(new FieldUpdater("AVTasksManagerPort", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("ValneTecPort", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("SyvonixVistaWebSiteMode", FieldUpdater.eFieldType.Long, 1));
            tableUpdater.AddField(new FieldUpdater("DisableSurveyBrowsing", FieldUpdater.eFieldType.Boolean, false));
            tableUpdater.AddDbObjectFields();
            tableUpdater.Update();
        }

        /// <summary>
        /// Adds the GUID column that UpdateDataTableCompanies then fills for rows where it is
        /// empty.
        /// </summary>
        private void UpdateStructTableCompanies()
        {
            WriteInLogFile("Add or update the AV_Companies table");

            string tableName = "AV_Companies";
            TableUpdater tableUpdater = new TableUpdater(tableName);
            tableUpdater.AddField(new FieldUpdater("GUID", FieldUpdater.eFieldType.Text, 255, string.Empty));
            tableUpdater.Update();
        }

        private void UpdateStructTableXTabSettings()
        {
            WriteInLogFile("Add or update the AV_Settings table");

            string tableName = "AV_Settings";
            TableUpdater tableUpdater = new TableUpdater(tableName);
            tableUpdater.AddField(new FieldUpdater("SurveyId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.Update();
        }

        /// <summary>
        /// Deletes the mnuTasksScheduler entry on every run, then inserts mnuImportFromSurvey only
        /// if it is not already present, so repeated runs do not add it twice.
        /// </summary>
        private void UpdateDataTableMenus()
        {
            WriteInLogFile("Update data of the AV_Menus table");

            #region install of the tasks scheduler menu has been canceled

            Query query = QueryFactory.GetQuery();
            query.Execute(string.Format("DELETE FROM AV_Menus WHERE Name='{0}';", "mnuTasksScheduler"));

            #endregion

            #region import from webserver handler

            IDataReader reader = query.GetReader("SELECT * FROM AV_Menus WHERE Name='mnuImportFromSurvey'");
            bool isExist = reader.Read();
            reader.Close();
            if (isExist)
                return;


            // Makes room for the new item: every entry under the parent whose order is above
            // mnuCreateSubPop moves down by one. Example: if mnuCreateSubPop has MenuOrder 4,
            // entries 5 and 6 become 6 and 7. The parent is matched against the MenuOrder of
            // mnuEdit, not an id column.
            query.Execute("Update AV_Menus set MenuOrder=(MenuOrder + 1) \r\n" +
                "                    WHERE (MenuOrder > (SELECT MenuOrder From AV_Menus Where Name = 'mnuCreateSubPop') AND ParentID = (SELECT MenuOrder From AV_Menus Where Name = 'mnuEdit'));");

            // The new item takes mnuCreateSubPop's order plus one (5 in the example above), uses
            // mnuEdit's MenuOrder as ParentId, and has AddSeparatorAfter set to 1.
            query.Execute(
                "INSERT INTO AV_Menus\r\n" +
                "                                    (MenuOrder ,ParentId , MenuType ,[Name],TranslationKey ,[Action],isChecked, isDisabled, Mnemonic ,ShortCut, IconSrc,ToolTipTransKey,isInToolBar ,isContainSubMenu,isAdminOnly,AsPlugIn,AddSeparatorAfter)\r\n" +
                "                                    VALUES\r\n" +
                "                                    (((SELECT MenuOrder From AV_Menus Where Name = 'mnuCreateSubPop') + 1), (SELECT MenuOrder From AV_Menus Where Name = 'mnuEdit'),1, 'mnuImportFromSurvey', 'mnuImportFromSurvey', 'eventHandler.onImportFromSurvey',0,0,'','','','ttMnuImportFromSurvey',0,0,0,0,1)");

            #endregion
        }

        /// <summary>
        /// Collects the existing KeyWordIds into a Hashtable used as a set, builds one field
        /// collection from the table schema, and inserts keyword 47 in two languages only when that
        /// id is missing.
        /// </summary>
        private void UpdateDataTableScriptKeywords()
        {
            WriteInLogFile("Update data of the AV_ScriptKeywords table");

            string sqlQuery = "SELECT KeyWordId FROM AV_ScriptKeyWords";
            Query writeOperation = QueryFactory.GetQuery();
            IDataReader reader = writeOperation.GetReader(sqlQuery);

            // A null reader or schema stops the step without inserting anything.
            if (reader == null)
                return;

            Hashtable keyWords = new Hashtable();
            while (reader.Read())
            {
                if (!keyWords.ContainsKey(reader["KeyWordId"].ToString()))
                {
                    keyWords.Add(reader["KeyWordId"].ToString(), true);
                }
            }

            reader.Close();

            // The schema table supplies the column list for the field collection; its values are
            // then filled in before each insert query is generated.
            DataTable table = writeOperation.GetSchemaTable("AV_ScriptKeyWords");
            if (table == null)
                return;

            IDbFieldCollection dbFields = DbObjectFactory.GetDbFieldCollection(table);

            if (dbFields == null)
                return;

            QueryTransaction transaction = new QueryTransaction();

            // 47;MOY,AVG
            if (!keyWords.ContainsKey("47"))
            {
                dbFields["KeyWordId"].Value = 47;
                dbFields["ToolTipTranslationKey"].Value = string.Empty;
                dbFields["KeyWordType"].Value = 0;
                dbFields["KeyWordVersion"].Value = 5330;
                dbFields["KeyWordCaption"].Value = "Average";
                dbFields["KeyWordInsertion"].Value = "AVG( )";
                dbFields["LanguageId"].Value = 2057;
                transaction.Add(Query.GetInsertQuery("AV_ScriptKeyWords", dbFields));

                // The same field collection is reused for the second row, so KeyWordId, type,
                // version and tooltip keep the values set above and only the caption, insertion
                // text and LanguageId change.
                dbFields["KeyWordCaption"].Value = "Moyenne";
                dbFields["KeyWordInsertion"].Value = "MOY( )";
                dbFields["LanguageId"].Value = 1036;
                transaction.Add(Query.GetInsertQuery("AV_ScriptKeyWords", dbFields));
            }

            // The transaction is executed even when keyword 47 already existed and nothing was
            // added to it.
            writeOperation.Execute(transaction);
        }

        private void UpdateDataTableCompanies()
        {
            WriteInLogFile("Update data of the AV_Companies table");

            UpdateDataTableGUIDField("AV_Companies", "CompanyId", "GUID");
        }

        private void UpdateDataTableLanguages()
        {
            WriteInLogFile("Update data of the AV_Languages table");

            // Only rows whose TwoIsoLetter is still empty are selected, so languages already
            // filled are not recomputed.
            string sqlQuery = "SELECT LanguageId FROM AV_Language WHERE TwoIsoLetter=''";
            Query selectOperation = QueryFactory.GetQuery();
            IDataReader reader = selectOperation.GetReader(sqlQuery);

            if (reader == null)
                return;

            QueryTransaction transaction = new QueryTransaction();

            while (reader.Read())
            {
                try
                {
                    // LanguageId is treated as a culture identifier. If CultureInfo cannot build a
                    // culture from it, or the value is not an int, the empty catch skips that row
                    // and its TwoIsoLetter stays empty, to be tried again on the next run.
                    string twoLetter = (new System.Globalization.CultureInfo((int)reader["LanguageId"])).
                        TwoLetterISOLanguageName.ToLowerInvariant();
                    transaction.Add("UPDATE AV_Language SET TwoIsoLetter='" +
                        Query.FormatString(twoLetter) + "' WHERE LanguageId=" + reader["LanguageId"]);
                }
                catch
                {
                }
            }
            reader.Close();
            // The updates are sent as one transaction, and only when at least one row received a
            // code.
            if (transaction.Count > 0)
            {
                selectOperation.Execute(transaction);
            }


            sqlQuery = "SELECT LanguageId FROM AV_Language WHERE IsTranslated<>0";
            reader = selectOperation.GetReader(sqlQuery);

            if (reader == null)
                return;

            // Only the presence of a row matters: if any language is already flagged as
            // translated, the existing flags are left as they are.
            bool isAnyTranslated = reader.Read();
            reader.Close();

            if (!isAnyTranslated)
            {
                // When no language is flagged, IsTranslated is set to -1 for LanguageId 2057 and
                // 1036, the same two ids the script keywords are inserted for.
                selectOperation.Execute("UPDATE AV_Language SET IsTranslated=-1 WHERE LanguageId=2057 OR LanguageId=1036");
            }

        }

        /// <summary>
        /// Same algorithm as UpdateDataTableGUIDField: gathers all non-empty token values into a
        /// set, assigns a new GUID string to each row whose token is empty, and writes them back
        /// one UPDATE at a time, with no transaction.
        /// </summary>
        private void UpdateDataTableTokenField(string tableName, string fieldId, string fieldToken)
        {
            WriteInLogFile("Update field token of " + tableName + " table");

            string sqlQuery = "SELECT " + fieldToken + " FROM " + tableName + " WHERE " + fieldToken + "<>''";
            Query selectOperation = QueryFactory.GetQuery();
            IDataReader reader = selectOperation.GetReader(sqlQuery);

            if (reader == null)
                return;

            Hashtable fields = new Hashtable();
            while (reader.Read())
            {
                if (!fields.ContainsKey(reader[fieldToken].ToString()))
                {
                    fields.Add(reader[fieldToken].ToString(), true);
                }
            }

            reader.Close();

            sqlQuery = "SELECT " + fieldId + " FROM " + tableName + " WHERE " + fieldToken + "=''";
            reader = selectOperation.GetReader(sqlQuery);

            if (reader == null)
                return;

            Hashtable fieldsId = new Hashtable();
            while (reader.Read())
            {
                if (!fieldsId.ContainsKey(reader[fieldId].ToString()))
                {
                    // A new value is drawn again while it already occurs in the set, and each
                    // accepted value is added to the set, so no two rows receive the same token
                    // and no existing token is reused.
                    string uniqueId = Guid.NewGuid().ToString().Replace("|", string.Empty);
                    while (fields.ContainsKey(uniqueId))
                    {
                        uniqueId = Guid.NewGuid().ToString().Replace("|", string.Empty);
                    }
                    fieldsId.Add(reader[fieldId].ToString(), uniqueId);
                    fields.Add(uniqueId, true);
                }
            }
            reader.Close();

            // The id is inserted into the WHERE clause without quotes, so this relies on the id
            // column being numeric.
            string updateFormat = "UPDATE " + tableName + " SET " + fieldToken + "='{0}' WHERE " + fieldId + "={1}";
            foreach (object key in fieldsId.Keys)
            {
                string sqlText = string.Format(updateFormat, Query.FormatString(fieldsId[key].ToString()), key);
                selectOperation.Execute(sqlText);
            }

        }

        /// <summary>
        /// Gives every row with an empty GUID column a fresh GUID string. Example: if rows 3 and 7
        /// are empty, each gets its own value, checked against the existing GUIDs and against each
        /// other before the two UPDATE statements run.
        /// </summary>
        private void UpdateDataTableGUIDField(string tableName, string fieldId, string fieldGuid)
        {
            WriteInLogFile("Update GUID field of the " + tableName + " table");

            string sqlQuery = "SELECT " + fieldGuid + " FROM " + tableName + " WHERE " + fieldGuid + "<>''";
            Query selectOperation = QueryFactory.GetQuery();
            IDataReader reader = selectOperation.GetReader(sqlQuery);

            if (reader == null)
                return;

            Hashtable fields = new Hashtable();
            while (reader.Read())
            {
                if (!fields.ContainsKey(reader[fieldGuid].ToString()))
                {
                    fields.Add(reader[fieldGuid].ToString(), true);
                }
            }

            reader.Close();

            sqlQuery = "SELECT " + fieldId + " FROM " + tableName + " WHERE " + fieldGuid + "=''";
            reader = selectOperation.GetReader(sqlQuery);

            if (reader == null)
                return;

            // Keyed by the row id as text, so an id that appears twice in the result receives only
            // one value.
            Hashtable fieldsId = new Hashtable();
            while (reader.Read())
            {
                if (!fieldsId.ContainsKey(reader[fieldId].ToString()))
                {
                    string uniqueId = Guid.NewGuid().ToString().Replace("|", string.Empty);
                    while (fields.ContainsKey(uniqueId))
                    {
                        uniqueId = Guid.NewGuid().ToString().Replace("|", string.Empty);
                    }
                    fieldsId.Add(reader[fieldId].ToString(), uniqueId);
                    fields.Add(uniqueId, true);
                }
            }
            reader.Close();

            string updateFormat = "UPDATE " + tableName + " SET " + fieldGuid + "='{0}' WHERE " + fieldId + "={1}";
            // Each row is updated with its own statement; a failure on one row does not undo the
            // rows already written.
            foreach (object key in fieldsId.Keys)
            {
                string sqlText = string.Format(updateFormat, Query.FormatString(fieldsId[key].ToString()), key);
                selectOperation.Execute(sqlText);
            }

        }

        #endregion

        #region Event handle methods

        /// <summary>
        /// Forwards the message and its event log entry type to OnTrace.
        /// </summary>
        private void WriteEvent(string message, EventLogEntryType type)
        {
            OnTrace(message, type);
        }

        /// <summary>
        /// Forwards the progress message to OnWriteInLogFile.
        /// </summary>
        private void WriteInLogFile(string message)
        {
            OnWriteInLogFile(message);
        }

        #endregion

        private void UpgradeReportActivity()
        {
            UpdateStructReportActivity();
        }

        /// <summary>
        /// Works on the report database: both the CREATE TABLE and the TableUpdater are given the
        /// ReportConnectionString setting rather than the main connection. The table is created
        /// with an identity Id key, and the other columns are added with empty-text or zero
        /// defaults.
        /// </summary>
        private void UpdateStructReportActivity()
        {
            WriteInLogFile("Add or update the Activity table in SyvonixVistaReport");

            string queryCreateTable = "CREATE TABLE [Activity] ([Id] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED)";
            QueryFactory.GetQuery(_mAppSettings[AppSettings.eKey.ReportConnectionString]).Execute(queryCreateTable);

            const string tableName = "Activity";
            TableUpdater tableUpdater = new TableUpdater(tableName, _mAppSettings[AppSettings.eKey.ReportConnectionString]);
            tableUpdater.AddField(new FieldUpdater("ParentId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("QueryId", FieldUpdater.eFieldType.Text, 50, ""));
            tableUpdater.AddField(new FieldUpdater("UserId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("AuthContext", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("SessionId", FieldUpdater.eFieldType.Text, 50, ""));
            tableUpdater.AddField(new FieldUpdater("SurveyId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("Action", FieldUpdater.eFieldType.Text, 100, ""));
            tableUpdater.AddField(new FieldUpdater("Source", FieldUpdater.eFieldType.Text, 100, ""));
            tableUpdater.AddField(new FieldUpdater("Request", FieldUpdater.eFieldType.Memo, ""));
            tableUpdater.AddField(new FieldUpdater("ErrorCode", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("ResponseMeta", FieldUpdater.eFieldType.Memo, ""));
            tableUpdater.AddField(new FieldUpdater("ServerTimeCreation", FieldUpdater.eFieldType.DateTimeOffset, 0));
            tableUpdater.AddField(new FieldUpdater("ClientTimeCreation", FieldUpdater.eFieldType.DateTimeOffset, 0));
            tableUpdater.AddField(new FieldUpdater("ElapsedTimeMs", FieldUpdater.eFieldType.Double, 0));
            tableUpdater.AddField(new FieldUpdater("EntityType", FieldUpdater.eFieldType.Text, 50, ""));
            tableUpdater.AddField(new FieldUpdater("EntityId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("ClientAppName", FieldUpdater.eFieldType.Text, 50, ""));
            tableUpdater.AddField(new FieldUpdater("ClientAppVersion", FieldUpdater.eFieldType.Text, 30, ""));
            tableUpdater.AddField(new FieldUpdater("AjaxFrameworkVersion", FieldUpdater.eFieldType.Text, 30, ""));
            tableUpdater.AddField(new FieldUpdater("HostAppName", FieldUpdater.eFieldType.Text, 50, ""));
            tableUpdater.AddField(new FieldUpdater("HostAppVersion", FieldUpdater.eFieldType.Text, 30, ""));
            tableUpdater.AddField(new FieldUpdater("ServerAPIVersion", FieldUpdater.eFieldType.Text, 30, ""));
            tableUpdater.AddField(new FieldUpdater("UrlReferrer", FieldUpdater.eFieldType.Text, 255, ""));
            tableUpdater.AddField(new FieldUpdater("IPAddress", FieldUpdater.eFieldType.Text, 30, ""));
            tableUpdater.AddField(new FieldUpdater("WebServerId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("AVSServerId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("AVSLogId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.Update();
        }

        /// <summary>
        /// The table is created with only the nvarchar(50) key column. The expiration and
        /// UpdateDate columns are stored as Double.
        /// </summary>
        private void UpdateStructCache()
        {
            WriteInLogFile("Add or update the AV_Cache table");

            string queryCreateTable = "CREATE TABLE [AV_Cache] ([key] nvarchar(50))";
            QueryFactory.GetQuery().Execute(queryCreateTable);

            const string tableName = "AV_Cache";
            TableUpdater tableUpdater = new TableUpdater(tableName);
            tableUpdater.AddField(new FieldUpdater("value", FieldUpdater.eFieldType.Memo, string.Empty));
            tableUpdater.AddField(new FieldUpdater("expiration", FieldUpdater.eFieldType.Double, 0));
            tableUpdater.AddField(new FieldUpdater("SurveyId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("UserId", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.AddField(new FieldUpdater("UpdateDate", FieldUpdater.eFieldType.Double, 0));
   
            tableUpdater.Update();
        }

        /// <summary>
        /// Empties AV_Cache on every run of the upgrade chain, which runs after UpdateStructCache
        /// has made sure the table exists.
        /// </summary>
        private void UpdateDataTableCache()
        {
            WriteInLogFile("Update data of the AV_Cache table");

            Query query = QueryFactory.GetQuery();
            query.Execute("DELETE FROM AV_Cache");
        }

        /// <summary>
        /// The LevelID column is added before the shortcut data is rewritten.
        /// </summary>
        private void UpgradeCalculatedQuestions()
        {
            UpdateStructTableCalculatedQuestions();
            UpdateDataTableCalculatedQuestions();
        }

        private void UpdateStructTableCalculatedQuestions()
        {
            WriteInLogFile("Add or update the AV_Survey_Variables table");

            const string tableName = "AV_Survey_Variables";

            TableUpdater tableUpdater = new TableUpdater(tableName);
            tableUpdater.AddField(new FieldUpdater("LevelID", FieldUpdater.eFieldType.Long, 0));
            tableUpdater.Update();
        }

        /// <summary>
        /// The transaction drops any earlier copy of a helper SQL function, recreates it, rewrites
        /// every Shortcut through it, and drops it again. The function replaces each character that
        /// does not match [a-z0-9_] with an underscore, one PATINDEX hit at a time. Example: "q1
        /// age-2" becomes "q1_age_2". Whether upper-case letters count as matches depends on the
        /// column collation.
        /// </summary>
        private void UpdateDataTableCalculatedQuestions()
        {
            WriteInLogFile("Update data of the table AV_Survey_Variables");

            QueryTransaction queryTransaction = new QueryTransaction
                                                    {
                                                        "IF OBJECT_ID (N'dbo.CleanSyvonixVistaShortcut', N'FN') IS NOT NULL  \r\n" +
                                                        "        DROP FUNCTION dbo.CleanSyvonixVistaShortcut",

                                                        "CREATE FUNCTION [dbo].[CleanSyvonixVistaShortcut](@Temp VARCHAR(1000)) \r\n" +
                                                        "    RETURNS VARCHAR(1000) AS \r\n" +
                                                        "    BEGIN\r\n" +
                                                        "        DECLARE @KeepValues AS VARCHAR(50)\r\n" +
                                                        "\t\tSET @KeepValues = '%[^a-z0-9_]%'\r\n" +
                                                            "\t\tWHILE PATINDEX(@KeepValues, @Temp) > 0\r\n" +
                                                            "\t\t\tSET @Temp = STUFF(@Temp, PATINDEX(@KeepValues, @Temp), 1, '_')\r\n" +
                                                                "\t\t\t\r\n" +
                                                                "\t\tRETURN @Temp\r\n" +
                                                                "\tEND",

                                                        "UPDATE [AV_Survey_Variables] \r\n" +
                                                        "    SET [Shortcut] = dbo.CleanSyvonixVistaShortcut([Shortcut])",
                                                        
                                                        "IF OBJECT_ID (N'dbo.CleanSyvonixVistaShortcut', N'FN') IS NOT NULL  \r\n" +
                                                        "        DROP FUNCTION dbo.CleanSyvonixVistaShortcut"
                                                    };

            Query query = QueryFactory.GetQuery();

            // A failed transaction is logged with LastException's message and the method continues
            // with the duplicate pass.
            if (!query.Execute(queryTransaction))
            {
                WriteInLogFile(query.LastException.Message);
            }

            // Cleaning can make two shortcuts in one survey equal, as "a b" and "a-b" both become
            // "a_b". Every row with a same-survey, same-shortcut row of lower VariableId gets "_"
            // plus its own VariableId appended. Example: ids 5 and 9 both "a_b" leave 5 unchanged
            // and turn 9 into "a_b_9".
            if (!query.Execute(
                "UPDATE [AV_Survey_Variables]\r\n" +
                "SET [Shortcut] = [Shortcut] + '_' + CONVERT(VARCHAR, [VariableId])\r\n" +
                "WHERE EXISTS(SELECT * FROM [AV_Survey_Variables] [b] WHERE [b].[SurveyId] = [AV_Survey_Variables].[SurveyId] AND [b].[Shortcut] = [AV_Survey_Variables].[Shortcut] AND [b].[VariableId] < [AV_Survey_Variables].[VariableId]);"

                ))
            {
                WriteInLogFile(query.LastException.Message);
            }
        }



        /// <summary>
        /// Runs only inside the upgrade chain, after UpgradeDatabaseVersion, and delegates to
        /// UpdateDataTableChart.
        /// </summary>
        private void UpgradeTableChart()
        {
            UpdateDataTableChart();
        }


   }
}
