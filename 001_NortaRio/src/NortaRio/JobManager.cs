using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;             // XML
using System.IO;              // FileInfo

namespace NortaRio
{
    /// <summary>
    /// Thin wrapper over the exports of PTJobManager.dll. Every method returns the native uint
    /// result unchanged except Initialize, which maps managed exceptions to 99.
    /// </summary>
    public class JobManager
    {
        /// <summary>
        /// The actions that can be taken on a print drive
        /// </summary>
        public enum PTJobMgrDrv
        {
            /// <summary>
            /// Passed, cast to uint, as dwOpenClose to OpenCloseDrive.
            /// </summary>
            JM_OPEN_DRIVE = 0,
            JM_CLOSE_DRIVE = 1
        }

        /// <summary>
        /// The errors that can occur within PTJobManager.dll
        /// </summary>
        public enum PTJobMgrErr
        {
            /// <summary>
            /// Result codes the native library can return. The 99 from Initialize is not one of
            /// them, so callers can tell the two sources apart.
            /// </summary>
            JM_XML_OPEN_ERR = 201,
            JM_XML_SAVE_ERR = 202,
            JM_XML_ERROR = 203,
            JM_INTERNAL_ERR = 204,
            JM_TRY_LATER = 205,
            JM_NO_ROBOTS = 206,
            JM_DRIVE_NOT_FOUND = 207
        }

        /// <summary>
        /// The possible qualities to burn CDs and DVDs at
        /// </summary>
        public enum PTPrintQuality
        {
            /// <summary>
            /// Values rise from 0 (low) to 4 (best). The native side receives the raw number, so
            /// the order and values must not change.
            /// </summary>
            PQ_LOW = 0,
            PQ_MED = 1,
            PQ_BETTER = 2,
            PQ_HIGH = 3,
            PQ_BEST = 4
        }

        /// <summary>
        /// Initialize the PJobManager.dll
        /// </summary>
        /// <param name="sValue"></param>
        /// <param name="dwValue"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll", CharSet = CharSet.Unicode)]
        public static extern uint JM_Init2([MarshalAs(UnmanagedType.LPWStr)]string sValue, uint dwValue);

        /// <summary>
        /// Setup the PTJobManager.dll
        /// </summary>
        /// <param name="sPath"></param>
        /// <param name="sApp"></param>
        /// <param name="sVersion"></param>
        /// <param name="fUseJPCallback"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll", CharSet = CharSet.Unicode)]
        public static extern uint JM_Initialize([MarshalAs(UnmanagedType.LPWStr)]string sPath, [MarshalAs(UnmanagedType.LPWStr)]string sApp,
                                                [MarshalAs(UnmanagedType.LPWStr)]string sVersion, int fUseJPCallback);

        /// <summary>
        /// Clean up the PTJobManager.dll
        /// </summary>
        /// <returns></returns>
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_Terminate();

        /// <summary>
        /// Get the printstatus.xml path
        /// </summary>
        /// <param name="sFile"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll", CharSet = CharSet.Unicode)]
        public static extern uint JM_GetStatusFile([MarshalAs(UnmanagedType.LPWStr)]StringBuilder sFile);

        /// <summary>
        /// Create a new job in the print queue
        /// </summary>
        /// <param name="path"></param>
        /// <param name="nJobID"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll", CharSet = CharSet.Unicode)]
        public static extern uint JM_NewJob([MarshalAs(UnmanagedType.LPWStr)]string path, ref uint nJobID);

        /// <summary>
        /// Pause a print job
        /// </summary>
        /// <param name="dwJobID"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_PauseJob(uint dwJobID);

        /// <summary>
        /// Take a system action on a robot
        /// </summary>
        /// <param name="hRobotID"></param>
        /// <param name="dwAction"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_RobotSystemAction(uint hRobotID, uint dwAction);

        /// <summary>
        /// Cancel a print job
        /// </summary>
        /// <param name="hRobotID"></param>
        /// <param name="dwJobID"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_CancelJob(uint hRobotID, uint dwJobID);

        /// <summary>
        /// Promote a job to the top of the queue
        /// </summary>
        /// <param name="dwJobID"></param>
        /// <param name="nMoveUpDown"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_PromoteJob(uint dwJobID, int nMoveUpDown);

        /// <summary>
        /// Validate the audio length of a file
        /// </summary>
        /// <param name="sFile"></param>
        /// <param name="nSectors"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll", CharSet = CharSet.Unicode)]
        public static extern uint JM_ValidateAudio([MarshalAs(UnmanagedType.LPWStr)]string sFile, ref uint nSectors);

        /// <summary>
        /// Set a specific language for the PTJM error messages
        /// </summary>
        /// <param name="dwLanguage"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_SetLanguage(uint dwLanguage);

        /// <summary>
        /// All arguments are 32-bit unsigned values passed by value. The detail level is forwarded
        /// unchecked.
        /// </summary>
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_GetDiscInfo(uint hRobotID, uint dwDriveID, uint dwAmountOfDetail);

        /// <summary>
        /// A bool parameter marshals by default as a 4-byte Win32 BOOL, 0 or 1.
        /// </summary>
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_OpenCloseDrive(uint dwDriveID, uint dwOpenOrClose, bool fWaitToReturn);

        /// <summary>
        /// The structure to contain the disc information
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct ImageInfo
        {
            /// <summary>
            /// Sequential layout of five 32-bit fields, 20 bytes in all. The field order must match
            /// the native structure exactly. CharSet has no effect because there are no strings.
            /// </summary>
            public UInt32 dwMediumFormat;
            public UInt32 dwTracks;
            public UInt32 dwUsed;
            public UInt32 dwMedium;
            public UInt32 dwMediumEx;
        }

        /// <summary>
        /// Read in the disc information
        /// </summary>
        /// <param name="sFile"></param>
        /// <param name="ImgInfo"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_GetImageInfo([MarshalAs(UnmanagedType.LPWStr)]string sFile, ref ImageInfo ImgInfo);

        /// <summary>
        /// Get the options for the robot
        /// </summary>
        /// <param name="hRobotID"></param>
        /// <param name="dwAction"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_GetRobotOptions(uint hRobotID, ref uint dwAction);

        /// <summary>
        /// Set the options for the robot
        /// </summary>
        /// <param name="hRobotID"></param>
        /// <param name="dwAction"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_SetRobotOptions(uint hRobotID, uint dwAction);

        /// <summary>
        /// Define the structure for the bins on the robot
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct JM_BinSelection
        {
           /// <summary>
           /// Four 32-bit ints, 16 bytes, in native order. fEnabled is an int flag rather than a
           /// bool, so its size matches the native field.
           /// </summary>
           public int fEnabled;
           public int nLeftBinType;
           public int nRightBinType;
           public int nDefaultBin;
        }
              
        /// <summary>
        /// Set the bin selection options for the robot
        /// </summary>
        /// <param name="binSelection"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_SetBinSelection(ref JM_BinSelection binSelection);

        /// <summary>
        /// Get the current bin selection options for the robot
        /// </summary>
        /// <param name="binSelection"></param>
        /// <returns></returns>
        [DllImport("PTJobManager.dll")]
        public static extern uint JM_GetBinSelection(ref JM_BinSelection binSelection);

        /// <summary>
        /// Constructor
        /// </summary>
        public JobManager()
        {
        }

        /// <summary>
        /// Initialize the PJobManager.dll
        /// </summary>
        /// <param name="sValue"></param>
        /// <param name="dwValue"></param>
        /// <returns></returns>
        [STAThread]
        public uint Init2(string sValue, uint dwValue)
        {
            // STAThread takes effect only on a program entry point. Putting it on this method does
            // not change the calling thread's apartment.
            return JM_Init2(sValue, dwValue);
        }

        /// <summary>
        /// Setup the PTJobManager.dll
        /// </summary>
        /// <param name="sPath"></param>
        /// <param name="sAppName"></param>
        /// <param name="sAppVersion"></param>
        /// <param name="fUseJPCallback"></param>
        /// <returns></returns>
        public uint Initialize(string sPath, string sAppName, string sAppVersion,
                              bool fUseJPCallback)
        {
            UInt32 dwResult;
            // The bool is turned into the 1 or 0 the native int flag expects. Any managed
            // exception here becomes 99, including a failure to load PTJobManager.dll or to find
            // the export. The other wrappers let such exceptions propagate.
            try
            {
                if (fUseJPCallback)
                {
                   dwResult = JM_Initialize(sPath, sAppName, sAppVersion, 1);
                }
                else
                {
                   dwResult = JM_Initialize(sPath, sAppName, sAppVersion, 0);
                }
            }
            catch (Exception)
            {
                return 99;
            }
            return dwResult;
        }

        /// <summary>
        /// Clean up the PTJobManager.dll
        /// </summary>
        /// <returns></returns>
        public uint Terminate()
        {
            // Return code from the library's cleanup, forwarded to the caller unchanged.
            return JM_Terminate();
        }

        /// <summary>
        /// Get the printstatus.xml path
        /// </summary>
        /// <param name="sFile"></param>
        /// <returns></returns>
        public uint GetStatusFile(ref string sFile)
        {
           UInt32 dwResult;
           // The native side fills a buffer of MAX_PATH characters, copied back into sFile.
           StringBuilder sbFile = new StringBuilder(260);
           dwResult = JM_GetStatusFile(sbFile);
           sFile = sbFile.ToString();
           return dwResult;
        }

        /// <summary>
        /// Take a system action on a robot
        /// </summary>
        /// <param name="robotID"></param>
        /// <param name="mySysAction"></param>
        /// <returns></returns>
        public uint SystemAction(uint robotID, uint mySysAction)
        {
            // The action code goes to the native side unchecked. Its meaning is defined only
            // there.
            return JM_RobotSystemAction(robotID, mySysAction);
        }

        /// <summary>
        /// Create a new job in the print queue
        /// </summary>
        /// <param name="sPath"></param>
        /// <param name="JobID"></param>
        /// <returns></returns>
        [STAThread]
        public uint NewJob(string sPath, ref uint JobID)
        {
            // dwJobID starts at 0 and is copied to JobID even when the call fails. If the native
            // side does not write it, the caller sees 0.
            UInt32 dwResult, dwJobID = 0;
            dwResult = JM_NewJob(sPath, ref dwJobID);
            JobID = dwJobID;
            return dwResult;
        }
        
        /// <summary>
        /// Read in the disc information
        /// </summary>
        /// <param name="hRobotID"></param>
        /// <param name="dwDriveID"></param>
        /// <param name="dwDetail"></param>
        /// <returns></returns>
        public uint GetDiscInfo(uint hRobotID, uint dwDriveID, uint dwDetail)
        {
            return JM_GetDiscInfo(hRobotID, dwDriveID, dwDetail);
        }

        /// <summary>
        /// Open or Close a robots drive
        /// </summary>
        /// <param name="dwDriveID"></param>
        /// <param name="dwOpenClose"></param>
        /// <returns></returns>
        public uint OpenCloseDrive(uint dwDriveID, uint dwOpenClose, bool fWaitToReturn)
        {
            // Pass PTJobMgrDrv values cast to uint. fWaitToReturn is marshalled as a 4-byte BOOL.
            return JM_OpenCloseDrive(dwDriveID, dwOpenClose, fWaitToReturn);
        }

        /// <summary>
        /// Pause a print job
        /// </summary>
        /// <param name="dwJobID"></param>
        /// <returns></returns>
        public uint PauseJob(uint dwJobID)
        {
            return JM_PauseJob(dwJobID);
        }

        /// <summary>
        /// Cancel a print job
        /// </summary>
        /// <param name="hRobotID"></param>
        /// <param name="dwJobID"></param>
        /// <returns></returns>
        public uint CancelJob(uint hRobotID, uint dwJobID)
        {
            return JM_CancelJob(hRobotID, dwJobID);
        }

        /// <summary>
        /// Set a specific language for the PTJM error messages
        /// </summary>
        /// <param name="dwLanguage"></param>
        /// <returns></returns>
        public uint SetLanguage(uint dwLanguage)
        {
           return JM_SetLanguage(dwLanguage);
        }

        /// <summary>
        /// Promote a job to the top of the queue
        /// </summary>
        /// <param name="dwJobID"></param>
        /// <param name="nMoveUpDown"></param>
        /// <returns></returns>
        public uint PromoteJob(uint dwJobID, int nMoveUpDown)
        {
            // nMoveUpDown is signed, so both its sign and its size reach the native call
            // unchanged.
            return JM_PromoteJob(dwJobID, nMoveUpDown);
        }

        /// <summary>
        /// Validate the audio length of a file
        /// </summary>
        /// <param name="sFile"></param>
        /// <param name="nSectors"></param>
        /// <returns></returns>
        public uint ValidateAudio(string sFile, ref uint nSectors)
        {
            // nSectors is passed by reference, so the native call can write a value back into the
            // caller's variable.
            return JM_ValidateAudio(sFile, ref nSectors);
        }

        /// <summary>
        /// Read in the disc information
        /// </summary>
        /// <param name="sFile"></param>
        /// <param name="ImgInfo"></param>
        /// <returns></returns>
        public uint GetImageInfo(string sFile, ref ImageInfo ImgInfo)
        {
            // The declaration has no CharSet, but MarshalAs LPWStr on the path still sends it as
            // UTF-16. ImgInfo is passed as a pointer to the 20-byte structure for the native side
            // to fill.
            return JM_GetImageInfo(sFile, ref ImgInfo);
        }

        /// <summary>
        /// Get the options for the robot
        /// </summary>
        /// <param name="hRobotID"></param>
        /// <param name="dwOption"></param>
        /// <returns></returns>
        public uint GetRobotOptions(uint hRobotID, ref uint dwOption)
        {
            // dwOption is passed by reference and receives the options the native side reports.
            return JM_GetRobotOptions(hRobotID, ref dwOption);
        }

        /// <summary>
        /// Set the options for the robot
        /// </summary>
        /// <param name="hRobotID"></param>
        /// <param name="dwOption"></param>
        /// <returns></returns>
        public uint SetRobotOptions(uint hRobotID, uint dwOption)
        {
            return JM_SetRobotOptions(hRobotID, dwOption);
        }

        /// <summary>
        /// Set the bin selection options
        /// </summary>
        /// <param name="hRobotID"></param>
        /// <param name="binSelection"></param>
        /// <returns></returns>
        public uint SetBinSelection(uint hRobotID, ref JM_BinSelection binSelection)
        {
            // Only the structure reaches the native call, passed as a pointer to the 16-byte
            // layout.
            return JM_SetBinSelection(ref binSelection);
        }

        /// <summary>
        /// Get the bin selection options
        /// </summary>
        /// <param name="hRobotID"></param>
        /// <param name="binSelection"></param>
        /// <returns></returns>
        public uint GetBinSelection(uint hRobotID, ref JM_BinSelection binSelection)
        {
            // The structure is passed by reference so the native side can fill in the current
            // selection.
            return JM_GetBinSelection(ref binSelection);
        }
    }//END OF JobManager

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

    enum EventIds
    {
        LOGEVENT_MAINTHREAD = 1
    }

    enum EN_API_RC
    {
        RC_Success = 0
    }

    enum REMO_ROBOT_OPTION
    {
        ROBOT_KIOSKMODE = 1
    }

    enum REMO_ERROR_CODE
    {
        SYSTEM_NOTRESPONDING = 15
    }

    enum REMO_BIN_TYPE
    {
        BIN_IN = 1
    }

    enum PRINTER_FAMILY
    {
        PRINTER_FAMILY_ZEBRA = 1
    }
}//END OF NAMESPACE NortaRio
