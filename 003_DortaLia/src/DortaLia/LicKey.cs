using System;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace DortaLia
{
    /// <summary>
    /// Licence keys of the product and the stored key list. No key format is known here, so no key
    /// is accepted: every key is invalid, has no product and no licensed users, and none is
    /// whitelisted. The key list is kept in the registry under Software\Selravio, in the value
    /// named by the Base32 form of the product name without '=' padding (the value the online
    /// check clears when the server refuses a key).
    /// </summary>
    internal class LicKey
    {
        public enum Products
        {
            unknown,
            SmartLogin
        }

        private readonly string Seed;

        public LicKey(string seed)
        {
            Seed = seed;
        }

        public bool get_LicenseValid(string key)
        {
            return false;
        }

        public Products get_LicenseProduct(string key, bool online)
        {
            return Products.unknown;
        }

        public static int get_Licensed_User(string keys, Products product)
        {
            return 0;
        }

        public static bool get_is_keyWhitelisted(string key)
        {
            return false;
        }

        private static string RegistryPath(Products product, string subkey, bool currentUser)
        {
            string valueName = Strings.Replace(Base32.ToBase32String(Encoding.ASCII.GetBytes(product.ToString()), true), "=", "");
            string path = (currentUser ? "HKCU" : "HKLM") + "\\Software\\Selravio\\";
            if (subkey != null && Operators.CompareString(subkey.Trim(), "", false) != 0)
                path = path + subkey.Trim() + "\\";
            return path + valueName;
        }

        /// <summary>
        /// The stored keys of a product: one key or a comma-separated list; "" when none is stored.
        /// </summary>
        public static string get_Registry_LicenseCSV(Products product, string subkey, bool currentUser)
        {
            return PlainHelper.get_RegistryRW_STR(RegistryPath(product, subkey, currentUser), true, false);
        }

        public static void set_Registry_LicenseCSV(Products product, string subkey, bool currentUser, string value)
        {
            PlainHelper.set_RegistryRW_STR(RegistryPath(product, subkey, currentUser), true, false, value);
        }
    }
}
