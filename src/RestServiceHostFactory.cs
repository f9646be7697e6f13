/*
 * Builds the WCF web host for the IMessageApi contract. CreateServiceHost resolves the service
 * type named in the .svc constructor string and passes it to CreateHost. CreateHost forces
 * per-call instancing and builds one custom binding from a WebHttpBinding whose content-type
 * mapper hands every body to the operations as raw data. Inside that binding, the encoder is
 * wrapped so that a request without a Content-Type can still be read. An endpoint behavior
 * registers a message inspector that resets each call's status to 200 and copies the operation's
 * status, headers and content type onto the reply.
 */
using System;
using System.IO;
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
            // Passing true makes an unresolvable type name throw here, instead of giving the host
            // a null type.
            return CreateHost(Type.GetType(constructorString, true), baseAddresses);
        }

        public static WebServiceHost CreateHost(Type serviceType, params Uri[] baseAddresses)
        {
            WebServiceHost host = new WebServiceHost(serviceType, baseAddresses);
            // The service class may already carry a ServiceBehavior attribute. Reusing it keeps
            // its other settings and overrides only instancing; if there is none, a new one is
            // added.
            ServiceBehaviorAttribute behavior = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            if (behavior == null) {
                behavior = new ServiceBehaviorAttribute();
                host.Description.Behaviors.Add(behavior);
            }
            // PerCall gives a fresh service instance to each request, so no instance field carries
            // over from one call to the next.
            behavior.InstanceContextMode = InstanceContextMode.PerCall;
            // 4194304 bytes is 4 MiB, the largest request body the binding accepts. Wrapping the
            // WebHttpBinding in a CustomBinding exposes its elements so that the encoder can be
            // swapped out below.
            CustomBinding binding = new CustomBinding(new WebHttpBinding { ContentTypeMapper = new RawContentTypeMapper(), MaxReceivedMessageSize = 4194304 });
            // The cast relies on the message encoding element coming first in the collection,
            // ahead of the transport.
            binding.Elements[0] = new AnyContentType((MessageEncodingBindingElement)binding.Elements[0]);
            // The empty address makes the endpoint answer at the base address itself.
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IMessageApi), binding, string.Empty);
            endpoint.Behaviors.Add(new OkStatus());
            return host;
        }

        /// <summary>
        /// A single object serves both as the endpoint behavior and as the dispatch inspector that
        /// behavior installs.
        /// </summary>
        private class OkStatus : IDispatchMessageInspector, IEndpointBehavior
        {
            public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
            {
                // Every request starts out at 200. An operation that never sets a status therefore
                // replies OK, rather than keeping a status left over from the context's defaults.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                return null;
            }

            /// <summary>
            /// Copies the web context's status, headers and content type into a fresh
            /// HttpResponseMessageProperty. Any property already on the reply under that name is
            /// replaced.
            /// </summary>
            public void BeforeSendReply(ref Message reply, object correlationState)
            {
                OutgoingWebResponseContext outgoing = WebOperationContext.Current.OutgoingResponse;
                HttpResponseMessageProperty property = new HttpResponseMessageProperty { StatusCode = outgoing.StatusCode };
                property.Headers.Add(outgoing.Headers);
                if (!string.IsNullOrEmpty(outgoing.ContentType)) {
                    // The content type is written only when the operation set one; otherwise the
                    // Content-Type copied with the headers stands.
                    property.Headers[HttpResponseHeader.ContentType] = outgoing.ContentType;
                }
                reply.Properties[HttpResponseMessageProperty.Name] = property;
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                // This one instance inspects every call on the endpoint, which works because it
                // keeps no per-call state.
                endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
            }

            /// <summary>
            /// Only the dispatch side is customised. Binding parameters, client runtime and
            /// validation are left as they are.
            /// </summary>
            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
            public void Validate(ServiceEndpoint endpoint) { }
        }

        /// <summary>
        /// Mono's web encoder fails on a request without a Content-Type: a missing one (HttpListener)
        /// leaves the call unanswered, an empty one (ASP.NET) ends the process. Such a request is read
        /// as raw bytes instead, and reaches the operation with its header still empty.
        /// </summary>
        private class AnyContentType : MessageEncodingBindingElement
        {
            /// <summary>
            /// The wrapped encoding element; the message version and the encoder itself both come
            /// from it.
            /// </summary>
            private readonly MessageEncodingBindingElement inner;

            public AnyContentType(MessageEncodingBindingElement inner) { this.inner = inner; }

            public override MessageVersion MessageVersion { get { return inner.MessageVersion; } set { inner.MessageVersion = value; } }
            /// <summary>
            /// A clone wraps a clone of the inner element, so copies of the binding still
            /// substitute a missing content type.
            /// </summary>
            public override BindingElement Clone() { return new AnyContentType((MessageEncodingBindingElement)inner.Clone()); }
            /// <summary>
            /// Takes the encoder from the inner element's factory and wraps it, so reads pass
            /// through the substitution in Or.
            /// </summary>
            public override MessageEncoderFactory CreateMessageEncoderFactory() { return new Factory(inner.CreateMessageEncoderFactory().Encoder); }

            private class Factory : MessageEncoderFactory
            {
                private readonly MessageEncoder encoder;

                public Factory(MessageEncoder inner) { encoder = new Encoder(inner); }

                public override MessageEncoder Encoder { get { return encoder; } }
                public override MessageVersion MessageVersion { get { return encoder.MessageVersion; } }
            }

            private class Encoder : MessageEncoder
            {
                private readonly MessageEncoder inner;

                public Encoder(MessageEncoder inner) { this.inner = inner; }

                /// <summary>
                /// A null or empty type becomes application/octet-stream; for example, "" gives
                /// "application/octet-stream" and "text/xml" stays "text/xml".
                /// </summary>
                private static string Or(string contentType) { return string.IsNullOrEmpty(contentType) ? "application/octet-stream" : contentType; }

                /// <summary>
                /// The inner encoder's own content type is reported unchanged, so replies are
                /// labelled as before.
                /// </summary>
                public override string ContentType { get { return inner.ContentType; } }
                public override string MediaType { get { return inner.MediaType; } }
                public override MessageVersion MessageVersion { get { return inner.MessageVersion; } }
                /// <summary>
                /// The substitution applies here too, so the encoder accepts a request without a
                /// header instead of rejecting it.
                /// </summary>
                public override bool IsContentTypeSupported(string contentType) { return inner.IsContentTypeSupported(Or(contentType)); }
                public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType) { return inner.ReadMessage(buffer, bufferManager, Or(contentType)); }
                public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType) { return inner.ReadMessage(stream, maxSizeOfHeaders, Or(contentType)); }
                /// <summary>
                /// Writing passes straight through; only the reading side changes the content type.
                /// </summary>
                public override void WriteMessage(Message message, Stream stream) { inner.WriteMessage(message, stream); }
                public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset) { return inner.WriteMessage(message, maxMessageSize, bufferManager, messageOffset); }
            }
        }

        /// <summary>
        /// Maps every content type, JSON and XML included, to Raw, so no body is deserialized
        /// before it reaches an operation.
        /// </summary>
        private class RawContentTypeMapper : WebContentTypeMapper
        {
            public override WebContentFormat GetMessageFormatForContentType(string contentType)
            {
                return WebContentFormat.Raw;
            }
        }
    }
}
