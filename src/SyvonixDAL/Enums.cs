namespace SyvonixDAL
{
    /// <summary>
    /// Engines that draw a chart template (AV_ChartTemplates.SourceEngine).
    /// </summary>
    public enum SourceEngine
    {
        HtmlJavascript = 1
    }

    /// <summary>
    /// Origins of a chart template (AV_ChartTemplates.Source).
    /// </summary>
    public enum SourceType
    {
        Standard = 0
    }

    /// <summary>
    /// What a chart template applies to (AV_ChartTemplates.ApplyTo).
    /// </summary>
    public enum ApplyToRestriction
    {
        ReportSeriesCollection = 2
    }

    /// <summary>
    /// Whom an object is shared with (AV_Users_Sharing.ContactType).
    /// </summary>
    public enum ContactType
    {
        EveryOne = 0
    }
}
