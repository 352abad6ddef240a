/*
 * Holds the outcome of one index action (the document key, whether it succeeded, its error message
 * and HTTP status), all set once through the constructor and read-only afterward.
 */
using System.Net;

namespace ElleLix.Search.Client.Models
{
    /// <summary>
    /// Outcome of one index action, by document key.
    /// </summary>
    public class IndexResult
    {
        public IndexResult(string key, bool succeeded, string errorMessage, HttpStatusCode statusCode)
        {
            Key = key;
            Succeeded = succeeded;
            ErrorMessage = errorMessage;
            StatusCode = statusCode;
        }

        public string Key { get; }

        public bool Succeeded { get; }

        public string ErrorMessage { get; }

        public HttpStatusCode StatusCode { get; }
    }
}
