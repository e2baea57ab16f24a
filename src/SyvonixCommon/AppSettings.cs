#region usings

using System;
using System.IO;
using System.Xml;

#endregion

namespace SyvonixCommon
{
    /// <summary>
    /// Settings of the installation, read from the Syvonix.config file beside the program
    /// (a plain XML file of key/value pairs).
    /// </summary>
    public class AppSettings
    {
        #region Keys

        /// <summary>
        /// Keys of the Syvonix.config file.
        /// </summary>
        public enum eKey
        {
            ConnectionString,
            ProviderName,
            ReportConnectionString,
            SETUP_FILE_PATH,
            ServerPath,
            IsFreshInstallation,
            ServerDataPath,
            MapPath,
            SurveysPath,
            WebSiteUrl
        }

        #endregion

        #region Fields

        private static AppSettings _sInstance;
        private readonly XmlDocument _mDocument = new XmlDocument();

        #endregion

        #region Constructors

        private AppSettings()
        {
            _mDocument.Load(GetSyvonixConfigPath());
        }

        /// <summary>
        /// Returns the shared settings, read from the file on first use.
        /// </summary>
        public static AppSettings GetInstance()
        {
            return _sInstance ?? (_sInstance = new AppSettings());
        }

        #endregion

        #region Methods

        /// <summary>
        /// Full path of the Syvonix.config file.
        /// </summary>
        public static string GetSyvonixConfigPath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Syvonix.config");
        }

        /// <summary>
        /// Value of a key; an absent key reads as an empty string.
        /// </summary>
        public string this[eKey key]
        {
            get
            {
                XmlElement element = FindKey(key);
                return element == null ? string.Empty : element.GetAttribute("value");
            }
            set
            {
                XmlElement element = FindKey(key);
                if (element == null)
                {
                    element = _mDocument.CreateElement("add");
                    element.SetAttribute("key", GetKeyName(key));
                    _mDocument.DocumentElement["appSettings"].AppendChild(element);
                }
                element.SetAttribute("value", value);
            }
        }

        /// <summary>
        /// Writes the settings back to the file.
        /// </summary>
        public void Save()
        {
            _mDocument.Save(GetSyvonixConfigPath());
        }

        private XmlElement FindKey(eKey key)
        {
            return (XmlElement)_mDocument.SelectSingleNode("/configuration/appSettings/add[@key='" + GetKeyName(key) + "']");
        }

        /// <summary>
        /// MapPath is stored under the name InstallDir.
        /// </summary>
        private static string GetKeyName(eKey key)
        {
            return key == eKey.MapPath ? "InstallDir" : key.ToString();
        }

        #endregion
    }
}
