namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// The document index operation type.
    /// </summary>
    public enum IndexActionType
    {
        /// <summary>
        /// Indexes the document
        /// </summary>
        Upload,
        /// <summary>
        /// Replaces the document
        /// </summary>
        Merge,
        /// <summary>
        /// Merges or indexes the document
        /// </summary>
        MergeOrUpload,
        /// <summary>
        /// Deletes the document.
        /// </summary>
        Delete,
        /// <summary>
        /// Deletes all the documents.
        /// </summary>
        DeleteAll
    }
}
