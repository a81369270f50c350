namespace DortaLia
{
    internal static class CredentialProviderDisabler
    {
        /// <summary>
        /// Hides the Windows smart card tile on the logon screen: LogonUI skips a credential
        /// provider whose key holds Disabled = 1. Needs write access to HKLM; a failed write is
        /// swallowed by the registry helper.
        /// </summary>
        public static void DisableSmartCardCredentialProvider()
        {
            PlainHelper.set_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Authentication\\Credential Providers\\{8FD7E19C-3BF7-489B-A72C-846AB3678C96}\\Disabled", true, true, "1");
        }
    }
}
