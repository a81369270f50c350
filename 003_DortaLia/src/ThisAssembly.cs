/// <summary>
/// Compile-time constants that describe the built assembly: its version strings, name, title, build
/// configuration, source commit, strong-name public key and token, and root namespace.
/// </summary>
internal static class ThisAssembly
{
    internal const string AssemblyVersion = "1.8.5";

    internal const string AssemblyFileVersion = "1.8.5.50";

    /// <summary>
    /// The informational version is the assembly version joined by '+' to the first characters of
    /// the commit id.
    /// </summary>
    internal const string AssemblyInformationalVersion = "1.8.5+7c84121dcd";

    internal const string AssemblyName = "BouncyCastle.Crypto";

    internal const string AssemblyTitle = "BouncyCastle.Crypto";

    internal const string AssemblyConfiguration = "Release";

    internal const string GitCommitId = "7c84121dcd71fed6cb7ac274e186c83f0e0877ee";

    internal const string PublicKey = "002400000480000094000000060200000024000052534131000400000100010083a6a1d0d41b8a0fd3061c8dd2ba14da98f9bf53576ad386a4d021abd235ee41bc5416683314816908765fac4951301e159153cf02bf1b31bec8a2ce6c0110c30cc7bef54e514d530b703d37629078ab3ecce1afa5ed3f9d63f3b50398188a811ada59827b9e1a4eeeb87d05e4afe45befd69bf2cdfd37f38334b748c8cb7fbc";

    /// <summary>
    /// Const values are compiled into each call site that references them.
    /// </summary>
    internal const string PublicKeyToken = "0e99375e54769942";

    internal const string RootNamespace = "crypto";
}
