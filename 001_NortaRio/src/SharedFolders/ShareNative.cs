/*
 * Wraps Windows network-share calls in Netapi32 for two jobs: creating a disk share for a local
 * folder, and reading back the local path behind a share name. CreateSharedFolder makes sure the
 * folder exists, then registers the share on this machine at information level 502. Only if that
 * succeeds does it grant one account full control in the folder's file-system ACL. GetSharePath
 * asks for level 2 information, copies the path out of the buffer the API allocates and then frees
 * that buffer. Both methods use the ShareInfo layout declared here.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Security.AccessControl;

namespace SharedFolders
{

    partial class ShareNative
    {
        //Define the structure to hold share info for the Win32 share API calls
        [StructLayout(LayoutKind.Sequential,
                      CharSet = CharSet.Unicode)]
        private struct ShareInfo
        {
            /// <summary>
            /// The fields must stay in this order with these types: sequential layout and Unicode
            /// strings make the marshaled block match the one the API reads and writes.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Netname;
            public ShareType Type;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Remark;
            public Int32 Permissions;
            public Int32 MaxUses;
            public Int32 CurrentUses;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Path;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string Password;
            public Int32 Reserved;
            public IntPtr SecurityDescriptor;
        };

        //Define the external method
        [DllImport("Netapi32.dll",
                  EntryPoint = "NetShareEnum",
                  CharSet = CharSet.Unicode)]
        static extern int NetShareEnum(
            StringBuilder serverName,
            int level,
            ref IntPtr bufPtr,
            uint prefMaxLen,
            ref int entriesRead,
            ref int totalEntries,
            ref int resumeHandle);

        /// <summary>
        /// No CharSet is given here; the name is marshaled explicitly as LPWStr, and the struct's
        /// own Unicode setting covers its strings.
        /// </summary>
        [DllImport("Netapi32.dll",
            EntryPoint = "NetShareAdd")]
        static extern uint NetShareAdd(
            [MarshalAs(UnmanagedType.LPWStr)] string serverName,
            int level,
            ref ShareInfo buf,
            out uint parmErr);

        /// <summary>
        /// On success the API allocates the buffer returned through bufPtr, and the caller must
        /// release it with NetApiBufferFree.
        /// </summary>
        [DllImport("Netapi32",
                  EntryPoint = "NetShareGetInfo",
                  CharSet = CharSet.Auto)]
        static extern int NetShareGetInfo(
            [MarshalAs(UnmanagedType.LPWStr)] string serverName,
            [MarshalAs(UnmanagedType.LPWStr)] string netName,
            int level,
            ref IntPtr bufPtr);

        [DllImport("Netapi32",
                  EntryPoint = "NetApiBufferFree",
                  CharSet = CharSet.Auto)]
        static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Shares a folder, whose path and remark come from resource strings, under the caller's
        /// share name. It returns true only when NetShareAdd reports 0. Exceptions from creating
        /// the folder, resolving the account or writing the ACL are not caught.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CreateSharedFolder(string shareName)
        {
            // create share folder
            string name = shareName;

            string remark = Resources.ResourceStrings.GetString(5396);
            string folderPath = Resources.ResourceStrings.GetString(5428);

            DirectoryInfo folder = new DirectoryInfo(folderPath);

            if (folder == null || !folder.Exists)
            {
                // CreateDirectory also creates any missing parent folders of the path.
                Directory.CreateDirectory(folderPath);
            }

            ShareInfo info = new ShareInfo();
            info.Netname = name;
            info.Type = ShareType.DiskTree;
            info.Remark = remark;
            info.Permissions = 0;
            // A MaxUses of -1 means no limit on connections, and a zero SecurityDescriptor passes
            // no share-level descriptor.
            info.MaxUses = -1;
            info.CurrentUses = 0;
            info.Path = folderPath;
            info.Password = null;
            info.Reserved = 0;
            info.SecurityDescriptor = IntPtr.Zero;

            uint parmErr = 0;

            // Level 502 makes the API read the whole struct, including Reserved and
            // SecurityDescriptor. parmErr would name an invalid member but is not examined.
            uint result = NetShareAdd(Environment.MachineName, 502, ref info, out parmErr);

            if (result == 0)
            {
                // The ACL step runs only after the share exists. Any nonzero status, such as a
                // share name already in use, returns false before permissions are touched.
                NTAccount account = new NTAccount(Resources.ResourceStrings.GetString(5452));
                SecurityIdentifier sid = (SecurityIdentifier)account.
                    Translate(typeof(SecurityIdentifier));
                DirectorySecurity security = new DirectorySecurity();
                // The inherit flags pass the full-control rule on to subfolders and files created
                // inside the folder.
                FileSystemAccessRule rule = new
                FileSystemAccessRule(sid,
                FileSystemRights.FullControl, InheritanceFlags.ContainerInherit |
                InheritanceFlags.ObjectInherit, PropagationFlags.None,
                AccessControlType.Allow);
                security.AddAccessRule(rule);
                Directory.SetAccessControl(folderPath, security);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the local folder behind a share on this machine, or null when the lookup fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetSharePath(string shareName)
        {
            // get local path of share
            string path = null;

            IntPtr buffer = IntPtr.Zero;

            int result = NetShareGetInfo(Environment.MachineName, shareName, 2,
                ref buffer);
            // Only on success is the buffer read and freed; on failure path stays null.
            if (result == Convert.ToInt16(NetErrorCode.Success))
            {
                // PtrToStructure copies the native strings into managed strings, so path stays
                // valid after the buffer is freed below.
                path = ((ShareInfo)Marshal.PtrToStructure(buffer,
            typeof(ShareInfo))).Path;

                NetApiBufferFree(buffer);
            }

            return path;
        }
    }
}
