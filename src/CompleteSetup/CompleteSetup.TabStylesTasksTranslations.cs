/*
 * Brings the tab style, task and translation tables up to the current layout during setup.
 * UpdateDataTableTabStyles makes sure a default stylesheet row exists, fills in missing root class
 * names and cleans those rows' definitions, then flags one style as the default if none is.
 * UpgradeTasks first reshapes AV_Tasks, then turns the old start hour and interval columns into a
 * serialized periodicity before dropping them, and finally deletes Publish tasks.
 * UpdateTranslations scans versioned translation files and merges their captions into
 * AV_Translation, leaving customized captions untouched. Each step builds SQL text, often batched
 * in a QueryTransaction, and runs it through a Query obtained from QueryFactory.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

using SyvonixDAL;

using SyvonixCommon;
using SyvonixProcess;

namespace ValneTec.CompleteSetup
{
    public partial class CompleteSetup : ICompleteSetup
    {
        #region Update AV_TabStyles table

        /// <summary>
        /// This method update the AV_TabStyles table by
        /// importing the data from files previously stored in database
        /// </summary>
        private void UpdateDataTableTabStyles()
        {
            WriteInLogFile("Update data of the AV_TabStyles table");
            Query q = QueryFactory.GetQuery();
            String sSql;

            // Count the tab styles of version 3 or later
            sSql = "SELECT Count(*) as TabStyleCount FROM AV_TabStyles WHERE Version>=300";
            // A null reader ends the whole method, so none of the later steps run either.
            System.Data.IDataReader r = q.GetReader(sSql);
            if (r == null)
                return;

            // Stays 0 if the count query returns no row, which leads to inserting the default
            // style below.
            int iTabStyleCount = 0;
            if (r.Read())
                iTabStyleCount = (int)r["TabStyleCount"];
            r.Close();


            // If no tab style, add the default one
            if (iTabStyleCount == 0)
            {
                // The schema supplies the column set used to build the insert; without it the
                // method stops before touching any row.
                DataTable schema = q.GetSchemaTable("AV_TabStyles");
                if (schema == null)
                    return;
                IDbFieldCollection fields = DbObjectFactory.GetDbFieldCollection(schema);
                // TabStyleId is flagged as auto-increment instead of receiving a value, while the
                // other columns listed here are set explicitly.
                fields["TabStyleId"].IsAutoIncrement = true;
                fields["TabStyleName"].Value = "Default";
                // A LESS-style stylesheet with box-shadow and vertical-gradient mixins, rooted at
                // table.askiatable; it already has the form the cleanup pass below produces, with
                // no ##root## placeholder and no header comments.
                fields["Definition"].Value = "/* Box shadow */\r\n.box-shadow(@shadow) {\r\n    -ms-box-shadow     : @arguments;  /* Internet Explorer 9 */\r\n    -webkit-box-shadow : @arguments;  /* Safari and Chrome */\r\n    -moz-box-shadow    : @arguments;  /* Firefox */\r\n    -o-box-shadow      : @arguments;  /* Opera */\r\n    box-shadow         : @arguments;  /* CSS3 */\r\n}\r\n\r\n.vertical-gradient(@top, @bottom) {\r\n    background : @top;\r\n    background : -moz-linear-gradient(top, @top 0%, @bottom 100%);\r\n    background : -webkit-gradient(linear, left top, left bottom, color-stop(0%, @top), color-stop(100%, @bottom));\r\n    background : -webkit-linear-gradient(top, @top 0%, @bottom 100%);\r\n    background : -o-linear-gradient(top, @top 0%, @bottom 100%);\r\n    background : -ms-linear-gradient(top, @top 0%, @bottom 100%);\r\n    background : linear-gradient(top, @top 0%, @bottom 100%);\r\n}\r\n\r\ntable.askiatable {\r\n    table-layout : fixed;\r\n    border       : 1px solid #C5C5C5;\r\n\r\n    caption {\r\n\r\n        /** @element */\r\n        padding : 7px;\r\n\r\n        /** @decorator */\r\n        .box-shadow(0 1px 0 #8E8E8E inset);\r\n        border-top       : 1px solid #222222;\r\n        background-color : #5B5B5B;\r\n\r\n        /**@font */\r\n        font-size   : .95em;\r\n        font-weight : 500;\r\n        color       : #EEEEEE;\r\n\r\n        /** @text */\r\n        text-shadow : 0 -1px 0 #222222;\r\n        text-align  : left;\r\n    }\r\n\r\n    /* Generic borders */\r\n    .border-table {\r\n        border : 3px solid #000;\r\n    }\r\n\r\n    .no-horiz-border {\r\n        border-bottom : none;\r\n    }\r\n\r\n    .no-vert-border {\r\n        border-right : none;\r\n    }\r\n\r\n    /* Border of calculations */\r\n    .border-calc-row {\r\n        border-bottom : 1px dotted #C5C5C5;\r\n    }\r\n\r\n    .border-calc-col {\r\n        border-right : 1px dotted #000;\r\n    }\r\n\r\n    /* Border of responses */\r\n    .border-resp-row {\r\n        border-bottom : 1px solid #C5C5C5;\r\n        //border-bottom : 1px solid #000;\r\n    }\r\n\r\n    .border-resp-col {\r\n        border-right : 1px solid #C5C5C5;\r\n        // border-right : 1px solid #000;\r\n    }\r\n\r\n    .border-resp-edge {\r\n        border-right : 1px solid #777777;\r\n    }\r\n\r\n    /* Border of questions */\r\n    .border-quest-row {\r\n        border-bottom : 1px solid #777777;\r\n    }\r\n\r\n    .border-quest-col {\r\n        border-right : 1px solid #777777;\r\n    }\r\n\r\n    /* Border of generic caption */\r\n    .border-caption-row {\r\n        border-bottom: 1px solid #C5C5C5;\r\n    }\r\n\r\n    .border-caption-col {\r\n        border-right: 1px solid #C5C5C5;\r\n    }\r\n\r\n    /* Border for generic cells */\r\n    .border-inside-row {\r\n        border-bottom : 1px solid #777777;\r\n    }\r\n\r\n    .border-inside-col {\r\n        border-right : 1px solid #777777;\r\n    }\r\n\r\n    /* Border for last cells */\r\n    .border-last-row {\r\n        border-bottom : none;\r\n    }\r\n\r\n    .border-last-col {\r\n        border-right : none;\r\n    }\r\n\r\n    /* Default cells layout */\r\n    td, th {\r\n\r\n        /** @ui */\r\n        overflow: hidden;\r\n\r\n        /** @font */\r\n        font-size : .8em;\r\n    }\r\n\r\n    td span, th span {\r\n\r\n        /** @element */\r\n        display : inline-block;\r\n\r\n        /** @font */\r\n        padding : 7px;\r\n    }\r\n\r\n    /**\r\n     * Columns layout (usefull for the columns size)\r\n     */\r\n    col.table-column-title {\r\n        width     : 150px;\r\n        min-width : 80px;\r\n        max-width : 300px;\r\n    }\r\n\r\n    col.table-column-value {\r\n        width     : 80px;\r\n        min-width : 50px;\r\n        max-width : 120px;\r\n    }\r\n\r\n    /* Manage the first cell*/\r\n    .first-cell {\r\n\r\n        /** @decorator */\r\n        .box-shadow(1px 2px 5px #FFF inset);\r\n        .vertical-gradient(#F9F9F9, #E3E4E6);\r\n\r\n        /** @font */\r\n        color : #000000;\r\n\r\n        /** @text */\r\n        text-shadow : 0 1px 0 #FFFFFF;\r\n        text-align : left;\r\n    }\r\n\r\n    /**\r\n     * Manage the layout of the calculations cells\r\n     */\r\n    .calc-row {\r\n\r\n        /** @decorator */\r\n        .box-shadow(1px 2px 5px #FFF inset);\r\n        .vertical-gradient(#F9F9F9, #E3E4E6);\r\n\r\n        /** @font */\r\n        font-syle : italic;\r\n        color     : #000000;\r\n\r\n        /** @text */\r\n        text-shadow    : 0 1px 0 #FFFFFF;\r\n        text-align     : left;\r\n        vertical-align : top;\r\n    }\r\n\r\n    .calc-col {\r\n\r\n        /** @decorator */\r\n        .box-shadow(1px 2px 5px #FFF inset);\r\n        .vertical-gradient(#F9F9F9, #E3E4E6);\r\n\r\n        /** @font */\r\n        font-syle : italic;\r\n        color     : #000000;\r\n\r\n        /** @text */\r\n        text-shadow : 0 1px 0 #FFFFFF;\r\n        text-align  : center;\r\n    }\r\n\r\n    /**\r\n     * Manage the layout of the questions cells\r\n     */\r\n    .quest-row {\r\n\r\n        /** @decorator */\r\n        .box-shadow(1px 2px 5px #FFF inset);\r\n        .vertical-gradient(#F9F9F9, #E3E4E6);\r\n\r\n        /** @font */\r\n        color : #000000;\r\n\r\n        /** @text */\r\n        text-shadow    : 0 1px 0 #FFFFFF;\r\n        text-align     : left;\r\n        vertical-align : top;\r\n    }\r\n\r\n    .quest-col {\r\n\r\n        /** @decorator */\r\n        .box-shadow(1px 2px 5px #FFF inset);\r\n        .vertical-gradient(#F9F9F9, #E3E4E6);\r\n\r\n        /** @font */\r\n        color : #000000;\r\n\r\n        /** @text */\r\n        text-shadow : 0 1px 0 #FFFFFF;\r\n        text-align  : center;\r\n    }\r\n\r\n    .quest-edge {\r\n\r\n        /** @decorator */\r\n        .box-shadow(1px 2px 5px #FFF inset);\r\n        .vertical-gradient(#F9F9F9, #E3E4E6);\r\n\r\n        /** @font */\r\n        color : #000000;\r\n\r\n        /** @text */\r\n        text-shadow    : 0 1px 0 #FFFFFF;\r\n        text-align     : center;\r\n        vertical-align : top;\r\n    }\r\n\r\n    /**\r\n     * Manage the layout of the responses cells\r\n     */\r\n    .resp-odd {\r\n        background : #F0F0F0;\r\n    }\r\n\r\n    .resp-even {\r\n        background : #FFFFFF;\r\n    }\r\n\r\n    .resp-row {\r\n\r\n        /** @decorator */\r\n        .box-shadow(1px 2px 5px #FFF inset);\r\n        .vertical-gradient(#F9F9F9, #E3E4E6);\r\n\r\n        /** @font */\r\n        color : #000000;\r\n\r\n        /** @text */\r\n        text-shadow    : 0 1px 0 #FFFFFF;\r\n        text-align     : left;\r\n        vertical-align : top;\r\n    }\r\n\r\n    .resp-col {\r\n\r\n        /** @decorator */\r\n        .box-shadow(1px 2px 5px #FFF inset);\r\n        .vertical-gradient(#F9F9F9, #E3E4E6);\r\n\r\n        /** @font */\r\n        color : #000000;\r\n\r\n        /** @text */\r\n        text-shadow    : 0 1px 0 #FFFFFF;\r\n        text-align     : center;\r\n        vertical-align : top;\r\n    }\r\n\r\n    .resp-edge {\r\n\r\n        /** @decorator */\r\n        .box-shadow(1px 2px 5px #FFF inset);\r\n        .vertical-gradient(#F9F9F9, #E3E4E6);\r\n\r\n        /** @font */\r\n        color : #000000;\r\n\r\n        /** @text */\r\n        text-shadow    : 0 1px 0 #FFFFFF;\r\n        text-align     : center;\r\n        vertical-align : top;\r\n    }\r\n\r\n    .resp-order-col {\r\n        vertical-align : top;\r\n        text-align     : center;\r\n    }\r\n\r\n    /**\r\n     * Manage the layout of the totals cells\r\n     */\r\n    .total-row {\r\n\r\n        /** @decorator */\r\n        .box-shadow(1px 2px 5px #FFF inset);\r\n        .vertical-gradient(#F9F9F9, #E3E4E6);\r\n\r\n        /** @font */\r\n        color : #000000;\r\n\r\n        /** @text */\r\n        text-shadow    : 0 1px 0 #FFFFFF;\r\n        text-align     : center;\r\n        vertical-align : top;\r\n    }\r\n\r\n    .total-col {\r\n\r\n        /** @decorator */\r\n        .box-shadow(1px 2px 5px #FFF inset);\r\n        .vertical-gradient(#F9F9F9, #E3E4E6);\r\n\r\n        /** @font */\r\n        color : #000000;\r\n\r\n        /** @text */\r\n        text-shadow    : 0 1px 0 #FFFFFF;\r\n        text-align     : center;\r\n        vertical-align : top;\r\n    }\r\n\r\n    .total-edge {\r\n\r\n        /** @decorator */\r\n        .box-shadow(1px 2px 5px #FFF inset);\r\n        .vertical-gradient(#F9F9F9, #E3E4E6);\r\n\r\n        /** @font */\r\n        color : #000000;\r\n\r\n        /** @text */\r\n        text-shadow    : 0 1px 0 #FFFFFF;\r\n        text-align     : center;\r\n        vertical-align : top;\r\n    }\r\n\r\n    .total-quest {\r\n\r\n        /** @decorator */\r\n        .box-shadow(1px 2px 5px #FFF inset);\r\n        .vertical-gradient(#F9F9F9, #E3E4E6);\r\n\r\n        /** @font */\r\n        color : #000000;\r\n\r\n        /** @text */\r\n        text-shadow    : 0 1px 0 #FFFFFF;\r\n        text-align     : left;\r\n        vertical-align : top;\r\n    }\r\n\r\n    /**\r\n     * Manage the numbers\r\n     */\r\n    .number {\r\n        white-space : nowrap;\r\n        text-align  : right;\r\n    }\r\n}";
                // A non-empty root class name keeps this row out of the cleanup pass that follows,
                // which only selects rows whose RootClassName is empty.
                fields["RootClassName"].Value = "default";
                // Version 300 and ApplyTo 4 make this row match both the count above and the
                // fallback default selection at the end of the method.
                fields["Version"].Value = 300;
                fields["ApplyTo"].Value = 4;
                fields["UserId"].Value = 1;
                // Dates are stored as OLE Automation doubles: a day count plus the time of day as
                // a fraction.
                fields["CreationDate"].Value = DateTime.Now.ToOADate();
                fields["UpdatedBy"].Value = 1;
                fields["UpdateDate"].Value = DateTime.Now.ToOADate();
                // Marks the new row as default; the later default check only counts it if its
                // isDeleted column reads 0.
                fields["DefaultV6"].Value = true;

                sSql = Query.GetInsertQuery("AV_TabStyles", fields);
                q.Execute(sSql);
            }

            // Update the RootClassName
            sSql = "SELECT TabStyleId, TabStyleName, Definition FROM AV_TabStyles WHERE RootClassName=''";
            // Only rows with an empty RootClassName are rewritten, so running the upgrade again
            // leaves already processed styles alone.
            r = q.GetReader(sSql);
            if (r == null)
                return;

            // Updates are queued and run as one batch after the reader is closed, rather than
            // issued while rows are still being read.
            QueryTransaction transaction = new QueryTransaction();
            while (r.Read())
            {
                // Derives the class name from the display name; a style named "Light Blue" gets
                // "lightblue".
                string sRootClassName = GetRootClassName(r["TabStyleName"].ToString());

                string sDefinition = r["Definition"].ToString();
                // Order matters: the ##root## placeholder is removed first, then a selector
                // already suffixed with the derived root class is reduced, so both forms end up as
                // the bare table.askiatable selector.
                sDefinition = sDefinition.Replace(".##root##", String.Empty);
                sDefinition = sDefinition.Replace("table.askiatable." + sRootClassName, "table.askiatable");
                // This and the next replacement delete fixed header comments only on an exact
                // match, CRLF line breaks included; any difference in spacing or line endings
                // leaves them in place.
                sDefinition = sDefinition.Replace("/* \r\n   WARNING:\r\n   Be careful at this stage, the `.default` below is the class name of the root\r\n   Change it according to the root class name specified, \r\n   for example if the root class name is `lightblue` then you must have: table.askiatable.lightblue\r\n*/", "");
                sDefinition = sDefinition.Replace("/*\r\nA table rendered by SyvonixVista.\r\nThe logic is to apply only borders in bottom and right.\r\nThe left and top borders will be only applied on the first and last cells\r\n\r\ncaption p                 - Title of the table\r\n\r\ncol.table-column-title    - Columns of titles caption\r\ncol.table-column-value    - Columns of values caption\r\n\r\n.border-table             - Border of the table\r\n.no-horiz-border          - No horizontal border (bottom)\r\n.no-vert-border           - No vertical border (right)\r\n\r\n.border-calc-row          - Border for the calculations in rows (bottom)\r\n.border-calc-col          - Border for the calculations in columns (right)\r\n\r\n.border-resp-row          - Border for the responses in rows (bottom)\r\n.border-resp-col          - Border for the responses in columns (right)\r\n.border-resp-edge         - Border for the responses in edges (right)\r\n\r\n.border-quest-row         - Border for the questions in rows (bottom)\r\n.border-quest-col         - Border for the questions in columns (right)\r\n\r\n.border-caption-row       - Border for the generic captions in rows (bottom)\r\n.border-caption-col       - Border for the generic captions in columns (right)\r\n\r\n.border-inside-row        - Border for the generic cells in rows (bottom)\r\n.border-inside-col        - Border for the generic cells in columns (right)\r\n\r\n.border-last-row          - Border for the latests rows (bottom)\r\n.border-last-col          - Border for the latests cols (right)\r\n\r\n.first-cell               - Layout of the first table cell\r\n\r\n.calc-row                 - Layout of the cells with the calculations caption in rows\r\n.calc-col                 - Layout of the cells with the calculations caption in columns\r\n\r\n.quest-row                - Layout of the cells with the questions caption in rows\r\n.quest-col                - Layout of the cells with the questions caption in columns\r\n.quest-edge               - Layout of the cells with the questions caption in edges\r\n\r\n.resp-odd                 - Layout of the odd horizontal cells (based on response in rows)\r\n.resp-even                - Layout of the even horizontal cells (based on response in rows)\r\n\r\n.resp-row                 - Layout of the cells with the responses caption in rows\r\n.resp-col                 - Layout of the cells with the responses caption in columns\r\n.resp-edge                - Layout of the cells with the responses caption in edges\r\n.resp-order-col           - Layout of the cells with the letters order for the column significance\r\n\r\n.total-row                - Layout of the cells with the total rows captions\r\n.total-col                - Layout of the cells with the total columns captions\r\n.total-edge               - Layout of the cells with the total edges captions\r\n.total-quest              - Layout of the cells with the total questions captions\r\n\r\n.number                   - Layout of numbers\r\n\r\nStyleguide 2.1.3.\r\n*/", "");
                // Trimming removes the blank space left at the start or end once a header has been
                // stripped.
                sDefinition = sDefinition.Trim();

                // TabStyleId is written straight from the reader, while the root class name and
                // definition go through Query.FormatString before being placed inside quotes.
                transaction.Add("UPDATE AV_TabStyles SET RootClassName='" + Query.FormatString(sRootClassName) + "',Definition='" + Query.FormatString(sDefinition) + "' WHERE TabStyleId="+r["TabStyleId"]);
            }
            r.Close();
            q.Execute(transaction);

            // Count the default tab styles
            sSql = "SELECT Count(TabStyleId) As RecordCount FROM AV_TabStyles WHERE DefaultV6<> 0 AND Version>=300 AND isDeleted=0"; 
            // Counts live version-3 styles flagged as default; any non-zero DefaultV6 counts as
            // set, matching the -1 written at the end.
            r = q.GetReader(sSql);
            if (r == null)
                return;

            iTabStyleCount = 0;
            if (r.Read())
                iTabStyleCount = (int)r["RecordCount"];
            r.Close();

            // If there is no default then update it
            if (iTabStyleCount != 0)
                return;

            // Falls back to the lowest TabStyleId among live version-3 styles with ApplyTo 4, the
            // same criteria the inserted default row meets.
            sSql = "SELECT TOP 1 TabStyleId  FROM AV_TabStyles WHERE Version >= 300 and ApplyTo = 4 and isDeleted = 0 order by TabStyleId;";
            r = q.GetReader(sSql);
            if (r == null)
                return;

            // If no row qualifies, iTabStyleId stays 0 and the update below targets TabStyleId 0.
            int iTabStyleId = 0;
            if (r.Read())
                iTabStyleId = (int)r["TabStyleId"];
            r.Close();
            // update default flag for VISTA
            sSql = "UPDATE AV_TabStyles SET DefaultV6=-1 WHERE TabStyleId = " + iTabStyleId;
            // Sets the flag to -1 on that single row only.
            q.Execute(sSql);
        }

        /// <summary>
        /// Builds a class name by keeping only ASCII letters, digits, underscores and hyphens from
        /// the name, then lower-casing it; "My Style #2" becomes "mystyle2", and a name with none
        /// of these characters yields an empty string.
        /// </summary>
        private static String GetRootClassName(String name)
        {
            string sResult = string.Empty;

            // The pattern matches one character at a time, so each match holds exactly one capture
            // and the loops append the kept characters in their original order.
            Regex ex = new Regex(@"([a-zA-Z0-9_-])");
            foreach (Match elementMatch in ex.Matches(name))
                foreach (Capture elementCapture in elementMatch.Captures)
                    sResult += elementCapture.Value;

            // Lower-casing after filtering means "ABC" and "abc" give the same root class, which
            // is the name later stripped from the definition's selector.
            return sResult.ToLower().Trim();
        }

        #endregion

        #region Update AV_TableTasks table

        /// <summary>
        /// Upgrade the tasks structure and data to match the V5.
        /// </summary>
        private void UpgradeTasks()
        {
            // The order is required: the structure step adds the Periodicity column that the data
            // step fills, and the data step still reads StartHour, EveryType and EveryValue, which
            // it drops only once the conversion has run.
            UpdateStructTableTasks();
            UpdateDataTableTasks();
            DeprecateInsecureTasks();
        }

        /// <summary>
        /// This method update the strucutre of the AV_Tasks table
        /// </summary>
        private void UpdateStructTableTasks()
        {
            WriteInLogFile("Add or update the AV_Tasks table");
            // Removals and additions are only registered on the updater; the database is not
            // changed until Update is called.
            TableUpdater tasksUpdater = new TableUpdater("AV_Tasks", "");

            // Remove old fields
            tasksUpdater.RemoveField("FolderId");
            tasksUpdater.RemoveField("FolderContentId");
            tasksUpdater.RemoveField("PID");

            // Add the new fields
            tasksUpdater.AddField(new FieldUpdater("Periodicity", FieldUpdater.eFieldType.Memo, String.Empty));
            // The new columns get defaults: empty text for Periodicity and 0 for NextExecution,
            // IsRunning and InversionType.
            tasksUpdater.AddField(new FieldUpdater("NextExecution", FieldUpdater.eFieldType.Double, 0));
            tasksUpdater.AddField(new FieldUpdater("IsRunning", FieldUpdater.eFieldType.Boolean, 0));
            FieldUpdater inversionTypeField = new FieldUpdater("InversionType", FieldUpdater.eFieldType.Long, 0);
            // The handler is attached before the field is registered, so it is in place when the
            // updater raises OnAdd for this column.
            inversionTypeField.OnAdd += new FieldAdded(inversionTypeField_OnAdd);
            tasksUpdater.AddField(inversionTypeField);

            tasksUpdater.AddDbObjectFields();

            tasksUpdater.Update();
        }

        /// <summary>
        /// Runs after the InversionType column has been added to AV_Tasks: marks every survey as
        /// inverted, then derives each task's inversion type from the switches in its Parameters
        /// text.
        /// </summary>
        void inversionTypeField_OnAdd(FieldUpdater addedField)
        {
            WriteInLogFile("After the 'IncrementalType' field addition, flag all surveys as inverted by default to maintain the back-compatibility before the 6.0.2");
            Query q = QueryFactory.GetQuery();

            // So even if the setup contains the new "IsInverted" field, the inversion will still be disabled until the tasks are manually executed
            q.Execute("UPDATE AV_Surveys SET IsInverted=-1");

            WriteInLogFile("After the 'IncrementalType' field addition, update it according to the 'Parameters' information");
            // Enum values are written as invariant-culture integers; a task whose Parameters
            // contain "/partialinvert" gets PartialInversion.
            string sql = "UPDATE AV_Tasks SET InversionType=" + ((int)SyvonixProcess.eInversionType.PartialInversion).ToString(CultureInfo.InvariantCulture) + " WHERE Parameters Like '%/partialinvert%'";
            q.Execute(sql);
            sql = "UPDATE AV_Tasks SET InversionType=" + ((int)SyvonixProcess.eInversionType.IntegrityVerificationAndInversion).ToString(CultureInfo.InvariantCulture) + " WHERE Parameters Like '%/verifyinvert%'";
            q.Execute(sql);
            // The three updates run in this order, so Parameters holding more than one switch keep
            // the type of the last matching statement; tasks with none keep the default 0.
            sql = "UPDATE AV_Tasks SET InversionType=" + ((int)SyvonixProcess.eInversionType.Inversion).ToString(CultureInfo.InvariantCulture) + " WHERE Parameters Like '%/invert%'";
            q.Execute(sql);
        }

        /// <summary>
        /// This method update the data of the AV_Tasks table
        /// </summary>
        private void UpdateDataTableTasks()
        {
            WriteInLogFile("Update data of the AV_Tasks table");
            Query q = QueryFactory.GetQuery();
            String sSql;

            // Remove the report tasks that have no more sense
            sSql = "DELETE FROM AV_Tasks WHERE Type=" + ((int)eTaskType.Report).ToString() + " or Type =" + ((int)eTaskType.ReportV3).ToString() + " or Type = " + ((int)eTaskType.ReportV4).ToString();
            // Report tasks of the three listed types are deleted before conversion, so they never
            // receive a Periodicity value.
            q.Execute(sSql);

            // Reads the old scheduling columns that the conversion below replaces.
            sSql = "SELECT TaskId, StartHour, EveryType, EveryValue FROM AV_Tasks";
            QueryTransaction transaction = new QueryTransaction();

            System.Data.IDataReader r = q.GetReader(sSql);
            if (r != null)
            {
                while (r.Read())
                {
                    // A fresh periodicity object per row, so values from one task never carry over
                    // to the next.
                    ITaskPeriodicity task = TasksFactory.GetTaskPeriodicity();

                    // StartHour holds a time of day as a fraction of a day, for example 0.75 for
                    // 18:00.
                    double dStartHour = (double)r["StartHour"];
                    // Values within 0.1 of zero, under about 2 hours 24 minutes, leave Hour and
                    // Minute at the object's initial values.
                    if (Math.Abs(dStartHour) > 0.1)
                    {
                        // Adding the fraction to a whole day number gives a DateTime whose Hour
                        // and Minute come from the fraction alone; 0.75 yields Hour 18 and Minute
                        // 0 whatever day is used.
                        DateTime dt = DateTime.FromOADate(Convert.ToInt32(Math.Abs(DateTime.Now.ToOADate())) + dStartHour);
                        task.Hour = dt.Hour;
                        task.Minute = dt.Minute;
                    }

                    // EveryType is cast straight to the frequency enum, and the meaning of
                    // EveryValue depends on the result.
                    task.Frequence = (eTaskFrequence)((int)r["EveryType"]);
                    int iValue = (int)r["EveryValue"];
                    switch (task.Frequence)
                    {
                        // For hourly tasks EveryValue counts minutes and overwrites the Hour and
                        // Minute taken from StartHour; 90 gives Hour 1 and Minute 30.
                        case eTaskFrequence.Hour:
                            task.Hour = iValue / 60;
                            task.Minute = iValue % 60;
                            break;
                        // Day and week frequencies store EveryValue as is; any other frequency
                        // keeps only the time taken from StartHour.
                        case eTaskFrequence.Day:
                            task.Day = iValue;
                            break;
                        case eTaskFrequence.Week:
                            task.WeekDay = iValue;
                            break;
                    }

                    // The periodicity is saved as XML text in the Periodicity column, escaped with
                    // Query.FormatString.
                    transaction.Add("UPDATE AV_TASKS SET Periodicity='" + Query.FormatString(task.ToXml()) + "' WHERE TaskId=" + r["TaskId"]);
                }
                r.Close();

                // The old columns are dropped only when at least one task was converted, so an
                // empty AV_Tasks table keeps StartHour, EveryType and EveryValue.
                if (transaction.Count > 0)
                {
                    q.Execute(transaction);

                    // A separate TableUpdater is needed here because the structure step's updater
                    // has already applied its changes.
                    TableUpdater tasksUpdater = new TableUpdater("AV_Tasks", "");
                    tasksUpdater.RemoveField("StartHour");
                    tasksUpdater.RemoveField("EveryType");
                    tasksUpdater.RemoveField("EveryValue");
                    tasksUpdater.Update();
                }
            }
        }

        /// <summary>
        /// This method delete the tasks that have a dangerous type
        /// </summary>
        private void DeprecateInsecureTasks()
        {
            WriteInLogFile("Deprecate obsolete and non-secure tasks");
            // Removes every task of the Publish type, whatever its other settings.
            string sSql = "DELETE FROM AV_Tasks WHERE Type=" + ((int)eTaskType.Publish).ToString();
            QueryFactory.GetQuery().Execute(sSql);
        }

        #endregion

        #region Update Translations Labels

        /// <summary>
        /// Update all the language translations in range fromVersion (included) toVersion (included)
        /// according to the 'Setup/Translations' files
        /// </summary>
        /// <param name="fromVersion"></param>
        /// <param name="toVersion"></param>
        private void UpdateTranslations(int fromVersion, int toVersion)
        {
            WriteInLogFile("Update translations from " + fromVersion.ToString() + " to " + toVersion.ToString());
            // The setup path is joined directly to "Translations\", so the configured path must
            // end with a separator.
            string[] files = Directory.GetFiles(AppSettings.GetInstance()[AppSettings.eKey.SETUP_FILE_PATH] + @"Translations\");
            // Only names such as "0600_Translations.txt" qualify: exactly four digits, an
            // underscore and the fixed suffix, matched case-sensitively.
            Regex reg = new Regex(@"^(\d{4})_Translations\.txt$");
            foreach (string file in files)
            {
                FileInfo infos = new FileInfo(file);
                if (reg.IsMatch(infos.Name))
                {
                    Match m = reg.Match(infos.Name);
                    if (m.Groups.Count >= 2)
                    {
                        // The four digits parse as a decimal integer, so "0600" gives 600; with
                        // fromVersion 500 and toVersion 600 the file is applied, since both bounds
                        // are inclusive.
                        int version = Convert.ToInt32(m.Groups[1].Value);
                        if (version >= fromVersion && version <= toVersion)
                            UpdateTranslationsUsingFile(file, version);
                    }
                }
            }

            // Translations are reloaded once, after every matching file has been written to the
            // database.
            AppContext.ReloadTranslations();
        }

        /// <summary>
        /// Update the translations in DB using the file paramater of the specified version
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="version"></param>
        private void UpdateTranslationsUsingFile(string filePath, int version)
        {
            // A file missing by the time it is processed is skipped without a log entry.
            if (!File.Exists(filePath))
                return;
            WriteEvent("Update translations using the file '" + filePath + "'", EventLogEntryType.Information);
            ILanguageCollection languages = LanguageFactory.GetEntireLanguageCollection();
            // Maps each language id, as an invariant-culture string, to a Translation for that
            // language; file lines are matched against these keys, and a repeated id keeps its
            // first entry.
            Hashtable ht = new Hashtable();
            foreach (ILanguage lang in languages)
                if (!ht.ContainsKey(lang.Id.ToString(CultureInfo.InvariantCulture)))
                    ht.Add(lang.Id.ToString(CultureInfo.InvariantCulture), new Translation(lang.Id));

            StreamReader reader = new StreamReader(filePath);
            string line = reader.ReadLine();
            QueryTransaction transaction = new QueryTransaction();
            // Reading stops at the end of the file or at the first empty line, so any lines after
            // a blank line are ignored.
            while (!String.IsNullOrEmpty(line))
            {
                // For example, "Title\t2\t5\tHello" gives key Title, language 2, group 5 and
                // caption Hello.
                string[] data = line.Split('\t'); // 0 => Translation id, 1 => Language id, 2 => Group id, 3 => Caption 
                int groupId;
                // Lines with a different field count, an unknown language id or a non-numeric
                // group id are skipped silently.
                if (data.Length == 4 && ht.ContainsKey(data[1]) && int.TryParse(data[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out groupId))
                {
                    Translation t = (Translation)ht[data[1]];
                    // A key absent for that language is inserted with this file's version,
                    // IsCustomized 0 and PlugInId 0; an existing key only gets its caption
                    // replaced, and only where IsCustomized is 0, so user-edited captions are
                    // kept.
                    if (!t.ContainsKey(data[0])) // Insert
                        transaction.Add(string.Format(
@"INSERT INTO AV_Translation ([TranslationKey], [LanguageId], [TranslationGroupId], [TranslationCaption], [TranslationVersion], [IsCustomized], [PlugInId]) VALUES ('{0}', {1}, {2}, '{3}', {4}, 0, 0);",
                            Query.FormatString(data[0]),
                            data[1],
                            groupId.ToString(CultureInfo.InvariantCulture),
                            Query.FormatString(data[3]),
                            version));
                    else // Update
                        transaction.Add(string.Format(
@"UPDATE AV_Translation set [TranslationCaption]='{0}' WHERE ([TranslationKey]='{1}' AND [LanguageId]={2} AND [IsCustomized]=0);",
                            Query.FormatString(data[3]),
                            Query.FormatString(data[0]),
                            data[1]));
                }
                line = reader.ReadLine();
            }
            reader.Close();
            // All inserts and updates from the file run as one batch, and only when at least one
            // line qualified.
            if (transaction.Count > 0)
                QueryFactory.GetQuery().Execute(transaction);
        }
        #endregion
    }
}
