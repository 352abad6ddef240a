namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// Tells whether an index exists.
    /// </summary>
    public class IndexExistsResponse : SearchOperationResponseBase
    {
        public bool Exists { get; set; }
    }
}
