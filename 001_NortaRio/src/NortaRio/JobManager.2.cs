using System;
using System.Runtime.InteropServices;

namespace NortaRio
{
    public class JobManager
    {
        /// <summary>
        /// Values are passed to the native job library as plain ints and must keep these numbers.
        /// </summary>
        public enum PTPrintQuality: int 
        {
          PQ_LOW = 0,
          PQ_MED = 1,
          PQ_BETTER = 2,
          PQ_HIGH = 3,
          PQ_BEST = 4
        }

        public enum PTJobMgrDrv: int 
        {
            JM_OPEN_DRIVE,
            JM_CLOSE_DRIVE
        }

        /// <summary>
        /// Codes start at 201 and each following one is one higher, so JM_DRIVE_NOT_FOUND is 207;
        /// inserting a member shifts all later values.
        /// </summary>
        public enum PTJobMgrErr: int 
        {
            JM_XML_OPEN_ERR=201,	            // Error opening status file...
            JM_XML_SAVE_ERR,		            // Error saving status file...
            JM_XML_ERROR,		                // Error parsing status file
            JM_INTERNAL_ERR,	                // Internal Error
            JM_TRY_LATER,		                // Busy Busy Busy
            JM_NO_ROBOTS,		                // No robots
            JM_DRIVE_NOT_FOUND,                 // Drive not found
        }

        /// <summary>
        /// Strings cross as ANSI, so characters outside the system code page are not preserved in
        /// paths or names.
        /// </summary>
        [DllImport("PTJobManager.dll", CharSet = CharSet.Ansi)]
        public static extern uint JM_Initialize([MarshalAs(UnmanagedType.LPStr)] string sPath,  [MarshalAs(UnmanagedType.LPStr)] string sApp,  [MarshalAs(UnmanagedType.LPStr)] string sVersion, int fUseJPCallback);
    
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_Terminate();

        [DllImport("PTJobManager.dll", CharSet = CharSet.Ansi)]
        public static extern uint JM_GetStatusFile([MarshalAs(UnmanagedType.LPStr)] string sFile);

        // JM_NewJob
        // JM_PauseJob
        // JM_RobotSystemAction
        // JM_CancelJob

        [DllImport("PTJobManager.dll", CharSet = CharSet.Ansi)]
        public static extern uint JM_NewJob([MarshalAs(UnmanagedType.LPStr)] string path, ref uint nJobID);

        [DllImport("PTJobManager.dll")]
        public static extern uint JM_PauseJob(uint dwJobID);

        [DllImport("PTJobManager.dll")]
        public static extern uint JM_RobotSystemAction(uint hRobotID, uint dwAction);

        [DllImport("PTJobManager.dll")]
        public static extern uint JM_CancelJob(uint dwJobID);

        // **** Promote Job **** //
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_PromoteJob(uint dwJobID, int nMoveUpDown);

        // **** JM_ValidateAudio **** //
        [DllImport("PTJobManager.dll", CharSet = CharSet.Ansi)]
        public static extern uint JM_ValidateAudio([MarshalAs(UnmanagedType.LPStr)] string sFile, ref uint nSectors);

        // **** JM_SetLanguage **** //
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_SetLanguage(uint dwLanguage);

        [DllImport("PTJobManager.dll")]
        public static extern uint JM_GetDiscInfo(uint dwDriveID, uint dwAmountOfDetail);

        // **** JM_OpenCloseDrive ***** //
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_OpenCloseDrive(uint dwDriveID, uint dwOpenOrClose, bool fWaitToReturn);

        /// <summary>
        /// Field order and types form the native layout passed by reference; reordering or resizing
        /// fields corrupts the data read back.
        /// </summary>
        public struct ImageInfo
        {
            public uint dwMediumFormat;
            public uint dwTracks;
            public uint dwUsed;
            public uint dwMedium;
            public uint dwMediumEx;
        }
        [DllImport("PTJobManager.dll", CharSet=CharSet.Ansi)]
        public static extern uint JM_GetImageInfo([MarshalAs(UnmanagedType.LPStr)] string sFile, ref ImageInfo ImgInfo);


        [DllImport("PTJobManager.dll")]
        public static extern uint JM_GetRobotOptions(uint hRobotID, ref uint dwAction);

        [DllImport("PTJobManager.dll")]
        public static extern uint JM_SetRobotOptions(uint hRobotID, uint dwAction);

        /// <summary>
        /// Four 32-bit ints in this order make up the native layout; int is used for fEnabled
        /// instead of bool to keep each field four bytes.
        /// </summary>
        public struct JM_BinSelection
        {
            public int fEnabled;
            public int nLeftBinType;
            public int nRightBinType;
            public int nDefaultBin;
        }
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_SetBinSelection(ref JM_BinSelection binSelection);

        [DllImport("PTJobManager.dll")]
        public static extern uint JM_GetBinSelection(ref JM_BinSelection binSelection);



        /// <summary>
        /// STAThread only has effect on an entry point, so on this instance method it does not set
        /// the thread's apartment.
        /// </summary>
        [STAThread]
        public uint Initialize(string sPath, string sAppName, string sAppVersion, bool fUseJPCallback)
        {
            uint err = 0;
            try
            {
                // The native call takes the callback flag as an int, 1 to enable and 0 to disable.
                if (fUseJPCallback)
                {
                    err = JM_Initialize(sPath, sAppName, sAppVersion, 1);
                }
                else
                {
                    err = JM_Initialize(sPath, sAppName, sAppVersion, 0);
                }
            }
            catch
            {
                // 99 stands in for any managed exception, such as the DLL not being found, and
                // does not collide with the 201 and above range.
                return 99;
            }

            return err;
        }

        public uint Terminate()
        {
            uint err = 0;
            err = JM_Terminate();

            return err;
        }

        /// <summary>
        /// The string goes to native code by value, so anything the library writes is not returned
        /// through the ref parameter.
        /// </summary>
        public uint GetStatusFile(ref string sFile)
        {
            uint err = 0;
            err = JM_GetStatusFile(sFile);

            return err;

        }

        public uint SystemAction(uint robotID, uint mySysAction)
        {

            uint err = 0;
            err = JM_RobotSystemAction(robotID, mySysAction);

            return err;
        }

        [STAThread]
        public uint NewJob(String sPath, ref uint JobID)
        {
            uint err = 0;
            uint myJobID = 0;
            // The job ID goes through a local and is copied to the caller only after the call
            // returns, even on error.
            err = JM_NewJob(sPath, ref myJobID);

            JobID = myJobID;
            return err;
        }

        public uint GetDiscInfo(uint dwDriveID, uint dwDetail)
        {
            uint err = 0;

            err = JM_GetDiscInfo(dwDriveID, dwDetail);

            return err;
        }

        public uint OpenCloseDrive(uint dwDriveID, uint dwOpenClose, bool fWaitToReturn)
        {
            uint err = JM_OpenCloseDrive(dwDriveID, dwOpenClose, fWaitToReturn);

            return err;
        }

        public uint PauseJob(uint dwJobID)
        {
            uint err = JM_PauseJob(dwJobID);

            return err;
        }

        public uint CancelJob(uint dwJobID)
        {
            uint err = JM_CancelJob(dwJobID);

            return err;
        }

        public uint SetLanguage(uint dwLanguage)
        {
            uint err = JM_SetLanguage(dwLanguage);

            return err;
        }

        public uint PromoteJob(uint dwJobID, int nMoveUpDown)
        {
            uint err = JM_PromoteJob(dwJobID, nMoveUpDown);

            return err;
        }

        public uint ValidateAudio(string sFile, ref uint nSectors)
        {
            uint err = JM_ValidateAudio(sFile, ref nSectors);

            return err;
        }

        public uint GetImageInfo(string sFile, ref ImageInfo ImgInfo)
        {
            uint err = 0;

            err = JM_GetImageInfo(sFile, ref ImgInfo);

            return err;
        }

        public uint GetRobotOptions(uint hRobotID, ref uint dwOption)
        {
            uint err = 0;

            err = JM_GetRobotOptions(hRobotID, ref dwOption);

            return err;
        }

        public uint SetRobotOptions(uint hRobotID, uint dwOption)
        {
            uint err = 0;

            err = JM_SetRobotOptions(hRobotID, dwOption);

            return err;
        }

        /// <summary>
        /// hRobotID is not passed on; the native bin selection takes only the structure.
        /// </summary>
        public uint SetBinSelection(uint hRobotID, ref JM_BinSelection binSelection)
        {
            uint err = 0;

            err = JM_SetBinSelection(ref binSelection);

            return err;
        }

        public uint GetBinSelection(uint hRobotID, ref JM_BinSelection binSelection)
        {
            uint err = 0;

            err = JM_GetBinSelection(ref binSelection);

            return err;
        }

    }

    public enum RobotTypes
    {
        ROBOT_DISCPUBLISHER = 0,
        ROBOT_DISCPUBLISHERII = 1,
        ROBOT_DISCPUBLISHERPRO = 2,
        ROBOT_COMPOSERMAX = 3,
        ROBOT_RACKMOUNT_DPII = 4,
        ROBOT_DISCPUBLISHER_XRP = 5,
        ROBOT_DISCPUBLISHER_SE = 6,
    }

    /// <summary>
    /// Values are single bits, so several events can be combined into one mask.
    /// </summary>
    public enum StatusEvents : int 
    { 
        EVENT_NONE = 0,
        EVENT_BINLOW =  1,
        EVENT_COLORCARTLOW = 2,
        EVENT_BLACKCARTLOW = 4,
        EVENT_SYSTEMERROR = 8
    };

    enum MessageTypes : int
    {
        MSG_ABORTJOB = 0,
        MSG_ROBOTACTION = 1,
        MSG_UPDATESOFTWARE = 2,
        MSG_GENERATEREPORT = 3,
        MSG_NONE = 99,
    }
}
