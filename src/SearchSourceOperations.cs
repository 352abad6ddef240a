using ElleLix.Search.Client.Logging;
using ElleLix.Search.Client.Models;
using Elasticsearch.Net;
using Nest;
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ElleLix.Search.Client
{
    /// <summary>
    /// Elasticsearch has no search sources of its own, so the service keeps them as documents in
    /// one index, one document per source with the source's name as its id. The index is created by
    /// the service on the first write.
    /// </summary>
    internal class SearchSourceOperations : ISearchSourceOperations
    {
        #region Private Members

        private SearchServiceClient searchClient;

        /// <summary>
        /// Index that holds the search sources.
        /// </summary>
        static internal readonly string SearchSourcesIndex = "searchsources";

        /// <summary>
        /// Most sources ListAsync reads, the service's largest page.
        /// </summary>
        const int MaxSearchSources = 10000;
        #endregion

        #region Constructor
        internal SearchSourceOperations(SearchServiceClient searchServiceClient)
        {
            this.searchClient = searchServiceClient;
        }
        #endregion
        public SearchServiceClient SearchClient
        {
            get { return this.searchClient; }
        }

        /// <summary>
        /// An existing name is not replaced: it comes back with Success false and Conflict.
        /// </summary>
        public async Task<SearchSourceDefinitionResponse> CreateAsync(SearchSource dataSource, CancellationToken cancellationToken)
        {
            SearchClientLogger.LogInformation("Creating new Search Source.");
            ValidateSearchSource(dataSource);
            var response = await SearchClient.Client.CreateAsync(dataSource, c => c.Index(SearchSourcesIndex).Id(dataSource.Name).Refresh(Refresh.True), cancellationToken);
            return CreateDefinitionResponse(response, dataSource, $"Failed to create Search Source '{dataSource.Name}'");
        }

        /// <summary>
        /// False also when no search source was ever stored.
        /// </summary>
        public async Task<bool> ExistsAsync(string dataSourceName, CancellationToken cancellationToken)
        {
            SearchClientLogger.LogTrace("Searching existing Search Source.");
            ValidateSearchSourceName(dataSourceName);
            var response = await SearchClient.Client.DocumentExistsAsync<SearchSource>(dataSourceName, d => d.Index(SearchSourcesIndex), cancellationToken);
            return response.Exists;
        }

        public async Task<SearchSourceDefinitionResponse> CreateOrUpdateAsync(SearchSource dataSource, CancellationToken cancellationToken)
        {
            SearchClientLogger.LogInformation("Creating or updating Search Source.");
            ValidateSearchSource(dataSource);
            var response = await SearchClient.Client.IndexAsync(dataSource, i => i.Index(SearchSourcesIndex).Id(dataSource.Name).Refresh(Refresh.True), cancellationToken);
            return CreateDefinitionResponse(response, dataSource, $"Failed to write Search Source '{dataSource.Name}'");
        }

        public async Task<SearchOperationResponseBase> DeleteAsync(string dataSourceName, CancellationToken cancellationToken)
        {
            SearchClientLogger.LogInformation("Deleting existing Search Source.");
            ValidateSearchSourceName(dataSourceName);
            var response = await SearchClient.Client.DeleteAsync<SearchSource>(dataSourceName, d => d.Index(SearchSourcesIndex).Refresh(Refresh.True), cancellationToken);
            return CreateResponse<SearchOperationResponseBase>(response, $"Failed to delete Search Source '{dataSourceName}'");
        }

        public async Task<SearchSourceDefinitionResponse> GetAsync(string dataSourceName, CancellationToken cancellationToken)
        {
            SearchClientLogger.LogTrace("Begin Search Source retrieval operation.");
            ValidateSearchSourceName(dataSourceName);
            var response = await SearchClient.Client.GetAsync<SearchSource>(dataSourceName, g => g.Index(SearchSourcesIndex), cancellationToken);
            return CreateDefinitionResponse(response, response.Source, $"Failed to get Search Source '{dataSourceName}'");
        }

        /// <summary>
        /// Before any source is stored the index is missing, which gives an empty list.
        /// </summary>
        public async Task<SearchSourceListResponse> ListAsync(CancellationToken cancellationToken)
        {
            SearchClientLogger.LogTrace("Begin Search Source list operation.");
            var response = await SearchClient.Client.SearchAsync<SearchSource>(s => s.Index(SearchSourcesIndex).IgnoreUnavailable().Size(MaxSearchSources).Query(q => q.MatchAll()), cancellationToken);
            var listResponse = CreateResponse<SearchSourceListResponse>(response, "Failed to list Search Sources");
            listResponse.SearchSources = response.Documents.ToList();
            return listResponse;
        }

        private static void ValidateSearchSource(SearchSource dataSource)
        {
            if (dataSource == null)
            {
                SearchClientLogger.LogError("Search Source can not be null.");
                throw new ArgumentNullException("dataSource");
            }
            ValidateSearchSourceName(dataSource.Name);
        }

        private static void ValidateSearchSourceName(string dataSourceName)
        {
            if (string.IsNullOrEmpty(dataSourceName))
            {
                SearchClientLogger.LogError("Search Source name is empty.");
                throw new ArgumentNullException("dataSourceName");
            }
        }

        /// <summary>
        /// The source is handed back only where the call succeeded.
        /// </summary>
        private static SearchSourceDefinitionResponse CreateDefinitionResponse(IResponse response, SearchSource dataSource, string failure)
        {
            var definitionResponse = CreateResponse<SearchSourceDefinitionResponse>(response, failure);
            if (definitionResponse.Success)
            {
                definitionResponse.SearchSource = dataSource;
            }
            return definitionResponse;
        }

        /// <summary>
        /// Success and StatusCode come from the call; a failed call also gets the server's reason.
        /// No HTTP response is reported as 500.
        /// </summary>
        private static T CreateResponse<T>(IResponse response, string failure) where T : SearchOperationResponseBase, new()
        {
            T operationResponse = new T
            {
                Success = response.IsValid,
                StatusCode = SearchClientHelper.GetStatusCode(response.ApiCall)
            };
            if (!operationResponse.Success)
            {
                operationResponse.ErrorDescription = response.ServerError?.Error?.Reason ?? $"{failure}. HttpStatusCode:{operationResponse.StatusCode}";
                SearchClientLogger.LogError($"{failure}. Error:{operationResponse.ErrorDescription}");
            }
            return operationResponse;
        }
    }
}
