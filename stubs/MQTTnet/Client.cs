// Stand-in for the MQTT library MQTTnet 4: client options and event arguments (MQTTnet.Client), and
// the single MQTT 3.1.1 client connection under the managed client: CONNECT with user name and
// password, the QoS 0/1/2 exchanges both ways, SUBSCRIBE/UNSUBSCRIBE, and a PINGREQ when nothing
// was sent or received for the keep-alive period (the connection counts as lost when the PINGREQ
// gets no answer within that period).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Adapter;
using MQTTnet.Formatter;
using MQTTnet.Implementations;
using MQTTnet.Packets;
using MQTTnet.Protocol;

namespace MQTTnet.Client
{
    public sealed class MqttClientCredentials
    {
        public MqttClientCredentials(string userName, byte[] password)
        {
            UserName = userName;
            Password = password;
        }

        internal string UserName { get; }
        internal byte[] Password { get; }
    }

    public sealed class MqttClientCertificateValidationEventArgs : EventArgs
    {
        internal MqttClientCertificateValidationEventArgs(X509Certificate certificate, SslPolicyErrors errors)
        {
            Certificate = certificate;
            SslPolicyErrors = errors;
        }

        public X509Certificate Certificate { get; }
        public SslPolicyErrors SslPolicyErrors { get; }
    }

    public sealed class MqttClientTlsOptions
    {
        public bool UseTls { get; set; }
        public Func<MqttClientCertificateValidationEventArgs, bool> CertificateValidationHandler { get; set; }
        public bool IgnoreCertificateChainErrors { get; set; }
        public bool IgnoreCertificateRevocationErrors { get; set; }
        public X509RevocationMode RevocationMode { get; set; } = X509RevocationMode.Online;
        public bool AllowUntrustedCertificates { get; set; }

        // The handler decides when there is one; otherwise chain errors pass when ignored or when
        // untrusted certificates are allowed, and a wrong name or a missing certificate never passes.
        internal bool Validate(X509Certificate certificate, SslPolicyErrors errors)
        {
            if (CertificateValidationHandler != null)
                return CertificateValidationHandler(new MqttClientCertificateValidationEventArgs(certificate, errors));
            if (IgnoreCertificateChainErrors || AllowUntrustedCertificates)
                errors &= ~SslPolicyErrors.RemoteCertificateChainErrors;
            return errors == SslPolicyErrors.None;
        }
    }

    public sealed class MqttClientTcpOptions
    {
        public string Server { get; set; }
        public int Port { get; set; } = 1883;
        public MqttClientTlsOptions TlsOptions { get; set; } = new MqttClientTlsOptions();
    }

    public sealed class MqttClientOptions
    {
        public string ClientId { get; set; } = Guid.NewGuid().ToString("N");
        public bool CleanSession { get; set; } = true;
        public TimeSpan KeepAlivePeriod { get; set; } = TimeSpan.FromSeconds(15);
        public MqttProtocolVersion ProtocolVersion { get; set; } = MqttProtocolVersion.V311;
        public MqttClientTcpOptions ChannelOptions { get; set; }
        public MqttClientCredentials Credentials { get; set; }
    }

    public sealed class MqttClientConnectedEventArgs : EventArgs { }

    public sealed class MqttApplicationMessageReceivedEventArgs : EventArgs
    {
        internal MqttApplicationMessageReceivedEventArgs(MqttApplicationMessage message) { ApplicationMessage = message; }
        public MqttApplicationMessage ApplicationMessage { get; }
    }

    internal sealed class MqttClientConnection
    {
        private readonly MqttChannelAdapter channel;
        private readonly TimeSpan keepAlive;
        private readonly Func<MqttApplicationMessage, Task> received;
        private readonly CancellationTokenSource closed = new CancellationTokenSource();
        private readonly TaskCompletionSource<bool> ended = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly Dictionary<ushort, TaskCompletionSource<MqttPacket>> waiting = new Dictionary<ushort, TaskCompletionSource<MqttPacket>>();
        private readonly HashSet<ushort> incomingExactlyOnce = new HashSet<ushort>();
        private ushort lastId;

        private MqttClientConnection(MqttChannelAdapter channel, TimeSpan keepAlive, Func<MqttApplicationMessage, Task> received)
        {
            this.channel = channel;
            this.keepAlive = keepAlive;
            this.received = received;
        }

        public bool IsClosed => closed.IsCancellationRequested;

        // Completes when the connection has ended, for whatever reason.
        public Task Ended => ended.Task;

        public static async Task<MqttClientConnection> ConnectAsync(MqttClientOptions options, Func<MqttApplicationMessage, Task> received)
        {
            if (options.ChannelOptions == null) throw new ArgumentException("ChannelOptions are not set.");
            Stream stream = await MqttTcpChannel.ConnectAsync(options.ChannelOptions);
            var channel = new MqttChannelAdapter(stream);
            try
            {
                double seconds = Math.Min(Math.Max(options.KeepAlivePeriod.TotalSeconds, 0), ushort.MaxValue);
                await channel.SendAsync(new MqttPacket(MqttPacketType.Connect)
                {
                    ProtocolLevel = (byte)options.ProtocolVersion,
                    ClientId = options.ClientId,
                    CleanSession = options.CleanSession,
                    KeepAlive = (ushort)seconds,
                    UserName = options.Credentials?.UserName,
                    Password = options.Credentials?.Password
                });
                Task<MqttPacket> receive = channel.ReceiveAsync();
                if (await Task.WhenAny(receive, Task.Delay(TimeSpan.FromSeconds(10))) != receive)
                    throw new Exceptions.MqttCommunicationException("No CONNACK from the broker.");
                MqttPacket ack = await receive;
                if (ack == null || ack.Type != MqttPacketType.ConnAck)
                    throw new Exceptions.MqttCommunicationException("The broker did not answer CONNECT.");
                if (ack.ReturnCode != 0) throw new MqttConnectingFailedException(ack.ReturnCode);

                var connection = new MqttClientConnection(channel, TimeSpan.FromSeconds((ushort)seconds), received);
                _ = Task.Run(connection.ReceiveLoopAsync);
                _ = Task.Run(connection.KeepAliveLoopAsync);
                return connection;
            }
            catch
            {
                channel.Dispose();
                throw;
            }
        }

        public void Close()
        {
            closed.Cancel();
            channel.Dispose();
            ended.TrySetResult(true);
        }

        public async Task DisconnectAsync()
        {
            try
            {
                if (!IsClosed) await channel.SendAsync(new MqttPacket(MqttPacketType.Disconnect));
            }
            catch (Exception) { }
            Close();
        }

        public async Task PublishAsync(MqttApplicationMessage message)
        {
            var publish = new MqttPacket(MqttPacketType.Publish)
            {
                Topic = message.Topic,
                Payload = message.Payload ?? new byte[0],
                Qos = message.QualityOfServiceLevel,
                Retain = message.Retain
            };
            if (publish.Qos == MqttQualityOfServiceLevel.AtMostOnce)
            {
                await channel.SendAsync(publish);
                return;
            }
            publish.PacketId = NextPacketId();
            MqttPacket answer = await RequestAsync(publish);
            if (publish.Qos == MqttQualityOfServiceLevel.ExactlyOnce)
            {
                if (answer.Type != MqttPacketType.PubRec) throw new InvalidDataException("Expected PUBREC, got " + answer.Type);
                await RequestAsync(new MqttPacket(MqttPacketType.PubRel) { PacketId = publish.PacketId });
            }
        }

        // The SUBACK return codes, one per filter (0x80 for a refused filter).
        public async Task<List<byte>> SubscribeAsync(List<string> filters, MqttQualityOfServiceLevel level)
        {
            var subscribe = new MqttPacket(MqttPacketType.Subscribe) { PacketId = NextPacketId() };
            foreach (string f in filters)
            {
                subscribe.Filters.Add(f);
                subscribe.Codes.Add((byte)level);
            }
            return (await RequestAsync(subscribe)).Codes;
        }

        public async Task UnsubscribeAsync(List<string> filters)
        {
            var unsubscribe = new MqttPacket(MqttPacketType.Unsubscribe) { PacketId = NextPacketId() };
            unsubscribe.Filters.AddRange(filters);
            await RequestAsync(unsubscribe);
        }

        private ushort NextPacketId()
        {
            lock (waiting)
            {
                lastId = (ushort)(lastId % 65535 + 1);
                return lastId;
            }
        }

        private async Task<MqttPacket> RequestAsync(MqttPacket packet)
        {
            var waiter = new TaskCompletionSource<MqttPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (waiting) waiting[packet.PacketId] = waiter;
            using (closed.Token.Register(() => waiter.TrySetException(new Exceptions.MqttCommunicationException("The connection was lost."))))
            {
                await channel.SendAsync(packet);
                return await waiter.Task;
            }
        }

        private async Task ReceiveLoopAsync()
        {
            try
            {
                while (true)
                {
                    MqttPacket p = await channel.ReceiveAsync();
                    if (p == null) return;
                    switch (p.Type)
                    {
                        case MqttPacketType.Publish:
                            var message = new MqttApplicationMessage { Topic = p.Topic, Payload = p.Payload, QualityOfServiceLevel = p.Qos, Retain = p.Retain };
                            if (p.Qos == MqttQualityOfServiceLevel.ExactlyOnce)
                            {
                                bool first;
                                lock (incomingExactlyOnce) first = incomingExactlyOnce.Add(p.PacketId);
                                if (first) await received(message);
                                await channel.SendAsync(new MqttPacket(MqttPacketType.PubRec) { PacketId = p.PacketId });
                            }
                            else
                            {
                                await received(message);
                                if (p.Qos == MqttQualityOfServiceLevel.AtLeastOnce)
                                    await channel.SendAsync(new MqttPacket(MqttPacketType.PubAck) { PacketId = p.PacketId });
                            }
                            break;
                        case MqttPacketType.PubRel:
                            lock (incomingExactlyOnce) incomingExactlyOnce.Remove(p.PacketId);
                            await channel.SendAsync(new MqttPacket(MqttPacketType.PubComp) { PacketId = p.PacketId });
                            break;
                        case MqttPacketType.PubAck:
                        case MqttPacketType.PubRec:
                        case MqttPacketType.PubComp:
                        case MqttPacketType.SubAck:
                        case MqttPacketType.UnsubAck:
                            TaskCompletionSource<MqttPacket> waiter;
                            lock (waiting)
                            {
                                if (waiting.TryGetValue(p.PacketId, out waiter)) waiting.Remove(p.PacketId);
                            }
                            waiter?.TrySetResult(p);
                            break;
                        case MqttPacketType.PingResp:
                            break;
                        default:
                            throw new InvalidDataException("Unexpected packet " + p.Type + " from the broker");
                    }
                }
            }
            catch (Exception e)
            {
                if (!IsClosed) Diagnostics.MqttNetTrace.Write("client receive", e);
            }
            finally
            {
                Close();
            }
        }

        private async Task KeepAliveLoopAsync()
        {
            if (keepAlive <= TimeSpan.Zero) return;
            TimeSpan tick = keepAlive < TimeSpan.FromSeconds(2) ? TimeSpan.FromMilliseconds(250) : TimeSpan.FromSeconds(1);
            try
            {
                DateTime pingSent = DateTime.MinValue;
                while (!IsClosed)
                {
                    await Task.Delay(tick, closed.Token);
                    DateTime now = DateTime.UtcNow;
                    if (pingSent > channel.LastReceived)
                    {
                        if (now - pingSent > keepAlive)
                        {
                            Close(); // no answer to PINGREQ
                            return;
                        }
                    }
                    else if (now - channel.LastSent >= keepAlive || now - channel.LastReceived >= keepAlive)
                    {
                        pingSent = now;
                        await channel.SendAsync(new MqttPacket(MqttPacketType.PingReq));
                    }
                }
            }
            catch (Exception)
            {
                Close();
            }
        }
    }
}
