/*
 * Stores the login details of one account: a label, username and password, the settings for
 * one-time codes, an assigned NFC card string and a default flag. The constructor fills every
 * string with an empty value and gives the code settings fixed starting values.
 */
namespace WebSSOLib
{
    internal class VaultAccount
    {
        private string _Label;
        private string _Username;
        private string _Password;
        private string _OTPKey;
        private int _OTPDigits;
        private int _OTPAlgo;
        private int _OTPPeriod;
        private string _OTPHost;
        private string _AssignedNFCCard;
        private bool _IsDefault;

        public VaultAccount()
        {
            Label = "";
            Username = "";
            Password = "";
            OTPKey = "";
            // The codes start at 6 digits with a 30-second period. OTPAlgo is an integer code that
            // starts at 0, and nothing in this class checks the range of any of these values.
            OTPDigits = 6;
            OTPAlgo = 0;
            OTPPeriod = 30;
            OTPHost = "";
            AssignedNFCCard = "";
            // IsDefault is only a plain flag, and this class does nothing to keep a single account
            // marked as default.
            IsDefault = false;
        }

        public string Label { get => _Label; set => _Label = value; }
        public string Username { get => _Username; set => _Username = value; }
        public string Password { get => _Password; set => _Password = value; }
        public string OTPKey { get => _OTPKey; set => _OTPKey = value; }
        public int OTPDigits { get => _OTPDigits; set => _OTPDigits = value; }
        public int OTPAlgo { get => _OTPAlgo; set => _OTPAlgo = value; }
        public int OTPPeriod { get => _OTPPeriod; set => _OTPPeriod = value; }
        public string OTPHost { get => _OTPHost; set => _OTPHost = value; }
        public string AssignedNFCCard { get => _AssignedNFCCard; set => _AssignedNFCCard = value; }
        public bool IsDefault { get => _IsDefault; set => _IsDefault = value; }
    }
}
