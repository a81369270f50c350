/*
 * Blanks stored registry values for one user or domain key under three device stores: USBStick,
 * CardToken (used by the NFC methods) and Bluetooth. Each Clean method reads each named value
 * under "HKLM\Software\MiteTia\CP\<store>\<userdom>\" and writes an empty string back only when
 * the value holds non-blank text. The CleanAllExcept methods call two of the three store cleaners
 * and leave the third untouched. Every read and write sits in its own try block, and any exception
 * is recorded in and then cleared from the Visual Basic error state, so one failing value never
 * stops the rest.
 */
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Runtime.CompilerServices;
using System.Web;
using DortaLia;

namespace MiroFensario
{
    /// <summary>
    /// StandardModule marks this as a Visual Basic module, so all members are static and are called
    /// as cleaner.X.
    /// </summary>
    [StandardModule]
    internal sealed class cleaner
    {
        /// <summary>
        /// Clears the CardToken and Bluetooth values and leaves the USBStick ones in place.
        /// </summary>
        public static void CleanAllExceptUSBStick(ref string userdom)
        {
            try
            {
                // userdom is passed by ref, so a null argument comes back to the caller as "".
                if (userdom == null) { userdom = ""; }
                // With TextCompare false this is an ordinal comparison, and a nonzero result means
                // userdom is not empty. An empty userdom does nothing, because it would otherwise
                // point the paths straight at the store key.
                if (Operators.CompareString(userdom, "", false) != 0)
                {
                    cleaner.CleanNFC(ref userdom);
                    cleaner.CleanBluetooth(ref userdom);
                }
            }
            catch (Exception ex)
            {
                // The exception is stored in and then cleared from ProjectData, so it is dropped
                // and the caller sees a normal return.
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Clears the USBStick and Bluetooth values and leaves the CardToken ones in place.
        /// </summary>
        public static void CleanAllExceptNFC(ref string userdom)
        {
            try
            {
                if (userdom == null) { userdom = ""; }
                if (Operators.CompareString(userdom, "", false) != 0)
                {
                    cleaner.CleanUSBStick(ref userdom);
                    cleaner.CleanBluetooth(ref userdom);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Clears the USBStick and CardToken values and leaves the Bluetooth ones in place.
        /// </summary>
        public static void CleanAllExceptBluetooth(ref string userdom)
        {
            try
            {
                if (userdom == null) { userdom = ""; }
                if (Operators.CompareString(userdom, "", false) != 0)
                {
                    cleaner.CleanUSBStick(ref userdom);
                    cleaner.CleanNFC(ref userdom);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Exception ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Public, so it can be called on its own. It repeats the null and empty checks because
        /// callers may skip the CleanAllExcept wrappers.
        /// </summary>
        public static void CleanUSBStick(ref string userdom)
        {
            if (userdom == null) { userdom = ""; }
            if (Operators.CompareString(userdom, "", false) != 0)
            {
                try
                {
                    // Example: userdom "X" gives "HKLM\Software\MiteTia\CP\USBStick\X\ts". The
                    // user or domain text is joined in as is, with no escaping.
                    string storedValue = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\ts", true, false);
                    if (storedValue == null) { storedValue = ""; }
                    // A whitespace-only or missing value counts as already clear and is not
                    // written, so existing empty values cause no writes.
                    if (storedValue.Trim() != "")
                    {
                        // The value is overwritten with "" rather than deleted, so the name stays
                        // in the registry with empty content.
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\ts", true, false, "");
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                // Separate try blocks mean a failure on ts still lets Action and TokenPath be
                // cleared.
                try
                {
                    string storedValue = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\Action", true, false);
                    if (storedValue == null) { storedValue = ""; }
                    if (storedValue.Trim() != "")
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\Action", true, false, "");
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    string storedValue = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\TokenPath", true, false);
                    if (storedValue == null) { storedValue = ""; }
                    if (storedValue.Trim() != "")
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\USBStick\\" + userdom + "\\TokenPath", true, false, "");
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Same read-then-blank pattern as CleanUSBStick, applied to the CardToken store with the
        /// ts, Action and serial values.
        /// </summary>
        public static void CleanNFC(ref string userdom)
        {
            if (userdom == null) { userdom = ""; }
            if (Operators.CompareString(userdom, "", false) != 0)
            {
                try
                {
                    string storedValue = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\ts", true, false);
                    if (storedValue == null) { storedValue = ""; }
                    if (storedValue.Trim() != "")
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\ts", true, false, "");
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                // Errors reading or writing Action are ignored, so serial below is still tried.
                try
                {
                    string storedValue = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\Action", true, false);
                    if (storedValue == null) { storedValue = ""; }
                    if (storedValue.Trim() != "")
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\Action", true, false, "");
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    string storedValue = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\serial", true, false);
                    if (storedValue == null) { storedValue = ""; }
                    if (storedValue.Trim() != "")
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\CardToken\\" + userdom + "\\serial", true, false, "");
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }

        /// <summary>
        /// Private, unlike the other two store cleaners, so outside this module Bluetooth values
        /// are cleared only through CleanAllExceptUSBStick or CleanAllExceptNFC.
        /// </summary>
        private static void CleanBluetooth(ref string userdom)
        {
            if (userdom == null) { userdom = ""; }
            if (Operators.CompareString(userdom, "", false) != 0)
            {
                // The Bluetooth store holds five values (ts, Action, devicename, address and
                // service), and each is checked and blanked on its own.
                try
                {
                    string storedValue = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\ts", true, false);
                    if (storedValue == null) { storedValue = ""; }
                    if (storedValue.Trim() != "")
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\ts", true, false, "");
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    string storedValue = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\Action", true, false);
                    if (storedValue == null) { storedValue = ""; }
                    if (storedValue.Trim() != "")
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\Action", true, false, "");
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    // devicename, address and service follow the same rule: they are written only
                    // when they hold non-blank text.
                    string storedValue = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\devicename", true, false);
                    if (storedValue == null) { storedValue = ""; }
                    if (storedValue.Trim() != "")
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\devicename", true, false, "");
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    string storedValue = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\address", true, false);
                    if (storedValue == null) { storedValue = ""; }
                    if (storedValue.Trim() != "")
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\address", true, false, "");
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                // The last value cleared. After it, the method returns without reporting which
                // values were changed or which failed.
                try
                {
                    string storedValue = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\service", true, false);
                    if (storedValue == null) { storedValue = ""; }
                    if (storedValue.Trim() != "")
                    {
                        PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\CP\\Bluetooth\\" + userdom + "\\service", true, false, "");
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    Exception ex2 = ex;
                    ProjectData.ClearProjectError();
                }
            }
        }
    }
}
