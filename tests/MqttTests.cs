using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DortaLia;
using MQTTnet;
using MQTTnet.Client;
using MQTTnet.Extensions.ManagedClient;
using MQTTnet.Packets;
using MQTTnet.Protocol;
using MQTTnetServer;
using Newtonsoft.Json;
using Xunit;
using helper = MQTTnetServer.helper;

namespace Tests
{
    public class MqttTests
    {
        private const string Login = "com.mitetia.sms";
        private const string Password = "<MQTT_PASSWORD>";
        private const string Key = @"HKLM\SOFTWARE\Selravio\MQTT\";

        // The product's broker on a free loopback port (its master client takes the port from the registry),
        // returned once the master client listens on the default topic.
        private static Server StartServer(out int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            PlainHelper.set_RegistryRW_STR(Key + "MQTT_port", true, false, port.ToString());
            PlainHelper.set_RegistryRW_STR(Key + "DefaultTopic", true, false, "null");
            PlainHelper.set_RegistryRW_STR(Key + "NodeServerAddress", true, false, "127.0.0.1");
            var server = new Server();
            server.StartMqttServer(port);
            WaitSubscribed(server, "null");
            return server;
        }

        private static void WaitSubscribed(Server server, string topic)
        {
            var topics = (Dictionary<string, long>)typeof(Server).GetField("Topics", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
            Assert.True(NfcTokenTests.Until(() => topics.ContainsKey(topic)));
        }

        // SimpleClient pointed at the broker by the NodeServerAddress setting, as its callers do.
        private static SimpleClient Simple(int port, string password)
        {
            var client = new SimpleClient(Login, password, port, false, "localhost", "null");
            client.NodeServerAddress = PlainHelper.get_RegistryRW_STR(Key + "NodeServerAddress", true, false);
            return client;
        }

        // A phone: a plain managed client that puts what it receives on its topic into the inbox.
        private static ManagedMqttClient Phone(Server server, int port, string topic, BlockingCollection<Dictionary<string, string>> inbox)
        {
            var phone = new MqttFactory().CreateManagedMqttClient();
            phone.ApplicationMessageReceivedAsync += e =>
            {
                inbox.Add(JsonConvert.DeserializeObject<Dictionary<string, string>>(Encoding.UTF8.GetString(e.ApplicationMessage.Payload)));
                return Task.CompletedTask;
            };
            var options = new MqttClientOptions { ClientId = "phone_" + topic, ChannelOptions = new MqttClientTcpOptions { Server = "127.0.0.1", Port = port }, Credentials = new MqttClientCredentials(Login, Encoding.UTF8.GetBytes(Password)) };
            phone.StartAsync(new ManagedMqttClientOptions { ClientOptions = options }).Wait();
            phone.SubscribeAsync(new List<MqttTopicFilter> { new MqttTopicFilter { Topic = topic } }).Wait();
            WaitSubscribed(server, topic);
            return phone;
        }

        private static void Publish(ManagedMqttClient phone, string topic, string json)
        {
            phone.EnqueueAsync(new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(Encoding.UTF8.GetBytes(json)).WithQualityOfServiceLevel(MqttQualityOfServiceLevel.ExactlyOnce).Build()).Wait();
        }

        [Fact]
        public void SimpleClientsMessageReachesThePhoneAndTheAnswerComesBack()
        {
            Server server = StartServer(out int port);
            try
            {
                string number = "+49 (170) 123-4567", errors = "", normalized = helper.PhoneNumberNormalizer(number);
                var inbox = new BlockingCollection<Dictionary<string, string>>();
                ManagedMqttClient phone = Phone(server, port, helper.PhoneNumberHash(ref normalized, ref errors), inbox);
                SimpleClient client = Simple(port, Password);
                Dictionary<string, object> dict = null;
                string dictTopic = null;
                client.DictReceived += (ref Dictionary<string, object> d, ref string t) => { dict = d; dictTopic = t; };
                client.TheStartupTopic = "answer_7";
                client.SubscriberStart("ClientSubscriber", false, false);

                Task<string> result = Task.Run(() => client.Send2Publisher4Result("Code 1234", false, client.PhoneNumber2ID(ref number, ref errors), "MiteTia Auth", MqttQualityOfServiceLevel.ExactlyOnce, 5000));
                Dictionary<string, string> sms = null;
                Assert.True(NfcTokenTests.Until(() => inbox.TryTake(out sms)));
                Assert.Equal(new[] { "sms", "Code 1234", "MiteTia Auth" }, new[] { sms["t"], sms["m"], sms["s"] });
                Publish(phone, "answer_7", "{\"t\":\"receipt\",\"m\":\"delivered\"}");

                Assert.Equal("delivered", JsonConvert.DeserializeObject<Dictionary<string, string>>(result.Result)["m"]);
                Assert.Equal("delivered", dict["m"]);
                Assert.Equal("answer_7", dictTopic);
                client.StopClient();
                phone.StopAsync().Wait();
            }
            finally
            {
                server.StopAll();
            }
        }

        [Fact]
        public void ForwardSmsToTheMasterClientIsRelayedToTheRegisteredPhone()
        {
            Server server = StartServer(out int port);
            try
            {
                var inbox = new BlockingCollection<Dictionary<string, string>>();
                ManagedMqttClient phone = Phone(server, port, "CHANNEL_B", inbox);
                // The phone makes its number known with its channel, then a forwardsms from another number names it.
                Publish(phone, "null", "{\"t\":\"hello\",\"s\":\"491700000002\",\"chid\":\"CHANNEL_B\",\"clid\":\"phone_CHANNEL_B\"}");
                Publish(phone, "null", "{\"t\":\"forwardsms\",\"s\":\"00491700000001\",\"r\":\"+491700000002\",\"m\":\"Hello B\",\"chid\":\"CHANNEL_A\"}");

                Dictionary<string, string> sms = null;
                Assert.True(NfcTokenTests.Until(() => inbox.TryTake(out sms)));
                Assert.Equal(new[] { "sms", "Hello B", "+491700000001", "491700000002", "CHANNEL_B" }, new[] { sms["t"], sms["m"], sms["s"], sms["r"], sms["o"] });
                phone.StopAsync().Wait();
            }
            finally
            {
                server.StopAll();
            }
        }

        [Fact]
        public void AWrongPasswordIsRefused()
        {
            Server server = StartServer(out int port);
            try
            {
                SimpleClient client = Simple(port, "wrong password");
                var stopped = new ManualResetEventSlim();
                bool connected = false;
                client.SubscriberConnected += () => connected = true;
                client.SubscriberStopped += () => stopped.Set();
                client.SubscriberStart("ClientSubscriber", false, false);

                Assert.True(NfcTokenTests.Until(() => stopped.IsSet));
                Assert.False(connected);
            }
            finally
            {
                server.StopAll();
            }
        }
    }
}
