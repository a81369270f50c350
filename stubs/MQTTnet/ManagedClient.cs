// Stand-in for the MQTT library MQTTnet 4's managed client (MQTTnet.Extensions.ManagedClient): after
// StartAsync it connects in the background and reconnects whenever the connection is lost (5 s
// between failed attempts). Subscriptions and queued messages are kept by the client: after every
// (re)connect all subscriptions are sent again (each asks for QoS 2, the broker delivers at the lower
// of that and the message's level), and the queue is sent in order, a message leaving it only once
// the broker has taken it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client;
using MQTTnet.Packets;
using MQTTnet.Protocol;

namespace MQTTnet.Extensions.ManagedClient
{
    public sealed class ManagedMqttClientOptions
    {
        public MqttClientOptions ClientOptions { get; set; }
    }

    public sealed class ConnectingFailedEventArgs : EventArgs { }

    public sealed class ApplicationMessageSkippedEventArgs : EventArgs { }

    public sealed class ManagedProcessFailedEventArgs : EventArgs { }

    public sealed class ApplicationMessageProcessedEventArgs : EventArgs { }

    public static class MqttFactoryExtensions
    {
        public static ManagedMqttClient CreateManagedMqttClient(this MqttFactory factory)
        {
            return new ManagedMqttClient();
        }
    }

    public sealed class ManagedMqttClient
    {
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

        private readonly object sync = new object();
        private readonly HashSet<string> subscriptions = new HashSet<string>();
        private readonly HashSet<string> toSubscribe = new HashSet<string>();
        private readonly HashSet<string> toUnsubscribe = new HashSet<string>();
        private readonly Queue<MqttApplicationMessage> queue = new Queue<MqttApplicationMessage>();
        private readonly SemaphoreSlim wake = new SemaphoreSlim(0);
        private MqttClientOptions clientOptions;
        private CancellationTokenSource running;
        private MqttClientConnection connection;

        internal ManagedMqttClient() { }

        // ApplicationMessageSkippedAsync is never raised: the queue has no size limit.
        public event Func<ConnectingFailedEventArgs, Task> ConnectingFailedAsync;
        public event Func<MqttClientConnectedEventArgs, Task> ConnectedAsync;
        public event Func<MqttApplicationMessageReceivedEventArgs, Task> ApplicationMessageReceivedAsync;
        public event Func<ApplicationMessageSkippedEventArgs, Task> ApplicationMessageSkippedAsync;
        public event Func<ManagedProcessFailedEventArgs, Task> SynchronizingSubscriptionsFailedAsync;
        public event Func<ApplicationMessageProcessedEventArgs, Task> ApplicationMessageProcessedAsync;

        public Task StartAsync(ManagedMqttClientOptions options)
        {
            if (options?.ClientOptions?.ChannelOptions == null) throw new ArgumentException("ClientOptions with ChannelOptions are required.");
            CancellationTokenSource token;
            lock (sync)
            {
                if (running != null) throw new InvalidOperationException("The managed client is already started.");
                clientOptions = options.ClientOptions;
                running = token = new CancellationTokenSource();
            }
            _ = Task.Run(() => RunAsync(token.Token));
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            CancellationTokenSource token;
            MqttClientConnection open;
            lock (sync)
            {
                token = running;
                open = connection;
                running = null;
                connection = null;
            }
            if (token == null) return Task.CompletedTask;
            token.Cancel();
            return open == null ? Task.CompletedTask : Task.Run(open.DisconnectAsync);
        }

        public Task SubscribeAsync(List<MqttTopicFilter> topicFilters)
        {
            if (topicFilters == null) throw new ArgumentNullException(nameof(topicFilters));
            lock (sync)
            {
                foreach (MqttTopicFilter f in topicFilters)
                {
                    if (string.IsNullOrEmpty(f?.Topic)) throw new ArgumentException("A topic filter is empty.");
                    subscriptions.Add(f.Topic);
                    toSubscribe.Add(f.Topic);
                    toUnsubscribe.Remove(f.Topic);
                }
            }
            wake.Release();
            return Task.CompletedTask;
        }

        public Task UnsubscribeAsync(List<string> topics)
        {
            if (topics == null) throw new ArgumentNullException(nameof(topics));
            lock (sync)
            {
                foreach (string t in topics)
                {
                    subscriptions.Remove(t);
                    toSubscribe.Remove(t);
                    toUnsubscribe.Add(t);
                }
            }
            wake.Release();
            return Task.CompletedTask;
        }

        public Task EnqueueAsync(MqttApplicationMessage applicationMessage)
        {
            if (applicationMessage == null) throw new ArgumentNullException(nameof(applicationMessage));
            lock (sync) queue.Enqueue(applicationMessage);
            wake.Release();
            return Task.CompletedTask;
        }

        private async Task RunAsync(CancellationToken stop)
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    MqttClientConnection current;
                    lock (sync) current = connection;
                    if (current == null || current.IsClosed)
                    {
                        try
                        {
                            current = await MqttClientConnection.ConnectAsync(clientOptions, OnReceivedAsync);
                        }
                        catch (Exception e)
                        {
                            Diagnostics.MqttNetTrace.Write("connecting", e);
                            await MqttEvents.RaiseAsync(ConnectingFailedAsync, new ConnectingFailedEventArgs());
                            await Task.Delay(ReconnectDelay, stop);
                            continue;
                        }
                        lock (sync)
                        {
                            if (!stop.IsCancellationRequested)
                            {
                                connection = current;
                                foreach (string s in subscriptions) toSubscribe.Add(s);
                            }
                        }
                        if (stop.IsCancellationRequested)
                        {
                            await current.DisconnectAsync();
                            return;
                        }
                        _ = current.Ended.ContinueWith(_ => wake.Release());
                        await MqttEvents.RaiseAsync(ConnectedAsync, new MqttClientConnectedEventArgs());
                    }

                    try
                    {
                        await SynchronizeSubscriptionsAsync(current);
                        await SendQueuedAsync(current);
                    }
                    catch (Exception e)
                    {
                        Diagnostics.MqttNetTrace.Write("managed client", e);
                        current.Close();
                        continue;
                    }
                    await wake.WaitAsync(stop);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        private async Task SynchronizeSubscriptionsAsync(MqttClientConnection current)
        {
            List<string> add, remove;
            lock (sync)
            {
                add = toSubscribe.ToList();
                remove = toUnsubscribe.ToList();
                toSubscribe.Clear();
                toUnsubscribe.Clear();
            }
            if (add.Count == 0 && remove.Count == 0) return;
            try
            {
                if (remove.Count > 0) await current.UnsubscribeAsync(remove);
                if (add.Count > 0)
                {
                    List<byte> codes = await current.SubscribeAsync(add, MqttQualityOfServiceLevel.ExactlyOnce);
                    if (codes.Any(c => c > 2))
                        await MqttEvents.RaiseAsync(SynchronizingSubscriptionsFailedAsync, new ManagedProcessFailedEventArgs());
                }
            }
            catch (Exception)
            {
                lock (sync)
                {
                    foreach (string s in add.Where(subscriptions.Contains)) toSubscribe.Add(s);
                    foreach (string s in remove.Where(r => !subscriptions.Contains(r))) toUnsubscribe.Add(s);
                }
                await MqttEvents.RaiseAsync(SynchronizingSubscriptionsFailedAsync, new ManagedProcessFailedEventArgs());
                throw;
            }
        }

        private async Task SendQueuedAsync(MqttClientConnection current)
        {
            while (true)
            {
                MqttApplicationMessage message;
                lock (sync)
                {
                    if (queue.Count == 0) return;
                    message = queue.Peek();
                }
                await current.PublishAsync(message);
                lock (sync)
                {
                    if (queue.Count > 0 && queue.Peek() == message) queue.Dequeue();
                }
                await MqttEvents.RaiseAsync(ApplicationMessageProcessedAsync, new ApplicationMessageProcessedEventArgs());
            }
        }

        private Task OnReceivedAsync(MqttApplicationMessage message)
        {
            return MqttEvents.RaiseAsync(ApplicationMessageReceivedAsync, new MqttApplicationMessageReceivedEventArgs(message));
        }
    }
}
