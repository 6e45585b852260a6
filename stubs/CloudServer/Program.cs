// Stand-in for the maker's cloud server, which can't be had here.
// Port 443: accepts the service's link, prints its header, sends the commands typed on
// standard input ("ID [SERIAL] [PAYLOAD]", or "ping") and prints the replies.
// Port 22: prints each vehicle message the service sends and answers it with the int 1.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CloudServer
{
    public static class Program
    {
        private static NetworkStream link;
        private static string secret = string.Empty;

        public static void Main(string[] args)
        {
            var linkListener = new TcpListener(IPAddress.Loopback, 443);
            var messageListener = new TcpListener(IPAddress.Loopback, 22);
            linkListener.Start();
            messageListener.Start();
            new Thread(() => AcceptLinks(linkListener)) { IsBackground = true }.Start();
            new Thread(() => AcceptMessages(messageListener)) { IsBackground = true }.Start();
            Console.WriteLine("Cloud server on 127.0.0.1:443 and :22");

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                try
                {
                    SendCommand(line.Trim());
                }
                catch (Exception error)
                {
                    Console.WriteLine("error: " + error.Message);
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }

        private static void AcceptLinks(TcpListener listener)
        {
            while (true)
            {
                var stream = listener.AcceptTcpClient().GetStream();
                var header = new ByteReader(stream);
                int clientId = header.Int();
                string key = header.Text(header.Short());
                string version = header.Text(header.Short());
                Console.WriteLine("link: client {0}, secret {1}, version {2}", clientId, key, version);
                secret = key;
                link = stream;
            }
        }

        private static void SendCommand(string line)
        {
            if (link == null)
            {
                Console.WriteLine("no link yet");
                return;
            }
            var reply = new ByteReader(link);
            if (line == "ping")
            {
                link.Write(new byte[] { 1 }, 0, 1);
                Console.WriteLine("version: " + reply.Text(reply.Short()));
                return;
            }

            var parts = line.Split(new[] { ' ' }, 3);
            int messageId = int.Parse(parts[0]);
            int serial = parts.Length > 1 ? int.Parse(parts[1]) : 0;
            var payload = new List<byte>();
            if (parts.Length > 2 && messageId == 4)
            {
                var text = Encoding.UTF8.GetBytes(parts[2]);
                payload.AddRange(BitConverter.GetBytes(text.Length));
                payload.AddRange(text);
            }
            else if (parts.Length > 2)
            {
                for (int i = 0; i + 1 < parts[2].Length; i += 2)
                {
                    payload.Add(Convert.ToByte(parts[2].Substring(i, 2), 16));
                }
            }

            var keyBytes = Encoding.UTF8.GetBytes(secret);
            var message = new List<byte>();
            message.AddRange(BitConverter.GetBytes((short)keyBytes.Length));
            message.AddRange(keyBytes);
            message.AddRange(BitConverter.GetBytes(messageId));
            message.AddRange(BitConverter.GetBytes(serial));
            message.AddRange(payload);
            message.InsertRange(0, BitConverter.GetBytes(message.Count));
            link.Write(message.ToArray(), 0, message.Count);

            int length = reply.Int();
            int status = reply.Int();
            byte[] body = reply.Bytes(length - 4);
            Console.WriteLine("reply: length {0}, status {1}", length, status);
            Console.WriteLine("  text: " + Encoding.UTF8.GetString(body).Replace("\r\n", "\n  "));
            Console.WriteLine("  hex:  " + BitConverter.ToString(body).Replace("-", ""));
        }

        private static void AcceptMessages(TcpListener listener)
        {
            while (true)
            {
                using (var client = listener.AcceptTcpClient())
                {
                    try
                    {
                        var stream = client.GetStream();
                        var reader = new ByteReader(stream);
                        var message = new ByteReader(reader.Bytes(reader.Int()));
                        int clientId = message.Int();
                        message.Text(message.Short());
                        int type = message.Int();
                        int serial = message.Int();
                        byte[] body = message.Rest();
                        string value = body.Length == 2 ? " (" + BitConverter.ToInt16(body, 0) + ")" : string.Empty;
                        Console.WriteLine("message: client {0}, type {1}, unit {2}, body {3}{4}", clientId, type, serial, BitConverter.ToString(body).Replace("-", ""), value);
                        stream.Write(BitConverter.GetBytes(1), 0, 4);
                    }
                    catch (Exception error)
                    {
                        Console.WriteLine("message error: " + error.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Reads little-endian fields from a stream or a buffer.
        /// </summary>
        private class ByteReader
        {
            private readonly System.IO.Stream stream;

            public ByteReader(System.IO.Stream stream)
            {
                this.stream = stream;
            }

            public ByteReader(byte[] buffer)
            {
                this.stream = new System.IO.MemoryStream(buffer);
            }

            public byte[] Bytes(int count)
            {
                var buffer = new byte[count];
                int read = 0;
                while (read < count)
                {
                    int n = this.stream.Read(buffer, read, count - read);
                    if (n == 0)
                    {
                        throw new System.IO.EndOfStreamException();
                    }
                    read += n;
                }
                return buffer;
            }

            public int Int()
            {
                return BitConverter.ToInt32(this.Bytes(4), 0);
            }

            public short Short()
            {
                return BitConverter.ToInt16(this.Bytes(2), 0);
            }

            public string Text(int count)
            {
                return Encoding.UTF8.GetString(this.Bytes(count));
            }

            public byte[] Rest()
            {
                return this.Bytes((int)(this.stream.Length - this.stream.Position));
            }
        }
    }
}
