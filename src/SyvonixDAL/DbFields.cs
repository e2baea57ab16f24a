#region usings

using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

using SyvonixCommon;

#endregion

namespace SyvonixDAL
{
    /// <summary>
    /// A column of a table and the value it is given.
    /// </summary>
    public class DbField
    {
        private object _mValue;

        public DbField(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public bool IsAutoIncrement { get; set; }

        /// <summary>
        /// Whether a value was given; a field without one is left to the column's default.
        /// </summary>
        public bool HasValue { get; private set; }

        public object Value
        {
            get { return _mValue; }
            set
            {
                _mValue = value;
                HasValue = true;
            }
        }

        internal DbField Copy()
        {
            return (DbField)MemberwiseClone();
        }
    }

    /// <summary>
    /// The fields of a table, by column name.
    /// </summary>
    public interface IDbFieldCollection : IEnumerable
    {
        DbField this[string name] { get; }
    }

    /// <summary>
    /// The fields of a table, in the table's column order.
    /// </summary>
    internal class DbFieldCollection : List<DbField>, IDbFieldCollection, ICloneable<IDbFieldCollection>
    {
        /// <summary>
        /// The field of the column, or null when the table has no such column.
        /// </summary>
        public DbField this[string name]
        {
            get { return Find(field => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>
        /// A deep copy: a value set on the copy leaves this collection as it is.
        /// </summary>
        public IDbFieldCollection Clone()
        {
            DbFieldCollection clone = new DbFieldCollection();
            foreach (DbField field in this)
            {
                clone.Add(field.Copy());
            }
            return clone;
        }
    }

    /// <summary>
    /// Creates field collections.
    /// </summary>
    public static class DbObjectFactory
    {
        /// <summary>
        /// The fields of the columns of a schema table (see Query.GetSchemaTable).
        /// </summary>
        public static IDbFieldCollection GetDbFieldCollection(DataTable schema)
        {
            DbFieldCollection fields = new DbFieldCollection();
            foreach (DataRow column in schema.Rows)
            {
                fields.Add(new DbField(column["ColumnName"].ToString()) { IsAutoIncrement = true.Equals(column["IsAutoIncrement"]) });
            }
            return fields;
        }
    }
}
