using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.Common.Transcoding;
using elnoTo.WCF;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>
    /// DLNA: a renderer stand-in in a network namespace of the test's own (loopback only, multicast routed on it); the
    /// agent's SSDP sockets are opened in that namespace. Never the machine's network.
    /// </summary>
    [Collection("Program")]
    public class DlnaRendererTests
    {
        /// <summary>
        /// With this flag, setns accepts the descriptor only if it refers to a network namespace.
        /// </summary>
        private const int CLONE_NEWNET = 0x40000000;

        [DllImport("libc", SetLastError = true)]
        private static extern int setns(int fd, int nstype);

        private readonly ProgramFixture program;

        public DlnaRendererTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>Runs the action on a thread that is in the network namespace of the process pid.</summary>
        private static void InNetworkOf(int pid, System.Action action)
        {
            Exception error = null;
            // setns moves only the calling thread, so a thread of its own does the switch and the
            // test thread never leaves the machine's namespace. Sockets opened by the action stay
            // bound to the target namespace after the thread switches back.
            var thread = new Thread(() =>
            {
                try
                {
                    // The thread's own namespace is opened before the switch, because after it
                    // /proc/thread-self/ns/net would name the target.
                    using (FileStream own = File.OpenRead("/proc/thread-self/ns/net"))
                    using (FileStream target = File.OpenRead("/proc/" + pid + "/ns/net"))
                    {
                        // A failed switch throws here, before the action runs in the wrong
                        // namespace.
                        Assert.Equal(0, setns(target.SafeFileHandle.DangerousGetHandle().ToInt32(), CLONE_NEWNET));
                        try
                        {
                            action();
                        }
                        finally
                        {
                            // The thread switches back even when the action throws.
                            setns(own.SafeFileHandle.DangerousGetHandle().ToInt32(), CLONE_NEWNET);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception left on this thread would not fail the test, so it is kept and
                    // rethrown on the calling thread after Join.
                    error = ex;
                }
            });
            thread.Start();
            thread.Join();
            if (error != null)
                throw error;
        }

        /// <summary>
        /// Polls about every 100 ms, at most 100 times (about 10 s). It returns the last list
        /// whether or not done holds, so the caller's assertions decide.
        /// </summary>
        private static Dictionary<string, UPNPRendererDevice> WaitFor(IElnoTo client, Func<Dictionary<string, UPNPRendererDevice>, bool> done)
        {
            Dictionary<string, UPNPRendererDevice> devices = client.GetUPNPRendererDevices();
            for (int i = 0; i < 100 && !done(devices); i++)
            {
                Thread.Sleep(100);
                devices = client.GetUPNPRendererDevices();
            }
            return devices;
        }

        [Fact]
        public void ARendererInTheNetworkIsListedWithTheTranscodeGroupOfItsProfileAndItsLeavingIsNoticed()
        {
            string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/DlnaRenderer/bin/Debug/net48/DlnaRenderer.exe"));
            string udn = "uuid:" + Guid.NewGuid();
            var start = new ProcessStartInfo("unshare", "-rn sh -c 'ip link set lo up && ip route add 224.0.0.0/4 dev lo src 127.0.0.1 && exec mono \"$0\" \"Living Room TV\" " + udn.Substring(5) + "' \"" + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            TranscodingTests.UseShippedTranscodeMap(program);
            WCFConnector connector = program.Connect(false);
            // The profile is matched by the renderer's udn. Its group must exist in the shipped
            // transcode map loaded above.
            var profile = new DeviceProfile { Guid = Guid.NewGuid().ToString(), Description = "Living Room TV", MatchDLNALabel = udn, TranscodeGroup = "Limited Compatibility", Priority = 10, Active = true };
            connector.wcfClient.AddDeviceProfile(profile);
            var agent = ServerState.AgentHost.GetAgent<DlnaRendererAgent>();
            try
            {
                using (Process renderer = Process.Start(start))
                {
                    Assert.Equal("ready " + udn, renderer.StandardOutput.ReadLine());

                    // the DLNA part of the agent's StartProc, past IsLicensed (without its part that checks the Windows services)
                    InNetworkOf(renderer.Id, () =>
                    {
                        var host = new elnoToDLNAControl.DeviceHost();
                        // The host is stored in the agent's own field so that StopProc in the
                        // finally block stops this host.
                        typeof(DlnaRendererAgent).GetField("DeviceHost", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(agent, host);
                        MethodInfo added = typeof(DlnaRendererAgent).GetMethod("DeviceHost_OnDeviceAdded", BindingFlags.NonPublic | BindingFlags.Instance);
                        MethodInfo removed = typeof(DlnaRendererAgent).GetMethod("DeviceHost_OnDeviceRemoved", BindingFlags.NonPublic | BindingFlags.Instance);
                        // The handlers are the agent's private ones, bound to this agent instance,
                        // as its start would wire them.
                        host.OnDeviceAdded += (elnoToDLNAControl.DeviceHost.OnDeviceAddedDelegate)Delegate.CreateDelegate(typeof(elnoToDLNAControl.DeviceHost.OnDeviceAddedDelegate), agent, added);
                        host.OnDeviceRemoved += (elnoToDLNAControl.DeviceHost.OnDeviceRemovedDelegate)Delegate.CreateDelegate(typeof(elnoToDLNAControl.DeviceHost.OnDeviceRemovedDelegate), agent, removed);
                        string guid = host.Register(ServerState.Config.GetParameter(ParameterNames.UPNP_GUID), ServerState.Config.GetIntParameter(ParameterNames.HTTPServerPort_Internal), ConfigurationStatic.Version, ServerState.Config.GetParameter(ParameterNames.ServerGUID));
                        // The id the host registers under is kept, as the agent keeps it.
                        ServerState.Config.SetParameter(ParameterNames.UPNP_GUID, guid);
                        host.StartListeningForDLNARenderers();
                    });

                    Dictionary<string, UPNPRendererDevice> devices = WaitFor(connector.wcfClient, d => d.ContainsKey(udn));
                    Assert.True(devices.ContainsKey(udn));
                    Assert.Equal("Living Room TV", devices[udn].FriendlyName);
                    // Loopback is the only interface in the namespace, so the renderer is seen at
                    // 127.0.0.1.
                    Assert.Equal("127.0.0.1", devices[udn].IP);
                    Assert.Equal("Limited Compatibility", devices[udn].TranscodingMapGroup.Id);

                    renderer.StandardInput.WriteLine("bye");
                    Assert.True(renderer.WaitForExit(10000));
                    Assert.False(WaitFor(connector.wcfClient, d => !d.ContainsKey(udn)).ContainsKey(udn));
                }
            }
            finally
            {
                // Runs even when an assertion fails, so no listening host or extra profile is left
                // for the other tests in the collection.
                typeof(DlnaRendererAgent).GetMethod("StopProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(agent, new object[] { true });
                connector.wcfClient.DeleteDeviceProfile(profile.Guid);
                connector.Close();
            }
        }
    }
}
