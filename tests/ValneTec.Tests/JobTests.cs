/*
 * Exercises each job of the service end to end: a shell stub that starts the service, installutil,
 * and the Verify, AddExampleSurvey and GenerateExampleSurveyStructure steps of Setup, each run
 * against a disposable Installation. Most tests seed the Installation's database with Execute,
 * call Verify, and read the result back through Scalar, Column and Columns. Run starts external
 * processes and fails the test on a nonzero exit code. FreePort hands out loopback ports.
 * PrepareExampleSurvey lays down the folders, registry value and settings that the example survey
 * jobs read, then runs Verify, so later calls to AddExampleSurvey see a verified database.
 */
#region usings

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml;

using Microsoft.Win32;
using SyvonixCommon;
using SyvonixDAL;
using Xunit;

#endregion

namespace ValneTec.Tests
{
    /// <summary>
    /// One test for each job of the service, through CompleteSetup as the service joins it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Registry key that holds SyvonixConfigPath. The path is relative and ends in a backslash,
        /// so a value name can follow it directly.
        /// </summary>
        private const string SettingsKey = "Software\\Example Vendor\\SyvonixVistaServer\\Settings\\";
        /// <summary>
        /// PathWWWRoot under this key names the web root. PrepareExampleSurvey points it at the
        /// temporary www folder and Job10 blanks it.
        /// </summary>
        private const string IisKey = @"Software\Microsoft\InetStp\";

        #region Helpers

        /// <summary>
        /// Runs the program in the folder, waits for it to exit, asserts exit code 0 with the
        /// captured text as the failure message, and returns that text. A non-empty environment is
        /// a single NAME=VALUE pair: "WEBSITE_PORT=5123" sets WEBSITE_PORT to 5123 for the child
        /// process only.
        /// </summary>
        internal static string Run(string program, string arguments, string folder, string environment = "")
        {
            // UseShellExecute must be false, both for the redirected streams and for
            // EnvironmentVariables to take effect.
            ProcessStartInfo info = new ProcessStartInfo(program, arguments) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            if (environment.Length != 0)
            {
                info.EnvironmentVariables[environment.Split('=')[0]] = environment.Split('=')[1];
            }
            using (Process process = Process.Start(info))
            {
                // Stdout is read to its end, then stderr, and both reads happen before
                // WaitForExit. The returned text is stdout followed by stderr.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // ExitCode is only valid once WaitForExit has returned, which is why it is read
                // after that call.
                Assert.True(process.ExitCode == 0, output);
                return output;
            }
        }

        /// <summary>
        /// Binding to port 0 lets the system pick an unused loopback port. The listener is stopped
        /// at once so the caller can bind that port later.
        /// </summary>
        internal static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A fresh installation with a web site folder and EX.qes, set up by Verify.
        /// </summary>
        internal static void PrepareExampleSurvey(Installation install)
        {
            // The www/SyvonixVista folder must exist under the web root that the next line writes
            // to the registry.
            Directory.CreateDirectory(Path.Combine(install.Folder, "www/SyvonixVista"));
            DbRegistry.WriteKey(IisKey, "PathWWWRoot", Path.Combine(install.Folder, "www"), RegistryValueKind.String);
            // An empty EX.qes is enough for this setup. Job11 expects the survey category path to
            // be Folder + "/EX.qes".
            File.WriteAllText(Path.Combine(install.Folder, "EX.qes"), string.Empty);
            // IsFreshInstallation "1" sends Verify down the fresh-installation branch that Job10
            // checks.
            install.Settings[AppSettings.eKey.IsFreshInstallation] = "1";
            install.Settings[AppSettings.eKey.MapPath] = install.Folder;
            install.Settings[AppSettings.eKey.ServerPath] = install.Folder + "/";
            // Verify runs last so it sees the registry value, the files and the settings written
            // above.
            install.Setup.Verify();
        }

        #endregion

        /// <summary>
        /// Starts the service through stubs/start.sh on an unused WEBSITE_PORT. It then polls the
        /// event log files until "Add the example survey" appears, and checks that ValneTec.log
        /// shows the database verification and the report Activity table step.
        /// </summary>
        [Fact]
        public void Job01_TheStartCommandRunsTheServiceUnderMonoService()
        {
            // The "N" format gives 32 hex digits with no dashes, so each run gets its own folder
            // under the temp path.
            string folder = Path.Combine(Path.GetTempPath(), "valnetec-service-" + Guid.NewGuid().ToString("N"));
            // The script path and the folder are each wrapped in quotes so that paths with spaces
            // reach bash as single arguments.
            Run("bash", "\"" + Path.Combine(Installation.Root, "stubs/start.sh") + "\" \"" + folder + "\"", Installation.Root, "WEBSITE_PORT=" + FreePort());
            try
            {
                string events = string.Empty;
                // Polls every 500 ms and stops at the first match, or after 120 polls, which is
                // about 60 seconds.
                for (int i = 0; i < 120 && !events.Contains("Add the example survey"); i++)
                {
                    Thread.Sleep(500);
                    // Each poll concatenates every file in eventlog/Application. Until that folder
                    // exists, the text stays empty.
                    events = Directory.Exists(Path.Combine(folder, "eventlog/Application"))
                        ? string.Concat(Directory.GetFiles(Path.Combine(folder, "eventlog/Application")).Select(file => File.ReadAllText(file)).ToArray())
                        : string.Empty;
                }
                Assert.Contains("Add the example survey", events);
                string log = File.ReadAllText(Path.Combine(folder, "ValneTec.log"));
                Assert.Contains("Verifying database structure...", log);
                Assert.Contains("Add or update the Activity table in SyvonixVistaReport", log);
            }
            finally
            {
                // Runs even when an assertion fails. It kills the processes whose ids are stored
                // in ValneTec.lock and website.pid inside the service folder.
                Run("bash", "-c \"kill $(cat ValneTec.lock) $(cat website.pid)\"", folder);
            }
        }

        /// <summary>
        /// Runs installutil on ValneTec.exe from the test output folder. The install must still
        /// exit with 0 although starting the service fails, which the third message confirms.
        /// </summary>
        [Fact]
        public void Job02_TheInstallerRunsThroughInstallUtilAndGoesOnWhenTheServiceCantStart()
        {
            string output = Run("mono", "/usr/lib/mono/4.5/installutil.exe ValneTec.exe", AppDomain.CurrentDomain.BaseDirectory);

            Assert.Contains("Entering in RemovePreviousInstance()", output);
            Assert.Contains("Start the service after installation...", output);
            Assert.Contains("Error while trying to start the ValneTec after the installation", output);
        }

        /// <summary>
        /// Seeds a different SyvonixConfigPath. Verify must overwrite it with the path AppSettings
        /// reports.
        /// </summary>
        [Fact]
        public void Job03_VerifyKeepsTheConfigPathInTheRegistry()
        {
            using (Installation install = new Installation())
            {
                DbRegistry.WriteKey(SettingsKey, "SyvonixConfigPath", "elsewhere", RegistryValueKind.String);

                install.Setup.Verify();

                Assert.Equal(AppSettings.GetSyvonixConfigPath(), DbRegistry.ReadKey(SettingsKey, "SyvonixConfigPath"));
            }
        }

        [Fact]
        public void Job04_VerifyRecordsThisServersVersion()
        {
            using (Installation install = new Installation())
            {
                install.Execute("INSERT INTO AV_Servers (ServerName, Version) VALUES ('" + MachineInfo.GetName() + "', '5.3.1.0')");
                install.Execute("INSERT INTO AV_Servers (ServerName, Version) VALUES ('other', '5.3.1.0')");

                install.Setup.Verify();

                Assert.Equal("5.4.0.0", install.Scalar("SELECT Version FROM AV_Servers WHERE ServerName='" + MachineInfo.GetName() + "'"));
                Assert.Equal("5.3.1.0", install.Scalar("SELECT Version FROM AV_Servers WHERE ServerName='other'"));
                // IsDatabaseUpdated is set by the Verify call above.
                Assert.True(install.Setup.IsDatabaseUpdated);
            }
        }

        /// <summary>
        /// Checks the schema upgrade: added and dropped columns, their defaults on existing rows,
        /// new tables, and the Activity table in the report database.
        /// </summary>
        [Fact]
        public void Job05_VerifyUpgradesTheSchema()
        {
            using (Installation install = new Installation())
            {
                // One survey row and two package rows, owned by UserId 0 and UserId 5, give the
                // defaults existing rows to land on.
                install.Execute("INSERT INTO AV_Surveys (Name, IsZoomAccess) VALUES ('old', 0)");
                install.Execute("INSERT INTO AV_GroupSurveyPackages (GroupId, SurveyId, UserId) VALUES (1, 1, 0)");
                install.Execute("INSERT INTO AV_GroupSurveyPackages (GroupId, SurveyId, UserId) VALUES (1, 1, 5)");

                install.Setup.Verify();

                Assert.Contains("CCAServerId", install.Columns("AV_Surveys"));
                Assert.DoesNotContain("IsZoomAccess", install.Columns("AV_Surveys"));
                Assert.Equal(0, install.Scalar("SELECT CCAServerId FROM AV_Surveys"));
                Assert.Equal(true, install.Scalar("SELECT ShowCompletedOnly FROM AV_Surveys"));
                // Sorted by UserId, the UserId 0 row gets "<LoadingOptions />" and
                // DefaultQuestionsInRow 0, while the UserId 5 row gets "-1" and -1. The default
                // depends on the owner.
                Assert.Equal(new object[] { "<LoadingOptions />", "-1" }, install.Column("SELECT LoadingOptions FROM AV_GroupSurveyPackages ORDER BY UserId").ToArray());
                Assert.Equal(new object[] { 0, -1 }, install.Column("SELECT DefaultQuestionsInRow FROM AV_GroupSurveyPackages ORDER BY UserId").ToArray());
                Assert.DoesNotContain("FolderId", install.Columns("AV_Tasks"));
                Assert.Contains("InversionType", install.Columns("AV_Tasks"));
                Assert.Contains("isDeleted", install.Columns("AV_Users_Sharing"));
                // Each table must exist with more than one column. For a missing table, Columns
                // returns an empty list.
                foreach (string table in new[] { "AV_CCAServers", "AV_Users_Contacts", "AV_Users_DefaultSharing", "AV_Cache", "AV_Resources", "AV_ImportationMap", "AV_PortfolioLinks_Resources" })
                {
                    Assert.True(install.Columns(table).Count > 1, table);
                }
                // Activity lives in the report database, so it is read through
                // ReportConnectionString instead of the main connection.
                Assert.Contains("AVSLogId", install.Columns("Activity", install.Settings[AppSettings.eKey.ReportConnectionString]));
            }
        }

        /// <summary>
        /// Seeds old-format rows in many tables, runs Verify once, and checks each migration.
        /// </summary>
        [Fact]
        public void Job06_VerifyMigratesTheData()
        {
            using (Installation install = new Installation())
            {
                // After Verify the rows by MenuId are mnuEdit, mnuCreateSubPop, mnuNext and
                // mnuImportFromSurvey. mnuNext moves from order 3 to 4, and the fourth row ends at
                // order 3.
                install.Execute("INSERT INTO AV_Menus (Name, MenuOrder, ParentId) VALUES ('mnuEdit', 3, 0)");
                install.Execute("INSERT INTO AV_Menus (Name, MenuOrder, ParentId) VALUES ('mnuCreateSubPop', 2, 3)");
                install.Execute("INSERT INTO AV_Menus (Name, MenuOrder, ParentId) VALUES ('mnuNext', 3, 3)");
                install.Execute("INSERT INTO AV_Menus (Name, MenuOrder, ParentId) VALUES ('mnuTasksScheduler', 9, 3)");
                install.Execute("INSERT INTO AV_Language (LanguageId) VALUES (1036)");
                install.Execute("INSERT INTO AV_Rights (RightName) VALUES ('admin')");
                install.Execute("INSERT INTO AV_Users DEFAULT VALUES");
                install.Execute("INSERT INTO AV_Users DEFAULT VALUES");
                install.Execute("INSERT INTO AV_Surveys (Name) VALUES ('s')");
                // Type 5 with "1#12#Data Source=srv01;..." becomes an AV_CCAServers row named
                // srv01. The survey then gets DataStorage 1, CCASurveyId 12, that server's id, and
                // IsInverted true.
                install.Execute("INSERT INTO AV_Tasks (SurveyId, Type, Parameters, StartHour, EveryType, EveryValue) VALUES (1, 5, '1#12#Data Source=srv01;Initial Catalog=X', 0, 0, 90)");
                // StartHour 0.75 of a day is 18:00, and EveryType 1 with EveryValue 3 gives
                // Day="3". The first task's EveryValue 90 becomes Hour="1" Minute="30". Only these
                // two tasks remain, with InversionType 0 and 1; the /partialinvert task gets 1.
                install.Execute("INSERT INTO AV_Tasks (SurveyId, Type, Parameters, StartHour, EveryType, EveryValue) VALUES (1, 0, '/partialinvert', 0.75, 1, 3)");
                install.Execute("INSERT INTO AV_Tasks (SurveyId, Type, Parameters, StartHour, EveryType, EveryValue) VALUES (1, 4, '', 0, 0, 0)");
                // The class name inside the selector becomes RootClassName "lightblue" and is cut
                // out of Definition. DefaultV6 is set to true.
                install.Execute("INSERT INTO AV_TabStyles (TabStyleName, Definition, Version, ApplyTo) VALUES ('Light Blue!', 'table.askiatable.lightblue td {}', 300, 4)");
                // Version 210 becomes 220, and FolderContentType becomes 1.
                install.Execute("INSERT INTO AV_FolderContent (Version) VALUES (210)");
                // A duplicate shortcut in the same survey is renamed, so the second q1 becomes
                // q1_2.
                install.Execute("INSERT INTO AV_Survey_Variables (SurveyId, Shortcut) VALUES (1, 'q1')");
                install.Execute("INSERT INTO AV_Survey_Variables (SurveyId, Shortcut) VALUES (1, 'q1')");
                // A pre-existing AV_Cache with old rows is emptied by Verify.
                install.Execute("CREATE TABLE [AV_Cache] ([key] nvarchar(50))");
                install.Execute("INSERT INTO AV_Cache ([key]) VALUES ('old')");
                // Both existing resources must receive distinct, non-empty GUIDs.
                install.Execute("CREATE TABLE [AV_Resources] ([ResourceId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED, [Name] nvarchar(255))");
                install.Execute("INSERT INTO AV_Resources (Name) VALUES ('a')");
                install.Execute("INSERT INTO AV_Resources (Name) VALUES ('b')");

                install.Setup.Verify();

                Assert.Equal(new object[] { "mnuEdit", "mnuCreateSubPop", "mnuNext", "mnuImportFromSurvey" }, install.Column("SELECT Name FROM AV_Menus ORDER BY MenuId").ToArray());
                Assert.Equal(new object[] { 3, 2, 4, 3 }, install.Column("SELECT MenuOrder FROM AV_Menus ORDER BY MenuId").ToArray());
                Assert.Equal(new object[] { 2057, 1036 }, install.Column("SELECT LanguageId FROM AV_ScriptKeyWords WHERE KeyWordId=47").ToArray());
                // 1036 is the French (France) language id, so the language gets "fr" and is marked
                // as translated.
                Assert.Equal("fr", install.Scalar("SELECT TwoIsoLetter FROM AV_Language"));
                Assert.Equal(true, install.Scalar("SELECT IsTranslated FROM AV_Language"));
                Assert.Equal(new object[] { "admin", 0 }, new[] { "RightName", "Version" }.Select(column => install.Scalar("SELECT " + column + " FROM AV_Rights")).ToArray());
                Assert.Equal(2, install.Column("SELECT DISTINCT AuthencityToken FROM AV_Users WHERE AuthencityToken<>''").Count);
                Assert.Equal(2, install.Column("SELECT DISTINCT GUID FROM AV_Users WHERE GUID<>''").Count);
                Assert.Contains("defaultView", install.Scalar("SELECT UIPreferences FROM AV_Users").ToString());
                Assert.Equal(new object[] { "<Periodicity Frequence=\"Hour\" Hour=\"1\" Minute=\"30\" Day=\"0\" WeekDay=\"0\" />", "<Periodicity Frequence=\"Day\" Hour=\"18\" Minute=\"0\" Day=\"3\" WeekDay=\"0\" />" },
                    install.Column("SELECT Periodicity FROM AV_Tasks ORDER BY TaskId").ToArray());
                Assert.Equal(new object[] { 0, 1 }, install.Column("SELECT InversionType FROM AV_Tasks ORDER BY TaskId").ToArray());
                Assert.DoesNotContain("EveryType", install.Columns("AV_Tasks"));
                Assert.Equal("srv01", install.Scalar("SELECT ServerName FROM AV_CCAServers"));
                Assert.Equal(new object[] { 1, 12, install.Scalar("SELECT CCAServerId FROM AV_CCAServers"), true },
                    new[] { "DataStorage", "CCASurveyId", "CCAServerId", "IsInverted" }.Select(column => install.Scalar("SELECT " + column + " FROM AV_Surveys")).ToArray());
                Assert.Equal(new object[] { "lightblue", "table.askiatable td {}", true }, new[] { "RootClassName", "Definition", "DefaultV6" }.Select(column => install.Scalar("SELECT " + column + " FROM AV_TabStyles")).ToArray());
                Assert.Equal(new object[] { 220, 1 }, install.Column("SELECT Version FROM AV_FolderContent UNION ALL SELECT FolderContentType FROM AV_FolderContent").ToArray());
                Assert.Equal(new object[] { "q1", "q1_2" }, install.Column("SELECT Shortcut FROM AV_Survey_Variables ORDER BY VariableId").ToArray());
                Assert.Empty(install.Column("SELECT [key] FROM AV_Cache"));
                Assert.Equal(2, install.Column("SELECT DISTINCT GUID FROM AV_Resources WHERE GUID<>''").Count);
            }
        }

        /// <summary>
        /// On an empty database, Verify seeds 40 chart templates, each shared with ContactId 0. It
        /// also seeds two layouts, one shared theme, chart library revision 1 and a DefaultV6
        /// "Default" tab style.
        /// </summary>
        [Fact]
        public void Job07_VerifySeedsTheDefaults()
        {
            using (Installation install = new Installation())
            {
                install.Setup.Verify();

                Assert.Equal(40, install.Scalar("SELECT COUNT(*) FROM AV_ChartTemplates WHERE SourceEngine=1"));
                Assert.Equal(40, install.Scalar("SELECT COUNT(*) FROM AV_Users_Sharing WHERE ObjectType='charttemplate' AND ContactId=0"));
                Assert.Equal(new object[] { "Sidebar", "Horizontal menu" }, install.Column("SELECT Name FROM AV_PortfolioLinks_Layouts").ToArray());
                Assert.Equal("Default", install.Scalar("SELECT Name FROM AV_PortfolioLinks_Themes"));
                Assert.Equal(1, install.Scalar("SELECT ObjectId FROM AV_Users_Sharing WHERE ObjectType='portfoliolinktheme'"));
                Assert.Equal(1, install.Scalar("SELECT ChartLibraryRevision FROM AV_DatabaseVersion"));
                Assert.Equal(true, install.Scalar("SELECT DefaultV6 FROM AV_TabStyles WHERE TabStyleName='Default'"));
            }
        }

        /// <summary>
        /// Translation files are tab-separated lines of key, language id, a number and a caption.
        /// The number at the start of the file name matches the TranslationVersion given to the
        /// rows.
        /// </summary>
        [Fact]
        public void Job08_VerifyImportsTheTranslations()
        {
            using (Installation install = new Installation())
            {
                install.Execute("INSERT INTO AV_Language (LanguageId) VALUES (2057)");
                install.Execute("INSERT INTO AV_Language (LanguageId) VALUES (1036)");
                install.Execute("INSERT INTO AV_Translation (TranslationKey, LanguageId, TranslationCaption, IsCustomized) VALUES ('kept', 2057, 'Mine', 1)");
                install.Execute("INSERT INTO AV_Translation (TranslationKey, LanguageId, TranslationCaption, IsCustomized) VALUES ('changed', 2057, 'Old', 0)");
                // 'changed' (not customized) takes the new caption and 'kept' (IsCustomized 1)
                // keeps "Mine". The caption with quotes is stored as written. Language 9999 is not
                // in AV_Language, and only three captions come back for these keys.
                File.WriteAllText(Path.Combine(install.Folder, "Setup/Translations/5400_Translations.txt"),
                    "new\t2057\t3\tNew 'one'\nchanged\t2057\t1\tNew\nkept\t2057\t1\tNew\nnew\t9999\t3\tUnknown language\n");
                // The 5300 file's key 'early' must not be imported.
                File.WriteAllText(Path.Combine(install.Folder, "Setup/Translations/5300_Translations.txt"), "early\t2057\t1\tToo old\n");

                install.Setup.Verify();
                // A second Verify checks that the import adds no duplicates.
                install.Setup.Verify();

                Assert.Equal(new object[] { "New", "Mine", "New 'one'" }, install.Column("SELECT TranslationCaption FROM AV_Translation WHERE TranslationKey IN ('kept', 'changed', 'new') ORDER BY TranslationKey").ToArray());
                Assert.Equal(5400, install.Scalar("SELECT TranslationVersion FROM AV_Translation WHERE TranslationKey='new'"));
                Assert.Empty(install.Column("SELECT TranslationKey FROM AV_Translation WHERE TranslationKey='early'"));
                Assert.Equal(new object[] { "Taux d'importance horizontal" }, install.Column("SELECT TranslationCaption FROM AV_Translation WHERE TranslationKey='calcMentionRateAcross' AND LanguageId=1036").ToArray());
                // Pins the total number of version 5400 rows other than 'new'.
                Assert.Equal(58, install.Scalar("SELECT COUNT(*) FROM AV_Translation WHERE TranslationVersion=5400 AND TranslationKey<>'new'"));
            }
        }

        [Fact]
        public void Job09_VerifyStampsTheDatabaseVersion()
        {
            using (Installation install = new Installation())
            {
                install.Setup.Verify();

                Assert.Equal("5.4.0.0", install.Scalar("SELECT Version FROM AV_DatabaseVersion"));
                // The dates are stored as doubles. Any value above 40000 shows they were written
                // rather than left at zero.
                Assert.True((double)install.Scalar("SELECT DateLastModified FROM AV_DatabaseVersion") > 40000);
                Assert.True((double)install.Scalar("SELECT DateOfUpdate FROM AV_DatabaseVersion") > 40000);
                // 36 characters is a GUID in its dashed form: 32 hex digits and 4 dashes.
                Assert.Equal(36, install.Scalar("SELECT GUID FROM AV_DatabaseVersion").ToString().Length);
            }
        }

        /// <summary>
        /// A fresh installation with a blank web root and a ServerPath that does not exist. Verify
        /// saves IsFreshInstallation 0 and ServerDataPath from SurveysPath to the config file. It
        /// replaces ServerPath with the base folder plus a backslash, creates the three folders,
        /// writes StatPath, and sets IsCompleteSetup.
        /// </summary>
        [Fact]
        public void Job10_VerifySetsUpAFreshInstallation()
        {
            using (Installation install = new Installation())
            {
                DbRegistry.WriteKey(IisKey, "PathWWWRoot", string.Empty, RegistryValueKind.String);
                install.Settings[AppSettings.eKey.IsFreshInstallation] = "1";
                install.Settings[AppSettings.eKey.MapPath] = install.Folder;
                install.Settings[AppSettings.eKey.SurveysPath] = install.Folder + "/";
                install.Settings[AppSettings.eKey.ServerPath] = Path.Combine(install.Folder, "missing");

                install.Setup.Verify();

                XmlDocument saved = new XmlDocument();
                saved.Load(AppSettings.GetSyvonixConfigPath());
                // Reads the value attribute of the add element with the given key.
                // SelectSingleNode returns null when the key is absent, so reading Value then
                // throws.
                Func<string, string> savedValue = key => saved.SelectSingleNode("//add[@key='" + key + "']/@value").Value;
                Assert.Equal("0", savedValue("IsFreshInstallation"));
                Assert.Equal(install.Folder + "/", savedValue("ServerDataPath"));
                Assert.Equal(AppDomain.CurrentDomain.BaseDirectory + @"\", savedValue("ServerPath"));
                Assert.True(new[] { "Logs", "ServerResources", "UserResources" }.All(folder => Directory.Exists(Path.Combine(install.Folder, folder))));
                // StatPath is read from a registry key other than SettingsKey. Its value mixes "/"
                // and "\" separators.
                Assert.Equal(install.Folder + @"/Logs\Stats.txt", DbRegistry.ReadKey(@"Software\Sample Vendor\SyvonixVistaServer\Settings\", "StatPath"));
                Assert.True(install.Setup.IsCompleteSetup);
            }
        }

        /// <summary>
        /// On an installation with no surveys, AddExampleSurvey adds survey EX with its
        /// description, a category pointing at EX.qes, and one package for group 1 and user 0.
        /// </summary>
        [Fact]
        public void Job11_AddExampleSurveyAddsSurveyEXToAnEmptyInstallation()
        {
            using (Installation install = new Installation())
            {
                PrepareExampleSurvey(install);

                install.Setup.AddExampleSurvey();

                int surveyId = (int)install.Scalar("SELECT SurveyId FROM AV_Surveys WHERE Name='EX'");
                Assert.Equal("Example survey", install.Scalar("SELECT Description FROM AV_Surveys"));
                Assert.Equal(install.Folder + "/EX.qes", install.Scalar("SELECT Path FROM AV_Survey_Categories WHERE Name='EX' AND SurveyId=" + surveyId));
                Assert.Equal(1, install.Scalar("SELECT COUNT(*) FROM AV_GroupSurveyPackages WHERE GroupId=1 AND UserId=0 AND SurveyId=" + surveyId));
            }
        }

        /// <summary>
        /// Points WebSiteUrl at a local listener. After GenerateExampleSurveyStructure it waits up
        /// to 60 s for one request, which must come at least 44 s after the stopwatch started.
        /// </summary>
        [Fact]
        public void Job12_GenerateExampleSurveyStructureCallsTheWebSite45SecondsLater()
        {
            using (Installation install = new Installation())
            using (HttpListener webSite = new HttpListener())
            {
                // The listener needs a prefix ending in "/". FreePort gives a port nothing else is
                // bound to.
                string address = "http://127.0.0.1:" + FreePort() + "/";
                webSite.Prefixes.Add(address);
                webSite.Start();
                install.Settings[AppSettings.eKey.WebSiteUrl] = address;
                PrepareExampleSurvey(install);
                install.Setup.AddExampleSurvey();
                Stopwatch watch = Stopwatch.StartNew();

                install.Setup.GenerateExampleSurveyStructure();

                IAsyncResult call = webSite.BeginGetContext(null, null);
                Assert.True(call.AsyncWaitHandle.WaitOne(60000));
                // The stopwatch started before GenerateExampleSurveyStructure, so this measures
                // the delay from that call to the request.
                Assert.True(watch.Elapsed.TotalSeconds >= 44);
                HttpListenerContext context = webSite.EndGetContext(call);
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                // Closing the response sends a reply back to the caller.
                context.Response.Close();
                // The body is form text carrying the method name and the id of survey EX.
                Assert.Equal("method=GenerateSurveyStructure&suvyId=" + install.Scalar("SELECT SurveyId FROM AV_Surveys WHERE Name='EX'"), body);
            }
        }
    }
}
