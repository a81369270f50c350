using System.IO;
using System.Security.Cryptography;
using System.Management;

namespace MiroFensario
{
    /// <summary>
    /// Holds the reader state from the last status-change query in a static field shared by all
    /// instances.
    /// </summary>
    class MiniCSP
    {

        public MiniCSP()
        {
            
        }

        /// <summary>
        /// Stores the last answer(FileAccess) from get status change.
        /// </summary>
        /// <remarks>
        /// The main problem in user-mode API for PC/SC is the inability
        /// to know whether the card inserted into the reader or not
        /// unless the user logon, and then he can find the status using
        /// GetStatusChange function.<br/>
        /// To note the power of this function,
        /// getting status change event for user-mode API for PC/SC.
        /// </remarks>
        public static SCARD_READERSTATE[] LastRdrState;

        //---------------------------------------------------------------------
        // Minidriver's supported functions
        //---------------------------------------------------------------------

        /// <summary>
        /// Card Serial Number (fake in this stage)
        /// </summary>
        public static string MiteTiaSerial()
        {
            // Always returns an empty string, so callers get no serial number and must handle an
            // empty value.
            return "";
        }
    }
}
