using System.Collections.Generic;

namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// Facet buckets by facet (field) name.
    /// </summary>
    public class FacetResults : Dictionary<string, IList<FacetResult>>
    {
    }
}
