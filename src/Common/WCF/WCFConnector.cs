namespace elnoTo.WCF
{
    using elnoTo.Agents;
    using elnoTo.Common;
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    /// <summary>
    /// A client connection to an elnoTo WCF service (IElnoTo): to the local service (address "") or to another server
    /// (its net.tcp address, Server.WCFAddress). Connect opens the channel and calls ConnectEx; wcfClient is the proxy;
    /// Close disconnects. Used by the foreground instance (ForegroundAgent), by the service's foreground aggregator
    /// (ForegroundAggregatorAgent) and by library sharing (SyncAgent). The events the other side sends to this session
    /// are passed on to this process's own clients.
    /// </summary>
    internal class WCFConnector
    {
        /// <summary>The local service's named pipe (WcfHostAgent2).</summary>
        public const string LocalPipeAddress = "net.pipe://localhost/DoinkCats";

        private DuplexChannelFactory<IElnoTo> factory = null;

        /// <summary>The proxy of the connected service; null when not connected.</summary>
        public IElnoTo wcfClient { get; private set; }

        /// <summary>Connects as this machine's user, without the named pipe.</summary>
        public bool Connect(TimeSpan timeout, string address, bool receivesEvents, string clientType)
        {
            return Connect(timeout, address, Utils.CurrentUser, Utils.CurrentMachineName, receivesEvents, false, clientType);
        }

        /// <summary>
        /// Opens the connection and registers this client (ConnectEx). address "" is the local service: its named pipe
        /// when useNamedPipe, else its net.tcp endpoint on NetTcpServicePort. False when the service cannot be reached.
        /// </summary>
        public bool Connect(TimeSpan timeout, string address, string user, string client, bool receivesEvents, bool useNamedPipe, string clientType)
        {
            Close();
            string uri = address;
            try
            {
                Binding binding;
                if (useNamedPipe)
                {
                    var pipeBinding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
                    pipeBinding.MaxReceivedMessageSize = ConfigurationStatic.WCFMaxReceivedMessageSize;
                    pipeBinding.ReaderQuotas.MaxArrayLength = ConfigurationStatic.WCFMaxArrayLength;
                    pipeBinding.ReaderQuotas.MaxDepth = ConfigurationStatic.WCFMaxArrayLength;
                    pipeBinding.ReaderQuotas.MaxStringContentLength = ConfigurationStatic.WCFMaxArrayLength;
                    pipeBinding.ReaderQuotas.MaxBytesPerRead = ConfigurationStatic.WCFMaxReceivedMessageSize;
                    pipeBinding.ReaderQuotas.MaxNameTableCharCount = ConfigurationStatic.WCFMaxArrayLength;
                    binding = pipeBinding;
                    if (string.IsNullOrEmpty(uri))
                        uri = LocalPipeAddress;
                }
                else
                {
                    var tcpBinding = new NetTcpBinding(SecurityMode.None);
                    tcpBinding.MaxReceivedMessageSize = ConfigurationStatic.WCFMaxReceivedMessageSize;
                    tcpBinding.ReaderQuotas.MaxArrayLength = ConfigurationStatic.WCFMaxArrayLength;
                    tcpBinding.ReaderQuotas.MaxDepth = ConfigurationStatic.WCFMaxArrayLength;
                    tcpBinding.ReaderQuotas.MaxStringContentLength = ConfigurationStatic.WCFMaxArrayLength;
                    tcpBinding.ReaderQuotas.MaxBytesPerRead = ConfigurationStatic.WCFMaxReceivedMessageSize;
                    tcpBinding.ReaderQuotas.MaxNameTableCharCount = ConfigurationStatic.WCFMaxArrayLength;
                    binding = tcpBinding;
                    if (string.IsNullOrEmpty(uri))
                        uri = "net.tcp://localhost:" + ServerState.Config.GetIntParameter(ParameterNames.NetTcpServicePort) + "/elnoToSecure";
                }
                binding.OpenTimeout = timeout;
                binding.ReceiveTimeout = TimeSpan.MaxValue;

                Logger.LogVerbose("WCFConnector: connecting to " + uri + " as " + clientType);
                factory = new DuplexChannelFactory<IElnoTo>(new InstanceContext(new EventRelay()), binding, new EndpointAddress(uri));
                IElnoTo channel = factory.CreateChannel();
                ((IClientChannel)channel).Open();
                wcfClient = channel;
                string version = wcfClient.ConnectEx(user, client, receivesEvents, clientType);
                Logger.LogVerbose("WCFConnector: connected to " + uri + ", server version " + version);
                return true;
            }
            catch (Exception e)
            {
                Logger.LogVerbose("WCFConnector: could not connect to " + uri + ": " + e.Message);
                Close();
                return false;
            }
        }

        /// <summary>Disconnects from the service and closes the channel.</summary>
        public void Close()
        {
            if (wcfClient != null)
            {
                IClientChannel channel = (IClientChannel)wcfClient;
                wcfClient = null;
                try
                {
                    if (channel.State == CommunicationState.Opened)
                    {
                        ((IElnoTo)channel).Disconnect();
                        // Mono's net.tcp session close waits for an answer that never comes: the session ended with Disconnect
                        channel.Abort();
                    }
                    else
                    {
                        channel.Abort();
                    }
                }
                catch (Exception e)
                {
                    Logger.LogVerbose("WCFConnector: error while disconnecting: " + e.Message);
                    channel.Abort();
                }
            }
            if (factory != null)
            {
                try
                {
                    factory.Close();
                }
                catch (Exception)
                {
                    factory.Abort();
                }
                factory = null;
            }
        }

        /// <summary>Passes the events of the other side on to this process's clients.</summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private class EventRelay : IElnoToCallback
        {
            public void OnTrackAction(Common.Action action, CachedFile cachedFile, int index, CachedFileStatus status, DeleteReason reason)
            {
                HomeServerService.NotifyTrackActionWithReason(action, cachedFile, index, status, reason);
            }

            public void OnPlaylistChange(Common.Action action, ulong playlistID, ulong trackID, CachedFile cachedFile)
            {
                HomeServerService.NotifyPlaylistChanged(action, playlistID, trackID, cachedFile);
            }

            public void OnStatusMessage(DateTime time, string message)
            {
                HomeServerService.NotifyStatusMessage(message);
            }

            public void OnSyncServersChange()
            {
                HomeServerService.NotifySyncServersChanged();
            }

            public void OnSyncSubscriptionChange(SyncSubscription subscription)
            {
                HomeServerService.NotifySyncSubscriptionChanged(subscription);
            }

            public void OnConversionChange(Common.Action action, Conversion conversion)
            {
                HomeServerService.NotifyConversionChanged(action, conversion);
            }

            public void OnStatusChange(Status status)
            {
                HomeServerService.NotifyStatusChanged(status);
            }

            public void OnAgentStatusChange(AgentStatus agentStatus)
            {
                HomeServerService.NotifyAgentStatusChanged(agentStatus);
            }
        }
    }
}
