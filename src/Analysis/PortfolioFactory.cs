#region usings

using SyvonixCommon;

#endregion

namespace Analysis.UserData
{
    /// <summary>
    /// Options of the loading of a portfolio item.
    /// </summary>
    public interface IPortfolioItemLoadingOptions
    {
    }

    /// <summary>
    /// Creates the objects of the portfolios.
    /// </summary>
    public static class PortfolioFactory
    {
        private class PortfolioItemLoadingOptions : IPortfolioItemLoadingOptions, IXMLTransformable
        {
            public string ToXml()
            {
                return "<LoadingOptions />";
            }
        }

        /// <summary>
        /// The default loading options.
        /// </summary>
        public static IPortfolioItemLoadingOptions GetPortfolioItemLoadingOptions()
        {
            return new PortfolioItemLoadingOptions();
        }
    }
}
