/*
 * Holds the result of a service ping and adds no members to its base response.
 */
namespace ElleLix.Search.Client.Models
{
    public class ServicePingResponse : SearchOperationResponseBase
    {
        public ServicePingResponse()
        {
        }
    }
}
