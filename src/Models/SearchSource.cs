namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// A search source kept by the service; Name is its key.
    /// </summary>
    public class SearchSource
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }
}
