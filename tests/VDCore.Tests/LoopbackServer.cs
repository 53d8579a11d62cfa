using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VDCore.Tests
{
    /// <summary>
    /// A TCP listener on 127.0.0.1 that hands each connection, one at a time, to Answer until it
    /// is disposed.
    /// </summary>
    internal abstract class LoopbackListener : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// Called by the derived constructor once its fields are set.
        /// </summary>
        protected void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        protected abstract void Answer(TcpClient client);

        private void Serve()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = listener.AcceptTcpClient())
                    {
                        Answer(client);
                    }
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// A small HTTP server on 127.0.0.1 that answers each request with the text the test gives
    /// for its request line's target and headers (404 for null). Used directly or as a proxy, in
    /// which case the target is the full URL asked for.
    /// </summary>
    internal sealed class LoopbackServer : LoopbackListener
    {
        private readonly Func<string, string, string> respond;

        public LoopbackServer(Func<string, string, string> respond)
        {
            this.respond = respond;
            Start();
        }

        protected override void Answer(TcpClient client)
        {
            using (NetworkStream stream = client.GetStream())
            {
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string target = reader.ReadLine().Split(' ')[1];
                StringBuilder headers = new StringBuilder();
                for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                    headers.AppendLine(line);
                string body = respond(target, headers.ToString());
                byte[] content = Encoding.UTF8.GetBytes(body ?? string.Empty);
                byte[] head = Encoding.ASCII.GetBytes((body != null ? "HTTP/1.1 200 OK" : "HTTP/1.1 404 Not Found")
                    + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(content, 0, content.Length);
            }
        }
    }
}
