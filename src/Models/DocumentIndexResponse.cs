using System.Collections.Generic;

namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// Outcome of an index batch, with one result per action that was rejected or sent.
    /// </summary>
    public class DocumentIndexResponse : SearchOperationResponseBase
    {
        public IList<IndexResult> Results { get; set; }
    }
}
