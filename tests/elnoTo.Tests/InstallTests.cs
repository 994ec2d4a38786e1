using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using elnoTo.Common;
using elnoTo.Common.Install;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>Main's install, uninstall, configure and force-stop switches.</summary>
    [Collection("Program")]
    public class InstallTests
    {
        /// <summary>
        /// The test binary folder holds elnoTo.exe, and Run, Start and the shell script all launch
        /// this path under mono.
        /// </summary>
        private static readonly string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "elnoTo.exe");

        /// <summary>
        /// The fixture is taken but not kept. The "Program" collection runs these tests one at a
        /// time with the others that touch static state and environment variables.
        /// </summary>
        public InstallTests(ProgramFixture program)
        {
        }

        /// <summary>A test that shows a window: skipped without an X display (run the tests under xvfb-run).</summary>
        public sealed class DisplayFactAttribute : FactAttribute
        {
            public DisplayFactAttribute()
            {
                // Unset and empty DISPLAY both count as no display.
                if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
                    Skip = "no X display for the credentials dialog: run the tests under xvfb-run";
            }
        }

        [DisplayFact]
        public void InstallAsksForTheAccountRegistersTheServiceAndCancelGivesNoService()
        {
            // The service records go to a new empty folder for this test. The finally block clears
            // the variable again so later tests do not see it.
            Environment.SetEnvironmentVariable("ELNOTO_SERVICES", NewFolder());
            try
            {
                // The answer thread starts before Install because Install waits on the credentials
                // dialog until a button is pressed.
                Answer(form => { form.Controls.OfType<TextBox>().First().Text = "elnoto"; ((Button)form.AcceptButton).PerformClick(); });
                ServiceController.Install(false);
                Assert.Equal("elnoto", ServiceManager.Services.Find(ConfigurationStatic.ServiceName).Account);
                Assert.Equal(ServiceController.StartupState.Auto, ServiceController.GetStartupState(ConfigurationStatic.ServiceName));

                ServiceController.Uninstall(true);
                Assert.Equal(ServiceController.StartupState.NotInstalled, ServiceController.GetStartupState(ConfigurationStatic.ServiceName));

                // Cancel: the exception Main turns into exit code 2, and nothing installed
                Answer(form => ((Button)form.CancelButton).PerformClick());
                // The cancel exception arrives wrapped twice, so the type is checked two
                // InnerExceptions down.
                Exception cancelled = Assert.ThrowsAny<Exception>(() => ServiceController.Install(false));
                Assert.IsType<NoCredentialsSuppliedException>(cancelled.InnerException.InnerException);
                Assert.Equal(ServiceController.StartupState.NotInstalled, ServiceController.GetStartupState(ConfigurationStatic.ServiceName));
            }
            finally
            {
                Environment.SetEnvironmentVariable("ELNOTO_SERVICES", null);
            }
        }

        /// <summary>Answers the credentials dialog when it shows.</summary>
        private static void Answer(System.Action<Form> answer)
        {
            // The thread polls every 100 ms, up to 300 times (30 s). Invoke runs the answer on the
            // form's own UI thread, where its controls may be touched.
            new Thread(() =>
            {
                Form form = null;
                for (int i = 0; i < 300 && form == null; i++)
                {
                    Thread.Sleep(100);
                    form = Application.OpenForms.OfType<ServiceCredentialsForm>().FirstOrDefault(f => f.Visible);
                }
                form.Invoke(new System.Action(() => answer(form)));
            }) { IsBackground = true }.Start();
        }

        [Fact]
        public void ConfigureWritesThePortsAndTheCertificatesAndTheNextStartServesHttpsWithThem()
        {
            string data = NewFolder();
            string config = NewFolder();
            int web = Utils.GetRandomUnusedPort(), secure = Utils.GetRandomUnusedPort();
            // The arguments are the web port, the secure port and the host name. Exit code 0 means
            // the settings were written.
            Assert.Equal(0, Run(data, config, "-configureupgrade " + web + " " + secure + " localhost"));
            Assert.Equal(web.ToString(), Setting(data, ParameterNames.WebVersionServicePort));
            Assert.Equal(secure.ToString(), Setting(data, ParameterNames.WebVersionServiceSecurePort));
            string pem = RootCAPem(config);

            // a port that is not a number: the old ports stay
            Run(data, config, "-configureupgrade eighty " + secure + " localhost");
            // Only the web port is checked, because it is the one given as "eighty".
            Assert.Equal(web.ToString(), Setting(data, ParameterNames.WebVersionServicePort));

            Process server = Start(data, config, "-console-normal");
            try
            {
                string line;
                // Reading up to the start line makes the HTTPS request wait until the server is
                // up.
                while ((line = server.StandardOutput.ReadLine()) != null && !line.Contains("elnoTo services started"))
                {
                }
                // Stdout is drained from here on so the child never blocks on a full pipe.
                new Thread(() => server.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
                // curl trusts only the exported root CA: it succeeds when the chain and the name check out, and the secure JSON endpoint answers
                Assert.Equal("{\"d\":true}", Curl("--cacert \"" + pem + "\" -H \"Content-Type: application/json\" -d \"{\\\"flag\\\":true}\" https://localhost:" + secure + "/elnoTo/Ping"));
            }
            finally
            {
                // Kill runs in finally so the server never outlives a failing assertion.
                server.Kill();
            }
        }

        [Fact]
        public void ForceStopEndsAConsoleInstanceAndLeavesTheServiceRunning()
        {
            // in a PID namespace of its own, so that only this test's processes are seen (and stopped)
            string services = NewFolder();
            // The console instance and the service each get a data folder of their own. The
            // service's PID comes from elnoTo.lock in the services folder. The last kill ends the
            // service after its state is printed.
            File.WriteAllText(Path.Combine(services, "test.sh"),
                "export ELNOTO_SERVICES=" + services + "\n" +
                "ELNOTO_DATA=" + NewFolder() + " mono " + Program + " -console >/dev/null 2>&1 & C=$!\n" +
                "export ELNOTO_DATA=" + NewFolder() + "\n" +
                "mono " + Program + " -revertconfig >/dev/null\n" +
                "S=$(cat " + services + "/elnoTo.lock)\n" +
                "sleep 3; mono " + Program + " -forcestop >/dev/null; echo forcestop=$?; sleep 1\n" +
                "kill -0 $C 2>/dev/null && echo console=alive || echo console=ended\n" +
                "kill -0 $S 2>/dev/null && echo service=alive || echo service=ended\n" +
                "kill -TERM $S\n");
            // The service record has to exist before the script runs. The variable is cleared at
            // once because the script exports its own.
            Environment.SetEnvironmentVariable("ELNOTO_SERVICES", services);
            try
            {
                ServiceManager.Services.Install(new ServiceManager.InstalledService { Name = ConfigurationStatic.ServiceName, Account = "elnoto", StartType = "Automatic", Program = Program });
            }
            finally
            {
                Environment.SetEnvironmentVariable("ELNOTO_SERVICES", null);
            }
            // With -pf the shell is PID 1 of a new PID namespace, and --mount-proc remounts /proc
            // so only its processes show. Output is read to the end before WaitForExit so a full
            // pipe cannot hang the wait.
            Process test = Process.Start(new ProcessStartInfo("unshare", "-pf --mount-proc sh " + Path.Combine(services, "test.sh")) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = test.StandardOutput.ReadToEnd();
            test.WaitForExit();
            Assert.Equal("forcestop=0\nconsole=ended\nservice=alive\n", output);
        }

        private static string NewFolder()
        {
            // GUID format "N" gives 32 hex digits with no dashes, so every call gets a distinct
            // folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "elnoTo.Tests." + Guid.NewGuid().ToString("N"))).FullName;
        }

        private static string Setting(string data, ParameterNames name)
        {
            // Single throws if the setting is missing or written twice.
            return XDocument.Load(Path.Combine(data, "settings.xml")).Root.Elements("setting").Single(s => (string)s.Attribute("name") == name.ToString()).Value;
        }

        private static Process Start(string data, string config, string arguments)
        {
            // The path is quoted so a space in the build folder cannot split the argument.
            var start = new ProcessStartInfo("mono", "\"" + Program + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["ELNOTO_DATA"] = data;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = config;
            return Process.Start(start);
        }

        /// <summary>The root CA that -configureupgrade exported beside elnoTo.exe, as a PEM file in the folder for curl's --cacert.</summary>
        internal static string RootCAPem(string folder)
        {
            string pem = Path.Combine(folder, "root.pem");
            // The file's bytes are base64 encoded with a break every 76 characters, between PEM
            // markers.
            File.WriteAllText(pem, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationStatic.RootCA_PublicCertFilename)), Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
            return pem;
        }

        /// <summary>curl's output for the arguments; the test fails with curl's error unless curl succeeds.</summary>
        internal static string Curl(string arguments)
        {
            // With -sSf curl stays quiet on success, prints errors, and exits non-zero on an HTTP
            // error status.
            using (Process curl = Process.Start(new ProcessStartInfo("curl", "-sSf " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                string answer = curl.StandardOutput.ReadToEnd();
                curl.WaitForExit();
                Assert.True(curl.ExitCode == 0, curl.StandardError.ReadToEnd());
                return answer;
            }
        }

        internal static int Run(string data, string config, string arguments)
        {
            using (Process process = Start(data, config, arguments))
            {
                // Stdout is drained before the wait so a child that writes a lot cannot block.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }
    }
}
