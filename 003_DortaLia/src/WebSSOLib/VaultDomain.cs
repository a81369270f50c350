/*
 * Describes one site entry. It holds a domain rule with a match mode, flags for login behaviour, a
 * list of allowed paths as PathRule objects, selector strings for the username, password and OTP
 * fields, a legacy form selector, an exe file name, and the VaultAccount list of credentials that
 * belong to the entry. The constructor gives every member a value that is not null.
 */
using System.Collections.Generic;

namespace WebSSOLib
{
    internal class VaultDomain
    {
        private bool _Enabled;
        private string _DomainRule;
        private string _MatchMode;
        private string _Notes;
        private bool _OnlyKnownLoginUrls;
        private bool _AllowAutoSubmit;
        private bool _AllowIframes;
        private List<PathRule> _AllowedPaths;
        private string _SelectorUsername;
        private string _SelectorPassword;
        private string _SelectorOtp;
        private List<VaultAccount> _Accounts;
        private bool _AllowShowInSysTray;
        private string _LegacyFormSelector;
        private string _ExeFile;

        public VaultDomain()
        {
            // By default the entry is enabled, matches with "ExactHost" and only allows known
            // login URLs. Auto-submit, iframes and showing in the system tray are all turned off.
            Enabled = true;
            DomainRule = "";
            MatchMode = "ExactHost";
            Notes = "";
            OnlyKnownLoginUrls = true;
            AllowAutoSubmit = false;
            AllowIframes = false;
            // Both lists start empty instead of null, so callers can add items right away without
            // checking first. The setters do not check their values and will accept null.
            AllowedPaths = new List<PathRule>();
            SelectorUsername = "";
            SelectorPassword = "";
            SelectorOtp = "";
            Accounts = new List<VaultAccount>();
            AllowShowInSysTray = false;
            LegacyFormSelector = "";
            ExeFile = "";
        }

        public bool Enabled { get => _Enabled; set => _Enabled = value; }
        public string DomainRule { get => _DomainRule; set => _DomainRule = value; }
        /// <summary>
        /// MatchMode is a free string that is not checked against any fixed set of values.
        /// </summary>
        public string MatchMode { get => _MatchMode; set => _MatchMode = value; }
        public string Notes { get => _Notes; set => _Notes = value; }
        public bool OnlyKnownLoginUrls { get => _OnlyKnownLoginUrls; set => _OnlyKnownLoginUrls = value; }
        public bool AllowAutoSubmit { get => _AllowAutoSubmit; set => _AllowAutoSubmit = value; }
        public bool AllowIframes { get => _AllowIframes; set => _AllowIframes = value; }
        /// <summary>
        /// Setting AllowedPaths or Accounts stores the given list object itself, so later changes
        /// made through either reference show up in both places.
        /// </summary>
        public List<PathRule> AllowedPaths { get => _AllowedPaths; set => _AllowedPaths = value; }
        public string SelectorUsername { get => _SelectorUsername; set => _SelectorUsername = value; }
        public string SelectorPassword { get => _SelectorPassword; set => _SelectorPassword = value; }
        public string SelectorOtp { get => _SelectorOtp; set => _SelectorOtp = value; }
        public List<VaultAccount> Accounts { get => _Accounts; set => _Accounts = value; }
        public bool AllowShowInSysTray { get => _AllowShowInSysTray; set => _AllowShowInSysTray = value; }
        public string LegacyFormSelector { get => _LegacyFormSelector; set => _LegacyFormSelector = value; }
        public string ExeFile { get => _ExeFile; set => _ExeFile = value; }
    }
}
