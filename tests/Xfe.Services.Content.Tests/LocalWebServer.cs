using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using MIRONO.Infrastructure;

namespace Xfe.Services.Content.Tests
{
    /// <summary>
    /// The maker's content site on this machine: an HttpListener at XfeSettings.WebContentURL (set by
    /// App.config) that answers each file name under it with the bytes given, records the bodies of
    /// the requests it gets, and answers 404 for anything else.
    /// </summary>
    internal sealed class LocalWebServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Thread _thread;

        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public List<string> Requests { get; } = new List<string>();

        public LocalWebServer()
        {
            _listener.Prefixes.Add(XfeSettings.WebContentURL.TrimEnd('/') + "/");
            _listener.Start();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                string name = Path.GetFileName(context.Request.Url.AbsolutePath);
                lock (Requests) Requests.Add(name + (body.Length > 0 ? "?" + body : string.Empty));
                if (Files.TryGetValue(name, out byte[] content))
                {
                    context.Response.ContentLength64 = content.Length;
                    context.Response.OutputStream.Write(content, 0, content.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            _listener.Close();
        }
    }
}
