namespace SyvonixAnalysis.Common
{
    /// <summary>
    /// Who owns a setting.
    /// </summary>
    public enum eSettingsOwnerType
    {
        Application = 0
    }
}
