// Stand-in for elnoTo's update server (an outside server, behind ConfigurationStatic.UpdateCheckURL). It serves the
// latest-version document from the file it is given, read anew at each request:
//   <LatestVersion><Version>3.21.0.0</Version><ReleaseChannel>...</ReleaseChannel><DownloadPath>...</DownloadPath></LatestVersion>
//   mono UpdateServer.exe http://127.0.0.1:8733/ LatestVersion.xml
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace UpdateServerStandIn
{
    public class UpdateServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string file;

        public UpdateServer(string prefix, string file)
        {
            this.file = file;
            listener.Prefixes.Add(prefix.TrimEnd('/') + "/");
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new UpdateServer(args[0], args[1]))
            {
                Console.WriteLine("Update server stand-in at " + args[0] + ", serving " + args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                byte[] body = File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
                context.Response.StatusCode = body.Length > 0 ? 200 : 404;
                context.Response.ContentType = "text/xml";
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
