namespace SyvonixSurvey
{
    /// <summary>
    /// Where the data of a survey is stored.
    /// </summary>
    public class DataStorage
    {
        /// <summary>
        /// Types of storage (AV_Surveys.DataStorage).
        /// </summary>
        public enum eDataStorageType
        {
            ConnectionInIdFile = 1,
            ConnectionInInstallDirectory = 2
        }
    }
}
