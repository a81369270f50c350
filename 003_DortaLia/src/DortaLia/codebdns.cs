using System;
using System.Net;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using WebSSOLib;

namespace DortaLia
{
    /// <summary>
    /// The machine's name as the licence server knows it, and the pings that tell the server the
    /// product is in use.
    /// </summary>
    [StandardModule]
    internal sealed class codebdns
    {
        public static string GetFQDNFromProperties()
        {
            return PlainHelper.GetFQDN();
        }

        /// <summary>
        /// Sends the throttled usage ping for each key of a stored key list.
        /// </summary>
        public static void SendPing(string licenseCsv)
        {
            foreach (string license in Strings.Split(licenseCsv ?? "", ",", -1, CompareMethod.Binary))
            {
                if (Operators.CompareString(license.Trim(), "", false) != 0)
                    LicenseCheckerHTTP.StartWebPing(license.Trim());
            }
        }

        /// <summary>
        /// Looks the licence server's name up; true when it resolves.
        /// </summary>
        public static bool SendDNSPing()
        {
            try
            {
                return Dns.GetHostAddresses(LicenseApiClient.ServerUri.Host).Length > 0;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            return false;
        }
    }
}
