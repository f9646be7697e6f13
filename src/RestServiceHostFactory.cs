using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;

namespace Zalneza.TextmaxxPro.Api
{
    /// <summary>
    /// The .svc host factory: a WebServiceHost over a WebHttpBinding that hands every body to the
    /// operations raw, with one MessageApi instance per call.
    /// </summary>
    public class RestServiceHostFactory : ServiceHostFactory
    {
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            return CreateHost(Type.GetType(constructorString, true), baseAddresses);
        }

        public static WebServiceHost CreateHost(Type serviceType, params Uri[] baseAddresses)
        {
            WebServiceHost host = new WebServiceHost(serviceType, baseAddresses);
            ServiceBehaviorAttribute behavior = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            if (behavior == null) {
                behavior = new ServiceBehaviorAttribute();
                host.Description.Behaviors.Add(behavior);
            }
            behavior.InstanceContextMode = InstanceContextMode.PerCall;
            WebHttpBinding binding = new WebHttpBinding { ContentTypeMapper = new RawContentTypeMapper(), MaxReceivedMessageSize = 4194304 };
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IMessageApi), binding, string.Empty);
            endpoint.Behaviors.Add(new OkStatus());
            return host;
        }

        private class OkStatus : IDispatchMessageInspector, IEndpointBehavior
        {
            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                return null;
            }

            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                OutgoingWebResponseContext outgoing = WebOperationContext.Current.OutgoingResponse;
                HttpResponseMessageProperty property = new HttpResponseMessageProperty { StatusCode = outgoing.StatusCode };
                property.Headers.Add(outgoing.Headers);
                if (!string.IsNullOrEmpty(outgoing.ContentType)) {
                    property.Headers[HttpResponseHeader.ContentType] = outgoing.ContentType;
                }
                reply.Properties[HttpResponseMessageProperty.Name] = property;
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
            }

            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
            public void Validate(ServiceEndpoint endpoint) { }
        }

        private class RawContentTypeMapper : WebContentTypeMapper
        {
            public override WebContentFormat GetMessageFormatForContentType(string contentType)
            {
                return WebContentFormat.Raw;
            }
        }
    }
}
