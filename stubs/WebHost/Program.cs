// Stand-in for IIS, which these machines do not have (and Debian's xsp4 does not start on Mono 6.8):
// listens on 127.0.0.1 with HttpListener and hands each request to System.Web's HttpRuntime inside an
// application domain made over the web application's folder, under the application path /Forms as IIS installs the
// product. Usage: WebHost.exe <port> <web folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Hosting;

namespace WebHost
{
    public static class Program
    {
        /// <summary>The application path the product is installed under (the code appends to ApplicationPath).</summary>
        public const string AppPath = "/Forms";

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: WebHost.exe <port> <web application folder>");
                return 2;
            }
            int port = int.Parse(args[0]);
            string appDir = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar; // as IIS gives it: the application base ends with a separator
            // ApplicationHost loads the host type from the application's bin folder.
            string self = typeof(Program).Assembly.Location;
            File.Copy(self, Path.Combine(appDir, "bin", Path.GetFileName(self)), true);
            var host = (RequestHost)ApplicationHost.CreateApplicationHost(typeof(RequestHost), AppPath, appDir);

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Serving " + appDir + " on http://127.0.0.1:" + port + AppPath + "/");
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Serve(host, context));
            }
        }

        private static void Serve(RequestHost host, HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            try
            {
                string path = request.Url.AbsolutePath;
                if (!path.Equals(AppPath, StringComparison.OrdinalIgnoreCase) && !path.StartsWith(AppPath + "/", StringComparison.OrdinalIgnoreCase))
                {
                    context.Response.StatusCode = 404; // outside the application, as IIS answers for a path no site serves
                    context.Response.Close();
                    return;
                }
                byte[] body;
                using (var buffer = new MemoryStream())
                {
                    request.InputStream.CopyTo(buffer);
                    body = buffer.ToArray();
                }
                var headers = request.Headers.AllKeys.Select(k => new[] { k, request.Headers[k] }).ToArray();
                string query = request.Url.Query.TrimStart('?');
                Reply reply = host.Process(request.HttpMethod, path, query, headers, body,
                    request.RemoteEndPoint.Address.ToString(), request.LocalEndPoint.Port);

                context.Response.StatusCode = reply.Status;
                context.Response.StatusDescription = reply.StatusText ?? "";
                foreach (string[] header in reply.Headers)
                {
                    if (header[0].Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                    if (header[0].Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) context.Response.ContentType = header[1];
                    else if (header[0].Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)) context.Response.AppendHeader(header[0], header[1]); // each cookie its own header
                    else context.Response.AddHeader(header[0], header[1]);
                }
                context.Response.ContentLength64 = reply.Body.Length;
                context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                try
                {
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
                catch (ObjectDisposedException)
                {
                    // the listener has answered the request itself (a POST without a length gets 411)
                }
            }
        }
    }

    /// <summary>A response as it crosses back from the application domain.</summary>
    [Serializable]
    public class Reply
    {
        public int Status = 200;
        public string StatusText;
        public List<string[]> Headers = new List<string[]>();
        public byte[] Body;
    }

    /// <summary>Lives in the web application's domain and runs each request through HttpRuntime.</summary>
    public class RequestHost : MarshalByRefObject
    {
        public override object InitializeLifetimeService() { return null; }

        public Reply Process(string method, string path, string query, string[][] headers, byte[] body, string remoteAddress, int localPort)
        {
            var worker = new WorkerRequest(method, path, query, headers, body, remoteAddress, localPort);
            HttpRuntime.ProcessRequest(worker);
            worker.Done.WaitOne();
            worker.Reply.Body = worker.Output.ToArray();
            return worker.Reply;
        }
    }

    /// <summary>The request and response of one exchange, as HttpRuntime reads and writes them.</summary>
    public class WorkerRequest : SimpleWorkerRequest
    {
        private readonly string method, path, query, remoteAddress;
        private readonly string[][] headers;
        private readonly byte[] body;
        private readonly int localPort;
        public readonly Reply Reply = new Reply();
        public readonly MemoryStream Output = new MemoryStream();
        public readonly System.Threading.ManualResetEvent Done = new System.Threading.ManualResetEvent(false);

        public WorkerRequest(string method, string path, string query, string[][] headers, byte[] body, string remoteAddress, int localPort)
            : base(AppRelative(path), query, new StringWriter())
        {
            this.method = method;
            this.path = path;
            this.query = query;
            this.headers = headers;
            this.body = body;
            this.remoteAddress = remoteAddress;
            this.localPort = localPort;
        }

        /// <summary>The path below the application path: the page's path in the application's folder.</summary>
        private static string AppRelative(string path) { return path.Substring(Program.AppPath.Length).TrimStart('/'); }

        public override string GetHttpVerbName() { return method; }
        public override string GetUriPath() { return path; }
        // The whole path is the file path (SimpleWorkerRequest would take all after the first segment as path info).
        public override string GetFilePath() { return path; }
        /// <summary>
        /// Path info is always empty here. IIS passes the part of the URL after a handler's file,
        /// as in page.aspx/more, as path info.
        /// </summary>
        public override string GetPathInfo() { return ""; }
        public override string GetFilePathTranslated() { return Path.Combine(GetAppPathTranslated(), AppRelative(path).Replace('/', Path.DirectorySeparatorChar)); }
        public override string GetQueryString() { return query; }
        public override byte[] GetQueryStringRawBytes() { return Encoding.UTF8.GetBytes(query); }
        public override string GetRawUrl() { return string.IsNullOrEmpty(query) ? path : path + "?" + query; }
        public override string GetRemoteAddress() { return remoteAddress; }
        public override int GetLocalPort() { return localPort; }
        /// <summary>
        /// This is a fixed name. IIS gives the host name the request was addressed to.
        /// </summary>
        public override string GetServerName() { return "127.0.0.1"; }

        private string Header(string name)
        {
            return headers.Where(h => h[0].Equals(name, StringComparison.OrdinalIgnoreCase)).Select(h => h[1]).FirstOrDefault();
        }

        public override string GetKnownRequestHeader(int index) { return Header(GetKnownRequestHeaderName(index)); }

        public override string GetUnknownRequestHeader(string name) { return Header(name); }

        public override string[][] GetUnknownRequestHeaders()
        {
            return headers.Where(h => GetKnownRequestHeaderIndex(h[0]) < 0).ToArray();
        }

        public override byte[] GetPreloadedEntityBody() { return body; }
        public override int GetPreloadedEntityBodyLength() { return body.Length; }
        public override int GetTotalEntityBodyLength() { return body.Length; }
        public override bool IsEntireEntityBodyIsPreloaded() { return true; }
        public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

        public override void SendStatus(int statusCode, string statusDescription)
        {
            Reply.Status = statusCode;
            Reply.StatusText = statusDescription;
        }

        public override void SendKnownResponseHeader(int index, string value)
        {
            Reply.Headers.Add(new[] { GetKnownResponseHeaderName(index), value });
        }

        public override void SendUnknownResponseHeader(string name, string value)
        {
            Reply.Headers.Add(new[] { name, value });
        }

        public override void SendResponseFromMemory(byte[] data, int length) { Output.Write(data, 0, length); }

        public override void SendResponseFromFile(string filename, long offset, long length)
        {
            using (var file = File.OpenRead(filename))
            {
                Send(file, offset, length);
            }
        }

        public override void SendResponseFromFile(IntPtr handle, long offset, long length)
        {
            using (var file = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, false), FileAccess.Read))
            {
                Send(file, offset, length);
            }
        }

        private void Send(Stream file, long offset, long length)
        {
            file.Seek(offset, SeekOrigin.Begin);
            var data = new byte[length < 0 ? file.Length - offset : length];
            int read = file.Read(data, 0, data.Length);
            Output.Write(data, 0, read);
        }

        /// <summary>
        /// Flushing does nothing here, so Response.Flush streams nothing. All output stays in
        /// Output until EndOfRequest and reaches the client in one piece, whereas IIS sends flushed
        /// output as it is written.
        /// </summary>
        public override void FlushResponse(bool finalFlush) { }

        public override void EndOfRequest() { Done.Set(); }
    }
}
