using System.IO;
using System.Security.AccessControl;

namespace VirtFsService.Util
{
    /// <summary>
    /// Folder ACL helpers used when a CAP's redirect folders take the place of special folders.
    /// </summary>
    public static class AccessControl
    {
        /// <summary>
        /// Gives the target folder the source folder's access rules as explicit rules, with
        /// inheritance from the target's parent turned off.
        /// </summary>
        public static void DisableInheritanceAndClone(string sourcePath, string targetPath)
        {
            var sourceSecurity = Directory.GetAccessControl(sourcePath);
            var targetSecurity = new DirectorySecurity();
            targetSecurity.SetSecurityDescriptorBinaryForm(sourceSecurity.GetSecurityDescriptorBinaryForm(),
                AccessControlSections.Access);
            targetSecurity.SetAccessRuleProtection(true, true);
            Directory.SetAccessControl(targetPath, targetSecurity);
        }
    }
}
