using System;
using System.Collections.Generic;
using System.Threading;
using elnoTo.Common;

namespace elnoTo.Agents
{
    /// <summary>
    /// The base of every agent AgentManager hosts. An agent sets what it is in InitProc; Start runs StartProc and then,
    /// on a worker thread, either OnQueueItem for each item of its queue (QueueName) from ServerState.Queue, or
    /// PerformTask every PollInterval. Restart stops it (StopProc) and makes it startable again. Every change of its
    /// Status is pushed to the clients (WCF.HomeServerService.NotifyAgentStatusChanged).
    /// </summary>
    internal abstract class AgentBase : IDisposable
    {
        #region Enums

        /// <summary>What kind of agent this is. Service is no bit: every agent runs in the service.</summary>
        [Flags]
        public enum AgentKind
        {
            Service = 0,
            MediaDatabase = 1,
            Persistent = 2,
            Packed = 4,
            Minimal = 8,
            Standard = 16,
            Background = 32,
            Licensing = 64,
            Wcf = 128,
            WebServer = 256,
            LibraryWatcher = 512,
            Device = 1024,
            Sync = 2048,
            Maintenance = 4096,
            Multiple = 8192,
            Automatic = 16384,
            Foreground = 32768,
            TimerThread = 65536,
            Good = 131072,
            Core = 262144,
            Library = 524288
        }

        /// <summary>When and how the agent runs. NotScheduled: no loop, only StartProc and StopProc.</summary>
        public enum StartupStage
        {
            Core,
            Early,
            Late,
            Extended,
            Immediate,
            Deferred,
            Incoming,
            Expert,
            Slave,
            Poll,
            Queue,
            Queued,
            Time,
            NotScheduled
        }

        /// <summary>The priority of the agent's worker thread.</summary>
        public enum AgentPriority
        {
            Normal,
            Low,
            Highest
        }

        #endregion

        #region Fields

        /// <summary>
        /// How long the loop waits when PollInterval is zero, for example a queue agent with an
        /// empty queue.
        /// </summary>
        private static readonly TimeSpan DefaultQueueInterval = new TimeSpan(0, 0, 5);
        private static readonly TimeSpan StopTimeout = new TimeSpan(0, 0, 30);

        private readonly AgentStatus status = new AgentStatus();
        private readonly List<Type> dependentAgents = new List<Type>();
        /// <summary>
        /// Auto-reset: one Set releases one wait, and a Set made while the loop is busy is kept, so
        /// the next wait returns at once.
        /// </summary>
        private readonly AutoResetEvent wakeUp = new AutoResetEvent(false);
        private readonly object padlock = new object();
        private Thread worker = null;
        private bool initialized = false;
        private bool started = false;
        private volatile bool stopRequested = false;
        private Run currentRun = null;
        private volatile bool paused = false;
        private bool canRunType = true;

        #endregion

        protected AgentBase()
        {
            Name = "";
            Description = "";
            Stage = StartupStage.Core;
            Categories = AgentKind.Service;
            Priority = AgentPriority.Normal;
            PollInterval = TimeSpan.Zero;
            QueueName = QueueType.None;
            UpdateStatusNames();
        }

        #region Set by the agents in InitProc

        public string Name { get; protected set; }

        public string Description { get; protected set; }

        public StartupStage Stage { get; protected set; }

        public AgentKind Categories { get; protected set; }

        public AgentPriority Priority { get; protected set; }

        /// <summary>The time between two PerformTask calls (or between two looks at an empty queue).</summary>
        public TimeSpan PollInterval { get; protected set; }

        /// <summary>The agents this one needs; AgentManager starts and stops it with them.</summary>
        public List<Type> DependentAgents
        {
            get { return dependentAgents; }
        }

        /// <summary>The queue of ServerState.Queue this agent works off; None for no queue.</summary>
        public QueueType QueueName { get; protected set; }

        /// <summary>Started by AgentManager even in its stopping pass.</summary>
        public bool AlwaysRun { get; protected set; }

        /// <summary>Whether the agent can run in this run mode; a Foreground agent runs only in the foreground instance.</summary>
        public bool CanRunType
        {
            // A Foreground agent runs only when the run mode is Foreground, whatever canRunType
            // says.
            get { return canRunType && (!Categories.BitCheck(AgentKind.Foreground) || ServerState.RunMode == elnoToRunMode.Foreground); }
            protected set { canRunType = value; }
        }

        public AgentStatus Status
        {
            get { return status; }
        }

        #endregion

        #region Read by AgentManager and the WCF service

        /// <summary>The agent's unique name: its class name. Clients address agents by it.</summary>
        public string ClassName
        {
            get { return GetType().Name; }
        }

        public bool IsRequired { get; set; }

        /// <summary>Marked by AgentManager.Start/Stop for the agents it hands over.</summary>
        public bool IsRunning { get; set; }

        /// <summary>An agent a foreground instance takes over (Packed, not Minimal).</summary>
        public bool IsPrivileged
        {
            get { return Categories.BitCheck(AgentKind.Packed) && !Categories.BitCheck(AgentKind.Minimal); }
        }

        public bool StopRequested
        {
            get { return stopRequested; }
        }

        public virtual bool IsLicensed
        {
            get { return true; }
        }

        public virtual bool IsActive
        {
            get { return true; }
        }

        #endregion

        #region Overridables

        protected abstract void InitProc();

        /// <summary>Brings the agent up; true when it started.</summary>
        protected virtual bool StartProc()
        {
            return true;
        }

        protected virtual void StopProc(bool WaitForStop)
        {
        }

        /// <summary>One piece of work; true when it should be called again at once.</summary>
        protected virtual bool PerformTask()
        {
            return false;
        }

        protected virtual void OnQueueItem(QueueItem item)
        {
        }

        /// <summary>An event AgentManager.RaiseAgentEvent passes to the running agents.</summary>
        public virtual void OnEvent(EventType eventType, string data)
        {
        }

        #endregion

        #region Life cycle

        public void Initialize()
        {
            lock (padlock)
            {
                // Runs InitProc at most once, and only while the agent is still Loaded.
                if (initialized || status.State != AgentStatus.AgentStates.Loaded)
                    return;
                InitProc();
                initialized = true;
                UpdateStatusNames();
            }
        }

        public void Start()
        {
            Initialize();

            lock (padlock)
            {
                if (started || status.State == AgentStatus.AgentStates.Started)
                {
                    Logger.LogVerbose("Agent " + ClassName + " is already started");
                    return;
                }
                if (!Check(() => IsLicensed, "IsLicensed"))
                {
                    Logger.LogVerbose("Agent " + ClassName + " is not licensed and was not started");
                    return;
                }
                if (!CanRunType)
                {
                    Logger.LogVerbose("Agent " + ClassName + " does not run in run mode " + ServerState.RunMode + " and was not started");
                    return;
                }
                string dependency = DependencyNotRunning();
                if (dependency != null)
                {
                    Logger.LogVerbose("Agent " + ClassName + " needs " + dependency + ", which is not running, and was not started");
                    return;
                }
                stopRequested = false;
                paused = false;
            }

            // Checked outside the lock. An agent that is not active goes Idle without StartProc,
            // and started stays false, so a later Start tries again.
            if (!Check(() => IsActive, "IsActive"))
            {
                Logger.LogVerbose("Agent " + ClassName + " is not active");
                SetState(AgentStatus.AgentStates.Idle);
                return;
            }

            Logger.LogVerbose("Agent " + ClassName + " starting");
            // Started is set before StartProc runs, so a Restart arriving during StartProc still
            // calls StopProc.
            SetState(AgentStatus.AgentStates.Started);

            bool ok;
            try
            {
                ok = StartProc();
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Agent " + ClassName + " failed to start: " + ex);
                ok = false;
            }

            lock (padlock)
            {
                // A Restart came in while StartProc ran. No thread is made, and Restart leaves the
                // agent Loaded.
                if (stopRequested)
                    return;
                if (ok)
                {
                    started = true;
                    if (HasLoop)
                    {
                        // Each start gets its own Run, so a loop from an earlier start stops on
                        // its own flag even after Start resets stopRequested.
                        Run run = new Run();
                        currentRun = run;
                        worker = new Thread(() => Loop(run));
                        worker.IsBackground = true;
                        worker.Name = ClassName;
                        try
                        {
                            // A failure to set the priority is ignored; the thread then runs at
                            // Normal.
                            worker.Priority = Priority == AgentPriority.Low ? ThreadPriority.BelowNormal : Priority == AgentPriority.Highest ? ThreadPriority.Highest : ThreadPriority.Normal;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            if (!ok)
            {
                Logger.LogVerbose("Agent " + ClassName + " did not start");
                SetState(AgentStatus.AgentStates.Stopped);
                return;
            }

            SetState(AgentStatus.AgentStates.Running);
            // The thread starts only after the state is Running, outside the lock.
            Thread loop = worker;
            if (loop != null)
                loop.Start();
            Logger.LogVerbose("Agent " + ClassName + " started");
        }

        /// <summary>Stops the agent and makes it startable again (State Loaded).</summary>
        public void Restart(bool waitForStop)
        {
            Thread running;
            bool wasStarted;
            lock (padlock)
            {
                wasStarted = started || status.State == AgentStatus.AgentStates.Started;
                stopRequested = true;
                if (currentRun != null)
                    currentRun.StopRequested = true;
                currentRun = null;
                running = worker;
                worker = null;
            }
            // Wakes a waiting loop so it sees its Run stopped without waiting out PollInterval.
            wakeUp.Set();

            if (wasStarted)
            {
                Logger.LogVerbose("Agent " + ClassName + " stopping");
                try
                {
                    StopProc(waitForStop);
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Agent " + ClassName + " failed to stop cleanly: " + ex);
                }
                // No Join from the worker itself, which would block for the full timeout;
                // otherwise waits at most StopTimeout (30 s).
                if (waitForStop && running != null && running != Thread.CurrentThread && running.IsAlive)
                {
                    if (!running.Join(StopTimeout))
                        Logger.LogVerbose("Agent " + ClassName + " did not stop within " + StopTimeout);
                }
            }

            lock (padlock)
            {
                started = false;
                paused = false;
            }
            SetState(AgentStatus.AgentStates.Loaded);
        }

        /// <summary>Stops the agent at a request (State Stopped): the agent host does not start it again by itself.</summary>
        public void Stop(bool waitForStop)
        {
            // Restart leaves the state Loaded first, so clients are notified twice, Loaded and
            // then Stopped.
            Restart(waitForStop);
            SetState(AgentStatus.AgentStates.Stopped);
        }

        /// <summary>Wakes the loop so that PerformTask (or the queue) runs now.</summary>
        public void RunNow()
        {
            wakeUp.Set();
        }

        public void SetPaused(bool pause)
        {
            // Not under the lock. A paused loop still wakes each interval but skips its task.
            paused = pause;
            if (started)
                SetState(pause ? AgentStatus.AgentStates.Idle : AgentStatus.AgentStates.Running);
            if (!pause)
                wakeUp.Set();
        }

        /// <summary>Runs InitProc again, so that values it reads from the settings take effect.</summary>
        public void ReloadConfig()
        {
            lock (padlock)
            {
                // InitProc adds to DependentAgents again, so the list is cleared first to avoid
                // duplicates.
                dependentAgents.Clear();
                InitProc();
                UpdateStatusNames();
            }
        }

        public void ClearReadyQueue()
        {
            if (QueueName != QueueType.None && ServerState.Queue != null)
                ServerState.Queue.ClearQueue(QueueName);
        }

        public void Dispose()
        {
            // Only signals the loop to end; it neither calls StopProc nor waits for the thread.
            stopRequested = true;
            Run run = currentRun;
            if (run != null)
                run.StopRequested = true;
            wakeUp.Set();
        }

        #endregion

        #region Status

        /// <summary>Sends the agent's status to the clients.</summary>
        protected void OnStatusChanged()
        {
            try
            {
                global::elnoTo.WCF.HomeServerService.NotifyAgentStatusChanged(status);
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Agent " + ClassName + ": status could not be sent: " + ex.Message);
            }
        }

        private void SetState(AgentStatus.AgentStates state)
        {
            // Setting the same state again sends no notification.
            if (status.State == state)
                return;
            status.State = state;
            OnStatusChanged();
        }

        private void UpdateStatusNames()
        {
            status.AgentName = ClassName;
            // Agents that leave Name empty show their class name.
            status.DisplayName = String.IsNullOrEmpty(Name) ? ClassName : Name;
            status.Description = Description ?? "";
        }

        #endregion

        #region The loop

        private bool HasLoop
        {
            // Without a queue and without a positive PollInterval, the agent only runs StartProc
            // and StopProc.
            get { return Stage != StartupStage.NotScheduled && (QueueName != QueueType.None || PollInterval > TimeSpan.Zero); }
        }

        /// <summary>One start of the agent: its loop ends when this run is stopped, even if the agent is started again.</summary>
        private class Run
        {
            public volatile bool StopRequested = false;
        }

        private void Loop(Run run)
        {
            while (!run.StopRequested)
            {
                bool again = false;
                try
                {
                    if (!paused)
                        again = QueueName != QueueType.None ? ProcessNextQueueItem() : PerformTask();
                }
                catch (Exception ex)
                {
                    Logger.LogVerbose("Agent " + ClassName + ": error in its task: " + ex);
                    // A throwing task counts as "not again", so the loop waits an interval instead
                    // of retrying at once.
                    again = false;
                }
                if (run.StopRequested)
                    break;
                if (!again)
                    wakeUp.WaitOne(PollInterval > TimeSpan.Zero ? PollInterval : DefaultQueueInterval);
            }
        }

        private bool ProcessNextQueueItem()
        {
            QueueStore scanner = ServerState.Queue;
            if (scanner == null)
                return false;
            QueueItem item = scanner.GetNextItem(QueueName, false);
            if (item == null)
                return false;
            try
            {
                OnQueueItem(item);
            }
            finally
            {
                // An item still InProcess is marked Complete even when OnQueueItem threw, so a
                // failing item is not taken again.
                if (item.Status == QueueItem.QueueItemStatus.InProcess)
                    scanner.UpdateStatus(item, QueueItem.QueueItemStatus.Complete);
            }
            // True, so the next item is fetched at once without waiting.
            return true;
        }

        /// <summary>The first agent of DependentAgents that is not running, or null.</summary>
        private string DependencyNotRunning()
        {
            if (ServerState.AgentHost == null)
                return null;
            foreach (Type type in dependentAgents)
            {
                AgentBase dependency;
                // Types that are not hosted, and the agent itself, are skipped; Running and
                // Limited both count as running.
                if (ServerState.AgentHost.Agents.TryGetValue(type, out dependency) && dependency != this &&
                    dependency.Status.State != AgentStatus.AgentStates.Running && dependency.Status.State != AgentStatus.AgentStates.Limited)
                    return dependency.ClassName;
            }
            return null;
        }

        private bool Check(Func<bool> test, string what)
        {
            try
            {
                // A throwing test counts as false.
                return test();
            }
            catch (Exception ex)
            {
                Logger.LogVerbose("Agent " + ClassName + ": " + what + " failed: " + ex.Message);
                return false;
            }
        }

        #endregion
    }
}
