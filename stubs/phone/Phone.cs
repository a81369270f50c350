// Stand-in for the phone app (a device): the app on the user's phone that answers the OIDC logon.
// It links to the node server (NodeServer.cs) as the OIDC clients do, with the product's SimpleClient over TLS (on the
// MQTT stand-in), listens on its
// number's topic (helper.PhoneNumberHash of the normalised number) and answers each "oidc" request
// (sent encrypted with the binding PIN) on the request's answer topic "at" with
// {"t":"oidcresult","phone","nonce","jwt"}, encrypted with that PIN. It also scans a QR request
// shown at the logon screen ({"t":"oidcreq","rnd","qr","e"}), found in a picture such as a screenshot, and
// answers it the same way, encrypted with the QR's PIN. The JWT is signed ES256 with the phone's own P-256 key, which the token names in
// its "jwk" header; its claims are the request's state and nonce, phone_number, iat and exp.
// Enrol writes a user's enrolment where the provider's OIDC logon reads it,
// <data folder>\OIDCCredentials\<user>.oidc = {"token": {username, domain, password} encrypted with
// the phone's key bytes (Crypto4Android), "pin", "mobile"}, and the same as <xx_Hash of the key>.oidc,
// where the logon screen's QR popup reads it.
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using DortaLia;
using MQTTnetServer;
using helper = MQTTnetServer.helper;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace PhoneStandIn
{
    public sealed class Phone
    {
        public readonly string Mobile;
        public readonly string Number;
        private readonly string Pin;
        // The key pair; a test may put another key's D here, so that tokens name X, Y but are signed otherwise.
        public byte[] X, Y, D, F;
        // Seconds from now to the token's exp; a negative value makes expired tokens.
        public long Lifetime = 300L;
        private SimpleClient link;

        public Phone(string mobile, string pin)
        {
            Mobile = mobile;
            Number = helper.PhoneNumberNormalizer(mobile);
            Pin = pin;
            JoseHelper.GenerateECCKeys(ref X, ref Y, ref D, ref F);
        }

        public void Start(string host)
        {
            string number = Number, error = "";
            link = new SimpleClient("", "", 1883, false, host, "null");
            link.EnableTLS();
            link.TheStartupTopic = helper.PhoneNumberHash(ref number, ref error);
            link.DictReceived += Received;
            link.SubscriberStart("phone_" + Number, false, true);
        }

        public void Stop()
        {
            link.StopClient();
        }

        public string Enrol(string user, string domain, string password)
        {
            string folder = PlainHelper.MiteTiaDataFolder;
            folder = (folder.EndsWith("\\") ? folder : folder + "\\") + "OIDCCredentials\\";
            Directory.CreateDirectory(folder);
            string credentials = JsonConvert.SerializeObject(new Dictionary<string, string> { { "username", user }, { "domain", domain }, { "password", password } });
            string file = folder + user.ToLower() + ".oidc";
            File.WriteAllText(file, JsonConvert.SerializeObject(new Dictionary<string, string> { { "token", Crypto4Android.Encrypt_2b_64(credentials, F) }, { "pin", Pin }, { "mobile", Mobile } }));
            File.Copy(file, folder + oidcauth.xx_Hash(ref F) + ".oidc", true);
            return file;
        }

        // Finds the QR code in a screenshot, or takes a picture of the code alone (whose narrow margin the search
        // can miss) as it is; false when the picture shows no QR code.
        public bool Scan(Bitmap picture)
        {
            var camera = new ZXing.BarcodeReader { Options = { TryHarder = true, PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.QR_CODE } } };
            ZXing.Result code = camera.Decode(picture);
            if (code == null)
            {
                camera.Options.PureBarcode = true;
                code = camera.Decode(picture);
            }
            if (code == null)
                return false;
            var shown = JsonConvert.DeserializeObject<Dictionary<string, string>>(code.Text);
            Answer(JsonConvert.DeserializeObject<Dictionary<string, string>>(Crypto4Android.Decrypt_2b_64(shown["e"], shown["rnd"])), shown["qr"]);
            return true;
        }

        private void Received(ref Dictionary<string, object> dict, ref string topic)
        {
            string text = dict.ContainsKey("encrypted") ? Crypto4Android.Decrypt_2b_64((string)dict["encrypted"], Pin) : JsonConvert.SerializeObject(dict);
            var request = JsonConvert.DeserializeObject<Dictionary<string, string>>(text);
            if (request != null && request.TryGetValue("t", out string t) && t == "oidc")
                Answer(request, Pin);
        }

        private void Answer(Dictionary<string, string> request, string key)
        {
            request.TryGetValue("state", out string state);
            request.TryGetValue("nonce", out string nonce);
            long now = (long)PlainHelper.Unix_Timestamp(0L);
            var claims = new Dictionary<string, object> { { "state", state ?? "" }, { "nonce", nonce ?? "" }, { "phone_number", Number }, { "iat", now }, { "exp", now + Lifetime } };
            string answer = JsonConvert.SerializeObject(new Dictionary<string, string> { { "t", "oidcresult" }, { "phone", Number }, { "nonce", nonce ?? "" }, { "jwt", Sign(claims) } });
            link.Send_2_Publisher(JsonConvert.SerializeObject(new Dictionary<string, string> { { "encrypted", Crypto4Android.Encrypt_2b_64(answer, key) } }), true, request["at"]);
        }

        private string Sign(Dictionary<string, object> claims)
        {
            var jwk = new Dictionary<string, string> { { "kty", "EC" }, { "crv", "P-256" }, { "x", jose.EncodeBase64(X) }, { "y", jose.EncodeBase64(Y) } };
            var header = new Dictionary<string, object> { { "alg", "ES256" }, { "typ", "JWT" }, { "jwk", jwk } };
            string signed = jose.EncodeBase64(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(header))) + "." + jose.EncodeBase64(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(claims)));
            ISigner signer = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
            signer.Init(true, new ECPrivateKeyParameters("EC", new BigInteger(1, D), SecObjectIdentifiers.SecP256r1));
            byte[] data = Encoding.ASCII.GetBytes(signed);
            signer.BlockUpdate(data, 0, data.Length);
            return signed + "." + jose.EncodeBase64(signer.GenerateSignature());
        }
    }
}
