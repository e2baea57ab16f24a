namespace SyvonixAPI.Common
{
    /// <summary>
    /// A published link to a portfolio.
    /// </summary>
    public class PortfolioLink
    {
        /// <summary>
        /// Visibility of an entity of the link (AV_PortfolioLinks_VisibleEntities.Visibility).
        /// </summary>
        public enum eVisibility
        {
            Default = 0
        }

        /// <summary>
        /// How the entities of the link are selected (AV_PortfolioLinks_VisibleEntities.SelectionMode).
        /// </summary>
        public enum eSelectionMode
        {
            AtLeastOneItem = 1
        }
    }

    /// <summary>
    /// A theme of the portfolio links.
    /// </summary>
    public class PortfolioLinkTheme
    {
        /// <summary>
        /// Versions of the theme definitions (AV_PortfolioLinks_Themes.Version).
        /// </summary>
        public enum eVersion
        {
            _100 = 100
        }
    }
}
