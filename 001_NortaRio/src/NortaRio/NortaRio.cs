/*
 * Runs as a Windows service that prepares a shared folder, starts a job manager on a worker thread
 * and then polls devices in a background loop. The constructor resolves or creates the share,
 * seeds folders and template files, and attaches a size-capped file listener to the class-wide
 * trace source. OnStart hands startup to StartFenroLin on a separate thread. That thread retries
 * job manager initialisation, builds the licence, status, publishing and alert objects in
 * dependency order, applies per-device settings and finally launches MonitorDevices. OnStop aborts
 * that loop before terminating the job manager.
 */
namespace NortaRio
{
    using CopyProtection;
    using DeviceStatus;
    using JobProcessing;
    using Configuration2;
    using AlertMailing;
    using System;
    using System.Collections;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.ServiceProcess;
    using System.Threading;
    using Config;
    using AlertConfig;
    using Configuration;
    using Publishing.FileMaintenance;

    public class NortaRio : ServiceBase
    {
        private IContainer components = null;

        private Thread monitorThread;
        private AlertMailing.AlertMailer alertMailer;
        /// <summary>
        /// Root for every folder, template copy and log file the service creates; it is set once in
        /// the constructor.
        /// </summary>
        public string sSharePath;
        public string sStatusFile;
        private Licensing.LicenseManager licenseManager;
        private JobFileProcessor jobFileProcessor;
        private AlertConfig.AlertDispatcher statusAlertDispatcher;
        private DeviceStatusReader deviceStatusReader;
        private FileJobPublisher fileJobPublisher;
        private ConfigurationStore configurationStore;
        public JobManager myJobManager;
        public ManualResetEvent EventStopThreads;
        public TraceSwitch myTraceSwitch;
        public ThreadExceptionHandler myHandler;
        /// <summary>
        /// The constructor sets this to false, and it becomes true only near the end of
        /// StartFenroLin, after the licence check.
        /// </summary>
        public bool fServiceStarted;
        /// <summary>
        /// Static, so the type initializer creates it before any constructor adds a listener; every
        /// instance shares it.
        /// </summary>
        private static TraceSource traceSource;

        /// <summary>
        /// Win32 call that writes one key into an INI-format file, creating the section or file if
        /// needed.
        /// </summary>
        [DllImport("kernel32.DLL", EntryPoint = "WritePrivateProfileString")]
        private static extern bool WritePrivateProfileString(string section, string key, string value, string fileName);
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            base.ServiceName = Resources.ResourceStrings.GetString(0x878);
        }

        /// <summary>
        /// Throws UnauthorizedAccessException when no share exists and one cannot be created. After
        /// a successful creation the path is looked up again.
        /// </summary>
        public NortaRio()
        {
            this.InitializeComponent();
            this.sSharePath = SharedFolders.ShareNative.GetSharePath(Resources.ResourceStrings.GetString(0x8a0));
            if (this.sSharePath == null)
            {
                if (!SharedFolders.ShareNative.CreateSharedFolder(Resources.ResourceStrings.GetString(0x8b2)))
                {
                    throw new UnauthorizedAccessException();
                }
                this.sSharePath = SharedFolders.ShareNative.GetSharePath(Resources.ResourceStrings.GetString(0x8c4));
            }
            // Failures here are swallowed, so missing template files beside the service binary do
            // not stop construction. Copies already in the share are never overwritten.
            try
            {
                DirectoryInfo info = new DirectoryInfo(this.sSharePath + Resources.ResourceStrings.GetString(0x8d6));
                if (!info.Exists)
                {
                    Directory.CreateDirectory(this.sSharePath + Resources.ResourceStrings.GetString(0x8f0));
                }
                string firstCopy = this.sSharePath + Resources.ResourceStrings.GetString(0x90a);
                string secondCopy = this.sSharePath + Resources.ResourceStrings.GetString(0x93a);
                string fullyQualifiedName = typeof(NortaRio).Module.FullyQualifiedName;
                string firstTemplate = Path.GetDirectoryName(fullyQualifiedName) + Resources.ResourceStrings.GetString(0x966);
                string secondTemplate = Path.GetDirectoryName(fullyQualifiedName) + Resources.ResourceStrings.GetString(0x996);
                if (!File.Exists(firstCopy))
                {
                    File.Copy(firstTemplate, firstCopy);
                }
                if (!File.Exists(secondCopy))
                {
                    File.Copy(secondTemplate, secondCopy);
                }
            }
            catch
            {
            }
            // Unlike the block above, these directory creations sit outside any try, so a failure
            // here throws from the constructor.
            DirectoryInfo info3 = new DirectoryInfo(this.sSharePath + Resources.ResourceStrings.GetString(0x9c2));
            if ((info3 == null) || !info3.Exists)
            {
                Directory.CreateDirectory(this.sSharePath + Resources.ResourceStrings.GetString(0x9d6));
            }
            DirectoryInfo info2 = new DirectoryInfo(this.sSharePath + Resources.ResourceStrings.GetString(0x9ea));
            if ((info2 == null) || !info2.Exists)
            {
                Directory.CreateDirectory(this.sSharePath + Resources.ResourceStrings.GetString(0x9f6));
            }
            // The log file lives inside the share and is attached to the shared trace source used
            // by every component created later.
            MyTraceListener listener = new MyTraceListener(this.sSharePath + Resources.ResourceStrings.GetString(0xa02));
            listener.TraceOutputOptions = TraceOptions.DateTime;
            traceSource.Listeners.Add(listener);
            traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0xa2c) + this.sSharePath);
            this.myHandler = new ThreadExceptionHandler(this.sSharePath);
            // From here on, unhandled exceptions on any thread of the process go to the handler,
            // which is given the share path.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(this.myHandler.CurrentDomain_UnhandledException);
            this.fServiceStarted = false;
        }

        /// <summary>
        /// Runs forever on the background thread started by StartFenroLin, so it depends on every
        /// component that method built. Each pass cleans published files, processes jobs, checks
        /// every device for status events and, in trial mode, periodically rechecks the licence.
        /// </summary>
        private void MonitorDevices()
        {
            int events = 0;
            traceSource.TraceEvent(TraceEventType.Verbose, 1, Resources.ResourceStrings.GetString(0xa60));
            bool firstPass = true;
            // Countdown of passes until the next licence check in trial mode. It is decremented
            // only while IsTrialMode is true, because && skips the decrement otherwise.
            int num2 = 0x708;
            while (true)
            {
                if (firstPass)
                {
                    // The first pass waits 10 s before doing any work.
                    Thread.Sleep(10000);
                }
                // Only the first pass passes true, since the flag is cleared right after this
                // call.
                this.fileJobPublisher.CleanFolder(firstPass, this.licenseManager.UsageCount);
                if (firstPass)
                {
                    firstPass = false;
                }
                this.jobFileProcessor.ProcessJobs();
                ArrayList list = this.deviceStatusReader.GetAllCodes();
                // A null list skips the device checks, but the licence countdown below still runs.
                if (list != null)
                {
                    foreach (uint code in list)
                    {
                        string mediaPath = this.deviceStatusReader.GetMessageText(code);
                        DeviceSettings settings = this.licenseManager.FindEntry(mediaPath);
                        // events is a bit mask, and each flag is tested on its own below, so one
                        // device can raise several alerts in one pass. Zero means nothing to
                        // report.
                        if ((events = this.deviceStatusReader.GetStatusEvents(code, this.licenseManager, settings)) != 0)
                        {
                            traceSource.TraceEvent(TraceEventType.Verbose, 1, Resources.ResourceStrings.GetString(0xac8) + events);
                            // Serialises these notifications with any other code that locks the
                            // same dispatcher.
                            lock (this.statusAlertDispatcher)
                            {
                                if ((events & Convert.ToUInt16(StatusEvents.EVENT_BINLOW)) != 0)
                                {
                                    // Each message ends with the device text for this code. The
                                    // low-bin message includes MaxAttempts, while the two
                                    // cartridge messages include CheckIntervalMinutes.
                                    this.statusAlertDispatcher.Notify(StatusEvents.EVENT_BINLOW, Resources.ResourceStrings.GetString(0xafa) + Environment.MachineName, Resources.ResourceStrings.GetString(0xb22) + this.licenseManager.MaxAttempts.ToString() + Resources.ResourceStrings.GetString(0xb6a) + this.deviceStatusReader.GetMessageText(code));
                                }
                                if ((events & Convert.ToUInt16(StatusEvents.EVENT_BLACKCARTLOW)) != 0)
                                {
                                    this.statusAlertDispatcher.Notify(StatusEvents.EVENT_BLACKCARTLOW, Resources.ResourceStrings.GetString(0xb82) + Environment.MachineName, Resources.ResourceStrings.GetString(0xbb4) + this.licenseManager.CheckIntervalMinutes.ToString() + Resources.ResourceStrings.GetString(0xbfa) + this.deviceStatusReader.GetMessageText(code));
                                }
                                if ((events & Convert.ToUInt16(StatusEvents.EVENT_COLORCARTLOW)) != 0)
                                {
                                    this.statusAlertDispatcher.Notify(StatusEvents.EVENT_COLORCARTLOW, Resources.ResourceStrings.GetString(0xc12) + Environment.MachineName, Resources.ResourceStrings.GetString(0xc44) + this.licenseManager.CheckIntervalMinutes.ToString() + Resources.ResourceStrings.GetString(0xc8a) + this.deviceStatusReader.GetMessageText(code));
                                }
                                if ((events & Convert.ToUInt16(StatusEvents.EVENT_SYSTEMERROR)) != 0)
                                {
                                    // The system error text uses the reader's LastMessage and
                                    // StatusCode rather than values looked up for this code.
                                    this.statusAlertDispatcher.Notify(StatusEvents.EVENT_SYSTEMERROR, Resources.ResourceStrings.GetString(0xca2) + Environment.MachineName, Resources.ResourceStrings.GetString(0xcc6) + this.deviceStatusReader.LastMessage + Resources.ResourceStrings.GetString(0xce8) + this.deviceStatusReader.StatusCode.ToString() + Resources.ResourceStrings.GetString(0xcee) + this.deviceStatusReader.GetMessageText(code));
                                }
                            }
                        }
                    }
                }
                // Post-decrement: starting at 0x708 (1800), the test is first true on the 1801st
                // pass, at least an hour of 2 s sleeps. After the reset to 0x3e8 (1000) it is true
                // again every 1001 passes.
                if (this.licenseManager.IsTrialMode && (num2-- == 0))
                {
                    this.licenseManager.CheckLicense();
                    num2 = 0x3e8;
                }
                // 2 s between passes, plus however long the work took.
                Thread.Sleep(2000);
            }
        }

        /// <summary>
        /// Exposes the protected OnStart to other code, so the same start path can run outside the
        /// service controller.
        /// </summary>
        public void Start(string[] args)
        {
    	    this.OnStart(args);
        }

        [STAThread]
        protected override void OnStart(string[] args)
        {
            // A failure reading the file version is logged as critical and does not stop the
            // start.
            try
            {
                string fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                if (!string.IsNullOrEmpty(fileVersion))
                {
                    traceSource.TraceEvent(TraceEventType.Critical, 1, Resources.ResourceStrings.GetString(0xd08) + fileVersion + Resources.ResourceStrings.GetString(0xd5a));
                }
            }
            catch
            {
                traceSource.TraceEvent(TraceEventType.Critical, 1, Resources.ResourceStrings.GetString(0xd70));
            }

            // The thread reference is not kept. As a foreground thread it ends when StartFenroLin
            // returns after launching the monitor thread.
            ThreadStart start = new ThreadStart(this.StartFenroLin);
            Thread thread = new Thread(start);

            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();

            traceSource.TraceEvent(TraceEventType.Verbose, 1, Resources.ResourceStrings.GetString(0xdd4));
        }

        protected override void OnStop()
        {
            traceSource.TraceEvent(TraceEventType.Critical, 1, Resources.ResourceStrings.GetString(0xdfa));
            traceSource.Flush();
            // The monitor thread is stopped before the job manager it uses is terminated. It does
            // not exist yet while the start thread is still retrying the job manager.
            if (this.monitorThread != null)
            {
                this.monitorThread.Abort();
            }
            this.StopFenroLin();
        }

        /// <summary>
        /// Scans every service key under HKLM\SYSTEM\CurrentControlSet\Services for one whose
        /// DisplayName equals sService exactly, and returns its InstallerVersion value as a string.
        /// Returns null when no service matches. A match without that value yields an empty string,
        /// since Convert.ToString of null is empty.
        /// </summary>
        protected string GetServiceInstallerVersion(string sService)
        {
     	    string ret=null;
	    string sName;
	    Microsoft.Win32.RegistryKey lmKey = Microsoft.Win32.Registry.LocalMachine;
	    Microsoft.Win32.RegistryKey ipkey=lmKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Services");
	    String[] keyNames=ipkey.GetSubKeyNames();
	    foreach(string s1 in keyNames)
	    {
		    Microsoft.Win32.RegistryKey ipSubKey=ipkey.OpenSubKey(s1);
		    // A key with no DisplayName makes ToString throw on null; the catch turns that into an
		    // empty name, which never matches.
		    try{sName=ipSubKey.GetValue("DisplayName").ToString();}
		    catch{sName="";}
		    if (!String.IsNullOrEmpty(sName) && sName == sService)
      	    {
		    	ret = Convert.ToString(ipSubKey.GetValue("InstallerVersion"));
		    	ipSubKey.Close();
			// The first match wins. Its key is closed before leaving the loop because the Close
			// below is skipped by the break.
			break;
	    	    }
		    ipSubKey.Close();
	    }
	    
            ipkey.Close();
            return ret;
        }

        [STAThread]
        protected void StartFenroLin()
        {
            uint result = 0;
            traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0xf0a));
            this.myJobManager = new JobManager();
            traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0xf36) + this.sSharePath);
            // Retries without limit. Each failed Initialize is followed by Terminate and a 2 s
            // wait before a fresh attempt, so the rest of startup waits until it returns 0. Init2
            // runs on every attempt, failed or not.
            while (true)
            {
                result = this.myJobManager.Initialize(this.sSharePath, Resources.ResourceStrings.GetString(0xf76), Resources.ResourceStrings.GetString(0xfa0), true);
                this.myJobManager.Init2(Resources.ResourceStrings.GetString(0xfaa), 0);
                if (result != 0)
                {
                    this.myJobManager.Terminate();
                    Thread.Sleep(2000);
                    continue;
                }
                traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0xfb6));
                break;
            }
            // The licence manager must exist before the alert mailer, which receives it. It
            // must also exist before the version settings are saved into it.
            this.licenseManager = new Licensing.LicenseManager(this.sSharePath, traceSource);
            this.alertMailer = new AlertMailing.AlertMailer(this.licenseManager, traceSource);
            traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0xfe8));
            traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0x1022));
            // Installer versions found in the registry are stored as licence settings. A service
            // that is not found leaves its setting untouched.
            string sServiceVersion = this.GetServiceInstallerVersion(Resources.ResourceStrings.GetString(0x1082));
            if (!string.IsNullOrEmpty(sServiceVersion))
            {
                this.licenseManager.SaveSetting(Resources.ResourceStrings.GetString(0x10aa), sServiceVersion);
            }
            traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0x10dc));
            sServiceVersion = this.GetServiceInstallerVersion(Resources.ResourceStrings.GetString(0x1136));
            if (!string.IsNullOrEmpty(sServiceVersion))
            {
                this.licenseManager.SaveSetting(Resources.ResourceStrings.GetString(0x1158), sServiceVersion);
            }
            // Usage count and disk space are recorded once per start, after the version settings
            // are saved.
            this.licenseManager.UpdateUsageCount(true);
            this.licenseManager.RecordDiskSpace();
            // ClearAppWarning and SetupBinSelection below both read devices through this reader,
            // so it must exist first.
            this.deviceStatusReader = new DeviceStatusReader(this.sSharePath, traceSource);
            this.ClearAppWarning();
            this.SetupBinSelection();
            traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0x117a));
            this.licenseManager.CheckLicense();
            traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0x11ac));
            this.fServiceStarted = true;
            this.configurationStore = new ConfigurationStore(this.sSharePath, traceSource);
            traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0x11dc));
            this.fileJobPublisher = new FileJobPublisher(this.sSharePath, this.myJobManager, this.configurationStore, traceSource, this.licenseManager);
            traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0x1206));
            this.jobFileProcessor = new JobFileProcessor(this.sSharePath, this.myJobManager, this.fileJobPublisher, traceSource, this.licenseManager);
            traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0x122c));
            this.statusAlertDispatcher = new AlertConfig.AlertDispatcher(this.sSharePath, this.alertMailer, traceSource);
            traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0x125a));
            // The dispatcher's settings are loaded before the monitor thread exists and can call
            // Notify.
            this.statusAlertDispatcher.Load();
            if (!this.fServiceStarted)
            {
                traceSource.TraceEvent(TraceEventType.Critical, 1, Resources.ResourceStrings.GetString(0x1284));
                throw new Exception(Resources.ResourceStrings.GetString(0x1316));
            }
            // As a background thread, the monitor loop does not keep the process alive; OnStop
            // aborts it through this field.
            this.monitorThread = new Thread(new ThreadStart(this.MonitorDevices)) {
                IsBackground = true
            };
            this.monitorThread.SetApartmentState(ApartmentState.STA);
            this.monitorThread.Start();
        }

        /// <summary>
        /// For each device code, reads two counters for the device's text. When the second counter
        /// is 8, 9 or 10, it writes one fixed key into a per-device INI file under the common
        /// application data folder. Other values leave the file alone.
        /// </summary>
        public void ClearAppWarning()
        {
            foreach (uint code in this.deviceStatusReader.GetAllCodes())
            {
                string mediaPath = this.deviceStatusReader.GetMessageText(code);
                uint medaPathId = 0;
                uint framework = 0;
                this.deviceStatusReader.ReadCounters(mediaPath, ref medaPathId, ref framework);
                if ((framework == 8) || (framework == 9) || (framework == 10))
                {
                    string path = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Resources.ResourceStrings.GetString(0x1340);
                    path = path + Resources.ResourceStrings.GetString(0x135c) + mediaPath + Resources.ResourceStrings.GetString(0x1398);
                    WritePrivateProfileString(Resources.ResourceStrings.GetString(0x13a4), Resources.ResourceStrings.GetString(0x13b8), Resources.ResourceStrings.GetString(0x13d2), path);
                }
            }
        }

        /// <summary>
        /// Applies per-device options to the job manager. The first counter from ReadCounters
        /// serves as the device identifier for both SetBinSelection and SetRobotOptions.
        /// </summary>
        public void SetupBinSelection()
        {
            uint framework = 0;
            uint panel = 0;
            foreach (uint code in this.deviceStatusReader.GetAllCodes())
            {
                string pszMedia = this.deviceStatusReader.GetMessageText(code);
                // Unlisted devices are added and the configuration reloaded, so FindEntry below
                // returns settings for them.
                if (!this.licenseManager.IsListed(pszMedia))
                {
                    this.licenseManager.AddEntry(pszMedia);
                    this.licenseManager.LoadConfiguration();
                }
                DeviceSettings settings = this.licenseManager.FindEntry(pszMedia);
                this.deviceStatusReader.ReadCounters(pszMedia, ref panel, ref framework);
                JobManager.JM_BinSelection selection = new JobManager.JM_BinSelection();
                // With UseProxy set, bin selection is enabled using the two ports as left and
                // right bin types, and robot options are left untouched. Otherwise only robot
                // options are set: kiosk mode when AutoStart is set, else 0.
                if (settings.UseProxy)
                {
                    traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0x13d8) + settings.FirstPort.ToString() + Resources.ResourceStrings.GetString(0x1412) + settings.SecondPort.ToString());
                    selection.fEnabled = 1;
                    selection.nLeftBinType = settings.FirstPort;
                    selection.nRightBinType = settings.SecondPort;
                    this.myJobManager.SetBinSelection(panel, ref selection);
                    continue;
                }
                traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0x1424));
                selection.fEnabled = 0;
                if (settings.AutoStart)
                {
                    traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0x1454));
                    this.myJobManager.SetRobotOptions(panel, (uint)REMO_ROBOT_OPTION.ROBOT_KIOSKMODE);
                    continue;
                }
                traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0x147c));
                this.myJobManager.SetRobotOptions(panel, 0);
            }
        }

        /// <summary>
        /// Called from OnStop after the monitor thread is aborted; it ends the job manager created
        /// by StartFenroLin.
        /// </summary>
        protected void StopFenroLin()
        {
            traceSource.TraceEvent(TraceEventType.Information, 1, Resources.ResourceStrings.GetString(0x14ac));
            this.myJobManager.Terminate();
        }

        private void OnFileChanged(object source, FileSystemEventArgs e)
        {
        }

        /// <summary>
        /// Runs before the first instance is built, so the constructor can add its listener to
        /// traceSource.
        /// </summary>
        static NortaRio()
        {
            traceSource = new TraceSource(Resources.ResourceStrings.GetString(0x14ec));
        }
    }

    /// <summary>
    /// Delimited trace listener that caps its file size. Before each line it checks the file and
    /// empties it once the file passes 1024 KiB.
    /// </summary>
    public class MyTraceListener : DelimitedListTraceListener
    {
        private string fileName;
        private object syncRoot;

        public MyTraceListener(string sFile) : base(sFile)
        {
            this.syncRoot = new object();
            this.fileName = sFile;
        }

        public override void WriteLine(string message)
        {
            // Locked so the size check, truncation and write happen as one step across threads.
            lock (this.syncRoot)
            {
                FileInfo info = new FileInfo(this.fileName);
                // Integer division: 1,049,599 bytes gives 1024 and is kept, while 1,049,600 bytes
                // gives 1025 and triggers truncation.
                if ((info.Length/1024) > 1024)
                {
                    // The base writer is closed first so the file can be recreated.
                    // FileMode.Create empties it, and base.WriteLine then reopens it by name.
                    base.Close();
                    info.Open(FileMode.Create, FileAccess.Write, FileShare.ReadWrite).Close();
                }
                base.WriteLine(message);
            }
        }

    }
}
