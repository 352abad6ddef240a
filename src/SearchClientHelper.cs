using Elasticsearch.Net;
using Microsoft.Win32;
using System;
using System.Globalization;
using System.Net;

namespace ElleLix.Search.Client
{
    /// <summary>
    /// Builds the search service address from the machine settings, always on the default port.
    /// </summary>
    static public class SearchClientHelper
    {
        const String DefaultHost = "127.0.0.1";
        const String DefaultPort = "32570";
        const String RegistryKeyPath = @"SOFTWARE\ElleLix\Historian\Setup";
        const String RegistryObjectName = "SearchServiceHost";
        /// <summary>
        /// Cached after the first successful build, so later registry changes are not seen by
        /// GetSearchServiceBaseUri until the process restarts.
        /// </summary>
        static Uri SearchServiceBaseUri;

        /// <summary>
        /// Get the Search Base Address by reading the registry entries
        /// Default is http://127.0.0.1:32570
        /// </summary>
        /// <returns>Search Service Base URI</returns>
        public static Uri GetSearchServiceBaseUri()
        {
            // read the ES Host registry; else, return the default host
            if (SearchServiceBaseUri == null || string.IsNullOrWhiteSpace(SearchServiceBaseUri.OriginalString))
            {
                string hostName = DefaultHost;
                // The 64-bit registry view is forced so a 32-bit process reads the same key as a
                // 64-bit one instead of the redirected node.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey subKey = baseKey?.OpenSubKey(RegistryKeyPath, false))
                {
                    if (subKey != null)
                    {
                        hostName = Convert.ToString(subKey.GetValue(RegistryObjectName, DefaultHost), CultureInfo.CurrentCulture);
                    }
                }

                // Create the service address from the host and the default port.
                SearchServiceBaseUri = new Uri($"http://{hostName}:{DefaultPort}");
            }

            return SearchServiceBaseUri;
        }

        /// <summary>
        /// Get the Search Base Address by reading the registry entries
        /// Default is http://127.0.0.1:32570
        /// </summary>
        /// <returns>URI</returns>
        public static Uri GetSearchServiceBaseUriFromRegistry()
        {
            // read the ES Host registry; else, return the default host
            string hostName = DefaultHost;
            // Unlike GetSearchServiceBaseUri, this reads the registry on every call and never uses
            // or updates the cache.
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (RegistryKey subKey = baseKey?.OpenSubKey(RegistryKeyPath, false))
            {
                if (subKey != null)
                {
                    hostName = Convert.ToString(subKey.GetValue(RegistryObjectName, DefaultHost), CultureInfo.CurrentCulture);
                }
            }

            // Create the service address from the host and the default port.
            return new Uri($"http://{hostName}:{DefaultPort}");
        }

        /// <summary>
        /// Returns the message of the innermost exception, following InnerException until it is
        /// null; ex itself must not be null.
        /// </summary>
        internal static string GetErrorMessage(Exception ex)
        {
            if (ex.InnerException == null)
            {
                return ex.Message;
            }

            return GetErrorMessage(ex.InnerException);
        }

        /// <summary>
        /// The HTTP status of a call. A null status code means no HTTP response arrived, and this
        /// is reported as 500.
        /// </summary>
        internal static HttpStatusCode GetStatusCode(IApiCallDetails apiCall)
        {
            return apiCall.HttpStatusCode != null ? (HttpStatusCode)apiCall.HttpStatusCode.Value : HttpStatusCode.InternalServerError;
        }
    }
}
