/*
 * .ptmsg files are dropped in a client folder, and the tests check that
 * MessageHandler.ScanForMessages turns each into one job-manager call or none, and deletes the
 * file either way.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NortaRio.Tests
{
    public class MessageTests
    {
        /// <summary>
        /// Type 0 cancels the job given in PARAM_NUM and type 1 runs system action PARAM_NUM; an
        /// unknown type, or text that is not XML, makes no call.
        /// </summary>
        [Theory]
        [InlineData("<MESSAGE><TYPE>0</TYPE><JOB>a.ptpi</JOB><PARAM_NUM>7</PARAM_NUM></MESSAGE>", "JM_CancelJob(1, 7) = 0")]
        [InlineData("<MESSAGE><TYPE>1</TYPE><PARAM_NUM>5</PARAM_NUM></MESSAGE>", "JM_RobotSystemAction(1, 5) = 0")]
        [InlineData("<MESSAGE><TYPE>42</TYPE><PARAM_NUM>5</PARAM_NUM></MESSAGE>", "")]
        [InlineData("abort job 7", "")]
        public void MessageActsOnTheRobotAndIsRemoved(string message, string call)
        {
            var share = new Share();
            MessageHandler messages = share.Messages;
            // Taken after share.Messages has built the job manager, so its initialise line is
            // already in before and only the message's call is compared.
            string before = share.Journal;
            File.WriteAllText(share.Client("m.ptmsg"), message);

            messages.ScanForMessages();

            Assert.False(File.Exists(share.Client("m.ptmsg")));
            Assert.Equal(before + (call == "" ? "" : call + "\n"), share.Journal);
        }

        [Fact]
        public void UpdateSoftwareMessageStartsOnlyAProgramOfTheServicesFolder()
        {
            var share = new Share();
            // The script is named after the share folder, so each run uses its own script name.
            string name = "update-" + Path.GetFileName(share.Dir) + ".sh";
            string inside = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            string outside = Path.Combine(share.Dir, name);
            foreach (string update in new[] { inside, outside })
            {
                File.WriteAllText(update, "#!/bin/sh\ntouch \"$0.ran\"\n");
                Process.Start("chmod", "+x " + update).WaitForExit();
            }
            try
            {
                // The full path outside the service folder goes first, then the bare name, which
                // is expected to resolve to the copy in the base directory.
                foreach (string named in new[] { outside, name })
                {
                    File.WriteAllText(share.Client("u.ptmsg"), "<MESSAGE><TYPE>2</TYPE><PARAM_STRING>" + named + "</PARAM_STRING></MESSAGE>");
                    share.Messages.ScanForMessages();
                    Assert.False(File.Exists(share.Client("u.ptmsg")));
                }

                // The script runs on its own, so the test waits for its marker; the copy outside
                // must never run.
                Assert.True(Share.WaitFor(() => File.Exists(inside + ".ran")));
                Assert.False(File.Exists(outside + ".ran"));
            }
            finally
            {
                File.Delete(inside);
                File.Delete(inside + ".ran");
            }
        }
    }
}
