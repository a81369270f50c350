/*
 * Builds a QR code bitmap for an OpenID Connect request. The steps are: read a PIN from the
 * registry, normalize the request parameters, and generate a back-channel topic if none was passed
 * in. The non-blank parameters are then serialized to JSON, encrypted with the binding PIN,
 * wrapped in an outer JSON envelope and rendered as an image. Each stage runs in its own try block
 * whose exceptions are swallowed, so failures show up as a null bitmap rather than as an
 * exception. Because answertopic and BindingPIN are ref parameters, a generated topic and any
 * null-to-empty change are written back to the caller's variables.
 */
using System;
using System.Collections.Generic;
using System.Web;

using MQTTnetServer;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;

namespace DortaLia
{
    internal sealed class oidchelper
    {
        /// <summary>
        /// Reads the configured QR PIN from the registry. When the stored value is null or
        /// whitespace, it writes the literal default back so that later reads find it stored.
        /// </summary>
        public static string QRPin
        {
            get
            {
                string ret = "";
                try
                {
                    ret = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\QRPin", true, false);
                    if (ret == null) ret = "";
                    if (ret.Trim() == "")
                    {
                        ret = "12345";
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\QRPin", true, false, ret);
                    }
                    if (ret.Trim() == "") ret = "12345";
                }
                catch (Exception myException)
                {
                    // If the registry read throws before ret is assigned, ret is still empty here,
                    // so the default is returned instead.
                    if (ret.Trim() == "") ret = "12345";
                }
                return ret;
            }
        }

        public static System.Drawing.Bitmap get_QRCodeBMP(ref string answertopic, ref string BindingPIN, string nonce = "", string code = "", string response_type = "", string state = "", string client_id = "", string redirect_uri = "", string scope = "", string id_token_hint = "", string response_mode = "", string access_token = "")
        {
            System.Drawing.Bitmap ret = null;
            oidcauth helper = null;
            Dictionary<string, string> dict = new Dictionary<string, string>();
            string MessageString = "";
            string LastRND = nonce;
            string QRPINUsed = "";
            try
            {
                // This is read in its own try block, so a failure leaves QRPINUsed empty and the
                // QR code is still built with an empty "qr" field.
                QRPINUsed = oidchelper.QRPin;
            }
            catch (Exception myException)
            {
            }
            try
            {
                if (BindingPIN == null)
                {
                    BindingPIN = "";
                }
                if (LastRND == null)
                {
                    LastRND = "";
                }
                if (response_type == null)
                {
                    response_type = "";
                }
                if (answertopic == null)
                {
                    answertopic = "";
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
                // Only a null scope gets "openid windows". The parameter's default is an empty
                // string, so a call that omits scope keeps it empty, and it is then left out of
                // the dictionary.
                if (scope == null)
                {
                    scope = "openid windows";
                }
                if (id_token_hint == null)
                {
                    id_token_hint = "";
                }
                if (code == null)
                {
                    code = "";
                }

                if (nonce == null)
                {
                    nonce = "";
                }

                if (access_token == null)
                {
                    access_token = "";
                }
                if (response_mode == null)
                {
                    response_mode = "";
                }
                if (LastRND.Trim() == "")
                {
                    LastRND = PlainHelper.GUIDstr.Replace(" ", "").Replace(",", "");
                }
            }
            catch (Exception myException)
            {
            }

            try
            {
                helper = new oidcauth();
            }
            catch (Exception myException)
            {
            }
            try
            {
                if (helper != null)
                {
                    if (answertopic == null) answertopic = "";
                    // A back-channel ID is generated only when the caller supplied no topic. The
                    // context is passed as null. response_type, state, client_id, redirect_uri,
                    // scope and id_token_hint go by ref, so the values added to the dictionary
                    // below are whatever they hold after this call.
                    if (answertopic == "")
                    {
                        System.Web.HttpContext context = null;
                        answertopic = helper.GenerateBackChannelID(ref context, ref response_type, ref state, ref client_id, ref redirect_uri, ref scope, ref id_token_hint);
                    }
                }
            }
            catch (Exception myException)
            {
            }
            try
            {
                if (answertopic == null) answertopic = "";
                // If no topic exists even after generation, nothing is built and the method
                // returns null.
                if (answertopic != "")
                {
                    // Each key except "t" is added only when its value is non-blank. Every key is
                    // distinct, so Dictionary.Add cannot hit a duplicate key here.
                    dict.Add("t", "oidc");
                    if (response_type.Trim() != "") dict.Add("response_type", response_type);
                    if (response_mode.Trim() != "") dict.Add("response_mode", response_mode);
                    if (client_id.Trim() != "") dict.Add("client_id", client_id);
                    if (redirect_uri.Trim() != "") dict.Add("redirect_uri", redirect_uri);
                    if (scope.Trim() != "") dict.Add("scope", scope);
                    if (state.Trim() != "") dict.Add("state", state);
                    // answertopic is non-empty at this point, but a whitespace-only topic such as
                    // " " trims to empty, so "at" is omitted in that case.
                    if (answertopic.Trim() != "") dict.Add("at", answertopic);
                    if (nonce.Trim() != "") dict.Add("nonce", nonce);

                    if (code.Trim() != "") dict.Add("code", code);
                    if (access_token.Trim() != "") dict.Add("access_token", access_token);

                    MessageString = JsonConvert.SerializeObject(dict);
                    if (MessageString == null) MessageString = "";

                    if (MessageString != "")
                    {

                        string tmpQRString = "";
                        string tmpQRStringEncrypted = "";
                        try
                        {
                            // The inner JSON is encrypted with BindingPIN as the key. The envelope
                            // built below carries BindingPIN under "rnd", the registry PIN under
                            // "qr" and the ciphertext under "e".
                            tmpQRStringEncrypted = MQTTnetServer.Crypto4Android.Encrypt_2b_64(MessageString, BindingPIN);
                            if (tmpQRStringEncrypted == null)
                            {
                                tmpQRStringEncrypted = "";
                            }
                            if (tmpQRStringEncrypted != "")
                            {
                                tmpQRString = JsonConvert.SerializeObject(new Dictionary<string, string>
                                    {
                                        {"t", "oidcreq"},
                                        {"rnd", BindingPIN},
                                        {"qr", QRPINUsed },
                                        {"e", tmpQRStringEncrypted}
                                    });
                                if (tmpQRString == null)
                                {
                                    tmpQRString = "";
                                }
                                // MessageString is replaced by the trimmed envelope only when
                                // serialization produced non-blank text.
                                if (tmpQRString.Trim() != "")
                                {
                                    tmpQRString = tmpQRString.Trim();
                                    MessageString = tmpQRString;
                                }
                            }
                            // Whatever MessageString holds at this point is rendered. An exception
                            // from encryption or rendering is swallowed and leaves ret null.
                            ret = MiroFensario.qr.GeneratePicture(MessageString, null, 20);
                        }
                        catch (Exception myException)
                        {
                        }

                    }
                }
            }
            catch (Exception myException)
            {
            }
            // The result is null when helper creation, topic generation, serialization, encryption
            // or rendering failed.
            return ret;
        }
    }
}
