/*
 * Job tickets dropped in a client folder are fed through JobHandler.ScanForJobs, and the test
 * checks the journal and the files left behind. A .ptpt ticket is expected to be renamed to .ptpi,
 * have paths on this machine's PTPJobs share pointed into the local share folder, and be passed to
 * JM_NewJob. Failed tickets are deleted, and leftover .ptpi tickets are handled by the scan
 * flagged true according to HANDLE_JOBS_STARTUP.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace NortaRio.Tests
{
    public class JobTests
    {
        /// <summary>
        /// The UNC form of this machine's PTPJobs share, ending in a backslash.
        /// </summary>
        static readonly string Unc = @"\\" + Environment.MachineName + @"\PTPJobs\";

        static XmlDocument Load(string file)
        {
            var job = new XmlDocument();
            job.Load(file);
            return job;
        }

        [Fact]
        public void TicketPathsAreMadeLocalAndTheJobIsSubmitted()
        {
            var share = new Share();
            // Four paths exercise the rewrite: the share in its own case, in lower case, on
            // another server, and without its trailing backslash.
            File.WriteAllText(share.Client("job.ptpt"), "<PTJOB><JOB_PROPERTIES><JOB_NAME>" + Unc + @"Clients\c1\job.ptpt</JOB_NAME></JOB_PROPERTIES>"
                + "<PRINTING><FILE>" + Unc.ToLower() + "label.std</FILE></PRINTING><RECORDING><SOURCE><FILES><FILE>" + Unc + @"data\a.iso</FILE>"
                + @"<FILE>\\elsewhere\share\b.wav</FILE><FILE>" + Unc.TrimEnd('\\') + "</FILE></FILES></SOURCE></RECORDING></PTJOB>");

            share.Jobs.ScanForJobs(false, 0);

            Assert.False(File.Exists(share.Client("job.ptpt")));
            XmlDocument job = Load(share.Client("job.ptpi"));
            // The UNC prefix is swapped for share.Dir and the remainder keeps its backslashes.
            Assert.Equal(share.Dir + @"\Clients\c1\job.ptpt", job.SelectSingleNode("/PTJOB/JOB_PROPERTIES/JOB_NAME").InnerText);
            Assert.Equal(share.Dir + @"\label.std", job.SelectSingleNode("/PTJOB/PRINTING/FILE").InnerText);
            XmlNodeList files = job.SelectNodes("/PTJOB/RECORDING/SOURCE/FILES/FILE");
            Assert.Equal(share.Dir + @"\data\a.iso", files[0].InnerText);
            Assert.Equal(@"\\elsewhere\share\b.wav", files[1].InnerText);
            // The bare share name without its final backslash still maps to the share folder, with
            // a backslash appended.
            Assert.Equal(share.Dir + @"\", files[2].InnerText);
            Assert.Contains("JM_NewJob(\"" + share.Client("job.ptpi") + "\", ", share.Journal);
        }

        [Theory]
        [InlineData("<BIN_SELECTION><ENABLED>true</ENABLED><LEFTBIN_TYPE>2</LEFTBIN_TYPE><RIGHTBIN_TYPE>3</RIGHTBIN_TYPE></BIN_SELECTION>",
            "JM_SetBinSelection(1, 2, 3, 0)", null)]
        [InlineData("<KIOSK_MODE>true</KIOSK_MODE>", "JM_SetBinSelection(0, 0, 0, 0)", "JM_SetRobotOptions(1, 1)")]
        [InlineData("<KIOSK_MODE>false</KIOSK_MODE>", "JM_SetBinSelection(0, 0, 0, 0)", "JM_SetRobotOptions(1, 0)")]
        public void EachJobPushesTheAdminsCurrentRobotSetup(string adminSettings, string binSelection, string robotOptions)
        {
            var share = new Share();
            JobHandler jobs = share.Jobs;
            // The file is written after the handler is made, so the scan must read the current
            // admin settings.
            File.WriteAllText(share.AdminSettings, Share.Admin(adminSettings));
            File.WriteAllText(share.Client("job.ptpt"), "<PTJOB />");

            jobs.ScanForJobs(false, 0);

            string journal = share.Journal;
            // Without a BIN_SELECTION element the bins are sent as all zeros; JM_SetRobotOptions
            // is sent only when KIOSK_MODE is present, with true giving 1 and false giving 0.
            Assert.Contains(binSelection + " = 0", journal);
            if (robotOptions != null)
                Assert.Contains(robotOptions + " = 0", journal);
            else
                Assert.DoesNotContain("JM_SetRobotOptions", journal);
            Assert.True(journal.IndexOf(binSelection) < journal.IndexOf("JM_NewJob"));
        }

        /// <summary>
        /// The three cases are an unclosed document, a non-numeric copy count, and an archived job
        /// with no job name to restore from.
        /// </summary>
        [Theory]
        [InlineData("<PTJOB><JOB_PROPERTIES>")]
        [InlineData("<PTJOB><JOB_PROPERTIES><COPIES>two</COPIES></JOB_PROPERTIES></PTJOB>")]
        [InlineData("<PTJOB><JOB_PROPERTIES><ARCHIVED_JOB>1</ARCHIVED_JOB></JOB_PROPERTIES></PTJOB>")]
        public void TicketThatFailsToStartIsRemoved(string ticket)
        {
            var share = new Share();
            File.WriteAllText(share.Client("bad.ptpt"), ticket);

            share.Jobs.ScanForJobs(false, 0);

            Assert.False(File.Exists(share.Client("bad.ptpt")));
            // The ticket must also no longer be held open by this process.
            Assert.DoesNotContain(share.Client("bad.ptpt"), Share.OpenFiles());
            Assert.DoesNotContain("JM_NewJob", share.Journal);
            Assert.Contains("StartJob Failed Deleting" + share.Client("bad.ptpt"), share.Traced.ToString());
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        public void LeftoverTicketsRestartOrGoOnTheFirstScan(int handleJobsStartup, bool restarted)
        {
            // HANDLE_JOBS_STARTUP 0 restarts a leftover .ptpi ticket, while 1 removes it without
            // submitting it.
            var share = new Share(Share.Admin("<CONFIG><HANDLE_JOBS_STARTUP>" + handleJobsStartup + "</HANDLE_JOBS_STARTUP></CONFIG>"));
            File.WriteAllText(share.Client("left.ptpi"), "<PTJOB />");

            // A scan flagged false leaves the leftover ticket alone; only the scan flagged true
            // acts on it.
            share.Jobs.ScanForJobs(false, share.Settings.nHandleJobsStartup);
            Assert.DoesNotContain("JM_NewJob", share.Journal);
            share.Jobs.ScanForJobs(true, share.Settings.nHandleJobsStartup);

            Assert.Equal(restarted, File.Exists(share.Client("left.ptpi")));
            Assert.Equal(restarted, share.Journal.Contains("JM_NewJob(\"" + share.Client("left.ptpi") + "\", "));
        }

        [Fact]
        public void ArchivedTicketBringsTheArchivedJobBackUnderAFreeName()
        {
            // The archive folder is given relative to the share's name as PTPJobs\Archive and
            // resolves to the Archive folder in the share.
            var share = new Share(Share.Admin("", @"<ARCHIVEDJOBS_PAGE><FOLDER_LOCATION>PTPJobs\Archive</FOLDER_LOCATION></ARCHIVEDJOBS_PAGE>"));
            Directory.CreateDirectory(Path.Combine(share.Dir, "Archive"));
            File.WriteAllText(Path.Combine(share.Dir, "Archive", "disc.ptpt"), "<PTJOB><JOB_PROPERTIES><JOB_NAME>old</JOB_NAME>"
                + "<AUTHOR>carol</AUTHOR><COPIES>1</COPIES></JOB_PROPERTIES><PRINTING><FILE>" + Unc + "label.std</FILE></PRINTING></PTJOB>");
            // An existing disc.ptpi already takes the archived job's own name, so the restored job
            // is expected as disc(1).
            File.WriteAllText(share.Client("disc.ptpi"), "<PTJOB />");
            // The new ticket names the archived ticket and supplies the copies and author that
            // override the archived ones.
            File.WriteAllText(share.Client("again.ptpt"), "<PTJOB><JOB_PROPERTIES><JOB_NAME>" + Unc + @"Archive\disc.ptpt</JOB_NAME>"
                + "<AUTHOR>alice</AUTHOR><COPIES>3</COPIES><ARCHIVED_JOB>True</ARCHIVED_JOB></JOB_PROPERTIES></PTJOB>");

            share.Jobs.ScanForJobs(false, 0);

            Assert.False(File.Exists(share.Client("again.ptpt")));
            XmlDocument job = Load(share.Client("disc(1).ptpi"));
            Assert.Equal("3", job.SelectSingleNode("/PTJOB/JOB_PROPERTIES/COPIES").InnerText);
            Assert.Equal("alice", job.SelectSingleNode("/PTJOB/JOB_PROPERTIES/AUTHOR").InnerText);
            // JOB_NAME moves to the free name too, while the archived printing path is still made
            // local.
            Assert.EndsWith("disc(1).ptpt", job.SelectSingleNode("/PTJOB/JOB_PROPERTIES/JOB_NAME").InnerText);
            Assert.Equal(share.Dir + @"\label.std", job.SelectSingleNode("/PTJOB/PRINTING/FILE").InnerText);
            Assert.Contains("JM_NewJob(\"" + share.Client("disc(1).ptpi") + "\", ", share.Journal);
        }
    }
}
