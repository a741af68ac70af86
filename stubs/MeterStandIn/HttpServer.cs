// Stand-in for the web server inside the network meters (no devices here): a small HTTP/1.1
// server on a TcpListener. Each GET is answered with the body the handler gives for its path
// (null: 404), then the connection is closed.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MeterStandIn
{
    internal sealed class HttpServer
    {
        private readonly TcpListener listener;
        private readonly string contentType;
        private readonly Func<string, string> handler;

        public HttpServer(IPAddress address, int port, string contentType, Func<string, string> handler)
        {
            this.listener = new TcpListener(address, port);
            this.contentType = contentType;
            this.handler = handler;
        }

        /// <summary>
        /// The port bound; with port 0 given, the one the system picked.
        /// </summary>
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            _ = AcceptLoop();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // Stop closes the listener, which ends the loop.
                    return;
                }
                _ = Serve(client);
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // "GET /inputs,false HTTP/1.1"; the headers up to the blank line are not needed.
                    var requestLine = (await reader.ReadLineAsync() ?? "").Split(' ');
                    string header;
                    while (!string.IsNullOrEmpty(header = await reader.ReadLineAsync()))
                    {
                    }

                    string status = "405 Method Not Allowed";
                    string body = "";
                    if (requestLine.Length == 3 && requestLine[0] == "GET")
                    {
                        body = handler(Uri.UnescapeDataString(requestLine[1].TrimStart('/')));
                        status = body == null ? "404 Not Found" : "200 OK";
                        body = body ?? "";
                    }

                    var content = Encoding.UTF8.GetBytes(body);
                    var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: " + contentType + "; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                    await stream.WriteAsync(head, 0, head.Length);
                    await stream.WriteAsync(content, 0, content.Length);
                }
                catch (Exception)
                {
                    // A client that goes away mid-request only loses its own reply.
                }
            }
        }
    }
}
