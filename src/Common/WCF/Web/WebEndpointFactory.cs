using System;
using System.Net;
using System.Runtime.Serialization;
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
    /// failed call with a JSON error (status 500) that a script can read.
    /// </summary>
    internal static class WebEndpointFactory
    {
        /// <summary>The web binding with a message encoder that takes every request body for JSON.</summary>
        public static Binding CreateBinding(WebHttpBinding binding)
        {
            CustomBinding custom = new CustomBinding(binding);
            WebMessageEncodingBindingElement encoding = custom.Elements.Find<WebMessageEncodingBindingElement>();
            if (encoding != null)
                encoding.ContentTypeMapper = new JsonContentTypeMapper();
            return custom;
        }

        private class JsonContentTypeMapper : WebContentTypeMapper
        {
            public override WebContentFormat GetMessageFormatForContentType(string contentType)
            {
                return WebContentFormat.Json;
            }
        }

        /// <summary>Answers the endpoint's failed calls with a JSON error.</summary>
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
            }

            public void Validate(ServiceEndpoint endpoint)
            {
            }
        }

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
                return false;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
            {
                JsonError body = new JsonError();
                body.Message = error.Message;
                body.ExceptionType = error.GetType().FullName;
                fault = Message.CreateMessage(version, "", body, new DataContractJsonSerializer(typeof(JsonError)));
                fault.Properties.Add(WebBodyFormatMessageProperty.Name, new WebBodyFormatMessageProperty(WebContentFormat.Json));
                HttpResponseMessageProperty response = new HttpResponseMessageProperty();
                response.StatusCode = HttpStatusCode.InternalServerError;
                response.Headers[HttpResponseHeader.ContentType] = "application/json";
                fault.Properties.Add(HttpResponseMessageProperty.Name, response);
            }
        }
    }
}
