/*
 * Adds a fixed set of HTTP headers to every reply the service sends, and lets requests pass
 * unchanged. The header map is given once at construction. On each reply, its entries are copied
 * onto the reply's HTTP response property.
 */
using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel;

namespace Belrotor.PcPos.WcfService
{
    public class CustomHeaderMessageInspector : IDispatchMessageInspector
    {
        private readonly Dictionary<string, string> _requiredHeaders;
        public CustomHeaderMessageInspector(Dictionary<string, string> headers)
        {
            // A null map becomes an empty one, so BeforeSendReply can loop without a null check.
            _requiredHeaders = headers ?? new Dictionary<string, string>();
        }
        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            // Nothing is inspected on the way in, so the null returned is the correlation state
            // BeforeSendReply receives and ignores.
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            HttpResponseMessageProperty httpHeader = reply.Properties["httpResponse"] as HttpResponseMessageProperty;
            foreach (KeyValuePair<string, string> item in _requiredHeaders)
            {
                // If the reply carries no HttpResponseMessageProperty under that key, the cast
                // yields null and every header is skipped without error.
                httpHeader?.Headers.Add(item.Key, item.Value);
            }
        }
    }
}
