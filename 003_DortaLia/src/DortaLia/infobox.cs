using System;
using System.Collections.Generic;
using System.Drawing;

using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web;
using System.Windows.Forms;
using Microsoft.VisualBasic.CompilerServices;
using MQTTnetServer;
using Newtonsoft.Json;
using WWPassWrapper;

namespace DortaLia
{
    /// <summary>
    /// One instance owns one popup, at most one WWPass session and at most one OIDC receiver at a
    /// time. Replacing any of them goes through the properties below, which move the event
    /// subscriptions to the new object.
    /// </summary>
    internal class infobox
    {

        [AccessedThroughProperty("WWPass")]
        private wwpass _WWPass;

        [AccessedThroughProperty("infopopup")]
        private InfoForm _infopopup;

        [AccessedThroughProperty("receiver")]
        private OIDCReceiver _receiver;

        [AccessedThroughProperty("tokenprovider")]
        private provider _tokenprovider;

        /// <summary>
        /// Stored only by the second constructor, which also hands the same value to the popup.
        /// </summary>
        private ulong _MyupAdviseContext;
        private string _Username;

        [AccessedThroughProperty("MyOIDC")]
        private oidcauth _MyOIDC;

        /// <summary>
        /// Back-channel topic from GenerateBackChannelID, or a fresh GUID string when that call
        /// fails or returns nothing. It is passed into the QR code and used as the receiver's
        /// topic, so the phone's answer arrives on the same channel the QR advertised.
        /// </summary>
        private string answertopic;

        /// <summary>
        /// Copy of answertopic taken when a receiver is created.
        /// </summary>
        private string channel;

        /// <summary>
        /// nonce and state hold the same GUID-derived value, which is regenerated on every
        /// LoadQR_openid call and handed to both the QR code and the receiver.
        /// </summary>
        private string nonce;
        private string state;
        /// <summary>
        /// Local folder of .oidc token files. After the constructor it is either an existing path
        /// containing a backslash or whatever the provider's GetOIDCFolder returns.
        /// </summary>
        private string TokenFolder;
        /// <summary>
        /// Starts empty and is filled lazily from PlainHelper.RemoteMiteTiaDataFolder the first
        /// time a remote copy is tried. From then on it keeps a trailing backslash.
        /// </summary>
        private string RemoteTokenFolder;
        /// <summary>
        /// Folder of WWPass .bin files. WWPass_Credentials joins it to the puid by plain string
        /// concatenation, for example folder + "abc" + ".bin".
        /// </summary>
        private string TokenFolderWWP;
        /// <summary>
        /// Cache for HasToken. It holds "" before the first scan, then "0" (no token found) or "1"
        /// (token found). Any other value is reset to "" on the next read.
        /// </summary>
        private string HasTokenCache;
        /// <summary>
        /// Backing delegate for the NewCredentials event. Raisers copy it into a local first, so a
        /// concurrent remove cannot null it between the check and the call.
        /// </summary>
        private EventHandler<NewCredentialsEventArgs> NewCredentialsEvent;
        /// <summary>
        /// PIN shown with the OIDC QR code and given to the receiver. It is refreshed from
        /// oidchelper.QRPin on each LoadQR_openid call.
        /// </summary>
        private string QR_PIN;
        /// <summary>
        /// Set by HasToken when WWPass .bin files or WWPass Kerberos are available. LoadQR uses it
        /// to pick LoadQR_WWP over LoadQR_openid.
        /// </summary>
        private bool UseWWP;

        /// <summary>
        /// When true, WWPass_Credentials skips the .bin lookup and decryption entirely, so no
        /// credentials are raised from that path.
        /// </summary>
        private bool UseWWKerberos;

        private wwpass WWPass
        {
            get
            {
                return _WWPass;
            }

            // Synchronized locks the instance, so two threads swapping sessions cannot leave
            // handlers attached to a discarded object.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                // Delegates to the same instance method compare equal, so these freshly built
                // delegates still remove the subscriptions added by an earlier set.
                wwpass.QRCodeBMPEventHandler eventHandler = WWPass_QRCodeBMP;
                wwpass.CredentialsEventHandler credentialsEventHandler = WWPass_Credentials;
                wwpass.ProblemEventHandler problemEventHandler = WWPass_Problem;
                if (_WWPass != null)
                {
                    _WWPass.QRCodeBMP -= eventHandler;
                    _WWPass.Credentials -= credentialsEventHandler;
                    _WWPass.Problem -= problemEventHandler;
                }

                // Setting null only detaches. unloadwwp relies on this to stop events from a
                // session it has stopped.
                _WWPass = value;
                if (_WWPass != null)
                {
                    _WWPass.QRCodeBMP += eventHandler;
                    _WWPass.Credentials += credentialsEventHandler;
                    _WWPass.Problem += problemEventHandler;
                }
            }
        }

        private InfoForm infopopup
        {
            get
            {
                return _infopopup;
            }

            // Same detach-then-attach pattern as WWPass, for the popup's NewCredentials event.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                InfoForm.NewCredentialsEventHandler eventHandler = infopopup_NewCredentials;
                var infopopup = _infopopup;
                if (infopopup != null)
                {
                    infopopup.NewCredentials -= eventHandler;
                }

                _infopopup = value;
                infopopup = _infopopup;
                if (infopopup != null)
                {
                    infopopup.NewCredentials += eventHandler;
                }
            }
        }

        private OIDCReceiver receiver
        {
            get
            {
                return _receiver;
            }

            // Same pattern for the receiver, so only the current receiver's ResultDict reaches
            // receiver_ResultDict.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                OIDCReceiver.ResultDictEventHandler eventHandler = receiver_ResultDict;
                var receiver = _receiver;
                if (receiver != null)
                {
                    receiver.ResultDict -= eventHandler;
                }

                _receiver = value;
                receiver = _receiver;
                if (receiver != null)
                {
                    receiver.ResultDict += eventHandler;
                }
            }
        }

        private provider tokenprovider
        {
            get
            {
                return _tokenprovider;
            }

            // The provider raises no events here, so the setter only stores the value.
            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _tokenprovider = value;
            }
        }

        private oidcauth MyOIDC
        {
            get
            {
                return _MyOIDC;
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            set
            {
                _MyOIDC = value;
            }
        }

        /// <summary>
        /// Custom accessors, each synchronized on the instance, combine or remove handlers on
        /// NewCredentialsEvent.
        /// </summary>
        public event EventHandler<NewCredentialsEventArgs> NewCredentials
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                NewCredentialsEvent = (EventHandler<NewCredentialsEventArgs>)Delegate.Combine(NewCredentialsEvent, value);
            }

            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                NewCredentialsEvent = (EventHandler<NewCredentialsEventArgs>)Delegate.Remove(NewCredentialsEvent, value);
            }
        }

        public string Username
        {
            get
            {
                return _Username;
            }

            // Forwarded to the popup only if it already exists. A value set while no popup exists
            // is kept only in _Username.
            set
            {
                _Username = value;
                if (infopopup != null)
                {
                    infopopup.Username = value;
                }
            }
        }

        /// <summary>
        /// Reports whether any sign-in material exists: .oidc files in TokenFolder, .bin files in
        /// TokenFolderWWP (copying them from the remote folder if needed), or WWPass Kerberos. The
        /// folder scan runs at most once per instance, because the cache leaves "" before any scan
        /// and is never cleared afterwards.
        /// </summary>
        public bool HasToken
        {
            get
            {
                var RetVal = false;
                try
                {
                    // The non-short-circuit & still evaluates both comparisons. Any cache value
                    // other than "0" or "1" is treated as unknown and rescanned.
                    if (Operators.CompareString(HasTokenCache, "0", TextCompare: false) != 0 & Operators.CompareString(HasTokenCache, "1", TextCompare: false) != 0)
                    {
                        HasTokenCache = "";
                    }

                    // Marking "0" before scanning means a scan that throws midway is not retried
                    // on later reads.
                    if (Operators.CompareString(HasTokenCache.Trim(), "", TextCompare: false) == 0)
                    {
                        HasTokenCache = "0";
                        // A folder value without a backslash counts as unset and is skipped.
                        if (TokenFolder.Contains("\\"))
                        {
                            var dir = new DirectoryInfo(TokenFolder);
                            var files = dir.GetFiles(searchPattern: "*.oidc");
                            if (files is not null && files.Count() > 0)
                            {
                                RetVal = true;
                                HasTokenCache = "1";
                            }
                        }

                        // Err becomes true only when the WWP folder looks like a path but holds no
                        // .bin files. Only then is the remote folder tried; an unset WWP folder
                        // never triggers a remote copy.
                        var Err = false;
                        if (TokenFolderWWP.Contains("\\"))
                        {
                            var dir2 = new DirectoryInfo(TokenFolderWWP);
                            var files2 = dir2.GetFiles(searchPattern: "*.bin");
                            if (files2 is not null)
                            {
                                if (files2.Count() > 0)
                                {
                                    RetVal = true;
                                    HasTokenCache = "1";
                                    UseWWP = true;
                                }
                                else
                                {
                                    Err = true;
                                }
                            }
                            else
                            {
                                Err = true;
                            }
                        }

                        if (Err == true)
                        {
                            try
                            {
                                if (RemoteTokenFolder is null)
                                    RemoteTokenFolder = "";
                                // A remote path without a backslash is replaced by the helper's
                                // remote data folder, and the null check after it covers that
                                // helper returning null.
                                if (RemoteTokenFolder.Contains("\\") == false)
                                    RemoteTokenFolder = PlainHelper.RemoteMiteTiaDataFolder;
                                if (RemoteTokenFolder is not null && RemoteTokenFolder.Contains("\\") == true)
                                {
                                    if (RemoteTokenFolder.EndsWith("\\") == false)
                                        RemoteTokenFolder += "\\";
                                    // After the provider's copy, the local folder is scanned
                                    // again, so the copy counts only if it left .bin files in
                                    // TokenFolderWWP.
                                    tokenprovider.CopyRemoteFiles("wwp", "*.bin", TokenFolderWWP, RemoteTokenFolder);
                                    var dir2 = new DirectoryInfo(TokenFolderWWP);
                                    var files2 = dir2.GetFiles(searchPattern: "*.bin");
                                    if (files2 is not null && files2.Count() > 0)
                                    {
                                        RetVal = true;
                                        HasTokenCache = "1";
                                        UseWWP = true;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Remote failures are swallowed, so the result stays whatever the
                                // local scans found.
                                ProjectData.SetProjectError(ex);
                                var nex = ex;
                                ProjectData.ClearProjectError();
                            }
                        }
                    }

                    // Checked on every read that has not found a token yet, even when the cache
                    // already holds "0". For example, with cache "0", the scan is skipped,
                    // Kerberos reports true, and the cache flips to "1" with both WWP flags set.
                    if (RetVal == false && tokenprovider.UseWWPassKerberos())
                    {
                        RetVal = true;
                        UseWWP = true;
                        UseWWKerberos = true;
                        HasTokenCache = "1";
                    }

                    // A cache of "1" from an earlier read returns true without touching the file
                    // system.
                    if (Operators.CompareString(HasTokenCache, "1", TextCompare: false) == 0)
                    {
                        RetVal = true;
                    }
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    // Any unexpected error reports no token, but leaves whatever cache value was
                    // already written.
                    RetVal = false;
                    ProjectData.ClearProjectError();
                }

                return RetVal;
            }
        }

        /// <summary>
        /// Resets every field, validates the given folder, and fills the folders from the provider.
        /// It then shows the popup, loads a QR code only when a token exists, and hides the popup.
        /// Every step swallows its own errors, so construction does not throw.
        /// </summary>
        public infobox(string _TokenFolder = "")
        {
            {
                WWPass = null;
                infopopup = null;
                receiver = null;
                tokenprovider = new provider(false);
                _MyupAdviseContext = 0UL;
                _Username = "";
                MyOIDC = null;
                answertopic = "";
                channel = "";
                nonce = "";
                state = "";
                TokenFolder = "";
                RemoteTokenFolder = "";
                TokenFolderWWP = "";
                HasTokenCache = "";
                QR_PIN = "";
                UseWWP = false;
                UseWWKerberos = false;
            }

            try
            {

                // Example: "C:\missing" contains a backslash but fails Directory.Exists, so it
                // becomes "" and the provider's GetOIDCFolder is used instead. A value like
                // "tokens" without a backslash is dropped at once.
                TokenFolder = _TokenFolder;
                if (TokenFolder is null)
                    TokenFolder = "";
                if (TokenFolder.Contains("\\") == false)
                    TokenFolder = "";
                try
                {
                    if (TokenFolder.Contains("\\") == true && Directory.Exists(TokenFolder) == false)
                        TokenFolder = "";
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    if (TokenFolder.Contains("\\") == false)
                        TokenFolder = tokenprovider.GetOIDCFolder();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                try
                {
                    // TokenFolderWWP was just reset to "", so this always takes the provider's WWP
                    // folder.
                    if (TokenFolderWWP.Contains("\\") == false)
                        TokenFolderWWP = tokenprovider.GetWWPFolder();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    ProjectData.ClearProjectError();
                }

                if (infopopup is null)
                {
                    infopopup = new InfoForm();
                }

                if (infopopup is object)
                {
                    infopopup.TopMost = true;
                    // The form is shown and then hidden at the end, so it exists as a window
                    // before unhide or hide are used later.
                    infopopup.Show();
                    try
                    {
                        // HasToken has to run first because it sets UseWWP, which decides which QR
                        // path LoadQR takes.
                        if (HasToken == true)
                        {
                            infopopup.ShowImage = LoadQR();
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
                    }

                    infopopup.Visible = false;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Picks the WWPass or OIDC QR source by UseWWP. It returns null if the chosen loader
        /// throws.
        /// </summary>
        public Bitmap LoadQR()
        {
            Bitmap ret = null;
            try
            {
                if (UseWWP == false)
                {
                    ret = LoadQR_openid();
                }
                else
                {
                    ret = LoadQR_WWP();
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            return ret;
        }

        /// <summary>
        /// Assigning a new wwpass moves the QRCodeBMP, Credentials and Problem handlers onto it.
        /// The method returns the static wwpass.Logo; the real code image arrives later through
        /// WWPass_QRCodeBMP, which overwrites the popup image.
        /// </summary>
        public Bitmap LoadQR_WWP()
        {
            Bitmap bmp = null;
            {
                try
                {
                    WWPass = new wwpass(true, "");
                    WWPass.StartAuthenticationSession(true);
                    bmp = wwpass.Logo;
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    var ex2 = ex;
                    ProjectData.ClearProjectError();
                }
            }

            return bmp;
        }

        /// <summary>
        /// A null bitmap is ignored, so the popup keeps its current image.
        /// </summary>
        private void WWPass_QRCodeBMP(Bitmap QRCode, IntPtr userPtr)
        {
            try
            {
                if (QRCode is object)
                {
                    infopopup.ShowImage = QRCode;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        private void WWPass_Credentials(string puid, byte[] ManagedEncryptionKey, IntPtr userPtr)
        {
            try
            {
                if (puid is object && Operators.CompareString(puid, "", TextCompare: false) != 0 && ManagedEncryptionKey is object && ManagedEncryptionKey.Length > 10 && UseWWKerberos == false && TokenFolderWWP.Contains("\\"))
                {
                    try
                    {
                        if (RemoteTokenFolder is null)
                            RemoteTokenFolder = "";
                        if (RemoteTokenFolder.Contains("\\") == false)
                            RemoteTokenFolder = PlainHelper.RemoteMiteTiaDataFolder;
                        if (RemoteTokenFolder is not null && RemoteTokenFolder.Contains("\\") == true)
                        {
                            if (RemoteTokenFolder.EndsWith("\\") == false)
                                RemoteTokenFolder += "\\";
                            {
                                // The remote file takes precedence. The local copy is deleted
                                // first because File.Copy without overwrite throws when the target
                                // exists.
                                if (File.Exists(RemoteTokenFolder + "wwp\\" + puid + ".bin"))
                                {
                                    if (File.Exists(TokenFolderWWP + puid + ".bin"))
                                    {
                                        File.Delete(TokenFolderWWP + puid + ".bin");
                                    }

                                    File.Copy(RemoteTokenFolder + "wwp\\" + puid + ".bin", TokenFolderWWP + puid + ".bin");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
                    }

                    // Reads the local file whether or not a remote copy happened, so an existing
                    // local token still works when the remote folder is unreachable.
                    if (File.Exists(TokenFolderWWP + puid + ".bin"))
                    {
                        var EncData = File.ReadAllBytes(TokenFolderWWP + puid + ".bin");
                        if (EncData is object && EncData.Length > 10)
                        {
                            {
                                var withBlock = EncData;
                                // The managed key from the WWPass session is the AES key for the
                                // stored file.
                                var DecData = PlainHelper.AES_Decrypt(withBlock, ManagedEncryptionKey);
                                if (DecData is object && Operators.CompareString(DecData, "", TextCompare: false) != 0)
                                {
                                    Dictionary<string, string> dict = new();
                                    dict = JsonConvert.DeserializeObject<Dictionary<string, string>>(DecData);
                                    // The JSON needs at least two entries, but all three keys are
                                    // indexed below. A missing key throws and is caught by the
                                    // outer handler, so no event is raised.
                                    if (dict.Count > 1)
                                    {
                                        string out0 = dict["username"];
                                        string pass = dict["pass"];
                                        string domain = dict["domain"];
                                        if (domain is object && Operators.CompareString(domain, "", TextCompare: false) != 0)
                                        {
                                            out0 = domain + "\\" + out0;
                                        }

                                        var EvArg = new NewCredentialsEventArgs(out0, pass);
                                        // The session is torn down only after a successful raise.
                                        // A failed decryption leaves it running.
                                        var evt = NewCredentialsEvent;
                                        {
                                            if (evt is object)
                                            {
                                                evt(this, EvArg);
                                            }
                                        }

                                        // cleanup
                                        unloadwwp();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Stopping and detaching sit in separate try blocks, so the property is still cleared, and
        /// its handlers detached, even if StopAuthenticationSession throws.
        /// </summary>
        private void unloadwwp()
        {
            try
            {
                if (WWPass is not null)
                {
                    WWPass.StopAuthenticationSession(IntPtr.Zero);
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (WWPass is not null)
                    WWPass = null;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Builds an OIDC back-channel QR code and starts an OIDCReceiver listening for the answer
        /// on the same topic. It returns null if no QR bitmap was made, in which case any existing
        /// receiver is left as it was.
        /// </summary>
        public Bitmap LoadQR_openid()
        {
            Bitmap bmp = null;
            string server = "";
            string accesscode = "";
            if (server is null)
                server = "";
            if (Operators.CompareString(server, "\\", TextCompare: false) == 0)
                server = "";
            if (Operators.CompareString(server, "/", TextCompare: false) == 0)
                server = "";
            if (Operators.CompareString(server, ".", TextCompare: false) == 0)
                server = "";
            try
            {
                if (Operators.CompareString(server.Trim(), "", TextCompare: false) == 0)
                    server = Environment.MachineName;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            string flow = "code";
            // A fresh GUID string with spaces and dashes removed, used as both state and nonce, so
            // every QR code carries a new value.
            state = PlainHelper.GUIDstr.Replace(" ", "").Replace("-", "");
            nonce = state;
            string realm = "Windows Login";
            string provider = "https://" + server;
            string audience = "openid";
            var hosts = "";
            string client = "";
            QR_PIN = oidchelper.QRPin;
            string response = "";
            try
            {
                MyOIDC = new oidcauth();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (MyOIDC is not null)
                {
                    {
                        var withBlock = MyOIDC;
                        HttpContext context = null;
                        // The parameters are passed by ref, so the call may change flow, state,
                        // realm, provider, audience or hosts before they go into the QR code
                        // below.
                        answertopic = withBlock.GenerateBackChannelID(ref context, ref flow, ref state, ref realm, ref provider, ref audience, ref hosts);
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (answertopic is null)
                    answertopic = "";
                // A failed or empty back-channel result falls back to a new GUID string, so the
                // receiver always gets a non-empty topic.
                if (Operators.CompareString(answertopic, "", TextCompare: false) == 0)
                {
                    answertopic = PlainHelper.GUIDstr.Replace(" ", "").Replace("-", "");
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            // accesscode starts empty, so it takes QR_PIN. The QR_PIN fallback below fills QR_PIN
            // from accesscode only if QR_PIN itself was empty; either way both end up the same
            // value.
            if (accesscode is null)
                accesscode = "";
            if (Operators.CompareString(accesscode, "", TextCompare: false) == 0)
            {
                accesscode = QR_PIN;
            }

            if (QR_PIN is null)
                QR_PIN = "";
            if (Operators.CompareString(QR_PIN, "", TextCompare: false) == 0)
            {
                QR_PIN = accesscode;
            }

            try
            {
                string trimmedcode = accesscode.Trim();
                bmp = oidchelper.get_QRCodeBMP(ref answertopic, ref trimmedcode, nonce, response, flow, state, realm, provider, audience, hosts, flow, client);
                // The receiver is created only when a QR image exists, so a failed QR build leaves
                // the previous receiver untouched.
                if (bmp is not null)
                {
                    try
                    {
                        // The old receiver is disconnected before it is replaced, so only one
                        // channel is listened to at a time.
                        if (receiver is not null)
                        {
                            receiver.Disconnect();
                            receiver = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
                    }

                    try
                    {
                        channel = answertopic;
                        // Going through the property subscribes receiver_ResultDict to the new
                        // receiver.
                        receiver = new OIDCReceiver(answertopic, state, nonce, accesscode.Trim()
                            , QR_PIN);
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            return bmp;
        }

        /// <summary>
        /// Same steps as the first constructor, except that the advise context is stored and passed
        /// to the popup. Here the folder checks run outside the outer try, and the popup steps run
        /// inside their own try.
        /// </summary>
        public infobox(ulong MyupAdviseContext, string _TokenFolder = "")
        {
            {
                WWPass = null;
                infopopup = null;
                receiver = null;
                tokenprovider = new provider(false);
                _MyupAdviseContext = 0UL;
                _Username = "";
                MyOIDC = null;
                answertopic = "";
                channel = "";
                nonce = "";
                state = "";
                TokenFolder = "";
                RemoteTokenFolder = "";
                TokenFolderWWP = "";
                HasTokenCache = "";
                QR_PIN = "";
                UseWWP = false;
                UseWWKerberos = false;
            }

            _MyupAdviseContext = MyupAdviseContext;
            TokenFolder = _TokenFolder;
            if (TokenFolder is null)
                TokenFolder = "";
            // Same folder rule as the first constructor: a value without a backslash, or one that
            // names no existing directory, is replaced by the provider's OIDC folder.
            if (TokenFolder.Contains("\\") == false)
                TokenFolder = "";
            try
            {
                if (TokenFolder.Contains("\\") == true && Directory.Exists(TokenFolder) == false)
                    TokenFolder = "";
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (TokenFolder.Contains("\\") == false)
                    TokenFolder = tokenprovider.GetOIDCFolder();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // TokenFolderWWP was just reset to "", so the provider's WWP folder is always
                // used.
                if (TokenFolderWWP.Contains("\\") == false)
                    TokenFolderWWP = tokenprovider.GetWWPFolder();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (infopopup is null)
                {
                    infopopup = new InfoForm();
                }

                if (infopopup is object)
                {
                    infopopup.MyupAdviseContext = MyupAdviseContext;
                    infopopup.TopMost = true;
                    infopopup.Show();
                    try
                    {
                        if (HasToken == true)
                        {
                            infopopup.ShowImage = LoadQR();
                        }
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        var ex2 = ex;
                        ProjectData.ClearProjectError();
                    }

                    infopopup.Visible = false;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Hides the popup by dropping opacity to 0 as well as clearing Visible.
        /// </summary>
        public void hide()
        {
            try
            {
                // An OIDC answer calls this on the MQTT thread: the popup is hidden on its own thread.
                if (infopopup is object && infopopup.InvokeRequired)
                {
                    // Invoke reruns this method on the form's thread, where InvokeRequired is
                    // false and the else branch does the hiding.
                    infopopup.Invoke(new Action(hide));
                }
                else if (infopopup is object)
                {
                    infopopup.Opacity = 0d;
                    infopopup.Visible = false;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// The popup is shown only when HasToken is true. A call can also switch on WWPass Kerberos
        /// mode, because HasToken re-checks it while no token has been found.
        /// </summary>
        public void unhide()
        {
            try
            {
                if (infopopup is not null && HasToken == true)
                {
                    infopopup.Opacity = 100d;
                    infopopup.Visible = true;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Tears down in order: the WWPass session, then the receiver, then the popup. Each step is
        /// in its own try, so a failure in one does not skip the others. Nulling each property
        /// detaches its handlers, and after this unhide does nothing because the popup is gone.
        /// </summary>
        public void unload()
        {
            try
            {
                unloadwwp();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                // Disconnect runs before the property is cleared, so the receiver stops before its
                // ResultDict handler is detached.
                if (receiver is not null)
                {
                    receiver.Disconnect();
                }

                if (receiver is not null)
                {
                    receiver = null;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }

            try
            {
                if (infopopup is object)
                {
                    infopopup.TopMost = false;
                    // TopMost is cleared before Close, and the property is then nulled so the
                    // popup's NewCredentials handler is detached.
                    infopopup.Close();
                    infopopup = null;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Relays credentials coming from the popup itself. Nulls become "". The non-short-circuit
        /// | raises the event when either value is non-blank, for example a blank name with
        /// password "x".
        /// </summary>
        private void infopopup_NewCredentials(string UName, string Pass)
        {
            try
            {
                if (UName is null)
                    UName = "";
                if (Pass is null)
                    Pass = "";
                if (Operators.CompareString(UName.Trim(), "", TextCompare: false) != 0 | Operators.CompareString(Pass.Trim(), "", TextCompare: false) != 0)
                {
                    var ev = new NewCredentialsEventArgs(UName, Pass);
                    var evt = NewCredentialsEvent;
                    {
                        if (evt is object)
                        {
                            evt(this, ev);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Handles the receiver's answer. The dictionary needs more than one entry and a non-empty
        /// "jwt", which must pass ValidateToken and ValidateTokenPayload with a non-empty aid and
        /// more than 10 payload bytes. The payload bytes are hashed to name "&lt;hash&gt;.oidc" in
        /// TokenFolder, whose "token" is decrypted with those bytes into username, domain and
        /// password. On success the popup is hidden and NewCredentials is raised.
        /// </summary>
        private void receiver_ResultDict(ref Dictionary<string, object> Dict, ref string topic)
        {
            var jwtn = "";
            try
            {
                if (Dict is not null)
                {
                    if (Dict.Count > 1)
                    {
                        try
                        {
                            // A missing "phone" entry throws here and is caught locally, so it
                            // does not stop the jwt handling below.
                            Conversions.ToString(Dict["phone"]);
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex2 = ex;
                            ProjectData.ClearProjectError();
                        }

                        try
                        {
                            // A missing "jwt" key throws to the handler at the end of this block,
                            // which clears jwtn and ends processing.
                            jwtn = Conversions.ToString(Dict["jwt"]);
                            if (jwtn is null)
                                jwtn = "";
                            if (Operators.CompareString(jwtn, "", TextCompare: false) != 0)
                            {
                                string aurl = "";
                                string aid = "";
                                var addclaims = new Dictionary<string, object>();
                                byte[] pbytes = new byte[0];
                                byte[] unused1 = null;
                                byte[] unused2 = null;
                                byte[] unused3 = null;
                                // ensures the token is valid
                                if (jose.ValidateToken(jwtn, ref aurl, ref aid, ref addclaims, ref unused1, ref unused2, ref unused3, "", ref pbytes) == true)
                                {
                                    // pbytes starts as an empty array and ValidateToken fills it
                                    // by ref. Its length must exceed 10 before it is used as the
                                    // hash input and decryption key.
                                    if (aid is not null & pbytes is not null)
                                    {
                                        if (Operators.CompareString(aid, "", TextCompare: false) != 0 & pbytes.Count() > 10)
                                        {
                                            string SessionState = "";
                                            string Nonce = "";
                                            if (jose.ValidateTokenPayload(ref aid, ref SessionState, ref Nonce) == true)
                                            {
                                                var data = "";
                                                var xx_hash = "";
                                                try
                                                {
                                                    // The hash of the payload bytes is the file name of
                                                    // the stored token, so only the phone holding those
                                                    // bytes can point at, and decrypt, a given .oidc
                                                    // file.
                                                    xx_hash = oidcauth.xx_Hash(ref pbytes);
                                                    if (xx_hash is null)
                                                        xx_hash = "";
                                                }
                                                catch (Exception ex)
                                                {
                                                    ProjectData.SetProjectError(ex);
                                                    var ex2 = ex;
                                                    xx_hash = "";
                                                    ProjectData.ClearProjectError();
                                                }

                                                // An empty or failed hash ends processing, with no
                                                // file lookup and no event.
                                                if (Operators.CompareString(xx_hash, "", TextCompare: false) != 0)
                                                {
                                                    try
                                                    {
                                                        // sync remote user token oidc dir to local
                                                        if (RemoteTokenFolder is null)
                                                            RemoteTokenFolder = "";
                                                        if (RemoteTokenFolder.Contains("\\") == false)
                                                            RemoteTokenFolder = PlainHelper.RemoteMiteTiaDataFolder;
                                                        try
                                                        {
                                                            if (RemoteTokenFolder.Contains("\\") == true)
                                                            {
                                                                // The remote .oidc files are copied via the provider
                                                                // into PlainHelper.MiteTiaDataFolder, and only when
                                                                // both folders contain a backslash. Both paths get a
                                                                // trailing backslash first.
                                                                string LocalFolder = PlainHelper.MiteTiaDataFolder;
                                                                if (LocalFolder.Contains("\\") == true)
                                                                {
                                                                    if (RemoteTokenFolder.EndsWith("\\") == false)
                                                                        RemoteTokenFolder += "\\";
                                                                    if (LocalFolder.EndsWith("\\") == false)
                                                                        LocalFolder += "\\";
                                                                    tokenprovider.CopyRemoteFiles("OIDCCredentials", "*.oidc", LocalFolder, RemoteTokenFolder);
                                                                }
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            ProjectData.SetProjectError(ex);
                                                            var ex2 = ex;
                                                            ProjectData.ClearProjectError();
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        ProjectData.SetProjectError(ex);
                                                        var ex2 = ex;
                                                        ProjectData.ClearProjectError();
                                                    }

                                                    try
                                                    {
                                                        // An empty TokenFolder skips the lookup, so no event
                                                        // is raised.
                                                        if (Operators.CompareString(TokenFolder, "", TextCompare: false) != 0)
                                                        {
                                                            // TokenFolder is joined to the hash with
                                                            // Path.Combine, so a trailing backslash is optional.
                                                            if (File.Exists(Path.Combine(TokenFolder, xx_hash + ".oidc")))
                                                            {
                                                                var aval = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(Path.Combine(TokenFolder, xx_hash + ".oidc")));
                                                                // The file must parse as a JSON object with at least
                                                                // one entry. A missing "token" key throws to the
                                                                // handler below, which clears data.
                                                                if (aval is not null && aval.Count() > 0)
                                                                {
                                                                    try
                                                                    {
                                                                        data = Conversions.ToString(aval["token"]);
                                                                        if (data is null)
                                                                            data = "";
                                                                        if (Operators.CompareString(data, "", TextCompare: false) != 0)
                                                                        {
                                                                            // The payload bytes from the validated JWT serve as
                                                                            // the key, and the result must be more than one
                                                                            // character to be parsed as JSON.
                                                                            var jsondata = Crypto4Android.Decrypt_2b_64(data, pbytes);
                                                                            if (jsondata is not null && jsondata.Count() > 1)
                                                                            {
                                                                                var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(jsondata);
                                                                                var adfsuser = "";
                                                                                var domain = "";
                                                                                var pass = "";

                                                                                // cleartext username, takes on the incoming domain or the machine name
                                                                                try
                                                                                {
                                                                                    adfsuser = Conversions.ToString(dict["username"]);
                                                                                    if (adfsuser is null)
                                                                                        adfsuser = "";
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                    ProjectData.SetProjectError(ex);
                                                                                    var ex2 = ex;
                                                                                    adfsuser = "";
                                                                                    ProjectData.ClearProjectError();
                                                                                }

                                                                                try
                                                                                {
                                                                                    domain = Conversions.ToString(dict["domain"]);
                                                                                    if (domain is null)
                                                                                        domain = "";
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                    ProjectData.SetProjectError(ex);
                                                                                    var ex2 = ex;
                                                                                    domain = "";
                                                                                    ProjectData.ClearProjectError();
                                                                                }

                                                                                try
                                                                                {
                                                                                    if (Operators.CompareString(domain.Trim(), "", TextCompare: false) == 0)
                                                                                    {
                                                                                        domain = Environment.MachineName;
                                                                                        if (domain is null)
                                                                                            domain = "";
                                                                                    }
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                    ProjectData.SetProjectError(ex);
                                                                                    var ex2 = ex;
                                                                                    domain = "";
                                                                                    ProjectData.ClearProjectError();
                                                                                }

                                                                                try
                                                                                {
                                                                                    pass = Conversions.ToString(dict["password"]);
                                                                                    if (pass is null)
                                                                                        pass = "";
                                                                                }
                                                                                catch (Exception ex)
                                                                                {
                                                                                    ProjectData.SetProjectError(ex);
                                                                                    var ex2 = ex;
                                                                                    pass = "";
                                                                                    ProjectData.ClearProjectError();
                                                                                }

                                                                                // Both username and password must be non-blank.
                                                                                // Otherwise nothing is raised and the popup stays as
                                                                                // it is.
                                                                                if (Operators.CompareString(adfsuser.Trim(), "", TextCompare: false) != 0 && Operators.CompareString(pass.Trim(), "", TextCompare: false) != 0)
                                                                                {
                                                                                    if (Operators.CompareString(domain.Trim(), "", TextCompare: false) != 0)
                                                                                    {
                                                                                        adfsuser = domain.Trim() + "\\" + adfsuser.Trim();
                                                                                    }

                                                                                    // cleanup
                                                                                    hide();
                                                                                    // hide runs before the event so the popup is gone
                                                                                    // when handlers act on the credentials.
                                                                                    var evt = NewCredentialsEvent;
                                                                                    {
                                                                                        if (evt is object)
                                                                                        {
                                                                                            evt(this, new NewCredentialsEventArgs(adfsuser, pass));
                                                                                        }
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                    catch (Exception ex)
                                                                    {
                                                                        ProjectData.SetProjectError(ex);
                                                                        var ex2 = ex;
                                                                        // A failure anywhere from reading the token to
                                                                        // raising the event clears data and raises nothing
                                                                        // further.
                                                                        data = "";
                                                                        ProjectData.ClearProjectError();
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        ProjectData.SetProjectError(ex);
                                                        var ex2 = ex;
                                                        ProjectData.ClearProjectError();
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            var ex2 = ex;
                            jwtn = "";
                            ProjectData.ClearProjectError();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }

        /// <summary>
        /// Any WWPass problem, whatever its number, stops and drops the session. No new session is
        /// started here, and the popup keeps its last image.
        /// </summary>
        private void WWPass_Problem(string Description, int ErrorNo, IntPtr userPtr)
        {
            try
            {
                unloadwwp();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                var ex2 = ex;
                ProjectData.ClearProjectError();
            }
        }
    }
}
