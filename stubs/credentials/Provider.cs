// Stand-in for the product's credentials component, a program outside the tree that the provider creates
// late-bound by its ProgId "SelravioCredentials.Provider". The accounts it keeps come from the file named by
// the environment variable SELRAVIO_CREDENTIALS, read afresh on every call, one a line:
//   <user>|<token>|<account>|<password>
// No variable or no file means no accounts.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SelravioCredentials
{
    [ProgId("SelravioCredentials.Provider")]
    public class Provider
    {
        /// <summary>"account|password" of the line for this user (any case) and token, else "".</summary>
        public string UserPassword(ref string User, ref string Token)
        {
            string path = Environment.GetEnvironmentVariable("SELRAVIO_CREDENTIALS");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return "";
            foreach (string line in File.ReadAllLines(path))
            {
                string[] fields = line.Split('|');
                if (fields.Length == 4 && string.Equals(fields[0], User, StringComparison.OrdinalIgnoreCase) && fields[1] == Token)
                    return fields[2] + "|" + fields[3];
            }
            return "";
        }
    }
}
