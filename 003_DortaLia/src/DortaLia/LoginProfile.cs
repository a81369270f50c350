namespace DortaLia
{
    /// <summary>
    /// The login controls of one window, found by its title. Stored as JSON in the registry value
    /// LegacyProfile\&lt;title&gt; and as a vault entry's form selector. A control that was not
    /// picked is null.
    /// </summary>
    internal class LoginProfile
    {
        private string _ProfileName;
        private string _WindowTitle;
        private ElementIdentity _UserField;
        private ElementIdentity _PassField;
        private ElementIdentity _LoginButton;
        private ElementIdentity _PreClick;

        public LoginProfile()
        {
            _ProfileName = "";
            _WindowTitle = "";
        }

        public string ProfileName
        {
            get
            {
                return _ProfileName;
            }

            set
            {
                _ProfileName = value;
            }
        }

        public string WindowTitle
        {
            get
            {
                return _WindowTitle;
            }

            set
            {
                _WindowTitle = value;
            }
        }

        public ElementIdentity UserField
        {
            get
            {
                return _UserField;
            }

            set
            {
                _UserField = value;
            }
        }

        public ElementIdentity PassField
        {
            get
            {
                return _PassField;
            }

            set
            {
                _PassField = value;
            }
        }

        public ElementIdentity LoginButton
        {
            get
            {
                return _LoginButton;
            }

            set
            {
                _LoginButton = value;
            }
        }

        /// <summary>
        /// A control clicked before the fields are filled in, for example a "switch user" button.
        /// </summary>
        public ElementIdentity PreClick
        {
            get
            {
                return _PreClick;
            }

            set
            {
                _PreClick = value;
            }
        }
    }
}
