/*
 * Lets the named-pipe endpoint carry data that HTTP clients get from the transport.
 * AuthenticationToken reads a ProcessAuth string header from the current incoming message.
 * BeforeSendReply copies the outgoing web status code and description into a RespState header on
 * each reply. Incoming requests are not inspected.
 */
using System;
using System.ServiceModel.Dispatcher;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using SMLibrary;
using System.IO.Pipes;
using System.Web;
using System.ServiceModel.Web;

namespace SMServices
{
    //Message inspector that returns authentication token from pipe .NET authentication response header.

    class NetNamedPipeAuthenticationDispatchInspector : IDispatchMessageInspector
    {
        //Static accessor for authentication token (Named Pipes).
        public static string AuthenticationToken
        {
            get
            {
                if (OperationContext.Current == null) return null;
                try
                {
                    // GetHeader throws MessageHeaderException when the header is absent, and that
                    // is mapped to null, the same result as a call made outside an operation.
                    return OperationContext.Current.IncomingMessageHeaders.GetHeader<String>("ProcessAuth", "http://services.example/subjectmanagement");
                }
                catch (MessageHeaderException)
                {
                    return null;
                }
            }
        }

        public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
        {
            return null;
        }

        public void BeforeSendReply(ref Message reply, object correlationState)
        {
            if (WebOperationContext.Current != null)
            {
                string[] hData = { 
                  WebOperationContext.Current.OutgoingResponse.StatusCode.ToString(), 
                  WebOperationContext.Current.OutgoingResponse.StatusDescription
                };
                // The array holds the status code as its enum name first, then the status
                // description.
                reply.Headers.Add(MessageHeader.CreateHeader("RespState", "http://services.example/subjectmanagement", hData));
            }
        }
    }
}
