/*
 * Wraps a web-service response payload under a single lowercase data property.
 */
namespace Belrotor.PcPos.Core.Models
{
    public class MagicWebServiceResponse
    {
        public MagicWebServiceResponseData data { get; set; }
    }
}
