#region usings

using SyvonixDAL;

#endregion

namespace SyvonixUsers
{
    /// <summary>
    /// A right of the AV_Rights table.
    /// </summary>
    public class Right
    {
        /// <summary>
        /// Types of the objects that a right covers.
        /// </summary>
        public enum eType
        {
            PortfolioLinksThemes = 22
        }

        private readonly DbObjectComposite _mDbObject;

        public Right(DbObjectComposite dbObject)
        {
            _mDbObject = dbObject;
        }

        /// <summary>
        /// Writes the right back to AV_Rights.
        /// </summary>
        public bool Save()
        {
            return _mDbObject.Save();
        }
    }
}
