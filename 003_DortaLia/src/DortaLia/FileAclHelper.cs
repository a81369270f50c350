using System;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.VisualBasic;

namespace DortaLia
{
    /// <summary>
    /// Grants the computer's domain Domain Computers group a fixed read/write set on one file.
    /// </summary>
    internal static class FileAclHelper
    {
        /// <summary>
        /// Adds read/write access for the joined domain's Domain Computers group.
        /// If anything fails, restores the original ACL SDDL before returning.
        /// </summary>
        /// <param name="filePath">Full path to the file.</param>
        /// <returns>True on success; false on any failure (ACL restored to original).</returns>
        public static bool AddReadWriteForDomainComputers(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath))
            {
                throw new ArgumentNullException(nameof(filePath));
            }
            // Missing or blank paths throw instead of returning false, so false always means the
            // file exists but the ACL work failed.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("File not found.", filePath);
            }

            string originalSddl = null;

            try
            {
                // Read the current ACL as SDDL (strict string format).
                FileSecurity originalSecurity = File.GetAccessControl(filePath, AccessControlSections.All);
                originalSddl = originalSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.All);

                // Build a modifiable FileSecurity and load the SDDL.
                FileSecurity fileSecurity = new FileSecurity();
                // Works on a copy built from the SDDL, so originalSddl stays a faithful snapshot
                // for the rollback below.
                fileSecurity.SetSecurityDescriptorSddlForm(originalSddl);

                // Resolve the domain's Domain Computers group SID.
                SecurityIdentifier domainComputersSid = GetDomainComputersSid();

                // Grant read/write: allow Data + Attributes + ExtendedAttributes.
                FileSystemRights rights =
                    FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData |
                    FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes |
                    FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.ReadPermissions;

                // If an identical rule already exists, succeed without changing anything.
                bool hasRule = false;
                // Inherited rules count as well. A matching Allow rule counts only if it covers
                // every requested right, so a read-only rule still leads to a new rule.
                foreach (FileSystemAccessRule r in fileSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier)))
                {
                    SecurityIdentifier sid = r.IdentityReference as SecurityIdentifier;
                    if (sid != null && sid.Equals(domainComputersSid) &&
                        r.AccessControlType == AccessControlType.Allow &&
                        (r.FileSystemRights & rights) == rights)
                    {
                        hasRule = true;
                        break;
                    }
                }

                if (hasRule)
                {
                    return true;
                }

                FileSystemAccessRule rule = new FileSystemAccessRule(
                    domainComputersSid,
                    rights,
                    AccessControlType.Allow);

                fileSecurity.AddAccessRule(rule);
                File.SetAccessControl(filePath, fileSecurity);
                return true;
            }
            catch (Exception ex)
            {
                // Restore original ACL if anything failed.
                if (originalSddl != null)
                {
                    try
                    {
                        FileSecurity restore = new FileSecurity();
                        restore.SetSecurityDescriptorSddlForm(originalSddl);
                        File.SetAccessControl(filePath, restore);
                    }
                    catch (Exception ex1)
                    {
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Domain.GetComputerDomain throws on a machine that is not joined, and that error ends in
        /// the caller's catch.
        /// </summary>
        private static SecurityIdentifier GetDomainComputersSid()
        {
            // The current computer must be a member of a domain.
            Domain domain = Domain.GetComputerDomain();
            using (System.DirectoryServices.DirectoryEntry root = domain.GetDirectoryEntry())
            {
                byte[] domainSidBytes = (byte[])root.Properties["objectSid"].Value;
                SecurityIdentifier domainSid = new SecurityIdentifier(domainSidBytes, 0);

                // Domain Computers = <DomainSid>-515
                return new SecurityIdentifier(domainSid.Value + "-515");
            }
        }
    }
}
