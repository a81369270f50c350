using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Formatter;
using MQTTnet.Packets;
using MQTTnet.Protocol;

namespace MQTTnetServer
{
    internal partial class Client
    {
        public delegate void PublisherStartedEventHandler();
        public delegate void SubscriberStartedEventHandler();
        public delegate void PublisherStoppedEventHandler();
        public delegate void SubscriberStoppedEventHandler();
        public delegate void PublisherConnectedEventHandler();
        public delegate void SubscriberConnectedEventHandler();
        public delegate void MSGReceivedEventHandler(string ClientId, string Payload);

        private string ClientID = "";

        public Client(string _Username = "", string _Password = "", int _UsePort = 1883, bool _UseTls = false, string _ServerAddress = "localhost", string _Topic = "null")
        {
            PublisherRunning = false;
            SubscriberRunning = false;
            cert = null;
            certs = null;
            managedMqttClientPublisher = null;
            managedMqttClientSubscriber = null;
            Username = _Username;
            Password = _Password;
            Port = _UsePort;
            UseTls = _UseTls;
            ServerAddress = _ServerAddress;
            Topic = _Topic;
            if (Username == null)
                Username = "";
            if (Password == null)
                Password = "";
            if (ServerAddress == null || ServerAddress.Trim() == "")
                ServerAddress = "localhost";
            if (Topic == null)
                Topic = "";
            if (UseTls)
            {
                if (Port == helper.MQTT_port) Port = helper.MQTTSSL_port;
            }
        }

        public void SubscriberStart(string ClientID = "ClientSubscriber", bool ShortKeepAlivePeriod = false)
        {
            bool OK = false;
            MqttFactory factory = new MqttFactory();
            TimeSpan MykeepAlivePeriod = new TimeSpan(1, 0, 0);
            if (ClientID == null || ClientID.Trim() == "")
                ClientID = "ClientSubscriber";
            this.ClientID = ClientID;
            if (ShortKeepAlivePeriod)
                MykeepAlivePeriod = new TimeSpan(0, 1, 0);
            try
            {
                var options = new MqttClientOptions
                {
                    ClientId = ClientID,
                    CleanSession = false,
                    KeepAlivePeriod = MykeepAlivePeriod,
                    ProtocolVersion = MqttProtocolVersion.V311,
                    ChannelOptions = new MqttClientTcpOptions
                    {
                        Server = ServerAddress,
                        Port = Port,
                        TlsOptions = new MqttClientTlsOptions
                        {
                            UseTls = UseTls,
                            IgnoreCertificateChainErrors = true,
                            IgnoreCertificateRevocationErrors = true,
                            AllowUntrustedCertificates = true
                        }
                    },
                    Credentials = new MqttClientCredentials(Username, Encoding.UTF8.GetBytes(Password))
                };
                managedMqttClientSubscriber = (ManagedMqttClient)factory.CreateManagedMqttClient();
                try
                {
                    managedMqttClientSubscriber.StartAsync(new ManagedMqttClientOptions { ClientOptions = options }).GetAwaiter().GetResult();
                    OK = true;
                }
                catch (Exception ex)
                {
                    OK = false;
                }
                if (!OK)
                {
                    SubscriberStop("");
                }
                else
                {
                    SubscriberRunning = true;
                    if (SubscriberStarted != null)
                    {
                        SubscriberStarted();
                    }
                }
            }
            catch (Exception ex)
            {
                SubscriberRunning = false;
            }
        }

        public void SubscriberStop(string UnSubscribeTopic = "")
        {
            try
            {
                if (managedMqttClientSubscriber != null && UnSubscribeTopic != null && UnSubscribeTopic.Trim() != "")
                {
                    managedMqttClientSubscriber.UnsubscribeAsync(new List<string> { UnSubscribeTopic.Trim() });
                }
            }
            catch (Exception ex)
            {
            }
            try
            {
                if (managedMqttClientSubscriber != null)
                {
                    managedMqttClientSubscriber.StopAsync();
                    managedMqttClientSubscriber = null;
                }
            }
            catch (Exception ex)
            {
            }
            SubscriberRunning = false;
            try
            {
                if (SubscriberStopped != null)
                {
                    SubscriberStopped();
                }
            }
            catch (Exception ex)
            {
            }
        }

        public void Subscribe2Topic(string NewTopic = "")
        {
            try
            {
                if (NewTopic == null)
                    NewTopic = "";
                NewTopic = NewTopic.Trim();
                if (NewTopic == "")
                    NewTopic = Topic.Trim();
                if (NewTopic != "" && managedMqttClientSubscriber != null)
                {
                    managedMqttClientSubscriber.SubscribeAsync(new List<MqttTopicFilter> { new MqttTopicFilter { Topic = NewTopic } }).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
            }
        }

        public void Send2Publisher(string Body, string NewTopic = "null", MqttQualityOfServiceLevel QoS = MqttQualityOfServiceLevel.ExactlyOnce)
        {
            try
            {
                if (Body == null)
                    Body = "";
                if (NewTopic == null || NewTopic.Trim() == "")
                    NewTopic = Topic;
                if (NewTopic.Trim() != "" && Body.Trim() != "")
                {
                    MqttApplicationMessage message = new MqttApplicationMessageBuilder()
                        .WithTopic(NewTopic.Trim())
                        .WithPayload(Encoding.UTF8.GetBytes(Body.Trim()))
                        .WithQualityOfServiceLevel(QoS)
                        .Build();
                    message.Retain = false;
                    if (managedMqttClientSubscriber != null && SubscriberRunning)
                    {
                        managedMqttClientSubscriber.EnqueueAsync(message).GetAwaiter().GetResult();
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Passes a message on once: a payload equal to the last one or still in the recent queue is dropped.
        /// </summary>
        private void MessageReceived(MqttApplicationMessageReceivedEventArgs arg, ref string LastMsgReceived, Queue q)
        {
            try
            {
                string tmp = Encoding.UTF8.GetString(arg.ApplicationMessage.PayloadSegment.Array);
                if (tmp != "" && tmp != LastMsgReceived && !q.Contains(tmp))
                {
                    q.Enqueue(tmp);
                    if (q.Count > 30)
                    {
                        q.Dequeue();
                    }
                    LastMsgReceived = tmp;
                    if (MSGReceived != null)
                    {
                        MSGReceived(ClientID, tmp);
                    }
                }
            }
            catch (Exception ex)
            {
            }
        }

        private Task managedMqttClientPublisher_ConnectingFailedAsync(ConnectingFailedEventArgs arg)
        {
            return Task.CompletedTask;
        }

        private Task managedMqttClientPublisher_ConnectedAsync(MqttClientConnectedEventArgs arg)
        {
            try
            {
                if (PublisherConnected != null)
                {
                    PublisherConnected();
                }
            }
            catch (Exception ex)
            {
            }
            return Task.CompletedTask;
        }

        private Task managedMqttClientPublisher_ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg)
        {
            MessageReceived(arg, ref LastMsgReceivedP, qP);
            return Task.CompletedTask;
        }

        private Task managedMqttClientPublisher_ApplicationMessageSkippedAsync(ApplicationMessageSkippedEventArgs arg)
        {
            return Task.CompletedTask;
        }

        private Task managedMqttClientPublisher_SynchronizingSubscriptionsFailedAsync(ManagedProcessFailedEventArgs arg)
        {
            return Task.CompletedTask;
        }

        private Task managedMqttClientPublisher_ApplicationMessageProcessedAsync(ApplicationMessageProcessedEventArgs arg)
        {
            return Task.CompletedTask;
        }

        // A failed connect is left to the managed client, which tries again until it is stopped.
        private Task managedMqttClientSubscriber_ConnectingFailedAsync(ConnectingFailedEventArgs arg)
        {
            return Task.CompletedTask;
        }

        private Task managedMqttClientSubscriber_ConnectedAsync(MqttClientConnectedEventArgs arg)
        {
            try
            {
                if (SubscriberConnected != null)
                {
                    SubscriberConnected();
                }
            }
            catch (Exception ex)
            {
            }
            return Task.CompletedTask;
        }

        private Task managedMqttClientSubscriber_SynchronizingSubscriptionsFailedAsync(ManagedProcessFailedEventArgs arg)
        {
            return Task.CompletedTask;
        }

        private Task managedMqttClientSubscriber_ApplicationMessageReceivedAsync(MqttApplicationMessageReceivedEventArgs arg)
        {
            MessageReceived(arg, ref LastMsgReceivedC, qC);
            return Task.CompletedTask;
        }

        private Task managedMqttClientSubscriber_ApplicationMessageSkippedAsync(ApplicationMessageSkippedEventArgs arg)
        {
            return Task.CompletedTask;
        }

        private Task managedMqttClientSubscriber_ApplicationMessageProcessedAsync(ApplicationMessageProcessedEventArgs arg)
        {
            return Task.CompletedTask;
        }
    }
}
