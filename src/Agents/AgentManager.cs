/*
 * Builds a fixed registry of agent instances keyed by type and drives their lifecycle.
 * InitializeAgents decides from the server's run mode which agents are required, Start restarts
 * the media-database agents, and a separate thread starts the required agents that are still
 * loaded. Other methods look agents up by type or class name, pass events to running agents, and
 * start or restart the agents that depend on a given one. Beside the dictionary, the isRunning
 * flag is the only shared state: Start does nothing while it is set, and Stop and MarkStopped
 * clear it. InitializeAgents has to run first, because the dictionary starts empty.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Windows.Forms;
using System.Web.Hosting;
using elnoTo.Common;

namespace elnoTo.Agents
{
    class AgentManager : IDisposable
    {
        /// <summary>
        /// Returns the live dictionary itself, so callers see whatever the latest InitializeAgents
        /// call put in it.
        /// </summary>
        internal Dictionary<Type, AgentBase> Agents { get { return agents; } }

        /// <summary>
        /// Keyed by concrete agent type, so each type holds at most one instance, and Add throws if
        /// the same key is added twice.
        /// </summary>
        private Dictionary<Type, AgentBase> agents = new Dictionary<Type, AgentBase>();

        private bool isRunning = false;

        public void InitializeAgents()
        {
            Logger.LogVerbose("Loading agents...");

            // Clearing first lets a repeat call rebuild the registry instead of throwing on
            // duplicate keys.
            agents.Clear();

            // Later loops that walk backwards with ElementAt depend on the dictionary's
            // enumeration order, which the Dictionary API does not promise matches this insertion
            // order.
            agents.Add(typeof(ActivationMonitorAgent), new ActivationMonitorAgent());
            agents.Add(typeof(WcfHostAgent2), new WcfHostAgent2());
            agents.Add(typeof(WcfHostAgent), new WcfHostAgent());
            agents.Add(typeof(ForegroundAgent), new ForegroundAgent());
            agents.Add(typeof(SettingsAgent), new SettingsAgent());
            agents.Add(typeof(WebServerAgent), new WebServerAgent());
            agents.Add(typeof(ITunesAgent), new ITunesAgent());
            agents.Add(typeof(ProcessWatcherAgent), new ProcessWatcherAgent());
            agents.Add(typeof(ITunesLibraryAgent), new ITunesLibraryAgent());
            agents.Add(typeof(MediaLibraryAgent), new MediaLibraryAgent());
            agents.Add(typeof(DlnaRendererAgent), new DlnaRendererAgent());
            agents.Add(typeof(TagWriterAgent), new TagWriterAgent());
            agents.Add(typeof(FolderWatchAgent), new FolderWatchAgent());
            agents.Add(typeof(ITunesImportAgent), new ITunesImportAgent());
            agents.Add(typeof(SecurityAgent), new SecurityAgent());
            agents.Add(typeof(ITunesQueueAgent), new ITunesQueueAgent());
            agents.Add(typeof(ConversionAgent), new ConversionAgent());
            agents.Add(typeof(ConversionAgent2), new ConversionAgent2());
            agents.Add(typeof(DvdConversionAgent), new DvdConversionAgent());
            agents.Add(typeof(PlaylistImportAgent), new PlaylistImportAgent());
            agents.Add(typeof(QueueAgent), new QueueAgent());
            agents.Add(typeof(VersionCheckAgent), new VersionCheckAgent());
            agents.Add(typeof(SyncAgent), new SyncAgent());
            agents.Add(typeof(SyncDownloadAgent), new SyncDownloadAgent());
            agents.Add(typeof(DriveArrivalAgent), new DriveArrivalAgent());
            agents.Add(typeof(ScheduleWindowAgent), new ScheduleWindowAgent());
            agents.Add(typeof(PowerStateAgent), new PowerStateAgent());
            agents.Add(typeof(ProcessMonitorAgent), new ProcessMonitorAgent());
            agents.Add(typeof(StreamingAgent), new StreamingAgent());
            agents.Add(typeof(ForegroundAggregatorAgent), new ForegroundAggregatorAgent());
            Logger.LogVerbose("Agents loaded");

            foreach (var agent in agents.Values)
            {
                // Only agents still in the Loaded state are initialized, but IsRequired below is
                // recomputed for every agent.
                if (agent.Status.State == AgentStatus.AgentStates.Loaded)
                    agent.Initialize();

                // For example, with RunMode Service, or ServiceRunMode Console whatever the
                // RunMode, an agent with the Service category bit is required. In
                // PopulateMediaDatabase mode the MediaDatabase bit decides. In any other case the
                // flag is false, so StartRequiredAgents and CheckLicenses never start the agent.
                agent.IsRequired = //If we're running as the service
                                   ((ServerState.RunMode == elnoToRunMode.Service || ServerState.ServiceRunMode == ServiceRunMode.Console) &&
                                    agent.Categories.BitCheck(AgentBase.AgentKind.Service)) ||
                                   //Or if we're populating the MediaDb
                                   (ServerState.RunMode == elnoToRunMode.PopulateMediaDatabase &&
                                    agent.Categories.BitCheck(AgentBase.AgentKind.MediaDatabase));
            }

            LogAgentStatus();
        }

        /*Returns an agent instance from the agent class name*/

        public AgentBase FindAgent(string classname)
        {
            // Linear scan using ordinal, case-sensitive string equality; the first match wins, and
            // null comes back when nothing matches.
            foreach (var agent in Agents.Values)
            {
                if (agent.ClassName == classname)
                    return agent;
            }

            return null;
        }

        public T GetAgent<T>() where T : AgentBase
        {
            // The lookup matches the exact type T only, so asking for a base type finds nothing
            // and returns null.
            return (agents.ContainsKey(typeof (T)))
                       ? agents[typeof (T)] as T
                       : null;
        }


        public bool IsRunning
        {
            get { return isRunning; }
        }

        /// <summary>
        /// Clears only the manager's flag; unlike Stop, it neither touches the agents nor launches
        /// the background thread.
        /// </summary>
        public void MarkStopped()
        {
            isRunning = false;
        }

        public void ResetAgentQueue(AgentBase agent)
        {
            Logger.LogVerbose("Resetting the ready queue of agent " + agent.ClassName + ".");

            // Ready items in the shared server queue under the agent's QueueName are cleared only
            // for agents at the Queued stage; the agent's own ready queue is cleared in every
            // case.
            if (agent.Stage == AgentBase.StartupStage.Queued)
            {
                ServerState.Queue.ClearQueueByStatus(agent.QueueName, QueueItem.QueueItemStatus.Ready);
            }

            agent.ClearReadyQueue();
        }

        public bool Start()
        {
            // Guards against a second Start while the flag is set; the caller gets false and
            // nothing is restarted.
            if (IsRunning)
            {
                Logger.LogVerbose("Agents are already running");
                return false;
            }

            Logger.LogVerbose("Starting agents");

            // Walks from the last element to the first. Only agents with the MediaDatabase bit and
            // without the Persistent bit are restarted, each one waiting for the restart, and then
            // marked running; no other agent is started here.
            for (var x = agents.Values.Count - 1; x >= 0; x--)
            {
                var agent = agents.Values.ElementAt(x);
                if (agent.Categories.BitCheck(AgentBase.AgentKind.MediaDatabase) &&
                    !agent.Categories.BitCheck(AgentBase.AgentKind.Persistent))
                {
                    agent.Restart(true);
                    agent.IsRunning = true;
                }
            }

            isRunning = true;
            Logger.LogVerbose("Agents started");
            return true;
        }

        public bool Stop()
        {
            // Passing true means the background pass starts only required agents with AlwaysRun.
            // The thread is not joined, so the flags below are cleared while that pass may still
            // be running.
            Logger.LogVerbose("Received shutdown request for all agents is");

            RunAgentsInBackground(true);

            isRunning = false;

            foreach (var agent in agents.Values) agent.IsRunning = false;

            Logger.LogVerbose("Agents have all shut down");
            return true;
        }

        public void CheckLicenses()
        {
            foreach (var agent in agents.Values)
            {
                // A running agent that is not licensed is restarted. A loaded agent is started
                // only when it is licensed, able to run and required, and all four conditions must
                // hold.
                if (agent.Status.State == AgentStatus.AgentStates.Running && !agent.IsLicensed)
                {
                    Logger.LogVerbose("Attempting restart of agent " + agent.ClassName + " which can now be licensed");
                    agent.Restart(true);
                }
                if (agent.Status.State == AgentStatus.AgentStates.Loaded &&
                    agent.IsLicensed && agent.CanRunType && agent.IsRequired)
                {
                    Logger.LogVerbose("Starting agent " + agent.ClassName);
                    agent.Start();
                }
            }
        }

        private void StartRequiredAgents(object state)
        {
            // The flag arrives boxed through Thread.Start's object parameter, as
            // RunAgentsInBackground supplies it.
            var stopping = (bool) state;

            Logger.LogVerbose("Executing all loaded threads");
            LogAgentStatus();

            foreach (var agent in Agents.Values)
            {
                // Each agent gets its own try block, so one failing Start is logged and the loop
                // goes on to the next agent.
                try
                {
                    // Example: with stopping true, a required agent with AlwaysRun false is
                    // skipped, while a required AlwaysRun agent in the Loaded state is started.
                    // Agents that are not required are never started here.
                    if (agent.IsRequired == false || (agent.AlwaysRun == false && stopping))
                        continue;
                    if (agent.Status.State == AgentStatus.AgentStates.Loaded)
                    {
                        Logger.LogVerbose(" | " + agent.ClassName + " | starting");
                        agent.Start();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("ERROR WHILE STARTING AGENT" + ex.ToString());
                }
            }

            Logger.LogVerbose("All loaded threads have been executed");
            LogAgentStatus();
        }

        public void Dispose()
        {
            foreach (var agent in Agents.Values)
            {
                // Exceptions from each Dispose are discarded so that every remaining agent still
                // gets its Dispose call.
                try
                {
                    agent.Dispose();
                }
                catch (Exception ex)
                {
                }
            }
        }

        public void StopAgent(AgentBase agent, bool waitForStop)
        {
            agent.Stop(waitForStop);
        }

        /// <summary>
        /// An unregistered type only logs a message; no exception reaches the caller.
        /// </summary>
        public void RestartAgent<T>(bool waitForStop) where T : AgentBase
        {
            var result = GetAgent<T>();
            if (result != null)
            {
                result.Restart(waitForStop);
            }
            else
            {
                Logger.LogVerbose("Unable to get this agent");
            }
        }

        public void ActivateAgentInstance(AgentBase agent, bool forcerun)
        {
            // A null agent, for example from ActivateAgent with an unregistered type, only logs a
            // message and returns.
            if (agent == null)
            {
                Logger.LogVerbose("Unable to activate the requested agent");
                return;
            }

            agent.Start();

            // After the agent starts, every other agent still Loaded that lists this agent's type
            // in DependentAgents is started too. Only direct dependents are checked.
            for (var x = Agents.Values.Count - 1; x >= 0; x--)
            {
                var dependent = Agents.Values.ElementAt(x);
                if (!dependent.Equals(agent) &&
                    dependent.Status.State == AgentStatus.AgentStates.Loaded &&
                    dependent.DependentAgents.Contains(agent.GetType()))
                {
                    Logger.LogVerbose("The agent \"" +
                                      dependent.ClassName +
                                      "\" is dependent on elnotoagent " +
                                      agent.ClassName +
                                      " and will need to be shut down as well, processing this now..");
                    dependent.Start();
                }
            }
        }

        public void ActivateAgent<T>(bool forcerun)
            where
                T : AgentBase
        {
            // GetAgent returns null for an unregistered type, and ActivateAgentInstance handles
            // that case.
            ActivateAgentInstance(GetAgent<T>(), forcerun);
        }

        public void RunAgentsInBackground(bool stopping)
        {
            Logger.LogVerbose("Starting the agent thread");
            // Each call creates a new thread, which is a foreground thread by default and so keeps
            // the process alive until the pass finishes.
            new Thread(StartRequiredAgents).Start(stopping);
        }

        public void RaiseAgentEvent(EventType messageEvent, string messageData)
        {
            foreach (var agent in Agents.Values)
            {
                // Only agents in the Running state receive the event, in dictionary enumeration
                // order.
                if (agent.Status.State != AgentStatus.AgentStates.Running) continue;
                agent.OnEvent(messageEvent, messageData);
            }
        }

        public void DisableAllAgents()
        {
            // Restarts every registered agent in reverse order, waiting each time, whatever its
            // category or state.
            for (var x = Agents.Values.Count - 1; x >= 0; x--)
            {
                var agent = Agents.Values.ElementAt(x);
                agent.Restart(true);
            }

            LogAgentStatus();
        }

        /// <summary>
        /// Leaves toStop itself alone and restarts every other running agent whose DependentAgents
        /// lists toStop's type.
        /// </summary>
        public void RemoveAgent(AgentBase toStop)
        {
            for (var x = Agents.Values.Count - 1; x >= 0; x--)
            {
                var agent = Agents.Values.ElementAt(x);
                if (!agent.Equals(toStop) &&
                    agent.Status.State == AgentStatus.AgentStates.Running &&
                    agent.DependentAgents.Contains(toStop.GetType()))
                {
                    Logger.LogVerbose("The thread \"" +
                                      agent.ClassName +
                                      "\" is dependent on elnotoagent " +
                                      toStop +
                                      " and will need to be shut down as well, processing this now..");
                    agent.Restart(true);
                }
            }
        }

        public void LogAgentStatus()
        {
            Logger.LogVerbose("Dumping all loaded agents");
            foreach (var agent in Agents.Values)
            {
                // "Queued for restart" is printed for every required agent, and Status is appended
                // through its string conversion.
                Logger.LogVerbose(" | " + agent.ClassName + " | " + (agent.IsRequired ? "Queued for restart" : "") + " | " + agent.Status);
            }
        }
    }
}
