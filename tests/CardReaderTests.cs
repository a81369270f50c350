using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MiroFensario;
using Xunit;

namespace Tests
{
    public class CardReaderTests
    {
        // The SELECT of the first applet the card watcher tries, as the code sends it.
        const string SelectFirstApplet = "00A404000B436F6465425F4175746879";

        static string DescribeReader(string card)
        {
            string path = Path.Combine(Path.GetTempPath(), "mifare-readers.json");
            File.WriteAllText(path + ".tmp", "{\"readers\":[{\"name\":\"Reader A\"" + (card == null ? "" : ",\"card\":" + card) + "}]}");
            File.Copy(path + ".tmp", path, true);
            Environment.SetEnvironmentVariable("MIFARE_READERS", path);
            // The program keeps the reader list for ten seconds; an earlier test may have left another.
            WebSSOLib.ScardCache.set_ReaderCache(10, new List<string> { "Reader A" });
            return path;
        }

        static T Wait<T>(Func<T> value) where T : class
        {
            NfcTokenTests.Until(() => value() != null);
            return value();
        }

        [Fact]
        public void InsertedCardsGiveTheirSerialAndRemovalIsReported()
        {
            DescribeReader(null);
            Assert.Contains("Reader A", MiteTia_Mifare.Allreaders());
            var watcher = new MiteTia_Mifare();
            string serial = null, cardSerial = null, removed = null;
            watcher.NewSerialNumber += (s, card, reader) => serial = s;
            watcher.NewCardSerialNumber += (sender, e) => cardSerial = e.SerialNumber;
            watcher.CardWasRemoved += (card, reader) => removed = reader.Name;
            watcher.GetDevices("Reader A");
            Thread.Sleep(300);

            // A card whose applet answers: its answer is the serial.
            DescribeReader("{\"uid\":\"04A1B2C3\",\"apdus\":{\"" + SelectFirstApplet + "\":\"0011aabb9000\"}}");
            Assert.Equal("0011AABB", Wait(() => serial));
            // Raised on the watcher's thread right after NewSerialNumber.
            Assert.Equal("0011AABB", Wait(() => cardSerial));

            DescribeReader(null);
            Assert.Equal("Reader A", Wait(() => removed));

            // A card that answers no SELECT gives its UID.
            serial = null;
            DescribeReader("{\"uid\":\"04C1D2E3\"}");
            Assert.Equal("04C1D2E3", Wait(() => serial));

            // An all-zero answer is no serial: the UID is taken instead.
            DescribeReader(null);
            Thread.Sleep(500);
            serial = null;
            DescribeReader("{\"uid\":\"0455667788\",\"apdus\":{\"" + SelectFirstApplet + "\":\"000000009000\"}}");
            Assert.Equal("0455667788", Wait(() => serial));
            watcher.Cleanup();
        }
    }
}
