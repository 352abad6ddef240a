/*
 * Adds the deserialized queue message to the shared operation response.
 */
using ElleLix.Search.Client.Models;

namespace ElleLix.Historian.Models
{
    public class QueueMessageOperationResponse : SearchOperationResponseBase
    {
        public QueueMessage Message { get; set; }
    }
}
