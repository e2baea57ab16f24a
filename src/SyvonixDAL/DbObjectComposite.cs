#region usings

using System.Collections.Generic;
using System.Data;

using SyvonixCommon;

#endregion

namespace SyvonixDAL
{
    /// <summary>
    /// A row of a table with an identity column and a name column, saved with parameters.
    /// </summary>
    public class DbObjectComposite
    {
        #region Fields

        private readonly string _mTable;
        private readonly string _mIdField;
        private readonly string _mNameField;
        private readonly DbFieldCollection _mFields;

        #endregion

        #region Constructors

        /// <summary>
        /// A new row of the table.
        /// </summary>
        public DbObjectComposite(string table, string idField, string nameField)
            : this(table, idField, nameField, QueryFactory.GetQuery().GetSchemaTable(table), null)
        {
        }

        /// <summary>
        /// The row that the reader stands on, with the columns of the schema table.
        /// </summary>
        public DbObjectComposite(string table, string idField, string nameField, DataTable schema, IDataReader row)
        {
            _mTable = table;
            _mIdField = idField;
            _mNameField = nameField;
            _mFields = (DbFieldCollection)DbObjectFactory.GetDbFieldCollection(schema);
            if (row == null)
            {
                return;
            }
            foreach (DbField field in _mFields)
            {
                field.Value = row[field.Name];
            }
        }

        #endregion

        #region Properties

        public string Name
        {
            get { return this[_mNameField].Value == null ? string.Empty : this[_mNameField].Value.ToString(); }
            set { this[_mNameField].Value = value; }
        }

        /// <summary>
        /// The identity of the row; 0 until a new row is saved.
        /// </summary>
        public int Id
        {
            get { return Converter.ToInt(this[_mIdField].Value); }
        }

        public DbField this[string name]
        {
            get { return _mFields[name]; }
        }

        #endregion

        #region Methods

        public bool ContainsField(string name)
        {
            return _mFields[name] != null;
        }

        /// <summary>
        /// Inserts a new row and reads back its Id, or updates the row of that Id.
        /// </summary>
        public bool Save()
        {
            List<string> names = new List<string>();
            List<object> values = new List<object>();
            foreach (DbField field in _mFields)
            {
                if (field.HasValue && !field.IsAutoIncrement && field != this[_mIdField])
                {
                    names.Add("[" + field.Name + "]");
                    values.Add(field.Value);
                }
            }

            Query query = QueryFactory.GetQuery();
            if (Id == 0)
            {
                List<string> parameters = new List<string>();
                for (int i = 0; i < values.Count; i++)
                {
                    parameters.Add("@p" + i);
                }
                int identity = 0;
                if (!query.Execute("INSERT INTO [" + _mTable + "] (" + string.Join(", ", names.ToArray()) + ") VALUES (" + string.Join(", ", parameters.ToArray()) + ")", ref identity, values.ToArray()))
                {
                    return false;
                }
                this[_mIdField].Value = identity;
                return true;
            }

            for (int i = 0; i < names.Count; i++)
            {
                names[i] += "=@p" + i;
            }
            values.Add(Id);
            return query.Execute("UPDATE [" + _mTable + "] SET " + string.Join(", ", names.ToArray()) + " WHERE [" + _mIdField + "]=@p" + names.Count, values.ToArray());
        }

        #endregion
    }
}
