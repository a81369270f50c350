using System;

namespace DortaLia
{
    /// <summary>
    /// Carries a new username and password pair to event handlers.
    /// </summary>
    class NewCredentialsEventArgs : EventArgs
    {
        private string _Username;
        private string _Password;

        public string Username
        {
            get
            {
                return _Username;
            }
            set
            {
                _Username = value;
            }
        }

        public string Password
        {
            get
            {
                return _Password;
            }
            set
            {
                _Password = value;
            }
        }

        /// <summary>
        /// Null arguments become empty strings, so handlers never see a null from the constructor,
        /// though the setters still accept null later.
        /// </summary>
        public NewCredentialsEventArgs(string _Username, string _Password)
        {
            if (_Username == null)
            {
                _Username = "";
            }
            if (_Password == null)
            {
                _Password = "";
            }
            this.Username = _Username;
            this.Password = _Password;
        }
    }

}
