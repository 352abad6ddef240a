using ElleLix.Search.Client.Models;

namespace ElleLix.Search.Client.Indexer
{
    /// <summary>
    /// Supplies documents in batches and is told how each batch went.
    /// </summary>
    public interface IHistorianSearchIndexer
    {
        /// <summary>
        /// Returns a batch of documents to be indexed.
        /// </summary>
        /// <param name="queryArgs">Query constraining documents to be indexed.</param>
        /// <param name="queryResult">Result of the document query.</param>
        /// <returns>True when a valid query result is available, false otherwise.</returns>
        bool QueryDocumentsToIndex(DocumentQueryArgs queryArgs, out DocumentQueryResult queryResult);

        /// <summary>
        /// Ends document query and specifies whether query processing succeeded
        /// </summary>
        /// <param name="queryResponse">Document query response</param>
        /// <returns>True in case of success, false, otherwise</returns>
        bool EndDocumentQuery(DocumentIndexResponse queryResponse);
    }
}
