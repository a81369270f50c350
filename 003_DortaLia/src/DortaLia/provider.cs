/*
 * Exposes a COM-visible object that relays card-reader events and provides helpers that set
 * Windows smart card, USB, fast-user-switching and policy registry values, grant a privilege, open
 * the time settings and record card serials per user. Assigning the mifare property moves the
 * three reader event subscriptions onto the new reader instance, so reader notifications always
 * reach this object's handlers. LoggeNewUserSerial checks the supplied credentials, adds a
 * logoff-action suffix and tries TokenSerialManager first; if that fails it falls back to a
 * comma-separated per-user .user file. Nearly every step has its own try/catch that clears the
 * exception through ProjectData, so a failed step leaves a default value and the later steps still
 * run.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using MiroFensario;

namespace DortaLia
{
    [ComSourceInterfaces("DortaLia.provider+__provider")]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("01e523f7-498d-4aa6-9b7b-b46935369612")]
    [ComVisible(true)]
    [ProgId("DortaLia.provider")]
    [ComClass("01e523f7-498d-4aa6-9b7b-b46935369612", "cafe5c47-2457-48d6-9917-9151f81c11d7", "9cf9c800-26f2-4f87-8a82-61b19ee26fe6")]
    internal partial class provider : provider._provider, iprovider, ISerializable
    {
        #region ClassId
        /// <summary>
        /// Holds the same GUID as the Guid attribute and the first argument of ComClass, so all
        /// three must be changed together.
        /// </summary>
        public const string ClassId = "01e523f7-498d-4aa6-9b7b-b46935369612";
        #endregion

        #region InterfaceId
        /// <summary>
        /// Must equal the second ComClass argument, which is the GUID of the class's COM interface.
        /// </summary>
        public const string InterfaceId = "cafe5c47-2457-48d6-9917-9151f81c11d7";
        #endregion

        #region EventsId
        /// <summary>
        /// Must equal the third ComClass argument, which is the GUID of the COM events interface
        /// named in ComSourceInterfaces.
        /// </summary>
        public const string EventsId = "9cf9c800-26f2-4f87-8a82-61b19ee26fe6";
        #endregion

        private string[] ReaderNames;
        private string[] ReaderSerial;
        /// <summary>
        /// Backing field for the mifare property; assign through the property so the reader event
        /// handlers are moved to the new instance.
        /// </summary>
        private MiteTia_Mifare _mifare;
        /// <summary>
        /// Description of array ConnectedReaders, all connected readers
        /// </summary>
        public MiteTia_Mifare[] ConnectedReaders;
        private bool FormLoading;

        /// <summary>
        /// Backing delegate for NewCardSerialNumber, changed only through the lock-free add and
        /// remove accessors below.
        /// </summary>
        private EventHandler<SerialNumberEventArgs> NewCardSerialNumberEvent;
        public event EventHandler<SerialNumberEventArgs> NewCardSerialNumber
        {
            add
            {
                // Reads the current delegate once, then loops: it builds the combined delegate
                // from that snapshot and swaps it in only if the field still holds the snapshot.
                EventHandler<SerialNumberEventArgs> handler = NewCardSerialNumberEvent;
                EventHandler<SerialNumberEventArgs> handler2;
                do
                {
                    handler2 = handler;
                    EventHandler<SerialNumberEventArgs> value2 = (EventHandler<SerialNumberEventArgs>)Delegate.Combine(handler2, value);
                    // CompareExchange returns the value the field held before the swap. If another
                    // thread subscribed in the meantime, that value differs from handler2, so the
                    // loop retries on the newer delegate and neither subscription is lost.
                    handler = Interlocked.CompareExchange(ref NewCardSerialNumberEvent, value2, handler2);
                }
                while ((object)handler != (object)handler2);
            }
            remove
            {
                // Uses the same compare-and-swap loop as add, so concurrent unsubscribes and
                // subscribes cannot overwrite each other.
                EventHandler<SerialNumberEventArgs> handler = NewCardSerialNumberEvent;
                EventHandler<SerialNumberEventArgs> handler2;
                do
                {
                    handler2 = handler;
                    // Delegate.Remove returns null when the last handler is removed, so an empty
                    // event leaves the field null.
                    EventHandler<SerialNumberEventArgs> value2 = (EventHandler<SerialNumberEventArgs>)Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange(ref NewCardSerialNumberEvent, value2, handler2);
                }
                while ((object)handler != (object)handler2);
            }
        }

        /// <summary>
        /// Backing delegate for CardRemoved, updated with the same retrying compare-and-swap
        /// pattern as NewCardSerialNumber.
        /// </summary>
        private CardRemovedEventHandler CardRemovedEvent;
        public event CardRemovedEventHandler CardRemoved
        {
            add
            {
                CardRemovedEventHandler handler = CardRemovedEvent;
                CardRemovedEventHandler handler2;
                do
                {
                    handler2 = handler;
                    CardRemovedEventHandler value2 = (CardRemovedEventHandler)Delegate.Combine(handler2, value);
                    handler = Interlocked.CompareExchange(ref CardRemovedEvent, value2, handler2);
                }
                while ((object)handler != (object)handler2);
            }
            remove
            {
                CardRemovedEventHandler handler = CardRemovedEvent;
                CardRemovedEventHandler handler2;
                do
                {
                    handler2 = handler;
                    CardRemovedEventHandler value2 = (CardRemovedEventHandler)Delegate.Remove(handler2, value);
                    handler = Interlocked.CompareExchange(ref CardRemovedEvent, value2, handler2);
                }
                while ((object)handler != (object)handler2);
            }
        }

        /// <summary>
        /// NetGetJoinInformation writes the domain or workgroup name into a buffer allocated by the
        /// system and reports the join type through bufferType. lpServer is marshalled as a VB
        /// by-ref string, so it can be passed as an updatable string.
        /// </summary>
        [DllImport("Netapi32.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern iprovider.NET_API_STATUS NetGetJoinInformation([MarshalAs(UnmanagedType.VBByRefStr)] ref string lpServer, ref IntPtr lpNameBuffer, ref iprovider.NETSETUP_JOIN_STATUS bufferType);

        /// <summary>
        /// Releases a buffer that NetGetJoinInformation returned in lpNameBuffer; each buffer it
        /// returns has to be freed exactly once.
        /// </summary>
        [DllImport("Netapi32.dll", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern iprovider.NET_API_STATUS NetApiBufferFree(IntPtr lpBuffer);

        /// <summary>
        /// Wraps _mifare so that swapping readers also swaps the event subscriptions. Assigning
        /// null only detaches the handlers from the old reader.
        /// </summary>
        private MiteTia_Mifare mifare
        {
            get
            {
                return _mifare;
            }
            // Synchronized locks on this instance for the whole setter, so two concurrent
            // assignments cannot leave handlers attached to a reader that is no longer current.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Fresh delegates are built on each set. Removal still works because delegates
                // with the same target and method compare equal.
                MiteTia_Mifare.CardWasInsertedEventHandler handler = new MiteTia_Mifare.CardWasInsertedEventHandler(mifare_CardWasInserted);
                MiteTia_Mifare.CardWasRemovedEventHandler handler2 = new MiteTia_Mifare.CardWasRemovedEventHandler(mifare_CardWasRemoved);
                MiteTia_Mifare.NewSerialNumberEventHandler handler3 = new MiteTia_Mifare.NewSerialNumberEventHandler(mifare_NewSerialNumber);
                // Detaches from the previous reader before replacing it. Without this, the old
                // reader would keep calling this object's handlers and events could fire twice.
                MiteTia_Mifare eMifare = _mifare;
                if (eMifare is object)
                {
                    eMifare.CardWasInserted -= handler;
                    eMifare.CardWasRemoved -= handler2;
                    eMifare.NewSerialNumber -= handler3;
                }
                // The new reader is stored before subscribing, so a handler that runs at once
                // already sees the current mifare.
                _mifare = value;
                eMifare = _mifare;
                if (eMifare is object)
                {
                    eMifare.CardWasInserted += handler;
                    eMifare.CardWasRemoved += handler2;
                    eMifare.NewSerialNumber += handler3;
                }
            }
        }
        /// <summary>
        /// Created lazily by translate on first use and then reused for later calls.
        /// </summary>
        private translatorlibrary.translator trans;

        private const string CacheSubKeyPath = "Software\\MiteTia\\Cache";

        /// <summary>
        /// HandleProcessCorruptedStateExceptions lets the catch blocks below also receive
        /// corrupted-state exceptions, such as access violations from native code, which .NET
        /// Framework would otherwise not pass to managed catch blocks.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public void translate(ref string InputString)
        {
            // A null or whitespace-only InputString is returned untouched, without creating the
            // translator.
            if (InputString is object)
            {
                if (Operators.CompareString(InputString.Trim(), "", false) != 0)
                {
                    // Keeps the caller's text so any failure can restore it. The caller then gets
                    // either the translated string or the original, never a partly changed value.
                    string OriginalString = InputString;
                    try
                    {
                        try
                        {
                            // If construction throws, trans stays null. The next Translate call
                            // then throws a NullReferenceException, which the second catch turns
                            // into a restore of the original text.
                            if (trans is null)
                            {
                                trans = new translatorlibrary.translator();
                            }
                        }
                        catch (Exception CE)
                        {
                            // SetProjectError followed by ClearProjectError records the exception
                            // in the VB Err object and clears it again, so the exception is
                            // swallowed; the same pair appears in every catch in this class.
                            ProjectData.SetProjectError(CE);
                            Exception tException = CE;
                            ProjectData.ClearProjectError();
                        }
                        try
                        {
                            // Translate takes the string by reference and may replace it in place.
                            trans.Translate(ref InputString);
                        }
                        catch (Exception EX)
                        {
                            ProjectData.SetProjectError(EX);
                            Exception tException = EX;
                            // Restores the input after a failed translation, so the caller keeps
                            // its original text.
                            InputString = OriginalString;
                            ProjectData.ClearProjectError();
                        }
                    }
                    catch (Exception TTT)
                    {
                        ProjectData.SetProjectError(TTT);
                        Exception tException = TTT;
                        // Outer safety net that restores the input for any exception the inner
                        // blocks did not catch.
                        InputString = OriginalString;
                        ProjectData.ClearProjectError();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the text from NativeHelperMethods.GetBootTimeSTR, or an empty string if that
        /// call throws, so callers must treat "" as an unknown value.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static string BootTime()
        {
            string returnvalue = "";
            try
            {
                returnvalue = NativeHelperMethods.GetBootTimeSTR();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception tException = ex;
                returnvalue = "";
                ProjectData.ClearProjectError();
            }

            return returnvalue;
        }

        /// <summary>
        /// Disables the smart card credential provider and then sets two ScPnP policy values. Each
        /// step has its own try, so a failure in one does not stop the others.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private void DisableSmartcardPlugAndPlay()
        {
            string tempnumber = "";
            string tempnumber2 = "";
            try
            {
                // Runs first and on its own. If it throws, the registry steps still run.
                CredentialProviderDisabler.DisableSmartCardCredentialProvider();
            }
            catch (Exception EX)
            {
                ProjectData.SetProjectError(EX);
                Exception tException = EX;
                ProjectData.ClearProjectError();
            }

            try
            {
                // A missing or blank DisableSmartCardPlugAndPlay value counts as "0", so the value
                // is then written as "1".
                tempnumber = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\ScPnP\\DisableSmartCardPlugAndPlay", @is_64bit: false, setit: false);
                if (tempnumber is null)
                {
                    tempnumber = "0";
                }

                if (Operators.CompareString(tempnumber.Trim(), "", false) == 0)
                {
                    tempnumber = "0";
                }
            }
            catch (Exception EX)
            {
                ProjectData.SetProjectError(EX);
                Exception tException = EX;
                tempnumber = "0";
                ProjectData.ClearProjectError();
            }

            try
            {
                // A missing or blank EnableScPnP value counts as "1", so the later step writes
                // "0".
                tempnumber2 = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\ScPnP\\EnableScPnP", @is_64bit: false, setit: false);
                if (tempnumber2 is null)
                {
                    tempnumber2 = "1";
                }

                if (Operators.CompareString(tempnumber2.Trim(), "", false) == 0)
                {
                    tempnumber2 = "1";
                }
            }
            catch (Exception EX)
            {
                ProjectData.SetProjectError(EX);
                Exception tException = EX;
                tempnumber = "1";
                ProjectData.ClearProjectError();
            }

            try
            {
                // Writes "1" only when the value differs. Example: "0", a missing value or "2"
                // each lead to a write; an existing "1" is left alone.
                if (Operators.CompareString(tempnumber, "1", false) != 0)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\ScPnP\\DisableSmartCardPlugAndPlay", @is_64bit: false, setit: true, Conversions.ToString(1L));
                }
            }
            catch (Exception EX)
            {
                ProjectData.SetProjectError(EX);
                Exception tException = EX;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Writes "0" unless the value read is already exactly "0". The comparison is on
                // strings, so a value such as " 0" with spaces still leads to a write.
                if (Operators.CompareString(tempnumber2, "0", false) != 0)
                {
                    PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\ScPnP\\EnableScPnP", @is_64bit: false, setit: false, "0");
                }
            }
            catch (Exception EX)
            {
                ProjectData.SetProjectError(EX);
                Exception tException = EX;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Returns true only when the AutoUpdateADToken setting is "1", IdentityToken equals the
        /// fixed string below and TokenEdit.UpdatePasswordInADSofttoken itself returns true. Every
        /// other path, including any exception, returns false.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static bool UpdatePassword_InADSofttoken(string User, string password, string IdentityToken)
        {
            try
            {
                string AutoUpdateADToken = "";
                try
                {
                    // Reads the setting from the 64-bit registry view. Any value other than "1" or
                    // "0", including a missing one, is rewritten to "0". Example: a stored "yes"
                    // becomes "0" and the method returns false.
                    AutoUpdateADToken = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\AutoUpdateADToken", @is_64bit: true, setit: false);
                    if (AutoUpdateADToken is null)
                    {
                        AutoUpdateADToken = "";
                    }

                    // Uses the non-short-circuit &, so both comparisons always run. This is
                    // harmless because AutoUpdateADToken was already made non-null.
                    if (Operators.CompareString(AutoUpdateADToken, "1", false) != 0 & Operators.CompareString(AutoUpdateADToken, "0", false) != 0)
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\Config\\AutoUpdateADToken", @is_64bit: true, setit: true, Conversions.ToString(0L));
                        AutoUpdateADToken = "0";
                    }
                }
                catch (Exception EX)
                {
                    ProjectData.SetProjectError(EX);
                    Exception tException = EX;
                    // A failed read or write counts as "0", so no update is attempted.
                    AutoUpdateADToken = "0";
                    ProjectData.ClearProjectError();
                }

                if (Operators.CompareString(AutoUpdateADToken, "1", false) == 0)
                {
                    // The update is attempted only when the caller passes exactly this string,
                    // compared case-sensitively.
                    if (Operators.CompareString(IdentityToken, "IDENTITY_TOKEN_PLACEHOLDER", false) == 0)
                    {
                        return TokenEdit.UpdatePasswordInADSofttoken(User, password);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception TTT)
            {
                ProjectData.SetProjectError(TTT);
                Exception tException = TTT;
                ProjectData.ClearProjectError();
            }

            // Reached only when the outer catch swallowed an exception.
            return false;
        }

        /// <summary>
        /// Static version of the first ScPnP step of DisableSmartcardPlugAndPlay: it sets
        /// DisableSmartCardPlugAndPlay to "1" and does not touch EnableScPnP or the credential
        /// provider.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static void Disable_SmartcardPlugAndPlay()
        {
            try
            {
                string tempnumber = "";
                try
                {
                    tempnumber = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\ScPnP\\DisableSmartCardPlugAndPlay", @is_64bit: false, setit: false);
                    if (tempnumber is null)
                    {
                        tempnumber = "0";
                    }

                    if (Operators.CompareString(tempnumber.Trim(), "", false) == 0)
                    {
                        tempnumber = "0";
                    }
                }
                catch (Exception EX)
                {
                    ProjectData.SetProjectError(EX);
                    Exception tException = EX;
                    tempnumber = "0";
                    ProjectData.ClearProjectError();
                }

                try
                {
                    // A missing or blank value was turned into "0" above, so it always leads to
                    // writing "1".
                    if (Operators.CompareString(tempnumber, "1", false) != 0)
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Policies\\Microsoft\\Windows\\ScPnP\\DisableSmartCardPlugAndPlay", @is_64bit: false, setit: true, Conversions.ToString(1L));
                    }
                }
                catch (Exception EX)
                {
                    ProjectData.SetProjectError(EX);
                    Exception tException = EX;
                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception TTT)
            {
                ProjectData.SetProjectError(TTT);
                Exception tException = TTT;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Makes sure the USB service's DisableSelectiveSuspend value is "1". The value is written
        /// on every call where it differs.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static void DisableSelectiveUSBSuspend()
        {
            try
            {
                string tempnumber = "";
                try
                {
                    // A missing, blank or unreadable value becomes "", which does not equal "1"
                    // and therefore leads to a write.
                    tempnumber = PlainHelper.get_RegistryRW_STR("HKLM\\SYSTEM\\CurrentControlSet\\Services\\USB\\DisableSelectiveSuspend", @is_64bit: false, setit: false);
                    if (tempnumber is null)
                    {
                        tempnumber = "";
                    }

                    if (Operators.CompareString(tempnumber.Trim(), "", false) == 0)
                    {
                        tempnumber = "";
                    }
                }
                catch (Exception EX)
                {
                    ProjectData.SetProjectError(EX);
                    Exception tException = EX;
                    tempnumber = "";
                    ProjectData.ClearProjectError();
                }

                try
                {
                    // The string comparison is exact, so "01" or " 1" is also rewritten to "1".
                    if (Operators.CompareString(tempnumber, "1", false) != 0)
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\SYSTEM\\CurrentControlSet\\Services\\USB\\DisableSelectiveSuspend", @is_64bit: false, setit: true, Conversions.ToString(1L));
                    }
                }
                catch (Exception EX)
                {
                    ProjectData.SetProjectError(EX);
                    Exception tException = EX;
                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception TTT)
            {
                ProjectData.SetProjectError(TTT);
                Exception tException = TTT;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Sets ReaderWaitTime under the Cryptography SmartCard key to uint.MaxValue (4294967295),
        /// written as a string.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static void ReaderWaitTime()
        {
            try
            {
                string tempnumber = "";
                try
                {
                    tempnumber = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\Cryptography\\SmartCard\\ReaderWaitTime", @is_64bit: false, setit: false);
                    if (tempnumber is null)
                    {
                        tempnumber = "";
                    }

                    if (Operators.CompareString(tempnumber.Trim(), "", false) == 0)
                    {
                        tempnumber = "";
                    }
                }
                catch (Exception EX)
                {
                    ProjectData.SetProjectError(EX);
                    Exception tException = EX;
                    tempnumber = "";
                    ProjectData.ClearProjectError();
                }

                try
                {
                    // Compares the stored text with "4294967295". Any other text, including a
                    // missing value, leads to a rewrite.
                    if (Operators.CompareString(tempnumber, uint.MaxValue.ToString(), false) != 0)
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\Cryptography\\SmartCard\\ReaderWaitTime", @is_64bit: false, setit: true, Conversions.ToString(uint.MaxValue));
                    }
                }
                catch (Exception EX)
                {
                    ProjectData.SetProjectError(EX);
                    Exception tException = EX;
                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception TTT)
            {
                ProjectData.SetProjectError(TTT);
                Exception tException = TTT;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Makes sure the HideFastUserSwitching policy value is "0". Any other content, including a
        /// missing value, is rewritten.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private static void EnableFastUserSwitching()
        {
            try
            {
                string tempnumber = "";
                try
                {
                    tempnumber = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System\\HideFastUserSwitching", @is_64bit: false, setit: false);
                    if (tempnumber is null)
                    {
                        tempnumber = "";
                    }

                    if (Operators.CompareString(tempnumber.Trim(), "", false) == 0)
                    {
                        tempnumber = "";
                    }
                }
                catch (Exception EX)
                {
                    ProjectData.SetProjectError(EX);
                    Exception tException = EX;
                    tempnumber = "";
                    ProjectData.ClearProjectError();
                }

                try
                {
                    // A missing or blank value becomes "", which differs from "0" and so leads to
                    // a write.
                    if (Operators.CompareString(tempnumber, "0", false) != 0)
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System\\HideFastUserSwitching", @is_64bit: false, setit: false, Conversions.ToString(0L));
                    }
                }
                catch (Exception EX)
                {
                    ProjectData.SetProjectError(EX);
                    Exception tException = EX;
                    ProjectData.ClearProjectError();
                }
            }
            catch (Exception TTT)
            {
                ProjectData.SetProjectError(TTT);
                Exception tException = TTT;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Enables SeSecurityPrivilege for the current process and then calls
        /// GrantTimePrivilege.GrantSystemSetTimePrivilege. The second call runs even if the first
        /// one throws.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void GrantSystemSetTimePrivilege()
        {
            try
            {
                // PrivilegeEnabler is called with this privilege name as a string, so the name
                // must match the Windows privilege constant exactly.
                PrivilegeEnabler.EnablePrivilege("SeSecurityPrivilege");
            }
            catch (Exception EX)
            {
                ProjectData.SetProjectError(EX);
                Exception tException = EX;
                ProjectData.ClearProjectError();
            }

            try
            {
                GrantTimePrivilege.GrantSystemSetTimePrivilege();
            }
            catch (Exception TTT)
            {
                ProjectData.SetProjectError(TTT);
                Exception tException = TTT;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Starts the time control panel through ProcessLauncher. A failure to start it is
        /// swallowed, so callers get no error.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void LaunchTimeCPL()
        {
            try
            {
                ProcessLauncher.LaunchTimeCPL();
            }
            catch (Exception TTT)
            {
                ProjectData.SetProjectError(TTT);
                Exception tException = TTT;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Stores a card serial for a user once the credentials check passes. It first tries
        /// TokenSerialManager, when ADAutoSync allows it; if that is skipped or fails, it adds the
        /// serial to the file &lt;dataFolder&gt;\newuser\&lt;user&gt;.user. Failures are swallowed
        /// and nothing is returned.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void LoggeNewUserSerial(string User, string serial, string password)
        {
            try
            {
                // Null arguments become "", so the string calls below never see null.
                if (User is null)
                {
                    User = "";
                }

                if (serial is null)
                {
                    serial = "";
                }

                if (password is null)
                {
                    password = "";
                }

                // Runs only when User is not blank and serial is not empty. Serial is not trimmed
                // here, so a serial of a single space still passes.
                if (Operators.CompareString(User.Trim(), "", false) != 0 & Operators.CompareString(serial, "", false) != 0)
                {
                    string tempnumber = "";
                    string tempnumber2 = "";
                    string smartdb = "";
                    bool IsAllow = false;
                    // A folder value counts only if it contains a backslash. Anything else, such
                    // as a bare name, is cleared to "".
                    tempnumber = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\DataFolder", @is_64bit: true, setit: false);
                    if (tempnumber is null)
                    {
                        tempnumber = "";
                    }

                    if (!tempnumber.Contains("\\"))
                    {
                        tempnumber = "";
                    }

                    tempnumber2 = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\RemoteDataFolder", @is_64bit: true, setit: false);
                    if (tempnumber2 is null)
                    {
                        tempnumber2 = "";
                    }

                    if (!tempnumber2.Contains("\\"))
                    {
                        tempnumber2 = "";
                    }

                    // RemoteDataFolder is checked second, so it wins when both values hold a path.
                    if (tempnumber.Contains("\\"))
                    {
                        smartdb = tempnumber;
                    } 

                    if (tempnumber2.Contains("\\"))
                    {
                        smartdb = tempnumber2;
                    }

                    // If neither value held a path, smartdb is "". CreateDirectory("") then
                    // throws, the exception is swallowed and the later steps build paths from
                    // "\newuser\".
                    try
                    {
                        if (!Directory.Exists(smartdb))
                        {
                            Directory.CreateDirectory(smartdb);
                        }
                    }
                    catch (Exception EX)
                    {
                        ProjectData.SetProjectError(EX);
                        Exception tException = EX;
                        ProjectData.ClearProjectError();
                    }

                    try
                    {
                        // Adds a trailing separator so "C:\Data" and "C:\Data\" both lead to
                        // "C:\Data\newuser\".
                        if (!smartdb.EndsWith("\\"))
                        {
                            smartdb = smartdb + "\\";
                        }

                        smartdb = smartdb + "newuser\\";
                        try
                        {
                            if (!Directory.Exists(smartdb))
                            {
                                Directory.CreateDirectory(smartdb);
                            }
                        }
                        catch (Exception EX)
                        {
                            ProjectData.SetProjectError(EX);
                            Exception tException = EX;
                            ProjectData.ClearProjectError();
                        }

                        string domain = "";
                        if (User.Contains("\\"))
                        {
                            domain = Strings.Split(User, "\\")[0];
                            User = Strings.Split(User, "\\")[1];
                        }

                        // Runs after the backslash split, so "CORP\alice@x" ends up as user
                        // "alice" with domain "x".
                        if (User.Contains("@"))
                        {
                            domain = Strings.Split(User, "@")[1];
                            User = Strings.Split(User, "@")[0];
                        }

                        if (domain is null)
                        {
                            domain = ".";
                        }

                        // An empty domain becomes ".", which means the local machine.
                        if (Operators.CompareString(domain.Trim(), "", false) == 0)
                        {
                            domain = ".";
                        }

                        try
                        {
                            // A domain equal to this computer's name, ignoring case, is also
                            // turned into ".", so "PC01\bob" on PC01 is checked as a local
                            // account.
                            string compname = Environment.MachineName;
                            if (compname is object)
                            {
                                if (Operators.CompareString(compname.ToLower().Trim(), domain.ToLower().Trim(), false) == 0)
                                {
                                    domain = ".";
                                }
                            }
                        }
                        catch (Exception PE)
                        {
                            ProjectData.SetProjectError(PE);
                            Exception tException = PE;
                            ProjectData.ClearProjectError();
                        }

                        try
                        {
                            // IsAllow stays false if validation throws, and nothing is stored
                            // after that.
                            IsAllow = AuthHelper.ValidateUser(User.Trim(), password, domain.Trim());
                        }
                        catch (Exception EX)
                        {
                            ProjectData.SetProjectError(EX);
                            Exception tException = EX;
                            ProjectData.ClearProjectError();
                        }

                        // Records whether TokenSerialManager took the serial. When it stays false,
                        // the file fallback below is used.
                        bool IsADDone = false;
                        try
                        {
                            if (IsAllow)
                            {
                                // The logoff action is the larger of the card-token and general
                                // settings, each limited to "0", "1" or "2". Anything else counts
                                // as "0".
                                string logoffActionID = "0";
                                string logoffActionID_Card = "0";
                                string logoffActionID_Token = "0";
                                try
                                {
                                    logoffActionID_Card = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\CardToken\\LogoffAction", @is_64bit: true, setit: false);
                                    if (logoffActionID_Card is null)
                                    {
                                        logoffActionID_Card = "";
                                    }

                                    if (Operators.CompareString(logoffActionID_Card.Trim(), "0", false) != 0 & Operators.CompareString(logoffActionID_Card.Trim(), "1", false) != 0 & Operators.CompareString(logoffActionID_Card.Trim(), "2", false) != 0)
                                    {
                                        logoffActionID_Card = "0";
                                    }
                                }
                                catch (Exception EX)
                                {
                                    ProjectData.SetProjectError(EX);
                                    Exception tException = EX;
                                    logoffActionID_Card = "0";
                                    ProjectData.ClearProjectError();
                                }

                                try
                                {
                                    logoffActionID_Token = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\MiteTia\\CP\\LogoffAction", @is_64bit: true, setit: false);
                                    if (logoffActionID_Token is null)
                                    {
                                        logoffActionID_Token = "";
                                    }

                                    if (Operators.CompareString(logoffActionID_Token.Trim(), "0", false) != 0 & Operators.CompareString(logoffActionID_Token.Trim(), "1", false) != 0 & Operators.CompareString(logoffActionID_Token.Trim(), "2", false) != 0)
                                    {
                                        logoffActionID_Token = "0";
                                    }
                                }
                                catch (Exception EX)
                                {
                                    ProjectData.SetProjectError(EX);
                                    Exception tException = EX;
                                    logoffActionID_Token = "0";
                                    ProjectData.ClearProjectError();
                                }

                                try
                                {
                                    // The comparison is numeric. Example: card "2" and token "1"
                                    // give "2"; both "0" give "0".
                                    if (Conversions.ToInteger(logoffActionID_Card) > Conversions.ToInteger(logoffActionID))
                                    {
                                        logoffActionID = logoffActionID_Card;
                                    }
                                }
                                catch (Exception EX)
                                {
                                    ProjectData.SetProjectError(EX);
                                    Exception tException = EX;
                                    ProjectData.ClearProjectError();
                                }

                                try
                                {
                                    if (Conversions.ToInteger(logoffActionID_Token) > Conversions.ToInteger(logoffActionID))
                                    {
                                        logoffActionID = logoffActionID_Token;
                                    }
                                }
                                catch (Exception EX)
                                {
                                    ProjectData.SetProjectError(EX);
                                    Exception tException = EX;
                                    ProjectData.ClearProjectError();
                                }

                                // A "0" result becomes "", so no suffix is added.
                                if (Operators.CompareString(logoffActionID, "0", false) == 0)
                                {
                                    logoffActionID = "";
                                }

                                // "1" or "2" becomes a suffix such as "_2" on the serial. Example:
                                // serial "ABC" with action 2 is stored as "ABC_2".
                                if (Operators.CompareString(logoffActionID.Trim(), "1", false) == 0 | Operators.CompareString(logoffActionID.Trim(), "2", false) == 0)
                                {
                                    logoffActionID = "_" + logoffActionID.Trim();
                                }
                                else
                                {
                                    logoffActionID = "";
                                }

                                // When ADAutoSync returns false, TokenSerialManager is skipped and
                                // the serial goes straight to the file fallback.
                                if (!ADAutoSync())
                                {
                                    IsADDone = false;
                                }
                                else
                                {
                                    // The serial passed here carries the logoff suffix. The file
                                    // fallback stores only the plain trimmed serial.
                                    IsADDone = TokenSerialManager.StoreSerialForUser(User.Trim(), serial + logoffActionID, User.Trim(), domain.Trim(), password);
                                    if (IsADDone)
                                    {
                                        try
                                        {
                                            // After a successful store, an existing local .user
                                            // file is deleted, so the serial is held in one place
                                            // only.
                                            if (File.Exists(smartdb + User + ".user"))
                                            {
                                                File.Delete(smartdb + User + ".user");
                                            }
                                        }
                                        catch (Exception EX)
                                        {
                                            ProjectData.SetProjectError(EX);
                                            Exception tException = EX;
                                            ProjectData.ClearProjectError();
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception EX)
                        {
                            ProjectData.SetProjectError(EX);
                            Exception tException = EX;
                            IsADDone = false;
                            ProjectData.ClearProjectError();
                        }

                        // The file fallback runs only for validated credentials when
                        // TokenSerialManager was skipped or did not succeed.
                        if (IsAllow & !IsADDone)
                        {
                            string filecontent = "";
                            try
                            {
                                if (File.Exists(smartdb + User + ".user"))
                                {
                                    filecontent = File.ReadAllText(smartdb + User + ".user");
                                }
                            }
                            catch (Exception EX)
                            {
                                ProjectData.SetProjectError(EX);
                                Exception tException = EX;
                                ProjectData.ClearProjectError();
                            }

                            bool FilecontentChanged = false;
                            // The file holds serials separated by commas. An empty or missing file
                            // starts with just this serial.
                            if (Operators.CompareString(filecontent.Trim(), "", false) == 0)
                            {
                                filecontent = serial.Trim();
                                FilecontentChanged = true;
                            }
                            else if (!filecontent.ToLower().Contains(serial.ToLower().Trim()))
                            {
                                // Matching is a case-insensitive substring check. Example: "A1,B2"
                                // plus "c3" becomes "A1,B2,c3", while "b2" or "B" counts as
                                // already present and leaves the file unchanged.
                                filecontent = filecontent + "," + serial.Trim();
                                FilecontentChanged = true;
                            }

                            // The file is rewritten only when its content changed, so repeated
                            // registrations of the same serial do not touch it.
                            if (FilecontentChanged)
                            {
                                try
                                {
                                    // The old file is deleted before writing, so WriteAllText
                                    // creates a new file rather than overwriting the existing one.
                                    if (File.Exists(smartdb + User + ".user"))
                                    {
                                        File.Delete(smartdb + User + ".user");
                                    }
                                }
                                catch (Exception EX)
                                {
                                    ProjectData.SetProjectError(EX);
                                    Exception tException = EX;
                                    ProjectData.ClearProjectError();
                                }

                                try
                                {
                                    File.WriteAllText(smartdb + User + ".user", filecontent);
                                    try
                                    {
                                        // Both calls below get the path of the new file. Each has
                                        // its own try, so a failure in HardenFile does not stop
                                        // AddUserPermission.
                                        HardenFile(smartdb + User + ".user");
                                    }
                                    catch (Exception EX)
                                    {
                                        ProjectData.SetProjectError(EX);
                                        Exception tException = EX;
                                        ProjectData.ClearProjectError();
                                    }

                                    try
                                    {
                                        // Passes the split user and domain. For local accounts the
                                        // domain is ".".
                                        AddUserPermission(smartdb + User + ".user", User, domain);
                                    }
                                    catch (Exception EX)
                                    {
                                        ProjectData.SetProjectError(EX);
                                        Exception tException = EX;
                                        ProjectData.ClearProjectError();
                                    }
                                }
                                catch (Exception EX)
                                {
                                    ProjectData.SetProjectError(EX);
                                    Exception tException = EX;
                                    ProjectData.ClearProjectError();
                                }
                            }
                        }
                    }
                    catch (Exception EX)
                    {
                        ProjectData.SetProjectError(EX);
                        Exception tException = EX;
                        ProjectData.ClearProjectError();
                    }
                }
            }
            catch (Exception TTT)
            {
                ProjectData.SetProjectError(TTT);
                Exception tException = TTT;
                ProjectData.ClearProjectError();
            }
        }
    }
}
