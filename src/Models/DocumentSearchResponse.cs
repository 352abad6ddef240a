using System.Collections.Generic;

namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// Hits, facets and total count of a search; ScrollId is set when the search was scrolled.
    /// </summary>
    public class DocumentSearchResponse
    {
        public IList<SearchResult> Results { get; set; } = new List<SearchResult>();

        public FacetResults Facets { get; set; }

        public long Count { get; set; }

        public string ScrollId { get; set; }
    }
}
