using System.Net;

namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// Outcome of a call to the search service; ErrorDescription is set only where the call failed.
    /// </summary>
    public class SearchOperationResponseBase
    {
        public bool Success { get; set; }

        public HttpStatusCode StatusCode { get; set; }

        public string ErrorDescription { get; set; }
    }
}
