/*
 * Wraps the native wwpcpapi authentication library and turns its callbacks into .NET events. A
 * caller builds the wrapper with an optional DLL folder and logo flag, then calls
 * StartAuthenticationSession. The library calls three private handlers: one raises the QR text as
 * a string event and as a generated bitmap, one copies the key buffer into a managed byte array,
 * and one forwards errors. Session and the three delegate fields are shared state: Start stops any
 * earlier session before opening a new one, and Stop releases the delegates only once no session
 * is held. Most steps swallow exceptions, so failures show up as IntPtr.Zero or as an event that
 * is never raised.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using System.ServiceProcess;
using System.Drawing;
using System.IO;
using System.Security.Permissions;
using System.Runtime;
using static DortaLia.PlainHelper;

namespace WWPassWrapper
{
    partial class wwpass
    {
        /// <summary>
        /// Handle of the session this instance started last, with IntPtr.Zero meaning none is held;
        /// Start and Stop both test it before calling the native stop.
        /// </summary>
        IntPtr Session = IntPtr.Zero;
        /// <summary>
        /// Folder handed to SetDllDirectory; it is normalized in the constructor and again on each
        /// start, and set to "" when wwpcpapi.dll is not found there, which blocks the start on
        /// Windows.
        /// </summary>
        string dllFolderPath = "";
        bool useEmbeddedPNG = false;

        /// <summary>
        /// Raised on success with the key already copied out of native memory, so subscribers may
        /// keep the array after the callback returns.
        /// </summary>
        public delegate void CredentialsEventHandler(string puid, byte[] ManagedEncryptionKey, IntPtr userPtr);
        public event CredentialsEventHandler Credentials;

        public delegate void QRCodeEventHandler(string QRCodeSTR, IntPtr userPtr);
        public event QRCodeEventHandler QRCode;

        public delegate void QRCodeBMPEventHandler(Bitmap QRCode, IntPtr userPtr);
        public event QRCodeBMPEventHandler QRCodeBMP;

        /// <summary>
        /// Subscribers receive the description first and the error number second, the reverse of
        /// the native callback's order.
        /// </summary>
        public delegate void ProblemEventHandler(string Description, int ErrorNo, IntPtr userPtr);
        public event ProblemEventHandler Problem;

        public delegate void LastSessionEventHandler(IntPtr Session);
        public event LastSessionEventHandler LastSession;

        [DllImport("kernel32.dll", EntryPoint = "SetDllDirectory", SetLastError = true)]
        static extern bool SetDllDirectory(string lpPathName);

        [DllImport("wwpcpapi.dll", EntryPoint = "wwpcpapi_start_authentication_session", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr wwpcpapi_start_authentication_session(UpdateQrCodeCallback updateQrCodeCallback, SuccessfulAuthenticationCallback successfulAuthenticationCallback, SuccessfulErrorCallback errorCallback, IntPtr userPtr);

        [DllImport("wwpcpapi.dll", EntryPoint = "wwpcpapi_stop_authentication_session", CallingConvention = CallingConvention.Cdecl)]
        static extern void wwpcpapi_stop_authentication_session(IntPtr sessionHandle);

        /// <summary>
        /// These fields keep the delegates handed to native code reachable; a delegate passed with
        /// no live reference could be garbage collected while the library may still call it.
        /// </summary>
        private UpdateQrCodeCallback staticupdateQrCodeCallback;
        private SuccessfulAuthenticationCallback staticsuccessfulAuthenticationCallback;
        private SuccessfulErrorCallback staticerrorCallback;

        public delegate void UpdateQrCodeCallback(string qrCodeData, IntPtr userPtr);
        public delegate void SuccessfulAuthenticationCallback(string puid, IntPtr encryptionKey, UInt32 encryptionKeyLength, IntPtr userPtr);
        public delegate void SuccessfulErrorCallback(int error, string description, IntPtr userPtr);

        private void HandleUpdateQrCode(string qrCodeData, IntPtr userPtr)
        {
            // The QR text event and the bitmap event sit in separate try blocks, so a throwing
            // QRCode subscriber does not stop QRCodeBMP from being raised.
            try
            {
                var handler = QRCode;
                if (handler != null)
                {
                    handler(qrCodeData, userPtr);
                }
            }
            catch
            {
            }

            try
            {
                Bitmap _Bitmap = null;
                // The bitmap is generated on every update, even when nothing subscribes to
                // QRCodeBMP.
                _Bitmap = GetQR(qrCodeData);
                if (_Bitmap != null)
                {
                    var handler = QRCodeBMP;
                    if (handler != null)
                    {
                        handler(_Bitmap, userPtr);
                    }
                }
            }
            catch
            {
            }
        }

        public static Bitmap Logo
        {
            get
            {
                return My.Resources.Resources.wwp;
            }
        }

        private Bitmap GetQR(string URI)
        {
            Bitmap _Bitmap = null;
            // useEmbeddedPNG decides whether the same resource image returned by Logo is passed to
            // the generator.
            if (useEmbeddedPNG)
                _Bitmap = MiroFensario.qr.GeneratePicture(URI, My.Resources.Resources.wwp, 20);
            else
                _Bitmap = MiroFensario.qr.GeneratePicture(URI, null, 20);
            return _Bitmap;
        }

        public wwpass(bool _useEmbeddedPNG = false, string _dllFolderPath = "")
        {
            try
            {
                if (_dllFolderPath == null)
                    _dllFolderPath = @"";

                // Any value without a backslash, such as "" or "bin", is replaced by the system
                // directory, so the empty check below only acts if that replacement is itself
                // empty.
                if (!_dllFolderPath.Contains("\\"))
                    _dllFolderPath = System.Environment.SystemDirectory;
            }
            catch
            {
            }

            try
            {
                if (string.IsNullOrEmpty(_dllFolderPath))
                    _dllFolderPath = System.Environment.SystemDirectory;
            }
            catch
            {
            }

            useEmbeddedPNG = _useEmbeddedPNG;
            dllFolderPath = _dllFolderPath;
        }

        /// <summary>
        /// On .NET Framework this attribute lets the catch below receive corrupted-state
        /// exceptions, such as an access violation while reading native memory, instead of the
        /// process ending.
        /// </summary>
        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
        public void HandleSuccessfulAuthentication(string puid, IntPtr encryptionKey, UInt32 encryptionKeyLength, IntPtr userPtr)
        {
            try
            {
                byte[] key = new byte[encryptionKeyLength];
                // The checked cast throws OverflowException for a length above int.MaxValue, which
                // the catch swallows, so Credentials is not raised; a length of 0 gives an empty
                // array.
                Marshal.Copy(encryptionKey, key, 0, checked((int)encryptionKeyLength));
                var handler = Credentials;
                if (handler != null)
                {
                    handler(puid, key, userPtr);
                }
            }
            catch
            {
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
        private void HandleError(int error, string description, IntPtr userPtr)
        {
            try
            {
                var handler = Problem;
                if (handler != null)
                {
                    handler(description, error, userPtr);
                }
            }
            catch
            {
            }
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
        public IntPtr StartAuthenticationSession(bool _useEmbeddedPNG = false)
        {
            IntPtr _result = IntPtr.Zero;
            // Overwrites the constructor's choice on every start, so calling with the default
            // false turns the logo off even if the constructor enabled it.
            useEmbeddedPNG = _useEmbeddedPNG;
            try
            {
                if (dllFolderPath == null)
                    dllFolderPath = @"";

                if (!dllFolderPath.Contains("\\"))
                    dllFolderPath = System.Environment.SystemDirectory;
            }
            catch
            {
            }

            try
            {
                if (string.IsNullOrEmpty(dllFolderPath))
                    dllFolderPath = System.Environment.SystemDirectory;
            }
            catch
            {
            }

            try
            {
                if (dllFolderPath.Contains("\\"))
                {
                    var folder = dllFolderPath;
                    if (!folder.EndsWith("\\"))
                        folder += "\\";
                    // For example, "C:\Libs" probes "C:\Libs\wwpcpapi.dll", and if that file is
                    // absent the path is cleared.
                    if (!File.Exists(folder + "wwpcpapi.dll"))
                        dllFolderPath = "";
                }
            }
            catch
            {
            }

            try
            {
                if (dllFolderPath == null)
                    dllFolderPath = @"";
                // After this block the path either contains a backslash or is "", so the Windows
                // branch below runs only for a folder that passed the file check.
                if (!dllFolderPath.Contains("\\"))
                    dllFolderPath = "";
            }
            catch
            {
            }

            try
            {
                // SetDllDirectory must succeed before the first call into wwpcpapi.dll, since that
                // call triggers the library load from this folder. If the path has no backslash or
                // the call fails, no session starts and the method returns IntPtr.Zero. Under Mono
                // (Unix) the dllmap in DortaLia.dll.config loads it from DortaLia.dll's folder.
                if (Environment.OSVersion.Platform == PlatformID.Unix || (dllFolderPath.Contains("\\") && SetDllDirectory(dllFolderPath)))
                {
                    // Starting again stops the earlier session first, before the delegate fields
                    // it may still call are replaced.
                    if (Session != IntPtr.Zero)
                    {
                        wwpcpapi_stop_authentication_session(Session);
                        Session = IntPtr.Zero;
                    }
                    staticupdateQrCodeCallback = HandleUpdateQrCode;
                    staticsuccessfulAuthenticationCallback = HandleSuccessfulAuthentication;
                    staticerrorCallback = HandleError;

                    // The native start always receives IntPtr.Zero as its user pointer.
                    IntPtr userPtr = IntPtr.Zero;

                    Session = wwpcpapi_start_authentication_session(staticupdateQrCodeCallback, staticsuccessfulAuthenticationCallback, staticerrorCallback, userPtr);
                    _result = Session;
                    // LastSession is raised with whatever handle the native start returned,
                    // including IntPtr.Zero.
                    var handler = LastSession;
                    if (handler != null)
                    {
                        handler(Session);
                    }
                }
            }
            catch
            {
                // Any exception in the block clears Session.
                Session = IntPtr.Zero;
            }
            return _result;
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions, System.Security.SecurityCritical]
        public void StopAuthenticationSession(IntPtr StopSession = default(IntPtr))
        {
            try
            {
                if (StopSession == default(IntPtr))
                    StopSession = IntPtr.Zero;
            }
            catch
            {
            }
            try
            {
                // An explicit handle is stopped even if it is not the current one, and Session is
                // cleared only when the two match.
                if (StopSession != IntPtr.Zero)
                {
                    wwpcpapi_stop_authentication_session(StopSession);
                    if (StopSession == Session)
                        Session = IntPtr.Zero;
                }
                else if (Session != IntPtr.Zero)
                {
                    wwpcpapi_stop_authentication_session(Session);
                    Session = IntPtr.Zero;
                }
            }
            catch
            {
            }

            try
            {
                // The delegates are released only when no session remains, because a running
                // session may still call them.
                if (Session == IntPtr.Zero)
                {
                    staticupdateQrCodeCallback = null;
                    staticsuccessfulAuthenticationCallback = null;
                    staticerrorCallback = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns "" when MiteTiaDataFolder is null, empty, has no backslash, or throws.
        /// Otherwise it appends "wwp\", for example "D:\Data" becomes "D:\Data\wwp\".
        /// </summary>
        public static string WWPFolder
        {
            get
            {
                var _result = "";
                try
                {
                    _result = MiteTiaDataFolder;
                    if (_result != null && _result != @"" && _result.Contains("\\"))
                    {
                        // Adding the missing backslash first means "D:\Data\" and "D:\Data" both
                        // become "D:\Data\wwp\".
                        if (!_result.EndsWith("\\"))
                            _result += "\\";
                        _result += "wwp\\";
                    }
                }
                catch 
                {
                }
                return _result;
            }
        }
    }
}
