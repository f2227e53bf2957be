using System.Collections.Generic;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Belrotor.PcPos.WcfService
{
    /// <summary>
    /// Puts the CORS headers on every reply of an endpoint, so that a browser page may call the
    /// service from another origin, its OPTIONS preflight included.
    /// </summary>
    public class EnableCrossOriginResourceSharingBehavior : IEndpointBehavior
    {
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            var headers = new Dictionary<string, string>
            {
                { "Access-Control-Allow-Origin", "*" },
                { "Access-Control-Allow-Methods", "GET, POST, OPTIONS" },
                { "Access-Control-Allow-Headers", "Content-Type, Accept, Authorization, X-Requested-With" },
                { "Access-Control-Max-Age", "1728000" }
            };
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new CustomHeaderMessageInspector(headers));
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        /// <summary>
        /// One behaviour of this kind is like any other, so an endpoint that holds one is not
        /// given a second.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is EnableCrossOriginResourceSharingBehavior;
        }

        public override int GetHashCode()
        {
            return typeof(EnableCrossOriginResourceSharingBehavior).GetHashCode();
        }
    }
}
