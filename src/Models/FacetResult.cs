namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// One facet bucket: a value and how many hits hold it.
    /// </summary>
    public class FacetResult
    {
        public long Count { get; set; }

        public string Value { get; set; }
    }
}
