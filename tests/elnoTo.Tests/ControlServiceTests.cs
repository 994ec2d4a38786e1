using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Threading;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.Common.Plugins;
using elnoTo.WCF;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>The WCF control service as the program hosts it: sessions and events, parameters, status, agents, plugins.</summary>
    [Collection("Program")]
    public class ControlServiceTests
    {
        private readonly ProgramFixture program;

        public ControlServiceTests(ProgramFixture program)
        {
            this.program = program;
        }

        [Fact]
        public void AConnectedClientReceivesStatusAndAgentStatusEvents()
        {
            // a client of its own: WCFConnector passes the events it receives on to this process's clients
            var events = new Events();
            // The InstanceContext routes the service's callbacks to events.
            var factory = new DuplexChannelFactory<IElnoTo>(new InstanceContext(events), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + program.WcfPort + "/elnoToSecure");
            // A new channel is made on each attempt, as a WCF channel that has faulted cannot be
            // used again; Connect answers with the program's version.
            IElnoTo client = ProgramFixture.Retried(() =>
            {
                IElnoTo channel = factory.CreateChannel();
                Assert.Equal(ConfigurationStatic.Version, channel.Connect("user", "test"));
                return channel;
            });

            // A status is pushed now, and stopping and starting the agent pushes agent status
            // changes.
            HomeServerService.NotifyCurrentStatus();
            client.AgentStop("SettingsAgent");
            client.AgentStart("SettingsAgent");
            DateTime giveUp = DateTime.Now.AddSeconds(10);
            // Callbacks keep arriving on WCF threads, so each check reads a snapshot; the wait
            // gives up after 10 seconds and the asserts below report what was missing.
            while (!(events.Received.ToArray().Any(e => e is Status) && events.Received.ToArray().OfType<AgentStatus>().Any(s => s.AgentName == "SettingsAgent")) && DateTime.Now < giveUp)
            {
                Thread.Sleep(100);
            }
            Assert.Contains(events.Received, e => e is Status);
            Assert.Contains(events.Received, e => (e as AgentStatus)?.AgentName == "SettingsAgent");

            client.Disconnect();
            ((IClientChannel)client).Abort();
        }

        [Fact]
        public void AParameterSetIsReadBack()
        {
            WCFConnector connector = program.Connect(false);
            connector.wcfClient.SetParameter(ParameterNames.MetadataLanguage, "fr");
            Assert.Equal("fr", connector.wcfClient.GetParameter(ParameterNames.MetadataLanguage));
            Assert.Equal("fr", connector.wcfClient.GetParameters()[ParameterNames.MetadataLanguage]);
            connector.Close();
        }

        [Fact]
        public void TheStatusAndTheMessagesAreRead()
        {
            ServerState.Messages.AddMessage(new Message("test", "a message for the clients", MessageSeverity.Warning, MessageType.General));
            WCFConnector connector = program.Connect(false);
            Assert.Equal(Environment.MachineName, connector.wcfClient.Status().ServerName);
            Assert.Contains(connector.wcfClient.GetMessages(100), m => m.Text == "a message for the clients");
            connector.Close();
        }

        [Fact]
        public void TheAgentsAreListedAndOneIsStoppedAndStartedAndAnUnknownNameIsRefused()
        {
            WCFConnector connector = program.Connect(false);
            List<AgentStatus> agents = connector.wcfClient.AgentStatuses();
            Assert.Equal(ServerState.AgentHost.Agents.Count, agents.Count);
            Assert.Equal(AgentStatus.AgentStates.Running, agents.Single(a => a.AgentName == "SettingsAgent").State);

            connector.wcfClient.AgentStop("SettingsAgent");
            Assert.Equal(AgentStatus.AgentStates.Stopped, connector.wcfClient.AgentStatuses().Single(a => a.AgentName == "SettingsAgent").State);
            connector.wcfClient.AgentStart("SettingsAgent");
            Assert.Equal(AgentStatus.AgentStates.Running, connector.wcfClient.AgentStatuses().Single(a => a.AgentName == "SettingsAgent").State);

            // An unknown agent name must not fault the channel (Ping still answers) and must leave
            // every agent's state as it was.
            connector.wcfClient.AgentStart("NoSuchAgent");
            Assert.True(connector.wcfClient.Ping(true));
            Assert.Equal(agents.Select(a => a.AgentName + a.State), connector.wcfClient.AgentStatuses().Select(a => a.AgentName + a.State));
            connector.Close();

            // the WCF host started while another program holds its port does not run; once the port is free it does
            AgentBase wcf = ServerState.AgentHost.GetAgent<WcfHostAgent>();
            wcf.Restart(true);
            // The listener takes the port on every interface, so the host cannot bind it.
            var holder = System.Net.Sockets.TcpListener.Create(program.WcfPort);
            holder.Start();
            try
            {
                // Start must return with the port taken, leaving the agent Stopped.
                wcf.Start();
                Assert.Equal(AgentStatus.AgentStates.Stopped, wcf.Status.State);
            }
            finally
            {
                // The port is freed in finally so that a failed assert does not leave the later
                // tests without a host.
                holder.Stop();
            }
            wcf.Start();
            Assert.Equal(AgentStatus.AgentStates.Running, wcf.Status.State);
            // A new connection shows the restarted host serves again.
            connector = program.Connect(false);
            Assert.True(connector.wcfClient.Ping(true));
            connector.Close();
        }

        [Fact]
        public void ThePluginsAreListedAndTheirSettingsAndMessagesReachThem()
        {
            // Loads the test assembly itself as a plugin assembly, which brings in EchoPlugin.
            ServerState.Plugins.LoadPluginAssembly(typeof(EchoPlugin).Assembly.Location);
            WCFConnector connector = program.Connect(false);
            // a plugin's own type is not known to the data contract of GetPlugins, so the list is read in-process
            Assert.Contains(new HomeServerService().GetPlugins(), p => p.Guid == EchoPlugin.Id && p.Enabled);
            Assert.True(connector.wcfClient.SetPluginSettings(EchoPlugin.Id, new Dictionary<string, string> { { "greeting", "hello" } }));
            Assert.Equal("hello", connector.wcfClient.GetPluginSettings(EchoPlugin.Id)["greeting"]);
            // The echo puts the message id first; it travels as a ulong, so 7UL is expected.
            Assert.Equal(new object[] { 7UL, "ping" }, connector.wcfClient.SendPluginMessage(EchoPlugin.Id, 7, new object[] { "ping" }));
            connector.Close();
        }

        [Fact]
        public void TheJsonEndpointAnswersAPostWithParametersAndKeepsCredentials()
        {
            int port = Utils.GetRandomUnusedPort();
            // A second program with its own JSON port and an AccountName of its own, so the
            // fixture's settings are untouched.
            using (Process process = ProgramFixture.StartSecond("<setting name=\"WebVersionServicePort\">" + port + "</setting><setting name=\"AccountName\">owner</setting>"))
            {
                try
                {
                    // Parameter names go over JSON as their integer value, and the answer is
                    // wrapped in an object under "d".
                    Assert.Equal("{\"d\":\"owner\"}", Post(port, "GetParameter", "{\"name\":" + (int)ParameterNames.AccountName + "}"));
                    // The reply to SetParameter is ignored: what counts is that AccountName reads
                    // the same afterwards.
                    Post(port, "SetParameter", "{\"name\":" + (int)ParameterNames.AccountName + ",\"value\":\"intruder\"}");
                    Assert.Equal("{\"d\":\"owner\"}", Post(port, "GetParameter", "{\"name\":" + (int)ParameterNames.AccountName + "}"));
                    // An empty body is accepted, and the second program has no messages to give.
                    Assert.Equal("{\"d\":[]}", Post(port, "GetMessages", ""));
                }
                finally
                {
                    // Killed in finally so the second program never outlives the test.
                    process.Kill();
                }
            }
        }

        /// <summary>
        /// POSTs a JSON body to /elnoTo/operation on the loopback address; WebClient throws on an
        /// error status, which fails the calling test.
        /// </summary>
        internal static string Post(int port, string operation, string body)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString("http://127.0.0.1:" + port + "/elnoTo/" + operation, body);
            }
        }

        /// <summary>
        /// Multiple concurrency without a synchronization context lets callbacks run on WCF threads
        /// at any time, even while the test thread is sleeping or inside a call; hence the
        /// synchronized list.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private class Events : IElnoToCallback
        {
            public readonly SynchronizedCollection<object> Received = new SynchronizedCollection<object>();

            public void OnTrackAction(Common.Action action, CachedFile cachedFile, int index, CachedFileStatus status, DeleteReason reason) { }
            public void OnPlaylistChange(Common.Action action, ulong playlistID, ulong trackID, CachedFile cachedFile) { }
            public void OnStatusMessage(DateTime time, string message) { }
            public void OnSyncServersChange() { }
            public void OnSyncSubscriptionChange(SyncSubscription subscription) { }
            public void OnConversionChange(Common.Action action, Conversion conversion) { }
            public void OnStatusChange(Status status) { Received.Add(status); }
            public void OnAgentStatusChange(AgentStatus agentStatus) { Received.Add(agentStatus); }
        }
    }

    /// <summary>A plugin that answers a message with the message and its parameters.</summary>
    public class EchoPlugin : ElnoToPlugin
    {
        /// <summary>
        /// A fixed id, so the tests can address the plugin by it.
        /// </summary>
        public const string Id = "5e3a0c8e-0d7a-4d1b-9a52-0a7e5e1c0b55";

        public override void Register()
        {
            Guid = Id;
            Name = "Echo";
        }

        public override object[] OnMessage(ulong message, object[] parameters)
        {
            // Returns the message id followed by the parameters, in order.
            return new object[] { message }.Concat(parameters).ToArray();
        }
    }
}
