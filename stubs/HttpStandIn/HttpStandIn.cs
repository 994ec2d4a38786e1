// Not a stand-in itself: the part that the HTTP stand-ins of outside servers (stubs/TMDb, TheTVDB, TagChimp,
// DVDIDInfo, TagServicesList, UpdateServer) share. An HttpListener at the prefix given, a thread that hands each
// request to the stand-in's Answer (500 with the message when it throws), the reply, and the images drawn for posters.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace HttpStandIn
{
    public abstract class HttpStandInServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        protected readonly string prefix;

        protected HttpStandInServer(string prefix)
        {
            this.prefix = prefix.TrimEnd('/') + "/";
        }

        /// <summary>Starts serving: the stand-in calls it once its records are loaded.</summary>
        protected void Start()
        {
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>Runs a stand-in from the command line until it is killed.</summary>
        protected static void Run(IDisposable server, string description)
        {
            using (server)
            {
                Console.WriteLine(description);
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
                try { Answer(context); }
                catch (Exception ex) { Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); }
            }
        }

        protected abstract void Answer(HttpListenerContext context);

        /// <summary>The request's path after the prefix.</summary>
        protected string PathOf(HttpListenerContext context)
        {
            return context.Request.Url.AbsolutePath.Substring(new Uri(prefix).AbsolutePath.Length);
        }

        protected static void Reply(HttpListenerContext context, int status, string type, byte[] body)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>A JPEG of the given size, coloured after the title and with the title written on it.</summary>
        protected static byte[] Picture(string title, int width, int height)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (MemoryStream stream = new MemoryStream())
            {
                graphics.Clear(Color.FromArgb(title.GetHashCode() | unchecked((int)0xFF000000)));
                graphics.DrawString(title, SystemFonts.DefaultFont, Brushes.White, 4, 4);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
