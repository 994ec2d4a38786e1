// Stand-in for the tag services server (an outside server, behind ConfigurationStatic.TagServicesURL) from which
// elnoTo's MetadataTagger downloads its list of tag services, TagServices.xml. It serves the files of the folder it is
// given under the prefix it is given (404 for a file the folder does not hold).
//   mono TagServicesList.exe http://127.0.0.1:8732/KeyValue/ folder
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace TagServicesListStandIn
{
    public class TagServicesListServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private readonly string folder;

        public TagServicesListServer(string prefix, string folder)
        {
            this.prefix = prefix.TrimEnd('/') + "/";
            this.folder = folder;
            listener.Prefixes.Add(this.prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new TagServicesListServer(args[0], args[1]))
            {
                Console.WriteLine("Tag services list stand-in at " + args[0] + ", serving " + args[1]);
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
                string name = Path.GetFileName(Uri.UnescapeDataString(context.Request.Url.AbsolutePath));
                string file = Path.Combine(folder, name);
                byte[] body = name != "" && File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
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
