/*
 * Each JobManager call is made once against a share, and the test checks two things: the values
 * handed back through ref arguments, and the journal the job manager writes, where every call
 * appears as one line of its name, arguments and result.
 */
using System.IO;
using Xunit;

namespace NortaRio.Tests
{
    public class JobManagerTests
    {
        [Fact]
        public void CallsReachTheJobManagerWithTheirArguments()
        {
            var share = new Share();
            JobManager jobManager = share.JobManager;
            string media = Path.Combine(share.Dir, "track.wav");
            // Three blocks of 2352 zero bytes, which ValidateAudio is expected to report as 3
            // sectors.
            File.WriteAllBytes(media, new byte[2352 * 3]);
            string statusFile = null;
            uint sectors = 0, options = 0, jobId = 0;
            var image = new JobManager.ImageInfo();
            // SetBinSelection journals these four fields in order, giving (1, 2, 3, 1), and
            // GetBinSelection must read the same values back.
            var bins = new JobManager.JM_BinSelection { fEnabled = 1, nLeftBinType = 2, nRightBinType = 3, nDefaultBin = 1 };
            var binsRead = new JobManager.JM_BinSelection();

            Assert.Equal(0u, jobManager.GetStatusFile(ref statusFile));
            // GetStatusFile joins the share folder and Status/PTP_Status.xml with forward slashes.
            Assert.Equal(share.Dir + "/Status/PTP_Status.xml", statusFile);
            jobManager.Init2("value", 2);
            jobManager.NewJob(media, ref jobId);
            jobManager.PauseJob(jobId);
            jobManager.PromoteJob(jobId, -1);
            jobManager.CancelJob(1, jobId);
            jobManager.SystemAction(1, 4);
            jobManager.SetLanguage(9);
            jobManager.GetDiscInfo(1, 2, 3);
            jobManager.OpenCloseDrive(2, (uint)JobManager.PTJobMgrDrv.JM_CLOSE_DRIVE, true);
            jobManager.ValidateAudio(media, ref sectors);
            jobManager.GetImageInfo(media, ref image);
            jobManager.SetRobotOptions(1, 1);
            jobManager.GetRobotOptions(1, ref options);
            jobManager.SetBinSelection(1, ref bins);
            jobManager.GetBinSelection(1, ref binsRead);
            jobManager.Terminate();

            Assert.Equal(3u, sectors);
            Assert.Equal(4u, image.dwUsed);
            Assert.Equal(1u, options);
            // Struct equality compares field by field, so this shows the bin values round-trip.
            Assert.Equal(bins, binsRead);
            string media_ = "\"" + media + "\"";
            // EndsWith rather than Equal, because Share.JobManager has already journalled its
            // JM_Initialize line; JM_CLOSE_DRIVE and true both appear as 1.
            Assert.EndsWith("JM_GetStatusFile(\"" + statusFile + "\") = 0\n"
                + "JM_Init2(\"value\", 2) = 0\n"
                + "JM_NewJob(" + media_ + ", " + jobId + ") = 0\n"
                + "JM_PauseJob(" + jobId + ") = 0\n"
                + "JM_PromoteJob(" + jobId + ", -1) = 0\n"
                + "JM_CancelJob(1, " + jobId + ") = 0\n"
                + "JM_RobotSystemAction(1, 4) = 0\n"
                + "JM_SetLanguage(9) = 0\n"
                + "JM_GetDiscInfo(1, 2, 3) = 0\n"
                + "JM_OpenCloseDrive(2, 1, 1) = 0\n"
                + "JM_ValidateAudio(" + media_ + ", 3) = 0\n"
                + "JM_GetImageInfo(" + media_ + ", 4) = 0\n"
                + "JM_SetRobotOptions(1, 1) = 0\n"
                + "JM_GetRobotOptions(1, 1) = 0\n"
                + "JM_SetBinSelection(1, 2, 3, 1) = 0\n"
                + "JM_GetBinSelection(1, 2, 3, 1) = 0\n"
                + "JM_Terminate() = 0\n", share.Journal);
        }
    }
}
