namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// A search source as the service holds it; SearchSource is null where the call failed.
    /// </summary>
    public class SearchSourceDefinitionResponse : SearchOperationResponseBase
    {
        public SearchSource SearchSource { get; set; }
    }
}
