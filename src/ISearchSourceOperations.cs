using System.Threading;
using System.Threading.Tasks;
using ElleLix.Search.Client.Models;

namespace ElleLix.Search.Client
{
    /// <summary>
    /// Management of search sources (data sources) on the service.
    /// </summary>
    public interface ISearchSourceOperations
    {
        /// <summary>
        /// Creates a new Search Source
        /// </summary>
        /// <param name="dataSource">definition of the data source to create</param>
        /// <param name="cancellationToken">cancellation token defaults to CancellationToken.None</param>
        Task<SearchSourceDefinitionResponse> CreateAsync(SearchSource dataSource, CancellationToken cancellationToken);

        /// <summary>
        /// Checks if the data source already exists
        /// </summary>
        /// <param name="dataSourceName">Name of the data source</param>
        /// <param name="cancellationToken">cancellation token defaults to CancellationToken.None</param>
        Task<bool> ExistsAsync(string dataSourceName, CancellationToken cancellationToken);

        /// <summary>
        /// Create or update a SearchSource.
        /// </summary>
        /// <param name="dataSource">definition of the data source to create</param>
        /// <param name="cancellationToken">cancellation token defaults to CancellationToken.None</param>
        Task<SearchSourceDefinitionResponse> CreateOrUpdateAsync(SearchSource dataSource, CancellationToken cancellationToken);

        /// <summary>
        /// Delete a data source.
        /// </summary>
        /// <param name="dataSourceName">Name of the data source</param>
        /// <param name="cancellationToken">cancellation token defaults to CancellationToken.None</param>
        Task<SearchOperationResponseBase> DeleteAsync(string dataSourceName, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the data source definition.
        /// </summary>
        /// <param name="dataSourceName">Name of the data source</param>
        /// <param name="cancellationToken">cancellation token defaults to CancellationToken.None</param>
        Task<SearchSourceDefinitionResponse> GetAsync(string dataSourceName, CancellationToken cancellationToken);

        /// <summary>
        /// Lists all search sources.
        /// </summary>
        /// <param name="cancellationToken">Cancellation token, defaults to CancellationToken.None</param>
        Task<SearchSourceListResponse> ListAsync(CancellationToken cancellationToken);

    }
}
