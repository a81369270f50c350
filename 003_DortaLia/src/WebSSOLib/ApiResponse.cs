namespace WebSSOLib
{
    /// <summary>
    /// Classe POCO renvoyée par votre API
    /// </summary>
    internal class ApiResponse
    {
        private bool _success;

        /// <summary>
        /// server message if !== ""
        /// </summary>
        private string _message;


        private bool _validity;

        public bool success { get { return _success; } set { _success = value; } }

        /// <summary>
        /// server message if !== ""
        /// </summary>
        public string message { get { return _message; } set { _message = value; } }

        public bool validity { get { return _validity; } set { _validity = value; } }

        /// <summary>
        /// By default success is false and validity is true; a JSON reply that leaves out a field
        /// keeps these values.
        /// </summary>
        public ApiResponse()
        {
            success = false;
            message = "";
            validity = true;

            success = false;
            message = "";
            validity = true;
        }
    }
}
