using System;
using System.IO;
using System.Diagnostics;

namespace NortaRio
{
    public class ThreadExceptionHandler
    {
        public string SettingsPath;

        public ThreadExceptionHandler(string sPath)
        {
            SettingsPath = sPath;
        }

        /// <summary>
        /// Writes a crash report and then ends the process, because the runtime cannot continue
        /// after an unhandled exception in the domain.
        /// </summary>
        public void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            LogException(SettingsPath, ex);

            // Exit code 0 is returned even after a crash, so the service control manager sees a
            // normal stop.
            Environment.Exit(0);
        }

        public void LogException(string SettingsPath, Exception ex)
        {
            string message = "Unhandled Exception:\r\n\r\n" +
                ex.Message + "\r\n\r\n" +
                ex.GetType().ToString() +
                "\r\n\r\nStack Trace:\r\n" +
                ex.StackTrace;

            DateTime d = System.DateTime.Now;
            // Fields are not zero padded, so 1/11 at 1:02:03 and 11/1 at 10:20:3 can give the same
            // name; a name repeated within a second reuses the folder and CrashReport.txt is
            // overwritten.
            string sTime = d.Month.ToString() + d.Day.ToString() + d.Year.ToString() + "_" + d.Hour.ToString() + d.Minute.ToString() + d.Second.ToString(); ;
            string folderPath = SettingsPath + @"\Log\Crash_" + sTime;

            Trace.WriteLine("!! Unhandled Exception !! Error Report saved to " + folderPath);
            // Flushed before any files are copied so the message still reaches the trace listeners
            // if a copy throws.
            Trace.Flush();

            CreateReport(SettingsPath, folderPath, message);
        }

        /// <summary>
        /// Creates folderName and fills it with the exception text plus copies of the status, log
        /// and robot debug files that exist at that moment.
        /// </summary>
        public void CreateReport(string SettingsPath, string folderName, string errorMessage)
        {
            Directory.CreateDirectory(folderName);

            string sPath = folderName + @"\CrashReport.txt";
            StreamWriter sw = File.CreateText(sPath);
            if (sw != null)
            {
                sw.Write(errorMessage);
                sw.Close();
            }

            string xmlPath = SettingsPath + @"\Status\PTP_Status.xml";
            FileInfo fileInfo = new FileInfo(xmlPath);

            if ((fileInfo != null) && (fileInfo.Exists))
            {
                // Overwrite is true so a reused crash folder does not make the copy throw.
                File.Copy(xmlPath, folderName + @"\PTP_Status.xml", true);
            }

            xmlPath = SettingsPath + @"\Log\PTP_Log.txt";
            fileInfo = new FileInfo(xmlPath);

            if ((fileInfo != null) && (fileInfo.Exists))
            {
                File.Copy(xmlPath, folderName + @"\PTP_Log.txt", true);
            }

            xmlPath = SettingsPath + @"\Log\PTPService.log";
            fileInfo = new FileInfo(xmlPath);

            if ((fileInfo != null) && (fileInfo.Exists))
            {
                File.Copy(xmlPath, folderName + @"\PTPService.log", true);
            }

            xmlPath = SettingsPath + @"\Status\PTP_CompletedJobs.xml";
            fileInfo = new FileInfo(xmlPath);

            if ((fileInfo != null) && (fileInfo.Exists))
            {
                File.Copy(xmlPath, folderName + @"\PTP_CompletedJobs.xml", true);
            }

            // Path.GetTempPath returns a trailing separator, which is why no backslash precedes
            // these file names.
            string sTempPath = Path.GetTempPath();
            if (sTempPath != null)
            {
                xmlPath = sTempPath + @"PTP_RobotLogT.dbg";
                fileInfo = new FileInfo(xmlPath);
                if ((fileInfo != null) && (fileInfo.Exists))
                {
                    File.Copy(xmlPath, folderName + @"\PTP_RobotLogT.dbg", true);
                }

                xmlPath = sTempPath + @"PTP_RobotLogD.dbg";
                fileInfo = new FileInfo(xmlPath);
                if ((fileInfo != null) && (fileInfo.Exists))
                {
                    File.Copy(xmlPath, folderName + @"\PTP_RobotLogD.dbg", true);
                }

                xmlPath = sTempPath + @"PTP_JobProc.dbg";
                fileInfo = new FileInfo(xmlPath);
                if ((fileInfo != null) && (fileInfo.Exists))
                {
                    File.Copy(xmlPath, folderName + @"\PTP_JobProc.dbg", true);
                }
            }
            
        }

    }
}
