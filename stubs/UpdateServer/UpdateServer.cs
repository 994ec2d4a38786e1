// Stand-in for elnoTo's update server (an outside server, behind ConfigurationStatic.UpdateCheckURL). It serves the
// latest-version document from the file it is given, read anew at each request:
//   <LatestVersion><Version>3.21.0.0</Version><ReleaseChannel>...</ReleaseChannel><DownloadPath>...</DownloadPath></LatestVersion>
//   mono UpdateServer.exe http://127.0.0.1:8733/ LatestVersion.xml
using System;
using System.IO;
using System.Net;
using HttpStandIn;

namespace UpdateServerStandIn
{
    public class UpdateServer : HttpStandInServer
    {
        private readonly string file;

        public UpdateServer(string prefix, string file) : base(prefix)
        {
            this.file = file;
            Start();
        }

        public static void Main(string[] args)
        {
            Run(new UpdateServer(args[0], args[1]), "Update server stand-in at " + args[0] + ", serving " + args[1]);
        }

        protected override void Answer(HttpListenerContext context)
        {
            byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
            Reply(context, body.Length > 0 ? 200 : 404, "text/xml", body);
        }
    }
}
