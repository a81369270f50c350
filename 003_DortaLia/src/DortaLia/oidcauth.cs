/*
 * Runs a login in which the server asks a phone, reached over MQTT under a hashed form of its
 * number, to approve a request, and then collects the signed token the phone sends back.
 * RequestJWT builds an OIDC-style request, encrypts it with a PIN and passes it to Send2Mobile.
 * Send2Mobile starts a receive client on a one-off answer topic and a send client, publishes the
 * request, and blocks on AutoResetEvents that connection, subscription and timer callbacks
 * release. Replies from either client pass under DictReceivedLock into DictReceived. DictReceived
 * checks them against the PIN, State, LastRND and WaitforPhone fields that the request set, stores
 * the jwt in m_Result and releases m_Event. Other members read OIDC parameters from a request or a
 * dictionary, hash values with xxHash64, and serve stored token files over HTTP in ReturnToken.
 */
using Jose;
using MQTTnet.Protocol;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Web;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    partial class oidcauth
    {

        /// <summary>
        /// Broker host for the MQTT clients. Send2Mobile and Wait4Mobile refresh it from the
        /// registry, then copy it onto each client they create before that client starts.
        /// </summary>
        string NodeServerAddress = "";

        /// <summary>
        /// Backing field for SendClient. Only the property setter should assign it, because the
        /// setter keeps the event handlers attached to whichever client is current.
        /// </summary>
        private MQTTnetServer.SimpleClient _SendClient;

        /// <summary>
        /// Wraps the publishing client. Assigning a new value detaches the three handlers from the
        /// previous client and attaches them to the new one. Setting it to null at the end of a
        /// request therefore leaves no handler on the stopped client. The Synchronized setter locks
        /// on this instance, so two assignments cannot interleave their detach and attach steps.
        /// </summary>
        private MQTTnetServer.SimpleClient SendClient
        {
            get
            {
                return _SendClient;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Delegates created afresh here compare equal to ones made by an earlier call,
                // because delegate equality checks target and method. That is why the -= lines
                // below remove the handlers a previous assignment added.
                MQTTnetServer.SimpleClient.DictReceivedEventHandler _DictReceivedEventHandler = SendClient_DictReceived;

                MQTTnetServer.SimpleClient.SubscriberStartedEventHandler _SubscriberStartedEventHandler = SendClient_SubscriberStarted;

                MQTTnetServer.SimpleClient.SubscriberConnectedEventHandler _SubscriberConnectedEventHandler = SendClient_SubscriberConnected;

                if (_SendClient != null)
                {
                    _SendClient.DictReceived -= _DictReceivedEventHandler;
                    _SendClient.SubscriberStarted -= _SubscriberStartedEventHandler;
                    _SendClient.SubscriberConnected -= _SubscriberConnectedEventHandler;
                }

                _SendClient = value;
                if (_SendClient != null)
                {
                    _SendClient.DictReceived += _DictReceivedEventHandler;
                    _SendClient.SubscriberStarted += _SubscriberStartedEventHandler;
                    _SendClient.SubscriberConnected += _SubscriberConnectedEventHandler;
                }
            }
        }


        /// <summary>
        /// Backing field for receiveClient. Only the property setter should assign it, so that
        /// handler wiring follows the current instance.
        /// </summary>
        private MQTTnetServer.SimpleClient _receiveClient;

        /// <summary>
        /// Same wiring as SendClient, but for the client that listens on the answer topic. Its
        /// connection and subscription callbacks release r_ConnectedEvent and r_SubscribedEvent,
        /// and its messages reach DictReceived.
        /// </summary>
        private MQTTnetServer.SimpleClient receiveClient
        {
            get
            {
                return _receiveClient;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                MQTTnetServer.SimpleClient.DictReceivedEventHandler _DictReceivedEventHandler = receiveClient_DictReceived;

                MQTTnetServer.SimpleClient.SubscriberStartedEventHandler _SubscriberStartedEventHandler = receiveClient_SubscriberStarted;

                MQTTnetServer.SimpleClient.SubscriberConnectedEventHandler _SubscriberConnectedEventHandler = receiveClient_SubscriberConnected;

                if (_receiveClient != null)
                {
                    _receiveClient.DictReceived -= _DictReceivedEventHandler;
                    _receiveClient.SubscriberStarted -= _SubscriberStartedEventHandler;
                    _receiveClient.SubscriberConnected -= _SubscriberConnectedEventHandler;
                }

                _receiveClient = value;
                if (_receiveClient != null)
                {
                    _receiveClient.DictReceived += _DictReceivedEventHandler;
                    _receiveClient.SubscriberStarted += _SubscriberStartedEventHandler;
                    _receiveClient.SubscriberConnected += _SubscriberConnectedEventHandler;
                }
            }
        }


        /// <summary>
        /// Entry point for messages from the receive client. Null or empty dictionaries are dropped
        /// before any processing. The lock is shared with SendClient_DictReceived, so replies
        /// arriving on both connections are evaluated one at a time against the shared PIN, State,
        /// LastRND and m_Result fields. Any exception is swallowed here rather than raised into the
        /// client's event.
        /// </summary>
        private void receiveClient_DictReceived(ref Dictionary<string, object> Dict, ref string topic)
        {
            try
            {
				lock (DictReceivedLock) {
					
					if (Dict != null && Dict.Count > 0)
					{
						DictReceived(ref Dict, ref topic);
					}
				}
            }
            catch (Exception _e)
            {
            }
        }


        /// <summary>
        /// Mirror of receiveClient_DictReceived for the publishing client. The send client also
        /// subscribes to the answer topic, so the same reply may reach DictReceived twice. The
        /// shared lock makes the second copy run only after the first has finished.
        /// </summary>
        private void SendClient_DictReceived(ref Dictionary<string, object> Dict, ref string topic)
        {
            try
            {
				lock (DictReceivedLock) {
					
					if (Dict != null && Dict.Count > 0)
					{
						DictReceived(ref Dict, ref topic);
					}
				}
            }
            catch (Exception _e)
            {
            }
        }


        /// <summary>
        /// Turns a phone number into the identifier used as an MQTT topic. The number is normalised
        /// first, and only a non-empty result is hashed. Any exception, or a number that normalises
        /// to empty, yields "". ErrorStr is passed straight to the hash helper, which may fill it.
        /// </summary>
        public string PhoneNumber2ID(ref string PhoneNumber, [Optional, DefaultParameterValue("")] ref string ErrorStr)
        {
            string returnvalue = "";
            string pn = "";
            try
            {
                pn = MQTTnetServer.helper.PhoneNumberNormalizer(PhoneNumber);
                if (pn != null && pn != "")
                {
                    returnvalue = MQTTnetServer.helper.PhoneNumberHash(ref pn, ref ErrorStr);
                }
            }
            catch (Exception _e)
            {
            }
            return returnvalue;
        }


        /// <summary>
        /// Builds a deterministic ID from six request parameters, with each null replaced by "".
        /// The values are joined with no separator, so ("ab","c") and ("a","bc") give the same
        /// input. The caller's variables are updated by ref, so nulls come back as "".
        /// </summary>
        public string GenerateBackChannelID(ref HttpContext ccontext, ref string response_type, ref string state, ref string client_id, ref string redirect_uri, ref string scope, ref string id_token_hint)
        {
            string ReturnValue = "";
            string tmp = "";
            try
            {
                // Falls back to the current request's context, and the ref parameter hands that
                // context back to the caller.
                if (ccontext == null)
                {
                    ccontext = HttpContext.Current;
                }
            }
            catch (Exception _e)
            {
            }
            try
            {
                if (response_type == null)
                {
                    response_type = "";
                }
                if (state == null)
                {
                    state = "";
                }
                if (client_id == null)
                {
                    client_id = "";
                }
                if (redirect_uri == null)
                {
                    redirect_uri = "";
                }
                if (scope == null)
                {
                    scope = "";
                }
                if (id_token_hint == null)
                {
                    id_token_hint = "";
                }
            }
            catch (Exception _e)
            {
            }
            try
            {
                // Trimming, removing inner spaces and lower-casing make the ID ignore case and
                // spacing. For example, state "AB 1" with response_type "code" and the rest empty
                // hashes the text "codeab1".
                tmp = (response_type + state + client_id + redirect_uri + scope + id_token_hint).Trim();
                tmp = tmp.Replace(" ", "");
                tmp = tmp.ToLower();
                // xxHash gives upper-case hex. The result is lower-cased, so callers compare IDs
                // in lower case.
                ReturnValue = xxHash(ref tmp).ToLower().Trim().Replace(" ", "");
            }
            catch (Exception _e)
            {
            }
            return ReturnValue;
        }


        /// <summary>
        /// Fills each of the fifteen ref parameters from the request value of the same name, and
        /// incoming values are ignored. A missing value, a null, or a lookup that throws becomes
        /// "". When neither a context nor HttpContext.Current is available, every parameter keeps
        /// the value the caller passed.
        /// </summary>
        public void SetProperties(ref HttpContext ccontext, ref string response_type, ref string state, ref string client_id, ref string redirect_uri, ref string scope, ref string code, ref string client_secret, ref string grant_type, ref string access_token, ref string post_logout_redirect_uri, ref string id_token_hint, ref string response_mode, [Optional, DefaultParameterValue("")] ref string nonce, [Optional, DefaultParameterValue("")] ref string number, [Optional, DefaultParameterValue("")] ref string pin)
        {
            try
            {
                if (ccontext == null)
                {
                    ccontext = HttpContext.Current;
                }
            }
            catch (Exception _e)
            {
            }
            // Without a context no field is touched, which is the only case where input values
            // survive.
            if (ccontext != null)
            {
                string propertyName;
                // Each field has its own try block, so a failing lookup blanks only that field and
                // the rest are still read.
                try
                {
                    propertyName = "pin";
                    // The request property name must match the OIDC parameter name exactly,
                    // because WebProperty is asked for this literal key.
                    pin = html.WebProperty(ref propertyName, ref ccontext);
                    if (pin == null)
                    {
                        pin = "";
                    }
                }
                catch (Exception _e)
                {
                    pin = "";
                }

                try
                {
                    propertyName = "nonce";
                    nonce = html.WebProperty(ref propertyName, ref ccontext);
                    if (nonce == null)
                    {
                        nonce = "";
                    }
                }
                catch (Exception _e)
                {
                    nonce = "";
                }

                try
                {
                    propertyName = "number";
                    number = html.WebProperty(ref propertyName, ref ccontext);
                    if (number == null)
                    {
                        number = "";
                    }
                }
                catch (Exception _e)
                {
                    number = "";
                }

                try
                {
                    propertyName = "response_type";
                    response_type = html.WebProperty(ref propertyName, ref ccontext);
                    if (response_type == null)
                    {
                        response_type = "";
                    }
                }
                catch (Exception _e)
                {
                    response_type = "";
                }
                try
                {
                    propertyName = "response_mode";
                    response_mode = html.WebProperty(ref propertyName, ref ccontext);
                    if (response_mode == null)
                    {
                        response_mode = "";
                    }
                }
                catch (Exception _e)
                {
                    response_mode = "";
                }

                try
                {
                    propertyName = "state";
                    state = html.WebProperty(ref propertyName, ref ccontext);
                    if (state == null)
                    {
                        state = "";
                    }
                }
                catch (Exception _e)
                {
                    state = "";
                }

                try
                {
                    propertyName = "client_id";
                    client_id = html.WebProperty(ref propertyName, ref ccontext);
                    if (client_id == null)
                    {
                        client_id = "";
                    }
                }
                catch (Exception _e)
                {
                    client_id = "";
                }

                try
                {
                    propertyName = "redirect_uri";
                    redirect_uri = html.WebProperty(ref propertyName, ref ccontext);
                    if (redirect_uri == null)
                    {
                        redirect_uri = "";
                    }
                }
                catch (Exception _e)
                {
                    redirect_uri = "";
                }

                try
                {
                    propertyName = "scope";
                    scope = html.WebProperty(ref propertyName, ref ccontext);
                    if (scope == null)
                    {
                        scope = "";
                    }
                }
                catch (Exception _e)
                {
                    scope = "";
                }

                try
                {
                    propertyName = "code";
                    code = html.WebProperty(ref propertyName, ref ccontext);
                    if (code == null)
                    {
                        code = "";
                    }
                }
                catch (Exception _e)
                {
                    code = "";
                }

                try
                {
                    propertyName = "client_secret";
                    client_secret = html.WebProperty(ref propertyName, ref ccontext);
                    if (client_secret == null)
                    {
                        client_secret = "";
                    }
                }
                catch (Exception _e)
                {
                    client_secret = "";
                }

                try
                {
                    propertyName = "grant_type";
                    grant_type = html.WebProperty(ref propertyName, ref ccontext);
                    if (grant_type == null)
                    {
                        grant_type = "";
                    }
                }
                catch (Exception _e)
                {
                    grant_type = "";
                }

                try
                {
                    propertyName = "access_token";
                    access_token = html.WebProperty(ref propertyName, ref ccontext);
                    if (access_token == null)
                    {
                        access_token = "";
                    }
                }
                catch (Exception _e)
                {
                    access_token = "";
                }

                try
                {
                    propertyName = "post_logout_redirect_uri";
                    post_logout_redirect_uri = html.WebProperty(ref propertyName, ref ccontext);
                    if (post_logout_redirect_uri == null)
                    {
                        post_logout_redirect_uri = "";
                    }
                }
                catch (Exception _e)
                {
                    post_logout_redirect_uri = "";
                }

                try
                {
                    propertyName = "id_token_hint";
                    id_token_hint = html.WebProperty(ref propertyName, ref ccontext);
                    if (id_token_hint == null)
                    {
                        id_token_hint = "";
                    }
                }
                catch (Exception _e)
                {
                    id_token_hint = "";
                }

            }
        }



        /// <summary>
        /// Hex of the xxHash64 of the text's UTF-8 bytes.
        /// </summary>
        public string xxHash(ref string InputString)
        {
            // A null InputString makes Encoding.UTF8.GetBytes throw ArgumentNullException, and
            // this method does not catch it. GenerateBackChannelID substitutes "" for nulls before
            // calling.
            byte[] bytes = Encoding.UTF8.GetBytes(InputString);
            return xx_Hash(ref bytes);
        }

        /// <summary>
        /// Hex of the bytes' xxHash64, two upper-case digits a byte.
        /// </summary>
        public static string xx_Hash(ref byte[] InputBytes)
        {
            return MQTTnetServer.helper.GetStringFromHash(System.Security.Cryptography.xxHash64.Create("System.Security.Cryptography.xxHash64").ComputeHash(InputBytes), false);
        }


        /// <summary>
        /// Removes every character that \D matches, leaving only digits. A null input becomes "",
        /// and an exception returns "". For example "+49 (171) 555-12" becomes "4917155512". In
        /// .NET, \D excludes all Unicode decimal digits, so non-ASCII digits are kept as well.
        /// </summary>
        public string FilterDigits(string input)
        {
            string ReturnValue = "";
            try
            {
                if (input == null)
                {
                    input = "";
                }
                ReturnValue = Regex.Replace(input, @"\D", "");
            }
            catch (Exception _e)
            {
            }
            return ReturnValue;
        }


        /// <summary>
        /// Dictionary counterpart of the HttpContext overload. It assigns all fifteen ref
        /// parameters from keys of the same name. A missing key throws KeyNotFoundException, which
        /// is caught and turned into "". A null or empty dictionary leaves every parameter as the
        /// caller passed it. Only "number" gets extra normalisation.
        /// </summary>
        public void SetProperties(ref Dictionary<string, object> dict, ref string response_type, ref string state, ref string client_id, ref string redirect_uri, ref string scope, ref string code, ref string client_secret, ref string grant_type, ref string access_token, ref string post_logout_redirect_uri, ref string id_token_hint, ref string response_mode, ref string nonce, ref string number, ref string pin)
        {
            if (dict != null && dict.Count > 0)
            {
                try
                {
                    // A stored null value is covered by the null check that follows.
                    number = Conversions.ToString(dict["number"]);
                    if (number == null)
                    {
                        number = "";
                    }
                    try
                    {
                        // Worked example: " +0049 171-5 " is trimmed, reduced to digits as
                        // "00491715", and then loses its leading "00" to become "491715".
                        number = number.Trim();
                        if (number.Trim() != "")
                        {
                            number = FilterDigits(number);
                            number = number.Trim();
                            if (number.StartsWith("+"))
                            {
                                // Strings.Right with length minus one drops exactly the first
                                // character.
                                number = Strings.Right(number, Strings.Len(number) - 1).Trim();
                            }
                            // Drops a single "00" international prefix: "0049..." becomes "49...".
                            // "0000..." loses only the first pair.
                            if (number.StartsWith("00"))
                            {
                                number = Strings.Right(number, Strings.Len(number) - 2).Trim();
                            }
                            number = number.Replace("+", "");
                            number = number.Replace("-", "");
                            number = number.Replace("#", "");
                            number = number.Replace(" ", "");
                            number = number.Replace("(", "");
                            number = number.Replace(")", "");
                        }
                    }
                    catch (Exception _e)
                    {
                    }
                }
                catch (Exception _e)
                {
                    // A missing "number" key lands here. A failure inside the inner cleanup block
                    // is swallowed there and keeps the partly cleaned value.
                    number = "";
                }


                try
                {
                    // The remaining keys follow one pattern: read, replace null with "", and use
                    // "" when the key is missing or conversion throws.
                    pin = Conversions.ToString(dict["pin"]);
                    if (pin == null)
                    {
                        pin = "";
                    }
                }
                catch (Exception _e)
                {
                    pin = "";
                }

                try
                {
                    nonce = Conversions.ToString(dict["nonce"]);
                    if (nonce == null)
                    {
                        nonce = "";
                    }
                }
                catch (Exception _e)
                {
                    nonce = "";
                }

                try
                {
                    response_type = Conversions.ToString(dict["response_type"]);
                    if (response_type == null)
                    {
                        response_type = "";
                    }
                }
                catch (Exception _e)
                {
                    response_type = "";
                }
                try
                {
                    response_mode = Conversions.ToString(dict["response_mode"]);
                    if (response_mode == null)
                    {
                        response_mode = "";
                    }
                }
                catch (Exception _e)
                {
                    response_mode = "";
                }

                try
                {
                    state = Conversions.ToString(dict["state"]);
                    if (state == null)
                    {
                        state = "";
                    }
                }
                catch (Exception _e)
                {
                    state = "";
                }

                try
                {
                    client_id = Conversions.ToString(dict["client_id"]);
                    if (client_id == null)
                    {
                        client_id = "";
                    }
                }
                catch (Exception _e)
                {
                    client_id = "";
                }

                try
                {
                    redirect_uri = Conversions.ToString(dict["redirect_uri"]);
                    if (redirect_uri == null)
                    {
                        redirect_uri = "";
                    }
                }
                catch (Exception _e)
                {
                    redirect_uri = "";
                }

                try
                {
                    scope = Conversions.ToString(dict["scope"]);
                    if (scope == null)
                    {
                        scope = "";
                    }
                }
                catch (Exception _e)
                {
                    scope = "";
                }

                try
                {
                    code = Conversions.ToString(dict["code"]);
                    if (code == null)
                    {
                        code = "";
                    }
                }
                catch (Exception _e)
                {
                    code = "";
                }

                try
                {
                    client_secret = Conversions.ToString(dict["client_secret"]);
                    if (client_secret == null)
                    {
                        client_secret = "";
                    }
                }
                catch (Exception _e)
                {
                    client_secret = "";
                }

                try
                {
                    grant_type = Conversions.ToString(dict["grant_type"]);
                    if (grant_type == null)
                    {
                        grant_type = "";
                    }
                }
                catch (Exception _e)
                {
                    grant_type = "";
                }

                try
                {
                    access_token = Conversions.ToString(dict["access_token"]);
                    if (access_token == null)
                    {
                        access_token = "";
                    }
                }
                catch (Exception _e)
                {
                    access_token = "";
                }

                try
                {
                    post_logout_redirect_uri = Conversions.ToString(dict["post_logout_redirect_uri"]);
                    if (post_logout_redirect_uri == null)
                    {
                        post_logout_redirect_uri = "";
                    }
                }
                catch (Exception _e)
                {
                    post_logout_redirect_uri = "";
                }

                try
                {
                    id_token_hint = Conversions.ToString(dict["id_token_hint"]);
                    if (id_token_hint == null)
                    {
                        id_token_hint = "";
                    }
                }
                catch (Exception _e)
                {
                    id_token_hint = "";
                }

            }
        }


        /// <summary>
        /// Returns the bearer credential for a request. It uses the Authorization header first and
        /// falls back to an access_token request property. If either value starts with "bearer" in
        /// any case, that word and one following character are cut off. Any exception, or a missing
        /// context, yields "".
        /// </summary>
        public string GetAuthorizationHeader(ref HttpContext ccontext)
        {
            string ReturnValue = "";
            try
            {
                if (ccontext == null)
                {
                    ccontext = HttpContext.Current;
                }
            }
            catch (Exception _e)
            {
            }
            try
            {
                if (ccontext != null)
                {
                    // The header is only read when the request has headers. Otherwise ReturnValue
                    // stays "" and the access_token fallback is used.
                    if (ccontext.Request.Headers.Count > 0)
                    {
                        ReturnValue = ccontext.Request.Headers["Authorization"];
                    }
                    if (ReturnValue == null)
                    {
                        ReturnValue = "";
                    }
                    if (ReturnValue == "")
                    {
                        string propertyName = "access_token";
                        // Reached only when the Authorization header is absent or empty. A token
                        // passed this way goes through the same bearer check below.
                        ReturnValue = html.WebProperty(ref propertyName, ref ccontext);
                        if (ReturnValue == null)
                        {
                            ReturnValue = "";
                        }
                    }
                    if (ReturnValue != "" && ReturnValue.ToLower().StartsWith("bearer"))
                    {
                        // Keeps the last Len-1-6 characters. "Bearer abc.def" has 14 characters,
                        // so the last 7 are kept, giving "abc.def". The character after "bearer"
                        // is assumed to be a single separator.
                        ReturnValue = Strings.Right(ReturnValue, Strings.Len(ReturnValue) - 1 - Strings.Len("bearer"));
                    }
                }
            }
            catch (Exception _e)
            {
                ReturnValue = "";
            }
            return ReturnValue;
        }


        /// <summary>
        /// Decodes Base64 text to a UTF-8 string. The URL-safe alphabet is tried first, through
        /// Jose's Base64Url, and the standard alphabet is tried when that decoding is blank. If the
        /// first decode throws, control goes straight to the catch, so the fallback is skipped and
        /// "" is returned.
        /// </summary>
        public string Decode_Base64(string input)
        {
            string ReturnValue = "";

                try
                {
                    ReturnValue = Encoding.UTF8.GetString(Base64Url.Decode(input));
                    if (ReturnValue == null | ReturnValue.Trim() == "")
                    {
                        ReturnValue = Encoding.UTF8.GetString(Convert.FromBase64String(input));
                    }
                }
                catch (Exception _e)
                {
                }

            return ReturnValue;
        }

        /// <summary>
        /// Checks containment after resolving both paths with GetFullPath, which collapses ".."
        /// segments. The folder gets a trailing backslash, so a sibling such as "C:\tok2\x" does
        /// not match the folder "C:\tok". Example: folder "C:\t\" and path "C:\t\..\x.txt" resolve
        /// to "C:\x.txt", which is rejected. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string baseFull = System.IO.Path.GetFullPath(folder);
            if (!baseFull.EndsWith(@"\"))
            {
                baseFull = baseFull + @"\";
            }
            string full = System.IO.Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Passes the error to htmlhelper.WriteError when a response exists, and swallows anything
        /// it throws. By default it sends a 404.
        /// </summary>
        private void WriteError(ref HttpResponse response, [Optional, DefaultParameterValue(404)] ref int ResponseCode, [Optional, DefaultParameterValue("")] ref string ErrorString, [Optional, DefaultParameterValue("")] ref string ErrorDescription, bool DoNOTSendOutput = false)
        {
            try
            {
                if (response != null)
                {
                    htmlhelper.WriteError(ref response, ref ResponseCode, ref ErrorString, ref ErrorDescription, DoNOTSendOutput);
                }
            }
            catch (Exception _e)
            {
            }
        }

        /// <summary>
        /// Serves a stored token by code. It looks up "&lt;code&gt;.txt" in helper.TokenFolder,
        /// using headerid when code is blank. If the file holds JSON with an exp or nbf that
        /// jose.ValidateTokenPayload accepts, the text is written as uncached JSON with status 200.
        /// Otherwise a 404 NOT_FOUND error is written. While a code is present it also prunes
        /// day-old token files once the folder holds more than 50.
        /// </summary>
        public void ReturnToken(ref HttpResponse response, ref HttpContext ccontext, ref HttpServerUtility server, ref string code, [Optional, DefaultParameterValue("")] ref string headerid)
        {
            string jJwtToken = "";
            // Works on a copy, so substituting headerid does not change the caller's ref code.
            string cCode = code;

            string contenttype = "application/json";
            try
            {
                // Missing response and context objects are taken from HttpContext.Current and
                // returned to the caller through ref.
                if (response == null)
                {
                    response = System.Web.HttpContext.Current.Response;
                }
            }
            catch (Exception _e)
            {
            }
            try
            {
                if (ccontext == null)
                {
                    ccontext = System.Web.HttpContext.Current;
                }
            }
            catch (Exception _e)
            {
            }


            try
            {
                if (headerid == null)
                {
                    headerid = "";
                }
                if (cCode == null)
                {
                    cCode = "";
                }
                if (cCode.Trim() == "")
                {
                    cCode = headerid.Trim();
                }
                if (cCode.Trim() != "")
                {
                    // The folder path gets a trailing backslash so that appending the code gives a
                    // file directly inside it.
                    string fldr = helper.TokenFolder;
                    if (!fldr.EndsWith(@"\"))
                    {
                        fldr = fldr + @"\";
                    }
                    if (fldr.Contains(@"\"))
                    {
                        if (cCode != "")
                        {
                            string filename = fldr + cCode + ".txt";
                            // The code comes from the request. A value containing "..\" or an
                            // absolute path resolves outside fldr, fails IsInsideFolder and is
                            // never read.
                            if (IsInsideFolder(fldr, filename) && System.IO.File.Exists(filename))
                            {
                                jJwtToken = System.IO.File.ReadAllText(filename);
                                if (jJwtToken == null)
                                {
                                    jJwtToken = "";
                                }
                                // Validation runs only for text containing braces and "exp" or
                                // "nbf". Text without these markers skips this block and is still
                                // served as it is below.
                                if (jJwtToken != "" && jJwtToken.Contains("{") && jJwtToken.Contains("}") && (jJwtToken.Contains("exp") | jJwtToken.Contains("nbf")))
                                {
                                    try
                                    {
                                        string x = "";
                                        string y = "";
                                        // A payload the validator rejects is blanked and its file
                                        // deleted, so later requests with the same code get the
                                        // 404 path. The two out strings are not used.
                                        if (!jose.ValidateTokenPayload(ref jJwtToken, ref x, ref y))
                                        {
                                            jJwtToken = "";
                                            System.IO.File.Delete(filename);
                                        }
                                    }
                                    catch (Exception _e)
                                    {
                                    }
                                }
                            }
                        }
                        // Housekeeping runs for every non-blank code, whether or not the lookup
                        // succeeded. It only starts when more than 50 .txt files exist. Example:
                        // with 51 files, three of them created over a day ago, those three are
                        // deleted.
                        try
                        {
                            var dir = new System.IO.DirectoryInfo(fldr);
                            var fileInfos = dir.GetFiles("*.txt");
                            if (fileInfos != null && fileInfos.Length > 50)
                            {
                                foreach (var f in fileInfos)
                                {
                                    // CreationTime and DateTime.Now are both local time. A
                                    // negative compare means the file was created more than 24
                                    // hours ago.
                                    if (DateTime.Compare(f.CreationTime, DateTime.Now.AddDays(-1)) < 0)
                                    {
                                        try
                                        {
                                            f.Delete();
                                        }
                                        catch (Exception _e)
                                        {
                                            // The first failed delete ends the whole pass, and the
                                            // remaining old files wait for a later request.
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception _e)
                        {
                        }
                    }
                }
            }
            catch (Exception _e)
            {
            }
            try
            {
                // These defaults describe the error sent when no token was found or no response or
                // context exists.
                int responseCode = 404;
                string errorString = "NOT_FOUND";
                string errorDescription = "A specified resource is not found";
                if (response != null & ccontext != null)
                {
                    if (jJwtToken != null)
                    {
                        if (jJwtToken != "")
                        {
                            contenttype = "application/json";
                            try
                            {
                                if (response != null & ccontext != null)
                                {
                                    // Clearing the buffered output and headers ensures the body
                                    // holds only the token text.
                                    response.Clear();
                                    response.ClearHeaders();
                                }
                            }
                            catch (Exception _e)
                            {
                            }

                            try
                            {
                                if (response != null & ccontext != null)
                                {
                                    response.Cache.SetAllowResponseInBrowserHistory(false);
                                }
                            }
                            catch (Exception _e)
                            {
                            }

                            try
                            {
                                if (response != null & ccontext != null)
                                {
                                    response.Cache.SetCacheability(HttpCacheability.NoCache);
                                }
                            }
                            catch (Exception _e)
                            {
                            }

                            try
                            {
                                if (response != null & ccontext != null)
                                {
                                    response.Cache.SetNoStore();
                                }
                            }
                            catch (Exception _e)
                            { }

                            try
                            {
                                if (response != null & ccontext != null)
                                {
                                    // Removing the header before adding it leaves a single
                                    // Access-Control-Allow-Origin value. If AddHeader throws,
                                    // AppendHeader is tried instead.
                                    response.Headers.Remove("Access-Control-Allow-Origin");
                                }
                            }
                            catch (Exception _e)
                            {
                            }

                            try
                            {
                                if (response != null & ccontext != null)
                                {
                                    response.AddHeader("Access-Control-Allow-Origin", "*");
                                }
                            }
                            catch (Exception _e)
                            {
                                try
                                {
                                    if (response != null & ccontext != null)
                                    {
                                        response.AppendHeader("Access-Control-Allow-Origin", "*");
                                    }
                                }
                                catch (Exception _e2)
                                {
                                }

                            }
                            // Several caching controls are set together so the token is not kept
                            // by the browser or by intermediaries. Expires of -1441 minutes places
                            // expiry just over a day, 24 h 1 min, in the past.
                            try
                            {
                                if (response != null & ccontext != null)
                                {
                                    response.Cache.SetCacheability(HttpCacheability.NoCache);
                                    response.Headers.Add("Cache-Control", "no-cache, no-store");
                                    response.Cache.SetExpires(DateTime.UtcNow.AddYears(-1));
                                    response.Cache.SetNoStore();
                                    response.ExpiresAbsolute = DateTime.Now;
                                    response.Expires = -1441;
                                    response.CacheControl = "no-cache";
                                    response.AddHeader("Pragma", "no-cache");
                                    response.AddHeader("Pragma", "no-store");
                                    response.AddHeader("cache-control", "no-cache");
                                    try
                                    {
                                        response.ContentType = contenttype;
                                        response.AddHeader("Content-Type", contenttype);
                                    }
                                    catch (Exception _e)
                                    {
                                    }

                                    response.Cache.SetCacheability(HttpCacheability.NoCache);
                                    response.Cache.SetNoServerCaching();
                                    // Each response carries a random value from PlainHelper under
                                    // the rnd header.
                                    response.AddHeader("rnd", Conversions.ToString(PlainHelper.get_RandomNumberFromTo(9999)));
                                }
                            }
                            catch (Exception _e)
                            {
                            }
                            try
                            {
                                if (response != null & ccontext != null)
                                {
                                    response.Status = Conversions.ToString(200);
                                }
                            }
                            catch (Exception _e)
                            {
                            }

                            try
                            {
                                if (response != null & ccontext != null)
                                {
                                    // Write and Flush send the token before Transfer and End run,
                                    // so a failure in either of those does not stop delivery.
                                    response.Write(jJwtToken);
                                    response.Flush();
                                    try
                                    {
                                        if (server != null)
                                        {
                                            server.Transfer(".");
                                        }
                                    }
                                    catch (Exception _e)
                                    {
                                    }
                                }
                                try
                                {
                                    // The 555 ms pause comes before End. Any exception from End is
                                    // swallowed by the surrounding catch.
                                    Thread.Sleep(555);
                                    if (response != null & ccontext != null)
                                    {
                                        response.End();
                                    }
                                }
                                catch (Exception _e)
                                {
                                }
                            }
                            catch (Exception _e)
                            {
                            }
                            // Returning here means the 404 below is written only when no token
                            // text was found.
                            return;
                        }
                    }
                    // Reached when a context exists but the token is empty, for example because
                    // the file was missing, outside the folder or rejected.
                    WriteError(ref response, ref responseCode, ref errorString, ref errorDescription, false);
                }
                else
                {
                    WriteError(ref response, ref responseCode, ref errorString, ref errorDescription, false);
                }
            }
            catch (Exception _e)
            {
            }
        }


        /// <summary>
        /// Fires when the 180-second reply wait in Send2Mobile or Wait4Mobile runs out. It clears
        /// m_Result before releasing m_Event, so the waiting call returns "".
        /// </summary>
        private void OnTimedEvent(object source, ElapsedEventArgs e)
        {
            try
            {
                m_Result = "";
                m_Event.Set();
            }
            catch (Exception _e)
            {
            }
        }



        /// <summary>
        /// Connect timeout for the send client. After 9999 ms it releases s_ConnectedEvent, so
        /// Send2Mobile continues even if SendClient_SubscriberConnected never fires.
        /// </summary>
        private void OnTimedEventTS(object source, ElapsedEventArgs e)
        {
            try
            {
                        s_ConnectedEvent.Set();
            }
            catch (Exception _e)
            {
            }
        }


        /// <summary>
        /// Subscribe timeout for the send client. It releases the same s_SubscribedEvent that
        /// SendClient_SubscriberStarted sets, and whichever fires first releases the waiter.
        /// </summary>
        private void OnTimedEventTS1(object source, ElapsedEventArgs e)
        {
            try
            {
                    s_SubscribedEvent.Set();
            }
            catch (Exception _e)
            {
            }
        }
        /// <summary>
        /// Client callback that lets Send2Mobile stop waiting for the subscriber to start before
        /// the 9999 ms timer runs out.
        /// </summary>
        private void SendClient_SubscriberStarted()
        {
            try
            {
                s_SubscribedEvent.Set();
            }
            catch (Exception _e)
            {
            }
        }

        /// <summary>
        /// Connect timeout for the receive client. It releases r_ConnectedEvent after 9999 ms if
        /// receiveClient_SubscriberConnected has not done so.
        /// </summary>
        private void OnTimedEventTR(object source, ElapsedEventArgs e)
        {
            try
            {
                r_ConnectedEvent.Set();
            }
            catch (Exception _e)
            {
            }
        }


        /// <summary>
        /// Subscribe timeout for the receive client. It releases r_SubscribedEvent, which
        /// receiveClient_SubscriberStarted also sets.
        /// </summary>
        private void OnTimedEventTR1(object source, ElapsedEventArgs e)
        {
            try
            {
                r_SubscribedEvent.Set();
            }
            catch (Exception _e)
            {
            }
        }
        /// <summary>
        /// Signals that the receive subscriber started, ending the wait that follows the
        /// subscription to the answer topic.
        /// </summary>
        private void receiveClient_SubscriberStarted()
        {
            try
            {
                r_SubscribedEvent.Set();
            }
            catch (Exception _e)
            {
            }
        }

        /// <summary>
        /// Signals that the receive client connected, ending the first wait in Send2Mobile or
        /// Wait4Mobile.
        /// </summary>
        private void receiveClient_SubscriberConnected()
        {
            try
            {
                r_ConnectedEvent.Set();
            }
            catch (Exception _e)
            {
            }
        }

        /// <summary>
        /// Signals that the send client connected, so Send2Mobile can go on to subscribe.
        /// </summary>
        private void SendClient_SubscriberConnected()
        {
            try
            {
                s_ConnectedEvent.Set();
            }
            catch (Exception _e)
            {
            }
        }
        /// <summary>
        /// Encrypts Message with the key returned for an approved request to the phone. It calls
        /// RequestJWT, which sends a new request and waits for the reply. A blank Message returns
        /// "" without contacting the phone. pubkey is set only when encryption gives a non-empty
        /// string; otherwise it keeps the caller's value and "" is returned.
        /// </summary>
        public string EncryptWithMobile(string MobileNumber, string BindingPIN, string Message, [Optional, DefaultParameterValue("MiteTia RequestJWT")] string client_id, [Optional, DefaultParameterValue("http://MiteTiaCredentialProviderV2")] string redirect_uri, [Optional, DefaultParameterValue(null)] ref byte[] pubkey)
        {
            string returnvalue = "";
            try
            {
                string head = "";
                string payl = "";
                if (BindingPIN == null)
                {
                    BindingPIN = "";
                }
                if (Message == null)
                {
                    Message = "";
                }
                Message = Message.Trim();
                BindingPIN = BindingPIN.Trim();
                if (Message != "")
                {
                    byte[] key = RequestJWT(MobileNumber, BindingPIN, ref head, ref payl, client_id, redirect_uri);
                    if (key != null && key.Count() > 0)
                    {
                        string encr = MQTTnetServer.Crypto4Android.Encrypt_2b_64(Message, key);
                        if (encr != null && encr != "")
                        {
                            pubkey = key;
                            returnvalue = encr;
                        }
                    }
                }
            }
            catch (Exception _e)
            {
            }
            return returnvalue;
        }

        /// <summary>
        /// Same round trip as EncryptWithMobile, but decrypts Message with the key from an approved
        /// request. Each call asks the phone again. An exception is written to a registry log value
        /// and "" is returned.
        /// </summary>
        public string DecryptWithMobile(string MobileNumber, string BindingPIN, string Message, string client_id = "MiteTia RequestJWT", string redirect_uri = "http://MiteTiaCredentialProviderV2")
        {
            string returnvalue = "";
            try
            {
                string head = "";
                string payl = "";
                if (BindingPIN == null)
                {
                    BindingPIN = "";
                }
                if (Message == null)
                {
                    Message = "";
                }
                Message = Message.Trim();
                BindingPIN = BindingPIN.Trim();
                if (Message != "")
                {
                    byte[] key = RequestJWT(MobileNumber, BindingPIN, ref head, ref payl, client_id, redirect_uri);
                    if (key != null && key.Count() > 0)
                    {
                        string encr = MQTTnetServer.Crypto4Android.Decrypt_2b_64(Message, key);
                        if (encr != null && encr != "")
                        {
                            returnvalue = encr;
                        }
                    }
                }
            }
            catch (Exception _e)
            {
                PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\logs\OIDCException", true, false, _e.Message);
            }
            return returnvalue;
        }

        /// <summary>
        /// Sends a signed-login request to the phone and returns the key obtained when its reply
        /// token validates. An empty array means no recipient, no reply, or a failed check. The
        /// request carries fixed response_type and scope values, fresh GUID strings and the
        /// normalised phone. Along the way it sets LastRND, WaitforPhone, PhoneNumber and PIN,
        /// which DictReceived uses to accept only the matching reply. header and payload return the
        /// decoded parts of the token.
        /// </summary>
        public byte[] RequestJWT(string Recipient, string BindingPIN, [Optional, DefaultParameterValue("")] ref string header, [Optional, DefaultParameterValue("")] ref string payload, string client_id = "MiteTia RequestJWT", string redirect_uri = "http://MiteTiaCredentialProviderV2")
        {
            byte[] returnvalue = new byte[] { };
            string Message = "";
            byte[] key = new byte[] { };
            if (Recipient == null)
            {
                Recipient = "";
            }
            if (Recipient != "")
            {
                if (BindingPIN == null)
                {
                    BindingPIN = "";
                }
                if (client_id == null)
                {
                    client_id = "";
                }
                // Blank values fall back to the same defaults as the optional parameters, so
                // passing "" behaves like omitting the argument.
                if (client_id.Trim() == "")
                {
                    client_id = "MiteTia RequestJWT";
                }
                if (redirect_uri == null)
                {
                    redirect_uri = "";
                }
                if (redirect_uri.Trim() == "")
                {
                    redirect_uri = "http://MiteTiaCredentialProviderV2";
                }
                Dictionary<string, string> dict = new Dictionary<string, string>();
                string cphone = MQTTnetServer.helper.PhoneNumberNormalizer(Recipient.Trim());
                string cpwd = BindingPIN.Trim();
                // The answer topic (cat) and the expected state (cstate) come from
                // PlainHelper.GUIDstr. The reply is matched on them and on the nonce.
                string cat = PlainHelper.GUIDstr;
                string ccode = PlainHelper.GUIDstr;
                string caccess_token = PlainHelper.GUIDstr;
                string cnonce = PlainHelper.GUIDstr;
                string cstate = PlainHelper.GUIDstr;
                string cscope = "openid windows";
                string cresponse_type = "code";
                string ret = "";
                string msg = "";
                dict.Add("t", "oidc");
                if (cresponse_type.Trim() != "")
                {
                    dict.Add("response_type", cresponse_type);
                }
                if (client_id.Trim() != "")
                {
                    dict.Add("client_id", client_id);
                }
                if (redirect_uri.Trim() != "")
                {
                    dict.Add("redirect_uri", redirect_uri);
                }
                if (cscope.Trim() != "")
                {
                    dict.Add("scope", cscope);
                }
                if (cstate.Trim() != "")
                {
                    dict.Add("state", cstate);
                }
                if (caccess_token.Trim() != "")
                {
                    dict.Add("access_token", caccess_token);
                }
                if (cat.Trim() != "")
                {
                    dict.Add("at", cat);
                }
                if (cnonce.Trim() != "")
                {
                    dict.Add("nonce", cnonce);
                    // DictReceived accepts a result only when its nonce equals this value.
                    LastRND = cnonce;
                }
                if (ccode.Trim() != "")
                {
                    dict.Add("code", ccode);
                }
                dict.Add("phone", cphone);
                // DictReceived compares the reply's phone against this value, unless it has been
                // set to "qrcode".
                WaitforPhone = cphone;
                PhoneNumber = cphone;
                ret = JsonConvert.SerializeObject(dict);
                if (ret == null)
                {
                    ret = "";
                }
                if (ret != "")
                {
                    if (cpwd == null)
                    {
                        cpwd = "";
                    }
                    // The PIN encrypts the outgoing request and is kept in the PIN field to
                    // decrypt encrypted replies. With a blank PIN, msg stays "" and the plain JSON
                    // is sent instead.
                    if (cpwd.Trim() != "")
                    {
                        cpwd = cpwd.Trim();
                        PIN = cpwd;
                        string encr = MQTTnetServer.Crypto4Android.Encrypt_2b_64(ret, cpwd);
                        if (encr == null)
                        {
                            encr = "";
                        }
                        if (encr != "")
                        {
                            // The encrypted request is wrapped as {"encrypted": ...}, the same
                            // shape DictReceived unwraps on the reply side.
                            msg = JsonConvert.SerializeObject(new Dictionary<string, string>() { { "encrypted", encr } });
                            if (msg == null)
                            {
                                msg = "";
                            }
                            if (msg.Trim() != "")
                            {
                                msg = msg.Trim();
                            }
                        }
                    }
                }
                try
                {
                    if (msg != "")
                    {
                        // The GUID cat becomes the answer topic, and cstate becomes State, which
                        // DictReceived compares with the state claim of the returned jwt.
                        ret = Send2Mobile(MQTTnetServer.helper.PhoneNumberNormalizer(PhoneNumber), msg, cat, "MiteTia Auth", true, cstate);
                    }
                    else
                    {
                        ret = Send2Mobile(MQTTnetServer.helper.PhoneNumberNormalizer(PhoneNumber), ret, cat, "MiteTia Auth", true, cstate);
                    }
                    if (ret != null && ret != "")
                    {
                        Dictionary<string, object> dic = new Dictionary<string, object>();
                        byte[] data1 = null;
                        byte[] data2 = null;
                        byte[] data3 = null;
                        // jose.ValidateToken fills header, payload and key through ref. The key is
                        // returned only if the payload also passes ValidateTokenPayload.
                        if (jose.ValidateToken(ret, ref header, ref payload, ref dic, ref data1, ref data2, ref data3, "", ref key))
                        {
                            if (payload != null && payload != "")
                            {
                                string x = "";
                                string y = "";
                                if (jose.ValidateTokenPayload(ref payload, ref x, ref y))
                                {
                                    returnvalue = key;
                                }
                            }
                        }
                    }
                }
                catch (Exception _e)
                {
                    // Failures are written to a registry log value, and the empty key array is
                    // returned.
                    PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\logs\OIDCException", true, false, _e.Message);
                }
            }
            return returnvalue;
        }


        /// <summary>
        /// Publishes Message to a phone and waits for the reply. It reads the broker address and
        /// starts a receive client on AnswerTopic. It starts a send client subscribed under the
        /// sender's ID and the answer topic, publishes to the recipient's ID, and blocks on
        /// m_Event. It then tears both clients down. It returns m_Result, which is the jwt, "notOK"
        /// or "". Worst-case blocking is 4 × 9999 ms plus 180000 ms plus nine 99 ms sleeps, about
        /// 220.9 s, before any publish wait. The clients, events and fields belong to the instance,
        /// so one instance should run one request at a time.
        /// </summary>
        public string Send2Mobile(string Recipient, string Message, string AnswerTopic, string sender = "", bool AsData = false, string sstate = "")
        {
            string ReceivedMessage = "";
            if (Message == null)
            {
                Message = "";
            }
            if (sstate == null)
            {
                sstate = "";
            }
            // State is set first, so replies are checked against this call's state. An empty
            // sstate turns off the state and expiry checks in DictReceived.
            State = sstate;
            if (Message != "")
            {
                if (sender == null)
                {
                    sender = "null";
                }
                // A blank sender becomes the literal "null", which is then hashed as the client
                // name.
                if (sender.Trim() == "")
                {
                    sender = "null";
                }
                if (sender != "")
                {
                    if (Recipient == null)
                    {
                        // A null Recipient is replaced by the sender, so the message is published
                        // to the sender's own ID.
                        Recipient = sender;
                    }
                    if (Recipient.Trim() == "")
                    {
                        Recipient = "";
                    }
                    if (AnswerTopic == null)
                    {
                        AnswerTopic = "";
                    }
                    try
                    {
                        string nodeAddress = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\Selravio\MQTT\NodeServerAddress", true, false);
                        if (nodeAddress == null)
                        {
                            nodeAddress = "";
                        }
                        if (!nodeAddress.Contains(":") & !nodeAddress.Contains("."))
                        {
                            nodeAddress = "";
                        }
                        if (nodeAddress == "")
                        {
                            nodeAddress = "mqtt.broker.example";
                            PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\MQTT\NodeServerAddress", true, false, nodeAddress);
                            NodeServerAddress = nodeAddress;
                        }
                        else
                        {
                            NodeServerAddress = nodeAddress;
                        }
                    }
                    catch (Exception _e)
                    {
                    }
                    string ClientName = sender;
                    string phoneError = "";
                    if (AnswerTopic != "")
                    {
                        LastAnswerTopic = AnswerTopic;
                        try
                        {
                            // Assigning through the property attaches DictReceived and the
                            // connection callbacks before SubscriberStart runs, so no early event
                            // is missed.
                            receiveClient = new MQTTnetServer.SimpleClient("", "", 1883, false, "localhost", "null");
                            receiveClient.NodeServerAddress = NodeServerAddress;
                            receiveClient.EnableTLS();
                            receiveClient.TheStartupTopic = AnswerTopic;
                            receiveClient.SubscriberStart("ClientSubscriber", false, false);
                        }
                        catch (Exception _e)
                        {
                        }
                        // Waits at most 9999 ms for the connect callback. AutoReset false means
                        // the timer fires once. Stopping it afterwards keeps a late tick from
                        // setting r_ConnectedEvent for a later wait.
                        System.Timers.Timer timer = new System.Timers.Timer(9999);
                        timer.Elapsed += OnTimedEventTR;
                        timer.AutoReset = false;
                        timer.Enabled = true;
                        r_ConnectedEvent.WaitOne();
                        timer.Stop();
                        // Short pause between connecting and subscribing. The same 99 ms gap
                        // separates the later client operations.
                        Thread.Sleep(99);
                        try
                        {
                            receiveClient.Subscribe2Topic(AnswerTopic);
                        }
                        catch (Exception _e)
                        {
                        }
                        System.Timers.Timer timer1 = new System.Timers.Timer(9999);
                        timer1.Elapsed += OnTimedEventTR1;
                        timer1.AutoReset = false;
                        timer1.Enabled = true;
                        r_SubscribedEvent.WaitOne();
                        timer1.Stop();
                    }
                    try
                    {
                        // The send client starts on the ID derived from the sender name, so
                        // messages addressed to the sender reach DictReceived too.
                        SendClient = new MQTTnetServer.SimpleClient("", "", 1883, false, "localhost", "null");
                        SendClient.NodeServerAddress = NodeServerAddress;
                        SendClient.EnableTLS();
                        phoneError = "";
                        SendClient.TheStartupTopic = SendClient.PhoneNumber2ID(ref ClientName, ref phoneError);
                        SendClient.SubscriberStart("ClientSubscriber", false, false);
                    }
                    catch (Exception _e)
                    {
                    }
                    System.Timers.Timer timer2 = new System.Timers.Timer(9999);
                    timer2.Elapsed += OnTimedEventTS;
                    timer2.AutoReset = false;
                    timer2.Enabled = true;
                    s_ConnectedEvent.WaitOne();
                    timer2.Stop();
                    Thread.Sleep(99);
                    try
                    {
                        phoneError = "";
                        SendClient.Subscribe2Topic(SendClient.PhoneNumber2ID(ref ClientName, ref phoneError));
                    }
                    catch (Exception _e)
                    {
                    }
                    Thread.Sleep(99);
                    try
                    {
                        // Subscribing the send client to the answer topic as well lets a reply
                        // arrive on either connection. DictReceivedLock then serialises the two
                        // copies.
                        SendClient.Subscribe2Topic(AnswerTopic);
                    }
                    catch (Exception _e)
                    {
                    }
                    System.Timers.Timer timer3 = new System.Timers.Timer(9999);
                    timer3.Elapsed += OnTimedEventTS1;
                    timer3.AutoReset = false;
                    timer3.Enabled = true;
                    s_SubscribedEvent.WaitOne();
                    timer3.Stop();
                    Thread.Sleep(99);
                    try
                    {
                        phoneError = "";
                        // Publishes to the recipient's derived ID with QoS ExactlyOnce. The value
                        // returned here is replaced by m_Result after the wait below.
                        ReceivedMessage = SendClient.Send2Publisher4Result(Message.Trim(), AsData, SendClient.PhoneNumber2ID(ref Recipient, ref phoneError), ClientName, MqttQualityOfServiceLevel.ExactlyOnce, 5000);
                    }
                    catch (Exception _e)
                    {
                        ReceivedMessage = "";
                    }
                    if (ReceivedMessage == null)
                    {
                        ReceivedMessage = "";
                    }
                    // Waits up to 180000 ms (3 minutes). DictReceived releases m_Event when it
                    // accepts a reply or hits an exception, and OnTimedEvent releases it on
                    // timeout with m_Result cleared.
                    System.Timers.Timer timer5 = new System.Timers.Timer(180000);
                    timer5.Elapsed += OnTimedEvent;
                    timer5.AutoReset = false;
                    timer5.Enabled = true;
                    m_Event.WaitOne();
                    timer5.Stop();
                    // The result is the accepted jwt, "notOK" when the accepted reply had no jwt,
                    // or "" after a timeout.
                    ReceivedMessage = m_Result;
                    Thread.Sleep(99);
                    try
                    {
                        // Teardown order is: unsubscribe both clients from the answer topic, drop
                        // the sender ID subscription, stop both clients, then clear the
                        // properties, which detaches their handlers. Each step is guarded on its
                        // own, so one failure does not skip the rest.
                        if (receiveClient != null)
                        {
                            receiveClient.UnsubscribeFromTopic(AnswerTopic);
                        }
                    }
                    catch (Exception _e)
                    {
                    }
                    Thread.Sleep(99);
                    try
                    {
                        if (SendClient != null)
                        {
                            SendClient.UnsubscribeFromTopic(AnswerTopic);
                        }
                    }
                    catch (Exception _e)
                    {
                    }
                    Thread.Sleep(99);
                    try
                    {
                        if (SendClient != null)
                        {
                            phoneError = "";
                            SendClient.UnsubscribeFromTopic(SendClient.PhoneNumber2ID(ref ClientName, ref phoneError));
                        }
                    }
                    catch (Exception _e)
                    {
                    }
                    try
                    {
                        if (receiveClient != null)
                        {
                            Thread.Sleep(99);
                            receiveClient.StopClient();
                        }
                    }
                    catch (Exception _e)
                    {
                    }

                    try
                    {
                        if (SendClient != null)
                        {
                            Thread.Sleep(99);
                            SendClient.StopClient();
                        }
                    }
                    catch (Exception _e)
                    {
                    }
                    try
                    {
                        if (receiveClient != null)
                        {
                            receiveClient = null;
                        }
                    }
                    catch (Exception _e)
                    {
                    }
                    try
                    {
                        if (SendClient != null)
                        {
                            SendClient = null;
                        }
                    }
                    catch (Exception _e)
                    {
                    }
                }
            }
            return ReceivedMessage;
        }
        /// <summary>
        /// Listens for a reply without publishing. It starts a receive client on AnswerTopic, waits
        /// for it to connect and subscribe, then waits up to 180 s for DictReceived to accept a
        /// result. With an empty AnswerTopic no client is started, and the call still waits on
        /// m_Event. Teardown mirrors Send2Mobile and also covers a send client if one is set.
        /// </summary>
        public string Wait4Mobile(string AnswerTopic, string sender = "", bool AsData = false, string sstate = "")
        {
            string ReceivedMessage = "";
            if (sender == null)
            {
                sender = "null";
            }
            if (sender.Trim() == "")
            {
                sender = "null";
            }
            if (sstate == null)
            {
                sstate = "";
            }
            // As in Send2Mobile, an empty sstate disables the state and expiry checks for replies.
            State = sstate;
            if (sender != "")
            {
                if (AnswerTopic == null)
                {
                    AnswerTopic = "";
                }
                try
                {
                    string nodeAddress = PlainHelper.get_RegistryRW_STR(@"HKLM\Software\Selravio\MQTT\NodeServerAddress", true, false);
                    if (nodeAddress == null)
                    {
                        nodeAddress = "";
                    }
                    // Uses the same address rule as Send2Mobile: a value with neither ':' nor '.'
                    // is replaced by the default, which is saved to the registry.
                    if (!nodeAddress.Contains(":") & !nodeAddress.Contains("."))
                    {
                        nodeAddress = "";
                    }
                    if (nodeAddress == "")
                    {
                        nodeAddress = "mqtt.broker.example";
                        PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\MQTT\NodeServerAddress", true, false, nodeAddress);
                        NodeServerAddress = nodeAddress;
                    }
                    else
                    {
                        NodeServerAddress = nodeAddress;
                    }
                }
                catch (Exception _e)
                {
                }
                // ClientName is only used in teardown, to unsubscribe a send client from the
                // sender's derived ID.
                string ClientName = sender;
                if (AnswerTopic != "")
                {
                    LastAnswerTopic = AnswerTopic;
                    try
                    {
                        receiveClient = new MQTTnetServer.SimpleClient("", "", 1883, false, "localhost", "null");
                        receiveClient.NodeServerAddress = NodeServerAddress;
                        receiveClient.EnableTLS();
                        receiveClient.TheStartupTopic = AnswerTopic;
                        receiveClient.SubscriberStart("ClientSubscriber", false, false);
                    }

                    catch (Exception _e)
                    {
                    }
                    System.Timers.Timer timer = new System.Timers.Timer(9999);
                    timer.Elapsed += OnTimedEventTR;
                    timer.AutoReset = false;
                    timer.Enabled = true;
                    r_ConnectedEvent.WaitOne();
                    Thread.Sleep(99);
                    try
                    {
                        receiveClient.Subscribe2Topic(AnswerTopic);
                    }
                    catch (Exception _e)
                    {
                    }
                    System.Timers.Timer timer1 = new System.Timers.Timer(9999);
                    timer1.Elapsed += OnTimedEventTR1;
                    timer1.AutoReset = false;
                    timer1.Enabled = true;
                    r_SubscribedEvent.WaitOne();
                }

                if (ReceivedMessage == null)
                {
                    ReceivedMessage = "";
                }
                System.Timers.Timer timer5 = new System.Timers.Timer(180000);
                timer5.Elapsed += OnTimedEvent;
                timer5.AutoReset = false;
                timer5.Enabled = true;
                // Returns after DictReceived accepts a reply, after an exception in DictReceived,
                // or after 180 s with m_Result set to "" by OnTimedEvent.
                m_Event.WaitOne();
                ReceivedMessage = m_Result;
                Thread.Sleep(99);
                try
                {
                    if (receiveClient != null)
                    {
                        receiveClient.UnsubscribeFromTopic(AnswerTopic);
                    }
                }
                catch (Exception _e)
                {
                }
                Thread.Sleep(99);
                try
                {
                    if (SendClient != null)
                    {
                        SendClient.UnsubscribeFromTopic(AnswerTopic);
                    }
                }
                catch (Exception _e)
                {
                }
                Thread.Sleep(99);
                try
                {
                    if (SendClient != null)
                    {
                        string phoneError = "";
                        SendClient.UnsubscribeFromTopic(SendClient.PhoneNumber2ID(ref ClientName, ref phoneError));
                    }
                }
                catch (Exception _e)
                {
                }
                try
                {
                    if (receiveClient != null)
                    {
                        Thread.Sleep(99);
                        receiveClient.StopClient();
                    }
                }
                catch (Exception _e)
                {
                }

                try
                {
                    if (SendClient != null)
                    {
                        Thread.Sleep(99);
                        SendClient.StopClient();
                    }
                }
                catch (Exception _e)
                {
                }
                try
                {
                    if (receiveClient != null)
                    {
                        receiveClient = null;
                    }
                }
                catch (Exception _e)
                {
                }
                try
                {
                    if (SendClient != null)
                    {
                        SendClient = null;
                    }
                }
                catch (Exception _e)
                {
                }
            }
            return ReceivedMessage;
        }

        /// <summary>
        /// Decides whether an incoming message completes the current request. It first unwraps an
        /// "encrypted" field with PIN. When State is set and a jwt is present, it rejects a
        /// differing state claim or a past exp. It then requires t "oidcresult", a phone matching
        /// WaitforPhone (any phone when WaitforPhone is "qrcode") and a nonce equal to LastRND. An
        /// accepted message sets m_Result to its jwt, or "notOK", stops both clients waiting and
        /// releases m_Event. Dict is passed by ref, so the caller sees the decrypted dictionary.
        /// </summary>
        private void DictReceived(ref Dictionary<string, object> Dict, ref string topic)
        {
            string LastException = "";
            try
            {
                if (topic == null)
                {
                    topic = "";
                }
                if (Dict != null && Dict.Count > 0)
                {
                    string ttype = "";
                    string cphone = "";
                    string nonce = "";
                    string jjwt = "";
                    string encrypted = "";
                    bool stateFailure = false;
                    bool expireFailure = false;
                    try
                    {
                        // A message without "encrypted" throws KeyNotFoundException here. That is
                        // recorded in LastException and the plain dictionary is checked as it is.
                        encrypted = Conversions.ToString(Dict["encrypted"]);
                        if (encrypted == null)
                        {
                            encrypted = "";
                        }
                        if (encrypted.Trim() != "")
                        {
                            encrypted = encrypted.Trim();
                            // The reply is decrypted with the PIN from RequestJWT. Only JSON that
                            // parses to a non-empty dictionary replaces Dict. Otherwise the
                            // wrapper stays and fails the t check below.
                            string Key = MQTTnetServer.Crypto4Android.Decrypt_2b_64(encrypted, PIN);
                            if (Key == null)
                            {
                                Key = "";
                            }
                            if (Key.Trim() != "")
                            {
                                Dictionary<string, object> newDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(Key);
                                if (newDict != null && newDict.Count > 0)
                                {
                                    Dict = newDict;
                                }
                            }
                        }
                    }
                    catch (Exception _e)
                    {
                        LastException = _e.Message;
                    }

                    try
                    {
                        // With an empty State the state and expiry checks are skipped entirely, as
                        // in Wait4Mobile called without sstate.
                        if (State != null && State != "")
                        {
                            jjwt = Dict.ContainsKey("jwt") ? Conversions.ToString(Dict["jwt"]) : "";
                            if (jjwt != null && jjwt != "")
                            {
                                string tmp = "";
                                string payl = "";
                                Dictionary<string, object> dic = null;
                                byte[] data1 = null;
                                byte[] data2 = null;
                                byte[] data3 = null;
                                byte[] key = null;
                                // The payload text this fills is what the claim checks below read.
                                jose.ValidateToken(jjwt, ref tmp, ref payl, ref dic, ref data1, ref data2, ref data3, "", ref key);
                                if (payl != null && payl != "")
                                {
                                    try
                                    {
                                        object ppayl = JsonConvert.DeserializeObject(payl);
                                        string state3 = "";
                                        long cerexpire = 0;
                                        try
                                        {
                                            // The payload is read late-bound by the "state" key. A
                                            // missing or unreadable claim becomes "".
                                            state3 = Conversions.ToString(NewLateBinding.LateIndexGet(ppayl, new object[] { "state" }, null));
                                            if (state3 == null)
                                            {
                                                state3 = "";
                                            }
                                        }
                                        catch (Exception _e)
                                        {
                                            state3 = "";
                                        }
                                        // An empty state claim passes. Only a non-empty claim that
                                        // differs from State fails.
                                        if (state3 != "" && state3 != State)
                                        {
                                            stateFailure = true;
                                        }
                                        try
                                        {
                                            // A missing or non-numeric exp ends up 0 and skips the
                                            // expiry test.
                                            cerexpire = Conversions.ToLong(NewLateBinding.LateIndexGet(ppayl, new object[] { "exp" }, null));
                                            try
                                            {
                                                if (cerexpire != 0)
                                                {
                                                    DateTime PageLoadTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                                    TimeSpan UserAgeTimespan = DateTime.UtcNow - PageLoadTime;
                                                    long UserAgeSecond = (long)Math.Round(UserAgeTimespan.TotalSeconds);
                                                    // Compares whole seconds since 1970 UTC with exp.
                                                    // With the clock at 5000 s, exp 4999 fails and exp
                                                    // 5000 passes.
                                                    if (UserAgeSecond > 0 && UserAgeSecond > cerexpire)
                                                    {
                                                        expireFailure = true;
                                                    }
                                                }
                                            }
                                            catch (Exception _e)
                                            {
                                                if (LastException == "")
                                                {
                                                    LastException = _e.Message;
                                                }
                                            }
                                        }
                                        catch (Exception _e)
                                        {
                                            cerexpire = 0;
                                        }
                                    }
                                    catch (Exception _e)
                                    {
                                        if (LastException == "")
                                        {
                                            LastException = _e.Message;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception _e)
                    {
                        if (LastException == "")
                        {
                            LastException = _e.Message;
                        }
                        // An unexpected error is logged to the registry and releases the waiter
                        // with m_Result as it stands. The t and phone checks still run afterwards.
                        PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\logs\dictreceivedException", true, false, _e.Message);
                        m_Event.Set();
                    }
                    // Either failed check discards the message silently, and the waiter keeps
                    // waiting for another reply or the timeout.
                    if (!stateFailure & !expireFailure)
                    {

                        try
                        {
                            ttype = Conversions.ToString(Dict["t"]);
                            if (ttype == null)
                            {
                                ttype = "";
                            }
                        }
                        catch (Exception _e)
                        {
                            ttype = "";
                        }
                        if (ttype == "oidcresult")
                        {
                            try
                            {
                                cphone = Conversions.ToString(Dict["phone"]);
                                if (cphone == null)
                                {
                                    cphone = "";
                                }
                            }
                            catch (Exception _e)
                            {
                                cphone = "";
                                if (LastException == "")
                                {
                                    LastException = _e.Message;
                                }
                            }
                            // Case trace: WaitforPhone "qrcode" accepts any phone, including an
                            // empty one. WaitforPhone "4917" accepts only cphone "4917". An empty
                            // cphone with an empty WaitforPhone is rejected by the first clause.
                            if ((cphone != "" | WaitforPhone == "qrcode") && (cphone == WaitforPhone | WaitforPhone == "qrcode"))
                            {
                                try
                                {
                                    nonce = Conversions.ToString(Dict["nonce"]);
                                    if (nonce == null)
                                    {
                                        nonce = "";
                                    }
                                }
                                catch (Exception _e)
                                {
                                    nonce = "";
                                }
                                // Only the reply to this instance's latest request, which carries
                                // the nonce RequestJWT stored in LastRND, can complete the wait.
                                if (nonce == LastRND)
                                {
                                    try
                                    {
                                        jjwt = Conversions.ToString(Dict["jwt"]);
                                        if (jjwt == null)
                                        {
                                            jjwt = "";
                                        }
                                        m_Result = jjwt;
                                    }
                                    catch (Exception _e)
                                    {
                                        jjwt = "";
                                    }
                                    if (m_Result == null)
                                    {
                                        m_Result = "";
                                    }
                                    if (m_Result == "")
                                    {
                                        // "notOK" separates an accepted reply without a token from
                                        // the "" a timeout returns.
                                        m_Result = "notOK";
                                    }
                                    try
                                    {
                                        // If either client is null, the exception path still
                                        // releases m_Event. The Set after it repeats the signal,
                                        // and an AutoResetEvent holds only one.
                                        SendClient.StopWaiting();
                                        receiveClient.StopWaiting();
                                    }
                                    catch (Exception _e)
                                    {
                                        m_Event.Set();
                                    }

                                    m_Event.Set();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception _e)
            {
                // The outer catch logs and releases the waiter, so a failure here does not leave
                // Send2Mobile waiting the full 180 s.
                PlainHelper.set_RegistryRW_STR(@"HKLM\Software\Selravio\logs\dictreceivedException", true, false, _e.Message);
                m_Event.Set();
            }
        }
        /// <summary>
        /// Shared by both client handlers so that DictReceived never runs for two messages at once.
        /// </summary>
        public object DictReceivedLock = new object();
        /// <summary>
        /// State expected in the returned jwt. It is set by Send2Mobile and Wait4Mobile, and ""
        /// disables the state and expiry checks.
        /// </summary>
        private string State = "";

        /// <summary>
        /// Each AutoResetEvent stays signalled until a WaitOne consumes it. A Set with no waiter
        /// therefore carries over and releases the next wait on that event at once.
        /// </summary>
        AutoResetEvent r_ConnectedEvent = new AutoResetEvent(false);
        AutoResetEvent s_ConnectedEvent = new AutoResetEvent(false);
        /// <summary>
        /// Released by DictReceived or by the 180 s timer. It ends the reply wait in Send2Mobile
        /// and Wait4Mobile.
        /// </summary>
        AutoResetEvent m_Event = new AutoResetEvent(false);
        AutoResetEvent r_SubscribedEvent = new AutoResetEvent(false);
        AutoResetEvent s_SubscribedEvent = new AutoResetEvent(false);
        string LastAnswerTopic = "";
        /// <summary>
        /// Nonce of the last request sent by RequestJWT. A reply is accepted only if its nonce
        /// equals this value.
        /// </summary>
        public string LastRND = "";
        /// <summary>
        /// Result handed from DictReceived or OnTimedEvent to the waiting call: a jwt, "notOK" or
        /// "".
        /// </summary>
        private string m_Result = "";
        /// <summary>
        /// Normalised phone the reply must come from, or "qrcode" to accept any phone.
        /// </summary>
        public string WaitforPhone = "";
        public string PhoneNumber = "";
        /// <summary>
        /// PIN from the last RequestJWT. It encrypted that request and is used to decrypt encrypted
        /// replies in DictReceived.
        /// </summary>
        public string PIN = "";
    }

}
