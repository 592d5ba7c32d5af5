/*
 * Runs the print-robot service. The constructor finds or creates the PTPJobs share, makes the
 * Clients and Log folders and attaches the size-capped log listener. OnStart builds the job
 * manager and every handler on a separate STA thread, refuses to start unless the registry and
 * status file name a supported robot, and then launches the background polling loop. That loop
 * scans jobs, messages and the status file every two seconds and turns status events into admin
 * notifications. OnStop aborts the loop before terminating the job manager, and the one static
 * TraceSource is handed to every handler.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using NortaRio;
using System.IO;
using System.Threading;

using Microsoft.Win32;

namespace NortaRio
{
    // Adding custom TraceListeners and TraceSources
    public class MyTraceListener : DelimitedListTraceListener
    {
        /// <summary>
        /// Serialises the size check, the truncation and the write, so one thread cannot truncate
        /// the file between another thread's check and its write.
        /// </summary>
        private object LogLock = new object();

        string sLogFile;

        public MyTraceListener(string sFile) : base(sFile)
        {
            sLogFile = sFile;
        }

        /// <summary>
        /// Only WriteLine checks the size, in whole kilobytes by integer division. A 1,049,600-byte
        /// file gives 1025 and is reset, while 1,048,576 bytes gives 1024 and is not.
        /// FileInfo.Length throws if the file does not exist yet.
        /// </summary>
        public override void WriteLine(string message)
        {
            // log 1024Kb and reset
            lock (LogLock)
            {
                FileInfo myInfo = new FileInfo(sLogFile);
                if ((myInfo.Length / 1024) > 1024)
                {
                    // Closing the listener's writer first releases its handle, so opening the file
                    // with FileMode.Create can truncate it to zero bytes; the base call then
                    // writes the message into the emptied file.
                    this.Close();
                    myInfo.Open(FileMode.Create, FileAccess.Write, FileShare.ReadWrite).Close();
                }
                base.WriteLine(message);
            }
        }
    }
    public class NortaRio : ServiceBase
    {
        private System.ComponentModel.IContainer components;

        public JobManager myJobManager;
        public string sStatusFile;
        public string sSharePath;
        //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
        private static System.Diagnostics.TraceSource trace = new System.Diagnostics.TraceSource("NortaRio");

        /// <summary>
        /// The polling loop thread. It is a background thread, so it never keeps the process alive,
        /// and OnStop ends it with Abort.
        /// </summary>
        private Thread JobsThread;

        /// <summary>
        /// Filled from the status file in StartFenroLin and passed to the job and message handlers.
        /// </summary>
        private uint dwRobotID;

        private Notifier notifier;
        private PTPSettings mySettings;
        private MessageHandler msgHandler;
        private AdminHandler adminHandler;
        private StatusHandler statusHandler;
        private JobHandler jobHandler;
        private UsersHandler usersHandler;

        public ManualResetEvent EventStopThreads;

        public TraceSwitch myTraceSwitch;

        public ThreadExceptionHandler myHandler;

        /// <summary>
        /// Set by StartFenroLin; OnStart reads it after joining that thread and fails the start
        /// when it is false.
        /// </summary>
        public bool fServiceStarted;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            ServiceName = "NortaRio";
        }

        /// <summary>
        /// Runs in both service and console mode, before OnStart. A share that can neither be found
        /// nor created ends construction with UnauthorizedAccessException, since the service has no
        /// folders to work in without it.
        /// </summary>
        public NortaRio()
        {
            InitializeComponent();

            sSharePath = NetShare.GetSharePath("PTPJobs");
            if (sSharePath == null)
            {
                if (NetShare.CreateShare("PTPJobs"))
                {
                    // The path is read back through the API rather than assumed, though
                    // CreateShare always shares C:\PTPJobs.
                    sSharePath = NetShare.GetSharePath("PTPJobs");
                }
                else
                {
                    throw new UnauthorizedAccessException();
                }
            }

            DirectoryInfo dirClients = new DirectoryInfo(sSharePath + "\\Clients");
            if ((dirClients == null) || (!dirClients.Exists))
            {
                //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
                trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), "Clients directory not present, creating..." + sSharePath);
                // CreateDirectory also creates any missing parent folders and does nothing when
                // the folder already exists.
                Directory.CreateDirectory(sSharePath + "\\Clients");
            }

            // The log's folder must exist before the listener's first write reads the file's length.
            Directory.CreateDirectory(sSharePath + "\\Log");

            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            MyTraceListener listener = new MyTraceListener(sSharePath + "\\Log\\PTPService.log");

            // Each log entry is prefixed with its time.
            listener.TraceOutputOptions = TraceOptions.DateTime;
            trace.Listeners.Add(listener);
            trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), "PTPJobs Share set up at " + sSharePath);

            myHandler = new ThreadExceptionHandler(sSharePath);
            // Unhandled exceptions on any thread of the process go to this handler, which is given
            // the share path.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(myHandler.CurrentDomain_UnhandledException);
            
            fServiceStarted = false;
        }

        /// <summary>
        /// Polling loop that runs until it is aborted. The first pass waits 10 seconds and tells
        /// ScanForJobs it is the startup pass, along with the nHandleJobsStartup setting; later
        /// passes skip the wait. Each pass scans jobs, then messages, then status, then sleeps 2
        /// seconds.
        /// </summary>
        private void JobsThreadFtn()
        {
            int nEvent;
            Boolean fFirst = true;
            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace.TraceEvent(TraceEventType.Verbose, (int)(EventIds.LOGEVENT_MAINTHREAD), "Thead to monitor system for jobs/messages STARTED!");

            while (true)
            {
                if (fFirst)
                    Thread.Sleep(10000);
                jobHandler.ScanForJobs(fFirst, mySettings.nHandleJobsStartup);
                if (fFirst)
                    fFirst = false;
                msgHandler.ScanForMessages();
                // A nonzero result is a bitmask of StatusEvents. Several bits can be set in one
                // pass, and each set bit sends its own notification.
                nEvent = statusHandler.CheckStatusForEvent(mySettings);
                if (nEvent != 0)
                {
                    //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
                    trace.TraceEvent(TraceEventType.Verbose, (int)(EventIds.LOGEVENT_MAINTHREAD), 
                        "Status Event triggered " + nEvent.ToString());
                    // One lock is held across all notifications of a pass, so they do not
                    // interleave with other code that locks the same handler.
                    lock (adminHandler)
                    {
                        if ((nEvent & Convert.ToUInt16(StatusEvents.EVENT_BINLOW)) != 0)
                        {
                            adminHandler.SendNotification(StatusEvents.EVENT_BINLOW, "Low Disc Level on " + System.Environment.MachineName, "Disc Level below warning level of " + mySettings.nDiscWarnLevel.ToString());
                        }
                        if ((nEvent & Convert.ToUInt16(StatusEvents.EVENT_BLACKCARTLOW)) != 0)
                        {
                            adminHandler.SendNotification(StatusEvents.EVENT_BLACKCARTLOW, "Low Black Ink Level on " + System.Environment.MachineName, "Ink Level below warning level of " + mySettings.nCartWarnLevel.ToString());
                        }
                        if ((nEvent & Convert.ToUInt16(StatusEvents.EVENT_COLORCARTLOW)) != 0)
                        {
                            adminHandler.SendNotification(StatusEvents.EVENT_COLORCARTLOW, "Low Color Ink Level on " + System.Environment.MachineName, "Ink Level below warning level of " + mySettings.nCartWarnLevel.ToString());
                        }
                        if ((nEvent & Convert.ToUInt16(StatusEvents.EVENT_SYSTEMERROR)) != 0)
                        {
                            // The error text and code come from the status file as it was read in
                            // this same pass.
                            adminHandler.SendNotification(StatusEvents.EVENT_SYSTEMERROR,
                                "System Error on " + System.Environment.MachineName,
                                "System Error : " + statusHandler.sLastSystemError + "(" + statusHandler.dwLastSystemError.ToString() + ")");
                        }
                    }
                }
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Public entry point, so console mode can reach the protected OnStart.
        /// </summary>
        public void Start (string[] args)
        {
            OnStart (args);
        }

        [STAThread]
        protected override void OnStart(string[] args)
        {
            trace.TraceEvent(TraceEventType.Critical, (int)(EventIds.LOGEVENT_MAINTHREAD), "########   Starting NortaRio.exe   ########");
            
            ThreadStart threadPTPStart = new ThreadStart(StartFenroLin);
            Thread daThread = new Thread(threadPTPStart);
            // The apartment state must be set before Start; StartFenroLin runs in an STA
            // apartment.
            daThread.SetApartmentState(ApartmentState.STA);
            daThread.Start();
            // Blocks until every handler exists, because the polling loop uses them without null
            // checks.
            daThread.Join();

            if (!fServiceStarted)
            {
                trace.TraceEvent(TraceEventType.Critical, (int)(EventIds.LOGEVENT_MAINTHREAD), "########   Unable to start NortaRio: Invalid Robot  ########");
                // The exception makes the start fail under the service control manager.
                throw new Exception("Invalid Robot Found");
            }

            JobsThread = new System.Threading.Thread(new System.Threading.ThreadStart(JobsThreadFtn));
            JobsThread.IsBackground = true;
            JobsThread.SetApartmentState(ApartmentState.STA);
            JobsThread.Start();

            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace.TraceEvent(TraceEventType.Verbose, (int)(EventIds.LOGEVENT_MAINTHREAD), "Startup Completed");
        }

        /// <summary>
        /// The order matters: the loop is aborted first, so it stops calling into the job manager
        /// before Terminate runs.
        /// </summary>
        protected override void OnStop()
        {
            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace.TraceEvent(TraceEventType.Critical, (int)(EventIds.LOGEVENT_MAINTHREAD), "########   Stoping NortaRio.exe   ########");

            // Flushes pending log output before the thread is aborted.
            trace.Flush();
            JobsThread.Abort();

            StopFenroLin();
        }

        /// <summary>
        /// Searches HKLM's Uninstall keys for one whose DisplayName equals sService exactly, with
        /// case counted. It returns the DisplayVersion of the first match, or null if none matches.
        /// For example, "NortaRio" matches sService "NortaRio", but "nortario" does not.
        /// </summary>
        protected string GetServiceInstallerVersion(string sService)
        {
            string sDisplayName = null;
            string sServiceVersion = null;

            RegistryKey local_machine = Registry.LocalMachine;
            RegistryKey uninstall = local_machine.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall");
            string[] subKeyNames = uninstall.GetSubKeyNames();
            foreach (string s in subKeyNames)
            {
                RegistryKey key = uninstall.OpenSubKey(s);
                try
                {
                    // A key without DisplayName yields null, so ToString throws; catching that
                    // makes the key count as a non-match.
                    sDisplayName = key.GetValue("DisplayName").ToString();
                }
                catch
                {
                    sDisplayName = "";
                }
                if (!string.IsNullOrEmpty(sDisplayName))
                {
                    if (sDisplayName == sService)
                    {
                        // Convert.ToString returns an empty string for a missing value, which the
                        // caller treats the same as no version.
                        sServiceVersion = Convert.ToString(key.GetValue("DisplayVersion"));
                        key.Close();
                        break;
                    }
                }
                key.Close();
            }
            uninstall.Close();
            return sServiceVersion;
        }

        [STAThread]
        protected void StartFenroLin()
        {
            uint dwRetVal = 0;
            uint dwRobotType = 0;
            int nRegRobotType = 0;
            Boolean fServiceValid = false;

            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), "Starting FenroLin");
            // The job manager is created once and reused across every initialisation retry.
            myJobManager = new JobManager();

            /// Initialise...
            while (true)
            {
                // There is no retry limit, so a job manager that never initialises keeps this
                // thread, and therefore OnStart and the service start, waiting with a 2-second
                // pause between attempts.
                trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), "Initializing Job Manager Path:" + sSharePath);

                dwRetVal = myJobManager.Initialize(sSharePath, "NortaRio:", "1.0", true);

                if (dwRetVal == (uint)EN_API_RC.RC_Success)
                {
                    //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
                    trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), "Job Manager Initialized");
                    break;
                }
                myJobManager.Terminate();
                System.Threading.Thread.Sleep(2000);
            }

            //Load & initialise the object that holds settings
            mySettings = new PTPSettings(sSharePath, trace);

            //Get access to Notifier...
            notifier = new Notifier(mySettings, trace);


            //Update Versions tab display...
            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), "Updating Installer versions");

            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), "Updating NortaRio Installer versions");
            // Versions found under the uninstall keys are stored in the settings under fixed keys;
            // a service that is not found leaves the stored value untouched.
            string sServiceVersion = GetServiceInstallerVersion("NortaRio");
            if (!string.IsNullOrEmpty(sServiceVersion))
            {
                mySettings.SetInstallerVersion("NORTARIO_VER", sServiceVersion);
            }

            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), "Updating PTI_LCD_Service Installer versions");
            sServiceVersion = GetServiceInstallerVersion("PTI_LCD_Service");
            if (!string.IsNullOrEmpty(sServiceVersion))
            {
                mySettings.SetInstallerVersion("LCD_SERVICE_VER", sServiceVersion);
            }

            mySettings.AdjustJobSubmissionCounter(true);
            mySettings.UpdateDriveSpace();

            //Added 4.0.10.1051 Support OKIData Color 40
            statusHandler = new StatusHandler(sSharePath, trace);

            //Added 4.0.10.1051 Adding first time per session MessageIDs, fix OverWrite, Guid: fd28ebb
            //Added 4.0.10.1051 Support Autoload actions from service
            statusHandler.GetRobotIDType(ref dwRobotID, ref dwRobotType);

            //Added 4.0.10.1051 Bin Selection PTP_230_NF, Guid: fd28ebb
            JobManager.JM_BinSelection binSelect = new JobManager.JM_BinSelection();

            // Bin selection and kiosk options are exclusive here: the kiosk or non-kiosk robot
            // option is set only when bin selection is off.
            if (mySettings.fBinSelectionEnabled)
            {
                //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
                trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), 
                    "Bin Selection Enabled Left:" + mySettings.nLeftBinType.ToString() +
                    " Right:" + mySettings.nRightBinType.ToString());
                // fEnabled is an integer flag: 1 means on, 0 means off.
                binSelect.fEnabled = 1;
                binSelect.nLeftBinType = mySettings.nLeftBinType;
                binSelect.nRightBinType = mySettings.nRightBinType;
                myJobManager.SetBinSelection(dwRobotID, ref binSelect);
            }
            else
            {
                //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
                trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), "Bin Selection Disabled");
                binSelect.fEnabled = 0;

                if (mySettings.fKisokModeEnabled)
                {
                    //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
                    trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), "Setting Kiosk Mode");
                    // Passes an options mask with only the kiosk bit set, while the else branch
                    // passes an empty mask of 0.
                    myJobManager.SetRobotOptions(dwRobotID, (uint)REMO_ROBOT_OPTION.ROBOT_KIOSKMODE);
                }
                else
                {
                    //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
                    trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), "Setting Non Kiosk Mode");
                    myJobManager.SetRobotOptions(dwRobotID, 0);
                }
            }

            // The registry Type defaults to 0 when the value is absent. The service is valid only
            // when Type equals PRINTER_FAMILY_ZEBRA and the status file reported
            // ROBOT_RACKMOUNT_DPII; a missing key leaves it invalid.
            RegistryKey regKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Torlafen\\FenroLin");
            if (regKey != null)
            {
                nRegRobotType = (int)regKey.GetValue("Type", 0);
                if ((nRegRobotType == (int)(PRINTER_FAMILY.PRINTER_FAMILY_ZEBRA))
                 && (dwRobotType == Convert.ToUInt32(RobotTypes.ROBOT_RACKMOUNT_DPII)))
                {
                    fServiceValid = true;
                }
                regKey.Close();
            }
            // The handlers below are still built when the robot is invalid; OnStart then refuses
            // to go on.
            if (!fServiceValid)
            {
                fServiceStarted = false;
            }
            else
            {
                fServiceStarted = true;
            } 
            // UsersHandler is built first because JobHandler takes it, and JobHandler comes before
            // MessageHandler for the same reason.
            usersHandler = new UsersHandler(sSharePath, trace);

            jobHandler = new JobHandler(sSharePath, myJobManager, usersHandler, trace, mySettings, dwRobotID);
            msgHandler = new MessageHandler(sSharePath, myJobManager, jobHandler, dwRobotID, trace);
            adminHandler = new AdminHandler(sSharePath, notifier, trace);
            adminHandler.GetAdmins();
        }

        /// <summary>
        /// Called from OnStop after the polling thread has been aborted.
        /// </summary>
        protected void StopFenroLin()
        {
            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), "Stoping NortaRio.exe");

            // Stop system handling
            myJobManager.Terminate();
        }

        private void fileSystemWatcher1_Changed(object sender, FileSystemEventArgs e)
        {

        }
    }
}
