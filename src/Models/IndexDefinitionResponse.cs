namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// An index definition read back from the service; Index is null where the call failed.
    /// </summary>
    public class IndexDefinitionResponse : SearchOperationResponseBase
    {
        public Index Index { get; set; }
    }
}
