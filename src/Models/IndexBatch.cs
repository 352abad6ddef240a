using System.Collections.Generic;

namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// The actions sent to an index in one call.
    /// </summary>
    public class IndexBatch
    {
        public IEnumerable<IndexAction> Actions { get; set; }
    }
}
