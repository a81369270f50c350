using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using WebSSOLib;

namespace BrowserLookup
{
    /// <summary>
    /// The browser host's part of the web SSO lookup: one request JSON (argument or standard input)
    /// is answered from the user's vault, and the answer is printed as JSON.
    /// </summary>
    internal static class Program
    {
        public static int Main(string[] args)
        {
            string request = args.Length > 0 ? args[0] : Console.In.ReadToEnd();
            string username = "", password = "", totp = "";
            bool autoSubmit = false;
            bool found = new safe().AskForCredentials(request, ref username, ref password, ref autoSubmit, ref totp);
            Console.WriteLine(JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["found"] = found, ["username"] = username, ["password"] = password, ["totp"] = totp, ["autoSubmit"] = autoSubmit
            }));
            return found ? 0 : 1;
        }
    }
}
