using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using DortaLia;
using MQTTnetServer;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PhoneStandIn;
using Xunit;
using helper = MQTTnetServer.helper;

namespace Tests
{
    // The OIDC clients reach the broker at NodeServerAddress:MQTTSSL_port, always over TLS. Under Mono the project's
    // broker has no TLS endpoint of its own (its certificate builder needs CertificateRequest), so each test starts the
    // broker on a free loopback port with a TLS front on another, and links the phone stand-in to the broker.
    public class OidcTests : IDisposable
    {
        private const string Key = @"HKLM\SOFTWARE\Selravio\MQTT\";
        private static readonly Lazy<X509Certificate2> Certificate = new Lazy<X509Certificate2>(MakeCertificate);
        private readonly Server server = new Server();
        private readonly TcpListener front = new TcpListener(IPAddress.Loopback, 0);
        internal readonly Phone phone = new Phone("+49 (170) 123-4567", "4711");

        public OidcTests()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            front.Start();
            PlainHelper.set_RegistryRW_STR(Key + "MQTT_port", true, false, port.ToString());
            PlainHelper.set_RegistryRW_STR(Key + "MQTTSSL_port", true, false, ((IPEndPoint)front.LocalEndpoint).Port.ToString());
            PlainHelper.set_RegistryRW_STR(Key + "DefaultTopic", true, false, "null");
            PlainHelper.set_RegistryRW_STR(Key + "NodeServerAddress", true, false, "127.0.0.1");
            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\MiteTia\DataFolder", true, false, Path.Combine(Path.GetTempPath(), "oidc-test") + @"\data");
            server.StartMqttServer(port);
            WaitSubscribed("null");
            // The OIDC clients ask for port 1883, which EnableTLS turns into MQTTSSL_port only while MQTT_port is 1883 (its
            // default); set once the broker's master client is linked, so that nothing goes to the fixed port.
            PlainHelper.set_RegistryRW_STR(Key + "MQTT_port", true, false, "1883");
            Task.Run(() => Front(port));
            phone.Start("127.0.0.1", port);
            string number = phone.Number, error = "";
            WaitSubscribed(helper.PhoneNumberHash(ref number, ref error));
        }

        public void Dispose()
        {
            phone.Stop();
            front.Stop();
            server.StopAll();
        }

        internal void WaitSubscribed(string topic)
        {
            var topics = (Dictionary<string, long>)typeof(Server).GetField("Topics", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(server);
            Assert.True(NfcTokenTests.Until(() => topics.ContainsKey(topic)));
        }

        // TLS in front of the broker's plain port.
        private async Task Front(int port)
        {
            while (true)
            {
                TcpClient outer = await front.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    var tls = new SslStream(outer.GetStream());
                    await tls.AuthenticateAsServerAsync(Certificate.Value, false, SslProtocols.Tls12, false);
                    var inner = new TcpClient();
                    await inner.ConnectAsync(IPAddress.Loopback, port);
                    await Task.WhenAny(tls.CopyToAsync(inner.GetStream()), inner.GetStream().CopyToAsync(tls));
                    outer.Close();
                    inner.Close();
                });
            }
        }

        private static X509Certificate2 MakeCertificate()
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair pair = generator.GenerateKeyPair();
            var builder = new X509V3CertificateGenerator();
            var name = new X509Name("CN=com.mitetia.sms");
            builder.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.One);
            builder.SetIssuerDN(name);
            builder.SetSubjectDN(name);
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddDays(1));
            builder.SetPublicKey(pair.Public);
            Org.BouncyCastle.X509.X509Certificate certificate = builder.Generate(new Asn1SignatureFactory("SHA256WithRSA", pair.Private));
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("front", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(certificate) });
            var pfx = new MemoryStream();
            store.Save(pfx, "front".ToCharArray(), new SecureRandom());
            return new X509Certificate2(pfx.ToArray(), "front", X509KeyStorageFlags.Exportable);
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

        // The phone answers first with an expired token, then with a good one: only the good one raises ResultDict.
        [Fact]
        public void AQrRequestAnsweredByThePhoneRaisesResultDictButNotForAnExpiredToken()
        {
            string topic = "", pin = "815", state = Guid.NewGuid().ToString("N");
            Bitmap qr = oidchelper.get_QRCodeBMP(ref topic, ref pin, state, "", "code", state, "Windows Login", "https://server", "openid", "", "code", "");
            var receiver = new OIDCReceiver(topic, state, state, pin, oidchelper.QRPin);
            var results = new BlockingCollection<Dictionary<string, object>>();
            receiver.ResultDict += (ref Dictionary<string, object> dict, ref string t) => results.Add(dict);
            WaitSubscribed(topic);

            phone.Lifetime = -600;
            phone.Scan(qr);
            phone.Lifetime = 300;
            phone.Scan(qr);

            Assert.True(results.TryTake(out Dictionary<string, object> result, 10000));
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
