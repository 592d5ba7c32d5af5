/*
 * The service is started and stopped in process against a prepared share, registry and SMTP sink.
 * The tests check its log, its job-manager journal and the service settings it rewrites. OnStop is
 * not public, so it is reached by reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Microsoft.Win32;
using Xunit;

namespace NortaRio.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// One robot with one disc in bin 1 and no system error, so with a disc warning count of 5
        /// a low-disc alert is due.
        /// </summary>
        const string LowDiscs = "<ROBOT_ID>1</ROBOT_ID><ROBOT_TYPE>4</ROBOT_TYPE><SYSTEM_ERROR>0</SYSTEM_ERROR>"
            + "<BINS><BIN><LOCATION>1</LOCATION><DISCS_IN_BIN>1</DISCS_IN_BIN></BIN></BINS>";

        static void Stop(NortaRio service)
        {
            typeof(NortaRio).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
        }

        static string ServiceSetting(Share share, string name)
        {
            var settings = new XmlDocument();
            settings.Load(share.ServiceSettings);
            // Reads the text of the named child of the service settings' root.
            return settings.DocumentElement.SelectSingleNode(name).InnerText;
        }

        [Theory]
        [InlineData("<KIOSK_MODE>true</KIOSK_MODE>", "JM_SetRobotOptions(1, 1)")]
        [InlineData("<KIOSK_MODE>false</KIOSK_MODE>", "JM_SetRobotOptions(1, 0)")]
        [InlineData("<BIN_SELECTION><ENABLED>true</ENABLED><LEFTBIN_TYPE>2</LEFTBIN_TYPE><RIGHTBIN_TYPE>3</RIGHTBIN_TYPE></BIN_SELECTION>",
            "JM_SetBinSelection(1, 2, 3, 0)")]
        public void StartsAsTheConsoleStartsItAndStops(string adminSettings, string robotSetup)
        {
            var share = new Share(Share.Admin(adminSettings));
            File.WriteAllText(share.ServiceSettings, "<PTP_SERVICE><JOB_GATEWAY>2</JOB_GATEWAY></PTP_SERVICE>");
            // An uninstall entry with a display version, which is expected to be copied into the
            // service settings as NORTARIO_VER.
            using (RegistryKey installed = Registry.LocalMachine.CreateSubKey(Share.Uninstall + @"\NortaRio"))
            {
                installed.SetValue("DisplayName", "NortaRio");
                installed.SetValue("DisplayVersion", "4.0.10.1051");
            }
            // The service makes the log's folder, and passes over a product installed without a version.
            Directory.Delete(Path.Combine(share.Dir, "Log"), true);
            using (RegistryKey lcd = Registry.LocalMachine.CreateSubKey(Share.Uninstall + @"\PTI_LCD_Service"))
                lcd.SetValue("DisplayName", "PTI_LCD_Service");

            var service = new NortaRio();
            service.Start(new[] { "-a" });
            // Stopping right after Start means the log and journal must already show startup, the
            // robot setup from the admin settings, and JM_Terminate.
            Stop(service);

            string log = share.ServiceLog;
            Assert.Contains("PTPJobs Share set up at " + share.Dir, log);
            Assert.Contains("Job Manager Initialized", log);
            Assert.Contains("Startup Completed", log);
            Assert.Contains("Stoping NortaRio.exe", log);
            string journal = share.Journal;
            // The job manager is initialised with the share folder and the same arguments
            // Share.JobManager uses, with true written as 1.
            Assert.StartsWith("JM_Initialize(\"" + share.Dir + "\", \"NortaRio:\", \"1.0\", 1) = 0", journal);
            Assert.Contains(robotSetup + " = 0", journal);
            Assert.EndsWith("JM_Terminate() = 0\n", journal);
            // Startup is expected to raise JOB_GATEWAY from 2 to 5.
            Assert.Equal("5", ServiceSetting(share, "JOB_GATEWAY"));
            Assert.Equal("4.0.10.1051", ServiceSetting(share, "NORTARIO_VER"));
        }

        /// <summary>
        /// A robot type 5 with printer family 1, and a robot type 4 with no printer family in the
        /// registry, must both refuse to start.
        /// </summary>
        [Theory]
        [InlineData(5, 1)]
        [InlineData(4, null)]
        public void RefusesToStartWithAnInvalidRobot(int robotType, int? printerFamily)
        {
            var share = new Share();
            share.WriteStatus("<ROBOT_ID>1</ROBOT_ID><ROBOT_TYPE>" + robotType + "</ROBOT_TYPE>");
            Share.SetRobotFamily(printerFamily);
            try
            {
                var service = new NortaRio();
                Exception refused = Assert.Throws<Exception>(() => service.Start(new string[0]));
                Assert.Equal("Invalid Robot Found", refused.Message);
                Assert.DoesNotContain("Startup Completed", share.ServiceLog);
            }
            finally
            {
                // The registry is shared by every test in the process, so the family set by the
                // static Share constructor is put back.
                Share.SetRobotFamily(1);
            }
        }

        [Fact]
        public void RunningServicePicksUpDroppedFilesAndMailsAlerts()
        {
            // NOTIFY_ONDISCSNUM 5 is the disc warning count that the low-disc status falls under,
            // and the one admin takes disc alerts by email.
            var share = new Share(Share.Admin("<WARNINGS><NOTIFY_ONDISCSNUM>5</NOTIFY_ONDISCSNUM></WARNINGS><EMAIL><SMTP_SERVER>127.0.0.1</SMTP_SERVER></EMAIL>",
                "<NOTIFICATIONUSER_PAGE><NOTIFICATIONUSERS><USER><EMAIL>admin@example.org</EMAIL><NOTIFY_TYPE_EMAIL>true</NOTIFY_TYPE_EMAIL>"
                + "<NOTIFY_ONDISCS>true</NOTIFY_ONDISCS></USER></NOTIFICATIONUSERS></NOTIFICATIONUSER_PAGE>"));
            share.WriteStatus(LowDiscs);
            // The ticket and message exist before Start, so the running service's scans must find
            // them.
            File.WriteAllText(share.Client("job.ptpt"), "<PTJOB><JOB_PROPERTIES><AUTHOR>bob</AUTHOR></JOB_PROPERTIES></PTJOB>");
            File.WriteAllText(share.Client("abort.ptmsg"), "<MESSAGE><TYPE>0</TYPE><PARAM_NUM>1</PARAM_NUM></MESSAGE>");

            using (var smtp = new SmtpSink())
            {
                var service = new NortaRio();
                service.Start(new string[0]);
                try
                {
                    // The wait passes once a mail has arrived and the abort message is gone;
                    // stopping in finally ends the service even if the wait times out.
                    Assert.True(Share.WaitFor(() => smtp.Mails.Count > 0 && !File.Exists(share.Client("abort.ptmsg"))));
                }
                finally
                {
                    Stop(service);
                }
                Assert.Equal(new[] { "admin@example.org" }, smtp.Recipients);
                Assert.Contains("Subject: Low Disc Level on " + Environment.MachineName, smtp.Mails[0]);
            }
            // The ticket is submitted under its .ptpi name, and PARAM_NUM 1 cancels job 1.
            Assert.Contains("JM_NewJob(\"" + share.Client("job.ptpi") + "\", ", share.Journal);
            Assert.Contains("JM_CancelJob(1, 1) = 0", share.Journal);
        }
    }
}
