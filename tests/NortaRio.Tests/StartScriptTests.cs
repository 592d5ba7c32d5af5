/*
 * stubs/run.sh is run in the console form, with its state and binaries pointed at the test root,
 * and a type 3 message is dropped for it. The test checks that the service starts, deletes the
 * message, and writes a technical support report listing PTPService.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NortaRio.Tests
{
    public class StartScriptTests
    {
        [Fact]
        public void StartScriptRunsTheConsoleFormThatAnswersAReportMessage()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            // A fixed folder under Root rather than a Share, because the script builds its share
            // under the state folder it is given.
            string state = Path.Combine(Share.Root, "run");
            string share = Path.Combine(state, "PTPJobs");
            string report = Path.Combine(share, "Log", "TechSupReport.txt");
            Directory.CreateDirectory(Path.Combine(share, "Clients", "c1"));
            File.WriteAllText(Path.Combine(share, "Clients", "c1", "r.ptmsg"), "<MESSAGE><TYPE>3</TYPE></MESSAGE>");
            // The script is found five folders above the test binaries.
            var start = new ProcessStartInfo("/bin/sh", Path.Combine(bin, "../../../../../stubs/run.sh") + " -a");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["NORTARIO_STATE"] = state;
            start.EnvironmentVariables["NORTARIO_BIN"] = bin;

            using (Process program = Process.Start(start))
            {
                try
                {
                    // Waits for the report to list the service log; the process is killed in
                    // finally whether or not the report appeared.
                    Assert.True(Share.WaitFor(() => Share.ReadShared(report).Contains("PTPService.log")));
                }
                finally
                {
                    program.Kill();
                }
            }

            string log = Share.ReadShared(Path.Combine(share, "Log", "PTPService.log"));
            Assert.Contains("PTPJobs Share set up at " + share, log);
            Assert.Contains("Job Manager Initialized", log);
            Assert.Contains("Startup Completed", log);
            Assert.Contains("Thead to monitor system for jobs/messages STARTED!", log);
            Assert.False(File.Exists(Path.Combine(share, "Clients", "c1", "r.ptmsg")));
            Assert.StartsWith("Technical support report /netPTP", Share.ReadShared(report));
        }
    }
}
