namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// When opening SearchIndexContext, this indicates the type of operation performed on the index.
    /// </summary>
    public enum SearchIndexOperation
    {
        /// <summary>
        /// Create and Update are separate from Upsert, which does either one.
        /// </summary>
        Create,
        Update,
        Upsert,
        Delete,
        DeleteAll,
        /// <summary>
        /// Sentinel value for an unrecognized or unset operation.
        /// </summary>
        InvalidOperation
    }
}
