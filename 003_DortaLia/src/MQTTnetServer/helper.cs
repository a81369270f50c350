/*
 * Provides static settings read from the registry, hashing helpers, a phone number normalizer and
 * a JSON message builder. The port and default-topic properties read a string value under HKLM
 * through PlainHelper on every access. When that value is missing or empty, they write the default
 * back and return it. The hash helpers return an empty string instead of throwing, and report the
 * first exception message through a ref ErrorStr that is only filled while it is still empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.VisualBasic;
using DortaLia;

namespace MQTTnetServer
{
    internal partial class helper
    {
        public helper()
        {

        }

        /// <summary>
        /// Returns the plain MQTT port, 1883 by default. A stored value that is not a positive
        /// integer is ignored: "0" or "-1" keeps 1883. Text such as "abc", or a number beyond
        /// Int32, makes Convert.ToInt32 throw, and the catch also returns 1883. The registry value
        /// is not rewritten in these cases.
        /// </summary>
        public static int MQTT_port
        {
            get
            {
                Int32 retVal = 1883;
                try
                {
                    string regreadstr = "";

                    regreadstr = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\Selravio\MQTT\MQTT_port", true, false);
                    if (regreadstr is null) regreadstr = "";
                    // Writing the default back makes the setting appear in the registry after the
                    // first read, where it can then be edited.
                    if (regreadstr == "")
                    {
                        regreadstr = 1883.ToString();
                        PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\Selravio\MQTT\MQTT_port", true, false, regreadstr);
                    }

                    if (Convert.ToInt32(regreadstr) > 0)
                    {
                        retVal = Convert.ToInt32(regreadstr);
                    }


                }
                catch (Exception ex)
                {

                }

                return retVal;
            }
        }


        /// <summary>
        /// Follows the same rules as MQTT_port, but for the SSL port, with 2883 as the default.
        /// </summary>
        public static int MQTTSSL_port
        {
            get
            {
                Int32 retVal = 2883;
                try
                {
                    string regreadstr = "";

                    regreadstr = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\Selravio\MQTT\MQTTSSL_port", true, false);
                    if (regreadstr is null) regreadstr = "";
                    if (regreadstr == "")
                    {
                        regreadstr = 2883.ToString();
                        PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\Selravio\MQTT\MQTTSSL_port", true, false, regreadstr);
                    }

                    if (Convert.ToInt32(regreadstr) > 0)
                    {
                        retVal = Convert.ToInt32(regreadstr);
                    }


                }
                catch (Exception ex)
                {

                }

                return retVal;
            }
        }



        /// <summary>
        /// Returns the stored default topic. When none is stored, the four-character text "null" is
        /// written and returned, not a null reference. Unlike the ports, any non-empty text is
        /// accepted as it is.
        /// </summary>
        public static string DefaultTopic
        {
            get
            {
                string defaultTopicStr = "null";

                try
                {
                    string regreadstr = "";

                    regreadstr = PlainHelper.get_RegistryRW_STR(@"HKLM\SOFTWARE\Selravio\MQTT\DefaultTopic", true, false);
                    if (regreadstr is null) regreadstr = "";
                    if (regreadstr == "")
                    {
                        regreadstr = "null";
                        PlainHelper.set_RegistryRW_STR(@"HKLM\SOFTWARE\Selravio\MQTT\DefaultTopic", true, false, regreadstr);
                    }

                    defaultTopicStr = regreadstr;

                }
                catch (Exception ex)
                {

                }

                return defaultTopicStr;
            }
        }


        /// <summary>
        /// Hashes through Hash64 with ReverseOrder set. Because InputString is passed by ref down
        /// to Hash64, the caller's variable comes back with Hash64's fixed suffix appended. Hash64
        /// catches its own exceptions, so this catch only sets ErrorStr if it is still empty.
        /// </summary>
        public static string AndroidHash(ref string InputString, [Optional, DefaultParameterValue("")] ref string ErrorStr)
        {
            string retVal = "";
            
            try
            {
                
                retVal = Hash64(ref InputString, true, ref ErrorStr);

                
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message))
                {
                    if (string.IsNullOrEmpty(ErrorStr))
                    {
                        ErrorStr = ex.Message;
                    }
                }
            }



            return retVal;
        }



        /// <summary>
        /// Removes the characters + - / * ( ) [ ] and spaces, then drops one leading "00" pair. For
        /// example, "+49 (171) 123-45" becomes "4917112345" and "0049 171" becomes "49171", while
        /// "0000" only becomes "00". A null input makes Contains throw, and the catch returns null
        /// unchanged.
        /// </summary>
        public static string PhoneNumberNormalizer(string PhoneNumber)
        {
            string retVal = PhoneNumber;

            try
            {
                if (retVal.Contains("+"))
                {
                    retVal = retVal.Replace("+", "").Trim();
                }

                if (retVal.Contains("-"))
                {
                    retVal = retVal.Replace("-", "").Trim();
                }

                if (retVal.Contains("/"))
                {
                    retVal = retVal.Replace("/", "").Trim();
                }

                if (retVal.Contains("*"))
                {
                    retVal = retVal.Replace("*", "").Trim();
                }

                if (retVal.Contains("("))
                {
                    retVal = retVal.Replace("(", "").Trim();
                }

                if (retVal.Contains(")"))
                {
                    retVal = retVal.Replace(")", "").Trim();
                }

                if (retVal.Contains("["))
                {
                    retVal = retVal.Replace("[", "").Trim();
                }

                if (retVal.Contains("]"))
                {
                    retVal = retVal.Replace("]", "").Trim();
                }

                if (retVal.Contains(" "))
                {
                    retVal = retVal.Replace(" ", "").Trim();
                }

                if (retVal.StartsWith("00"))
                {
                    // Strings.Right with the length minus two keeps everything except the first
                    // two characters.
                    retVal = Strings.Right(retVal, retVal.Length - 2);
                }
            }
            catch (Exception ex)
            {

            }



            return retVal;
        }





        /// <summary>
        /// Trims the input, hashes it with sha256, upper-cases the text and keeps only its last 32
        /// characters when it is longer. The trimmed copy is a local variable, so unlike
        /// AndroidHash the caller's variable is not changed. A null input throws at Trim, which
        /// gives an empty result and stores the message in ErrorStr if that was empty.
        /// </summary>
        public static string PhoneNumberHash(ref string InputString, [Optional, DefaultParameterValue("")] ref string ErrorStr)
        {
            string retVal = "";

            try
            {
                string InStr = InputString.Trim();

                retVal = sha256(ref InStr, false, ref ErrorStr).ToUpper();
                if ((retVal != null) && (retVal != "") && (retVal.Length > 32))
                {
                    retVal = Strings.Right(retVal, 32).ToUpper();
                }
            }
            catch (Exception ex)
            {
                if (!string.IsNullOrEmpty(ex.Message))
                {
                    if (string.IsNullOrEmpty(ErrorStr))
                    {
                        ErrorStr = ex.Message;
                    }
                }
            }



            return retVal;
        }








        /// <summary>
        /// Hashes the UTF-8 bytes of the input with SHA-256 and formats the 32-byte digest through
        /// GetStringFromHash using the ReverseOrder flag. A null input makes GetBytes throw, which
        /// leaves an empty result. The message goes into ErrorStr only if it was empty, so an
        /// earlier error is kept.
        /// </summary>
        internal static string sha256(ref string InputString, [Optional, DefaultParameterValue(false)] bool ReverseOrder, [Optional, DefaultParameterValue("")] ref string ErrorStr)
        {
            string retVal = "";
            try
            {
                var crypt = new System.Security.Cryptography.SHA256Managed();
                byte[] crypto = crypt.ComputeHash(System.Text.Encoding.UTF8.GetBytes(InputString));
                if ((crypto != null) && (crypto.Length > 0))
                {
                    retVal = GetStringFromHash(crypto, ReverseOrder);
                }
            }
            catch (Exception ex)
            {
                var temp = ex.Message;
                if (temp is null) temp = "";
                if ((temp != "") && (ErrorStr == ""))
                {
                    ErrorStr = temp;
                }

            }


            return retVal;
        }







        /// <summary>
        /// Appends a fixed suffix to the input, hashes the ASCII bytes with xxHash64 and formats
        /// the result through GetStringFromHash. Encoding.ASCII replaces each non-ASCII character
        /// with '?' before hashing.
        /// </summary>
        internal static string Hash64(ref string InputString, [Optional, DefaultParameterValue(false)] bool ReverseOrder, [Optional, DefaultParameterValue("")] ref string ErrorStr)
        {
            string retVal = "";
            try
            {
                var hash = System.Security.Cryptography.xxHash64.Create("System.Security.Cryptography.xxHash64");


                // The suffix is written back through the ref parameter, so hashing the same
                // variable twice hashes a longer string the second time.
                InputString = InputString + "MiteTia";
                byte[] InBytes = System.Text.Encoding.ASCII.GetBytes(InputString);

                retVal = GetStringFromHash(hash.ComputeHash(InBytes), ReverseOrder);

            }
            catch (Exception ex)
            {
                var temp = ex.Message;
                if (temp is null) temp = "";
                if ((temp != "") && (ErrorStr == ""))
                {
                    ErrorStr = temp;
                }

            }

            return retVal;
        }



        /// <summary>
        /// Follows the same steps as Hash64 but with xxHash32, including writing the suffix back to
        /// InputString.
        /// </summary>
        internal static string Hash32(ref string InputString, [Optional, DefaultParameterValue(false)] bool ReverseOrder, [Optional, DefaultParameterValue("")] ref string ErrorStr)
        {
            string retVal = "";
            try
            {
                var hash = System.Security.Cryptography.xxHash32.Create("System.Security.Cryptography.xxHash32");


                InputString = InputString + "MiteTia";
                byte[] InBytes = System.Text.Encoding.ASCII.GetBytes(InputString);

                retVal = GetStringFromHash(hash.ComputeHash(InBytes), ReverseOrder);

            }
            catch (Exception ex)
            {
                var temp = ex.Message;
                if (temp is null) temp = "";
                if ((temp != "") && (ErrorStr == ""))
                {
                    ErrorStr = temp;
                }

            }

            return retVal;
        }





        /// <summary>
        /// Returns a JSON object of the message fields, or an empty string when Message or mtype is
        /// null or empty. t holds the lower-cased, trimmed type, m the trimmed message and rnd the
        /// value from GetRandomNumber(1000, 9999) as text. s, o, i and b are added only when the
        /// sender, topic, info text or bitmap is non-empty. For example, BuildMessage("hi") gives t
        /// "sms", m "hi" and s "MiteTia", plus rnd.
        /// </summary>
        public static string BuildMessage(string Message, string sender = "MiteTia", string mtype = "sms", string InfoText = "", string Topic = "", string BitmapB64 = "")
        {
            string retVal = "";

            Int32 rnd = PlainHelper.GetRandomNumber(1000, 9999);

            string rndstr = rnd.ToString();


            // Converting nulls to empty strings lets the checks below, and the Trim and ToLower
            // calls, run without throwing.
            if (mtype is null) mtype = "";
            if (InfoText is null) InfoText = "";
            if (Topic is null) Topic = "";
            if (Message is null) Message = "";
            if (sender is null) sender = "";
            if (BitmapB64 is null) BitmapB64 = "";


            // Emptiness is checked before trimming, so a message made only of whitespace still
            // produces an object with an empty m.
            if ((Message != "") &
                (mtype != ""))
            {                
                Dictionary<string, string> J = new Dictionary<string, string>();
                J.Add("t", (mtype.ToLower().Trim()));
                J.Add("m", (Message.Trim()));
                if (sender != "")
                {
                    J.Add("s", (sender));
                }
                if (Topic != "")
                {
                    J.Add("o", (Topic));
                }
                if (InfoText != "")
                {
                    J.Add("i", (InfoText));
                }
                if (BitmapB64 != "")
                {
                    J.Add("b", (BitmapB64));
                }
                if (rndstr != "")
                {
                    J.Add("rnd", (rndstr));
                }
                // Newtonsoft.Json writes the dictionary as a flat JSON object with the short keys
                // above as property names.
                retVal = Newtonsoft.Json.JsonConvert.SerializeObject(J);
            }
                                

            return retVal;
        }
    }
}
