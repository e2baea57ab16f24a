/*
 * Tests the building blocks the jobs rest on: TableUpdater, FieldUpdater and Query in the DAL, how
 * AppSettings saves, and the branches Verify takes for a database with no version row, one too old
 * to upgrade, or one already current. Each test gets its own Installation, seeds it with Execute,
 * and reads back through Scalar, Column, Columns and Traces.
 * NoExampleSurveyIsAddedWhenASurveyExists reuses JobTests.PrepareExampleSurvey.
 */
#region usings

using System.Collections;
using System.Globalization;
using System.IO;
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
    /// The rules that the jobs rest on: the DAL, the settings and the branches of Verify.
    /// </summary>
    public class RuleTests
    {
        #region DAL

        /// <summary>
        /// Two rows, one with UserId 0 and one with UserId 7, show how new columns fill existing
        /// data.
        /// </summary>
        [Fact]
        public void TableUpdaterAddsMissingColumnsWithTheirDefaultsDropsRemovedOnesAndLeavesTheOthers()
        {
            using (Installation install = new Installation())
            {
                install.Execute("CREATE TABLE [T] ([Id] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED, [UserId] [int], [Kept] [int], [Gone] [int])");
                install.Execute("INSERT INTO T (UserId, Kept) VALUES (0, 5)");
                install.Execute("INSERT INTO T (UserId, Kept) VALUES (7, 5)");
                int added = 0;
                TableUpdater updater = new TableUpdater("T");
                FieldUpdater number = new FieldUpdater("Number", FieldUpdater.eFieldType.Long, 3);
                // Counts OnAdd calls. It ends at 1 although Update runs twice, because the second
                // run finds Number already present.
                number.OnAdd += field => added++;
                updater.AddField(number);
                updater.AddField(new FieldUpdater("Kept", FieldUpdater.eFieldType.Long, 9));
                updater.AddField(new FieldUpdater("Key", FieldUpdater.eFieldType.Text, 50));
                updater.AddField(new FieldUpdater("Caption", FieldUpdater.eFieldType.Text, 20, "it's"));
                // The Hashtable maps a value to a condition: rows with UserId=0 get 1 and rows
                // with UserId<>0 get 2.
                updater.AddField(new FieldUpdater("ByOwner", FieldUpdater.eFieldType.Long, new Hashtable { { 1, "UserId=0" }, { 2, "UserId<>0" } }, true));
                updater.RemoveField("Gone");
                // Removing a column that does not exist must not make Update fail.
                updater.RemoveField("Absent");

                updater.Update();
                updater.Update();

                Assert.Equal(1, added);
                Assert.DoesNotContain("Gone", install.Columns("T"));
                // Number's default 3 fills existing rows. It also stays as the column default,
                // since the row inserted below with UserId 8 gets 3 as well.
                Assert.Equal(new object[] { 3, 3 }, install.Column("SELECT Number FROM T ORDER BY Id").ToArray());
                // Kept already existed, so its new default 9 is ignored and the stored 5 stays.
                Assert.Equal(new object[] { 5, 5 }, install.Column("SELECT Kept FROM T ORDER BY Id").ToArray());
                Assert.Equal(new object[] { System.DBNull.Value, System.DBNull.Value }, install.Column("SELECT [Key] FROM T ORDER BY Id").ToArray());
                // The quote in the default "it's" survives the DDL.
                Assert.Equal("it's", install.Scalar("SELECT Caption FROM T"));
                Assert.Equal(new object[] { 1, 2 }, install.Column("SELECT ByOwner FROM T ORDER BY Id").ToArray());
                install.Execute("INSERT INTO T (UserId) VALUES (8)");
                Assert.Equal(3, install.Scalar("SELECT Number FROM T WHERE UserId=8"));
            }
        }

        /// <summary>
        /// Failures return false or null instead of throwing, and the exception stays in
        /// LastException. A failing statement rolls back the whole transaction.
        /// </summary>
        [Fact]
        public void QueryGivesFalseOrNullOnFailureRunsTransactionsAllOrNothingAndGivesTheNewIdentity()
        {
            using (Installation install = new Installation())
            {
                Query query = QueryFactory.GetQuery();

                Assert.False(query.Execute("INSERT INTO Missing (A) VALUES (1)"));
                Assert.NotNull(query.LastException);
                Assert.Null(query.GetReader("SELECT * FROM Missing"));
                Assert.Null(query.GetSchemaTable("Missing"));

                Assert.False(query.Execute(new QueryTransaction { "INSERT INTO AV_Rights (RightName) VALUES ('first')", "INSERT INTO Missing (A) VALUES (1)" }));
                Assert.Empty(install.Column("SELECT RightName FROM AV_Rights"));
                Assert.True(query.Execute(new QueryTransaction { "INSERT INTO AV_Rights (RightName) VALUES ('first')", "INSERT INTO AV_Rights (RightName) VALUES ('second')" }));

                int identity = 0;
                Assert.True(query.Execute("INSERT INTO AV_Rights (RightName) VALUES ('third')", ref identity, "AV_Rights", "RightId"));
                // 'first' and 'second' hold ids 1 and 2, so the new row gets 3. The rolled-back
                // insert leaves no gap in this database.
                Assert.Equal(3, identity);
            }
        }

        [Fact]
        public void InsertTextQuotesTextWritesInvariantNumbersAndLeavesOutAutoIncrementAndUnsetFields()
        {
            using (Installation install = new Installation())
            {
                CultureInfo culture = Thread.CurrentThread.CurrentCulture;
                // fr-FR writes 1.5 as "1,5", so this culture checks that the SQL uses invariant
                // numbers.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
                try
                {
                    IDbFieldCollection fields = DbObjectFactory.GetDbFieldCollection(QueryFactory.GetQuery().GetSchemaTable("AV_TabStyles"));
                    fields["TabStyleId"].IsAutoIncrement = true;
                    fields["TabStyleName"].Value = "O'Brien";
                    fields["CreationDate"].Value = 1.5;
                    // Changing the clone's TabStyleName must leave the original alone, since the
                    // SQL below still shows O'Brien.
                    IDbFieldCollection copy = ((ICloneable<IDbFieldCollection>)fields).Clone();
                    copy["TabStyleName"].Value = "Copy";

                    string sql = Query.GetInsertQuery("AV_TabStyles", fields);

                    // The auto-increment id and every field left without a Value are omitted. Text
                    // gets the N prefix and a doubled quote.
                    Assert.Equal("INSERT INTO [AV_TabStyles] ([TabStyleName], [CreationDate]) VALUES (N'O''Brien', 1.5)", sql);
                    install.Execute(sql);
                    // isDeleted was left out of the insert, so it takes the table's default of
                    // false.
                    Assert.Equal(false, install.Scalar("SELECT isDeleted FROM AV_TabStyles"));
                }
                finally
                {
                    // Restores the thread culture even when an assertion fails.
                    Thread.CurrentThread.CurrentCulture = culture;
                }
            }
        }

        #endregion

        #region Settings

        /// <summary>
        /// MapPath is saved under the key InstallDir. Keys the test never touched, such as
        /// ProviderName, keep their values in the file.
        /// </summary>
        [Fact]
        public void SavingASettingKeepsTheOtherKeysOfTheFile()
        {
            using (Installation install = new Installation())
            {
                install.Settings[AppSettings.eKey.MapPath] = "/somewhere";

                install.Settings.Save();

                XmlDocument saved = new XmlDocument();
                saved.Load(AppSettings.GetSyvonixConfigPath());
                Assert.Equal("/somewhere", saved.SelectSingleNode("//add[@key='InstallDir']/@value").Value);
                Assert.Equal("SqlServerStandIn", saved.SelectSingleNode("//add[@key='ProviderName']/@value").Value);
            }
        }

        #endregion

        #region Branches of Verify

        /// <summary>
        /// With no version row, Verify only writes a warning trace. No upgrade runs, so
        /// AV_CCAServers is not created and AV_Servers gets no GUID column.
        /// </summary>
        [Fact]
        public void ADatabaseWithoutVersionRowIsNotUpgraded()
        {
            using (Installation install = new Installation())
            {
                install.Execute("DELETE FROM AV_DatabaseVersion");

                install.Setup.Verify();

                Assert.Contains("Warning: Cannot found the version of database", install.Traces);
                Assert.Empty(install.Columns("AV_CCAServers"));
                Assert.DoesNotContain("GUID", install.Columns("AV_Servers"));
            }
        }

        /// <summary>
        /// A version below what Verify can upgrade writes a warning and leaves the version as it
        /// was. AV_CCAServers is still absent and IsDatabaseUpdated stays false, although
        /// AV_Servers does get its GUID column.
        /// </summary>
        [Theory]
        [InlineData("5.2.0.0")]
        [InlineData("5.2.10.0")]
        public void ADatabaseTooOldToUpgradeIsLeftToTheUpdater(string version)
        {
            using (Installation install = new Installation())
            {
                install.Execute("UPDATE AV_DatabaseVersion SET Version='" + version + "'");

                install.Setup.Verify();

                Assert.Contains("Warning: The database must be upgraded by the updater", install.Traces);
                Assert.False(install.Setup.IsDatabaseUpdated);
                Assert.Empty(install.Columns("AV_CCAServers"));
                Assert.Contains("GUID", install.Columns("AV_Servers"));
                Assert.Equal(version, install.Scalar("SELECT Version FROM AV_DatabaseVersion"));
            }
        }

        /// <summary>
        /// The first Verify yields 40 chart templates and 41 sharings (40 templates plus 1 theme).
        /// It also gives 2 layouts, 1 theme, 1 tab style, 1 menu, 2 script keywords and 29
        /// translations. The second Verify must leave every count unchanged.
        /// </summary>
        [Fact]
        public void ASecondVerifyAddsNothingTwice()
        {
            using (Installation install = new Installation())
            {
                install.Execute("INSERT INTO AV_Language (LanguageId) VALUES (2057)");
                string counts = "SELECT COUNT(*) FROM AV_ChartTemplates UNION ALL SELECT COUNT(*) FROM AV_Users_Sharing UNION ALL SELECT COUNT(*) FROM AV_PortfolioLinks_Layouts UNION ALL SELECT COUNT(*) FROM AV_PortfolioLinks_Themes UNION ALL SELECT COUNT(*) FROM AV_TabStyles UNION ALL SELECT COUNT(*) FROM AV_Menus UNION ALL SELECT COUNT(*) FROM AV_ScriptKeyWords UNION ALL SELECT COUNT(*) FROM AV_Translation";
                install.Setup.Verify();
                object[] first = install.Column(counts).ToArray();

                install.Setup.Verify();

                Assert.Equal(new object[] { 40, 41, 2, 1, 1, 1, 2, 29 }, first);
                Assert.Equal(first, install.Column(counts).ToArray());
            }
        }

        /// <summary>
        /// One existing template at chart library revision 0 means only the newer set is added: 15
        /// templates, for 16 in total, and 15 sharings, instead of the 40 added to an empty table.
        /// </summary>
        [Fact]
        public void ChartTemplatesPresentAtRevisionZeroGetOnlyTheNewerSet()
        {
            using (Installation install = new Installation())
            {
                install.Execute("INSERT INTO AV_ChartTemplates (Name, SourceEngine) VALUES ('Mine', 1)");

                install.Setup.Verify();

                Assert.Equal(16, install.Scalar("SELECT COUNT(*) FROM AV_ChartTemplates"));
                Assert.Equal(15, install.Scalar("SELECT COUNT(*) FROM AV_Users_Sharing WHERE ObjectType='charttemplate'"));
            }
        }

        /// <summary>
        /// An empty InstallDir and then a missing one each write their warning. IsFreshInstallation
        /// stays "1" after both runs.
        /// </summary>
        [Fact]
        public void AFreshInstallationWithoutInstallDirWarnsAndStaysFresh()
        {
            using (Installation install = new Installation())
            {
                install.Settings[AppSettings.eKey.IsFreshInstallation] = "1";
                install.Settings[AppSettings.eKey.MapPath] = string.Empty;
                install.Setup.Verify();
                install.Settings[AppSettings.eKey.MapPath] = Path.Combine(install.Folder, "missing");
                install.Setup.Verify();

                Assert.Contains("Warning: The install directory key is empty. Please verify the Syvonix.config key: InstallDir", install.Traces);
                Assert.Contains("Warning: The install directory was not found. Please verify the Syvonix.config key: InstallDir", install.Traces);
                Assert.Equal("1", install.Settings[AppSettings.eKey.IsFreshInstallation]);
            }
        }

        /// <summary>
        /// Any existing survey stops AddExampleSurvey, so no EX survey and no category are added.
        /// </summary>
        [Fact]
        public void NoExampleSurveyIsAddedWhenASurveyExists()
        {
            using (Installation install = new Installation())
            {
                install.Execute("INSERT INTO AV_Surveys (Name) VALUES ('mine')");
                JobTests.PrepareExampleSurvey(install);

                install.Setup.AddExampleSurvey();

                Assert.Equal(new object[] { "mine" }, install.Column("SELECT Name FROM AV_Surveys").ToArray());
                Assert.Empty(install.Column("SELECT Name FROM AV_Survey_Categories"));
            }
        }

        #endregion
    }
}
