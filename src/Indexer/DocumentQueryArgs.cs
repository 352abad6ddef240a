namespace ElleLix.Search.Client.Indexer
{
    /// <summary>
    /// Input to IHistorianSearchIndexer.QueryDocumentsToIndex.
    /// </summary>
    public class DocumentQueryArgs
    {
        /// <summary>
        /// When set to true,  the index should be cleared prior to document query.
        /// </summary>
        public bool ReIndex
        {
            get { return reIndex; }
            set { reIndex = value; }
        }
        /// <summary>
        /// Defaults to false, so the index is kept unless clearing is requested.
        /// </summary>
        private bool reIndex;

        public object DocumentMarker
        {
            get { return documentMarker; }
            set { documentMarker = value; }
        }
        /// <summary>
        /// Opaque position that is passed back unchanged from a previous DocumentQueryResult.
        /// </summary>
        private object documentMarker;

        public int DocumentBatchSize
        {
            get { return documentBatchSize; }
            set { documentBatchSize = value; }
        }
        /// <summary>
        /// Defaults to 0 and is not validated here.
        /// </summary>
        private int documentBatchSize;
    }
}
