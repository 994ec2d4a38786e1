using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.Network;
using elnoTo.WCF;
using iTunesLib;
using Xunit;

namespace elnoTo.Tests
{
    /// <summary>
    /// Tests sharing this collection share one ProgramFixture and never run in parallel, so the
    /// server state they change is not contended.
    /// </summary>
    [Collection("Program")]
    public class WebServerTests
    {
        private readonly ProgramFixture program;

        public WebServerTests(ProgramFixture program)
        {
            this.program = program;
        }

        /// <summary>Starts the web server the way its agent does, behind the licence check.</summary>
        private static int StartWebServer()
        {
            var agent = ServerState.AgentHost.GetAgent<WebServerAgent>();
            // The server is started once per run. Later calls reuse it and the port it already
            // reports.
            if (agent.WebServerHost == null)
            {
                ServerState.Config.SetParameter(ParameterNames.WebVersionServicePort, Utils.GetRandomUnusedPort().ToString());
                Assert.True(PastLicence.StartProc<WebServerAgent>());
            }
            return ServerState.ServerStatus.WebPort;
        }

        private static HttpWebResponse Send(string method, string url, string contentType, byte[] body, string depth = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (depth != null)
            {
                request.Headers["Depth"] = depth;
            }
            request.Timeout = 10000;
            request.ReadWriteTimeout = 10000;
            if (body != null)
            {
                request.ContentType = contentType;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(body, 0, body.Length);
                }
            }
            try
            {
                return (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                return (HttpWebResponse)ex.Response;
            }
        }

        [Fact]
        public void TheWebServerAnswersPropfindOnMediaAndClosesTheResponseAndRefusesAnUnknownPath()
        {
            int port = StartWebServer();

            using (HttpWebResponse response = Send("PROPFIND", "http://localhost:" + port + "/web/Media", null, null))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal(207, (int)response.StatusCode);
                string listing = reader.ReadToEnd();  // returns only when the server closes the response
                Assert.Contains("<D:multistatus", listing);
                Assert.Contains("<D:href>/</D:href>", listing);
            }

            // the WebDAV depth "infinity" lists the members as depth 1 does
            using (HttpWebResponse response = Send("PROPFIND", "http://localhost:" + port + "/", null, null, "infinity"))
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                Assert.Equal(207, (int)response.StatusCode);
                // Splitting on the tag yields one more piece than there are matches, so this
                // counts exactly 3 response elements.
                Assert.Equal(3, reader.ReadToEnd().Split(new[] { "<D:response>" }, StringSplitOptions.None).Length - 1);
            }

            using (HttpWebResponse response = Send("GET", "http://localhost:" + port + "/nothing/here", null, null))
            {
                Assert.Equal(404, (int)response.StatusCode);
            }
        }

        /// <summary>A real audio file added to the stand-in iTunes (started as ITunesAgent starts it when it is not yet running).</summary>
        internal static ulong AddTrackToITunes(ProgramFixture program)
        {
            string folder = Path.Combine(program.DataFolder, "media");
            Directory.CreateDirectory(folder);
            if (ITunesManager.ITunesApp == null)
            {
                iTunesAppClass.LibraryFolder = Path.Combine(folder, "iTunes");
                ServerState.Config.SetParameter(ParameterNames.iTunesInstallLocation, Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/iTunesLib/bin/Debug/net48/iTunes")));
                // Starting iTunes can take several agent task runs, so this retries up to 10 times
                // and stops as soon as the application is available.
                for (int i = 0; i < 10 && ITunesManager.ITunesApp == null; i++)
                {
                    PastLicence.PerformTask<ITunesAgent>();
                }
            }
            // A fresh name makes every call add a new track instead of reusing an earlier file.
            string file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".mp3");
            // Needs ffmpeg on the PATH. It writes a 5-second 440 Hz sine tone; -nostdin keeps it
            // from waiting on console input, and -y overwrites without asking.
            var ffmpeg = Process.Start(new ProcessStartInfo("ffmpeg", "-nostdin -loglevel error -f lavfi -i sine=frequency=440:duration=5 -y \"" + file + "\"") { UseShellExecute = false });
            ffmpeg.WaitForExit();
            // The track collection index starts at 1.
            IITTrack track = ITunesManager.ITunesApp.LibraryPlaylist.AddFile(file).Tracks[1];
            return ITunesMapper.GetPersistentId(ITunesManager.ITunesApp, track);
        }

        [Fact]
        public void APutOfAJpegSetsTheArtworkOfATrackThatGetCachedFileArtworkReturns()
        {
            int port = StartWebServer();
            ulong track = AddTrackToITunes(program);
            byte[] jpeg;
            using (var picture = new Bitmap(40, 30))
            using (var stream = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(picture))
                    g.Clear(Color.Red);
                picture.Save(stream, ImageFormat.Jpeg);
                jpeg = stream.ToArray();
            }
            // The filename carries the persistent id as a signed long. The cast keeps the bit
            // pattern, so an id above long.MaxValue appears negative, e.g. 0xFFFFFFFFFFFFFFFF is
            // sent as -1.
            byte[] head = Encoding.ASCII.GetBytes("--XyZ\r\nContent-Disposition: form-data; name=\"album\"; filename=\"" + (long)track + "\"\r\nContent-Type: image/jpeg\r\n\r\n");
            // The closing boundary ends in "--", which marks the last part of the multipart body.
            byte[] tail = Encoding.ASCII.GetBytes("\r\n--XyZ--\r\n");

            using (HttpWebResponse response = Send("PUT", "http://localhost:" + port + "/SetCustomArtwork", "multipart/form-data; boundary=XyZ", head.Concat(jpeg).Concat(tail).ToArray()))
            {
                Assert.Equal(200, (int)response.StatusCode);
            }

            WCFConnector connector = program.Connect(false);
            byte[] artwork = connector.wcfClient.GetCachedFileArtwork(track, false);
            connector.Close();
            using (Image image = Image.FromStream(new MemoryStream(artwork)))
            {
                Assert.Equal(40, image.Width);
                Color middle = ((Bitmap)image).GetPixel(20, 15);
                // JPEG compression shifts colours slightly, so the test checks ranges rather than
                // exact red.
                Assert.True(middle.R > 200 && middle.G < 50 && middle.B < 50);
            }
        }

        [Fact]
        public void TheRouterPortMappingOfThisServerIsSetAndReplacedOnTheNextStart()
        {
            ServerState.Config.SetParameter(ParameterNames.UPnPIsEnabled, "True");
            ServerState.Config.SetParameter(ParameterNames.RTSPPort, "8554");
            try
            {
                NATControl.AutomaticallySetPorts();
                ServerState.Config.SetParameter(ParameterNames.PortNumber, "9554");
                NATControl.AutomaticallySetPorts();

                // Single fails if the first mapping survived the second start, which proves it was
                // replaced rather than added to.
                NATUPNPLib.IStaticPortMapping mapping = NATControl.Mappings.Cast<NATUPNPLib.IStaticPortMapping>().Single(m => m.Description.StartsWith("iHSPort"));
                // External is the PortNumber set before the second start; internal is the
                // RTSPPort.
                Assert.Equal(9554, mapping.ExternalPort);
                Assert.Equal(8554, mapping.InternalPort);
                Assert.Equal("TCP", mapping.Protocol);
            }
            finally
            {
                // UPnP is switched off again so later tests do not touch the router.
                ServerState.Config.SetParameter(ParameterNames.UPnPIsEnabled, "");
            }
        }
    }
}
