/*
 * Creates and looks up a Windows file share through the Netapi32 share functions. The service
 * constructor first asks GetSharePath for the local path behind the share name. When that yields
 * null, it calls CreateShare and asks again. Both methods address the local machine by name, and
 * SHARE_INFO_502 is the layout that share data is marshalled through.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace NortaRio
{
	/* 
	 * http://msdn.microsoft.com/en-gb/library/cc247180(v=prot.20).aspx
	 * http://msdn.microsoft.com/en-us/library/windows/desktop/bb525404(v=vs.85).aspx
	 * http://msdn.microsoft.com/en-us/library/cc247169(v=prot.20).aspx
	 */
    class NetShare
    {
        /// <summary>
        /// Shares the fixed folder C:\PTPJobs under the given name on this machine, with no
        /// password and no security descriptor passed. It returns true only when NetShareAdd
        /// reports NERR_Success, so a name that is already shared (NERR_DuplicateShare, 2100 + 18 =
        /// 2118) gives false.
        /// </summary>
        public static bool CreateShare(string sShare)
        {
            string shareName = sShare;
            string Comment = "PTPJobs Folder";
            string path = @"C:\PTPJobs";

            SHARE_INFO_502 shInfo = new SHARE_INFO_502();

            shInfo.shi502_netname = shareName;
            shInfo.shi502_type = SHARE_TYPE.STYPE_DISKTREE;
            shInfo.shi502_remark = Comment;
            shInfo.shi502_permissions = 0;
            // -1 tells the API there is no limit on concurrent connections.
            shInfo.shi502_max_uses = -1;
            shInfo.shi502_current_uses = 0;
            shInfo.shi502_path = path;
            shInfo.shi502_passwd = null;
            shInfo.shi502_reserved = 0;
            shInfo.shi502_security_descriptor = IntPtr.Zero;

            uint parm_err = 0;

            // Level 502 tells the API that the buffer is a SHARE_INFO_502; parm_err receives the
            // index of a rejected field when a parameter is refused.
            uint retValue = NetShareAdd(Environment.MachineName, 502, ref shInfo, out parm_err);
            if (retValue == (uint)(NetError.NERR_Success))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the local path behind the share, or null when the lookup does not succeed; the
        /// constructor treats null as a missing share.
        /// </summary>
        public static string GetSharePath(string sShare)
        {
            string sDrive = null;
            IntPtr bufPtr = IntPtr.Zero;
            int retValue = NetShareGetInfo(Environment.MachineName, sShare, 2, ref bufPtr);
            // The API allocates the buffer only on success, so reading the struct and freeing the
            // buffer both happen inside this branch.
            if (retValue == Convert.ToInt16(NetError.NERR_Success))
            {
                SHARE_INFO_502 si502_ = (SHARE_INFO_502)Marshal.PtrToStructure(bufPtr, typeof(SHARE_INFO_502));
                sDrive = si502_.shi502_path;
                // The buffer belongs to Netapi32 and must be released with NetApiBufferFree.
                // PtrToStructure has already copied the path into a managed string, so freeing
                // here does not affect sDrive.
                NetApiBufferFree(bufPtr);
            }
            return sDrive;
        }

        #region Win32 imports

        enum SHARE_TYPE : uint
        {
            STYPE_DISKTREE = 0,
            STYPE_PRINTQ = 1,
            STYPE_DEVICE = 2,
            STYPE_IPC = 3,
            STYPE_SPECIAL = 0x80000000
        }

        /// <summary>
        /// NERR_BASE is 2100, so the three named errors are 2116, 2118 and 2123.
        /// </summary>
        enum NetError : uint
        {
            NERR_Success = 0,
            NERR_BASE = 2100,
            NERR_UnknownDevDir = (NERR_BASE + 16),
            NERR_DuplicateShare = (NERR_BASE + 18),
            NERR_BufTooSmall = (NERR_BASE + 23)
        }

		/// <summary>
		/// Field order and widths must match the native structure exactly, because it is passed by
		/// reference to NetShareAdd and read back from a native buffer. The string fields marshal
		/// as pointers to UTF-16 text.
		/// </summary>
		private struct SHARE_INFO_502
		{
			[MarshalAs(UnmanagedType.LPWStr)] public string shi502_netname;
			public SHARE_TYPE shi502_type;
			[MarshalAs(UnmanagedType.LPWStr)] public string shi502_remark;
			public int shi502_permissions;
			public int shi502_max_uses;
			public int shi502_current_uses;
			[MarshalAs(UnmanagedType.LPWStr)] public string shi502_path;
			[MarshalAs(UnmanagedType.LPWStr)] public string shi502_passwd;
			public int shi502_reserved;
			public IntPtr shi502_security_descriptor;
		}

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
        static extern int NetShareEnum(
                 StringBuilder ServerName,
                 int level,
                 ref IntPtr bufPtr,
                 uint prefmaxlen,
                 ref int entriesread,
                 ref int totalentries,
                 ref int resume_handle
                 );

        /// <summary>
        /// With no CharSet given, the explicit LPWStr markings are what send the server name and
        /// struct strings as UTF-16.
        /// </summary>
        [DllImport("Netapi32.dll")]
        static extern uint NetShareAdd(
                 [MarshalAs(UnmanagedType.LPWStr)] string strServer,
                 int dwLevel,
                 ref SHARE_INFO_502 buf,
                 out uint parm_err);

        [DllImport("Netapi32", CharSet = CharSet.Auto)]
        static extern int NetShareGetInfo(
                 [MarshalAs(UnmanagedType.LPWStr)]string servername,
                 [MarshalAs(UnmanagedType.LPWStr)]string netname,
                 int level,
                 ref IntPtr bufptr);

        [DllImport("Netapi32", CharSet = CharSet.Auto)]
        static extern int NetApiBufferFree(IntPtr Buffer);

        #endregion

    }
}
