/*
 * Handles an unhandled exception by writing a crash report folder and then ending the process.
 * CurrentDomain_UnhandledException passes the exception to LogException, which builds the message
 * text and a time-stamped folder name under the settings path. CreateReport then writes Report.txt
 * there and copies whichever settings, status, log and temp-folder debug files exist.
 * SettingsPath, given to the constructor, is the root both for the report folder and for most of
 * the copied files.
 */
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
        /// Has the signature of an AppDomain.UnhandledException handler. Once the report is
        /// written, the process exits with code 0 whatever the exception was.
        /// </summary>
        public void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            LogException(SettingsPath, ex);
            System.Environment.Exit(0);
        }

        /// <summary>
        /// Uses its SettingsPath parameter rather than the field, and the unhandled-exception
        /// handler passes the field.
        /// </summary>
        public void LogException(string SettingsPath, Exception ex)
        {
            string sMessage = "\n\nSYSTEM MESSAGE:\n" +
                ex.Message +
                "\n\nSYSTEM TYPE:\n" + ex.GetType() +
                "\n\nSTACK TRACE:\n" + ex.StackTrace;

            System.DateTime dt = System.DateTime.Now;
            // Each part is written without zero padding, so hour 9, minute 5, second 2 gives the
            // time part 9.5.2, and the length of the name varies.
            string sNow = dt.Month.ToString() + dt.Day.ToString() + dt.Year.ToString() + "_" + dt.Hour.ToString() + "." + dt.Minute.ToString() + "." + dt.Second.ToString();

            string folderName = SettingsPath + @"\Report_" + sNow;

            // Trace.Flush pushes the line to the listeners before the report is written, so the
            // folder path is logged even if writing the report fails.
            Trace.WriteLine("Exception Helper saving settings to : " + folderName);
            Trace.Flush();

            CreateReport(SettingsPath, folderName, sMessage);
        }

        public void CreateReport(string SettingsPath, string folderName, string errorMessage)
        {
            // CreateDirectory does nothing if the folder already exists, which happens when two
            // reports fall in the same second. In that case Report.txt and the copies below
            // overwrite the earlier files.
            System.IO.Directory.CreateDirectory(folderName);

            System.IO.FileInfo info = null;

            // Write the error message to a report file
            string sFullPath = folderName + @"\Report.txt";
            // File.CreateText creates Report.txt, or truncates it if it already exists.
            System.IO.StreamWriter sw = System.IO.File.CreateText(sFullPath);

            // Write out the default data.
            if (sw != null)
            {
                sw.Write(errorMessage);
                sw.Close();
            }

            // printserviceSettings.xml
            string sFile = SettingsPath + @"\settingsprintservice.xml";
            info = new System.IO.FileInfo(sFile);

            // Each source file is copied only if it exists, with overwrite set, so absent files
            // are skipped and the report holds whatever was present.
            if (info != null && info.Exists)
            {
                System.IO.File.Copy(sFile, folderName + @"\settingsprintservice.xml", true);
            }

            // transfer.xml
            sFile = SettingsPath + @"\transfer.xml";
            info = new System.IO.FileInfo(sFile);

            if (info != null && info.Exists)
            {
                System.IO.File.Copy(sFile, folderName + @"\transfer.xml", true);
            }

            // RoboSettings.ini
            sFile = SettingsPath + @"\RoboSettings.ini";
            info = new System.IO.FileInfo(sFile);

            if (info != null && info.Exists)
            {
                System.IO.File.Copy(sFile, folderName + @"\RoboSettings.ini", true);
            }

            // exceptionsettings.txt
            sFile = SettingsPath + @"\exceptionsettings.txt";
            info = new System.IO.FileInfo(sFile);

            if (info != null && info.Exists)
            {
                System.IO.File.Copy(sFile, folderName + @"\exceptionsettings.txt", true);
            }

            // The Status and Log subfolders of the settings path are checked the same way.
            string xmlPath = SettingsPath + @"\Status\PTP_Status.xml";
            FileInfo fileInfo = new FileInfo(xmlPath);

            if ((fileInfo != null) && (fileInfo.Exists))
            {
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

            // GetTempPath returns a path that ends in a directory separator, which is why the
            // names below are appended without a leading backslash. The status XML files come from
            // its PT subfolder, and the .dbg logs come from the temp folder itself.
            string sTempFolder = System.IO.Path.GetTempPath();
            if (sTempFolder != null)
            {
                // printStatus.xml
                sFile = sTempFolder + @"PT\printstatus.xml";
                info = new System.IO.FileInfo(sFile);

                if (info != null && info.Exists)
                {
                    System.IO.File.Copy(sFile, folderName + @"\printstatus.xml", true);
                }

                // jobStatus.xml
                sFile = sTempFolder + @"PT\jobstatus.xml";
                info = new System.IO.FileInfo(sFile);

                if (info != null && info.Exists)
                {
                    System.IO.File.Copy(sFile, folderName + @"\jobstatus.xml", true);
                }

                // binStatus.xml
                sFile = sTempFolder + @"PT\binstatus.xml";
                info = new System.IO.FileInfo(sFile);

                if (info != null && info.Exists)
                {
                    System.IO.File.Copy(sFile, folderName + @"\binstatus.xml", true);
                }

                xmlPath = sTempFolder + @"PTP_RobotLogT.dbg";
                fileInfo = new FileInfo(xmlPath);
                if ((fileInfo != null) && (fileInfo.Exists))
                {
                    File.Copy(xmlPath, folderName + @"\PTP_RobotLogT.dbg", true);
                }

                xmlPath = sTempFolder + @"PTP_RobotLogD.dbg";
                fileInfo = new FileInfo(xmlPath);
                if ((fileInfo != null) && (fileInfo.Exists))
                {
                    File.Copy(xmlPath, folderName + @"\PTP_RobotLogD.dbg", true);
                }

                xmlPath = sTempFolder + @"PTP_JobProc.dbg";
                fileInfo = new FileInfo(xmlPath);
                if ((fileInfo != null) && (fileInfo.Exists))
                {
                    File.Copy(xmlPath, folderName + @"\PTP_JobProc.dbg", true);
                }
            }

        }//CreateReport
    }//EOF ThreadExceptionHandler
}//NAMESPACE NortaRio
