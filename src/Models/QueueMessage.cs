using System.Collections.Generic;

namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// An indexing message from the queue: what to do with which documents of which index.
    /// </summary>
    public class QueueMessage
    {
        public string IndexName { get; set; }

        public SearchIndexOperation Operation { get; set; }

        public List<Document> Documents { get; set; }
    }
}
