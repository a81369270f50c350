// Stand-in for the MQTT library MQTTnet 4: the application message with its builder, the factory
// that makes brokers and (see ManagedClient.cs) managed clients, and the topic-filter matching
// rules of MQTT 3.1.1 ('+' one level, '#' this level and all below; '$' topics not matched by a
// leading wildcard).
using System;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using MQTTnet.Diagnostics;
using MQTTnet.Protocol;
using MQTTnet.Server;

namespace MQTTnet
{
    // A plain data class: it serialises to JSON with Topic, Payload (base64), Retain and
    // QualityOfServiceLevel, and is read back from that JSON.
    public sealed class MqttApplicationMessage
    {
        public string Topic { get; set; }
        public byte[] Payload { get; set; }
        public bool Retain { get; set; }
        public MqttQualityOfServiceLevel QualityOfServiceLevel { get; set; }

        // The whole payload array (offset 0, its full length).
        [IgnoreDataMember]
        public ArraySegment<byte> PayloadSegment
        {
            get { return new ArraySegment<byte>(Payload ?? new byte[0]); }
        }
    }

    public sealed class MqttApplicationMessageBuilder
    {
        private string topic;
        private byte[] payload;
        private MqttQualityOfServiceLevel qos;

        public MqttApplicationMessageBuilder WithTopic(string topic)
        {
            this.topic = topic;
            return this;
        }

        public MqttApplicationMessageBuilder WithPayload(byte[] payload)
        {
            this.payload = payload;
            return this;
        }

        public MqttApplicationMessageBuilder WithQualityOfServiceLevel(MqttQualityOfServiceLevel qualityOfServiceLevel)
        {
            qos = qualityOfServiceLevel;
            return this;
        }

        public MqttApplicationMessage Build()
        {
            if (string.IsNullOrEmpty(topic)) throw new InvalidOperationException("The topic is not set.");
            return new MqttApplicationMessage { Topic = topic, Payload = payload ?? new byte[0], QualityOfServiceLevel = qos };
        }
    }

    public sealed class MqttFactory
    {
        public MqttServer CreateMqttServer(MqttServerOptions options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            return new MqttServer(options);
        }
    }

    internal static class MqttEvents
    {
        // Calls each handler in turn; a handler's error is traced and does not stop the others.
        public static async Task RaiseAsync<T>(Func<T, Task> handlers, T args)
        {
            if (handlers == null) return;
            foreach (Func<T, Task> handler in handlers.GetInvocationList())
            {
                try
                {
                    await handler(args);
                }
                catch (Exception e)
                {
                    MqttNetTrace.Write("event handler", e);
                }
            }
        }
    }

    internal static class MqttTopics
    {
        public static bool IsValidFilter(string filter)
        {
            if (string.IsNullOrEmpty(filter)) return false;
            string[] levels = filter.Split('/');
            for (int i = 0; i < levels.Length; i++)
            {
                string level = levels[i];
                if (level.Contains("#") && (level != "#" || i != levels.Length - 1)) return false;
                if (level.Contains("+") && level != "+") return false;
            }
            return true;
        }

        public static bool Matches(string filter, string topic)
        {
            string[] f = filter.Split('/');
            string[] t = topic.Split('/');
            if (topic.StartsWith("$") && (f[0] == "+" || f[0] == "#")) return false;
            for (int i = 0; i < f.Length; i++)
            {
                if (f[i] == "#") return true;
                if (i >= t.Length) return false;
                if (f[i] != "+" && f[i] != t[i]) return false;
            }
            return f.Length == t.Length;
        }
    }
}
