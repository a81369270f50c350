namespace stickcredentials
{
    /// <summary>
    /// One account on a token (card or USB stick), stored in the token file's JSON map under
    /// "domain\user" in lower case. Token is the password with the padding appended, encrypted
    /// under the token serial, the logon PIN and the padding.
    /// </summary>
    public struct StickUser
    {
        public string Username;
        public string Domainname;
        public string Token;
        public string Action;
        public string BluetoothFactor;
        public string BluetoothTrigger;
        public string Comment;
    }

    /// <summary>
    /// A user's record in the directory: the account and the card serials allowed to log it on.
    /// </summary>
    public struct ADCredentials
    {
        public string Username;
        public string Password;
        public string Domainname;
        public CardSerialAndPIN[] AllowedSerials;
    }

    public struct CardSerialAndPIN
    {
        public string Serial;
    }
}
