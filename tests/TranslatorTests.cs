using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    public class TranslatorTests
    {
        // The translator reads HKLM Wow6432Node, HKLM, then HKCU; the test's value is the HKCU one.
        internal static void SetLanguage(string value)
        {
            foreach (var path in new[] { "Software\\Wow6432Node\\Selravio", "Software\\Selravio" })
                using (var k = Registry.LocalMachine.OpenSubKey(path, true))
                    k?.DeleteValue("language", false);
            using (var k = Registry.CurrentUser.CreateSubKey("Software\\Selravio"))
                k.SetValue("language", value);
        }

        static string Field(translatorlibrary.translator t, string name) =>
            typeof(translatorlibrary.translator).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(t).ToString();

        [Fact]
        public void RegistryLanguageLoadsItsWordList()
        {
            SetLanguage("de");
            var t = new translatorlibrary.translator();
            Assert.Equal("de", Field(t, "LanguageCode"));

            // Loading the list replaces the one held; a word list that can't be read leaves it.
            var dict = typeof(translatorlibrary.translator).GetField("LanguageDict", BindingFlags.Instance | BindingFlags.NonPublic);
            dict.SetValue(t, new Dictionary<string, string> { ["held"] = "held" });
            typeof(translatorlibrary.translator).GetMethod("LoadLanguageFile", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(t, null);
            Assert.Empty((Dictionary<string, string>)dict.GetValue(t));

            string text = "Card not found: \"x\"";
            t.Translate(ref text);
            Assert.Equal("Card not found: \"x\"", text);
            text = "Selravio login";
            t.Translate(ref text);
            Assert.Equal("MiteTia login", text);
        }

        [Fact]
        public void ValueNotTwoLettersKeepsDisplayLanguage()
        {
            SetLanguage("deu");
            var before = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr-FR");
            try
            {
                Assert.Equal("fr", Field(new translatorlibrary.translator(), "LanguageCode"));
            }
            finally { Thread.CurrentThread.CurrentUICulture = before; }
        }
    }
}
