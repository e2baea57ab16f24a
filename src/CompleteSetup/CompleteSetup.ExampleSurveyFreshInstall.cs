/*
 * Finishes an install or upgrade pass. After a fresh install it settles the folder paths and IIS
 * folder permissions, seeds an example survey and asks the web service to build that survey's
 * structure; it also adds missing translations and migrates the columns and rows of the surveys,
 * users, folder content and resources tables. VerifyFreshInstall sets IsCompleteSetup and
 * _mHasWebSite, and AddExampleSurvey needs both. AddExampleSurvey then stores the new survey id
 * and sets _mIsGenerateExampleSurveyStructure, which GenerateExampleSurveyStructure checks before
 * arming the timer whose handler makes the remote call. Each Upgrade method changes a table's
 * columns before it rewrites that table's rows, because the row updates read or write the columns
 * just added.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Timers;
using SyvonixCommon;
using SyvonixDAL;
using SyvonixExchange;
using SyvonixSurvey;
using Microsoft.Win32;

namespace ValneTec.CompleteSetup
{
    public partial class CompleteSetup : ICompleteSetup
    {
        #region Private methods
        /// <summary>
        /// Inserts a fixed set of captions into AV_Translation. A caption is added only when its
        /// language exists and that language has no entry for the key yet, so running this again
        /// adds nothing twice.
        /// </summary>
        private void AddAdditionalTranslations()
        {
            WriteEvent("Update additional translations", EventLogEntryType.Information);
            ILanguageCollection oLanguages = LanguageFactory.GetEntireLanguageCollection();
            // Maps each language Id to a Translation for that language, so existing keys can be
            // looked up per language below. A language that appears twice in the collection is
            // loaded only once.
            var oTranslations = new Hashtable();
            foreach (ILanguage oLanguage in oLanguages)
            {
                if (!oTranslations.ContainsKey(oLanguage.Id))
                {
                    oTranslations.Add(oLanguage.Id, new Translation(oLanguage.Id));
                }
            }

            // Each entry is a four-item list: translation key, language id, translation group id,
            // caption. The item order matters, because the loop below reads the items by index and
            // casts the second and third to int.
            var oTranslationsToAdd = new ArrayList();
            oTranslationsToAdd.Add(new ArrayList { "calcEffectiveBase", 2057, 10, "Effective base" });
            oTranslationsToAdd.Add(new ArrayList { "calcEffectiveBase", 1036, 10, "Base effective" });
            oTranslationsToAdd.Add(new ArrayList { "calcResponseMode", 2057, 10, "Response mode" });
            oTranslationsToAdd.Add(new ArrayList { "calcResponseMode", 1036, 10, "Mode de réponse" });
            oTranslationsToAdd.Add(new ArrayList
                { "calcAvgNumResponses", 2057, 10, "Average number of responses" });
            oTranslationsToAdd.Add(new ArrayList { "calcAvgNumResponses", 1036, 10, "Nombre moyen de réponses" });
            oTranslationsToAdd.Add(new ArrayList { "calcMode", 2057, 10, "Mode" });
            oTranslationsToAdd.Add(new ArrayList { "calcMode", 1036, 10, "Mode" });
            oTranslationsToAdd.Add(new ArrayList { "calcPercentile", 2057, 10, "Percentile" });
            oTranslationsToAdd.Add(new ArrayList { "calcPercentile", 1036, 10, "Percentile" });
            oTranslationsToAdd.Add(new ArrayList { "calcScriptCount", 2057, 10, "Script (count)" });
            oTranslationsToAdd.Add(new ArrayList { "calcScriptCount", 1036, 10, "Script (effectif)" });
            oTranslationsToAdd.Add(new ArrayList { "calcScriptFrequency", 2057, 10, "Script (frequency)" });
            oTranslationsToAdd.Add(new ArrayList { "calcScriptFrequency", 1036, 10, "Script (fréquence)" });
            oTranslationsToAdd.Add(new ArrayList { "calcScriptBase", 2057, 10, "Script (base)" });
            oTranslationsToAdd.Add(new ArrayList { "calcScriptBase", 1036, 10, "Script (base)" });
            oTranslationsToAdd.Add(new ArrayList { "calcRowSig", 2057, 10, "Row significance" });
            oTranslationsToAdd.Add(new ArrayList { "calcRowSig", 1036, 10, "Significativité en ligne" });
            oTranslationsToAdd.Add(new ArrayList { "calcMentionRateAcross", 2057, 10, "Mention rate across" });
            oTranslationsToAdd.Add(new ArrayList { "calcMentionRateAcross", 1036, 10, "Taux d'importance horizontal" });
            oTranslationsToAdd.Add(new ArrayList { "calcMentionRateDown", 2057, 10, "Mention rate down" });
            oTranslationsToAdd.Add(new ArrayList { "calcMentionRateDown", 1036, 10, "Taux d'importance vertical" });
            oTranslationsToAdd.Add(new ArrayList
                { "calcColOnColSig", 2057, 10, "Column on column significance" });
            oTranslationsToAdd.Add(new ArrayList { "calcColOnColSig", 1036, 10, "Significativité colonne sur colonne" });
            oTranslationsToAdd.Add(new ArrayList { "calcTestPairedPreference", 2057, 10, "Paired preference" });
            oTranslationsToAdd.Add(new ArrayList { "calcTestPairedPreference", 1036, 10, "Préférence par paire" });
            oTranslationsToAdd.Add(new ArrayList { "calcTestKhi2", 2057, 10, "Khi2  test" });
            oTranslationsToAdd.Add(new ArrayList { "calcTestKhi2", 1036, 10, "Test du Khi2 " });
            oTranslationsToAdd.Add(new ArrayList { "calcTestCorrelation", 2057, 10, "Correlation" });
            oTranslationsToAdd.Add(new ArrayList { "calcTestCorrelation", 1036, 10, "Corrélation" });
            oTranslationsToAdd.Add(new ArrayList
                { "calcArithmeticStatNumber", 2057, 10, "Arithmetic statistic calculation (number)" });
            oTranslationsToAdd.Add(new ArrayList
                { "calcArithmeticStatNumber", 1036, 10, "Arithmétique statistique sur calculs (nombre)" });
            oTranslationsToAdd.Add(new ArrayList
                { "calcArithmeticStatString", 2057, 10, "Arithmetic statistic calculation (string)" });
            oTranslationsToAdd.Add(new ArrayList
                { "calcArithmeticStatString", 1036, 10, "Arithmétique statistique sur calculs (chaîne)" });
            oTranslationsToAdd.Add(new ArrayList { "optSelectedResponses", 2057, 15, "Selected responses" });
            oTranslationsToAdd.Add(new ArrayList { "optSelectedResponses", 1036, 15, "Réponses sélectionnées" });
            oTranslationsToAdd.Add(new ArrayList { "optQuestionBase", 2057, 15, "Question base" });
            oTranslationsToAdd.Add(new ArrayList { "optQuestionBase", 1036, 15, "Base question" });
            oTranslationsToAdd.Add(new ArrayList { "optAnsweringBase", 2057, 15, "Answering base" });
            oTranslationsToAdd.Add(new ArrayList { "optAnsweringBase", 1036, 15, "Base répondants" });
            oTranslationsToAdd.Add(new ArrayList { "optSelectedSubPop", 2057, 15, "Selected filter" });
            oTranslationsToAdd.Add(new ArrayList { "optSelectedSubPop", 1036, 15, "Filtre sélectionné" });
            oTranslationsToAdd.Add(new ArrayList { "optAllInterviews", 2057, 15, "All interviews" });
            oTranslationsToAdd.Add(new ArrayList { "optAllInterviews", 1036, 15, "Toutes les interviews" });
            oTranslationsToAdd.Add(new ArrayList
                { "optUnfilteredSelectedResponses", 2057, 15, "Unfiltered selected responses" });
            oTranslationsToAdd.Add(new ArrayList
                { "optUnfilteredSelectedResponses", 1036, 15, "Réponses sélectionnées sans filtre" });
            oTranslationsToAdd.Add(new ArrayList { "optUnfilteredQuestionBase", 2057, 15, "Unfiltered question base" });
            oTranslationsToAdd.Add(new ArrayList { "optUnfilteredQuestionBase", 1036, 15, "Base question sans filtre" });
            oTranslationsToAdd.Add(new ArrayList
                { "optUnfilteredAnsweringBase", 2057, 15, "Unfiltered answering base" });
            oTranslationsToAdd.Add(new ArrayList { "optUnfilteredAnsweringBase", 1036, 15, "Base répondants sans filtre" });
            oTranslationsToAdd.Add(new ArrayList { "optQuestionTableBase", 2057, 15, "Question table base" });
            oTranslationsToAdd.Add(new ArrayList { "optQuestionTableBase", 1036, 15, "Base tableau de question" });
            oTranslationsToAdd.Add(new ArrayList
                { "optAllInterviewsTableBase", 2057, 15, "All interviews for question table" });
            oTranslationsToAdd.Add(new ArrayList
                { "optAllInterviewsTableBase", 1036, 15, "Toutes les interviews du tableau de question" });
            oTranslationsToAdd.Add(new ArrayList { "txtLoopInRow", 2057, 5, "{Row level}" });
            oTranslationsToAdd.Add(new ArrayList { "txtLoopInRow", 1036, 5, "{Niveau en ligne}" });
            oTranslationsToAdd.Add(new ArrayList { "txtLoopInColumn", 2057, 5, "{Column level}" });
            oTranslationsToAdd.Add(new ArrayList { "txtLoopInColumn", 1036, 5, "{Niveau en colonne}" });

            // All inserts go into one QueryTransaction that is run once at the end. If every key
            // already exists, the transaction stays empty.
            var oQuery = new QueryTransaction();
            foreach (ArrayList oTranslation in oTranslationsToAdd)
            {
                // An entry whose language id matches no known language is skipped without a
                // message.
                if (oTranslations.ContainsKey(oTranslation[1]))
                {
                    var oLanguageTranslation = (Translation)(oTranslations[oTranslation[1]]);
                    string sKey = oTranslation[0].ToString();
                    // Leaves a key that already has a caption in this language untouched, so a
                    // caption someone has changed is not overwritten.
                    if (!oLanguageTranslation.ContainsKey(sKey))
                    {
                        int nLanguage = (int)oTranslation[1];
                        int nGroup = (int)oTranslation[2];
                        string sCaption = oTranslation[3].ToString();
                        oQuery.Add(string.Format(
                            "INSERT INTO AV_Translation ([TranslationKey], [LanguageId], [TranslationGroupId], [TranslationCaption], [TranslationVersion], [IsCustomized], [PlugInId]) VALUES ('{0}', {1}, {2}, '{3}', 5400, 0, 0);",
                            Query.FormatString(sKey), nLanguage, nGroup, Query.FormatString(sCaption)));
                    }
                }
            }

            // A separate Query object runs the batch built above.
            Query oDb = QueryFactory.GetQuery();
            oDb.Execute(oQuery);
        }

        /// <summary>
        /// Lazily creates the single instance on first call and returns the same object on later
        /// calls; the private constructor keeps other code from making a second one.
        /// </summary>
        public static ICompleteSetup GetInstance()
        {
            return _sInstance ?? (_sInstance = new CompleteSetup());
        }

        /// <summary>
        /// Both events start with an empty delegate, so raising them works even when nothing has
        /// subscribed.
        /// </summary>
        public event TraceHandler OnTrace = delegate { };
        public event WriteInLogFileHandler OnWriteInLogFile = delegate { };

        #endregion

        #region Constructors

        /// <summary>
        /// Both flags start false. VerifyFreshInstall sets IsCompleteSetup, and other code in the
        /// class can set IsDatabaseUpdated. The settings object is the shared AppSettings instance,
        /// so changes made here are seen everywhere it is used.
        /// </summary>
        private CompleteSetup()
        {
            IsDatabaseUpdated = false;
            IsCompleteSetup = false;
            _mAppSettings = AppSettings.GetInstance();
        }

        #endregion

        #region Public methods
        /// <summary>
        /// Creates an example survey named EX, plus its category row pointing at EX.qes, but only
        /// on a completed fresh install with a web site, when the file exists and no survey exists
        /// yet. On success it records the id that the later structure generation uses.
        /// </summary>
        public void AddExampleSurvey()
        {
            // Both flags are set at the end of VerifyFreshInstall, so this does nothing unless
            // VerifyFreshInstall ran first and found the IIS application folder.
            if (!IsCompleteSetup || !_mHasWebSite)
            {
                return;
            }

            // The file name is appended to ServerPath with no separator. When VerifyFreshInstall
            // falls back to the base directory, it stores that path with a trailing backslash.
            string qesFilePath = _mAppSettings[AppSettings.eKey.ServerPath] + "EX.qes";
            if (!File.Exists(qesFilePath))
            {
                return;
            }

            bool bMustInsert = true;

            var oQuery = QueryFactory.GetQuery();
            // The example is added only to an empty AV_Surveys table. If one or more surveys
            // exist, or the count query returns no row, nothing is inserted.
            IDataReader oReader = oQuery.GetReader("SELECT Count(SurveyId) As CountOfSurveys FROM AV_Surveys");
            if (oReader.Read())
            {
                if (Converter.ToInt(oReader["CountOfSurveys"]) > 0)
                {
                    bMustInsert = false;
                }
            }
            else
            {
                bMustInsert = false;
            }

            oReader.Close();

            if (!bMustInsert)
            {
                return;
            }

            WriteEvent("Add the example survey", EventLogEntryType.Information);

            // The optional columns are set only if the survey table has them, so the insert also
            // works on a schema that lacks Description or ServerId.
            var oSurvey = new DbObjectComposite("AV_Surveys", "SurveyId", "Name") {
                Name = "EX"
            };
            if (oSurvey.ContainsField("Description"))
            {
                oSurvey["Description"].Value = "Example survey";
            }

            if (oSurvey.ContainsField("ServerId"))
            {
                IServer oServer = ServerFactory.GetCurrentServer();
                // With no current server, the ServerId column gets 1.
                int nServerId = 1;
                if (oServer != null)
                {
                    nServerId = oServer.Id;
                }

                oSurvey["ServerId"].Value = nServerId;
            }

            // A failed save, or a save that leaves the Id at 0, ends here before a category row is
            // written. Without an id there would be no survey for the category to point to.
            if (!oSurvey.Save())
            {
                return;
            }

            if (oSurvey.Id == 0)
            {
                return;
            }

            // The category row's fields come from the table's schema. CategoryId is marked
            // auto-increment, and the other listed fields get values for the insert built from
            // this collection.
            IDbFieldCollection oFieldCollection = DbObjectFactory.GetDbFieldCollection(oQuery
                .GetSchemaTable("AV_Survey_Categories"));
            oFieldCollection["CategoryId"].IsAutoIncrement = true;
            oFieldCollection["Name"].Value = "EX";
            oFieldCollection["Order"].Value = 0;
            oFieldCollection["Type"].Value = 0;
            oFieldCollection["Path"].Value = qesFilePath;
            // The category links the new survey to the .qes file found above, through the survey
            // id and the file path.
            oFieldCollection["SurveyId"].Value = oSurvey.Id;

            string sSql = Query.GetInsertQuery("AV_Survey_Categories", oFieldCollection);
            if (!oQuery.Execute(sSql))
            {
                return;
            }

            // Registered with the survey settings, then the id and flag are stored for
            // GenerateExampleSurveyStructure and its timer handler. These two lines run only after
            // both inserts have succeeded.
            SurveySettingsFactory.AddSurvey(oSurvey.Id, 1);
            _mNExampleSurveyId = oSurvey.Id;
            _mIsGenerateExampleSurveyStructure = true;
        }

        /// <summary>
        /// Asks for the example survey's structure with a delay instead of at once. It does nothing
        /// unless AddExampleSurvey completed in this instance.
        /// </summary>
        public void GenerateExampleSurveyStructure()
        {
            if (!_mIsGenerateExampleSurveyStructure)
            {
                return;
            }

            // A System.Timers.Timer takes its interval in milliseconds, so the handler runs 45
            // seconds after Start, on a thread pool thread.
            _mGenerateSurveyStructureTimer = new Timer(45000);
            _mGenerateSurveyStructureTimer.Elapsed += GenerateSurveyStructureTimer_Elapsed;
            _mGenerateSurveyStructureTimer.Start();
        }


        /// <summary>
        /// Runs only while the IsFreshInstallation setting is true. It resolves the server data,
        /// surveys and server paths, creates working folders when there is no IIS application
        /// folder, and grants folder permissions to the IIS groups. At the end it saves the
        /// settings and records whether a web site was found.
        /// </summary>
        private void VerifyFreshInstall()
        {
            if (!Converter.ToBoolean(_mAppSettings[AppSettings.eKey.IsFreshInstallation])) return;

            WriteEvent("Update the configuration and permissions after installation", EventLogEntryType.Information);

            string serverIISPath;
            // The IIS web root read from the registry is the base for both the SyvonixVista and
            // SyvonixVistaReader folders. An empty value means IIS is treated as absent.
            string readerIISPath = serverIISPath = DbRegistry.ReadKey(@"Software\Microsoft\InetStp\", "PathWWWRoot");
            // readerIISPath starts as the same root, so both folder paths are empty when the
            // registry value is empty.
            if (serverIISPath.Length != 0)
            {
                serverIISPath += @"\SyvonixVista\";
                readerIISPath += @"\SyvonixVistaReader\";
                // An IIS root without the server application folder counts as no web site:
                // serverIISPath is cleared, and the fallback branch below is used.
                if (!Directory.Exists(serverIISPath))
                {
                    serverIISPath = string.Empty;
                }
                else
                {
                    // ServerDataPath points at the IIS application folder only when that folder
                    // exists. Otherwise it is set to the surveys path further down.
                    _mAppSettings[AppSettings.eKey.ServerDataPath] = serverIISPath;
                }

                // The reader folder is checked on its own, so its permissions can be set even when
                // the server folder is missing.
                if (!Directory.Exists(readerIISPath))
                {
                    readerIISPath = string.Empty;
                }
            }

            // A missing or empty install directory stops the method before the settings are saved.
            // In that case IsCompleteSetup stays false and the fresh-install flag stays set, so
            // the whole check runs again next time.
            string dataPath = _mAppSettings[AppSettings.eKey.MapPath];
            if (dataPath.Length == 0)
            {
                WriteEvent(
                    "The install directory key is empty. Please verify the Syvonix.config key: InstallDir",
                    EventLogEntryType.Warning);
                return;
            }

            if (!Directory.Exists(dataPath))
            {
                WriteEvent(
                    "The install directory was not found. Please verify the Syvonix.config key: InstallDir",
                    EventLogEntryType.Warning);
                return;
            }

            // A surveys path that is empty or points to a folder that does not exist is replaced
            // by the application's base directory, with a backslash added, and written back to the
            // settings.
            string szSurveysPath = _mAppSettings[AppSettings.eKey.SurveysPath];
            bool bPathExist = false;
            if (szSurveysPath.Length != 0)
            {
                if (Directory.Exists(szSurveysPath))
                {
                    bPathExist = true;
                }
            }

            if (!bPathExist)
            {
                szSurveysPath = AppDomain.CurrentDomain.BaseDirectory + @"\";
                _mAppSettings[AppSettings.eKey.SurveysPath] = szSurveysPath;
            }

            // ServerPath uses the same fallback as the surveys path. AddExampleSurvey later looks
            // for EX.qes in this folder.
            string szTrueServerPath = _mAppSettings[AppSettings.eKey.ServerPath];
            bPathExist = false;
            if (szTrueServerPath.Length != 0)
            {
                if (Directory.Exists(szTrueServerPath))
                {
                    bPathExist = true;
                }
            }

            if (!bPathExist)
            {
                szTrueServerPath = AppDomain.CurrentDomain.BaseDirectory + @"\";
                _mAppSettings[AppSettings.eKey.ServerPath] = szTrueServerPath;
            }

            // With no IIS application folder, the surveys path also serves as the data path. The
            // Logs, ServerResources and UserResources folders are created under it, and the stats
            // file path is written to the registry.
            if (serverIISPath.Length == 0)
            {
                _mAppSettings[AppSettings.eKey.ServerDataPath] = szSurveysPath;
                try
                {
                    // Each folder is created in its own try block, so one failure, such as a
                    // denied access, does not stop the other folders from being created. Errors
                    // are ignored here.
                    Directory.CreateDirectory(szSurveysPath + @"Logs\");
                }
                catch
                {
                }

                try
                {
                    Directory.CreateDirectory(szSurveysPath + @"ServerResources\");
                }
                catch
                {
                }

                try
                {
                    Directory.CreateDirectory(szSurveysPath + @"UserResources\");
                }
                catch
                {
                }

                // The stats file path is written even if creating the Logs folder failed above.
                DbRegistry.WriteKey(@"Software\Sample Vendor\SyvonixVistaServer\Settings\", "StatPath",
                    szSurveysPath + @"Logs\Stats.txt", RegistryValueKind.String);
            }

            // Each of the two IIS groups gets full permission on the install directory and the
            // server application folder. One try block holds all four calls, so the first failure
            // skips the ones after it.
            if (serverIISPath.Length != 0)
            {
                try
                {
                    DirectorySecurity.DirectoryPermission.SetPermission(dataPath, "IIS_WPG",
                        DirectorySecurity.DirectoryPermission.Permission.TOTAL);
                    DirectorySecurity.DirectoryPermission.SetPermission(dataPath, "IIS_IUSRS",
                        DirectorySecurity.DirectoryPermission.Permission.TOTAL);
                    DirectorySecurity.DirectoryPermission.SetPermission(serverIISPath, "IIS_WPG",
                        DirectorySecurity.DirectoryPermission.Permission.TOTAL);
                    DirectorySecurity.DirectoryPermission.SetPermission(serverIISPath, "IIS_IUSRS",
                        DirectorySecurity.DirectoryPermission.Permission.TOTAL);
                }
                catch
                {
                }
            }

            // The reader folder gets the same two group permissions on its own, so a failure above
            // does not affect it.
            if (readerIISPath.Length != 0)
            {
                try
                {
                    DirectorySecurity.DirectoryPermission.SetPermission(readerIISPath, "IIS_WPG",
                        DirectorySecurity.DirectoryPermission.Permission.TOTAL);
                    DirectorySecurity.DirectoryPermission.SetPermission(readerIISPath, "IIS_IUSRS",
                        DirectorySecurity.DirectoryPermission.Permission.TOTAL);
                }
                catch
                {
                }
            }

            // The fresh-install flag is cleared only when the database update has finished.
            // Otherwise the folder and permission work runs again on the next pass.
            if (IsDatabaseUpdated)
            {
                _mAppSettings[AppSettings.eKey.IsFreshInstallation] = "0";
            }

            // Saves every setting changed above, including the path fallbacks, even when the
            // fresh-install flag stays set.
            _mAppSettings.Save();
            IsCompleteSetup = true;
            // These two values are the guard AddExampleSurvey checks; the web site counts as
            // present only if the server application folder existed.
            _mHasWebSite = serverIISPath.Length != 0;
        }

        /// <summary>
        /// Stops the timer first, because a System.Timers.Timer repeats by default. Without the
        /// Stop, the remote call would be made every 45 seconds.
        /// </summary>
        private void GenerateSurveyStructureTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _mGenerateSurveyStructureTimer.Stop();
            WriteEvent("Generate the survey structure of example survey", EventLogEntryType.Information);

            // Calls the web service's structure generation for the survey id that AddExampleSurvey
            // stored.
            IRemoteCall oRemote = RemoteFactory.GetRemoteCall(eRemoteService.Web);
            var parameters = new HashList();
            parameters.Add("suvyId", _mNExampleSurveyId);
            oRemote.Call("GenerateSurveyStructure", parameters);
        }

        /// <summary>
        /// The columns must be added first, because the data step reads and writes CCASurveyId,
        /// CCAServerId and DataStorage.
        /// </summary>
        private void UpgradeSurveys()
        {
            UpdateStructTableSurveys();
            UpdateDataTableSurveys();
        }

        /// <summary>
        /// Drops four columns from AV_Surveys and adds the newer ones, each with a default value,
        /// then applies every change in a single Update call.
        /// </summary>
        private void UpdateStructTableSurveys()
        {
            WriteInLogFile("Add or update the AV_Surveys table");

            var oUpdater = new TableUpdater("AV_Surveys", "");
            oUpdater.RemoveField("IsZoomAccess");
            oUpdater.RemoveField("ZoomLink");
            oUpdater.RemoveField("UseShortcutInTree");
            oUpdater.RemoveField("UseShortcutInTable");

            oUpdater.AddField(new FieldUpdater("CaptionInTree", FieldUpdater.eFieldType.Long, 0));
            oUpdater.AddField(new FieldUpdater("CaptionInProfile", FieldUpdater.eFieldType.Long, 0));
            oUpdater.AddField(new FieldUpdater("IsShowDK", FieldUpdater.eFieldType.Boolean, false));
            oUpdater.AddField(new FieldUpdater("IsShowNA", FieldUpdater.eFieldType.Boolean, false));
            oUpdater.AddField(new FieldUpdater("DefaultLanguageId", FieldUpdater.eFieldType.Long, 0));
            oUpdater.AddField(new FieldUpdater("ServerId", FieldUpdater.eFieldType.Long, 0));
            oUpdater.AddField(new FieldUpdater("IsInverted", FieldUpdater.eFieldType.Boolean, false));
            oUpdater.AddField(new FieldUpdater("IsHierarchy", FieldUpdater.eFieldType.Boolean, false));
            oUpdater.AddField(new FieldUpdater("SelectDKByDefault", FieldUpdater.eFieldType.Boolean, true));
            oUpdater.AddField(new FieldUpdater("SelectNAByDefault", FieldUpdater.eFieldType.Boolean, true));
            oUpdater.AddField(new FieldUpdater("LastUsed", FieldUpdater.eFieldType.Double, 0));
            oUpdater.AddField(new FieldUpdater("CCASurveyId", FieldUpdater.eFieldType.Long, 0));
            oUpdater.AddField(new FieldUpdater("DataStorage", FieldUpdater.eFieldType.Long, 0));
            oUpdater.AddField(new FieldUpdater("CCAServerId", FieldUpdater.eFieldType.Long, 0));
            oUpdater.AddField(new FieldUpdater("ShowCompletedOnly", FieldUpdater.eFieldType.Boolean, true));
            oUpdater.AddDbObjectFields();

            oUpdater.Update();
        }

        /// <summary>
        /// Moves the data-source details stored in each survey-data task's '#'-separated Parameters
        /// into the survey's DataStorage, CCASurveyId and CCAServerId columns. A CCA server is
        /// created when no existing server has the task's connection string.
        /// </summary>
        private void UpdateDataTableSurveys()
        {
            WriteInLogFile("Update data of the AV_Surveys table");

            // The inner join keeps only surveys that have a task of the SurveyData type. A survey
            // with several such tasks yields one row per task.
            string sQuery =
                "SELECT  AV_Surveys.SurveyId, AV_Surveys.CCASurveyId, AV_Surveys.CCAServerId, AV_Surveys.DataStorage, AV_Tasks.Parameters, AV_Tasks.TaskId\r\n                                FROM  AV_Surveys INNER JOIN\r\n                                AV_Tasks ON AV_Surveys.SurveyId = AV_Tasks.SurveyId \r\n                                WHERE AV_Tasks.Type = " +
                (int)eTaskType.SurveyData;
            ICCAServerCollection oServers = CCAServerFactory.GetCollection();

            var db = QueryFactory.GetQuery();
            IDataReader oReader = db.GetReader(sQuery);
            // When no reader comes back, no survey is updated and nothing runs.
            if (oReader == null)
            {
                return;
            }

            var oQuery = new QueryTransaction();
            while (oReader.Read())
            {
                // The direct int casts expect non-null integer columns. A DBNull value would throw
                // InvalidCastException.
                int nCCAServerId = (int)oReader["CCAServerId"];
                int nCCASurveyId = (int)oReader["CCASurveyId"];
                int nDataStorage = (int)oReader["DataStorage"];


                // Rows with no task parameters are skipped, as are rows whose survey already has a
                // CCA survey or server id. A survey handled on an earlier run is therefore left
                // alone.
                string sParameters = oReader["Parameters"].ToString();
                if (sParameters == string.Empty)
                {
                    continue;
                }

                if (nCCASurveyId != 0)
                {
                    continue;
                }

                if (nCCAServerId != 0)
                {
                    continue;
                }

                // Example: Parameters "S#15#cs" splits into three parts. S, when numeric, replaces
                // DataStorage; 15 becomes CCASurveyId; cs is the connection string matched against
                // the CCA servers.
                string[] aParameters = sParameters.Split('#');

                if (aParameters.Length == 0)
                {
                    continue;
                }

                if (MathUsefull.IsNumber(aParameters[0]))
                {
                    nDataStorage = Converter.ToInt(aParameters[0]);
                }

                // Only the two connection-based storage types go on. Any other value, whether read
                // from the column or from the first part, skips the row.
                if ((nDataStorage != (int)DataStorage.eDataStorageType.ConnectionInIdFile) &&
                    (nDataStorage != (int)DataStorage.eDataStorageType.ConnectionInInstallDirectory))
                {
                    continue;
                }

                // A second part that is not numeric leaves CCASurveyId at 0.
                if (aParameters.Length > 1)
                {
                    if (MathUsefull.IsNumber(aParameters[1]))
                    {
                        nCCASurveyId = Converter.ToInt(aParameters[1]);
                    }
                }

                // With only one or two parts there is no connection string, so the server id stays
                // 0.
                string sConnectionString = aParameters.Length > 2 ? aParameters[2] : string.Empty;

                if (sConnectionString != string.Empty)
                {
                    bool bFound = false;
                    // The first server whose SurveysConnectionString equals the task's string
                    // exactly wins. The comparison is case-sensitive.
                    foreach (ICCAServer oServer in oServers)
                    {
                        if (oServer.SurveysConnectionString != sConnectionString)
                        {
                            continue;
                        }

                        nCCAServerId = oServer.Id;
                        bFound = true;
                        break;
                    }

                    // The new server gets a placeholder name built from the task id, replaced by
                    // the host taken from the connection string when the pattern matches.
                    if (!bFound)
                    {
                        string sServerName = "[CreateFromScheduledTask " + oReader["TaskId"] + "]";
                        // The lazy group stops at the first ';' and leaves out a trailing
                        // \SQLEXPRESS. For example, "Data Source = SRV01\SQLEXPRESS;…" gives
                        // "SRV01", and "Data Source=SRV01\OTHER;" gives "SRV01\OTHER".
                        var oServerNameRegEx =
                            new Regex("Data Source\\s*=\\s*(.*?)(?:\\\\SQLEXPRESS)?;", RegexOptions.IgnoreCase);
                        Match oMatch = oServerNameRegEx.Match(sConnectionString);
                        if (oMatch.Success)
                        {
                            sServerName = oMatch.Groups[1].Value;
                            // A local-host name such as "(local)" (in any case) or "." is replaced
                            // by this machine's name, so the server record names the real host.
                            if (sServerName.ToLower() == "(local)" || sServerName == ".")
                            {
                                sServerName = MachineInfo.GetName();
                            }
                        }

                        ICCAServer oNewServer = CCAServerFactory.GetCCAServer();
                        oNewServer.Name = sServerName;
                        oNewServer.SurveysConnectionString = sConnectionString;
                        oNewServer.Save();

                        nCCAServerId = oNewServer.Id;

                        // Reloads the collection, so later rows with the same connection string
                        // reuse this server instead of creating another.
                        oServers = CCAServerFactory.GetCollection();
                    }
                }

                // The update is queued only if at least one id was found. A row that yields
                // neither id is left unchanged.
                if (nCCASurveyId != 0 || nCCAServerId != 0)
                {
                    oQuery.Add(string.Format(
                        "UPDATE AV_Surveys SET DataStorage={0}, CCASurveyId = {1},  CCAServerId = {2} WHERE SurveyId = {3}",
                        nDataStorage, nCCASurveyId, nCCAServerId, oReader["SurveyId"]));
                }
            }

            // The reader is closed before the batched updates run on the same Query object.
            oReader.Close();
            db.Execute(oQuery);
        }

        /// <summary>
        /// The columns come first, because the data step fills AuthencityToken, GUID and
        /// UIPreferences.
        /// </summary>
        private void UpgradeUsers()
        {
            UpdateStructTableUsers();
            UpdateDataTableUsers();
        }

        private void UpdateDataTableUsers()
        {
            WriteInLogFile("Update data of the AV_Users table");

            UpdateDataTableTokenField("AV_Users", "UserId", "AuthencityToken");
            UpdateDataTableGUIDField("AV_Users", "UserId", "GUID");

            // Gives a default preferences JSON to every user whose UIPreferences is the empty
            // string. A LIKE pattern with no wildcard compares for equality, and NULL values do
            // not match.
            QueryFactory.GetQuery()
                .Execute(
                    "UPDATE AV_Users SET UIPreferences='{\"defaultView\":\"standard\",\"defaultStructure\": \"questions\",\"collapseQuestions\":false,\"collapseDistribution\":false,\"hideRows\":false,\"collapseRows\":false,\"hideColumns\":false,\"collapseColumns\":false,\"hideEdges\":false,\"hideProperties\":false,\"collapseProperties\":false,\"autoReplay\":true,\"statusbar\":false}' WHERE UIPreferences LIKE ''");
        }

        /// <summary>
        /// Adds the token, account, GUID, default survey, preference and session columns to
        /// AV_Users; the text columns are sized 255 and default to empty.
        /// </summary>
        private void UpdateStructTableUsers()
        {
            WriteInLogFile("Add or update the AV_Users table");

            var oUpdater = new TableUpdater("AV_Users", "");
            oUpdater.AddField(new FieldUpdater("AuthencityToken", FieldUpdater.eFieldType.Text, 255, string.Empty));
            oUpdater.AddField(new FieldUpdater("SAMAccountName", FieldUpdater.eFieldType.Text, 255, string.Empty));
            oUpdater.AddField(new FieldUpdater("GUID", FieldUpdater.eFieldType.Text, 255, string.Empty));
            oUpdater.AddField(new FieldUpdater("DefaultSurveyId", FieldUpdater.eFieldType.Long, 0));
            oUpdater.AddField(new FieldUpdater("UIPreferences", FieldUpdater.eFieldType.Memo, string.Empty));
            oUpdater.AddField(new FieldUpdater("LastSessionId", FieldUpdater.eFieldType.Text, 255, string.Empty));
            oUpdater.AddField(new FieldUpdater("LastSessionActivity", FieldUpdater.eFieldType.Double, 0));

            oUpdater.Update();
        }

        /// <summary>
        /// Rows still at version 210 become items at version 220. Rows already moved no longer
        /// match, so running this again changes nothing.
        /// </summary>
        private void UpdateDataTablePortfolioItems()
        {
            WriteInLogFile("Update data of the AV_FolderContent table");

            string sQuery = "UPDATE AV_FolderContent SET FolderContentType=" + ((int)eFolderContentType.Item) +
                            ", Version=220 WHERE Version=210";

            QueryFactory.GetQuery().Execute(sQuery);
        }

        /// <summary>
        /// The table and its columns must exist before the data step fills in missing GUIDs.
        /// </summary>
        private void UpgradeResources()
        {
            UpdateStructResources();
            UpdateDataResources();
        }

        private void UpdateDataResources()
        {
            WriteInLogFile("Update data of the AV_Resources table");

            // The GUID column is added with no default, so an old row's GUID is NULL; it is made
            // empty first, for UpdateDataTableGUIDField gives a GUID to the empty ones.
            QueryFactory.GetQuery().Execute("UPDATE AV_Resources SET [GUID]='' WHERE [GUID] IS NULL");
            UpdateDataTableGUIDField("AV_Resources", "ResourceId", "GUID");
        }

        /// <summary>
        /// Creates AV_Resources with an identity primary key ResourceId, then adds the remaining
        /// columns through a TableUpdater and applies them in one Update call.
        /// </summary>
        private void UpdateStructResources()
        {
            WriteInLogFile("Add or update the AV_Resources table");

            // This statement runs on every call, before the columns are checked.
            QueryFactory.GetQuery().Execute("CREATE TABLE [AV_Resources] ([ResourceId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED)");

            var oUpdater = new TableUpdater("AV_Resources", "");
            oUpdater.AddField(new FieldUpdater("Name", FieldUpdater.eFieldType.Text, 255, ""));
            oUpdater.AddField(new FieldUpdater("Type", FieldUpdater.eFieldType.Long, 0));
            oUpdater.AddField(new FieldUpdater("GUID", FieldUpdater.eFieldType.Text, 255));
            oUpdater.AddField(new FieldUpdater("FileName", FieldUpdater.eFieldType.Text, 255));
            oUpdater.AddField(new FieldUpdater("FileSize", FieldUpdater.eFieldType.Long, 0));
            oUpdater.AddField(new FieldUpdater("Content", FieldUpdater.eFieldType.Memo, ""));
            oUpdater.AddField(new FieldUpdater("URL", FieldUpdater.eFieldType.Memo, ""));
            oUpdater.AddField(new FieldUpdater("MD5", FieldUpdater.eFieldType.Memo, ""));
            oUpdater.AddDbObjectFields();

            oUpdater.Update();
        }


        #endregion
    }
}
