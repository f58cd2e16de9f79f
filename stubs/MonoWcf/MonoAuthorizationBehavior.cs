// Stand-in for parts of .NET Framework's WCF that Mono lacks: Mono never calls the host's
// ServiceAuthorizationManager, and its GET and DELETE requests carry no
// RemoteEndpointMessageProperty. On Mono only, each operation first gets the caller's address from
// Mono's HTTP request and then asks the ServiceAuthorizationManager; a refused call is not invoked.
// Mono's listeners also leave an ambient transaction on the thread that opens the host: it is
// cleared once the host is open. Mono never raises OperationContext.OperationCompleted: it is
// raised when the reply is handed to the channel.
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Transactions;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace SMServices
{
    internal sealed class MonoAuthorizationBehavior : IServiceBehavior, IDispatchMessageInspector
    {
        public void AddBindingParameters(ServiceDescription description, ServiceHostBase host, Collection<ServiceEndpoint> endpoints, BindingParameterCollection parameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription description, ServiceHostBase host)
        {
            if (Type.GetType("Mono.Runtime") == null)
            {
                return;
            }

            host.Opened += (sender, e) => Transaction.Current = null;

            foreach (ChannelDispatcher channel in host.ChannelDispatchers)
            {
                foreach (EndpointDispatcher endpoint in channel.Endpoints)
                {
                    endpoint.DispatchRuntime.MessageInspectors.Add(this);
                    foreach (DispatchOperation operation in endpoint.DispatchRuntime.Operations)
                    {
                        operation.Invoker = new AuthorizingInvoker(operation.Invoker, host.Authorization.ServiceAuthorizationManager);
                    }
                }
            }
        }

        public void Validate(ServiceDescription description, ServiceHostBase host)
        {
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            return OperationContext.Current;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            FieldInfo field = typeof(OperationContext).GetField("OperationCompleted", BindingFlags.Instance | BindingFlags.NonPublic);
            EventHandler completed = correlationState == null ? null : (EventHandler)field.GetValue(correlationState);
            if (completed != null)
            {
                completed(correlationState, EventArgs.Empty);
            }
        }

        private sealed class AuthorizingInvoker : IOperationInvoker
        {
            private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

            private readonly IOperationInvoker inner;

            private readonly ServiceAuthorizationManager manager;

            public AuthorizingInvoker(IOperationInvoker inner, ServiceAuthorizationManager manager)
            {
                this.inner = inner;
                this.manager = manager;
            }

            public bool IsSynchronous
            {
                get { return true; }
            }

            public object[] AllocateInputs()
            {
                return inner.AllocateInputs();
            }

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                OperationContext context = OperationContext.Current;
                AddRemoteEndpoint(context);
                if (manager != null && !manager.CheckAccess(context))
                {
                    outputs = new object[0];
                    return null;
                }

                return inner.Invoke(instance, inputs, out outputs);
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
            {
                throw new NotSupportedException();
            }

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Mono's HTTP request context holds the request (field "context", property "Request")
            /// with the caller's address and port.
            /// </summary>
            private static void AddRemoteEndpoint(OperationContext context)
            {
                MessageProperties properties = context.RequestContext.RequestMessage.Properties;
                if (properties.ContainsKey(RemoteEndpointMessageProperty.Name))
                {
                    return;
                }

                object http = Read(context.RequestContext, "context");
                object request = http == null ? null : Read(http, "Request");
                if (request != null)
                {
                    properties.Add(RemoteEndpointMessageProperty.Name, new RemoteEndpointMessageProperty((string)Read(request, "ClientIPAddress"), (int)Read(request, "ClientPort")));
                }
            }

            private static object Read(object target, string name)
            {
                FieldInfo field = target.GetType().GetField(name, Hidden);
                if (field != null)
                {
                    return field.GetValue(target);
                }

                PropertyInfo property = target.GetType().GetProperty(name, Hidden);
                return property == null ? null : property.GetValue(target, null);
            }
        }
    }
}
