using System.Threading;
using System.Threading.Tasks;
using ElleLix.Search.Client.Models;

namespace ElleLix.Search.Client
{
    /// <summary>
    /// Management of whole indexes. Each call returns a response object that carries the result.
    /// </summary>
    public interface IIndexOperations
    {
        /// <summary>
        /// Creates a new Index
        /// </summary>
        /// <param name="index">Index definition</param>
        /// <param name="cancellationToken">Cancellation token to cancel the operation.</param>
        Task<IndexOperationResponse> CreateAsync(Index index, CancellationToken cancellationToken);

        /// <summary>
        /// Deletes an existing Index
        /// </summary>
        /// <param name="indexName">Name of the Index</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<IndexOperationResponse> DeleteAsync(string indexName, CancellationToken cancellationToken);

        /// <summary>
        /// Determines whether Index already exists
        /// </summary>
        /// <param name="indexName">Name of the Index</param>
        /// <param name="cancellationToken">Cancellation token, defaults to CancellationToken.None</param>
        Task<IndexExistsResponse> ExistsAsync(string indexName, CancellationToken cancellationToken);

        /// <summary>
        /// Gets Index definition
        /// </summary>
        /// <param name="indexName">Name of the Index</param>
        /// <param name="cancellationToken">Cancellation token</param>
        Task<IndexDefinitionResponse> GetAsync(string indexName, CancellationToken cancellationToken);
    }
}
