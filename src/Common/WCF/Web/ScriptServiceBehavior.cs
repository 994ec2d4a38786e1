using System;
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using elnoTo.Common;

namespace elnoTo.Web
{
    /// <summary>
    /// The service behaviour the WCF hosts (WcfHostAgent, WcfHostAgent2) give HomeServerService: an operation that
    /// fails with an exception a client (a script, a desktop client, a foreground instance) sees only as a fault is
    /// written to the server's log, on every endpoint of the host.
    /// </summary>
    internal class ScriptServiceBehavior : IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcherBase dispatcherBase in serviceHostBase.ChannelDispatchers)
            {
                ChannelDispatcher dispatcher = dispatcherBase as ChannelDispatcher;
                if (dispatcher != null)
                    dispatcher.ErrorHandlers.Add(new LoggingErrorHandler());
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }

        private class LoggingErrorHandler : IErrorHandler
        {
            public bool HandleError(Exception error)
            {
                Logger.LogVerbose("elnoTo.WCF: an operation failed: " + error.ToString());
                return false;
            }

            public void ProvideFault(Exception error, MessageVersion version, ref System.ServiceModel.Channels.Message fault)
            {
            }
        }
    }
}
