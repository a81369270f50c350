using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using DortaLia;
using Newtonsoft.Json;
using PhoneStandIn;
using Xunit;
using helper = MQTTnetServer.helper;

namespace Tests
{
    // The OIDC clients reach the node server at NodeServerAddress:MQTTSSL_port, always over TLS: each test starts the
    // node-server stand-in on a free loopback port and links the phone stand-in to it.
    public class OidcTests : IDisposable
    {
        private const string Key = @"HKLM\SOFTWARE\Selravio\MQTT\";
        private readonly NodeServer node;
        private readonly ConcurrentDictionary<string, bool> topics = new ConcurrentDictionary<string, bool>();
        internal readonly Phone phone = new Phone("+49 (170) 123-4567", "4711");

        public OidcTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            PlainHelper.set_RegistryRW_STR(Key + "MQTT_port", true, false, "1883");
            PlainHelper.set_RegistryRW_STR(Key + "MQTTSSL_port", true, false, port.ToString());
            PlainHelper.set_RegistryRW_STR(Key + "DefaultTopic", true, false, "null");
            PlainHelper.set_RegistryRW_STR(Key + "NodeServerAddress", true, false, "127.0.0.1");
            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\DataFolder", true, false, Path.Combine(Path.GetTempPath(), "oidc-test") + @"\data");
            node = new NodeServer();
            node.Broker.ClientSubscribedTopicAsync += e =>
            {
                topics[e.TopicFilter.Topic] = true;
                return Task.CompletedTask;
            };
            node.Start();
            phone.Start("127.0.0.1");
            string number = phone.Number, error = "";
            WaitSubscribed(helper.PhoneNumberHash(ref number, ref error));
        }

        public void Dispose()
        {
            phone.Stop();
            node.Stop();
        }

        internal void WaitSubscribed(string topic)
        {
            Assert.True(NfcTokenTests.Until(() => topics.ContainsKey(topic)));
        }

        // The enrolment the provider reads for the user: {token, pin, mobile}.
        private Dictionary<string, string> Enrolment()
        {
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(phone.Enrol("Alice", "CORP", "Secret 1")));
        }

        [Fact]
        public void DecryptWithMobileReturnsTheEnrolledUsersDomainAndPassword()
        {
            Dictionary<string, string> oidc = Enrolment();

            string credentials = new oidcauth().DecryptWithMobile(oidc["mobile"], oidc["pin"], oidc["token"]);

            Assert.Equal(new Dictionary<string, string> { { "username", "Alice" }, { "domain", "CORP" }, { "password", "Secret 1" } }, JsonConvert.DeserializeObject<Dictionary<string, string>>(credentials));
        }

        [Fact]
        public void ATokenSignedByAnotherKeyIsRefused()
        {
            Dictionary<string, string> oidc = Enrolment();
            byte[] x = null, y = null, d = null, f = null;
            JoseHelper.GenerateECCKeys(ref x, ref y, ref d, ref f);
            phone.D = d;

            Assert.Equal("", new oidcauth().DecryptWithMobile(oidc["mobile"], oidc["pin"], oidc["token"]));
        }

        // The phone answers first with an expired token, then with one signed by another key, then with a good one:
        // only the good one raises ResultDict.
        [Fact]
        public void AQrRequestAnsweredByThePhoneRaisesResultDictButNotForAnExpiredOrWronglySignedToken()
        {
            string topic = "", pin = "815", state = Guid.NewGuid().ToString("N");
            Bitmap qr = oidchelper.get_QRCodeBMP(ref topic, ref pin, state, "", "code", state, "Windows Login", "https://server", "openid", "", "code", "");
            var receiver = new OIDCReceiver(topic, state, state, pin, oidchelper.QRPin);
            var results = new BlockingCollection<Dictionary<string, object>>();
            receiver.ResultDict += (ref Dictionary<string, object> dict, ref string t) => results.Add(dict);
            WaitSubscribed(topic);

            phone.Lifetime = -600;
            Assert.True(phone.Scan(qr));
            phone.Lifetime = 300;
            byte[] phoneKey = phone.D, otherX = null, otherY = null, otherKey = null, otherPublic = null;
            JoseHelper.GenerateECCKeys(ref otherX, ref otherY, ref otherKey, ref otherPublic);
            phone.D = otherKey;
            Assert.True(phone.Scan(qr));
            phone.D = phoneKey;
            Assert.True(phone.Scan(qr));

            Dictionary<string, object> result = null;
            Assert.True(NfcTokenTests.Until(() => results.TryTake(out result)));
            string header = "", payload = "", exp = "", nbf = "";
            Dictionary<string, object> claims = null;
            byte[] x = null, y = null, d = null, key = null;
            Assert.True(jose.ValidateToken((string)result["jwt"], ref header, ref payload, ref claims, ref x, ref y, ref d, "", ref key));
            Assert.True(jose.ValidateTokenPayload(ref payload, ref nbf, ref exp));
            Assert.Equal(new object[] { phone.Number, state }, new object[] { result["phone"], claims["state"] });
            receiver.Disconnect();
        }
    }
}
