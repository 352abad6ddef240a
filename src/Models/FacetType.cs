namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// The type of a facet.
    /// </summary>
    public enum FacetType
    {
        /// <summary>
        /// A facet with a discrete value set.
        /// </summary>
        Value,
        /// <summary>
        /// A facet with a value range.
        /// </summary>
        Range
    }
}
