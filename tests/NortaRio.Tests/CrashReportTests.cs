/*
 * Logging an exception through the service's handler is expected to leave exactly one Report_
 * folder in the share, holding a Report.txt with the exception text and copies of the status file
 * and service log. The service is only constructed, never started.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace NortaRio.Tests
{
    public class CrashReportTests
    {
        [Fact]
        public void UnhandledExceptionLeavesAReportWithTheProgramsFiles()
        {
            var share = new Share();
            share.WriteStatus("<ROBOT_ID>1</ROBOT_ID>");
            var service = new NortaRio();

            service.myHandler.LogException(share.Dir, new InvalidOperationException("robot gone"));

            // Single also asserts that exactly one report folder was made.
            string report = Directory.GetDirectories(share.Dir, "Report_*").Single();
            Assert.Contains("robot gone", File.ReadAllText(Path.Combine(report, "Report.txt")));
            Assert.True(File.Exists(Path.Combine(report, "PTP_Status.xml")));
            Assert.Contains("PTPJobs Share set up at", File.ReadAllText(Path.Combine(report, "PTPService.log")));
            Assert.False(File.Exists(Path.Combine(report, "PTP_CompletedJobs.xml")));
        }
    }
}
