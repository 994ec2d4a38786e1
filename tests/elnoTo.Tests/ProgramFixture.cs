using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.WCF;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>
    /// The program, started once per test run the way the console switch starts it, in a new data folder.
    /// Every test that touches the program's static state belongs to the collection "Program".
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "elnoTo.Tests." + Guid.NewGuid().ToString("N"));
        private readonly Thread main;

        public ProgramFixture()
        {
            // This is set before Main starts, so the program creates and uses the new data folder.
            ConfigurationStatic.UserSpecificDirectory = DataFolder;
            // A background thread keeps a hung Main from holding the test process open.
            main = new Thread(() => ElnoToService.Main(new[] { "-console" })) { IsBackground = true };
            main.Start();
            DateTime giveUp = DateTime.Now.AddSeconds(90);
            // The wait ends at WCF ready, at a shutdown during startup, or after 90 s. Only the
            // first counts as started.
            while (!ServerState.IsWcfReady && !ServerState.IsShuttingDown && DateTime.Now < giveUp)
            {
                Thread.Sleep(200);
            }
            if (!ServerState.IsWcfReady)
            {
                throw new InvalidOperationException("the program did not start: see " + DataFolder);
            }
        }

        /// <summary>A second elnoTo (-console-normal) with settings of its own, up when its WCF host listens.</summary>
        public static Process StartSecond(string settings)
        {
            string folder = Path.Combine(Path.GetTempPath(), "elnoTo.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The settings fragment goes unescaped inside the root element.
            File.WriteAllText(Path.Combine(folder, "settings.xml"), "<settings>" + settings + "</settings>");
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elnoTo.exe") + "\" -console-normal") { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["ELNOTO_DATA"] = folder;
            Process process = Process.Start(start);
            string line;
            // If the process exits before the start line, ReadLine returns null and the wait ends.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("elnoTo services started"))
            {
            }
            // Stdout is drained from here on so the second instance never blocks on a full pipe.
            new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            return process;
        }

        public int WcfPort
        {
            get { return ServerState.AgentHost.GetAgent<Agents.WcfHostAgent>().ListenPort; }
        }

        /// <summary>A net.tcp client of the program's WCF service, connected through Retried.</summary>
        internal WCFConnector Connect(bool receivesEvents)
        {
            return Retried(() =>
            {
                var connector = new WCFConnector();
                Assert.True(connector.Connect(TimeSpan.FromSeconds(30), "net.tcp://localhost:" + WcfPort + "/elnoToSecure", receivesEvents, "test"), "no connection to the WCF service");
                return connector;
            });
        }

        /// <summary>
        /// A connect to the program's WCF service. Mono's net.tcp client can wait for ever for the server's
        /// preamble answer (it does not apply the open timeout), so a connect that hangs is given up and tried again.
        /// </summary>
        internal static T Retried<T>(Func<T> connect)
        {
            // Each attempt gets 45 s, and the third is the last, so up to 135 s in all. A hung
            // attempt keeps running and its result is dropped.
            for (int attempt = 1; ; attempt++)
            {
                var task = System.Threading.Tasks.Task.Run(connect);
                if (task.Wait(TimeSpan.FromSeconds(45)) || attempt == 3)
                {
                    Assert.True(task.IsCompleted, "no connection to the WCF service");
                    // GetResult rethrows the connect's own exception rather than an
                    // AggregateException.
                    return task.GetAwaiter().GetResult();
                }
            }
        }

        public void Dispose()
        {
            // Shutdown comes first, then the join waits at most 30 s so a hung Main cannot stall
            // the run.
            ServerState.Shutdown(true);
            main.Join(TimeSpan.FromSeconds(30));
        }
    }

    /// <summary>
    /// xUnit creates one ProgramFixture for every class in the "Program" collection and runs that
    /// collection's tests one at a time.
    /// </summary>
    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    /// <summary>
    /// An agent's work called past its licence check, as the agent's own thread calls it once started: the way the tests
    /// try the jobs of licence-gated agents.
    /// </summary>
    internal static class PastLicence
    {
        public static bool PerformTask<T>() where T : AgentBase
        {
            return (bool)Invoke<T>("PerformTask");
        }

        public static bool StartProc<T>() where T : AgentBase
        {
            return (bool)Invoke<T>("StartProc");
        }

        public static void OnQueueItem<T>(QueueItem item) where T : AgentBase
        {
            Invoke<T>("OnQueueItem", item);
        }

        private static object Invoke<T>(string method, params object[] arguments) where T : AgentBase
        {
            // Only non-public instance methods are looked up. Exceptions from the agent arrive
            // wrapped in TargetInvocationException.
            return typeof(T).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(ServerState.AgentHost.GetAgent<T>(), arguments);
        }
    }
}
