/*
 * MyTraceListener is expected to start its log file over once the file has grown past one
 * megabyte.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NortaRio.Tests
{
    public class LogTests
    {
        [Fact]
        public void LogStartsOverOncePastOneMegabyte()
        {
            var share = new Share();
            string log = Path.Combine(share.Dir, "Log", "PTPService.log");
            // 1025 KiB of filler, just past the one-megabyte limit.
            File.WriteAllText(log, new string('x', 1025 * 1024));
            var trace = new TraceSource("NortaRio");
            trace.Listeners.Add(new MyTraceListener(log));

            trace.TraceEvent(TraceEventType.Information, 1, "first");
            trace.TraceEvent(TraceEventType.Information, 1, "second");

            // The file is read with shared access because the listener may still hold it open.
            string text = Share.ReadShared(log);
            Assert.True(text.Length < 1024);
            Assert.Contains("\"second\"", text);
        }
    }
}
