/*
 * Plays the cloud server for the tests. Connect listens on loopback port 443, makes the service's
 * ServerListenController dial in, reads its header, and then the tests send commands and read the
 * replies over that one stream. ListenForMessages accepts the vehicle messages the service sends
 * to port 22 on a background thread, adds them to the shared Messages list under a lock, and
 * WaitForMessage polls that list. ListenForMessages must run before RefuseMessages, because it is
 * what sets messageListener.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ZenleRa.Windows.Service.Controllers;

namespace ZenleRa.Tests
{
    /// <summary>
    /// The test's side of the cloud server's link on port 443, framed as ServerListenerControllerBase reads it.
    /// </summary>
    internal class CloudLink
    {
        /// <summary>
        /// Set once and returned to every later caller, because the service opens its server
        /// connection only once per process.
        /// </summary>
        private static CloudLink current;
        private readonly NetworkStream stream;

        public int ClientId { get; private set; }
        public string Secret { get; private set; }
        public string Version { get; private set; }

        /// <summary>
        /// With link false, the stream is wrapped without reading anything, so port 22 connections
        /// can use the Read helpers. Otherwise the header is read in this order: a 4-byte client
        /// id, then a 2-byte length and that many UTF-8 bytes of secret, then the version in the
        /// same form.
        /// </summary>
        private CloudLink(NetworkStream stream, bool link = true)
        {
            this.stream = stream;
            if (!link)
            {
                return;
            }
            this.ClientId = this.ReadInt();
            this.Secret = Encoding.UTF8.GetString(this.Read(this.ReadShort()));
            this.Version = Encoding.UTF8.GetString(this.Read(this.ReadShort()));
        }

        /// <summary>
        /// Starts the service's server link against a listener of the test's, once.
        /// </summary>
        public static CloudLink Connect()
        {
            if (current == null)
            {
                // The listener starts before the service does, so the service's connection attempt
                // finds the port open.
                var listener = new TcpListener(IPAddress.Loopback, 443);
                listener.Start();
                // The service needs client info loaded before its link starts, and ServerLinkTests
                // expects the header to carry 7 and secret-7 from these lines.
                Fixtures.LoadClientInfo("7\nKEY-1234\nsecret-7\n");
                ServerListenController.Current.Start();
                // Blocks until the service connects, then stops listening, so only this one
                // connection is accepted.
                var client = listener.AcceptTcpClient();
                listener.Stop();
                // A reply that never arrives makes the read fail after 60 s instead of hanging the
                // test run.
                client.ReceiveTimeout = 60000;
                current = new CloudLink(client.GetStream());
            }
            return current;
        }

        /// <summary>
        /// Vehicle messages received on port 22 as type, unit and body; each is answered with 1.
        /// </summary>
        public static readonly List<Tuple<int, int, byte[]>> Messages = new List<Tuple<int, int, byte[]>>();

        private static TcpListener messageListener;
        private static bool refusing;

        /// <summary>
        /// Closes port 22, so that the service can't reach the server, or opens it again.
        /// </summary>
        public static void RefuseMessages(bool refuse)
        {
            refusing = refuse;
            if (refuse)
            {
                messageListener.Stop();
            }
        }

        public static void ListenForMessages()
        {
            var listener = new TcpListener(IPAddress.Loopback, 22);
            messageListener = listener;
            listener.Start();
            new System.Threading.Thread(() =>
            {
                while (true)
                {
                    TcpClient accepted;
                    try
                    {
                        accepted = listener.AcceptTcpClient();
                    }
                    catch (SocketException)
                    {
                        while (refusing)
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                        listener.Start();
                        continue;
                    }
                    using (var client = accepted)
                    {
                        // Each connection carries one message: a 4-byte length, then the body. The
                        // short at body offset 4 gives how many bytes follow offset 6; after those
                        // come the type int, the unit int and the rest. For example, 8 there puts
                        // the type at 14, the unit at 18 and the body from 22.
                        var message = new CloudLink(client.GetStream(), false);
                        var body = message.Read(message.ReadInt());
                        int offset = 6 + BitConverter.ToInt16(body, 4);
                        lock (Messages)
                        {
                            Messages.Add(Tuple.Create(BitConverter.ToInt32(body, offset), BitConverter.ToInt32(body, offset + 4), body.Skip(offset + 8).ToArray()));
                        }
                        // Each message is acknowledged with the int 1.
                        client.GetStream().Write(BitConverter.GetBytes(1), 0, 4);
                    }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Messages are never removed, so a match can come from an earlier test. The lock is needed
        /// because the accept thread appends while this runs.
        /// </summary>
        public static bool WaitForMessage(int type, int serial, Func<byte[], bool> body, int seconds)
        {
            return Fixtures.WaitFor(() =>
            {
                lock (Messages)
                {
                    return Messages.Any(m => m.Item1 == type && m.Item2 == serial && body(m.Item3));
                }
            }, seconds);
        }

        public string Ping()
        {
            // A ping is the single byte 1 with no length prefix; the reply is a short-prefixed
            // UTF-8 string.
            this.stream.Write(new byte[] { 1 }, 0, 1);
            return Encoding.UTF8.GetString(this.Read(this.ReadShort()));
        }

        /// <summary>
        /// Sends one command, its first six bytes pause milliseconds before the rest, and returns
        /// the status and body of the reply.
        /// </summary>
        public Tuple<int, byte[]> Send(int messageId, int serial, byte[] payload, int pause = 0)
        {
            // Frame: int total length, short key length, key, int messageId, int serial, payload.
            // With the 8-byte secret and no payload, that is 2+8+4+4 = 18, so 22 bytes are sent.
            var key = Encoding.UTF8.GetBytes(this.Secret);
            var message = new List<byte>();
            message.AddRange(BitConverter.GetBytes((short)key.Length));
            message.AddRange(key);
            message.AddRange(BitConverter.GetBytes(messageId));
            message.AddRange(BitConverter.GetBytes(serial));
            message.AddRange(payload ?? new byte[0]);
            // Count is read before the insert, so the length excludes its own 4 bytes.
            message.InsertRange(0, BitConverter.GetBytes(message.Count));
            // Two writes split after the length and key length even when pause is 0, so the
            // service must assemble a command that arrives in parts.
            this.stream.Write(message.ToArray(), 0, 6);
            System.Threading.Thread.Sleep(pause);
            this.stream.Write(message.ToArray(), 6, message.Count - 6);

            // The reply length counts the 4-byte status, so an unknown command's length of 4 gives
            // an empty body.
            int length = this.ReadInt();
            int status = this.ReadInt();
            return Tuple.Create(status, this.Read(length - 4));
        }

        public string SendText(int messageId)
        {
            var reply = this.Send(messageId, 0, null);
            return Encoding.UTF8.GetString(reply.Item2);
        }

        /// <summary>
        /// An int byte count, then UTF-8: "3001,1" becomes 6 followed by 6 bytes.
        /// </summary>
        public static byte[] TextPayload(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var payload = new List<byte>(BitConverter.GetBytes(bytes.Length));
            payload.AddRange(bytes);
            return payload.ToArray();
        }

        private int ReadInt()
        {
            return BitConverter.ToInt32(this.Read(4), 0);
        }

        private short ReadShort()
        {
            return BitConverter.ToInt16(this.Read(2), 0);
        }

        private byte[] Read(int count)
        {
            var buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                // A stream read can return fewer bytes than asked, hence the loop. Zero means the
                // peer closed, which throws rather than looping forever.
                int n = this.stream.Read(buffer, read, count - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
                read += n;
            }
            return buffer;
        }
    }
}
