// Stand-in for the MQTT node server (an outside server, NodeServerAddress): the broker on which the phone app and the
// OIDC logon meet. A broker of the MQTTnet stand-in, listening with TLS only, on loopback, at the port the OIDC clients
// pick (SimpleClient on 1883 with EnableTLS: MQTTSSL_port while MQTT_port is 1883). Its certificate for
// com.mitetia.sms, the subject the clients accept, is made at start by the product's BouncyCastle certificate builder
// (Mono has no CertificateRequest).
// It asks no client certificate and takes the clients' account.
using System;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using NorriZo;
using Org.BouncyCastle.Crypto;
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

        // Valid from yesterday to tomorrow.
        private static X509Certificate2 MakeCertificate()
        {
            AsymmetricCipherKeyPair keys;
            Org.BouncyCastle.X509.X509Certificate certificate;
            byte[] pfx = certificates.SelfSignedPfx("com.mitetia.sms", DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddDays(1), false, false, out keys, out certificate);
            return new X509Certificate2(pfx, "", X509KeyStorageFlags.Exportable);
        }
    }
}
