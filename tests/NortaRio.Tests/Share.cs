/*
 * Each test gets a fresh, numbered share folder under one temp root for this process. The static
 * constructor points the registry and share list at files under that root before any test runs.
 * Every new Share overwrites the share list, so a service made afterwards finds the newest share.
 * The job manager, settings and job handler are made lazily, once per share, and the journal and
 * service log are read while other code may still be writing them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace NortaRio.Tests
{
    /// <summary>
    /// A PTPJobs share in a temp folder, laid out as stubs/run.sh lays it out: registered in the
    /// share list of the Netapi32 stand-in, with Log, a client folder and the two settings files,
    /// and the registry keys of Windows and the robot software. Its handlers are joined as
    /// StartFenroLin joins them. Shares stay until the run ends: the service's static log source
    /// keeps writing to every share that a service was made on.
    /// </summary>
    class Share
    {
        public const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// The process id keeps each test process's root apart.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "nortario-tests-" + Process.GetCurrentProcess().Id);
        /// <summary>
        /// Bumped with Interlocked, so tests running in parallel get distinct folder numbers.
        /// </summary>
        static int count;

        public readonly string Dir;
        public readonly StringWriter Traced = new StringWriter();
        public readonly TraceSource Trace = new TraceSource("NortaRio");
        JobManager jobManager;
        PTPSettings settings;
        JobHandler jobs;

        static Share()
        {
            // Under Mono this variable sets where the registry is stored, so registry keys the
            // tests write stay under Root.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("NETAPI_SHARES", Path.Combine(Root, "shares.txt"));
            Registry.LocalMachine.CreateSubKey(Uninstall).Close();
            SetRobotFamily(1);
        }

        public Share(string adminSettings = "<PTP_ADMIN />")
        {
            Dir = Path.Combine(Root, "PTPJobs" + Interlocked.Increment(ref count));
            Directory.CreateDirectory(Path.Combine(Dir, "Log"));
            Directory.CreateDirectory(Client(""));
            // This overwrites rather than appends, so only the latest share is listed and a
            // service must be made after its Share.
            File.WriteAllText(Path.Combine(Root, "shares.txt"), "PTPJobs\t" + Dir + "\n");
            File.WriteAllText(AdminSettings, adminSettings);
            File.WriteAllText(ServiceSettings, "<PTP_SERVICE />");
            // Each Share has its own TraceSource instance, so Traced collects only what handlers
            // given this Trace write.
            Trace.Listeners.Add(new TextWriterTraceListener(Traced));
        }

        public static string Admin(string settingsPage, string pages = "")
        {
            return "<PTP_ADMIN><SETTINGS_PAGE>" + settingsPage + "</SETTINGS_PAGE>" + pages + "</PTP_ADMIN>";
        }

        /// <summary>The robot software's printer family in the registry; null removes it.</summary>
        public static void SetRobotFamily(int? type)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torlafen\FenroLin"))
            {
                // DeleteValue with false passes quietly when no Type value exists.
                if (type.HasValue)
                    key.SetValue("Type", type.Value);
                else
                    key.DeleteValue("Type", false);
            }
        }

        public string AdminSettings { get { return Path.Combine(Dir, "PTAdminSettings.xml"); } }
        public string ServiceSettings { get { return Path.Combine(Dir, "PTServiceSettings.xml"); } }
        public string Client(string file) { return Path.Combine(Dir, "Clients", "c1", file); }
        /// <summary>
        /// The job manager's journal, one line per call as name, arguments and " = " result.
        /// </summary>
        public string Journal { get { return ReadShared(Path.Combine(Dir, "Log", "FenroLin.log")); } }
        public string ServiceLog { get { return ReadShared(Path.Combine(Dir, "Log", "PTPService.log")); } }

        public void WriteStatus(string robot)
        {
            Directory.CreateDirectory(Path.Combine(Dir, "Status"));
            File.WriteAllText(Path.Combine(Dir, "Status", "PTP_Status.xml"),
                "<PTRECORD_STATUS><ROBOTS><ROBOT>" + robot + "</ROBOT></ROBOTS></PTRECORD_STATUS>");
        }

        public JobManager JobManager
        {
            get
            {
                if (jobManager == null)
                {
                    jobManager = new JobManager();
                    jobManager.Initialize(Dir, "NortaRio:", "1.0", true);
                }
                return jobManager;
            }
        }

        public PTPSettings Settings { get { return settings ?? (settings = new PTPSettings(Dir, Trace)); } }

        public JobHandler Jobs
        {
            // The handler shares this Share's job manager, settings and trace, so journal and
            // trace checks see its work.
            get { return jobs ?? (jobs = new JobHandler(Dir, JobManager, new UsersHandler(Dir, Trace), Trace, Settings, 1)); }
        }

        public MessageHandler Messages { get { return new MessageHandler(Dir, JobManager, Jobs, 1, Trace); } }

        public static string ReadShared(string file)
        {
            if (!File.Exists(file))
                return "";
            // ReadWrite sharing lets this read a file that another stream holds open for writing;
            // a missing file reads as empty.
            using (var reader = new StreamReader(new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        [DllImport("libc")]
        static extern int readlink(string path, byte[] target, int size);

        /// <summary>The files this process holds open, one a line.</summary>
        public static string OpenFiles()
        {
            var open = new StringBuilder();
            foreach (string fd in Directory.GetFileSystemEntries("/proc/self/fd"))
            {
                var target = new byte[4096];
                // readlink gives the path an fd points to without a terminator, so only length
                // bytes are used; an fd that fails or has vanished returns -1 and is skipped.
                int length = readlink(fd, target, target.Length);
                if (length > 0)
                    open.AppendLine(Encoding.UTF8.GetString(target, 0, length));
            }
            return open.ToString();
        }

        public static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 200 times at 100 ms, about 20 seconds, then checks once more so the
            // result is the condition's final value.
            for (int i = 0; i < 200 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }
    }
}
