/*
 * Service-level entry point. It owns an ElasticClient with no default index, exposes index and
 * search-source operations, and pings the cluster. The private constructor runs first, so the
 * operation objects receive this instance before client and baseUri are assigned. IndexOperations
 * reads SearchClient.Client only when a call is made.
 */
using ElleLix.Search.Client.Logging;
using ElleLix.Search.Client.Models;
using Nest;
using System;
using System.Net;

namespace ElleLix.Search.Client
{

    public class SearchServiceClient : ISearchServiceClient
    {

        private ElasticClient client;
        private Uri baseUri;
        private IIndexOperations indexes;
        private ISearchSourceOperations searchSources;
        public Uri BaseUri
        {
            get { return this.baseUri; }
        }

        public ElasticClient Client
        {
            get { return client; }
        }

        public IIndexOperations Indexes
        {
            get { return this.indexes; }
        }

        public ISearchSourceOperations SearchSources
        {
            get { return this.searchSources; }
        }

        public SearchServiceClient(Uri baseUri)
          : this()
        {
            this.baseUri = baseUri;
            ConnectionSettings connection = new ConnectionSettings(baseUri);
            this.client = new ElasticClient(connection);
        }

        /// <summary>
        /// Ping the search service and get the service's status
        /// </summary>
        /// <returns></returns>
        public ServicePingResponse Ping()
        {
            try
            {
                var pingResponse = this.Client.Ping();
                // A successful call has an HTTP response, so its status code is read directly.
                if (pingResponse.ApiCall.Success)
                {
                    return new ServicePingResponse()
                    {
                        Success = pingResponse.ApiCall.Success,
                        StatusCode = (HttpStatusCode)pingResponse.ApiCall.HttpStatusCode.Value
                    };
                }
                else
                {
                    // A failed call may have no HTTP status, so it is reported as 500 with the
                    // message from OriginalException.
                    return new ServicePingResponse()
                    {
                        Success = pingResponse.ApiCall.Success,
                        StatusCode = HttpStatusCode.InternalServerError,
                        ErrorDescription = SearchClientHelper.GetErrorMessage(pingResponse.OriginalException),
                    };

                }

            }
            catch (WebException ex)
            {
                SearchClientLogger.LogInformation($"Elastic Search Service is un-reachable. Error:{ex.Message}");
                // A protocol error carries the server's HTTP response, so its real status is
                // returned. Every other WebException, such as a connection failure, is reported as
                // 500.
                if (ex.Status == WebExceptionStatus.ProtocolError)
                {
                    return new ServicePingResponse()
                    {
                        Success = false,
                        StatusCode = ((HttpWebResponse)ex.Response).StatusCode
                    };
                }
                else
                {
                    return new ServicePingResponse()
                    {
                        Success = false,
                        StatusCode = HttpStatusCode.InternalServerError
                    };
                }
            }
        }

        /// <summary>
        /// Search Service Client to access search service
        /// </summary>
        private SearchServiceClient()
        {
            this.indexes = new IndexOperations(this);
            this.searchSources = new SearchSourceOperations(this);
        }
    }
}
