// Stand-in for the MQTT node server (an outside server, NodeServerAddress): the broker on which the phone app and the
// OIDC logon meet. A broker of the MQTTnet stand-in, listening with TLS only, on loopback, at the port the OIDC clients
// pick (SimpleClient on 1883 with EnableTLS: MQTTSSL_port while MQTT_port is 1883). Its certificate for
// com.mitetia.sms, the subject the clients accept, is made at start with BouncyCastle (Mono has no CertificateRequest).
// It asks no client certificate and takes the clients' account.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using helper = MQTTnetServer.helper;

namespace PhoneStandIn
{
    public sealed class NodeServer
    {
        public readonly MqttServer Broker;

        public static int Port
        {
            get { return helper.MQTT_port == 1883 ? helper.MQTTSSL_port : 1883; }
        }

        public NodeServer()
        {
            MqttServerOptions options = new MqttServerOptionsBuilder().WithEncryptionCertificate(MakeCertificate()).WithEncryptedEndpoint().Build();
            options.DefaultEndpointOptions.IsEnabled = false;
            options.TlsEndpointOptions.BoundInterNetworkAddress = IPAddress.Loopback;
            options.TlsEndpointOptions.Port = Port;
            // Sessions of clients that link with CleanSession false outlast their connections, as MQTT 3.1.1 asks.
            options.EnablePersistentSessions = true;
            Broker = new MqttFactory().CreateMqttServer(options);
            Broker.ValidatingConnectionAsync += e =>
            {
                if (e.UserName != "com.mitetia.sms" || e.Password != "<MQTT_PASSWORD>")
                    e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                return Task.CompletedTask;
            };
        }

        public void Start()
        {
            Broker.StartAsync().GetAwaiter().GetResult();
        }

        public void Stop()
        {
            Broker.StopAsync().GetAwaiter().GetResult();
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
            store.SetKeyEntry("node", new AsymmetricKeyEntry(pair.Private), new[] { new X509CertificateEntry(certificate) });
            var pfx = new MemoryStream();
            store.Save(pfx, "node".ToCharArray(), new SecureRandom());
            return new X509Certificate2(pfx.ToArray(), "node", X509KeyStorageFlags.Exportable);
        }
    }
}
