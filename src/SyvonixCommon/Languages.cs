#region usings

using System.Collections;
using System.Collections.Generic;
using System.Data;

using SyvonixDAL;

#endregion

namespace SyvonixCommon
{
    /// <summary>
    /// A language of the application.
    /// </summary>
    public interface ILanguage
    {
        int Id { get; }
    }

    /// <summary>
    /// The languages of the application.
    /// </summary>
    public interface ILanguageCollection : IEnumerable
    {
    }

    /// <summary>
    /// Reads the languages from the AV_Language table.
    /// </summary>
    public static class LanguageFactory
    {
        #region Nested types

        private class Language : ILanguage
        {
            public int Id { get; set; }
        }

        private class LanguageCollection : List<ILanguage>, ILanguageCollection
        {
        }

        #endregion

        /// <summary>
        /// Every language of the AV_Language table.
        /// </summary>
        public static ILanguageCollection GetEntireLanguageCollection()
        {
            LanguageCollection languages = new LanguageCollection();
            IDataReader reader = QueryFactory.GetQuery().GetReader("SELECT LanguageId FROM AV_Language");
            if (reader == null)
            {
                return languages;
            }
            while (reader.Read())
            {
                languages.Add(new Language { Id = Converter.ToInt(reader["LanguageId"]) });
            }
            reader.Close();
            return languages;
        }
    }

    /// <summary>
    /// The translation keys of one language, read from the AV_Translation table.
    /// </summary>
    public class Translation
    {
        private readonly Hashtable _mKeys = new Hashtable();

        public Translation(int languageId)
        {
            IDataReader reader = QueryFactory.GetQuery().GetReader("SELECT TranslationKey FROM AV_Translation WHERE LanguageId=@p0", languageId);
            if (reader == null)
            {
                return;
            }
            while (reader.Read())
            {
                _mKeys[reader["TranslationKey"].ToString()] = true;
            }
            reader.Close();
        }

        /// <summary>
        /// Whether the language has a translation for the key.
        /// </summary>
        public bool ContainsKey(string key)
        {
            return _mKeys.ContainsKey(key);
        }
    }
}
