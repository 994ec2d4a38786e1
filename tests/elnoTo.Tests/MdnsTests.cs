using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>
    /// Finding servers over mDNS: two instances in a network namespace of the test's own (a veth pair,
    /// no other network), each under its own host name; each must list the other through the WCF GetServers operation.
    /// </summary>
    public class MdnsTests
    {
        // runs inside `unshare -rnm`: $1 elnoTo.exe, $2 and $3 the data folders, $4 the client script
        private const string Namespace = @"
mount -t sysfs none /sys
ip link set lo up
ip link add v0 type veth peer name v1
ip addr add 10.11.0.1/24 dev v0
ip addr add 10.11.0.2/24 dev v1
ip link set v0 up
ip link set v1 up
# the instances start once the links' addresses are usable (IPv6 duplicate address detection done), as on a machine
while ip addr | grep -q tentative; do sleep 0.2; done
start() {
  printf ""127.0.0.1 localhost\n$3 $2\n"" > $1.hosts
  unshare -um sh -c ""hostname $2; mount --bind $1.hosts /etc/hosts; ELNOTO_DATA=$1 exec mono $EXE -console"" > /dev/null 2>&1 &
}
EXE=$1
start $2 elnotoa 10.11.0.1; A=$!
start $3 elnotob 10.11.0.2; B=$!
for i in $(seq 60); do
  grep -q 'Server: elnotob' $2/ConsoleLog.txt 2>/dev/null && grep -q 'Server: elnotoa' $3/ConsoleLog.txt 2>/dev/null && break
  sleep 1
done
for D in $2 $3; do
  PORT=$(sed -n 's/.*WCF host listening on net.tcp port \([0-9]*\).*/\1/p' $D/ConsoleLog.txt)
  echo ASKED
  ELNOTO_EXE=$EXE ELNOTO_WCF=net.tcp://127.0.0.1:$PORT/elnoToSecure timeout 60 csharp $4
done
kill $A $B
wait
";

        // a WCF client of one instance (run by Mono's csharp inside the namespace): prints the servers it lists
        private const string Client = @"
var asm = System.Reflection.Assembly.LoadFrom(System.Environment.GetEnvironmentVariable(""ELNOTO_EXE""));
var t = asm.GetType(""elnoTo.WCF.WCFConnector"");
var c = System.Activator.CreateInstance(t, true);
t.GetMethod(""Connect"", new System.Type[] { typeof(System.TimeSpan), typeof(string), typeof(bool), typeof(string) }).Invoke(c, new object[] { System.TimeSpan.FromSeconds(20), System.Environment.GetEnvironmentVariable(""ELNOTO_WCF""), false, ""test"" });
var servers = (System.Collections.IEnumerable)asm.GetType(""elnoTo.WCF.IElnoToCommands"").GetMethod(""GetServers"").Invoke(t.GetProperty(""wcfClient"").GetValue(c, null), null);
foreach (var s in servers) System.Console.WriteLine(""SERVER "" + s.GetType().GetProperty(""ServiceName"").GetValue(s, null));
t.GetMethod(""Close"").Invoke(c, null);
";

        [Fact]
        public void TwoInstancesInOneNamespaceListEachOtherThroughWcf()
        {
            // The script, the client and both data folders live in one new temporary folder.
            string folder = Path.Combine(Path.GetTempPath(), "elnoTo.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "ns.sh"), Namespace);
            File.WriteAllText(Path.Combine(folder, "client.cs"), Client);
            // -r maps the caller to root in a new user namespace, so ip and mount work in the new
            // network and mount namespaces. The data folders and client.cs are passed unquoted,
            // client.cs relative to WorkingDirectory.
            var start = new ProcessStartInfo("unshare", "-rnm sh ns.sh \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elnoTo.exe") + "\" " + folder + "/a " + folder + "/b client.cs")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = folder
            };
            string output;
            using (Process process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
            // The script prints ASKED before each client run. The three parts are the lead-in, the
            // output from instance a's folder, and the output from instance b's folder.
            string[] asked = output.Split(new[] { "ASKED" }, StringSplitOptions.None);
            Assert.Equal(3, asked.Length);
            Assert.Contains("SERVER elnotob", asked[1]);
            Assert.Contains("SERVER elnotoa", asked[2]);
        }
    }
}
