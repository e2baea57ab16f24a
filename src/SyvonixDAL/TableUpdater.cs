#region usings

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

#endregion

namespace SyvonixDAL
{
    /// <summary>
    /// Raised when a field was added to its table.
    /// </summary>
    public delegate void FieldAdded(FieldUpdater addedField);

    /// <summary>
    /// A column that a TableUpdater adds to its table when it is missing.
    /// </summary>
    public class FieldUpdater
    {
        #region Types

        public enum eFieldType
        {
            Text,
            Memo,
            Long,
            Boolean,
            Double,
            DateTimeOffset
        }

        #endregion

        #region Fields

        private readonly int _mSize = 255;
        private readonly bool _mHasDefault = true;
        private readonly object _mDefaultValue;
        private readonly Hashtable _mValueToRowFilter = new Hashtable();

        #endregion

        #region Constructors

        public FieldUpdater(string name, eFieldType type, object defaultValue)
        {
            Name = name;
            Type = type;
            _mDefaultValue = defaultValue;
        }

        public FieldUpdater(string name, eFieldType type, int size, object defaultValue)
            : this(name, type, defaultValue)
        {
            _mSize = size;
        }

        /// <summary>
        /// For Text the number is the length and the column has no default (old rows hold NULL);
        /// for the other types it is the default.
        /// </summary>
        public FieldUpdater(string name, eFieldType type, int sizeOrDefault)
            : this(name, type, (object)sizeOrDefault)
        {
            if (type == eFieldType.Text)
            {
                _mSize = sizeOrDefault;
                _mHasDefault = false;
            }
        }

        /// <summary>
        /// A column without default whose values are set, when it is added, on the rows that
        /// each value's filter (a WHERE condition) selects.
        /// </summary>
        public FieldUpdater(string name, eFieldType type, Hashtable valueToRowFilter, bool setValuesOnAdd)
            : this(name, type, null)
        {
            _mHasDefault = false;
            if (setValuesOnAdd)
            {
                _mValueToRowFilter = valueToRowFilter;
            }
        }

        #endregion

        #region Properties and events

        public string Name { get; private set; }

        public eFieldType Type { get; private set; }

        /// <summary>
        /// Raised only when Update really adds the column.
        /// </summary>
        public event FieldAdded OnAdd;

        #endregion

        #region Methods

        /// <summary>
        /// The statements that add the column and give the existing rows their values.
        /// </summary>
        internal QueryTransaction GetAddQueries(string table)
        {
            QueryTransaction queries = new QueryTransaction();
            string add = "ALTER TABLE [" + table + "] ADD [" + Name + "] " + GetSqlType() + " NULL";
            if (_mHasDefault)
            {
                string value = GetSqlDefault();
                queries.Add(add + " DEFAULT (" + value + ")");
                queries.Add("UPDATE [" + table + "] SET [" + Name + "]=" + value);
            }
            else
            {
                queries.Add(add);
            }
            foreach (DictionaryEntry entry in _mValueToRowFilter)
            {
                queries.Add("UPDATE [" + table + "] SET [" + Name + "]=" + Query.FormatValue(entry.Key) + " WHERE " + entry.Value);
            }
            return queries;
        }

        internal void RaiseOnAdd()
        {
            if (OnAdd != null)
            {
                OnAdd(this);
            }
        }

        private string GetSqlType()
        {
            switch (Type)
            {
                case eFieldType.Text:
                    return "nvarchar(" + _mSize.ToString(CultureInfo.InvariantCulture) + ")";
                case eFieldType.Memo:
                    return "ntext";
                case eFieldType.Long:
                    return "int";
                case eFieldType.Boolean:
                    return "bit";
                case eFieldType.Double:
                    return "float";
                default:
                    return "datetimeoffset";
            }
        }

        /// <summary>
        /// The default as SQL; a number given to a DateTimeOffset column is an OLE Automation date.
        /// </summary>
        private string GetSqlDefault()
        {
            if (Type == eFieldType.DateTimeOffset && !(_mDefaultValue is string))
            {
                DateTimeOffset date = new DateTimeOffset(DateTime.FromOADate(Convert.ToDouble(_mDefaultValue, CultureInfo.InvariantCulture)), TimeSpan.Zero);
                return Query.FormatValue(date.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
            }
            return Query.FormatValue(_mDefaultValue);
        }

        #endregion
    }

    /// <summary>
    /// Brings a table's columns up to date: adds the missing fields, drops the removed ones and
    /// leaves the columns already there alone.
    /// </summary>
    public class TableUpdater
    {
        #region Fields

        private readonly string _mTable;
        private readonly string _mConnectionString;
        private readonly List<FieldUpdater> _mAddedFields = new List<FieldUpdater>();
        private readonly List<string> _mRemovedFields = new List<string>();

        #endregion

        #region Constructors

        public TableUpdater(string table)
            : this(table, string.Empty)
        {
        }

        /// <summary>
        /// A table of the database of the connection string; an empty string is the main database.
        /// </summary>
        public TableUpdater(string table, string connectionString)
        {
            _mTable = table;
            _mConnectionString = connectionString;
        }

        #endregion

        #region Methods

        public void AddField(FieldUpdater field)
        {
            _mAddedFields.Add(field);
        }

        public void RemoveField(string name)
        {
            _mRemovedFields.Add(name);
        }

        /// <summary>
        /// Adds the common columns of the database objects.
        /// </summary>
        public void AddDbObjectFields()
        {
            AddField(new FieldUpdater("UserId", FieldUpdater.eFieldType.Long, 0));
            AddField(new FieldUpdater("CreationDate", FieldUpdater.eFieldType.Double, 0));
            AddField(new FieldUpdater("UpdatedBy", FieldUpdater.eFieldType.Long, 0));
            AddField(new FieldUpdater("UpdateDate", FieldUpdater.eFieldType.Double, 0));
            AddField(new FieldUpdater("DeletedBy", FieldUpdater.eFieldType.Long, 0));
            AddField(new FieldUpdater("DeletionDate", FieldUpdater.eFieldType.Double, 0));
            AddField(new FieldUpdater("isDeleted", FieldUpdater.eFieldType.Boolean, 0));
        }

        /// <summary>
        /// Drops each removed field that exists, then adds each missing field.
        /// </summary>
        public void Update()
        {
            Query query = QueryFactory.GetQuery(_mConnectionString);
            DataTable schema = query.GetSchemaTable(_mTable);
            if (schema == null)
            {
                return;
            }
            List<string> columns = new List<string>();
            foreach (DataRow column in schema.Rows)
            {
                columns.Add(column["ColumnName"].ToString().ToLowerInvariant());
            }

            foreach (string name in _mRemovedFields)
            {
                if (columns.Contains(name.ToLowerInvariant()))
                {
                    query.Execute("ALTER TABLE [" + _mTable + "] DROP COLUMN [" + name + "]");
                }
            }

            foreach (FieldUpdater field in _mAddedFields)
            {
                if (!columns.Contains(field.Name.ToLowerInvariant()) && query.Execute(field.GetAddQueries(_mTable)))
                {
                    columns.Add(field.Name.ToLowerInvariant());
                    field.RaiseOnAdd();
                }
            }
        }

        #endregion
    }
}
