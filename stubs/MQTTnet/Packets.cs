// Stand-in for the MQTT library MQTTnet 4: protocol enums (MQTTnet.Protocol, MQTTnet.Formatter), the
// topic filter (MQTTnet.Packets) and the MQTT 3.1.1 control packets with their wire format
// (MQTTnet.Formatter.V3): fixed header (type << 4 | flags, remaining length in 7-bit groups), then
// the packet's fields with big-endian 16-bit lengths and packet identifiers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MQTTnet.Packets;
using MQTTnet.Protocol;

namespace MQTTnet.Protocol
{
    public enum MqttQualityOfServiceLevel
    {
        AtMostOnce = 0,
        AtLeastOnce = 1,
        ExactlyOnce = 2
    }

    // MQTT 5 reason code values; a 3.1.1 CONNACK carries the nearest 3.1.1 return code.
    public enum MqttConnectReasonCode
    {
        Success = 0x00,
        ClientIdentifierNotValid = 0x85,
        BadUserNameOrPassword = 0x86,
        BadAuthenticationMethod = 0x8C
    }
}

namespace MQTTnet.Formatter
{
    // The value is the protocol level sent in CONNECT.
    public enum MqttProtocolVersion
    {
        V311 = 4
    }
}

namespace MQTTnet.Packets
{
    public sealed class MqttTopicFilter
    {
        public string Topic { get; set; }
    }

    internal enum MqttPacketType : byte
    {
        Connect = 1, ConnAck, Publish, PubAck, PubRec, PubRel, PubComp,
        Subscribe, SubAck, Unsubscribe, UnsubAck, PingReq, PingResp, Disconnect
    }

    // One control packet; only the fields of its type are used.
    internal sealed class MqttPacket
    {
        public MqttPacketType Type;
        public ushort PacketId;
        // CONNECT
        public string ProtocolName = "MQTT";
        public byte ProtocolLevel = 4;
        public string ClientId;
        public string UserName;
        public byte[] Password;
        public bool CleanSession;
        public ushort KeepAlive;
        // CONNACK
        public bool SessionPresent;
        public byte ReturnCode;
        // PUBLISH
        public string Topic;
        public byte[] Payload;
        public MqttQualityOfServiceLevel Qos;
        public bool Retain;
        public bool Dup;
        // SUBSCRIBE / UNSUBSCRIBE: filters; SUBSCRIBE: requested levels; SUBACK: return codes
        public List<string> Filters = new List<string>();
        public List<byte> Codes = new List<byte>();

        public MqttPacket(MqttPacketType type) { Type = type; }
    }
}

namespace MQTTnet.Formatter.V3
{
    internal static class MqttV3PacketFormatter
    {
        public static byte[] Encode(MqttPacket p)
        {
            var body = new MemoryStream();
            byte flags = 0;
            switch (p.Type)
            {
                case MqttPacketType.Connect:
                    WriteString(body, p.ProtocolName);
                    body.WriteByte(p.ProtocolLevel);
                    byte cf = 0;
                    if (p.UserName != null) cf |= 0x80;
                    if (p.Password != null) cf |= 0x40;
                    if (p.CleanSession) cf |= 0x02;
                    body.WriteByte(cf);
                    WriteUInt16(body, p.KeepAlive);
                    WriteString(body, p.ClientId ?? "");
                    if (p.UserName != null) WriteString(body, p.UserName);
                    if (p.Password != null) WriteBinary(body, p.Password);
                    break;
                case MqttPacketType.ConnAck:
                    body.WriteByte((byte)(p.SessionPresent ? 1 : 0));
                    body.WriteByte(p.ReturnCode);
                    break;
                case MqttPacketType.Publish:
                    flags = (byte)((p.Dup ? 8 : 0) | ((int)p.Qos << 1) | (p.Retain ? 1 : 0));
                    WriteString(body, p.Topic);
                    if (p.Qos != MqttQualityOfServiceLevel.AtMostOnce) WriteUInt16(body, p.PacketId);
                    if (p.Payload != null) body.Write(p.Payload, 0, p.Payload.Length);
                    break;
                case MqttPacketType.PubRel:
                    flags = 2;
                    WriteUInt16(body, p.PacketId);
                    break;
                case MqttPacketType.PubAck:
                case MqttPacketType.PubRec:
                case MqttPacketType.PubComp:
                case MqttPacketType.UnsubAck:
                    WriteUInt16(body, p.PacketId);
                    break;
                case MqttPacketType.Subscribe:
                    flags = 2;
                    WriteUInt16(body, p.PacketId);
                    for (int i = 0; i < p.Filters.Count; i++)
                    {
                        WriteString(body, p.Filters[i]);
                        body.WriteByte(p.Codes[i]);
                    }
                    break;
                case MqttPacketType.SubAck:
                    WriteUInt16(body, p.PacketId);
                    foreach (byte c in p.Codes) body.WriteByte(c);
                    break;
                case MqttPacketType.Unsubscribe:
                    flags = 2;
                    WriteUInt16(body, p.PacketId);
                    foreach (string f in p.Filters) WriteString(body, f);
                    break;
            }

            var packet = new MemoryStream();
            packet.WriteByte((byte)(((int)p.Type << 4) | flags));
            long length = body.Length;
            do
            {
                byte b = (byte)(length % 128);
                length /= 128;
                if (length > 0) b |= 0x80;
                packet.WriteByte(b);
            } while (length > 0);
            body.WriteTo(packet);
            return packet.ToArray();
        }

        public static MqttPacket Decode(byte header, byte[] body)
        {
            var type = (MqttPacketType)(header >> 4);
            int flags = header & 0x0F;
            var p = new MqttPacket(type);
            int pos = 0;
            switch (type)
            {
                case MqttPacketType.Connect:
                    p.ProtocolName = ReadString(body, ref pos);
                    p.ProtocolLevel = body[pos++];
                    byte cf = body[pos++];
                    p.KeepAlive = ReadUInt16(body, ref pos);
                    p.CleanSession = (cf & 0x02) != 0;
                    p.ClientId = ReadString(body, ref pos);
                    if ((cf & 0x04) != 0)
                    {
                        // Will topic and message: read past them (no will is published).
                        ReadString(body, ref pos);
                        ReadBinary(body, ref pos);
                    }
                    if ((cf & 0x80) != 0) p.UserName = ReadString(body, ref pos);
                    if ((cf & 0x40) != 0) p.Password = ReadBinary(body, ref pos);
                    break;
                case MqttPacketType.ConnAck:
                    p.SessionPresent = (body[0] & 1) != 0;
                    p.ReturnCode = body[1];
                    break;
                case MqttPacketType.Publish:
                    p.Dup = (flags & 8) != 0;
                    p.Qos = (MqttQualityOfServiceLevel)((flags >> 1) & 3);
                    p.Retain = (flags & 1) != 0;
                    if ((int)p.Qos > 2) throw new InvalidDataException("PUBLISH with QoS 3");
                    p.Topic = ReadString(body, ref pos);
                    if (p.Qos != MqttQualityOfServiceLevel.AtMostOnce) p.PacketId = ReadUInt16(body, ref pos);
                    p.Payload = new byte[body.Length - pos];
                    Array.Copy(body, pos, p.Payload, 0, p.Payload.Length);
                    break;
                case MqttPacketType.PubAck:
                case MqttPacketType.PubRec:
                case MqttPacketType.PubRel:
                case MqttPacketType.PubComp:
                case MqttPacketType.UnsubAck:
                    p.PacketId = ReadUInt16(body, ref pos);
                    break;
                case MqttPacketType.Subscribe:
                    p.PacketId = ReadUInt16(body, ref pos);
                    while (pos < body.Length)
                    {
                        p.Filters.Add(ReadString(body, ref pos));
                        p.Codes.Add(body[pos++]);
                    }
                    break;
                case MqttPacketType.SubAck:
                    p.PacketId = ReadUInt16(body, ref pos);
                    while (pos < body.Length) p.Codes.Add(body[pos++]);
                    break;
                case MqttPacketType.Unsubscribe:
                    p.PacketId = ReadUInt16(body, ref pos);
                    while (pos < body.Length) p.Filters.Add(ReadString(body, ref pos));
                    break;
                case MqttPacketType.PingReq:
                case MqttPacketType.PingResp:
                case MqttPacketType.Disconnect:
                    break;
                default:
                    throw new InvalidDataException("Unknown MQTT packet type " + (int)type);
            }
            return p;
        }

        private static void WriteUInt16(Stream s, ushort v)
        {
            s.WriteByte((byte)(v >> 8));
            s.WriteByte((byte)v);
        }

        private static void WriteBinary(Stream s, byte[] data)
        {
            WriteUInt16(s, (ushort)data.Length);
            s.Write(data, 0, data.Length);
        }

        private static void WriteString(Stream s, string text)
        {
            WriteBinary(s, Encoding.UTF8.GetBytes(text));
        }

        private static ushort ReadUInt16(byte[] b, ref int pos)
        {
            ushort v = (ushort)((b[pos] << 8) | b[pos + 1]);
            pos += 2;
            return v;
        }

        private static byte[] ReadBinary(byte[] b, ref int pos)
        {
            int len = ReadUInt16(b, ref pos);
            if (pos + len > b.Length) throw new InvalidDataException("MQTT field runs past the packet");
            var data = new byte[len];
            Array.Copy(b, pos, data, 0, len);
            pos += len;
            return data;
        }

        private static string ReadString(byte[] b, ref int pos)
        {
            return Encoding.UTF8.GetString(ReadBinary(b, ref pos));
        }
    }
}
