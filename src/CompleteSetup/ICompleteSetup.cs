namespace ValneTec.CompleteSetup
{
    /// <summary>
    /// Checks and upgrades the database on start, sets up a fresh installation and adds the
    /// example survey.
    /// </summary>
    public interface ICompleteSetup
    {
        bool IsCompleteSetup { get; }
        bool IsDatabaseUpdated { get; }

        event TraceHandler OnTrace;
        event WriteInLogFileHandler OnWriteInLogFile;

        void Verify();
        void AddExampleSurvey();
        void GenerateExampleSurveyStructure();
    }
}
