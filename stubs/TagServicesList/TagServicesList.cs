// Stand-in for the tag services server (an outside server, behind ConfigurationStatic.TagServicesURL) from which
// elnoTo's MetadataTagger downloads its list of tag services, TagServices.xml. It serves the files of the folder it is
// given under the prefix it is given (404 for a file the folder does not hold).
//   mono TagServicesList.exe http://127.0.0.1:8732/KeyValue/ folder
using System;
using System.IO;
using System.Net;
using HttpStandIn;

namespace TagServicesListStandIn
{
    public class TagServicesListServer : HttpStandInServer
    {
        private readonly string folder;

        public TagServicesListServer(string prefix, string folder) : base(prefix)
        {
            this.folder = folder;
            Start();
        }

        public static void Main(string[] args)
        {
            Run(new TagServicesListServer(args[0], args[1]), "Tag services list stand-in at " + args[0] + ", serving " + args[1]);
        }

        protected override void Answer(HttpListenerContext context)
        {
            string name = Path.GetFileName(Uri.UnescapeDataString(context.Request.Url.AbsolutePath));
            string file = Path.Combine(folder, name);
            byte[] body = name != "" && File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
            Reply(context, body.Length > 0 ? 200 : 404, "text/xml", body);
        }
    }
}
