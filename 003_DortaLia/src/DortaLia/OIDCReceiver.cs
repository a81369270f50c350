/*
 * Listens on one MQTT answer topic for a login result and raises ResultDict when a received
 * dictionary passes every check. The constructor reads the broker address from the registry,
 * writing a default back when the stored value is unusable, then builds a TLS SimpleClient and
 * subscribes it to the answer topic. The receiveClient setter wires that client's DictReceived
 * event to receiveClient_DictReceived, which runs each message through DictReceived. DictReceived
 * may swap the message for a payload decrypted with QRPIN, checks the JWT's state and expiry, then
 * requires type oidcresult, a phone and a nonce equal to the constructor's nonce; Disconnect tears
 * the connection down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web;

using MQTTnetServer;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    internal class OIDCReceiver
    {
        // Define the event delegate
        public delegate void ResultDictEventHandler(ref Dictionary<string, object> Dict, ref string topic);

        // Define the event
        public event ResultDictEventHandler ResultDict;


        private SimpleClient _receiveClient;
        /// <summary>
        /// Every client assignment, including null, goes through this setter so the DictReceived
        /// handler is moved from the old client to the new one and never stays attached to a
        /// discarded client.
        /// </summary>
        private SimpleClient receiveClient
        {
            get
            {
                return _receiveClient;
            }
            // Synchronized locks on this instance, so two assignments cannot interleave their
            // unsubscribe and subscribe steps.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // A new delegate is built on each call; removal at the next assignment still works
                // because delegates compare equal by target and method.
                SimpleClient.DictReceivedEventHandler dictReceivedHandlerAllClients = receiveClient_DictReceived;

                // Unsubscribe from events of old client
                if (_receiveClient != null)
                {
                    _receiveClient.DictReceived -= dictReceivedHandlerAllClients;
                }

                _receiveClient = value;

                // Subscribe to events of new client
                if (_receiveClient != null)
                {
                    _receiveClient.DictReceived += dictReceivedHandlerAllClients;
                }
            }

        }

        private string NodeServerAddress = "";
        private string AnswerTopic = "";
        private string State = "";
        private string LastRND = "";
        private string BindingPin = "";
        private string QRPIN = "";
        /// <summary>
        /// _Nonce is kept as LastRND and later compared with the nonce of each result; _State is
        /// compared with the JWT state claim, and an empty _State turns the JWT checks off.
        /// </summary>
        public OIDCReceiver(string _AnswerTopic, string _State, string _Nonce, string _BindingPin, string _QRPIN)
        {
            // Assigning null through the property runs the setter, which only detaches a handler
            // when a client already exists.
            receiveClient = null;
            NodeServerAddress = "";
            AnswerTopic = "";
            State = "";
            LastRND = "";
            BindingPin = "";
            QRPIN = "";
            string tmpUrl = "";
            AnswerTopic = _AnswerTopic;
            State = _State;
            LastRND = _Nonce;
            BindingPin = _BindingPin;
            QRPIN = _QRPIN;
            try
            {
                tmpUrl = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\Selravio\\MQTT\\NodeServerAddress", true, false);
                if (tmpUrl == null)
                {
                    tmpUrl = "";
                }
                if (!(tmpUrl.Contains(":") | tmpUrl.Contains(".")))
                {
                    tmpUrl = "";
                }
                if (tmpUrl == "")
                {
                    tmpUrl = "mqtt.broker.example";
                    // The default is written back so later reads find a usable address.
                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\Selravio\\MQTT\\NodeServerAddress", true, false, tmpUrl);
                    NodeServerAddress = tmpUrl;
                }
                else
                {
                    NodeServerAddress = tmpUrl;
                }
            }
            catch (Exception myException)
            {
            }
            try
            {
                // The client is only created when an address was resolved; if the registry step
                // threw before one was set, NodeServerAddress stays empty and no connection is
                // made.
                if ((receiveClient == null) && (NodeServerAddress.Trim() != ""))
                {
                    // Port 1883 is passed here, and TLS is switched on before the subscriber
                    // starts.
                    receiveClient = new SimpleClient("", "", 1883, false, "localhost", "null");
                    receiveClient.NodeServerAddress = NodeServerAddress;
                    receiveClient.EnableTLS();
                    receiveClient.TheStartupTopic = AnswerTopic;
                    receiveClient.SubscriberStart("ClientSubscriber", false, false);
                    // A short pause lets the subscriber come up before the explicit topic
                    // subscription; a failure of that subscription is ignored.
                    System.Threading.Thread.Sleep(99);

                    try
                    {
                        receiveClient.Subscribe2Topic(AnswerTopic);
                    }
                    catch (Exception myException)
                    {
                    }
                }
            }
            catch (Exception myException)
            {
            }

        }
        /// <summary>
        /// Each step has its own try so a failure in unsubscribing or stopping still lets the later
        /// steps run.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (receiveClient != null)
                {
                    receiveClient.UnsubscribeFromTopic(AnswerTopic);
                }
            }
            catch (Exception myException)
            {
            }
            try
            {
                if (receiveClient != null)
                {
                    System.Threading.Thread.Sleep(99);
                    receiveClient.StopClient();
                }
            }
            catch (Exception myException)
            {
            }

            try
            {
                if (receiveClient != null)
                {
                    // Going through the property detaches the DictReceived handler from the
                    // stopped client.
                    receiveClient = null;
                }
            }
            catch (Exception myException)
            {
            }
        }
        /// <summary>
        /// Bridges the client's event to ResultDict; any exception from checking or from a
        /// ResultDict handler is swallowed here.
        /// </summary>
        private void receiveClient_DictReceived(ref Dictionary<string, object> Dict, ref string topic)
        {
            try
            {
                Dictionary<string, object> tmpResult = DictReceived(ref Dict, ref topic);
                // Raise event
                if ((tmpResult != null) && (tmpResult.Count > 1))
                {
                    var handler = this.ResultDict;
                    if (handler != null)
                    {
                        handler(ref tmpResult, ref topic);
                    }
                }
            }
            catch (Exception myException)
            {
            }
        }
        /// <summary>
        /// Returns the accepted dictionary, or null when a check fails or a required entry is
        /// missing; because Dict is by ref, a decrypted replacement also becomes the caller's
        /// dictionary.
        /// </summary>
        private Dictionary<string, object> DictReceived(ref Dictionary<string, object> Dict, ref string topic)
        {
            string LastException = "";
            Dictionary<string, object> ret = null;
            try
            {
                if (topic == null) topic = "";

                if (Dict != null && Dict.Count > 0)
                {
                    string t = "";
                    string phone = "";
                    string nonce = "";
                    string jwt = "";
                    string encrypted = "";
                    bool stateFailure = false;
                    bool expireFailure = false;
                    bool signatureFailure = false;
                    try
                    {
                        // A message without an "encrypted" key throws here, and the plain
                        // dictionary is then checked as it arrived.
                        encrypted = Conversions.ToString(Dict["encrypted"]);
                        if (encrypted == null) encrypted = "";
                        if (encrypted.Trim() != "")
                        {
                            encrypted = encrypted.Trim();
                            var decrypted4pin = MQTTnetServer.Crypto4Android.Decrypt_2b_64(encrypted, QRPIN);
                            if (decrypted4pin == null) decrypted4pin = "";
                            if (decrypted4pin.Trim() != "")
                            {
                                var decDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, object>>(decrypted4pin);
                                if (decDict != null && decDict.Count > 0)
                                {
                                    // The decrypted dictionary is used only when it parses to at
                                    // least one entry; otherwise the original stays in place.
                                    Dict = decDict;
                                }
                            }
                        }

                    }
                    catch (Exception myException)
                    {
                        LastException = myException.Message;
                    }
                    try
                    {
                        // The JWT checks only run when a state was given to the constructor.
                        if (State != null && State != "")
                        {
                            // A missing "jwt" key throws into the outer catch, which records the
                            // message in the registry, and the three failure flags stay false.
                            jwt = Conversions.ToString(Dict["jwt"]);
                            if (jwt != null && jwt != "")
                            {
                                string valid = "";
                                string payload = "";
                                Dictionary<string, object> header = null;
                                byte[] keyId = null;
                                byte[] nonce5 = null;
                                byte[] sign = null;
                                string jwtkeys = "";
                                byte[] signbyte = null;

                                // signatureFailure is set when ValidateToken returns false; the
                                // ref arguments fill payload, which the state and expiry checks
                                // read next.
                                signatureFailure = !jose.ValidateToken(jwt, ref valid, ref payload, ref header, ref keyId, ref nonce5, ref sign, jwtkeys, ref signbyte);

                                if (payload != null && payload != "")
                                {
                                    try
                                    {
                                        var js = (Newtonsoft.Json.Linq.JToken)Newtonsoft.Json.JsonConvert.DeserializeObject(payload);
                                        string state3 = "";
                                        long exp = 0;
                                        try
                                        {
                                            state3 = (string)js["state"];
                                            if (state3 == null) state3 = "";
                                        }
                                        catch (Exception myException)
                                        {
                                            state3 = "";
                                        }
                                        // An absent or empty state claim does not fail the check;
                                        // only a different non-empty value does, e.g. State "abc"
                                        // against a claim of "abd".
                                        if (state3 != "" && state3 != State)
                                        {
                                            stateFailure = true;
                                        }
                                        try
                                        {
                                            // When "exp" is missing or not a number the cast
                                            // throws, exp stays 0 and no expiry failure is raised.
                                            exp = (long)js["exp"];
                                            try
                                            {
                                                if (exp != 0)
                                                {
                                                    DateTime epochStart = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);

                                                    // Unix timestamp is seconds past epoch
                                                    long nowTime = Convert.ToInt64((DateTime.UtcNow - epochStart).TotalSeconds);

                                                    // nowTime has to be > 0 to ensure that it works
                                                    if (nowTime > 0 && nowTime > exp)
                                                    {
                                                        expireFailure = true;
                                                    }
                                                }

                                            }
                                            catch (Exception myException)
                                            {
                                                if (LastException == "") LastException = myException.Message;
                                            }
                                        }
                                        catch (Exception myException)
                                        {
                                            exp = 0;
                                        }

                                    }
                                    catch (Exception myException)
                                    {
                                        if (LastException == "") LastException = myException.Message;
                                    }

                                }
                            }

                        }
                    }
                    catch (Exception myException)
                    {

                        if (LastException == "") LastException = myException.Message;

                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\Selravio\\logs\\dictreceivedException", true, false, myException.Message);
                    }
                    // Any single failed check rejects the message, and ret stays null.
                    if (!stateFailure && !expireFailure && !signatureFailure)
                    {
                        try
                        {
                            t = Conversions.ToString(Dict["t"]);
                            if (t == null) t = "";
                        }
                        catch (Exception myException)
                        {
                            t = "";
                        }
                        // Only messages whose "t" entry is exactly "oidcresult" are considered
                        // results.
                        if (t == "oidcresult")
                        {
                            try
                            {
                                phone = Conversions.ToString(Dict["phone"]);
                                if (phone == null) phone = "";
                            }
                            catch (Exception myException)
                            {
                                phone = "";
                                if (LastException == "") LastException = myException.Message;
                            }
                            if (phone != "")
                            {
                                try
                                {
                                    nonce = Conversions.ToString(Dict["nonce"]);
                                    if (nonce == null) nonce = "";
                                }
                                catch (Exception myException)
                                {
                                    nonce = "";
                                }
                                // The nonce must equal the one given at construction, so a result
                                // meant for another request is not returned.
                                if (nonce == LastRND)
                                {
                                    try
                                    {
                                        jwt = Conversions.ToString(Dict["jwt"]);
                                        if (jwt == null) jwt = "";
                                        if (jwt != "")
                                        {
                                            // The returned dictionary is the possibly decrypted
                                            // one, and it also needs a non-empty jwt entry,
                                            // whether or not a state was given.
                                            ret = Dict;
                                        }

                                    }
                                    catch (Exception myException)
                                    {
                                        jwt = "";
                                        if (LastException == "") LastException = myException.Message;
                                    }
                                }
                            }
                        }
                    }


                }
            }
            catch (Exception myException)
            {
                // Unexpected errors are written to the registry under the log key and the method
                // returns null.
                PlainHelper.set_RegistryRW_STR("HKLM\\Software\\Selravio\\logs\\dictreceivedException", true, false, myException.Message);
            }
            return ret;
        }
    }
}
