/*
 * Translates user-interface strings by looking them up in a per-language JSON dictionary that is
 * embedded as a resource. The constructor first takes the language code from the thread's UI
 * culture, then lets a two-letter "language" value in the registry override it. It loads a
 * dictionary only for the seven codes it lists. Translate escapes control and quote characters
 * into @@n@@ tokens, tries several key variants, restores the tokens in the result, and falls back
 * to the input when nothing usable is found. Each instance has its own code and dictionary, and
 * both are fixed once construction finishes.
 */
using System;
using System.Collections.Generic;

namespace translatorlibrary
{
    /// <summary>
    /// Every failure inside this class is swallowed, so callers never see an exception; the worst
    /// outcome is an untranslated string.
    /// </summary>
    internal class translator
    {
        /// <summary>
        /// Lower-case two-letter code such as "de"; the value "en" makes Translate skip the
        /// dictionary step.
        /// </summary>
        private string LanguageCode;
        /// <summary>
        /// Maps escaped source strings to translated strings; it stays empty for any code without a
        /// resource, which also turns off lookup in Translate.
        /// </summary>
        private Dictionary<string, string> LanguageDict = new Dictionary<string, string>();

        public translator()
        {
            LanguageCode = "";
            LanguageDict = new Dictionary<string, string>();

            // LanguageCode was just set to "", so the second check always runs and the culture
            // code is always taken; if reading the culture throws, "en" is used instead.
            try
            {
                if (LanguageCode == null) LanguageCode = Current_Language();
                if (LanguageCode.Trim() == "") LanguageCode = Current_Language();
            }
            catch (Exception)
            {
                LanguageCode = "en";
            }

            // Runs after the culture step so that a registry value overrides it; a failure here
            // leaves the culture code in place.
            try
            {
                ReadLanguageFromRegistry();
            }
            catch (Exception)
            {
            }

            // Any other code, including "en", leaves the dictionary empty.
            switch (LanguageCode)
            {
                case "de":
                    LoadLanguageFile();
                    break;
                case "it":
                    LoadLanguageFile();
                    break;
                case "es":
                    LoadLanguageFile();
                    break;
                case "fr":
                    LoadLanguageFile();
                    break;
                case "pt":
                    LoadLanguageFile();
                    break;
                case "mt":
                    LoadLanguageFile();
                    break;
                case "nl":
                    LoadLanguageFile();
                    break;
            }
        }

        /// <summary>
        /// Tries three locations in order: the Wow6432Node machine key, the plain machine key, then
        /// the current-user key. It stops at the first one whose "language" value is exactly two
        /// characters long, so "DE" becomes "de". If no location qualifies, LanguageCode is left
        /// unchanged.
        /// </summary>
        private void ReadLanguageFromRegistry()
        {
            string LangCode = "";

            string LocationToTry = "Software\\Selravio";

            for (int I = 1; I <= 3; I++)
            {
                Microsoft.Win32.RegistryKey oReg;
                oReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(LocationToTry);

                switch (I)
                {
                    case 1:
                        LocationToTry = "Software\\Wow6432Node\\Selravio";
                        oReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(LocationToTry);
                        break;
                    case 2:
                        LocationToTry = "Software\\Selravio";
                        oReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(LocationToTry);
                        break;
                    case 3:
                        LocationToTry = "Software\\Selravio";
                        oReg = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(LocationToTry);
                        break;
                }

                try
                {
                    if (oReg != null)
                    {
                        object o;
                        o = oReg.GetValue("language");
                        if (o != null)
                        {
                            try
                            {
                                LangCode = o.ToString();
                                if (LangCode == null) LangCode = "";
                                // Values of any other length, such as "deu", are rejected, so the
                                // next location is tried.
                                if (LangCode.Length != 2) LangCode = "";
                            }
                            catch (Exception)
                            {
                                LangCode = "";
                            }
                        }
                        try
                        {
                            oReg.Close();
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception)
                {
                }

                // LangCode keeps the last value read, so a rejected value is "" here and the loop
                // moves on.
                if (LangCode != null && LangCode != "" && LangCode.Length == 2)
                {
                    LanguageCode = LangCode.ToLower().Trim();
                    return;
                }
            }
        }

        /// <summary>
        /// Loads the embedded JSON for LanguageCode, which is expected to be a flat object of
        /// string keys and string values. A missing resource, or JSON that fails to parse, leaves
        /// the dictionary empty or resets it to empty rather than throwing.
        /// </summary>
        private void LoadLanguageFile()
        {
            string JSON = "";
            try
            {
                switch (LanguageCode)
                {
                    case "de":
                        JSON = translatorlibrary.My.Resources.Resources.de;
                        break;
                    case "it":
                        JSON = translatorlibrary.My.Resources.Resources.it;
                        break;
                    case "es":
                        JSON = translatorlibrary.My.Resources.Resources.es;
                        break;
                    case "fr":
                        JSON = translatorlibrary.My.Resources.Resources.fr;
                        break;
                    case "pt":
                        JSON = translatorlibrary.My.Resources.Resources.pt;
                        break;
                    case "mt":
                        JSON = translatorlibrary.My.Resources.Resources.mt;
                        break;
                    case "nl":
                        JSON = translatorlibrary.My.Resources.Resources.nl;
                        break;
                }

                if (JSON == null) JSON = "";
            }
            catch (Exception)
            {
                JSON = "";
            }

            try
            {
                if (JSON != "")
                {
                    LanguageDict = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(JSON);
                }
            }
            catch (Exception)
            {
                // Resetting keeps LanguageDict non-null, since Translate reads its Count without a
                // null check.
                LanguageDict = new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// Returns the UI culture's two-letter code in lower case, or "en" when that code is empty
        /// or cannot be read.
        /// </summary>
        public static string CurrentLanguage()
        {
            string lang = "";
            try
            {
                lang = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
                if (lang == null) lang = "en";
                if (lang.Trim() == "") lang = "en";
            }
            catch (Exception)
            {
                lang = "en";
            }

            return lang.Trim().ToLower();
        }

        /// <summary>
        /// Same body and result as CurrentLanguage; the constructor calls this one.
        /// </summary>
        public static string Current_Language()
        {
            string lang = "";
            try
            {
                lang = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
                if (lang == null) lang = "en";
                if (lang.Trim() == "") lang = "en";
            }
            catch (Exception)
            {
                lang = "en";
            }

            return lang.Trim().ToLower();
        }

        /// <summary>
        /// Replaces InputString in place with its translation, or leaves it as it was when no entry
        /// fits; the final word replacement below applies in both cases.
        /// </summary>
        public void Translate(ref string InputString)
        {
            string OutPutString = InputString;

            //Translate
            if (LanguageCode != "en")
            {
                // An empty dictionary means no resource was loaded, so no lookup is attempted.
                if (LanguageDict.Count > 0)
                {
                    //Backup output with the input one
                    try
                    {
                        OutPutString = InputString;
                    }
                    catch (Exception)
                    {
                    }

                    //Translation
                    try
                    {
                        string iParam = InputString;
                        string oResultString = "";

                        //Replace few special characters for translation
                        if (iParam != null && iParam != "")
                        {
                            // Keys in the resource files are stored with these tokens, so
                            // "Line1\nLine2" is looked up as "Line1@@10@@Line2". Tab, LF, CR,
                            // double quote and single quote are each escaped.
                            if (iParam.Contains("\t")) iParam = iParam.Replace("\t", "@@9@@"); //Horizontal TAB
                            if (iParam.Contains("\n")) iParam = iParam.Replace("\n", "@@10@@"); //vbLf
                            if (iParam.Contains("\r")) iParam = iParam.Replace("\r", "@@13@@"); //vbCr
                            if (iParam.Contains("\"")) iParam = iParam.Replace("\"", "@@34@@"); //Double Quote
                            if (iParam.Contains("'")) iParam = iParam.Replace("'", "@@39@@"); //Single Quote
                        }

                        //Search in the Dictionary
                        try
                        {
                            // Lookup order is: the exact key, the lower-cased key, then the
                            // trimmed text with one trailing colon removed.
                            if (LanguageDict.ContainsKey(iParam))
                            {
                                oResultString = LanguageDict[iParam];
                            }
                            else
                            {
                                if (LanguageDict.ContainsKey(iParam.ToLower()))
                                {
                                    oResultString = LanguageDict[iParam.ToLower()];
                                }
                                else
                                {
                                    // For "Name: " this gives "Name"; a hit such as "Nome" is
                                    // returned as "Nome:", so trailing spaces are dropped but the
                                    // colon is kept.
                                    string iParam1 = iParam.Trim();
                                    if (iParam1.EndsWith(":")) iParam1 = iParam1.Substring(0, iParam1.Length - 1);

                                    if (LanguageDict.ContainsKey(iParam1))
                                    {
                                        oResultString = LanguageDict[iParam1] + ":";
                                    }
                                    else
                                    {
                                        if (LanguageDict.ContainsKey(iParam1.ToLower()))
                                        {
                                            oResultString = LanguageDict[iParam1.ToLower()] + ":";
                                        }
                                        else
                                        {
                                            // Last try: the dictionary holds the colon form, for
                                            // example "Name:" mapped to "Nome:". The value is used
                                            // only when it also ends in a colon, which is then
                                            // removed; otherwise no result is set.
                                            if (LanguageDict.ContainsKey(iParam1.Trim() + ":"))
                                            {
                                                string iParam2 = LanguageDict[iParam1.Trim() + ":"];
                                                if (iParam2.EndsWith(":"))
                                                {
                                                    iParam2 = iParam2.Substring(0, iParam2.Length - 1);
                                                    oResultString = iParam2;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            if (oResultString == null) oResultString = "";
                        }
                        catch (Exception)
                        {
                            // A null InputString makes ContainsKey throw, which lands here and
                            // leaves the result empty.
                            oResultString = "";
                        }

                        //Revert special characters to original
                        if (oResultString != null && oResultString != "")
                        {
                            if (oResultString.Contains("@@9@@")) oResultString = oResultString.Replace("@@9@@", "\t"); //Horizontal TAB
                            if (oResultString.Contains("@@10@@")) oResultString = oResultString.Replace("@@10@@", "\n"); //vbLf
                            if (oResultString.Contains("@@13@@")) oResultString = oResultString.Replace("@@13@@", "\r"); //vbCr
                            if (oResultString.Contains("@@34@@")) oResultString = oResultString.Replace("@@34@@", "\""); //Double Quote
                            if (oResultString.Contains("@@39@@")) oResultString = oResultString.Replace("@@39@@", "'"); //Single Quote

                            // Tokens are turned back into characters, so translated values may
                            // also contain @@n@@ tokens.
                            OutPutString = oResultString;
                        }
                    }
                    catch (Exception)
                    {
                    }

                    //If nothing transfer
                    try
                    {
                        // An empty or whitespace-only translation counts as a miss, so the caller
                        // gets the original text back.
                        if (OutPutString == null) OutPutString = InputString;
                        if (OutPutString.Trim() == "") OutPutString = InputString;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Runs for every language, including "en" and untranslated strings, and is
            // case-sensitive: "selravio" is left as it is.
            try
            {
                if (OutPutString.Contains("Selravio")) OutPutString = OutPutString.Replace("Selravio", "MiteTia");
            }
            catch (Exception)
            {
            }

            // Because InputString is passed by ref, the caller's variable receives the result; a
            // null input comes back as null, since every step on it throws and is caught.
            InputString = OutPutString;
        }
    }
}
