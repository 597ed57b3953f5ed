// Stand-in for MQTTnet, whose served versions (5.x) target .NET 8 and later and cannot load on net48 under Mono.
// A small MQTT 3.1.1 broker with only what MQTT_SERVER.MQTTServer calls, written from the MQTT 3.1.1 specification:
// CONNECT, SUBSCRIBE / UNSUBSCRIBE with + and # filters, PUBLISH at QoS 0, 1 and 2 both ways, PINGREQ, DISCONNECT.
// No retained messages, authentication or persistence.
using MQTTnet.Protocol;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }
}

namespace MQTTnet.Server
{
    public class MqttServer
    {
        private TcpListener listener;
        private readonly List<Session> sessions = new List<Session>();

        /// <summary>Raised for each message a client publishes: client id, topic, payload.</summary>
        public event Action<string, string, byte[]> ApplicationMessageReceived;

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            var acceptor = new Thread(Accept) { IsBackground = true };
            acceptor.Start(listener);
        }

        public void Stop()
        {
            listener?.Stop();
            listener = null;
            lock (sessions)
            {
                foreach (var session in sessions) session.Client.Close();
                sessions.Clear();
            }
        }

        /// <summary>Publishes from the server itself to every matching subscriber.</summary>
        public void Publish(string topic, byte[] payload, MqttQualityOfServiceLevel qos)
        {
            Session[] receivers;
            lock (sessions) receivers = sessions.ToArray();
            foreach (var session in receivers) session.Deliver(topic, payload, (int)qos);
        }

        private void Accept(object state)
        {
            var server = (TcpListener)state;
            try
            {
                while (true)
                {
                    var session = new Session(this, server.AcceptTcpClient());
                    lock (sessions) sessions.Add(session);
                    new Thread(session.Run) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // Stopped.
            }
        }

        private static bool TopicMatches(string filter, string topic)
        {
            var filterLevels = filter.Split('/');
            var topicLevels = topic.Split('/');
            for (int i = 0; i < filterLevels.Length; i++)
            {
                if (filterLevels[i] == "#") return true;
                if (i >= topicLevels.Length || (filterLevels[i] != "+" && filterLevels[i] != topicLevels[i])) return false;
            }
            return filterLevels.Length == topicLevels.Length;
        }

        private class Session
        {
            private readonly MqttServer server;
            private readonly Stream stream;
            private readonly Dictionary<string, int> subscriptions = new Dictionary<string, int>();
            private readonly HashSet<int> receivedQos2 = new HashSet<int>();
            private int nextPacketId;
            private string clientId = "";

            public Session(MqttServer server, TcpClient client)
            {
                this.server = server;
                Client = client;
                stream = client.GetStream();
            }

            public TcpClient Client { get; }

            public void Run()
            {
                try
                {
                    while (true)
                    {
                        int header = stream.ReadByte();
                        if (header < 0) break;
                        int length = 0;
                        for (int shift = 0, b = 0x80; (b & 0x80) != 0; shift += 7)
                        {
                            b = stream.ReadByte();
                            if (b < 0) throw new EndOfStreamException();
                            length |= (b & 0x7F) << shift;
                        }
                        var body = new byte[length];
                        for (int read = 0, n; read < length; read += n)
                        {
                            n = stream.Read(body, read, length - read);
                            if (n == 0) throw new EndOfStreamException();
                        }
                        if (!Handle(header >> 4, (header >> 1) & 3, body)) break;
                    }
                }
                catch (Exception)
                {
                    // The client went away.
                }
                lock (server.sessions) server.sessions.Remove(this);
                Client.Close();
            }

            private bool Handle(int type, int qos, byte[] body)
            {
                int position = 0;
                switch (type)
                {
                    case 1: // CONNECT: protocol name, level, flags, keep alive, client id
                        position = 2 + ReadUInt16(body, 0) + 4;
                        clientId = ReadString(body, ref position);
                        Send(0x20, 0, 0);
                        break;

                    case 3: // PUBLISH
                        var topic = ReadString(body, ref position);
                        int packetId = qos > 0 ? ReadUInt16(body, position) : 0;
                        if (qos > 0) position += 2;
                        var payload = body.Skip(position).ToArray();
                        if (qos == 1) Send(0x40, packetId >> 8, packetId & 0xFF);
                        if (qos == 2) Send(0x50, packetId >> 8, packetId & 0xFF);
                        if (qos == 2 && !receivedQos2.Add(packetId)) break; // a resent QoS 2 message is delivered once
                        server.ApplicationMessageReceived?.Invoke(clientId, topic, payload);
                        server.Publish(topic, payload, (MqttQualityOfServiceLevel)qos);
                        break;

                    case 5: // PUBREC for a message sent to the client
                        Send(0x62, body[0], body[1]);
                        break;

                    case 6: // PUBREL for a QoS 2 message from the client
                        receivedQos2.Remove(ReadUInt16(body, 0));
                        Send(0x70, body[0], body[1]);
                        break;

                    case 8: // SUBSCRIBE: packet id, then filters each with its QoS
                    case 10: // UNSUBSCRIBE: packet id, then filters
                        var granted = new List<byte> { body[0], body[1] };
                        position = 2;
                        while (position < body.Length)
                        {
                            var filter = ReadString(body, ref position);
                            lock (subscriptions)
                            {
                                if (type == 10)
                                {
                                    subscriptions.Remove(filter);
                                    continue;
                                }
                                subscriptions[filter] = Math.Min(body[position++] & 3, 2);
                                granted.Add((byte)subscriptions[filter]);
                            }
                        }
                        Send(type == 8 ? 0x90 : 0xB0, granted.ToArray());
                        break;

                    case 12: // PINGREQ
                        Send(0xD0);
                        break;

                    case 14: // DISCONNECT
                        return false;
                }
                return true;
            }

            /// <summary>Sends the message when a subscription matches, at the lower of the two QoS levels.</summary>
            public void Deliver(string topic, byte[] payload, int qos)
            {
                int subscribed;
                lock (subscriptions)
                {
                    var matching = subscriptions.Where(s => TopicMatches(s.Key, topic)).Select(s => s.Value).ToList();
                    if (matching.Count == 0) return;
                    subscribed = matching.Max();
                }
                qos = Math.Min(qos, subscribed);
                var packet = new List<byte>();
                var topicBytes = Encoding.UTF8.GetBytes(topic);
                packet.Add((byte)(topicBytes.Length >> 8));
                packet.Add((byte)topicBytes.Length);
                packet.AddRange(topicBytes);
                if (qos > 0)
                {
                    int packetId = Interlocked.Increment(ref nextPacketId) % 0xFFFF + 1;
                    packet.Add((byte)(packetId >> 8));
                    packet.Add((byte)packetId);
                }
                packet.AddRange(payload);
                try
                {
                    Send(0x30 | qos << 1, packet.ToArray());
                }
                catch (Exception)
                {
                    Client.Close();
                }
            }

            private void Send(int header, params int[] body) => Send(header, body.Select(b => (byte)b).ToArray());

            private void Send(int header, byte[] body)
            {
                var packet = new List<byte> { (byte)header };
                int length = body.Length;
                do
                {
                    packet.Add((byte)(length % 128 | (length > 127 ? 0x80 : 0)));
                    length /= 128;
                } while (length > 0);
                packet.AddRange(body);
                lock (stream) stream.Write(packet.ToArray(), 0, packet.Count);
            }

            private static int ReadUInt16(byte[] data, int position) => data[position] << 8 | data[position + 1];

            private static string ReadString(byte[] data, ref int position)
            {
                int length = ReadUInt16(data, position);
                position += 2 + length;
                return Encoding.UTF8.GetString(data, position - length, length);
            }
        }
    }
}
