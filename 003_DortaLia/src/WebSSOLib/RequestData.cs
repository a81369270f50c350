/*
 * Holds the fields of a license request that LicenseApiClient serializes to JSON; every property
 * starts as an empty string except ServerTime, which is stamped when the object is built.
 */
using System;

namespace WebSSOLib
{
    internal class RequestData
    {
        /// <summary>
        /// license key
        /// </summary>
        private string _license;
        private string _ServerTime;
        private string _domain;
        private string _message;
        private string _action;

        public string license { get { return _license; } set { _license = value; } }
        
        public string ServerTime { get { return _ServerTime; } set { _ServerTime = value; } }
        public string domain { get { return _domain; } set { _domain = value; } }
        public string message { get { return _message; } set { _message = value; } }
        public string action { get { return _action; } set { _action = value; } }

        public RequestData()
        {
            license = "";
            ServerTime = "";
            domain = "";
            message = "";
            action = "";

            license = "";
            domain = "";
            message = "";
            // Uses the local clock, day-month-year with 24-hour time; the ':' in the format takes
            // the current culture's time separator.
            ServerTime = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
            action = "";
        }
    }
}
