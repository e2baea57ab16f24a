#region usings

using System.IO;
using System.Security.AccessControl;

#endregion

namespace DirectorySecurity
{
    /// <summary>
    /// Grants accounts their rights on a folder.
    /// </summary>
    public static class DirectoryPermission
    {
        /// <summary>
        /// Rights that can be granted.
        /// </summary>
        public enum Permission
        {
            TOTAL
        }

        /// <summary>
        /// Grants the account the permission on the folder, its subfolders and files.
        /// </summary>
        public static void SetPermission(string path, string account, Permission permission)
        {
            DirectoryInfo directory = new DirectoryInfo(path);
            System.Security.AccessControl.DirectorySecurity security = directory.GetAccessControl();
            security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            directory.SetAccessControl(security);
        }
    }
}
