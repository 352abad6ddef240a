/*
 * Turns a JSON queue message into a QueueMessageOperationResponse, so callers check Success
 * instead of catching parse errors. On success the response carries the deserialized QueueMessage
 * and OK; on blank or unparsable input it carries NotAcceptable, Success false and an
 * ErrorDescription that is also written to the error log.
 */
using ElleLix.Historian.Models;
using Newtonsoft.Json;
using System;
using System.Net;
using ElleLix.Search.Client.Logging;

namespace ElleLix.Search.Client
{
    /// <summary>
    /// Provide methods to convert given json to <c>QueueMessage</c>
    /// </summary>
    public class QueueMessageHelper
    {
        /// <summary>
        /// Converts queue message json to <c>QueueMessage</c>
        /// </summary>
        /// <param name="jsonQueueMessage">Queue message json</param>
        /// <returns>Instance of <c>QueueMessageOperationResponse</c></returns>
        public static QueueMessageOperationResponse ConvertToQueueMessage(string jsonQueueMessage)
        {
            QueueMessageOperationResponse queueMessageOperationResponse = new QueueMessageOperationResponse();

            // Null, empty or whitespace-only text is rejected before parsing, with no exception
            // thrown.
            if (string.IsNullOrWhiteSpace(jsonQueueMessage))
            {
                queueMessageOperationResponse.StatusCode = HttpStatusCode.NotAcceptable;
                queueMessageOperationResponse.Success = false;
                queueMessageOperationResponse.ErrorDescription = "Invalid indexing message.";
                SearchClientLogger.LogError(string.Format("Convert to Queue Message failed, Status Code: {0}, Error: {1}", queueMessageOperationResponse.StatusCode, queueMessageOperationResponse.ErrorDescription));

                return queueMessageOperationResponse;
            }

            try
            {
                // Success and OK are set only after deserialization returns; the JSON literal null
                // gives a null Message with Success true.
                queueMessageOperationResponse.Message = JsonConvert.DeserializeObject<ElleLix.Search.Client.Models.QueueMessage>(jsonQueueMessage);
                queueMessageOperationResponse.StatusCode = HttpStatusCode.OK;
                queueMessageOperationResponse.Success = true;
            }
            catch (JsonReaderException jsonReaderException)
            {
                string message = string.Format("Invalid indexing message. Exception info: {0}", jsonReaderException.Message);

                queueMessageOperationResponse.StatusCode = HttpStatusCode.NotAcceptable;
                queueMessageOperationResponse.Success = false;
                queueMessageOperationResponse.ErrorDescription = message;
                SearchClientLogger.LogError(string.Format("Convert to Queue Message failed, Status Code: {0}, Error: {1}", queueMessageOperationResponse.StatusCode, queueMessageOperationResponse.ErrorDescription));
            }
            catch (JsonSerializationException jsonSerializationException)
            {
                string message = string.Format("Invalid indexing message. Exception info: {0}", jsonSerializationException.Message);

                queueMessageOperationResponse.StatusCode = HttpStatusCode.NotAcceptable;
                queueMessageOperationResponse.Success = false;
                queueMessageOperationResponse.ErrorDescription = message;
                SearchClientLogger.LogError(string.Format("Convert to Queue Message failed, Status Code: {0}, Error: {1}", queueMessageOperationResponse.StatusCode, queueMessageOperationResponse.ErrorDescription));
            }

            return queueMessageOperationResponse;
        }
    }
}
