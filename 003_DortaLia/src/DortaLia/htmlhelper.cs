/*
 * Static helpers for an ASP.NET (System.Web) endpoint. One group checks whether a phone number has
 * .authid files on disk under authcache.MobileFolder, laid out as
 * MobileFolder\phone\app\id.authid, and keeps yes/no answers in authcache's string cache. Another
 * group reads the CodeBApp and Authorization headers and JSON request bodies. The last group
 * writes error pages and JSON or text answers; each clears the response, sets no-cache and CORS
 * headers, sets the status, writes the body, then flushes and closes, in that order. Most steps
 * sit in their own try/catch, so a failure yields a default (false, an empty string or null)
 * rather than an exception.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Web;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Newtonsoft.Json;
using static Microsoft.VisualBasic.Conversion;
using static Microsoft.VisualBasic.CompilerServices.Operators;
using static Microsoft.VisualBasic.CompilerServices.Conversions;
using static Microsoft.VisualBasic.CompilerServices.ProjectData;
using static Microsoft.VisualBasic.Constants;
using static Microsoft.VisualBasic.Strings;
using System.Threading;

namespace DortaLia
{
    /// <summary>
    /// Holds no fields; every member is static. Shared state lives in authcache and in the files
    /// under its mobile folder.
    /// </summary>
    static class htmlhelper
    {
        /// <summary>
        /// Builds a new dictionary on each call, so a caller may change it freely. Each of the
        /// three app names maps to itself. These are the same names that PhoneVerified tries and
        /// that PhoneExist searches as sub-folders.
        /// </summary>
        public static Dictionary<string, string> AllowedApps()
        {
            var argresult = new Dictionary<string, string>();
            argresult.Add("sms", "sms");
            argresult.Add("authenticator", "authenticator");
            argresult.Add("signator", "signator");
            return argresult;
        }


        /// <summary>
        /// Reads the .authid file for the given id, phone and app. The file is a JSON object whose
        /// "timestamp" entry holds seconds since 1970-01-01 UTC. CreationDate gets that moment as
        /// ISO-8601 UTC text and AgeSeconds gets how long ago it was. A missing file, a name that
        /// is not plain, a missing key or a failed conversion leaves the result false, and the
        /// exception is swallowed.
        /// </summary>
        public static bool CheckAges(string mAuthId, string phoneNumber, string CodeBApp, [Optional, DefaultParameterValue("")] ref string CreationDate, [Optional, DefaultParameterValue(0d)] ref double AgeSeconds)
        {
            var argresult = false;
            try
            {
                // Builds MobileFolder\phone\app\ with a backslash after each piece, so phone
                // "123", app "sms" and id "A1" lead to MobileFolder\123\sms\A1.authid.
                var mFolder = authcache.MobileFolder;
                if (!mFolder.EndsWith(@"\"))
                {
                    mFolder += @"\";
                }

                mFolder += phoneNumber;
                if (!mFolder.EndsWith(@"\"))
                {
                    mFolder += @"\";
                }

                mFolder += CodeBApp;
                if (!mFolder.EndsWith(@"\"))
                {
                    mFolder += @"\";
                }

                // IsPlainName rejects null, blank and dot-only values, and any character from
                // Path.GetInvalidFileNameChars such as the backslash. Each value therefore names
                // one folder or file directly under the previous one. Adding a null while building
                // the path above contributes nothing and does not throw.
                if (IsPlainName(phoneNumber) && IsPlainName(CodeBApp) && IsPlainName(mAuthId) && File.Exists(mFolder + mAuthId + ".authid"))
                {
                    var txt = File.ReadAllText(mFolder + mAuthId + ".authid");
                    // Only text that contains a brace is passed to the JSON parser. Any other
                    // content leaves the result false.
                    if (txt != null && txt != "" && txt.Contains("{"))
                    {
                        var mAuthObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(txt);
                        if (mAuthObj != null && mAuthObj.Count > 0)
                        {
                            // The current time is taken once here. AgeSeconds below is this value
                            // minus the stored stamp.
                            var mTimeSec = PlainHelper.Unix_Timestamp(0L);
                            try
                            {
                                // Indexing throws KeyNotFoundException when the object has no
                                // "timestamp" entry. The inner catch then ends the check with the
                                // result still false.
                                string timestamp = Conversions.ToString(mAuthObj["timestamp"]);
                                if (timestamp == null)
                                {
                                    timestamp = "";
                                }

                                if (timestamp != null && timestamp != "")
                                {
                                    var stampText = timestamp;
                                    var strCompareResult = false;
                                    var mDstamp = PlainHelper.Str2Double(stampText, ref strCompareResult);

                                    DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                    // A stamp of 1000 gives 1970-01-01T00:16:40.000Z. A stamp too
                                    // large for DateTime makes AddSeconds throw, and the inner
                                    // catch swallows it with the result still false.
                                    DateTime Diff = origin.AddSeconds(mDstamp);

                                    CreationDate = Diff.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
                                    // Formatting a DateTime never yields null or empty text.
                                    // Reaching this point therefore makes the result true, even
                                    // for a zero or negative stamp.
                                    if (CreationDate != null && CreationDate != "")
                                    {
                                        argresult = true;
                                    }

                                    // AgeSeconds is written only for a positive stamp. For
                                    // example, a stamp of 1000 and a current time of 1600 give
                                    // 600. A stamp later than now gives a negative age, which is
                                    // still stored but does not set the result by itself.
                                    if (mDstamp > 0d)
                                    {
                                        AgeSeconds = mTimeSec - mDstamp;
                                        if (AgeSeconds > 0d)
                                        {
                                            argresult = true;
                                        }
                                    }
                                }
                            }

                            catch (Exception ex)
                            {
                                // The VB error helpers record the exception in the Err object and
                                // clear it straight away. The failure is dropped, and the method
                                // returns whatever result it had reached.
                                SetProjectError(ex);
                                var ex2 = ex;
                                ClearProjectError();
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            return argresult;
        }

        /// <summary>
        /// Checks whether an .authid file exists for this id and phone under the named app. A null
        /// or blank app name instead tries sms, authenticator and signator in that order and stops
        /// at the first match. A non-blank name is passed on as given.
        /// </summary>
        public static bool PhoneVerified(string mAuthId, string phoneNumber, string CodeBApp)
        {
            var argresult = false;
            if (CodeBApp == null)
            {
                CodeBApp = "";
            }

            try
            {
                if (CodeBApp.Trim() != "")
                {
                    argresult = PhoneVerified_old(mAuthId, phoneNumber, CodeBApp);
                }
                else
                {
                    // The loop index picks each allowed app name in turn. The result of the last
                    // try is returned, so false means that none of the three matched.
                    for (var i = 1; i <= 3; i++)
                    {
                        switch (i)
                        {
                            case 1:
                                {
                                    CodeBApp = "sms";
                                    break;
                                }

                            case 2:
                                {
                                    CodeBApp = "authenticator";
                                    break;
                                }

                            case 3:
                                {
                                    CodeBApp = "signator";
                                    break;
                                }
                        }

                        // Each try goes through the cache in PhoneVerified_old, so a blank app
                        // name can cost up to three cache lookups and three file checks.
                        argresult = PhoneVerified_old(mAuthId, phoneNumber, CodeBApp);
                        if (argresult)
                        {
                            break;
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            return argresult;
        }

        /// <summary>
        /// Performs the single-app check behind PhoneVerified. It answers from authcache's string
        /// cache when the key holds "0" or "1". Otherwise it looks for the .authid file and stores
        /// the answer under the key.
        /// </summary>
        private static bool PhoneVerified_old(string mAuthId, string phoneNumber, string CodeBApp)
        {
            var argresult = false;
            try
            {
                var ckey = "";
                if (phoneNumber == null)
                {
                    phoneNumber = "";
                }

                if (mAuthId == null)
                {
                    mAuthId = "";
                }

                if (CodeBApp == null)
                {
                    CodeBApp = "";
                }

                // All three values must be non-empty plain names; "." or " " is rejected by
                // IsPlainName. Otherwise the result stays false and nothing is cached.
                if (mAuthId != "" & phoneNumber != "" & CodeBApp != "" && IsPlainName(mAuthId) && IsPlainName(phoneNumber) && IsPlainName(CodeBApp))
                {
                    var _testValue = "";
                    // The cache key is the three values joined by a slash, which no plain name
                    // holds, trimmed and lower-cased. For example, "A1", "sms" and "123" become
                    // "a1/sms/123".
                    ckey = (mAuthId + "/" + CodeBApp + "/" + phoneNumber).Trim().ToLower();
                    try
                    {
                        // The key is passed along with 30. A lookup that throws is treated as a
                        // cache miss.
                        _testValue = authcache.get_StringCacher(ckey, 30L);
                    }

                    catch (Exception ex)
                    {
                        SetProjectError(ex);
                        var ex2 = ex;
                        _testValue = "";
                        ClearProjectError();
                    }

                    // Any other cached text falls through to the disk check below, including the
                    // empty string from a miss.
                    if (_testValue == "0" | _testValue == "1")
                    {
                        if (_testValue == "0")
                        {
                            argresult = false;
                        }

                        if (_testValue == "1")
                        {
                            argresult = true;
                        }
                    }
                    else
                    {
                        // Uses the same folder scheme as CheckAges:
                        // MobileFolder\phone\app\id.authid.
                        var mFolder = authcache.MobileFolder;
                        if (!mFolder.EndsWith(@"\"))
                        {
                            mFolder += @"\";
                        }

                        mFolder += phoneNumber;
                        if (!mFolder.EndsWith(@"\"))
                        {
                            mFolder += @"\";
                        }

                        mFolder += CodeBApp;
                        if (!mFolder.EndsWith(@"\"))
                        {
                            mFolder += @"\";
                        }

                        // Existence alone decides here. Unlike CheckAges, the file's content is
                        // not read.
                        if (File.Exists(mFolder + mAuthId + ".authid"))
                        {
                            argresult = true;
                        }

                        // A hit is stored as "1" with 3600 as the second argument and a miss as
                        // "0" with 30. Later calls with the same key then answer from the cache
                        // without touching the disk.
                        if (argresult)
                        {
                            authcache.set_StringCacher(ckey, 3600L, "1");
                        }
                        else
                        {
                            authcache.set_StringCacher(ckey, 30L, "0");
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                argresult = false;
                ClearProjectError();
            }

            return argresult;
        }

        /// <summary>
        /// Reports whether any .authid file exists for the phone under its sms, signator or
        /// authenticator folder. It uses the same cache pattern as PhoneVerified_old, under a key
        /// of its own.
        /// </summary>
        public static bool PhoneExist(string phoneNumber)
        {
            var argresult = false;
            try
            {
                var ckey = "";
                if (phoneNumber == null)
                {
                    phoneNumber = "";
                }

                if (phoneNumber != "" && IsPlainName(phoneNumber))
                {
                    var _testValue = "";
                    // The key is "PhoneExist" followed by the phone, lower-cased: "123" gives
                    // "phoneexist123". It holds no slash, because IsPlainName rejects slashes in
                    // the phone, so it cannot match the id/app/phone keys of PhoneVerified_old.
                    ckey = ("PhoneExist" + phoneNumber).Trim().ToLower();
                    try
                    {
                        _testValue = authcache.get_StringCacher(ckey, 30L);
                    }

                    catch (Exception ex)
                    {
                        SetProjectError(ex);
                        var ex2 = ex;
                        _testValue = "";
                        ClearProjectError();
                    }

                    if (_testValue == "0" | _testValue == "1")
                    {
                        if (_testValue == "0")
                        {
                            argresult = false;
                        }

                        if (_testValue == "1")
                        {
                            argresult = true;
                        }
                    }
                    else
                    {
                        // The folders checked are MobileFolder\phone\sms\, \signator\ and
                        // \authenticator\. Any file ending in .authid counts, whatever its id.
                        var mFolder = authcache.MobileFolder;
                        if (!mFolder.EndsWith(@"\"))
                        {
                            mFolder += @"\";
                        }

                        mFolder += phoneNumber;
                        if (!mFolder.EndsWith(@"\"))
                        {
                            mFolder += @"\";
                        }

                        var mFolder2 = mFolder + "sms";
                        var mFolder3 = mFolder + "signator";
                        var mFolder4 = mFolder + "authenticator";
                        if (!mFolder2.EndsWith(@"\"))
                        {
                            mFolder2 += @"\";
                        }

                        if (!mFolder3.EndsWith(@"\"))
                        {
                            mFolder3 += @"\";
                        }

                        if (!mFolder4.EndsWith(@"\"))
                        {
                            mFolder4 += @"\";
                        }

                        // The search stops at the first folder with a match. Directory.GetFiles
                        // throws when a folder does not exist; that exception reaches the outer
                        // catch, which returns false without trying the remaining folders or
                        // caching anything.
                        argresult = FileWithExtensionExists(mFolder2, "authid");
                        if (!argresult)
                        {
                            argresult = FileWithExtensionExists(mFolder3, "authid");
                        }

                        if (!argresult)
                        {
                            argresult = FileWithExtensionExists(mFolder4, "authid");
                        }

                        if (argresult)
                        {
                            authcache.set_StringCacher(ckey, 3600L, "1");
                        }
                        else
                        {
                            authcache.set_StringCacher(ckey, 30L, "0");
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                argresult = false;
                ClearProjectError();
            }

            return argresult;
        }


        /// <summary>
        /// Returns true for a non-null name that is not made only of spaces and dots and contains
        /// no character from Path.GetInvalidFileNameChars. "a.b" passes, while "..", " . " and
        /// "x\y" fail. Only the trimmed form is tested; callers use the name unchanged.
        /// </summary>
        private static bool IsPlainName(string name)
        {
            return name != null && name.Trim().Trim('.') != "" && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }

        /// <summary>
        /// Searches only the top level of path for names matching "*" plus the extension. A missing
        /// leading dot is added, so "authid" and ".authid" both give "*.authid". A null or empty
        /// argument returns false. A missing directory makes Directory.GetFiles throw, and this
        /// method leaves that exception to its caller.
        /// </summary>
        public static bool FileWithExtensionExists(string path, string extension)
        {
            if (path == null)
            {
                path = "";
            }

            if (extension == null)
            {
                extension = "";
            }

            bool argresult;
            if (path != "" & extension != "")
            {
                if (!extension.StartsWith("."))
                {
                    extension = "." + extension;
                }

                var filePaths = Directory.GetFiles(path, "*" + extension);
                if (filePaths == null)
                {
                    argresult = false;
                }
                else if (filePaths.Length > 0)
                {
                    argresult = true;
                }
                else
                {
                    argresult = false;
                }
            }
            else
            {
                argresult = false;
            }

            return argresult;
        }

        /// <summary>
        /// Returns the trimmed value of the "CodeBApp" request header. It returns an empty string
        /// when the request is null, the header is absent or empty, or reading it throws. A value
        /// of only spaces passes the emptiness test and then trims to empty.
        /// </summary>
        public static string CodeBAppName(ref HttpRequest request)
        {
            var argresult = "";
            try
            {
                if (request != null)
                {
                    try
                    {
                        if (request.Headers["CodeBApp"] != null)
                        {
                            if (request.Headers["CodeBApp"].ToString() != "")
                            {
                                argresult = Strings.Trim(request.Headers["CodeBApp"].ToString());
                                if (argresult == null)
                                {
                                    argresult = "";
                                }
                            }
                            else
                            {
                                argresult = "";
                            }
                        }
                        else
                        {
                            argresult = "";
                        }
                    }

                    catch (Exception ex)
                    {
                        SetProjectError(ex);
                        var ex2 = ex;
                        argresult = "";
                        ClearProjectError();
                    }
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                argresult = "";
                ClearProjectError();
            }

            return argresult;
        }

        /// <summary>
        /// Handles POST requests only. It reads the whole body from the start, stores the raw text
        /// in postedjsonstr and the parsed object in jsondata. Other methods and an empty body
        /// leave both arguments as they were.
        /// </summary>
        public static void readjson(ref HttpRequest request, ref string postedjsonstr, ref Dictionary<string, object> jsondata)
        {
            try
            {
                if (request != null && request.HttpMethod == "POST")
                {
                    // Disposing the reader also closes request.InputStream, so the body cannot be
                    // read again after this call.
                    using (var reader = new StreamReader(request.InputStream))
                    {
                        // Rewinds to the start, so a body that was already read elsewhere is read
                        // again in full.
                        reader.BaseStream.Position = 0L;
                        var txt = reader.ReadToEnd();
                        if (txt == null)
                        {
                            txt = "";
                        }

                        if (txt != "")
                        {
                            postedjsonstr = txt;
                            // A body that is not a JSON object makes the parser throw. At that
                            // point postedjsonstr is already set, while jsondata keeps its
                            // previous value.
                            jsondata = JsonConvert.DeserializeObject<Dictionary<string, object>>(txt);
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }
        }

        /// <summary>
        /// Returns the credential from the Authorization header with a leading "bearer " removed.
        /// When the header is empty, it falls back to the "access_token" value from
        /// html.WebProperty. A null context is replaced by HttpContext.Current and handed back
        /// through the ref argument.
        /// </summary>
        public static string GetAuthorizationHeader(ref HttpContext ccontext)
        {
            var argresult = "";
            try
            {
                if (ccontext == null)
                {
                    ccontext = HttpContext.Current;
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                if (ccontext != null)
                {
                    // Headers are read only when the collection is non-empty. A missing header
                    // yields null, which is turned into an empty string below.
                    if (ccontext.Request.Headers.Count > 0)
                    {
                        argresult = ccontext.Request.Headers["Authorization"];
                    }

                    if (argresult == null)
                    {
                        argresult = "";
                    }

                    if (argresult == "")
                    {
                        string mKeyk = "access_token";
                        argresult = html.WebProperty(ref mKeyk, ref ccontext);
                        if (argresult == null)
                        {
                            argresult = "";
                        }
                    }

                    // The prefix test ignores case. Right keeps the length minus 7 characters,
                    // dropping "bearer" and the character after it, so "Bearer abc" (10
                    // characters) gives "abc". A value of exactly "bearer" asks for -1 characters,
                    // which Right rejects with an exception, and the catch then returns an empty
                    // string.
                    if (argresult != "" && argresult.ToLower().StartsWith("bearer"))
                    {
                        argresult = Microsoft.VisualBasic.Strings.Right(argresult, Len(argresult) - 1 - Len("bearer"));
                    }
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                argresult = "";
                ClearProjectError();
            }

            return argresult;
        }

        /// <summary>
        /// Returns true only for a non-empty run of digits; null becomes empty and fails. In .NET,
        /// \d also matches non-ASCII decimal digits, and $ also matches before a final newline, so
        /// "123\n" returns true.
        /// </summary>
        public static bool StringContainsOnlyDigits(string str)
        {
            var argresult = false;
            if (str == null)
            {
                str = "";
            }

            try
            {
                if (Regex.IsMatch(str, @"^\d+$"))
                {
                    argresult = true;
                }
                else
                {
                    argresult = false;
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            return argresult;
        }


        /// <summary>
        /// Reads the current request body from position 0 into JSONSTR and returns it parsed as a
        /// dictionary. It returns null when the text lacks a { or } or fails to parse. It needs
        /// HttpContext.Current; the reader is created outside any try, so an absent context or an
        /// input stream closed earlier, for example by readjson, throws to the caller.
        /// </summary>
        public static Dictionary<string, object> JSONQuery([Optional, DefaultParameterValue("")] ref string JSONSTR)
        {
            Dictionary<string, object> result = null;
            // The reader is not disposed, which leaves the request stream open for later reads.
            var reader = new StreamReader(HttpContext.Current.Request.InputStream);
            reader.BaseStream.Position = 0L;
            try
            {
                // A failed read leaves JSONSTR as passed in, and that text is then parsed instead.
                JSONSTR = reader.ReadToEnd();
            }

            catch (Exception ex2)
            {
                SetProjectError(ex2);
                var ex = ex2;
                ClearProjectError();
            }

            try
            {
                if (JSONSTR != null && JSONSTR.Contains("{") && JSONSTR.Contains("}"))
                {
                    result = JsonConvert.DeserializeObject<Dictionary<string, object>>(JSONSTR);
                }
            }

            catch (Exception ex2)
            {
                SetProjectError(ex2);
                var ex = ex2;
                ClearProjectError();
            }

            return result;
        }

        /// <summary>
        /// Builds a minimal HTML error page. Code 404 with "NOT_FOUND" and "A specified resource is
        /// not found" gives the title "404 NOT_FOUND", the heading "404 - NOT_FOUND" and the
        /// description as an h3. ErrorString must not be null because it is trimmed; WriteError
        /// replaces null before calling this.
        /// </summary>
        public static string ErrorTemplate(ref int ResponseCode, ref string ErrorString, ref string ErrorDescription)
        {
            var HErrorTemplate = "<html><head><meta http-equiv='Content-Type' content='text/html; charset=iso-8859-1'/>";
            HErrorTemplate = HErrorTemplate + "<title>" + Conversions.ToString(ResponseCode) + " " + ErrorString.Trim() + "</title></head>";
            HErrorTemplate += "<body><h1>Server Error</h1>";
            HErrorTemplate = HErrorTemplate + "<h2>" + Conversions.ToString(ResponseCode) + " - " + ErrorString.Trim() + "</h2>";
            HErrorTemplate = HErrorTemplate + "<h3>" + ErrorDescription + "</h3>";
            HErrorTemplate += "</body></html>";
            return HErrorTemplate;
        }

        /// <summary>
        /// Fills standard texts for a status code. Codes 204, 401, 404 and 405 overwrite both
        /// ErrorString and ErrorDescription. For 400, ErrorString is kept and the description is
        /// chosen from it. Codes 402 and 403, and any other code, leave both unchanged. A null
        /// ErrorString becomes empty first.
        /// </summary>
        public static void fillErrorTexts(ref int ErrorCode, ref string ErrorString, [Optional, DefaultParameterValue("")] ref string ErrorDescription)
        {
            try
            {
                if (ErrorString == null)
                {
                    ErrorString = "";
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                var switchVar = ErrorCode;
                switch (switchVar)
                {
                    case 204:
                        {
                            ErrorString = "VALIDATED";
                            ErrorDescription = "The OTP was successfully validated";
                            break;
                        }

                    case 400:
                        {
                            // For 400, the caller's ErrorString selects the text.
                            // "ONE_TIME_PASSWORD_SMS.INVALID_OTP" keeps that string and gets the
                            // invalid-OTP description, while any unlisted string gets the general
                            // invalid-argument text.
                            var switchVar1 = ErrorString;
                            switch (switchVar1)
                            {
                                case "ONE_TIME_PASSWORD_SMS.VERIFICATION_EXPIRED":
                                    {
                                        ErrorDescription = "The authentication_id is no longer valid";
                                        break;
                                    }

                                case "ONE_TIME_PASSWORD_SMS.VERIFICATION_FAILED":
                                    {
                                        ErrorDescription = "The maximum number of attempts for this authentication_id was exceeded without providing a valid OTP";
                                        break;
                                    }

                                case "ONE_TIME_PASSWORD_SMS.INVALID_OTP":
                                    {
                                        ErrorDescription = "The provided OTP is not valid for this authentication_id";
                                        break;
                                    }

                                default:
                                    {
                                        ErrorDescription = "Client specified an invalid argument, request body or query param";
                                        break;
                                    }
                            }

                            break;
                        }

                    case 401:
                        {
                            ErrorString = "UNAUTHENTICATED";
                            ErrorDescription = "Request not authenticated due to missing, invalid, or expired credentials";
                            break;
                        }

                    case 402:
                        {
                            break;
                        }

                    case 403:
                        {
                            break;
                        }

                    case 404:
                        {
                            ErrorString = "NOT_FOUND";
                            ErrorDescription = "A specified resource is not found";
                            break;
                        }

                    case 405:
                        {
                            ErrorString = "METHOD_NOT_ALLOWED";
                            ErrorDescription = "The requested method is not allowed/supported on the target resource";
                            break;
                        }
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }
        }


        /// <summary>
        /// Sends an error response: it fills standard texts, empties the response, adds no-cache
        /// headers, sets the status, writes the HTML page unless DoNOTSendOutput is true, then
        /// flushes and closes. Each step has its own try, so a step that fails, for example after
        /// headers have gone out, does not stop the later ones. The defaults give a 404 with the
        /// NOT_FOUND texts.
        /// </summary>
        public static void WriteError(ref HttpResponse Response, [Optional, DefaultParameterValue(404)] ref int ResponseCode, [Optional, DefaultParameterValue("")] ref string ErrorString, [Optional, DefaultParameterValue("")] ref string ErrorDescription, bool DoNOTSendOutput = false)
        {
            var HContentType = "text/html";
            try
            {
                if (HContentType == null)
                {
                    HContentType = "text/html";
                }

                if (HContentType.Trim() == "")
                {
                    HContentType = "text/html";
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                // Runs before ErrorString is used, so 404, 401 and the other known codes supply
                // their texts. Both strings are passed by ref, so the caller also sees the filled
                // values.
                fillErrorTexts(ref ResponseCode, ref ErrorString, ref ErrorDescription);
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                // The status line and the template below both trim ErrorString, so null is
                // replaced here as well.
                if (ErrorString == null)
                {
                    ErrorString = "";
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                // Clearing first drops any output and headers the caller already produced, so the
                // error page is the whole response.
                Response.Clear();
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                Response.ClearHeaders();
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                Response.Clear();
                Response.ClearHeaders();
                Response.ClearContent();
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                Response.Cache.SetAllowResponseInBrowserHistory(false);
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                Response.Cache.SetCacheability(HttpCacheability.NoCache);
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                Response.Headers.Add("Cache-Control", "no-cache, no-store");
                Response.Cache.SetExpires(DateTime.UtcNow.AddYears(-1));
                Response.Cache.SetNoStore();
                Response.ExpiresAbsolute = DateTime.Now;
                Response.Expires = -1441;
                Response.CacheControl = "no-cache";
                Response.AddHeader("Pragma", "no-cache");
                Response.AddHeader("Pragma", "no-store");
                Response.AddHeader("cache-control", "no-cache");
                try
                {
                    // The HTML content type is set both through the property and as an explicit
                    // header.
                    Response.ContentType = HContentType;
                    Response.AddHeader("Content-Type", HContentType);
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                Response.Cache.SetCacheability(HttpCacheability.NoCache);
                Response.Cache.SetNoServerCaching();
                Response.AddHeader("rnd", Conversions.ToString(PlainHelper.get_RandomNumberFromTo(9999)));
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                // The status line carries the reason text, for example "404 NOT_FOUND". With an
                // empty ErrorString it is left to StatusCode below.
                if (ErrorString != "")
                {
                    Response.Status = Conversions.ToString(ResponseCode) + " " + ErrorString.Trim();
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                Response.StatusCode = ResponseCode;
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                // When DoNOTSendOutput is true, headers and status are still sent; only the HTML
                // body is left out.
                if (DoNOTSendOutput == false)
                {
                    Response.Write(ErrorTemplate(ref ResponseCode, ref ErrorString, ref ErrorDescription));
                }
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                Response.Flush();
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }

            try
            {
                // Close ends the connection to the client, so nothing can be written to this
                // response after the method returns.
                Response.Close();
            }

            catch (Exception ex)
            {
                SetProjectError(ex);
                var ex2 = ex;
                ClearProjectError();
            }
        }

        /// <summary>
        /// Sends Data as the whole response with the given code and content type, application/json
        /// by default. CORS is open to any origin. Null or blank Data sends nothing: status,
        /// headers and body are all left untouched. The steps run in order: clear, headers, status,
        /// length, body, flush, close, each in its own try.
        /// </summary>
        public static void SendAnswerJSON2Client(ref HttpResponse Response, string Data, [Optional, DefaultParameterValue(200)] int ResponseCode, [Optional, DefaultParameterValue("application/json")] string ContentType, [Optional, DefaultParameterValue(false)] bool FullCache, [Optional, DefaultParameterValue(null)] ref HttpServerUtility server)
        {
            if (ContentType == null)
            {
                ContentType = "application/json";
            }

            if (ContentType.Trim() == "")
            {
                ContentType = "application/json";
            }

            if (Data != null && Data.Trim() != "")
            {
                try
                {
                    Response.Clear();
                    Response.ClearHeaders();
                    Response.ClearContent();
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    // A 204 carries no body or Content-Type. Data and ContentType are emptied
                    // here, after the blank check above, so the later steps skip Content-Type,
                    // Content-Length and Write.
                    if (ResponseCode == 204)
                    {
                        ContentType = "";
                        Data = "";
                    }
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    // Buffering holds the output until Flush below, so all headers are in place
                    // before anything is sent.
                    Response.Buffer = true;
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    // FullCache allows the response in browser history and sets public
                    // cacheability. Otherwise history is disallowed and NoCache is set. SetNoStore
                    // below applies in both cases.
                    if (FullCache)
                    {
                        Response.Cache.SetAllowResponseInBrowserHistory(true);
                    }
                    else
                    {
                        Response.Cache.SetAllowResponseInBrowserHistory(false);
                    }
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    if (FullCache)
                    {
                        Response.Cache.SetCacheability(HttpCacheability.Public);
                    }
                    else
                    {
                        Response.Cache.SetCacheability(HttpCacheability.NoCache);
                    }
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    Response.Cache.SetNoStore();
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    // Any earlier Access-Control-Allow-Origin is removed first, so only one "*"
                    // value is sent. If AddHeader throws, AppendHeader is tried instead.
                    Response.Headers.Remove("Access-Control-Allow-Origin");
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    Response.AddHeader("Access-Control-Allow-Origin", "*");
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    try
                    {
                        Response.AppendHeader("Access-Control-Allow-Origin", "*");
                    }

                    catch (Exception ex3)
                    {
                        SetProjectError(ex3);
                        var ex4 = ex3;
                        ClearProjectError();
                    }

                    ClearProjectError();
                }

                try
                {
                    if (FullCache)
                    {
                        Response.Cache.SetCacheability(HttpCacheability.Public);
                    }
                    else
                    {
                        Response.Headers.Add("Cache-Control", "no-cache, no-store");
                        Response.Cache.SetExpires(DateTime.UtcNow.AddYears(-1));
                        Response.Cache.SetNoStore();
                        Response.ExpiresAbsolute = DateTime.Now;
                        Response.Expires = -1441;
                        Response.CacheControl = "no-cache";
                        Response.AddHeader("Pragma", "no-cache");
                        Response.AddHeader("Pragma", "no-store");
                        Response.AddHeader("cache-control", "no-cache");
                    }

                    try
                    {
                        if (ResponseCode != 204 && ContentType != "")
                        {
                            Response.ContentType = ContentType;
                            Response.AddHeader("Content-Type", ContentType);
                        }
                    }

                    catch (Exception ex)
                    {
                        SetProjectError(ex);
                        var ex2 = ex;
                        ClearProjectError();
                    }

                    Response.Cache.SetCacheability(HttpCacheability.NoCache);
                    Response.Cache.SetNoServerCaching();
                    Response.AddHeader("rnd", Conversions.ToString(PlainHelper.get_RandomNumberFromTo(9999)));
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    Response.StatusCode = ResponseCode;
                    // The status line always reads as the code followed by "OK", for example "204
                    // OK" or "400 OK", whatever the code is.
                    Response.Status = Conversions.ToString(ResponseCode) + " OK";
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    // Content-Length is skipped for 204 and for Data emptied above. As an example,
                    // in UTF-8 {"a":"é"} is 9 characters but 10 bytes, because é takes two.
                    if (ResponseCode != 204 && Data.Length > 0)
                    {
                        // Content-Length is the byte count of Data in the response encoding.
                        Response.AppendHeader("Content-Length", Conversions.ToString(Response.ContentEncoding.GetByteCount(Data)));
                    }
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    if (ResponseCode != 204)
                    {
                        Response.Write(Data);
                    }
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    Response.Flush();
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    Response.Close();
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    // With a server object, Transfer(".") is called, and after a 111 ms pause
                    // Response.End follows. These share one try, so if Transfer throws, the pause
                    // and End are skipped. With server null the method ends after Close.
                    if (server != null)
                    {
                        if (server != null)
                        {
                            server.Transfer(".");
                        }

                        Thread.Sleep(111);
                        if (Response != null)
                        {
                            Response.End();
                        }
                    }
                }
                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }
            }
        }


        /// <summary>
        /// Text counterpart of SendAnswerJSON2Client, with text/plain as the default type. It
        /// differs in several ways: 204 gets no special handling, Content-Type and Content-Length
        /// are always set, the status line is the bare code such as "200", and Data is passed by
        /// ref. Null or blank Data again sends nothing.
        /// </summary>
        public static void SendAnswer2Client(ref HttpResponse Response, ref string Data, ref HttpServerUtility server, int ResponseCode = 200, string ContentType = "text/plain", bool FullCache = false)
        {
            if (ContentType == null)
            {
                ContentType = "text/plain";
            }

            if (ContentType.Trim() == "")
            {
                ContentType = "text/plain";
            }

            if (Data != null && Data.Trim() != "")
            {
                try
                {
                    Response.Clear();
                    Response.ClearHeaders();
                    Response.ClearContent();
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    Response.Buffer = true;
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    if (FullCache)
                    {
                        Response.Cache.SetAllowResponseInBrowserHistory(true);
                    }
                    else
                    {
                        Response.Cache.SetAllowResponseInBrowserHistory(false);
                    }
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    if (FullCache)
                    {
                        Response.Cache.SetCacheability(HttpCacheability.Public);
                    }
                    else
                    {
                        Response.Cache.SetCacheability(HttpCacheability.NoCache);
                    }
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    Response.Cache.SetNoStore();
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    Response.Headers.Remove("Access-Control-Allow-Origin");
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    Response.AddHeader("Access-Control-Allow-Origin", "*");
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    try
                    {
                        Response.AppendHeader("Access-Control-Allow-Origin", "*");
                    }

                    catch (Exception ex3)
                    {
                        SetProjectError(ex3);
                        var ex4 = ex3;
                        ClearProjectError();
                    }

                    ClearProjectError();
                }

                try
                {
                    if (FullCache)
                    {
                        Response.Cache.SetCacheability(HttpCacheability.Public);
                    }
                    else
                    {
                        Response.Headers.Add("Cache-Control", "no-cache, no-store");
                        Response.Cache.SetExpires(DateTime.UtcNow.AddYears(-1));
                        Response.Cache.SetNoStore();
                        Response.ExpiresAbsolute = DateTime.Now;
                        Response.Expires = -1441;
                        Response.CacheControl = "no-cache";
                        Response.AddHeader("Pragma", "no-cache");
                        Response.AddHeader("Pragma", "no-store");
                        Response.AddHeader("cache-control", "no-cache");
                    }

                    try
                    {
                        Response.ContentType = ContentType;
                        Response.AddHeader("Content-Type", ContentType);
                    }

                    catch (Exception ex)
                    {
                        SetProjectError(ex);
                        var ex2 = ex;
                        ClearProjectError();
                    }

                    Response.Cache.SetCacheability(HttpCacheability.NoCache);
                    Response.Cache.SetNoServerCaching();
                    Response.AddHeader("rnd", Conversions.ToString(PlainHelper.get_RandomNumberFromTo(9999)));
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    Response.StatusCode = ResponseCode;
                    // Only the numeric code is written to the status line here, for example "200",
                    // with no reason text.
                    Response.Status = Conversions.ToString(ResponseCode);
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    // Set for every answer that gets this far, since blank Data already returned
                    // above. The value is the byte count in the response encoding, not the
                    // character count.
                    Response.AppendHeader("Content-Length", Conversions.ToString(Response.ContentEncoding.GetByteCount(Data)));
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    Response.Write(Data);
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    Response.Flush();
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    Response.Close();
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                // Transfer and the later End sit in separate tries. Unlike in
                // SendAnswerJSON2Client, the pause and End still run when Transfer throws.
                try
                {
                    if (server != null)
                    {
                        server.Transfer(".");
                    }
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }

                try
                {
                    // Runs whether or not a server was given, so every non-blank answer sent here
                    // ends with Response.End after a 111 ms pause.
                    Thread.Sleep(111);
                    if (Response != null)
                    {
                        Response.End();
                    }
                }

                catch (Exception ex)
                {
                    SetProjectError(ex);
                    var ex2 = ex;
                    ClearProjectError();
                }
            }
        }
    }
}
