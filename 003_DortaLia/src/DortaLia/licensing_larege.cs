/*
 * Shows a borderless, topmost licence prompt that lets the user enter a key and either accepts it,
 * raising Licensed and closing, or leaves the form open. On load the form passes the text of every
 * control through a translator, calls PlainHelper.CreateSelravioKeys and starts a three-minute
 * timer that closes the form unless the user acts first. Saving a key clears one stored value in
 * HKCU and HKLM, starts an HTTP licence check, blanks the block values when
 * LicenseBlockedInRegistry reports one, and then validates the key locally with LicKey. Nearly
 * every step has its own try block with an empty catch, so a failing step is skipped and the next
 * one still runs.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using WebSSOLib;
namespace DortaLia
{
    [DesignerGenerated()]
    internal partial class licensing_larege : Form
    {
        public licensing_larege()
        {
            // The Load handler is attached before InitializeComponent, but it only runs when the
            // form is shown, so every control exists by then.
            Load += new EventHandler(Licenseing_Load);
            // trans is created on demand by translate, or replaced by a fresh instance in
            // Licenseing_Load.
            trans = null;
            InitializeComponent();
        }

        private translatorlibrary.translator trans;

        /// <summary>
        /// True when a licence block is recorded (a value other than "" or 0 under
        /// Software\Selravio\127.0.0.2 in HKCU or HKLM).
        /// </summary>
        private bool LicenseBlockedInRegistry
        {
            get
            {
                string hkcu = PlainHelper.get_RegistryRW_STR("HKCU\\Software\\Selravio\\127.0.0.2", true, false);
                string hklm = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\Selravio\\127.0.0.2", true, false);
                // The check is case-sensitive. For example, HKCU "" with HKLM "1" gives true,
                // while "0" in both hives gives false.
                return (Operators.CompareString(hkcu, "", false) != 0 && Operators.CompareString(hkcu, "0", false) != 0) || (Operators.CompareString(hklm, "", false) != 0 && Operators.CompareString(hklm, "0", false) != 0);
            }
        }
        public delegate void LicensedEventHandler();
        private LicensedEventHandler LicensedEvent;
        public event LicensedEventHandler Licensed
        {
            add
            {
                // Lock-free add: combine with a snapshot, and CompareExchange stores the result
                // only if the field still holds that snapshot; otherwise the loop retries with the
                // value another thread stored.
                LicensedEventHandler LicensedEventEvent = LicensedEvent;
                LicensedEventHandler LicensedEventEvent_combined;
                do
                {
                    LicensedEventEvent_combined = LicensedEventEvent;
                    LicensedEventHandler LicensedEventEvent_new = (LicensedEventHandler)Delegate.Combine(LicensedEventEvent_combined, value);
                    LicensedEventEvent = Interlocked.CompareExchange(ref LicensedEvent, LicensedEventEvent_new, LicensedEventEvent_combined);
                }
                while (LicensedEventEvent != (object)LicensedEventEvent_combined);
            }

            remove
            {
                LicensedEventHandler LicensedEventEvent = LicensedEvent;
                LicensedEventHandler LicensedEventEvent_combined;
                do
                {
                    LicensedEventEvent_combined = LicensedEventEvent;
                    // Same retry loop as add; removing a handler that is not in the list leaves
                    // the list unchanged.
                    LicensedEventHandler LicensedEventEvent_removed = (LicensedEventHandler)Delegate.Remove(LicensedEventEvent_combined, value);
                    LicensedEventEvent = Interlocked.CompareExchange(ref LicensedEvent, LicensedEventEvent_removed, LicensedEventEvent_combined);
                }
                while (LicensedEventEvent != (object)LicensedEventEvent_combined);
            }
        }

        /// <summary>
        /// Null or whitespace-only strings are left untouched. If the translator cannot be built,
        /// trans stays null, the Translate call then fails inside its own catch, and the string
        /// keeps its original text.
        /// </summary>
        void translate(ref string InputString)
        {
            if (InputString is object)
            {
                if (Operators.CompareString(Strings.Trim(InputString), "", false) != 0)
                {
                    try
                    {
                        if (trans is null)
                        {
                            trans = new translatorlibrary.translator();
                        }
                    }
                    catch (Exception ex)
                    {
                    }

                    try
                    {
                        trans.Translate(ref InputString);
                    }
                    catch (Exception ex)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Walks the control tree depth-first, translating the control's own Text before its
        /// children; an exception on one child does not stop its siblings.
        /// </summary>
        public void EnumerateTranslatableComponents(Control control)
        {
            try
            {
                if (!string.IsNullOrEmpty(control.Text))
                {
                    if (control.Text is object)
                    {
                        if (Operators.CompareString(control.Text, "", false) != 0)
                        {
                            var translateText = control as Control;
                            string translate1 = translateText.Text;
                            translate(ref translate1);
                            translateText.Text = translate1;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
            }

            foreach (Control childControl in control.Controls)
            {
                try
                {
                    EnumerateTranslatableComponents(childControl);
                }
                catch (Exception ex)
                {
                }
            }
        }

        private void SaveKey_Click(object sender, EventArgs e)
        {
            try
            {
                // Both inputs stay disabled while the key is processed and are enabled again at
                // the end of the method, or in the outer catch if something throws.
                SaveKey.Enabled = false;
                newkey.Enabled = false;
                // Only outer spaces are removed here, so the HTTP check gets the key with inner
                // spaces and original case; the local check later uses the upper-cased form with
                // every space removed.
                string newregkey = newkey.Text.Trim();
                if (newregkey is object)
                {
                    if (Operators.CompareString(newregkey, "", false) != 0)
                    {
                        try
                        {
                            // The same value is emptied first in HKCU and then in HKLM, each
                            // independently, before any check runs.
                            PlainHelper.set_RegistryRW_STR("HKCU\\Software\\Selravio\\KNWWC4TU", true, false, "");
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\Selravio\\KNWWC4TU", true, false, "");
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            // Any failure of the HTTP check is ignored, and the local validation
                            // below still runs.
                            LicenseCheckerHTTP.StartLicenseCheck(newregkey);
                        }
                        catch (Exception ex)
                        {
                        }

                        try
                        {
                            // If either hive holds a block, both hives are overwritten with an
                            // empty string.
                            if (LicenseBlockedInRegistry)
                            {
                                try
                                {
                                    PlainHelper.set_RegistryRW_STR("HKCU\\Software\\Selravio\\127.0.0.2", true, true, "");
                                }
                                catch (Exception ex)
                                {
                                }

                                try
                                {
                                    PlainHelper.set_RegistryRW_STR("HKLM\\Software\\Selravio\\127.0.0.2", true, true, "");
                                }
                                catch (Exception ex)
                                {
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                        }

                        var newlic = LicKey.Products.unknown;
                        // The key must pass three local tests in turn: LicenseValid, a positive
                        // user count, and a product equal to SmartLogin.
                        var tlic = new LicKey("LICENSE_KEY_SEED");
                        newregkey = Strings.Replace(newregkey.ToUpper(), " ", "");
                        if (tlic.get_LicenseValid(newregkey))
                        {
                            if (LicKey.get_Licensed_User(newregkey, LicKey.Products.unknown) > 0)
                            {
                                newlic = tlic.get_LicenseProduct(newregkey, false);
                                // A valid key for any other product is not stored, and the form
                                // stays open with the inputs re-enabled.
                                if (newlic == LicKey.Products.SmartLogin)
                                {
                                    LicKey.set_Registry_LicenseCSV(newlic, "", false, newregkey);
                                    try
                                    {
                                        SaveKey.Enabled = true;
                                        newkey.Enabled = true;
                                    }
                                    catch (Exception ex)
                                    {
                                    }

                                    // Licensed is raised before Close, so subscribers run while
                                    // the form is still open; with no subscribers nothing is
                                    // invoked.
                                    LicensedEvent?.Invoke();
                                    try
                                    {
                                        Close();
                                    }
                                    catch (Exception ex)
                                    {
                                    }
                                }
                            }
                        }
                    }
                }

                // Also reached after Close on the success path.
                SaveKey.Enabled = true;
                newkey.Enabled = true;
            }
            catch (Exception ex)
            {
                SaveKey.Enabled = true;
                newkey.Enabled = true;
            }
        }

        private void Licenseing_Load(object sender, EventArgs e)
        {
            try
            {
                // The timer is off during setup so it cannot tick before its interval is set.
                Timer1.Enabled = false;
            }
            catch (Exception ex)
            {
            }

            try
            {
                // Keeps a fixed 96:86 aspect ratio; a height of 80 gives round(89.30) = 89 pixels
                // of width.
                PictureBox1.Width = (int)Math.Round(PictureBox1.Height * (96.0 / 86.0));
            }
            catch (Exception ex)
            {
            }

            try
            {
                // Any translator created earlier is replaced before the controls are translated.
                trans = new translatorlibrary.translator();
                EnumerateTranslatableComponents(this);
            }
            catch (Exception ex)
            {
            }

            try
            {
                PlainHelper.CreateSelravioKeys();
            }
            catch (Exception ex)
            {
            }

            try
            {
                // 180000 ms, after which Timer1_Tick closes the form.
                Timer1.Interval = 3 * 60 * 1000;
                Timer1.Enabled = true;
            }
            catch (Exception ex)
            {
            }
        }

        private void Timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopping the timer before Close prevents another tick; closing this way never
                // raises Licensed.
                Timer1.Enabled = false;
                Close();
            }
            catch (Exception ex)
            {
            }
        }

        private void closewindow_Click(object sender, EventArgs e)
        {
            try
            {
                // Same close path as the timer: stop the timer first, then close without raising
                // Licensed.
                Timer1.Enabled = false;
                Close();
            }
            catch (Exception ex)
            {
            }
        }
    }
}
