#region usings

using System;
using System.Collections;
using System.IO;
using System.Reflection;

#endregion

namespace SyvonixCommon
{
    /// <summary>
    /// What the running application knows of itself: its version, its build date and the
    /// translations of each language.
    /// </summary>
    public static class AppContext
    {
        #region Fields

        private static Hashtable _sTranslations = new Hashtable();

        #endregion

        #region Properties

        /// <summary>
        /// Version of the application assembly.
        /// </summary>
        public static Version ApplicationVersion
        {
            get { return Assembly.GetExecutingAssembly().GetName().Version; }
        }

        /// <summary>
        /// Date of the build, the time the application assembly was written.
        /// </summary>
        public static DateTime ApplicationDate
        {
            get { return File.GetLastWriteTime(Assembly.GetExecutingAssembly().Location); }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reloads the translations of every language from the database.
        /// </summary>
        public static void ReloadTranslations()
        {
            Hashtable translations = new Hashtable();
            foreach (ILanguage language in LanguageFactory.GetEntireLanguageCollection())
            {
                translations[language.Id] = new Translation(language.Id);
            }
            _sTranslations = translations;
        }

        #endregion
    }
}
