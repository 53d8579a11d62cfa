/*
 * Runs a scripted FTP control dialog on each connection the listener accepts. After a 220 greeting
 * it reads commands until QUIT or end of stream, logs each one in Commands and answers by the
 * first word. PASV opens a data listener that the next RETR uses once, sending the file from the
 * REST offset. The offset and data listener are local to one connection, so nothing carries over
 * between clients.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace VDCore.Tests
{
    /// <summary>
    /// A small FTP server on 127.0.0.1 that serves one file (any path) in passive mode, with SIZE
    /// and REST. Each command it gets is kept in Commands.
    /// </summary>
    internal sealed class LoopbackFtpServer : LoopbackListener
    {
        private readonly byte[] file;
        public readonly StringBuilder Commands = new StringBuilder();

        public LoopbackFtpServer(byte[] file)
        {
            this.file = file;
            Start();
        }

        protected override void Answer(TcpClient client)
        {
            StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
            // AutoFlush sends each reply at once, and FTP replies end in CRLF.
            StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
            writer.WriteLine("220 ready");
            long offset = 0;
            TcpListener data = null;
            for (string line = reader.ReadLine(); line != null && !line.StartsWith("QUIT"); line = reader.ReadLine())
            {
                // The test thread reads Commands while this background thread appends to it, hence
                // the lock.
                lock (Commands)
                    Commands.AppendLine(line);
                string command = line.Split(' ')[0];
                if (command == "USER")
                    writer.WriteLine("331 password please");
                else if (command == "PASS")
                    writer.WriteLine("230 logged in");
                else if (command == "PWD")
                    writer.WriteLine("257 \"/\" is the current folder");
                else if (command == "SIZE")
                    writer.WriteLine("213 " + file.Length);
                else if (command == "REST")
                {
                    // "REST " is five characters long, so "REST 100" gives an offset of 100.
                    offset = long.Parse(line.Substring(5));
                    writer.WriteLine("350 restarting at " + offset);
                }
                else if (command == "PASV")
                {
                    data = new TcpListener(IPAddress.Loopback, 0);
                    data.Start();
                    int port = ((IPEndPoint)data.LocalEndpoint).Port;
                    // The port is split into high and low bytes: port 50000 gives 195,80, since
                    // 195 × 256 + 80 = 50000.
                    writer.WriteLine("227 Entering Passive Mode (127,0,0,1," + port / 256 + "," + port % 256 + ")");
                }
                else if (command == "RETR")
                {
                    writer.WriteLine("150 sending");
                    using (TcpClient transfer = data.AcceptTcpClient())
                        transfer.GetStream().Write(file, (int)offset, file.Length - (int)offset);
                    data.Stop();
                    // Reset so a later RETR with no REST sends the whole file again.
                    offset = 0;
                    writer.WriteLine("226 sent");
                }
                else
                    writer.WriteLine(command == "CWD" ? "250 ok" : "200 ok");
            }
            writer.WriteLine("221 bye");
        }
    }
}
