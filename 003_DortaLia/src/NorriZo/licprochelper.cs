/*
 * Holds three shared static boolean flags, all false at startup, readable and writable anywhere in
 * the assembly.
 */
using Microsoft.VisualBasic;
using System.Web;
using System.Windows.Forms;

namespace NorriZo
{
    internal static class licprochelper
    {
        public static bool RemovekeyLock = false;
        public static bool IsWhitelistLock = false;
        public static bool IsBlacklistLock = false;
    }
}
