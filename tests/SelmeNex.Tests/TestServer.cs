/*
 * Answers test HTTP requests from the Files map, which can be filled after construction because
 * each request looks up its path afresh. The constructor picks a port and starts the listener. A
 * background loop then handles requests one at a time until Dispose closes the listener.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SelmeNex.Tests
{
    // HTTP-сервер для тестов на 127.0.0.1: отдаёт заданные байты по пути, иначе 404
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public Dictionary<string, byte[]> Files { get; } = new Dictionary<string, byte[]>();
        public string Url { get; }

        public TestServer()
        {
            // Port 0 lets the OS choose a free loopback port, which HttpListener then takes over.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
            probe.Stop();
            // HttpListener prefixes must end with "/".
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // The loop is not awaited; it keeps running in the background.
            _ = ServeAsync();
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    // Closing the listener makes this call throw, which ends the loop.
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Lookup uses AbsolutePath, so query strings are ignored.
                if (Files.TryGetValue(context.Request.Url.AbsolutePath, out var body))
                {
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Closing sends the response, including an empty-bodied 404.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
