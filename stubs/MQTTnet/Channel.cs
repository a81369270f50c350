// Stand-in for the MQTT library MQTTnet 4: the transport under client and broker. A TCP connection,
// wrapped in an SslStream when TLS is asked for (MQTTnet.Implementations), carries whole packets
// read and written one at a time (MQTTnet.Adapter); failures are reported as MQTTnet.Exceptions
// and handler errors written to the trace (MQTTnet.Diagnostics).
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MQTTnet.Client;
using MQTTnet.Formatter.V3;
using MQTTnet.Packets;

namespace MQTTnet.Exceptions
{
    internal class MqttCommunicationException : Exception
    {
        public MqttCommunicationException(string message) : base(message) { }
    }
}

namespace MQTTnet.Diagnostics
{
    internal static class MqttNetTrace
    {
        public static void Write(string where, Exception e)
        {
            System.Diagnostics.Trace.WriteLine("MQTTnet " + where + ": " + e.Message);
        }
    }
}

namespace MQTTnet.Adapter
{
    // Raised by a client when the broker answers CONNECT with a non-zero return code.
    internal sealed class MqttConnectingFailedException : Exceptions.MqttCommunicationException
    {
        public MqttConnectingFailedException(byte returnCode)
            : base("Connection refused by the broker, CONNACK return code " + returnCode) { }
    }

    internal sealed class MqttChannelAdapter : IDisposable
    {
        private readonly Stream stream;
        private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

        public DateTime LastSent = DateTime.UtcNow;
        public DateTime LastReceived = DateTime.UtcNow;

        public MqttChannelAdapter(Stream stream)
        {
            this.stream = stream;
        }

        // The next packet, or null when the peer closed the connection between packets.
        public async Task<MqttPacket> ReceiveAsync()
        {
            byte[] header = await ReadExactAsync(1, true);
            if (header == null) return null;
            int length = 0, multiplier = 1;
            for (int i = 0; ; i++)
            {
                if (i == 4) throw new InvalidDataException("MQTT remaining length too long");
                byte b = (await ReadExactAsync(1, false))[0];
                length += (b & 0x7F) * multiplier;
                multiplier *= 128;
                if ((b & 0x80) == 0) break;
            }
            byte[] body = length == 0 ? new byte[0] : await ReadExactAsync(length, false);
            LastReceived = DateTime.UtcNow;
            return MqttV3PacketFormatter.Decode(header[0], body);
        }

        public async Task SendAsync(MqttPacket packet)
        {
            byte[] data = MqttV3PacketFormatter.Encode(packet);
            await writeLock.WaitAsync();
            try
            {
                await stream.WriteAsync(data, 0, data.Length);
                await stream.FlushAsync();
                LastSent = DateTime.UtcNow;
            }
            finally
            {
                writeLock.Release();
            }
        }

        private async Task<byte[]> ReadExactAsync(int count, bool endAllowed)
        {
            var buffer = new byte[count];
            int done = 0;
            while (done < count)
            {
                int n = await stream.ReadAsync(buffer, done, count - done);
                if (n <= 0)
                {
                    if (done == 0 && endAllowed) return null;
                    throw new Exceptions.MqttCommunicationException("Connection closed inside a packet");
                }
                done += n;
            }
            return buffer;
        }

        public void Dispose()
        {
            try { stream.Dispose(); } catch (Exception) { }
        }
    }
}

namespace MQTTnet.Implementations
{
    internal static class MqttTcpChannel
    {
        public static async Task<Stream> ConnectAsync(MqttClientTcpOptions options)
        {
            var tcp = new TcpClient();
            try
            {
                await tcp.ConnectAsync(options.Server, options.Port);
                tcp.NoDelay = true;
                Stream stream = tcp.GetStream();
                MqttClientTlsOptions tls = options.TlsOptions;
                if (tls != null && tls.UseTls)
                {
                    var ssl = new SslStream(stream, false, (sender, cert, chain, errors) => tls.Validate(cert, errors));
                    await ssl.AuthenticateAsClientAsync(options.Server, null, SslProtocols.Tls12,
                        tls.RevocationMode != X509RevocationMode.NoCheck);
                    stream = ssl;
                }
                return stream;
            }
            catch
            {
                tcp.Close();
                throw;
            }
        }
    }

    // Accepts TCP connections on one endpoint and hands each stream (after the TLS handshake when a
    // certificate is given) to the broker together with the client's certificate, if it sent one.
    internal sealed class MqttTcpServerListener
    {
        private readonly TcpListener listener;
        private readonly int backlog;
        private readonly X509Certificate2 certificate;
        private readonly bool clientCertificateRequired;
        private readonly bool checkRevocation;
        private readonly RemoteCertificateValidationCallback validation;
        private readonly Func<Stream, X509Certificate, Task> onClient;

        public MqttTcpServerListener(IPAddress address, int port, int backlog, X509Certificate2 certificate,
            bool clientCertificateRequired, bool checkRevocation, RemoteCertificateValidationCallback validation,
            Func<Stream, X509Certificate, Task> onClient)
        {
            listener = new TcpListener(address ?? IPAddress.Any, port);
            this.backlog = backlog > 0 ? backlog : 100;
            this.certificate = certificate;
            this.clientCertificateRequired = clientCertificateRequired;
            this.checkRevocation = checkRevocation;
            this.validation = validation;
            this.onClient = onClient;
        }

        public void Start()
        {
            listener.Start(backlog);
            _ = Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            try { listener.Stop(); } catch (Exception) { }
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // listener stopped
                }
                _ = Task.Run(() => Handle(client));
            }
        }

        private async Task Handle(TcpClient client)
        {
            Stream stream = null;
            try
            {
                client.NoDelay = true;
                stream = client.GetStream();
                X509Certificate clientCertificate = null;
                if (certificate != null)
                {
                    var ssl = new SslStream(stream, false, validation);
                    stream = ssl;
                    await ssl.AuthenticateAsServerAsync(certificate, clientCertificateRequired, SslProtocols.Tls12, checkRevocation);
                    clientCertificate = ssl.RemoteCertificate;
                }
                await onClient(stream, clientCertificate);
            }
            catch (Exception e)
            {
                Diagnostics.MqttNetTrace.Write("connection", e);
            }
            finally
            {
                try { stream?.Dispose(); } catch (Exception) { }
                client.Close();
            }
        }
    }
}
