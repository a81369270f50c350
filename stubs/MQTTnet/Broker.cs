// Stand-in for the MQTT library MQTTnet 4: the broker (MQTTnet.Server). It listens on a plain TCP
// endpoint and, with a certificate, on a TLS endpoint; checks each CONNECT through
// ValidatingConnectionAsync; keeps one session per client id (kept across disconnects for
// CleanSession = false when EnablePersistentSessions is on, with at most MaxPendingMessagesPerClient
// queued messages, the oldest dropped first); routes each PUBLISH to every session with a matching
// subscription at the lower of the two QoS levels, one delivery per session; keeps retained
// messages and hands them to new subscribers; and drops clients silent for 1.5 times their
// keep-alive, checked every KeepAliveMonitorInterval.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Adapter;
using MQTTnet.Implementations;
using MQTTnet.Packets;
using MQTTnet.Protocol;

namespace MQTTnet.Server
{
    public enum MqttPendingMessagesOverflowStrategy
    {
        DropOldestQueuedMessage
    }

    public class MqttServerTcpEndpointOptions
    {
        public int Port { get; set; } = 1883;
        public IPAddress BoundInterNetworkAddress { get; set; } = IPAddress.Any;
        public bool IsEnabled { get; set; } = true;
        public int ConnectionBacklog { get; set; } = 100;
    }

    public sealed class MqttServerTlsTcpEndpointOptions : MqttServerTcpEndpointOptions
    {
        public MqttServerTlsTcpEndpointOptions()
        {
            Port = 8883;
            IsEnabled = false;
        }

        public bool CheckCertificateRevocation { get; set; }
        public bool ClientCertificateRequired { get; set; }
        public RemoteCertificateValidationCallback RemoteCertificateValidationCallback { get; set; }
        internal X509Certificate2 Certificate;
    }

    public sealed class MqttServerOptions
    {
        public MqttServerTcpEndpointOptions DefaultEndpointOptions { get; } = new MqttServerTcpEndpointOptions();
        public MqttServerTlsTcpEndpointOptions TlsEndpointOptions { get; } = new MqttServerTlsTcpEndpointOptions();
        public bool EnablePersistentSessions { get; set; }
        public TimeSpan KeepAliveMonitorInterval { get; set; } = TimeSpan.FromMilliseconds(500);
        public int MaxPendingMessagesPerClient { get; set; } = 250;
        public MqttPendingMessagesOverflowStrategy PendingMessagesOverflowStrategy { get; set; }
    }

    public sealed class MqttServerOptionsBuilder
    {
        private readonly MqttServerOptions options = new MqttServerOptions();

        public MqttServerOptionsBuilder WithEncryptionCertificate(X509Certificate2 certificate)
        {
            options.TlsEndpointOptions.Certificate = certificate;
            return this;
        }

        public MqttServerOptionsBuilder WithEncryptedEndpoint()
        {
            options.TlsEndpointOptions.IsEnabled = true;
            return this;
        }

        public MqttServerOptions Build()
        {
            return options;
        }
    }

    public sealed class ValidatingConnectionEventArgs : EventArgs
    {
        internal ValidatingConnectionEventArgs(string clientId, string userName, string password, X509Certificate clientCertificate)
        {
            ClientId = clientId;
            UserName = userName;
            Password = password;
            ClientCertificate = clientCertificate;
        }

        public string ClientId { get; }
        public string UserName { get; }
        public string Password { get; }
        public X509Certificate ClientCertificate { get; }
        public MqttConnectReasonCode ReasonCode { get; set; } = MqttConnectReasonCode.Success;
    }

    public sealed class ClientConnectedEventArgs : EventArgs { }

    public sealed class ClientDisconnectedEventArgs : EventArgs
    {
        internal ClientDisconnectedEventArgs(string clientId) { ClientId = clientId; }
        public string ClientId { get; }
    }

    public sealed class ClientAcknowledgedPublishPacketEventArgs : EventArgs { }

    public sealed class ApplicationMessageNotConsumedEventArgs : EventArgs { }

    public sealed class SessionDeletedEventArgs : EventArgs { }

    public sealed class InterceptingPacketEventArgs : EventArgs { }

    public sealed class RetainedMessageChangedEventArgs : EventArgs
    {
        internal RetainedMessageChangedEventArgs(List<MqttApplicationMessage> stored) { StoredRetainedMessages = stored; }
        public List<MqttApplicationMessage> StoredRetainedMessages { get; }
    }

    public sealed class LoadingRetainedMessagesEventArgs : EventArgs
    {
        public List<MqttApplicationMessage> LoadedRetainedMessages { get; set; } = new List<MqttApplicationMessage>();
    }

    public sealed class ClientSubscribedTopicEventArgs : EventArgs
    {
        internal ClientSubscribedTopicEventArgs(string clientId, MqttTopicFilter topicFilter)
        {
            ClientId = clientId;
            TopicFilter = topicFilter;
        }

        public string ClientId { get; }
        public MqttTopicFilter TopicFilter { get; }
    }

    public sealed class InterceptingUnsubscriptionEventArgs : EventArgs
    {
        internal InterceptingUnsubscriptionEventArgs(string topic) { Topic = topic; }
        public string Topic { get; }
    }

    public sealed class MqttServer
    {
        private sealed class Session
        {
            public string ClientId;
            public bool CleanSession;
            public readonly Dictionary<string, MqttQualityOfServiceLevel> Subscriptions = new Dictionary<string, MqttQualityOfServiceLevel>();
            public readonly LinkedList<MqttApplicationMessage> Pending = new LinkedList<MqttApplicationMessage>();
            public Connection Connection;
        }

        private sealed class Connection
        {
            public MqttChannelAdapter Channel;
            public Session Session;
            public TimeSpan KeepAlive;
            public readonly SemaphoreSlim Wake = new SemaphoreSlim(0);
            public readonly CancellationTokenSource Closed = new CancellationTokenSource();
            public readonly Dictionary<ushort, TaskCompletionSource<MqttPacket>> Waiting = new Dictionary<ushort, TaskCompletionSource<MqttPacket>>();
            public readonly HashSet<ushort> IncomingExactlyOnce = new HashSet<ushort>();
            private ushort lastId;

            public ushort NextPacketId()
            {
                lock (Waiting)
                {
                    lastId = (ushort)(lastId % 65535 + 1);
                    return lastId;
                }
            }

            public void Close()
            {
                Closed.Cancel();
                Channel.Dispose();
            }
        }

        private readonly MqttServerOptions options;
        private readonly object sync = new object();
        private readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();
        private readonly Dictionary<string, MqttApplicationMessage> retained = new Dictionary<string, MqttApplicationMessage>();
        private readonly List<MqttTcpServerListener> listeners = new List<MqttTcpServerListener>();
        private Timer keepAliveTimer;
        private bool running;

        internal MqttServer(MqttServerOptions options)
        {
            this.options = options;
        }

        public event Func<EventArgs, Task> StartedAsync;
        public event Func<EventArgs, Task> StoppedAsync;
        public event Func<EventArgs, Task> RetainedMessagesClearedAsync;
        public event Func<ValidatingConnectionEventArgs, Task> ValidatingConnectionAsync;
        public event Func<ClientConnectedEventArgs, Task> ClientConnectedAsync;
        public event Func<ClientAcknowledgedPublishPacketEventArgs, Task> ClientAcknowledgedPublishPacketAsync;
        public event Func<ApplicationMessageNotConsumedEventArgs, Task> ApplicationMessageNotConsumedAsync;
        public event Func<SessionDeletedEventArgs, Task> SessionDeletedAsync;
        public event Func<InterceptingPacketEventArgs, Task> InterceptingOutboundPacketAsync;
        public event Func<ClientDisconnectedEventArgs, Task> ClientDisconnectedAsync;
        public event Func<RetainedMessageChangedEventArgs, Task> RetainedMessageChangedAsync;
        public event Func<LoadingRetainedMessagesEventArgs, Task> LoadingRetainedMessageAsync;
        public event Func<ClientSubscribedTopicEventArgs, Task> ClientSubscribedTopicAsync;
        public event Func<InterceptingUnsubscriptionEventArgs, Task> InterceptingUnsubscriptionAsync;

        public Task StartAsync()
        {
            return Task.Run(async () =>
            {
                lock (sync)
                {
                    if (running) throw new InvalidOperationException("The server is already started.");
                    running = true;
                }
                try
                {
                    var loading = new LoadingRetainedMessagesEventArgs();
                    await MqttEvents.RaiseAsync(LoadingRetainedMessageAsync, loading);
                    lock (sync)
                    {
                        retained.Clear();
                        foreach (MqttApplicationMessage m in loading.LoadedRetainedMessages ?? new List<MqttApplicationMessage>())
                        {
                            if (m != null && !string.IsNullOrEmpty(m.Topic) && m.Payload != null && m.Payload.Length > 0)
                                retained[m.Topic] = m;
                        }
                    }

                    MqttServerTcpEndpointOptions plain = options.DefaultEndpointOptions;
                    if (plain.IsEnabled)
                        listeners.Add(new MqttTcpServerListener(plain.BoundInterNetworkAddress, plain.Port, plain.ConnectionBacklog,
                            null, false, false, null, HandleClientAsync));
                    MqttServerTlsTcpEndpointOptions tls = options.TlsEndpointOptions;
                    if (tls.IsEnabled)
                    {
                        if (tls.Certificate == null) throw new InvalidOperationException("The TLS endpoint has no certificate.");
                        listeners.Add(new MqttTcpServerListener(tls.BoundInterNetworkAddress, tls.Port, tls.ConnectionBacklog,
                            tls.Certificate, tls.ClientCertificateRequired, tls.CheckCertificateRevocation,
                            tls.RemoteCertificateValidationCallback, HandleClientAsync));
                    }
                    foreach (MqttTcpServerListener l in listeners) l.Start();

                    TimeSpan interval = options.KeepAliveMonitorInterval > TimeSpan.Zero ? options.KeepAliveMonitorInterval : TimeSpan.FromSeconds(1);
                    keepAliveTimer = new Timer(_ => CheckKeepAlive(), null, interval, interval);
                }
                catch
                {
                    foreach (MqttTcpServerListener l in listeners) l.Stop();
                    listeners.Clear();
                    lock (sync) running = false;
                    throw;
                }
                await MqttEvents.RaiseAsync(StartedAsync, EventArgs.Empty);
            });
        }

        public Task StopAsync()
        {
            return Task.Run(async () =>
            {
                List<Connection> open;
                lock (sync)
                {
                    if (!running) return;
                    running = false;
                    open = sessions.Values.Where(s => s.Connection != null).Select(s => s.Connection).ToList();
                    sessions.Clear();
                }
                keepAliveTimer?.Dispose();
                keepAliveTimer = null;
                foreach (MqttTcpServerListener l in listeners) l.Stop();
                listeners.Clear();
                foreach (Connection c in open) c.Close();
                await MqttEvents.RaiseAsync(StoppedAsync, EventArgs.Empty);
            });
        }

        private void CheckKeepAlive()
        {
            List<Connection> open;
            lock (sync) open = sessions.Values.Where(s => s.Connection != null).Select(s => s.Connection).ToList();
            DateTime now = DateTime.UtcNow;
            foreach (Connection c in open)
            {
                if (c.KeepAlive > TimeSpan.Zero && now - c.Channel.LastReceived > TimeSpan.FromTicks(c.KeepAlive.Ticks * 3 / 2))
                    c.Close();
            }
        }

        private async Task SendAsync(MqttChannelAdapter channel, MqttPacket packet)
        {
            await MqttEvents.RaiseAsync(InterceptingOutboundPacketAsync, new InterceptingPacketEventArgs());
            await channel.SendAsync(packet);
        }

        private static byte ConnAckReturnCode(MqttConnectReasonCode reason)
        {
            switch (reason)
            {
                case MqttConnectReasonCode.Success: return 0;
                case MqttConnectReasonCode.ClientIdentifierNotValid: return 2;
                case MqttConnectReasonCode.BadUserNameOrPassword: return 4;
                default: return 5; // not authorised
            }
        }

        private async Task HandleClientAsync(Stream stream, X509Certificate clientCertificate)
        {
            var channel = new MqttChannelAdapter(stream);
            MqttPacket connect = await channel.ReceiveAsync();
            if (connect == null || connect.Type != MqttPacketType.Connect) return;
            if (connect.ProtocolName != "MQTT" || connect.ProtocolLevel != 4)
            {
                await SendAsync(channel, new MqttPacket(MqttPacketType.ConnAck) { ReturnCode = 1 });
                return;
            }
            string clientId = connect.ClientId;
            if (string.IsNullOrEmpty(clientId))
            {
                if (!connect.CleanSession)
                {
                    await SendAsync(channel, new MqttPacket(MqttPacketType.ConnAck) { ReturnCode = 2 });
                    return;
                }
                clientId = Guid.NewGuid().ToString("N");
            }

            string password = connect.Password == null ? null : Encoding.UTF8.GetString(connect.Password);
            var validating = new ValidatingConnectionEventArgs(clientId, connect.UserName, password, clientCertificate);
            await MqttEvents.RaiseAsync(ValidatingConnectionAsync, validating);
            if (validating.ReasonCode != MqttConnectReasonCode.Success)
            {
                await SendAsync(channel, new MqttPacket(MqttPacketType.ConnAck) { ReturnCode = ConnAckReturnCode(validating.ReasonCode) });
                return;
            }

            var connection = new Connection { Channel = channel, KeepAlive = TimeSpan.FromSeconds(connect.KeepAlive) };
            Connection previous = null;
            bool sessionPresent, sessionDeleted = false;
            lock (sync)
            {
                if (!running) return;
                sessions.TryGetValue(clientId, out Session session);
                if (session != null)
                {
                    previous = session.Connection;
                    if (connect.CleanSession || !options.EnablePersistentSessions)
                    {
                        session = null;
                        sessionDeleted = true;
                    }
                }
                sessionPresent = session != null;
                if (session == null)
                {
                    session = new Session { ClientId = clientId };
                    sessions[clientId] = session;
                }
                session.CleanSession = connect.CleanSession;
                session.Connection = connection;
                connection.Session = session;
            }
            previous?.Close(); // a second connection with the same client id takes over
            if (sessionDeleted) await MqttEvents.RaiseAsync(SessionDeletedAsync, new SessionDeletedEventArgs());

            try
            {
                await SendAsync(channel, new MqttPacket(MqttPacketType.ConnAck) { SessionPresent = sessionPresent });
                await MqttEvents.RaiseAsync(ClientConnectedAsync, new ClientConnectedEventArgs());
                _ = Task.Run(() => SendLoopAsync(connection));
                await ReceiveLoopAsync(connection);
            }
            catch (Exception e)
            {
                Diagnostics.MqttNetTrace.Write("client " + clientId, e);
            }
            finally
            {
                connection.Close();
                lock (sync)
                {
                    Session session = connection.Session;
                    if (session.Connection == connection)
                    {
                        session.Connection = null;
                        if ((session.CleanSession || !options.EnablePersistentSessions) &&
                            sessions.TryGetValue(clientId, out Session current) && current == session)
                        {
                            sessions.Remove(clientId);
                            sessionDeleted = true;
                        }
                    }
                }
                await MqttEvents.RaiseAsync(ClientDisconnectedAsync, new ClientDisconnectedEventArgs(clientId));
                if (sessionDeleted) await MqttEvents.RaiseAsync(SessionDeletedAsync, new SessionDeletedEventArgs());
            }
        }

        private async Task ReceiveLoopAsync(Connection connection)
        {
            Session session = connection.Session;
            while (true)
            {
                MqttPacket p = await connection.Channel.ReceiveAsync();
                if (p == null) return;
                switch (p.Type)
                {
                    case MqttPacketType.Publish:
                        var message = new MqttApplicationMessage { Topic = p.Topic, Payload = p.Payload, QualityOfServiceLevel = p.Qos, Retain = p.Retain };
                        if (p.Qos == MqttQualityOfServiceLevel.ExactlyOnce)
                        {
                            bool first;
                            lock (connection.IncomingExactlyOnce) first = connection.IncomingExactlyOnce.Add(p.PacketId);
                            if (first) await PublishAsync(message);
                            await SendAsync(connection.Channel, new MqttPacket(MqttPacketType.PubRec) { PacketId = p.PacketId });
                        }
                        else
                        {
                            await PublishAsync(message);
                            if (p.Qos == MqttQualityOfServiceLevel.AtLeastOnce)
                                await SendAsync(connection.Channel, new MqttPacket(MqttPacketType.PubAck) { PacketId = p.PacketId });
                        }
                        break;
                    case MqttPacketType.PubRel:
                        lock (connection.IncomingExactlyOnce) connection.IncomingExactlyOnce.Remove(p.PacketId);
                        await SendAsync(connection.Channel, new MqttPacket(MqttPacketType.PubComp) { PacketId = p.PacketId });
                        break;
                    case MqttPacketType.PubAck:
                    case MqttPacketType.PubRec:
                    case MqttPacketType.PubComp:
                        TaskCompletionSource<MqttPacket> waiter;
                        lock (connection.Waiting)
                        {
                            if (connection.Waiting.TryGetValue(p.PacketId, out waiter)) connection.Waiting.Remove(p.PacketId);
                        }
                        waiter?.TrySetResult(p);
                        break;
                    case MqttPacketType.Subscribe:
                        await SubscribeAsync(connection, p);
                        break;
                    case MqttPacketType.Unsubscribe:
                        foreach (string filter in p.Filters)
                        {
                            await MqttEvents.RaiseAsync(InterceptingUnsubscriptionAsync, new InterceptingUnsubscriptionEventArgs(filter));
                            lock (sync) session.Subscriptions.Remove(filter);
                        }
                        await SendAsync(connection.Channel, new MqttPacket(MqttPacketType.UnsubAck) { PacketId = p.PacketId });
                        break;
                    case MqttPacketType.PingReq:
                        await SendAsync(connection.Channel, new MqttPacket(MqttPacketType.PingResp));
                        break;
                    case MqttPacketType.Disconnect:
                        return;
                    default:
                        throw new InvalidDataException("Unexpected packet " + p.Type + " from client " + session.ClientId);
                }
            }
        }

        private async Task SubscribeAsync(Connection connection, MqttPacket p)
        {
            Session session = connection.Session;
            var ack = new MqttPacket(MqttPacketType.SubAck) { PacketId = p.PacketId };
            var granted = new List<string>();
            lock (sync)
            {
                for (int i = 0; i < p.Filters.Count; i++)
                {
                    string filter = p.Filters[i];
                    if (!MqttTopics.IsValidFilter(filter) || p.Codes[i] > 2)
                    {
                        ack.Codes.Add(0x80);
                        continue;
                    }
                    session.Subscriptions[filter] = (MqttQualityOfServiceLevel)p.Codes[i];
                    ack.Codes.Add(p.Codes[i]);
                    granted.Add(filter);
                }
            }
            await SendAsync(connection.Channel, ack);

            foreach (string filter in granted)
            {
                await MqttEvents.RaiseAsync(ClientSubscribedTopicAsync,
                    new ClientSubscribedTopicEventArgs(session.ClientId, new MqttTopicFilter { Topic = filter }));
            }

            // Retained messages on the new filters go to this subscriber with the retain flag set.
            lock (sync)
            {
                foreach (string filter in granted)
                {
                    MqttQualityOfServiceLevel level = session.Subscriptions[filter];
                    foreach (MqttApplicationMessage m in retained.Values.Where(m => MqttTopics.Matches(filter, m.Topic)))
                    {
                        Enqueue(session, new MqttApplicationMessage
                        {
                            Topic = m.Topic,
                            Payload = m.Payload,
                            Retain = true,
                            QualityOfServiceLevel = (MqttQualityOfServiceLevel)Math.Min((int)m.QualityOfServiceLevel, (int)level)
                        });
                    }
                }
            }
            connection.Wake.Release();
        }

        private void Enqueue(Session session, MqttApplicationMessage message)
        {
            session.Pending.AddLast(message);
            int max = options.MaxPendingMessagesPerClient;
            while (max > 0 && session.Pending.Count > max) session.Pending.RemoveFirst();
        }

        private async Task PublishAsync(MqttApplicationMessage message)
        {
            if (message.Retain)
            {
                List<MqttApplicationMessage> stored;
                lock (sync)
                {
                    if (message.Payload.Length == 0)
                        retained.Remove(message.Topic);
                    else
                        retained[message.Topic] = new MqttApplicationMessage
                        {
                            Topic = message.Topic,
                            Payload = message.Payload,
                            Retain = true,
                            QualityOfServiceLevel = message.QualityOfServiceLevel
                        };
                    stored = retained.Values.ToList();
                }
                await MqttEvents.RaiseAsync(RetainedMessageChangedAsync, new RetainedMessageChangedEventArgs(stored));
            }

            var wake = new List<Connection>();
            bool consumed = false;
            lock (sync)
            {
                foreach (Session session in sessions.Values)
                {
                    int level = -1;
                    foreach (KeyValuePair<string, MqttQualityOfServiceLevel> s in session.Subscriptions)
                    {
                        if (MqttTopics.Matches(s.Key, message.Topic)) level = Math.Max(level, (int)s.Value);
                    }
                    if (level < 0) continue;
                    consumed = true;
                    Enqueue(session, new MqttApplicationMessage
                    {
                        Topic = message.Topic,
                        Payload = message.Payload,
                        QualityOfServiceLevel = (MqttQualityOfServiceLevel)Math.Min((int)message.QualityOfServiceLevel, level)
                    });
                    if (session.Connection != null) wake.Add(session.Connection);
                }
            }
            foreach (Connection c in wake) c.Wake.Release();
            if (!consumed) await MqttEvents.RaiseAsync(ApplicationMessageNotConsumedAsync, new ApplicationMessageNotConsumedEventArgs());
        }

        // Sends the session's queued messages in order; a message leaves the queue once delivered
        // (acknowledged for QoS 1 and 2), so what a lost connection did not deliver stays queued.
        private async Task SendLoopAsync(Connection connection)
        {
            Session session = connection.Session;
            try
            {
                while (!connection.Closed.IsCancellationRequested)
                {
                    MqttApplicationMessage message;
                    lock (sync) message = session.Connection == connection ? session.Pending.First?.Value : null;
                    if (message == null)
                    {
                        await connection.Wake.WaitAsync(connection.Closed.Token);
                        continue;
                    }
                    await DeliverAsync(connection, message);
                    lock (sync) session.Pending.Remove(message);
                }
            }
            catch (Exception e)
            {
                if (!connection.Closed.IsCancellationRequested) Diagnostics.MqttNetTrace.Write("sending to " + session.ClientId, e);
                connection.Close();
            }
        }

        private async Task DeliverAsync(Connection connection, MqttApplicationMessage message)
        {
            var publish = new MqttPacket(MqttPacketType.Publish)
            {
                Topic = message.Topic,
                Payload = message.Payload,
                Qos = message.QualityOfServiceLevel,
                Retain = message.Retain
            };
            if (publish.Qos == MqttQualityOfServiceLevel.AtMostOnce)
            {
                await SendAsync(connection.Channel, publish);
                return;
            }
            publish.PacketId = connection.NextPacketId();
            MqttPacket answer = await RequestAsync(connection, publish);
            if (publish.Qos == MqttQualityOfServiceLevel.ExactlyOnce)
            {
                if (answer.Type != MqttPacketType.PubRec) throw new InvalidDataException("Expected PUBREC, got " + answer.Type);
                answer = await RequestAsync(connection, new MqttPacket(MqttPacketType.PubRel) { PacketId = publish.PacketId });
            }
            await MqttEvents.RaiseAsync(ClientAcknowledgedPublishPacketAsync, new ClientAcknowledgedPublishPacketEventArgs());
        }

        private async Task<MqttPacket> RequestAsync(Connection connection, MqttPacket packet)
        {
            var waiter = new TaskCompletionSource<MqttPacket>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (connection.Waiting) connection.Waiting[packet.PacketId] = waiter;
            using (connection.Closed.Token.Register(() => waiter.TrySetCanceled()))
            {
                await SendAsync(connection.Channel, packet);
                return await waiter.Task;
            }
        }
    }
}
