// Stand-in for the PC/SC card-reader library's reader lookup (MiFare.CardReader) and for the
// readers attached to this machine. The readers, and the card lying in each, come from a JSON
// description file named by the environment variable MIFARE_READERS:
//   {"readers":[{"name":"Reader 1","card":{"uid":"04A1B2C3","atr":"3B8F80...","apdus":{"<command hex>":"<reply hex>"}}}]}
// A missing variable or file means no readers; a reader without "card" is empty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MiFare.Devices;
using Newtonsoft.Json.Linq;

namespace MiFare
{
    public static class CardReader
    {
        public static IReadOnlyList<string> GetReaderNames()
        {
            return ReaderFile.Readers(ReaderFile.ReadText()).Select(r => (string)r["name"]).ToList();
        }

        /// <summary>Null gives the first reader; an unknown name or no reader gives null.</summary>
        public static Task<SmartCardReader> FindAsync(string nameOrNull)
        {
            var readers = ReaderFile.Readers(ReaderFile.ReadText());
            var found = nameOrNull == null
                ? readers.FirstOrDefault()
                : readers.FirstOrDefault(r => (string)r["name"] == nameOrNull);
            if (found == null)
                return Task.FromResult<SmartCardReader>(null);
            return Task.FromResult(new SmartCardReader((string)found["name"], found["card"] as JObject));
        }
    }

    internal static class ReaderFile
    {
        /// <summary>The description's text, or null when the variable or the file is missing.</summary>
        internal static string ReadText()
        {
            var path = Environment.GetEnvironmentVariable("MIFARE_READERS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            return File.ReadAllText(path);
        }

        /// <summary>The reader entries of a description (none for null); bad JSON throws.</summary>
        internal static List<JObject> Readers(string text)
        {
            if (text == null)
                return new List<JObject>();
            var readers = JObject.Parse(text)["readers"] as JArray;
            return readers == null ? new List<JObject>() : readers.OfType<JObject>().ToList();
        }

        internal static byte[] ToBytes(string hex)
        {
            hex = (hex ?? "").Replace(" ", "");
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        internal static string ToHex(byte[] bytes)
        {
            return string.Concat(bytes.Select(b => b.ToString("X2")));
        }
    }
}
