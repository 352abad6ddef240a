namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// A field of an index and how it may be used.
    /// </summary>
    public class Field
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public bool IsSearchable { get; set; }

        public bool IsFilterable { get; set; }

        public bool IsFacetable { get; set; }
    }
}
