/*
 * Upgrades the application's database during setup, table by table: each Upgrade method first runs
 * a structure step and then, where one exists, a data step. Structure steps may first create a
 * bare table holding only its key column, then declare the remaining columns and their defaults to
 * a TableUpdater and apply them with Update. Data steps stamp the version row, give blank GUIDs a
 * value, and load and re-save every right. They also seed two default layouts, and a default theme
 * with its sharing row, only when those tables are empty. Every statement goes through a Query
 * from QueryFactory, and related statements are grouped in a QueryTransaction.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Data;
using SyvonixAPI;
using SyvonixAPI.Common;
using SyvonixCommon;
using SyvonixDAL;
using SyvonixUsers;

namespace ValneTec.CompleteSetup
{
    public partial class CompleteSetup :ICompleteSetup
    {

        #region DatabaseVersion
        /// <summary>
        /// Upgrade the Database version
        /// </summary>
        private void UpgradeDatabaseVersion()
        {
            // The structure step runs first because the data step's second statement filters on
            // and writes the GUID column that UpdateStructDatabaseVersion declares; reversing the
            // calls would leave that UPDATE naming a column that may not exist yet.
            UpdateStructDatabaseVersion();
            UpdateDataDatabaseVersion();
        }

        /// <summary>
        /// Update the structure of the DatabaseVersion table
        /// </summary>
        private void UpdateStructDatabaseVersion()
        {
            WriteInLogFile("Update the structure of the AV_DatabaseVersion table");

            TableUpdater table = new TableUpdater("AV_DatabaseVersion");

            // A fresh GUID is generated on every run and passed as the default of the new GUID
            // column, so the default differs from one run to the next.
            string guidValue = Guid.NewGuid().ToString();
            table.AddField(new FieldUpdater("GUID", FieldUpdater.eFieldType.Text, 255, guidValue));
            table.AddField(new FieldUpdater("ChartLibraryRevision", FieldUpdater.eFieldType.Long, 0));

            table.Update();
        }

        /// <summary>
        /// Update the data of the DatabaseVersion table
        /// </summary>
        private void UpdateDataDatabaseVersion()
        {
            WriteInLogFile("Update the data of AV_DatabaseVersion table");

            string version = AppContext.ApplicationVersion.ToString();
            // ToOADate turns the build date into a fractional day count, and the invariant culture
            // writes its decimal point as a dot, so 1234.5 stays "1234.5". The Replace only
            // matters if a comma ever appears, where it keeps the number from splitting into two
            // values inside the SET list.
            string buildDate = AppContext.ApplicationDate.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(",", ".");
            string currentDateTime = DateTime.Now.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture).Replace(",", ".");
            // The UPDATE has no WHERE clause, so every row of AV_DatabaseVersion gets the same
            // Version and dates; the version goes in quoted as text while both dates go in
            // unquoted as numbers.
            string query = string.Format("UPDATE AV_DatabaseVersion SET Version='{0}', DateLastModified={1},DateOfUpdate={2}",
                                        version,
                                        buildDate,
                                        currentDateTime);

            // Change the GUID
            Query q = QueryFactory.GetQuery();
            q.Execute(query);
            string newGuidValue = Guid.NewGuid().ToString();
            // Only rows whose GUID is an empty string are touched, and all of them receive the one
            // value generated on the line above; rows that already hold a GUID keep it. The value
            // passes through Query.FormatString before it is placed between the quotes.
            q.Execute("UPDATE AV_DatabaseVersion SET [GUID]='" + Query.FormatString(newGuidValue) + "' WHERE [GUID]=''");
        }
        #endregion

        #region Groups
        /// <summary>
        /// Upgrade groups
        /// </summary>
        private void UpgradeGroups()
        {
            // As with the version table, the structure step goes first so the GUID column exists
            // before UpdateDataTableGUIDField is called on it.
            UpdateStructTableGroups();
            UpdateDataTableGroups();
        }

        /// <summary>
        /// Update the structure of the Groups table
        /// </summary>
        private void UpdateStructTableGroups()
        {
            WriteInLogFile("Add or update the AV_Groups table");

            TableUpdater table = new TableUpdater("AV_Groups");
            // Unlike the version table, the Groups GUID column defaults to an empty string, and
            // the GUID values are left to the data step.
            table.AddField(new FieldUpdater("GUID", FieldUpdater.eFieldType.Text, 255, string.Empty));
            // The DisableConcurrentUsers default is the integer value of the GroupSetting member
            // of Group.eConcurrentType.
            table.AddField(new FieldUpdater("DisableConcurrentUsers", FieldUpdater.eFieldType.Long, (int)Group.eConcurrentType.GroupSetting));
            table.Update();
        }

        /// <summary>
        /// Update the data of the groups table
        /// </summary>
        private void UpdateDataTableGroups()
        {
            WriteInLogFile("Update data of the AV_Groups table");
            UpdateDataTableGUIDField("AV_Groups", "GroupId", "GUID");
        }
        #endregion

        #region Group Survey Packages
        /// <summary>
        /// Update the structure of the group survey packages
        /// </summary>
        private void UpdateStructTableGroupSurveyPackages()
        {
            WriteInLogFile("Add or update the AV_GroupSurveyPackages table");

            TableUpdater table = new TableUpdater("AV_GroupSurveyPackages");

            // Each Hashtable pairs a value, used as the key, with a condition on UserId: the
            // Application owner type goes with UserId=0 and the GroupSettings default type with
            // UserId<>0, and true is passed after the table. Because the values are keys, two
            // entries casting to the same integer would make the initializer throw an
            // ArgumentException for a duplicate key.
            table.AddField(new FieldUpdater("DefaultQuestionsInRow", FieldUpdater.eFieldType.Long, new Hashtable() { 
				{(int)SyvonixAnalysis.Common.eSettingsOwnerType.Application, "UserId=0"}, 
				{(int)SyvonixUsers.Group.eDefaultSettingType.GroupSettings, "UserId<>0"}
			}, true));
            table.AddField(new FieldUpdater("DefaultQuestionsInColumn", FieldUpdater.eFieldType.Long, new Hashtable() { 
				{(int)SyvonixAnalysis.Common.eSettingsOwnerType.Application, "UserId=0"}, 
				{(int)SyvonixUsers.Group.eDefaultSettingType.GroupSettings, "UserId<>0"}
			}, true));
            table.AddField(new FieldUpdater("DefaultQuestionsInEdge", FieldUpdater.eFieldType.Long, new Hashtable() { 
				{(int)SyvonixAnalysis.Common.eSettingsOwnerType.Application, "UserId=0"}, 
				{(int)SyvonixUsers.Group.eDefaultSettingType.GroupSettings, "UserId<>0"}
			}, true));

            // The loading options come from PortfolioFactory and are serialized with ToXml, so
            // UserId=0 is paired with an XML string rather than an enum number. The other
            // condition still takes the GroupSettings number, which is why this Memo column mixes
            // a string key and an int key in one Hashtable.
            Analysis.UserData.IPortfolioItemLoadingOptions options = Analysis.UserData.PortfolioFactory.GetPortfolioItemLoadingOptions();
            table.AddField(new FieldUpdater("LoadingOptions", FieldUpdater.eFieldType.Memo, new Hashtable() { 
				{((IXMLTransformable)options).ToXml(), "UserId=0"}, 
				{(int)SyvonixUsers.Group.eDefaultSettingType.GroupSettings, "UserId<>0"}
			}, true));
            table.AddField(new FieldUpdater("DefaultSubPopulationId", FieldUpdater.eFieldType.Long, new Hashtable() { 
					{(int)SyvonixAnalysis.Common.eSettingsOwnerType.Application, "UserId=0"}, 
					{(int)SyvonixUsers.Group.eDefaultSettingType.GroupSettings, "UserId<>0"}
			}, true));
            table.AddField(new FieldUpdater("CaptionInTree", FieldUpdater.eFieldType.Long, new Hashtable() { 
					{(int)SyvonixAnalysis.Common.eSettingsOwnerType.Application, "UserId=0"}, 
					{(int)SyvonixUsers.Group.eDefaultSettingType.GroupSettings, "UserId<>0"}
			}, true));
            table.AddField(new FieldUpdater("CaptionInProfile", FieldUpdater.eFieldType.Long, new Hashtable() { 
					{(int)SyvonixAnalysis.Common.eSettingsOwnerType.Application, "UserId=0"}, 
					{(int)SyvonixUsers.Group.eDefaultSettingType.GroupSettings, "UserId<>0"}
			}, true));
            // Scenarios and TotalResponses pair an empty string with UserId=0 and the
            // GroupSettings number with every other UserId.
            table.AddField(new FieldUpdater("Scenarios", FieldUpdater.eFieldType.Memo, new Hashtable() { 
					{string.Empty, "UserId=0"}, 
					{(int)SyvonixUsers.Group.eDefaultSettingType.GroupSettings, "UserId<>0"}
			}, true));
            table.AddField(new FieldUpdater("TotalResponses", FieldUpdater.eFieldType.Memo, new Hashtable() { 
					{string.Empty, "UserId=0"}, 
					{(int)SyvonixUsers.Group.eDefaultSettingType.GroupSettings, "UserId<>0"}
			}, true));

            table.Update();

            // I must modify the table because the field was too small
            QueryTransaction query = new QueryTransaction();
            // Both ALTER COLUMN statements run after table.Update, widening WaveIds and
            // AllowedWaveIds to nvarchar(4000) and allowing NULL. They are collected in one
            // QueryTransaction and sent in a single Execute call.
            query.Add("ALTER TABLE [AV_GroupSurveyPackages] ALTER COLUMN [WaveIds] nvarchar(4000) NULL;");
            query.Add("ALTER TABLE [AV_GroupSurveyPackages] ALTER COLUMN [AllowedWaveIds] nvarchar(4000) NULL;");
            QueryFactory.GetQuery().Execute(query);
        }
        #endregion

        #region ImportationMap
        /// <summary>
        /// Upgrade the ImportationMap table
        /// </summary>
        private void UpgradeImportationMap()
        {
            // Only a structure step exists for this table; no default rows are seeded.
            UpdateStructImportationMap();
        }

        /// <summary>
        /// Update the structure of the ImportationMap table
        /// </summary>
        private void UpdateStructImportationMap()
        {
            WriteInLogFile("Add or update the AV_ImportationMap table");

            // The CREATE TABLE supplies just the identity key ImportationMapItemId, numbered from
            // 1 in steps of 1, and every other column is then declared to TableUpdater. The
            // statement is issued on each run, whether or not the table is already there.
            QueryFactory.GetQuery().Execute("CREATE TABLE [AV_ImportationMap] ([ImportationMapItemId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED)");

            TableUpdater table = new TableUpdater("AV_ImportationMap");
            table.AddField(new FieldUpdater("DatabaseGuid", FieldUpdater.eFieldType.Text, 255, string.Empty));
            table.AddField(new FieldUpdater("SourceSurveyId", FieldUpdater.eFieldType.Long, 0));
            table.AddField(new FieldUpdater("CurrentSurveyId", FieldUpdater.eFieldType.Long, 0));
            table.AddField(new FieldUpdater("SourceUserId", FieldUpdater.eFieldType.Long, 0));
            table.AddField(new FieldUpdater("CurrentUserId", FieldUpdater.eFieldType.Long, 0));
            table.AddField(new FieldUpdater("EntityType", FieldUpdater.eFieldType.Text, 50, string.Empty));
            table.AddField(new FieldUpdater("SourceEntityId", FieldUpdater.eFieldType.Long, 0));
            table.AddField(new FieldUpdater("CurrentEntityId", FieldUpdater.eFieldType.Long, 0));

            table.Update();
        }
        #endregion

        #region PackageRemovedItems
        /// <summary>
        /// Upgrade the PackageRemovedItems table
        /// </summary>
        private void UpgradePackagesRemovedItems()
        {
            // structure
            UpdateStructTablePackageRemovedItems();
        }
        /// <summary>
        /// Update the structure of the PackageRemovedItems table
        /// </summary>
        private void UpdateStructTablePackageRemovedItems()
        {
            WriteInLogFile("Add or update the AV_Package_RemovedItems table");

            TableUpdater table = new TableUpdater("AV_Package_RemovedItems");
            // ItemResponses is declared as Text with a length of 4000 and an empty-string default,
            // the same width the WaveIds columns are altered to above.
            table.AddField(new FieldUpdater("ItemResponses", FieldUpdater.eFieldType.Text, 4000, string.Empty));

            table.Update();
        }
        #endregion

        #region PortfolioLinks
        /// <summary>
        /// Upgrade the portfolio link table
        /// </summary>
        private void UpgradePortfolioLinks()
        {
            // Each seeding step follows the structure step it needs: layouts are seeded after
            // AV_PortfolioLinks_Layouts is built and the default theme after
            // AV_PortfolioLinks_Themes. Both seeding methods read their table's schema to shape
            // the inserts.
            UpdateStructPortfolioLinks();
            UpdateStructPortfolioLinksVisibleEntities();
            UpdateStructPortfolioLinksDefaultEntities();
            UpdateStructPortfolioLinksAllowedEntities();
            UpdateStructPortfolioLinksResources();
            UpdateStructPortfolioLinksLayouts();
            UpdateDataPortfolioLinksLayouts();
            UpdateStructPortfolioLinksThemes();
            UpdateDataPortfolioLinksThemes();
        }

        /// <summary>
        /// Update the structure of the portfolio link table
        /// </summary>
        private void UpdateStructPortfolioLinks()
        {
            WriteInLogFile("Add or update the AV_PortfolioLinks table");

            // Same pattern as the importation map: the CREATE TABLE only supplies the identity key
            // PortfolioLinkId, and TableUpdater declares the rest.
            QueryFactory.GetQuery().Execute("CREATE TABLE [AV_PortfolioLinks] ([PortfolioLinkId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED)");

            TableUpdater table = new TableUpdater("AV_PortfolioLinks");
            table.AddField(new FieldUpdater("Name", FieldUpdater.eFieldType.Text, 255, string.Empty));
            table.AddField(new FieldUpdater("LinkId", FieldUpdater.eFieldType.Text, 50, string.Empty));
            table.AddField(new FieldUpdater("Description", FieldUpdater.eFieldType.Memo, string.Empty));
            table.AddField(new FieldUpdater("SurveyId", FieldUpdater.eFieldType.Long, 0));
            table.AddField(new FieldUpdater("PortfolioId", FieldUpdater.eFieldType.Long, 0));
            table.AddField(new FieldUpdater("DefaultPortfolioItemId", FieldUpdater.eFieldType.Long, 0));
            table.AddField(new FieldUpdater("LayoutId", FieldUpdater.eFieldType.Long, 0));
            table.AddField(new FieldUpdater("ThemeId", FieldUpdater.eFieldType.Long, 0));
            table.AddField(new FieldUpdater("ExpireAt", FieldUpdater.eFieldType.Double, 0));
            // AddDbObjectFields is called here and on the layout and theme tables; the seeding
            // methods below fill UserId, CreationDate, UpdatedBy and UpdateDate on those two
            // tables.
            table.AddDbObjectFields();
            table.Update();
        }

        /// <summary>
        /// Update the visible entities of the portfolio link table
        /// </summary>
        private void UpdateStructPortfolioLinksVisibleEntities()
        {
            WriteInLogFile("Add or update the AV_PortfolioLinks_VisibleEntities table");

            // The visible, default and allowed entity tables and the resources table are created
            // with a plain PortfolioLinkId int column with no key or identity, so nothing here
            // limits how many rows one link has in each.
            QueryFactory.GetQuery().Execute("CREATE TABLE [AV_PortfolioLinks_VisibleEntities] ([PortfolioLinkId] [int])");

            TableUpdater table = new TableUpdater("AV_PortfolioLinks_VisibleEntities");
            table.AddField(new FieldUpdater("EntityType", FieldUpdater.eFieldType.Text, 50, string.Empty));
            // The Visibility and SelectionMode defaults are the integer values of
            // PortfolioLink.eVisibility.Default and PortfolioLink.eSelectionMode.AtLeastOneItem.
            table.AddField(new FieldUpdater("Visibility", FieldUpdater.eFieldType.Long, (int)PortfolioLink.eVisibility.Default));
            table.AddField(new FieldUpdater("SelectionMode", FieldUpdater.eFieldType.Long, (int)PortfolioLink.eSelectionMode.AtLeastOneItem));
            table.Update();
        }

        /// <summary>
        /// Update the default entities of the portfolio link table
        /// </summary>
        private void UpdateStructPortfolioLinksDefaultEntities()
        {
            WriteInLogFile("Add or update the AV_PortfolioLinks_DefaultEntities table");

            QueryFactory.GetQuery().Execute("CREATE TABLE [AV_PortfolioLinks_DefaultEntities] ([PortfolioLinkId] [int])");

            TableUpdater table = new TableUpdater("AV_PortfolioLinks_DefaultEntities");
            table.AddField(new FieldUpdater("EntityType", FieldUpdater.eFieldType.Text, 50, string.Empty));
            table.AddField(new FieldUpdater("EntityId", FieldUpdater.eFieldType.Long, 0));
            table.Update();
        }

        /// <summary>
        /// Update the allowed entities of the portfolio link table
        /// </summary>
        private void UpdateStructPortfolioLinksAllowedEntities()
        {
            WriteInLogFile("Add or update the AV_PortfolioLinks_AllowedEntities table");

            QueryFactory.GetQuery().Execute("CREATE TABLE [AV_PortfolioLinks_AllowedEntities] ([PortfolioLinkId] [int])");

            TableUpdater table = new TableUpdater("AV_PortfolioLinks_AllowedEntities");
            table.AddField(new FieldUpdater("EntityType", FieldUpdater.eFieldType.Text, 50, string.Empty));
            table.AddField(new FieldUpdater("EntityId", FieldUpdater.eFieldType.Long, 0));
            table.Update();
        }

        /// <summary>
        /// Update the resources of the portfolio link table
        /// </summary>
        private void UpdateStructPortfolioLinksResources()
        {
            WriteInLogFile("Add or update the AV_PortfolioLinks_Resources table");

            QueryFactory.GetQuery().Execute("CREATE TABLE [AV_PortfolioLinks_Resources] ([PortfolioLinkId] [int])");

            TableUpdater table = new TableUpdater("AV_PortfolioLinks_Resources");
            // Key is the only field in this file declared without a default value argument.
            table.AddField(new FieldUpdater("Key", FieldUpdater.eFieldType.Text, 50));
            table.AddField(new FieldUpdater("ResourceId", FieldUpdater.eFieldType.Long, 0));
            table.AddField(new FieldUpdater("Title", FieldUpdater.eFieldType.Memo, string.Empty));
            table.AddField(new FieldUpdater("Action", FieldUpdater.eFieldType.Memo, string.Empty));
            table.Update();
        }

        /// <summary>
        /// Update the layouts of the portfolio link table
        /// </summary>
        private void UpdateStructPortfolioLinksLayouts()
        {
            WriteInLogFile("Add or update the AV_PortfolioLinks_Layouts table");

            // The layout and theme tables get their own identity keys, which the seeding methods
            // flag as auto-increment before building their inserts.
            QueryFactory.GetQuery().Execute("CREATE TABLE [AV_PortfolioLinks_Layouts] ([PortfolioLinkLayoutId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED)");

            TableUpdater table = new TableUpdater("AV_PortfolioLinks_Layouts");
            table.AddField(new FieldUpdater("Name", FieldUpdater.eFieldType.Text, 255, string.Empty));
            table.AddField(new FieldUpdater("PagePath", FieldUpdater.eFieldType.Text, 255, string.Empty));
            table.AddDbObjectFields();
            table.Update();
        }

        /// <summary>
        /// Add the default layouts of the portfolio links
        /// </summary>
        private void UpdateDataPortfolioLinksLayouts()
        {
            WriteInLogFile("Add default data in AV_PortfolioLinks_Layouts table");

            // The count check makes seeding happen only on an empty table; once any layout exists,
            // even one added by a user, both defaults are skipped on every later run.
            string queryExists = "SELECT count(*) As TheCount FROM AV_PortfolioLinks_Layouts";
            Query q = QueryFactory.GetQuery();
            IDataReader r = q.GetReader(queryExists);
            // A null reader ends the method without seeding anything.
            if (r == null)
            {
                return;
            }
            int count = 0;
            if (r.Read())
            {
                // count(*) returns a SQL int, which the direct (int) cast matches; if Read finds
                // no row, count stays 0 and seeding goes ahead.
                count = (int)r["TheCount"];
            }
            // The reader is closed before GetSchemaTable and the inserts run through the same
            // Query object.
            r.Close();
            if (count > 0)
            {
                return;
            }

            // The schema gives DbObjectFactory the table's actual columns, so the field collection
            // holds both the declared columns and those from AddDbObjectFields.
            DataTable schemaTable = q.GetSchemaTable("AV_PortfolioLinks_Layouts");
            if (schemaTable == null)
            {
                return;
            }

            QueryTransaction transaction = new QueryTransaction();
            IDbFieldCollection dbFields = DbObjectFactory.GetDbFieldCollection(schemaTable);

            // The key is flagged auto-increment because the table's IDENTITY numbers the rows.
            dbFields["PortfolioLinkLayoutId"].IsAutoIncrement = true;
            // The audit fields are set once on the template collection: user 1 as creator and
            // updater, and the current time as both dates. Each cloned row inherits them.
            dbFields["UserId"].Value = 1;
            dbFields["CreationDate"].Value = DateTime.Now.ToOADate();
            dbFields["UpdatedBy"].Value = 1;
            dbFields["UpdateDate"].Value = DateTime.Now.ToOADate();

            // Each row works on its own clone, so setting Name and PagePath for one layout leaves
            // the template and the other row untouched.
            IDbFieldCollection sidebarFields = ((ICloneable<IDbFieldCollection>)dbFields).Clone();
            sidebarFields["Name"].Value = "Sidebar";
            sidebarFields["PagePath"].Value = "Sidebar/Index.html";
            transaction.Add(Query.GetInsertQuery("AV_PortfolioLinks_Layouts", sidebarFields));

            IDbFieldCollection horizontalMenuFields = ((ICloneable<IDbFieldCollection>)dbFields).Clone();
            horizontalMenuFields["Name"].Value = "Horizontal menu";
            horizontalMenuFields["PagePath"].Value = "HorizontalMenu/Index.html";
            transaction.Add(Query.GetInsertQuery("AV_PortfolioLinks_Layouts", horizontalMenuFields));

            // Both inserts are added to one transaction and sent in a single Execute call.
            q.Execute(transaction);
        }


        /// <summary>
        /// Update the theme of the portfolio link table
        /// </summary>
        private void UpdateStructPortfolioLinksThemes()
        {
            WriteInLogFile("Add or update the AV_PortfolioLinks_Themes table");

            QueryFactory.GetQuery().Execute("CREATE TABLE [AV_PortfolioLinks_Themes] ([PortfolioLinkThemeId] [int] IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED)");

            TableUpdater table = new TableUpdater("AV_PortfolioLinks_Themes");
            table.AddField(new FieldUpdater("Name", FieldUpdater.eFieldType.Text, 255, string.Empty));
            table.AddField(new FieldUpdater("Definition", FieldUpdater.eFieldType.Memo, string.Empty));
            table.AddField(new FieldUpdater("Version", FieldUpdater.eFieldType.Long, (int)PortfolioLinkTheme.eVersion._100));
            table.AddDbObjectFields();
            table.Update();
        }

        /// <summary>
        /// Update the data of the theme of the portfolio link table
        /// </summary>
        private void UpdateDataPortfolioLinksThemes()
        {
            WriteInLogFile("Add default data in AV_PortfolioLinks_Themes table");

            // Same empty-table guard as the layouts: if the theme table holds any row, default or
            // not, no theme is inserted and no sharing row is added.
            string queryExists = "SELECT count(*) As TheCount FROM AV_PortfolioLinks_Themes";
            Query q = QueryFactory.GetQuery();
            IDataReader r = q.GetReader(queryExists);
            if (r == null)
            {
                return;
            }
            int count = 0;
            if (r.Read())
            {
                count = (int)r["TheCount"];
            }
            r.Close();
            if (count > 0)
            {
                return;
            }

            DataTable schemaTable = q.GetSchemaTable("AV_PortfolioLinks_Themes");
            if (schemaTable == null)
            {
                return;
            }

            QueryTransaction transaction = new QueryTransaction();
            IDbFieldCollection dbFields = DbObjectFactory.GetDbFieldCollection(schemaTable);

            // The template setup mirrors the layouts: the identity key is flagged auto-increment,
            // user 1 is creator and updater, and the current time fills both dates.
            dbFields["PortfolioLinkThemeId"].IsAutoIncrement = true;
            dbFields["UserId"].Value = 1;
            dbFields["CreationDate"].Value = DateTime.Now.ToOADate();
            dbFields["UpdatedBy"].Value = 1;
            dbFields["UpdateDate"].Value = DateTime.Now.ToOADate();

            IDbFieldCollection themeFields = ((ICloneable<IDbFieldCollection>)dbFields).Clone();
            themeFields["Name"].Value = "Default";
            // The definition is the default theme's stylesheet text. Shared header, footer, menu,
            // button, item-list and table-of-contents rules come first, then rules prefixed
            // .layout-sidebar and .layout-horizontal-menu for the two layouts seeded above.
            themeFields["Definition"].Value = "/** SHARED STYLES ACROSS LAYOUTS */\r\n\r\n/** Header & Footer */\r\nheader, footer {\r\n    background : #444;\r\n    color : #fff;\r\n    border-bottom: 1px solid #000;\r\n    border-top: 1px solid #000;\r\n}\r\nheader a, footer a { color : #fff;}\r\n#footer_right      { color: #ddd; }\r\n\r\n/** Main menu */\r\n#main_menu         { background: #f0f0f0; }\r\n\r\n/** Command, action, button */\r\n#apply {\r\n    color       : #eee;\r\n    background  : #007dc5;\r\n    border      : 1px solid #0070B1;\r\n    border-radius: 2px;\r\n    transition  : all ease-in-out .3s;\r\n}\r\n#apply:hover {\r\n    color       : #fff;\r\n    background  : #0070B1;\r\n}\r\n#reset          { color: #444; }\r\n#download {\r\n    text-decoration         : none;\r\n    border                  : 1px solid #aaa;\r\n    transition              : all ease-in-out .3s;\r\n    font-weight             : bold;\r\n    color                   : #666;\r\n}\r\n#download:hover        { border : 1px solid #888; }\r\n\r\n/** List of portfolio items */\r\n.portfolio-item-type { background: url('Styles/analysis_spritesheet_20x20.png') no-repeat; }\r\n\r\n/* section page */\r\n.portfolio-item-type.section-page { background-position:-180px 0; }\r\nli:hover .portfolio-item-type.section-page {background-position: -180px -20px; }\r\nli.selected .portfolio-item-type.section-page {background-position: -200px -80px;}\r\n.select2-results .select2-highlighted .portfolio-item-type.section-page {background-position: -200px -80px;}\r\n\r\n/* cross tab */\r\n.portfolio-item-type.cross-tab    { background-position: -500px -40px; }\r\nli:hover .portfolio-item-type.cross-tab {background-position: -500px -20px;}\r\nli.selected .portfolio-item-type.cross-tab {background-position: -500px 0;}\r\n.select2-results .select2-highlighted .portfolio-item-type.cross-tab {background-position: -500px 0;}\r\n\r\n/* raw data */\r\n.portfolio-item-type.raw-data     { background-position: -480px -160px; }\r\nli:hover .portfolio-item-type.raw-data     { background-position: -480px -140px; }\r\nli.selected .portfolio-item-type.raw-data {background-position: -480px -100px}\r\n.select2-results .select2-highlighted .portfolio-item-type.raw-data {background-position: -480px -100px}\r\n\r\n\r\n/** Table of content */\r\n#toc                             { background: #5B5B5B; }\r\n#toc_content a                   { color:#eee; text-decoration: none; }\r\n#toc_content a:hover             { color :#fff; }\r\n#toc_content .active             { background : #0094e4; }\r\n#toc_content .pagination-current { color : #fff; }\r\n#toc_content .pagination-icon    { background: url('Styles/analysis_spritesheet_20x20.png') no-repeat; }\r\n#toc_content .pagination-icon.pagination-table { background-position: -260px -163px; }\r\n#toc_content .pagination-icon.pagination-chart { background-position: -280px -43px; }\r\n\r\n\r\n/** SPECIFIC STYLES FOR SIDEBAR LAYOUT (Prefix by .layout-sidebar) */\r\n\r\n/** Sidebar */\r\n.layout-sidebar section#main aside {\r\n    background      : #ddd;\r\n    border-right    : 1px solid #ccc;\r\n}\r\n\r\n/** List of portfolio items */\r\n.layout-sidebar #items_list {\r\n    padding-top: 25px;\r\n    border-top: 1px solid rgb(204,204,204);\r\n}\r\n\r\n.layout-sidebar #items li a {\r\n    color: #444;\r\n    text-decoration: none;\r\n}\r\n\r\n.layout-sidebar #items li a:hover {\r\n    color: #222;\r\n    text-decoration: underline;\r\n}\r\n\r\n/** List of portfolio items */\r\n.layout-sidebar #items li.selected {\r\n    background : #0094e4;\r\n}\r\n.layout-sidebar #items li.selected a.portfolio-item-name {\r\n    color : #fff;\r\n}\r\n/** Download btn */\r\n.layout-sidebar #download {\r\n    background              : #ccc;\r\n}\r\n.layout-sidebar #download:hover {\r\n    background          : #aaa;\r\n    color               : #444;\r\n}\r\n\r\n/**  SPECIFIC STYLES FOR HORIZONTAL MENU LAYOUT (Prefix by .layout-horizontal)*/\r\n\r\n/** Horizontal menu */\r\n.layout-horizontal-menu #main_menu {\r\n    border-bottom   : 1px solid #bbb;\r\n}\r\n\r\n/** Layout download */\r\n.layout-horizontal-menu #download {\r\n    background              : #ddd;\r\n}\r\n.layout-horizontal-menu #download:hover {\r\n    background              : #bbb;\r\n    color                   : #666;\r\n}";
            // This Version value matches the column default declared in
            // UpdateStructPortfolioLinksThemes.
            themeFields["Version"].Value = (int)PortfolioLinkTheme.eVersion._100;

            // The share row refers to the identity that the theme insert gets, which is not 1 once
            // themes were deleted. The share is written only if the theme is.
            int themeId = 0;
            // Unlike the layout inserts, the theme insert runs on its own through this Execute
            // overload, which takes the table and key names and returns the new identity in
            // themeId; it is not part of the transaction created above.
            if (!q.Execute(Query.GetInsertQuery("AV_PortfolioLinks_Themes", themeFields), ref themeId, "AV_PortfolioLinks_Themes", "PortfolioLinkThemeId"))
            {
                return;
            }

            // The Name value is the comma-joined object type, object id, contact type and contact
            // id.
            string queryShareTheme = string.Format(
				"INSERT INTO AV_Users_Sharing(Name,ObjectType,ObjectId,ContactType,ContactId,SurveyId,Permission,ReSharingPermission,UserId,CreationDate,UpdatedBy,UpdateDate,DeletedBy,DeletionDate,isDeleted) VALUES ('{0},{1},{2},{3}','{0}', {1}, {2}, {3}, {4}, 1, 0, {5}, {6}, {7}, {8}, 0, 0, 0)",
				"portfoliolinktheme", // {0} ObjectType
				themeId, // {1} ObjectId
				(int)SyvonixUsers.Right.eType.PortfolioLinksThemes, // {2} ContactType
				0, // {3} ContactId
				0, // {4} SurveyId
				1, // {5} UserId
				DateTime.Now.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture), // {6} CreationDate
				1, // {7} UpdatedBy
				DateTime.Now.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture)); // {8} UpdateDate
            // For a theme given identity 7, Name reads "portfoliolinktheme,7,N,0", where N is the
            // integer of PortfolioLinksThemes. ContactId and SurveyId are 0, Permission 1,
            // ReSharingPermission 0, user 1 is owner and updater, and the three deletion columns
            // are 0. The dates use the invariant culture, so their decimal point is a dot.
            transaction.Add(queryShareTheme);
            // The transaction holds only the sharing insert, so if it fails the theme row stays in
            // place without its share.
            q.Execute(transaction);
        }
        #endregion

        #region Rights
        /// <summary>
        /// Upgrade the Rights
        /// </summary>
        private void UpgradeRights()
        {
            // Structure goes first so that the schema read in the data step already includes the
            // Authorizations and Version columns the records are built from.
            UpdateStructTableRights();
            UpdateDataTableRights();
        }

        /// <summary>
        /// Update the structure of the Rights table
        /// </summary>
        private void UpdateStructTableRights()
        {
            WriteInLogFile("Add or update the AV_Rights table");

            TableUpdater table = new TableUpdater("AV_Rights");
            table.AddField(new FieldUpdater("Authorizations", FieldUpdater.eFieldType.Memo, string.Empty));
            table.AddField(new FieldUpdater("Version", FieldUpdater.eFieldType.Long, 0));

            table.Update();
        }

        /// <summary>
        /// Update the data of the Rights table
        /// </summary>
        private void UpdateDataTableRights()
        {
            WriteInLogFile("Update data of the AV_Rights table");

            string q = "SELECT * FROM AV_Rights";
            Query query = QueryFactory.GetQuery();
            // The schema is read before the rows so each DbObjectComposite can map reader columns
            // against it; a null schema or reader ends the method without saving anything.
            DataTable schemaTable = query.GetSchemaTable("AV_Rights");
            if (schemaTable == null)
            {
                return;
            }

            IDataReader oReader = query.GetReader(q);
            if (oReader == null)
            {
                return;
            }
            ArrayList records = new ArrayList();
            while (oReader.Read())
            {
                // All rows are gathered into the list first, and the reader is closed before any
                // Save runs, so no save happens while the reader is still open.
                records.Add(new Right(new DbObjectComposite("AV_Rights", "RightId", "RightName", schemaTable, oReader)));
            }
            oReader.Close();

            // Each Right is saved as loaded, with no change made in this method; any rewrite of
            // the stored row comes from Right.Save itself. An empty table leaves the list empty,
            // and nothing is saved.
            for (int i = 0; i < records.Count; i++)
            {
                ((Right)records[i]).Save();
            }
        }
        #endregion

        #region TabStyles
        /// <summary>
        /// Upgrade the TabStyles table
        /// </summary>
        private void UpgradeTableTabStyles()
        {
            // Structure runs before UpdateDataTableTabStyles, the same order as the other
            // upgrades.
            UpdateStructTableTabStyles();
            UpdateDataTableTabStyles();
        }

        /// <summary>
        /// Update the structure of the TabStyles table
        /// </summary>
        private void UpdateStructTableTabStyles()
        {
            WriteInLogFile("Add or update the AV_TabStyles table");

            TableUpdater table = new TableUpdater("AV_TabStyles");
            // RootClassName is Text with no length argument, unlike the sized text fields
            // elsewhere in this file, and DefaultV6 is a Boolean defaulting to 0.
            table.AddField(new FieldUpdater("RootClassName", FieldUpdater.eFieldType.Text, string.Empty));
            table.AddField(new FieldUpdater("DefaultV6", FieldUpdater.eFieldType.Boolean, 0));
            table.Update();
        }
        #endregion
    }
}
