/*
 * Carries the result of an API call as a success flag, a text message and a password validity
 * flag.
 */
namespace DortaLia
{
    class ApiResponse
    {
        // API Status
        private bool _success;
        public bool success
        {
            get { return _success; }
            set { _success = value; }
        }

        // API message
        private string _message;
        public string message
        {
            get { return _message; }
            set { _message = value; }
        }

        // Password Validity
        private bool _validity;
        public bool validity
        {
            get { return _validity; }
            set { _validity = value; }
        }

        /// <summary>
        /// A new response starts as failed with an empty message, while validity starts true and
        /// must be set false explicitly.
        /// </summary>
        public ApiResponse()
        {
            success = false;
            message = "";
            validity = true;
        }
    }
    
}
