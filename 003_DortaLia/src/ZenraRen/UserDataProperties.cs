/*
 * Finds the current Windows user's name, domain, SID and user principal name (the name@domain
 * form) through Win32 calls, and records mappings between them as registry strings through
 * PlainHelper. GetUserData gathers the four values, with GetCurrentUserSID reading the SID from
 * the process token. EvalUserData writes these values under HKCU and HKLM. GetUPNFromSID resolves
 * a SID to a UPN, first from the identity cache and then from values written earlier. Each step
 * catches its own exceptions, so callers get empty strings instead of errors, and a failed
 * registry write does not stop the next one.
 */
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ZenraRen
{
  [StandardModule]
  internal sealed class UserDataProperties
  {
    /// <summary>
    /// Access right requested from OpenProcessToken; GetCurrentUserSID passes the same value as the
    /// literal 8U.
    /// </summary>
    private const uint TOKEN_QUERY = 8;

    /// <summary>
    /// Returns nonzero on success; userNameSize carries the buffer capacity in characters on input.
    /// </summary>
    [DllImport("secur32.dll", CharSet = CharSet.Auto)]
    private static extern int GetUserNameEx(
      int nameFormat,
      StringBuilder userName,
      ref int userNameSize);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(
      IntPtr ProcessHandle,
      uint DesiredAccess,
      ref IntPtr TokenHandle);

    /// <summary>
    /// Called twice by GetCurrentUserSID: once with a null buffer to learn the needed size in
    /// ReturnLength, then with a buffer of that size.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GetTokenInformation(
      IntPtr TokenHandle,
      UserDataProperties.TOKEN_INFORMATION_CLASS TokenInformationClass,
      IntPtr TokenInformation,
      uint TokenInformationLength,
      ref uint ReturnLength);

    /// <summary>
    /// Writes into strSID a string that the system allocates, which must be released with
    /// LocalFree.
    /// </summary>
    [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool ConvertSidToStringSid(IntPtr pSID, ref IntPtr strSID);

    [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
    private static extern IntPtr LocalFree(IntPtr hMem);

    /// <summary>
    /// Returns a pseudo-handle for the current process, which needs no closing.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern IntPtr GetCurrentProcess();

    /// <summary>
    /// Resolves a SID to a UPN, persisting what it finds from the identity cache so it can be read
    /// back later. Returns an empty string when no source yields a value containing @.
    /// </summary>
    public static string GetUPNFromSID([Optional, DefaultParameterValue("")] ref string SID)
    {
      string upnfromSid = "";
      try
      {
        if (SID == null)
          SID = "";
        // A blank or whitespace SID means the current user; because SID is passed by reference,
        // the caller also receives the SID that was looked up.
        if (Operators.CompareString(SID.Trim(), "", false) == 0)
          SID = UserDataProperties.GetCurrentUserSID();
      }
      catch (Exception ex)
      {
        ProjectData.SetProjectError(ex);
        Exception exception = ex;
        // If the token lookup throws, the empty SID skips every lookup and the method returns an
        // empty string.
        SID = "";
        ProjectData.ClearProjectError();
      }
      try
      {
        if (SID != null && Operators.CompareString(SID, "", false) != 0)
        {
          // A missing value becomes empty so the Contains test cannot throw; only a value
          // containing @ is accepted as a UPN.
          string cachedUserName = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\UserName", false, false) ?? "";
          if (cachedUserName.Contains("@"))
          {
            upnfromSid = cachedUserName;
            try
            {
              // Each write sits in its own try, so a denied HKU or HKLM write does not keep later
              // ones from running. These SID-keyed copies are what the fallback branch below reads
              // when the cache entry is gone.
              PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + SID, true, false, upnfromSid);
            }
            catch (Exception ex)
            {
              ProjectData.SetProjectError(ex);
              ProjectData.ClearProjectError();
            }
            try
            {
              PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + SID, true, false, upnfromSid);
            }
            catch (Exception ex)
            {
              ProjectData.SetProjectError(ex);
              ProjectData.ClearProjectError();
            }
            // SAM name and provider name together form a provider\SAM pair; the pair mappings are
            // written only when both are non-blank.
            string samName = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\SAMName", false, false);
            if (samName != null && Operators.CompareString(samName.Trim(), "", false) != 0)
            {
              string providerName = PlainHelper.get_RegistryRW_STR("HKLM\\SOFTWARE\\Microsoft\\IdentityStore\\Cache\\" + SID + "\\IdentityCache\\" + SID + "\\ProviderName", false, false);
              if (providerName != null && Operators.CompareString(providerName.Trim(), "", false) != 0)
              {
                try
                {
                  PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + providerName + "\\" + samName, true, false, upnfromSid);
                }
                catch (Exception ex)
                {
                  ProjectData.SetProjectError(ex);
                  ProjectData.ClearProjectError();
                }
                try
                {
                  PlainHelper.set_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + upnfromSid, true, false, providerName + "\\" + samName);
                }
                catch (Exception ex)
                {
                  ProjectData.SetProjectError(ex);
                  ProjectData.ClearProjectError();
                }
                try
                {
                  PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + providerName + "\\" + samName, true, false, upnfromSid);
                }
                catch (Exception ex)
                {
                  ProjectData.SetProjectError(ex);
                  ProjectData.ClearProjectError();
                }
                try
                {
                  PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + upnfromSid, true, false, providerName + "\\" + samName);
                }
                catch (Exception ex)
                {
                  ProjectData.SetProjectError(ex);
                  ProjectData.ClearProjectError();
                }
              }
            }
          }
          // Fallback when the cache gives no UPN: the per-user HKU copy is tried before the HKLM
          // copy, and either is used only if it contains @.
          if (!(cachedUserName ?? "").Contains("@"))
          {
            string storedUpn = PlainHelper.get_RegistryRW_STR("HKU\\" + SID + "\\Software\\MiteTia\\User\\" + SID, true, false) ?? "";
            if (!storedUpn.Contains("@"))
              storedUpn = PlainHelper.get_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + SID, true, false) ?? "";
            if (storedUpn.Contains("@"))
              upnfromSid = storedUpn;
          }
        }
      }
      catch (Exception ex)
      {
        ProjectData.SetProjectError(ex);
        Exception exception = ex;
        ProjectData.ClearProjectError();
      }
      // Empty string when no source produced a UPN.
      return upnfromSid ?? "";
    }

    public static void EvalUserData()
    {
      try
      {
        string Username = "";
        string DomainName = "";
        string UPN = "";
        string SID = "";
        try
        {
          // GetUserData catches its own failures, so any field it could not read stays empty and
          // the check below then skips the writes.
          UserDataProperties.GetUserData(ref Username, ref DomainName, ref UPN, ref SID);
        }
        catch (Exception ex)
        {
          ProjectData.SetProjectError(ex);
          Exception exception = ex;
          ProjectData.ClearProjectError();
        }
        // All three strings must be non-null and non-empty and the UPN must contain @; otherwise
        // nothing is written.
        if (UPN != null && Username != null && DomainName != null && Operators.CompareString(UPN, "", false) != 0 && UPN.Contains("@") && Operators.CompareString(DomainName, "", false) != 0 & Operators.CompareString(Username, "", false) != 0)
        {
          try
          {
            PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + DomainName + "\\" + Username, true, false, UPN);
          }
          catch (Exception ex)
          {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
          }
          try
          {
            PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + UPN, true, false, DomainName + "\\" + Username);
          }
          catch (Exception ex)
          {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
          }
          try
          {
            // The SID mapping is skipped when the token lookup failed, while the name mappings are
            // still written.
            if (SID != null && Operators.CompareString(SID, "", false) != 0)
              PlainHelper.set_RegistryRW_STR("HKCU\\Software\\MiteTia\\User\\" + SID, true, false, UPN);
          }
          catch (Exception ex)
          {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
          }
          try
          {
            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + DomainName + "\\" + Username, true, false, UPN);
          }
          catch (Exception ex)
          {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
          }
          try
          {
            PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + UPN, true, false, DomainName + "\\" + Username);
          }
          catch (Exception ex)
          {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
          }
          try
          {
            if (SID != null && Operators.CompareString(SID, "", false) != 0)
              PlainHelper.set_RegistryRW_STR("HKLM\\Software\\MiteTia\\User\\" + SID, true, false, UPN);
          }
          catch (Exception ex)
          {
            ProjectData.SetProjectError(ex);
            ProjectData.ClearProjectError();
          }
        }
      }
      catch (Exception ex)
      {
        ProjectData.SetProjectError(ex);
        Exception exception = ex;
        ProjectData.ClearProjectError();
      }
    }

    /// <summary>
    /// Fills each out parameter independently, leaving an empty string for any value that cannot be
    /// read, so one failed source does not affect the others.
    /// </summary>
    public static void GetUserData(
      ref string Username,
      ref string DomainName,
      ref string UPN,
      [Optional, DefaultParameterValue("")] ref string SID)
    {
      // 1024-character buffer for GetUserNameEx; its capacity is passed in as the size.
      StringBuilder userName = new StringBuilder(1024);
      int userNameSize = userName.Capacity;
      try
      {
        Username = Environment.UserName;
        if (Username == null)
          Username = "";
      }
      catch (Exception ex)
      {
        ProjectData.SetProjectError(ex);
        Exception exception = ex;
        Username = "";
        ProjectData.ClearProjectError();
      }
      try
      {
        DomainName = Environment.UserDomainName;
        if (DomainName == null)
          DomainName = "";
      }
      catch (Exception ex)
      {
        ProjectData.SetProjectError(ex);
        Exception exception = ex;
        DomainName = "";
        ProjectData.ClearProjectError();
      }
      try
      {
        SID = UserDataProperties.GetCurrentUserSID();
        if (SID == null)
          SID = "";
      }
      catch (Exception ex)
      {
        ProjectData.SetProjectError(ex);
        Exception exception = ex;
        SID = "";
        ProjectData.ClearProjectError();
      }
      try
      {
        // Format 8 is NameUserPrincipal in the enum below; a zero return means failure and yields
        // an empty UPN.
        if (UserDataProperties.GetUserNameEx(8, userName, ref userNameSize) != 0)
          UPN = userName.ToString();
        else
          UPN = "";
      }
      catch (Exception ex)
      {
        ProjectData.SetProjectError(ex);
        Exception exception = ex;
        UPN = "";
        ProjectData.ClearProjectError();
      }
    }

    /// <summary>
    /// Returns the SID of the user owning the current process token as text, or null when opening
    /// the token, reading TokenUser or converting the SID fails.
    /// </summary>
    private static string GetCurrentUserSID()
    {
      IntPtr tokenHandle = IntPtr.Zero;
      if (!UserDataProperties.OpenProcessToken(UserDataProperties.GetCurrentProcess(), 8U, ref tokenHandle))
        return (string) null;
      uint TokenInformationLength = 0;
      // Size probe: with a null buffer and zero length the call fails but stores the required byte
      // count in TokenInformationLength.
      UserDataProperties.GetTokenInformation(tokenHandle, UserDataProperties.TOKEN_INFORMATION_CLASS.TokenUser, IntPtr.Zero, TokenInformationLength, ref TokenInformationLength);
      // The checked cast throws OverflowException for a size above int.MaxValue; the callers in
      // this class catch it.
      IntPtr tokenInfo = Marshal.AllocHGlobal(checked ((int) TokenInformationLength));
      if (!UserDataProperties.GetTokenInformation(tokenHandle, UserDataProperties.TOKEN_INFORMATION_CLASS.TokenUser, tokenInfo, TokenInformationLength, ref TokenInformationLength))
      {
        Marshal.FreeHGlobal(tokenInfo);
        return (string) null;
      }
      IntPtr sidString = IntPtr.Zero;
      // The Sid pointer inside TOKEN_USER points into tokenInfo, so that buffer must stay
      // allocated until the conversion finishes.
      if (!UserDataProperties.ConvertSidToStringSid(((UserDataProperties.TOKEN_USER) Marshal.PtrToStructure(tokenInfo, typeof (UserDataProperties.TOKEN_USER))).User.Sid, ref sidString))
      {
        Marshal.FreeHGlobal(tokenInfo);
        return (string) null;
      }
      string sidText = Marshal.PtrToStringAuto(sidString);
      // The SID text is first copied into a managed string, and only then are both native buffers
      // released.
      UserDataProperties.LocalFree(sidString);
      Marshal.FreeHGlobal(tokenInfo);
      return sidText;
    }

    /// <summary>
    /// Puts the current user name and domain into the given text boxes. A box is left unchanged
    /// when it is null or its value came back empty, and userdomain may be omitted.
    /// </summary>
    public static void checkLocaluserdom(ref TextBox userbox, [Optional, DefaultParameterValue(null)] ref TextBox userdomain)
    {
      string userName = "";
      string domainName = "";
      try
      {
        userName = Environment.UserName;
        if (userName == null)
          userName = "";
      }
      catch (Exception ex)
      {
        ProjectData.SetProjectError(ex);
        Exception exception = ex;
        userName = "";
        ProjectData.ClearProjectError();
      }
      try
      {
        domainName = Environment.UserDomainName;
        if (domainName == null)
          domainName = "";
      }
      catch (Exception ex)
      {
        ProjectData.SetProjectError(ex);
        Exception exception = ex;
        domainName = "";
        ProjectData.ClearProjectError();
      }
      try
      {
        if (Operators.CompareString(userName, "", false) != 0 && userbox != null)
          userbox.Text = userName;
      }
      catch (Exception ex)
      {
        ProjectData.SetProjectError(ex);
        Exception exception = ex;
        ProjectData.ClearProjectError();
      }
      try
      {
        if (Operators.CompareString(domainName, "", false) != 0 && userdomain != null)
          userdomain.Text = domainName;
      }
      catch (Exception ex)
      {
        ProjectData.SetProjectError(ex);
        Exception exception = ex;
        ProjectData.ClearProjectError();
      }
    }

    /// <summary>
    /// Name formats for GetUserNameEx; only NameUserPrincipal's value 8 appears in the call above,
    /// as a literal.
    /// </summary>
    private enum EXTENDED_NAME_FORMAT
    {
      NameUnknown = 0,
      NameFullyQualifiedDN = 1,
      NameSamCompatible = 2,
      NameDisplay = 3,
      NameUniqueId = 6,
      NameCanonical = 7,
      NameUserPrincipal = 8,
      NameCanonicalEx = 9,
      NameServicePrincipal = 10, // 0x0000000A
      NameDnsDomain = 12, // 0x0000000C
    }

    /// <summary>
    /// Matches the native SID_AND_ATTRIBUTES layout: a pointer to the SID followed by its attribute
    /// flags.
    /// </summary>
    private struct SID_AND_ATTRIBUTES
    {
      public IntPtr Sid;
      public uint Attributes;
    }

    /// <summary>
    /// Values must match the native TOKEN_INFORMATION_CLASS numbering, since they are passed to
    /// GetTokenInformation as they are; only TokenUser is used here.
    /// </summary>
    private enum TOKEN_INFORMATION_CLASS
    {
      TokenUser = 1,
      TokenGroups = 2,
      TokenPrivileges = 3,
      TokenOwner = 4,
      TokenPrimaryGroup = 5,
      TokenDefaultDacl = 6,
      TokenSource = 7,
      TokenType = 8,
      TokenImpersonationLevel = 9,
      TokenStatistics = 10, // 0x0000000A
      TokenRestrictedSids = 11, // 0x0000000B
      TokenSessionId = 12, // 0x0000000C
      TokenGroupsAndPrivileges = 13, // 0x0000000D
      TokenSessionReference = 14, // 0x0000000E
      TokenSandBoxInert = 15, // 0x0000000F
      TokenAuditPolicy = 16, // 0x00000010
      TokenOrigin = 17, // 0x00000011
      TokenElevationType = 18, // 0x00000012
      TokenLinkedToken = 19, // 0x00000013
      TokenElevation = 20, // 0x00000014
      TokenHasRestrictions = 21, // 0x00000015
      TokenAccessInformation = 22, // 0x00000016
      TokenVirtualizationAllowed = 23, // 0x00000017
      TokenVirtualizationEnabled = 24, // 0x00000018
      TokenIntegrityLevel = 25, // 0x00000019
      TokenUIAccess = 26, // 0x0000001A
      TokenMandatoryPolicy = 27, // 0x0000001B
      TokenLogonSid = 28, // 0x0000001C
    }

    /// <summary>
    /// Layout of the TokenUser result, which Marshal.PtrToStructure reads from the start of the
    /// buffer.
    /// </summary>
    private struct TOKEN_USER
    {
      public UserDataProperties.SID_AND_ATTRIBUTES User;
    }
  }
}
