using System.Collections.Generic;

namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// Every search source the service holds.
    /// </summary>
    public class SearchSourceListResponse : SearchOperationResponseBase
    {
        public IList<SearchSource> SearchSources { get; set; } = new List<SearchSource>();
    }
}
