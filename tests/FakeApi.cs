using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Jalsatro.Tests
{
    /// <summary>
    /// A stand-in of the service's web API on 127.0.0.1 for the tests: answers the routes a test
    /// sets up, 404 otherwise, and records every request.
    /// </summary>
    internal sealed class FakeApi : IDisposable
    {
        public sealed class Request
        {
            public string Method, Path, Body;
            public NameValueCollection Query, Headers;
        }

        public sealed class Reply
        {
            public int Status = 200;
            public byte[] Body = new byte[0];
            public string ContentType = "application/json";
        }

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Tuple<string, Regex, Func<Request, Reply>>> _routes = new List<Tuple<string, Regex, Func<Request, Reply>>>();
        private readonly List<Request> _requests = new List<Request>();

        public FakeApi()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            Task.Run(Serve);
        }

        public int Port { get; }

        /// <summary>The API root the client is pointed at.</summary>
        public string Root => $"http://127.0.0.1:{Port}/api";

        public string Url(string path) => $"http://127.0.0.1:{Port}{path}";

        public List<Request> Requests
        {
            get { lock (_requests) return _requests.ToList(); }
        }

        /// <summary>
        /// Answers method and path (below the root; "*" stands for one path segment).
        /// </summary>
        public void On(string method, string path, Func<Request, Reply> handler)
        {
            var pattern = new Regex("^" + string.Join("[^/]+", path.Split('*').Select(Regex.Escape)) + "$", RegexOptions.IgnoreCase);
            lock (_routes)
                _routes.Insert(0, Tuple.Create(method, pattern, handler));
        }

        public void On(string method, string path, int status, string json)
        {
            On(method, path, r => Json(status, json));
        }

        public static Reply Json(int status, string json)
        {
            return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(json) };
        }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var path = context.Request.Url.AbsolutePath;
                var request = new Request
                {
                    Method = context.Request.HttpMethod,
                    Path = path.StartsWith("/api/") ? path.Substring(4) : path,
                    Query = context.Request.QueryString,
                    Headers = context.Request.Headers,
                    Body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd()
                };
                lock (_requests)
                    _requests.Add(request);
                Func<Request, Reply> handler;
                lock (_routes)
                    handler = _routes.FirstOrDefault(r => r.Item1 == request.Method && r.Item2.IsMatch(request.Path))?.Item3;
                var reply = handler != null ? handler(request) : Json(404, "{}");
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                context.Response.ContentLength64 = reply.Body.Length;
                context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
