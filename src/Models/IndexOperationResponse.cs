namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// Carries the outcome of creating or deleting an index and adds nothing to the base response.
    /// </summary>
    public class IndexOperationResponse : SearchOperationResponseBase
    {
    }
}
