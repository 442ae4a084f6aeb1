/*
 * Serves fixed HTTP answers on a free loopback port so that tests can stand in for a patch server.
 * The constructor picks a port, starts the listener and starts a background thread that runs
 * Serve. Route stores an answer function per path in a concurrent map, and Serve looks it up for
 * each request. Hits counts every request by path, including paths with no route. Dispose stops
 * the listener, which ends the serving loop.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RaldaRa.Tests
{
    /// <summary>
    /// A patch server on 127.0.0.1: each path answers with a status and body, and its hits are
    /// counted.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, Func<int, Tuple<int, byte[]>>> _routes = new ConcurrentDictionary<string, Func<int, Tuple<int, byte[]>>>();
        public readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();
        public readonly string Url;

        public LoopbackServer()
        {
            // Binding to port 0 lets the OS pick a free port, and the probe is stopped at once so
            // the HttpListener can take that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        /// <summary>
        /// The answer for a path; the function gets the hit number, starting at 1.
        /// </summary>
        public void Route(string path, Func<int, Tuple<int, byte[]>> answer) => _routes[path] = answer;

        /// <summary>
        /// A shortcut that answers 200 with the same body on every hit.
        /// </summary>
        public void Route(string path, byte[] body) => Route(path, hit => Tuple.Create(200, body));

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext blocks until a request arrives, and it throws once the listener is
                // stopped, which ends the thread.
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath;
                // The count is updated before the route runs, so the first request to a path
                // passes 1 and the second passes 2.
                int hit = Hits.AddOrUpdate(path, 1, (key, count) => count + 1);
                // A path with no route gets 404 with an empty body, but it is still counted in
                // Hits.
                var answer = _routes.TryGetValue(path, out var route) ? route(hit) : Tuple.Create(404, new byte[0]);
                // If writing the response fails, the error is swallowed so that one broken request
                // does not stop the loop.
                try
                {
                    context.Response.StatusCode = answer.Item1;
                    context.Response.ContentLength64 = answer.Item2.Length;
                    context.Response.OutputStream.Write(answer.Item2, 0, answer.Item2.Length);
                    context.Response.Close();
                }
                catch (Exception) { }
            }
        }

        public void Dispose()
        {
            // Errors from Stop or Close are ignored so that disposal never throws during test
            // cleanup.
            try { _listener.Stop(); _listener.Close(); } catch (Exception) { }
        }
    }
}
