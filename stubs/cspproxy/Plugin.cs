// Stand-in for the product's smart-card CSP proxy, a program outside the tree that the provider creates
// late-bound by its ProgId "CSPProxy.plugin". The cards it knows, and the key containers on them, come from
// the JSON file named by the environment variable CSPPROXY_CARDS, read afresh on every call:
//   {"cards":[{"serial":"04A1B2C3","reader":"Reader 1",
//              "containers":[{"name":"<key container>","upn":"bob@example.test","thumbprint":"<certificate hash>"}]}]}
// "serial" is the card's NFC serial (a card without one has no NFC); a card without "reader" is known but lies
// in no reader. No variable or no file means no cards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json.Linq;

namespace CSPProxy
{
    [ProgId("CSPProxy.plugin")]
    public class Plugin
    {
        /// <summary>"cardserialexist,&lt;serial&gt;" answers "ok" when a card with that serial is known.</summary>
        public string JSONAPI(string Request)
        {
            string[] parts = (Request ?? "").Split(new[] { ',' }, 2);
            if (parts[0].Trim().ToLower() != "cardserialexist")
                return "unknown request";
            string serial = parts.Length > 1 ? parts[1].Trim() : "";
            return serial != "" && Cards().Any(c => string.Equals((string)c["serial"], serial, StringComparison.OrdinalIgnoreCase)) ? "ok" : "not found";
        }

        /// <summary>
        /// The first key container whose certificate is issued to UPN: its name is returned, Reader gets the
        /// reader its card lies in ("" for none) and Container the certificate's thumbprint. A given NFC
        /// serial limits the search to that card; with none, Matching (0 any card, 1 only cards without NFC,
        /// 2 only cards with NFC) does. The PIN is not looked at. Nothing found returns "".
        /// </summary>
        public string FindfirstUPN(ref string UPN, ref string Reader, ref string Container, ref string PIN, ref string NFC, ref int Matching)
        {
            string nfc = (NFC ?? "").Trim();
            foreach (JObject card in Cards())
            {
                string serial = ((string)card["serial"] ?? "").Trim();
                if (nfc != "" ? !string.Equals(serial, nfc, StringComparison.OrdinalIgnoreCase) : (Matching == 1 && serial != "") || (Matching == 2 && serial == ""))
                    continue;
                foreach (JObject container in (card["containers"] as JArray ?? new JArray()).OfType<JObject>())
                {
                    if (string.Equals((string)container["upn"], (UPN ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        Reader = (string)card["reader"] ?? "";
                        Container = (string)container["thumbprint"] ?? "";
                        return (string)container["name"] ?? "";
                    }
                }
            }
            return "";
        }

        private static List<JObject> Cards()
        {
            string path = Environment.GetEnvironmentVariable("CSPPROXY_CARDS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return new List<JObject>();
            return (JObject.Parse(File.ReadAllText(path))["cards"] as JArray ?? new JArray()).OfType<JObject>().ToList();
        }
    }
}
