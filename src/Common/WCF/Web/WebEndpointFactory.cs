/*
 * CreateBinding copies a WebHttpBinding into a CustomBinding and swaps its web encoding element
 * for EmptyBodyEncodingBindingElement. That element's factory hands out one EmptyBodyEncoder,
 * which forwards every call to the inner web encoder except the reading of an empty body.
 * JsonContentTypeMapper is set on the inner element before the swap. ErrorHandlerBehavior, added
 * to an endpoint, installs JsonErrorHandler on its channel dispatcher and wraps each operation's
 * formatter in JsonRequestFormatter, which fills the parameters itself and leaves the reply to the
 * wrapped formatter. Binding and behaviour are separate, so an endpoint gets both features only
 * when it is given both.
 */
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Xml;
using System.Runtime.Serialization.Json;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace elnoTo.Web
{
    /// <summary>
    /// What the JSON (web script) endpoints of the WCF host are built with (WcfHostAgent): their binding, which reads
    /// every request body as JSON whatever content type a browser sends, and their error handling, which answers a
    /// failed call with a JSON error (status 500) that a script can read, a POST with an empty body (which Mono's web
    /// encoder cannot read, on a thread whose exception ends the process) taken as a call without parameters, and their reading of a request's parameters from
    /// its wrapped JSON body ({"name":value,...}), which Mono's WebScriptEnablingBehavior looks for inside a "d" member.
    /// </summary>
    internal static class WebEndpointFactory
    {
        /// <summary>The web binding with a message encoder that takes every request body for JSON.</summary>
        public static Binding CreateBinding(WebHttpBinding binding)
        {
            // Copying the elements into a CustomBinding makes the encoding element replaceable,
            // which a WebHttpBinding itself does not allow.
            CustomBinding custom = new CustomBinding(binding);
            // Find returns null when there is no web encoding element, and the copied binding is
            // then returned unchanged.
            WebMessageEncodingBindingElement encoding = custom.Elements.Find<WebMessageEncodingBindingElement>();
            if (encoding != null)
            {
                // The mapper is set on the inner element before wrapping, so the encoder factory
                // it builds later reads text/plain or form-encoded bodies as JSON too.
                encoding.ContentTypeMapper = new JsonContentTypeMapper();
                // The element is replaced at the same index, so the encoder stays just before the
                // transport, the order a custom binding needs.
                custom.Elements[custom.Elements.IndexOf(encoding)] = new EmptyBodyEncodingBindingElement(encoding);
            }
            return custom;
        }

        /// <summary>The web encoding, with an empty request body read as an empty JSON message.</summary>
        private class EmptyBodyEncodingBindingElement : MessageEncodingBindingElement
        {
            private readonly WebMessageEncodingBindingElement encoding;

            public EmptyBodyEncodingBindingElement(WebMessageEncodingBindingElement encoding)
            {
                this.encoding = encoding;
            }

            public override MessageVersion MessageVersion
            {
                get { return encoding.MessageVersion; }
                set { encoding.MessageVersion = value; }
            }

            public override MessageEncoderFactory CreateMessageEncoderFactory()
            {
                // The inner factory is wrapped rather than replaced, so every setting of the web
                // element still shapes the encoder underneath.
                return new EmptyBodyEncoderFactory(encoding.CreateMessageEncoderFactory());
            }

            public override BindingElement Clone()
            {
                // The clone wraps a clone of the inner element, so copies made while building the
                // stack do not share one mutable inner element.
                return new EmptyBodyEncodingBindingElement((WebMessageEncodingBindingElement)encoding.Clone());
            }

            public override T GetProperty<T>(BindingContext context)
            {
                // Property queries such as reader quotas or the message version are answered by
                // the inner web element.
                return encoding.GetProperty<T>(context);
            }

            public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
            {
                // The transport finds its encoder by looking up a MessageEncodingBindingElement in
                // the binding parameters; without this line it would fall back to its default
                // encoder and skip the empty-body wrapper.
                context.BindingParameters.Add(this);
                return context.BuildInnerChannelListener<TChannel>();
            }

            public override bool CanBuildChannelListener<TChannel>(BindingContext context)
            {
                return context.CanBuildInnerChannelListener<TChannel>();
            }
        }

        private class EmptyBodyEncoderFactory : MessageEncoderFactory
        {
            private readonly MessageEncoderFactory factory;
            private readonly MessageEncoder encoder;

            public EmptyBodyEncoderFactory(MessageEncoderFactory factory)
            {
                this.factory = factory;
                // One wrapped encoder is built here and reused for every message the factory
                // serves.
                this.encoder = new EmptyBodyEncoder(factory.Encoder);
            }

            public override MessageEncoder Encoder
            {
                get { return encoder; }
            }

            public override MessageVersion MessageVersion
            {
                get { return factory.MessageVersion; }
            }
        }

        private class EmptyBodyEncoder : MessageEncoder
        {
            private readonly MessageEncoder encoder;

            public EmptyBodyEncoder(MessageEncoder encoder)
            {
                this.encoder = encoder;
            }

            public override string ContentType
            {
                get { return encoder.ContentType; }
            }

            public override string MediaType
            {
                get { return encoder.MediaType; }
            }

            public override MessageVersion MessageVersion
            {
                get { return encoder.MessageVersion; }
            }

            public override bool IsContentTypeSupported(string contentType)
            {
                return encoder.IsContentTypeSupported(contentType);
            }

            public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
            {
                // A buffered POST with no bytes becomes an empty JSON message instead of reaching
                // the inner encoder, which cannot read an empty body.
                if (buffer.Count == 0)
                    return EmptyMessage();
                return encoder.ReadMessage(buffer, bufferManager, contentType);
            }

            public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
            {
                MemoryStream body = new MemoryStream();
                // The streamed body is read fully into memory so that its length is known before
                // it is parsed.
                stream.CopyTo(body);
                if (body.Length == 0)
                    return EmptyMessage();
                // CopyTo left the position at the end; without rewinding, the inner encoder would
                // see an empty stream.
                body.Position = 0;
                return encoder.ReadMessage(body, maxSizeOfHeaders, contentType);
            }

            public override void WriteMessage(Message message, Stream stream)
            {
                encoder.WriteMessage(message, stream);
            }

            public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
            {
                return encoder.WriteMessage(message, maxMessageSize, bufferManager, messageOffset);
            }

            private Message EmptyMessage()
            {
                // A message made with a null action and no body has IsEmpty true, which
                // JsonRequestFormatter checks before reading parameters.
                Message message = Message.CreateMessage(MessageVersion, (string)null);
                // Marking the body format as JSON makes the web dispatcher handle it as a JSON
                // request.
                message.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
                return message;
            }
        }

        private class JsonContentTypeMapper : WebContentTypeMapper
        {
            public override WebContentFormat GetMessageFormatForContentType(string contentType)
            {
                // Every content type maps to JSON, for example "text/plain" or
                // "application/x-www-form-urlencoded".
                return WebContentFormat.Json;
            }
        }

        /// <summary>Answers the endpoint's failed calls with a JSON error and reads the requests' parameters.</summary>
        public class ErrorHandlerBehavior : IEndpointBehavior
        {
            public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
            {
            }

            public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
            {
            }

            public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
            {
                endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(new JsonErrorHandler());
                foreach (DispatchOperation operation in endpointDispatcher.DispatchRuntime.Operations)
                {
                    // Operations are matched by name; a dispatch operation with no description in
                    // the contract keeps its original formatter.
                    OperationDescription description = endpoint.Contract.Operations.Find(operation.Name);
                    if (description != null)
                        operation.Formatter = new JsonRequestFormatter(operation.Formatter, description);
                }
            }

            public void Validate(ServiceEndpoint endpoint)
            {
            }
        }

        /// <summary>Reads the parameters from the members of the request's JSON object; the reply is written as before.</summary>
        private class JsonRequestFormatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter formatter;
            private readonly OperationDescription operation;

            public JsonRequestFormatter(IDispatchMessageFormatter formatter, OperationDescription operation)
            {
                this.formatter = formatter;
                this.operation = operation;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                // An empty message, such as the one EmptyBodyEncoder makes for an empty POST, has
                // no body to read, so the parameters keep the values WCF put in the array.
                if (message.IsEmpty)
                    return;
                // Messages[0] describes the request; its body parts are the parameters, and each
                // part's Index is its position in the parameters array.
                MessagePartDescriptionCollection parts = operation.Messages[0].Body.Parts;
                XmlDictionaryReader reader = message.GetReaderAtBodyContents();
                // The JSON reader maps the object to a root element and each member to a child
                // element named after it, so {"playlistID":5,"URL":"x"} yields children playlistID
                // and URL.
                reader.ReadStartElement();
                while (reader.IsStartElement())
                {
                    MessagePartDescription part = null;
                    foreach (MessagePartDescription candidate in parts)
                    {
                        // The name match is ordinal and case-sensitive; a member with no matching
                        // parameter is skipped, and a parameter with no member stays unset.
                        if (candidate.Name == reader.LocalName)
                            part = candidate;
                    }
                    if (part == null)
                        reader.Skip();
                    else
                        parameters[part.Index] = new DataContractJsonSerializer(part.Type, part.Name).ReadObject(reader);
                }
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                // Replies are still written by the original formatter, so their shape is the same
                // as without this wrapper.
                return formatter.SerializeReply(messageVersion, parameters, result);
            }
        }

        /// <summary>
        /// Serialized as {"Message":...,"ExceptionType":...}; an ArgumentNullException, for
        /// example, gives ExceptionType "System.ArgumentNullException".
        /// </summary>
        [DataContract]
        private class JsonError
        {
            [DataMember]
            public string Message;

            [DataMember]
            public string ExceptionType;
        }

        private class JsonErrorHandler : IErrorHandler
        {
            public bool HandleError(Exception error)
            {
                // Returning false leaves WCF's default handling of the session in place; logging
                // is done by ScriptServiceBehavior's handler, not here.
                return false;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                JsonError body = new JsonError();
                body.Message = error.Message;
                body.ExceptionType = error.GetType().FullName;
                fault = Message.CreateMessage(version, "", body, new DataContractJsonSerializer(typeof(JsonError)));
                // Without this property, the web encoder would write the fault body as XML rather
                // than JSON.
                fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
                HttpResponseMessageProperty response = new HttpResponseMessageProperty();
                // Status 500 together with an application/json content type lets a script tell a
                // failed call apart and parse the error body.
                response.StatusCode = HttpStatusCode.InternalServerError;
                response.Headers[HttpResponseHeader.ContentType] = "application/json";
                fault.Properties.Add(HttpResponseMessageProperty.Name, response);
            }
        }
    }
}
