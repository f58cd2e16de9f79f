using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using SMLibrary;
using System.ServiceModel.Channels;

namespace SMServices
{
    //Attaches a behavior tag that allows a message inspector to look at incoming connections for a custom authentication header.
    class NetNamedPipeAuthenticationResponseCodeBehavior : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters){}

        public void Validate(ServiceEndpoint endpoint){}

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime){}

        /// <summary>
        /// Used only on the named pipe endpoint, so HTTP replies do not get the extra header.
        /// </summary>
        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.DispatchRuntime.MessageInspectors.Add(new NetNamedPipeAuthenticationDispatchInspector());
        }
    }
}
