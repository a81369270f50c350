using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
namespace DortaLia
{
    /// <summary>
    /// StandardModule lets Visual Basic code use these members without the class name, while C#
    /// callers still write joseconsts. VariableNames.CarrierSSI and VariableNames.SSI are both
    /// "ssi", so either name reads and writes the same entry. DefaultTokenLifeTime is 120 times
    /// DefaultTimeSkey (36000 / 300).
    /// </summary>
    [global::Microsoft.VisualBasic.CompilerServices.StandardModule]
    internal sealed class joseconsts
    {
        // Token: 0x040000E3 RID: 227
        public const long DefaultTimeSkey = 300L;

        // Token: 0x040000E4 RID: 228
        public const long DefaultTokenLifeTime = 36000L;

        /// <summary>
        /// Unix seconds of now plus offset seconds, as whole-number text.
        /// </summary>
        public static string UnixTimestampSTR(long offset)
        {
            return checked((long)PlainHelper.Unix_Timestamp(offset)).ToString();
        }

        /// <summary>
        /// Members take the values 0 to 4 in declaration order. Reordering them, or inserting one
        /// anywhere but the end, changes the number behind every later key, so any value kept as a
        /// number would then name a different key.
        /// </summary>
        public enum SigningKey
        {
            /// <summary>
            /// server_ecc is 0, the value of any SigningKey field that was never assigned.
            /// </summary>
            server_ecc,
            server_geth,
            own_geth,
            server_rsa,
            /// <summary>
            /// server_hashmac is 4, the highest value. Casting an integer outside 0 to 4 still
            /// yields a SigningKey without error, so callers must check the range themselves.
            /// </summary>
            server_hashmac
        }

        // Token: 0x020000C2 RID: 194
        public struct StringConstants
        {
            // Token: 0x040000E5 RID: 229
            public const string didname = "did:mitetia";

            // Token: 0x040000E6 RID: 230
            public const string cbandidname = "did:cban";
        }

        // Token: 0x020000C3 RID: 195
        public struct Types
        {
            // Token: 0x040000E7 RID: 231
            public const string jsonwt = "specs/jwt";

            // Token: 0x040000E8 RID: 232
            public const string bearer = "specs/bearer";

            // Token: 0x040000E9 RID: 233
            public const string didwt = "specs/didwt";

            // Token: 0x040000EA RID: 234
            public const string jsoncommands = "specs/commands";

            // Token: 0x040000EB RID: 235
            public const string jsonmessage = "specs/message";

            // Token: 0x040000EC RID: 236
            public const string datasignature = "data/signature";

            // Token: 0x040000ED RID: 237
            public const string carrier = "data/carrier";

            // Token: 0x040000EE RID: 238
            public const string carrierlist = "data/carrierlist";

            // Token: 0x040000EF RID: 239
            public const string keylist = "data/keylist";

            // Token: 0x040000F0 RID: 240
            public const string session = "data/sessionkey";

            // Token: 0x040000F1 RID: 241
            public const string ssikeys = "data/ssikeys";

            // Token: 0x040000F2 RID: 242
            public const string encmessage = "message/encrypted";

            // Token: 0x040000F3 RID: 243
            public const string messagerecipient = "message/recipient";

            // Token: 0x040000F4 RID: 244
            public const string messagesignature = "message/signature";

            // Token: 0x040000F5 RID: 245
            public const string messagedata = "message/data";
        }

// Token: 0x020000C3 RID: 193
        public struct VariableNames
        {
            // Token: 0x040000BC RID: 188
            public const string decoratortype = "@type";

            // Token: 0x040000BD RID: 189
            public const string OrganisationName = "orgname";

            // Token: 0x040000BE RID: 190
            public const string keyfileuri = "keyfileuri";

            // Token: 0x040000BF RID: 191
            public const string ICTOrganisation = "ictorg";

            // Token: 0x040000C0 RID: 192
            public const string CountryCodes = "countrycodes";

            // Token: 0x040000C1 RID: 193
            public const string CountryCode = "countrycode";

            // Token: 0x040000C2 RID: 194
            public const string CarrierSSI = "ssi";

            // Token: 0x040000C3 RID: 195
            public const string SSI = "ssi";

            // Token: 0x040000C4 RID: 196
            public const string TimeStamp = "timestamp";

            // Token: 0x040000C5 RID: 197
            public const string Signature = "signature";

            // Token: 0x040000C6 RID: 198
            public const string Signer = "signer";

            // Token: 0x040000C7 RID: 199
            public const string Publickey = "publickey";

            // Token: 0x040000C8 RID: 200
            public const string MasterPublickey = "masterpublickey";

            // Token: 0x040000C9 RID: 201
            public const string Privatekey = "privatekey";

            // Token: 0x040000CA RID: 202
            public const string ChainAddress = "chainaddress";

            // Token: 0x040000CB RID: 203
            public const string SenderChainAddress = "sender";

            // Token: 0x040000CC RID: 204
            public const string RecipientChainAddress = "recipient";

            // Token: 0x040000CD RID: 205
            public const string EncryptedPass = "sessionkey";

            // Token: 0x040000CE RID: 206
            public const string EncryptedPrivateKeys = "private";

            // Token: 0x040000CF RID: 207
            public const string EncryptedIDs = "ids";

            // Token: 0x040000D0 RID: 208
            public const string ValidationKeys = "validation";

            // Token: 0x040000D1 RID: 209
            public const string ValidationpublicKeys = "public";

            // Token: 0x040000D2 RID: 210
            public const string ValidationIDs = "validationid";

            // Token: 0x040000D3 RID: 211
            public const string SignatureIDs = "signatureid";

            // Token: 0x040000D4 RID: 212
            public const string PreviousURI = "previousuri";

            // Token: 0x040000D5 RID: 213
            public const string payload = "payload";


 // Token: 0x040000D6 RID: 214
            public const string msgsignature = "msgsignature";

            // Token: 0x040000D7 RID: 215
            public const string nonce = "nonce";
        }


    }  
}
