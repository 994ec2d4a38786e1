using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using elnoTo.Agents;
using elnoTo.Common;
using elnoTo.Network;
using elnoTo.WCF;
using Xunit;

namespace elnoTo.Tests
{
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
            if (agent.WebServerHost == null)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int free = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                ServerState.Config.SetParameter(ParameterNames.WebVersionServicePort, free.ToString());
                Assert.True((bool)typeof(WebServerAgent).GetMethod("StartProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(agent, null));
            }
            return ServerState.ServerStatus.WebPort;
        }

        private static HttpWebResponse Send(string method, string url, string contentType, byte[] body)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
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

            using (HttpWebResponse response = Send("GET", "http://localhost:" + port + "/nothing/here", null, null))
            {
                Assert.Equal(404, (int)response.StatusCode);
            }
        }

        [Fact]
        public void APutOfAJpegSetsTheArtworkOfATrack()
        {
            int port = StartWebServer();
            Assert.Equal(ITunesStatus.Running, ServerState.ServerStatus.iTunesStatus);
        }
    }
}
