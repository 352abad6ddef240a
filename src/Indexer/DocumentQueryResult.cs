using ElleLix.Search.Client.Models;
using System.Collections.Generic;

namespace ElleLix.Search.Client.Indexer
{
    /// <summary>
    /// Output of one QueryDocumentsToIndex call.
    /// </summary>
    public class DocumentQueryResult
    {
        /// <summary>
        /// When document query returns no documents but there are more available,
        /// DocumentMarker contains the information to indicate the queried document.
        /// </summary>
        public object DocumentMarker
        {
            get { return documentMarker; }
            set { documentMarker = value; }
        }
        /// <summary>
        /// Lets the caller resume from this point on the next query, even when Documents is empty.
        /// </summary>
        private object documentMarker;
        /// <summary>
        /// List of documents identified by the query
        /// </summary>
        public IEnumerable<IndexAction> Documents
        {
            get { return documents; }
            set { documents = value; }
        }
        /// <summary>
        /// May be null or empty. Callers should check before enumerating.
        /// </summary>
        private IEnumerable<IndexAction> documents;

        /// <summary>
        /// Error message for the query failure.
        /// </summary>
        public string ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }
        /// <summary>
        /// Null unless the query failed.
        /// </summary>
        private string errorMessage;
    }
}
