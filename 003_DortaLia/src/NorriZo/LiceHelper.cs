/*
 * Holds process-wide static state in a module-style class: a key count, strings for keys,
 * broadcasts, lookup hosts and results, a VisualBasic Collection of results, flags each paired
 * with a lock object, and private location, name and path strings. Nested classes carry
 * per-instance fields, and one has a handler that clears the VisualBasic Err object.
 */
using System;
using System.Security.Cryptography;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace NorriZo
{
    [Serializable()]
    [StandardModule]
    internal sealed class LiceHelper
    {
        public static int LastLicenseKyesCSVCount = 0;
        public static string lastBroadCastInfo = "";
        public static string LastLicenseKeysCSV = "";
        public static string LastDNSLookupHost = "";
        public static string LastDNSLookupResult = "";
        public static bool LastDNSKeyResult = false;
        public static string LastDNSKeyTested = "";
        public static Microsoft.VisualBasic.Collection DNSResults = new Microsoft.VisualBasic.Collection();
        private static bool DNSLookupLock1 = false;
        private static object DNSLookupSyn1 = new object();
        private static bool DNSLookupLock = false;
        private static object DNSLookupSyn = new object();
        public static bool UseFIPSAlgo = true;
        private static string _location = "";
        private static string _appName = "";
        private static string _appPath = "";
        private class BroadcastThreads
        {
            private string _BroadCast_Info;
            /// <summary>
            /// Its signature fits UnhandledExceptionEventHandler; it only resets Err state, and
            /// handling that event does not keep the process alive.
            /// </summary>
            public void MyHandler(object sender, UnhandledExceptionEventArgs args)
            {
                Information.Err().Clear();
            }
        }
        private class HelperThreads
        {
            private string _TargetDomain;
            private string _TargetHost;
            private bool CallDNSLock;
            private object CallDNSSyn;
        }
    }
}
