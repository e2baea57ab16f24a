#region usings

using System.Collections;
using System.Collections.Specialized;
using System.Net;

using SyvonixCommon;

#endregion

namespace SyvonixExchange
{
    /// <summary>
    /// The services of the application that can be called remotely.
    /// </summary>
    public enum eRemoteService
    {
        Web
    }

    /// <summary>
    /// Calls a method of a remote service.
    /// </summary>
    public interface IRemoteCall
    {
        string Call(string method, HashList parameters);
    }

    /// <summary>
    /// Creates the remote calls.
    /// </summary>
    public static class RemoteFactory
    {
        /// <summary>
        /// Calls the web site whose address Syvonix.config holds, with an HTTP POST of the method
        /// and its parameters.
        /// </summary>
        private class WebRemoteCall : IRemoteCall
        {
            public string Call(string method, HashList parameters)
            {
                NameValueCollection values = new NameValueCollection();
                values.Add("method", method);
                foreach (DictionaryEntry parameter in parameters)
                {
                    values.Add(parameter.Key.ToString(), parameter.Value.ToString());
                }
                using (WebClient client = new WebClient())
                {
                    byte[] response = client.UploadValues(AppSettings.GetInstance()[AppSettings.eKey.WebSiteUrl], values);
                    return client.Encoding.GetString(response);
                }
            }
        }

        /// <summary>
        /// The remote call of the service.
        /// </summary>
        public static IRemoteCall GetRemoteCall(eRemoteService service)
        {
            return new WebRemoteCall();
        }
    }
}
