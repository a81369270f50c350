using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.DirectoryServices.ActiveDirectory;

namespace MiroFensario
{
    /// <summary>
    /// Grants the domain's Domain Computers group limited read/write on a file while keeping
    /// existing entries.
    /// </summary>
    internal static class FileAclHelper
    {
        /// <summary>
        /// Adds read/write permission on a file for Domain Computers.
        /// Preserves existing permissions by rebuilding the descriptor.
        /// </summary>
        /// <param name="filePath">Full path to the file</param>
        public static bool AddReadWriteForDomainComputers(string filePath)
        {
            // Missing or blank paths throw; every later failure returns false.
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentNullException(nameof(filePath));
            if (!System.IO.File.Exists(filePath)) throw new System.IO.FileNotFoundException("File not found.", filePath);

            string originalSddl = null;
            try
            {
                // Capture the current SDDL first so we can revert if anything goes wrong.
                var before = System.IO.File.GetAccessControl(filePath, AccessControlSections.All);
                // Captured before any change so the catch block can restore exactly this
                // descriptor, owner and audit included.
                originalSddl = before.GetSecurityDescriptorSddlForm(AccessControlSections.All);

                var fileSec = new FileSecurity();
                fileSec.SetSecurityDescriptorSddlForm(originalSddl);

                // Needs a reachable domain; off-domain this throws and the method returns false
                // without changing the file.
                var domainComputersSid = GetDomainComputersSid();

                // R/W/Append + a few companions. (No Delete / Execute / ChangePermissions by design.)
                const FileSystemRights rights =
                    FileSystemRights.ReadData |
                    FileSystemRights.WriteData |
                    FileSystemRights.AppendData |
                    FileSystemRights.ReadExtendedAttributes |
                    FileSystemRights.WriteExtendedAttributes |
                    FileSystemRights.ReadAttributes |
                    FileSystemRights.WriteAttributes |
                    FileSystemRights.ReadPermissions;

                // Do we already have an allow rule for this trustee with at least these rights?
                bool already = false;
                foreach (FileSystemAccessRule r in fileSec.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    // Only explicit or inherited allow rules that hold every requested right
                    // count; a partial grant still gets a new rule.
                    if (r.IdentityReference is SecurityIdentifier sid && sid.Equals(domainComputersSid) &&
                        r.AccessControlType == AccessControlType.Allow &&
                        (r.FileSystemRights & rights) == rights)
                    {
                        already = true;
                        break;
                    }
                }

                // When the rule already exists the file is not written, so calling this again is a
                // no-op.
                if (!already)
                {
                    var rule = new FileSystemAccessRule(domainComputersSid, rights, AccessControlType.Allow);
                    fileSec.AddAccessRule(rule);

                    // Writes a fully rebuilt DACL while keeping other principals/rules intact.
                    System.IO.File.SetAccessControl(filePath, fileSec);
                }

                // true means the rights are present, whether just added or already there.
                return true;
            }
            catch (Exception ex)
            {
                // If anything went wrong, revert back to the original SDDL.
                if (!(originalSddl == null))
                {
                    try
                    {
                        var fs0 = new FileSecurity();
                        fs0.SetSecurityDescriptorSddlForm(originalSddl);
                        System.IO.File.SetAccessControl(filePath, fs0);
                    }
                    catch (Exception ex0)
                    {
                    }
                }

                // Restore errors are ignored, so false does not guarantee the file was rolled
                // back.
                return false;
            }
        }

        // --- Helpers ---

        /// <summary>
        /// Returns the SID for the current domain's "Domain Computers" group (domainSID-515).
        /// </summary>
        private static SecurityIdentifier GetDomainComputersSid()
        {
            // Reads objectSid from the computer's domain object, the domain SID to which RID 515
            // is appended.
            var entry = System.DirectoryServices.ActiveDirectory.Domain.GetComputerDomain().GetDirectoryEntry();
            var sidBytes = (byte[])entry.Properties["objectSid"].Value;
            var domainSid = new SecurityIdentifier(sidBytes, 0);
            var groupSid = new SecurityIdentifier(domainSid.Value + "-515"); // Domain Computers
            return groupSid;
        }
    }
}
