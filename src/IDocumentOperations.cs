using ElleLix.Search.Client.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ElleLix.Search.Client
{
    /// <summary>
    /// Document-level operations against an index: search, bulk indexing and text analysis.
    /// </summary>
    public interface IDocumentOperations
    {
        /// <summary>
        /// Searches for documents with the search service 
        /// </summary>
        /// <param name="searchText">searchText</param>
        /// <param name="searchParameters">search parameters</param>
        /// <param name="cancellationToken">cancellation token, defaults to CancellationToken.None</param>
        Task<DocumentSearchResponse> SearchAsync(string searchText, SearchParameters searchParameters, CancellationToken cancellationToken);

        /// <summary>
        /// indexes documents with the search service 
        /// </summary>
        /// <param name="batch">batch of Index Operations</param>
        /// <param name="cancellationToken">cancellationToken, defaults to CancellationToken.None</param>
        Task<DocumentIndexResponse> IndexAsync(IndexBatch batch, CancellationToken cancellationToken);

        /// <summary>
        /// Provides analysis of the text given the input 
        /// </summary>
        /// <param name="inputString">input string</param>
        /// <param name="analyzerName">analyzer name</param>
        Task<IEnumerable<string>> AnalyzeAsync(string inputString, string analyzerName);
    }
}
