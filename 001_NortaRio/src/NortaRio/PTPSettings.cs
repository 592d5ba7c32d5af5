/*
 * Holds the admin settings read from PTAdminSettings.xml and writes runtime values into
 * PTServiceSettings.xml, both in the folder given to the constructor. Refresh reloads the admin
 * file and changes only the fields whose elements exist, so missing elements keep the previous
 * values, starting from the constructor defaults. UpdateDriveSpace, AdjustJobSubmissionCounter and
 * SetInstallerVersion each load the service file fresh, change one or two elements under its root,
 * and rewrite the whole file.
 */
using System;
using System.Xml;
using System.IO;
using System.Diagnostics; 

namespace NortaRio
{
    class PTPSettings
    {
        public UInt16 nDiscWarnLevel;
        // 10 percent of a catridge
        public UInt16 nCartWarnLevel;
        public bool fBinSelectionEnabled; 
        public UInt16 nLeftBinType;
        public UInt16 nRightBinType;
        public UInt16 nDefaultBin;
        public bool fKisokModeEnabled; 

        public string sArchivedJobsLocation;
        public string sArchivedJobsPassword;
        public UInt16 nHandleJobsStartup; 
        public string sSmtpServer; 

        /// <summary>
        /// Reused by every Refresh; each successful load replaces its whole content.
        /// </summary>
        private XmlDocument xmlDoc;
        private string sSettingsFile;
        /// <summary>
        /// Each writer below reads this file again before editing it, so elements written by the
        /// other writers are carried over into the next save.
        /// </summary>
        private string sSharedFile; 
        
        // Timestamp of last file load
        private DateTime LastAccessTime;
        public TraceSource trace; 

        /// <summary>
        /// Defaults stay until Refresh finds the matching element; fKisokModeEnabled has no default
        /// here and starts false. File names are built by appending to sPath, so C:\Cfg gives
        /// C:\Cfg\PTAdminSettings.xml.
        /// </summary>
        public PTPSettings( string sPath, TraceSource traceIn )
        {
            // Defaults
            nDiscWarnLevel = 2;
            nCartWarnLevel = 10;
            fBinSelectionEnabled = false;
            nLeftBinType = 0;
            nRightBinType = 0;
            nDefaultBin = 1;
            sArchivedJobsLocation = "";
            sArchivedJobsPassword = "";
            nHandleJobsStartup = 0;
            sSmtpServer = "";
            
            // Initialize path variables 
            LastAccessTime = System.DateTime.Now;
            sSettingsFile = sPath + "\\PTAdminSettings.xml";
            sSharedFile = sPath + "\\PTServiceSettings.xml";

            // initialize trace 
            trace = traceIn; 

            // init xml parser
            xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            // Refresh from config files 
            Refresh();
        }
        /// <summary>
        /// Writes free and total space in KB for the first drive whose name starts with C.
        /// </summary>
        public void UpdateDriveSpace()
        {
            DriveInfo[] myDrives;
            UInt64 nDriveSpace;
            UInt64 nDriveTotalSpace;

            myDrives = System.IO.DriveInfo.GetDrives();
            foreach (DriveInfo myDrive in myDrives)
            {
                XmlNode settingNode;
                // Drive names are roots such as C:\, so the C drive matches in either letter case;
                // if no drive matches, the service file is left untouched.
                if (myDrive.Name.ToLower().StartsWith("c"))
                {
                    // Byte counts are divided by 1024 and the remainder dropped: 10,737,418,240
                    // bytes free is stored as 10485760.
                    nDriveSpace = (UInt64)(myDrive.TotalFreeSpace / 1024);
                    nDriveTotalSpace = (UInt64)(myDrive.TotalSize / 1024);
                    // Load shared settings
                    FileStream fs1 = new FileStream(sSharedFile, FileMode.Open,
                                                            FileAccess.Read, FileShare.ReadWrite);
                    XmlDocument xmlSharedSettings = new XmlDocument();
                    xmlSharedSettings.XmlResolver = null;
                    // The stream is opened before the try, so an open failure throws; only a parse
                    // error is logged and ends the update.
                    try
                    {
                        xmlSharedSettings.Load(fs1);
                        fs1.Close();
                    }
                    catch (Exception err)
                    {
                        fs1.Close();
                        trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 1,"UpdateDriveSpace: Exception loading " + sSharedFile + " Error: " + err.Message);
                        return;
                    }

                    // service settings
                    XmlElement rootSharedSettings = xmlSharedSettings.DocumentElement;

                    // update drive free space
                    settingNode = rootSharedSettings.SelectSingleNode("DRIVE_FREE_SPACE");
                    // An existing element is updated in place; a missing one is appended after the
                    // root's last child.
                    if ( settingNode != null )
                    {
                        settingNode.InnerText = nDriveSpace.ToString();
                    }
                    else
                    {
                        XmlElement xmlDriveSpace = xmlSharedSettings.CreateElement("DRIVE_FREE_SPACE");
                        rootSharedSettings.AppendChild(xmlDriveSpace);
                        xmlDriveSpace.AppendChild(xmlSharedSettings.CreateTextNode(nDriveSpace.ToString()));
                    }

                    settingNode = null; 
                    settingNode = rootSharedSettings.SelectSingleNode("DRIVE_TOTAL_SIZE");
                    if (settingNode != null)
                    {
                        settingNode.InnerText = nDriveTotalSpace.ToString();
                    }
                    else
                    {
                        XmlElement xmlDriveSpace = xmlSharedSettings.CreateElement("DRIVE_TOTAL_SIZE");
                        rootSharedSettings.AppendChild(xmlDriveSpace);
                        xmlDriveSpace.AppendChild(xmlSharedSettings.CreateTextNode(nDriveTotalSpace.ToString()));
                    }

                    // Save settings back
                    FileStream fs2 = new FileStream(sSharedFile, FileMode.Create,
                                                            FileAccess.Write, FileShare.ReadWrite);
                    // FileMode.Create truncates the file first, so the saved document replaces
                    // everything that was there.
                    xmlSharedSettings.Save(fs2);
                    trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1,"Updated Drive Space " + nDriveSpace.ToString() + " Size: " + nDriveTotalSpace.ToString());
                    fs2.Close();

                    // Stops after the first matching drive, so at most one drive is recorded.
                    break; 
                }
            }
            return; 
        }

        // Used to adjust the job submission counter 
         public void AdjustJobSubmissionCounter( bool fReset )
         {
           // 5 is both the cap and the value written on reset or when JOB_GATEWAY is missing.
           UInt16 nCount = 5; 
           XmlDocument xmlSharedSettings = new XmlDocument();
           xmlSharedSettings.XmlResolver = null;
           FileStream fsRead = new FileStream(sSharedFile, FileMode.Open,
                                                   FileAccess.Read, FileShare.ReadWrite);
           try
           {
               xmlSharedSettings.Load(fsRead);
               fsRead.Close();
           }
           catch (Exception err)
           {
               fsRead.Close();
               trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 1,"AdjustJobSubmissionCounter: Exception loading " + sSharedFile + " Error: " + err.Message);
               return;
           }
           // service settings
           XmlElement rootSharedSettings = xmlSharedSettings.DocumentElement;
           XmlNode settingNode;
           // update job gateway
           settingNode = rootSharedSettings.SelectSingleNode("JOB_GATEWAY");
           if ( settingNode != null )
           {
               if( fReset )
                   settingNode.InnerText = nCount.ToString();
              else
              {
                   // Without a reset, the count goes up by one and is capped at 5: a stored 3
                   // becomes 4, and a stored 5 becomes 6, logs a warning and is written back as 5.
                   // Text that is not a whole number from 0 to 65535 makes Convert.ToUInt16 throw,
                   // and nothing is saved.
                   nCount = Convert.ToUInt16(settingNode.InnerText);
                   nCount += 1; 
                   if( nCount > 5 )
                   {
                       trace.TraceEvent(System.Diagnostics.TraceEventType.Warning, 1, "Job Gateway Not Tracking " + nCount.ToString() ); 
                       nCount = 5; 
                   }
                   settingNode.InnerText = nCount.ToString();
              }
           }
           else
           {
               settingNode = xmlSharedSettings.CreateElement("JOB_GATEWAY");
               // A missing element is inserted as the root's first child, holding 5.
               rootSharedSettings.PrependChild(settingNode);
               settingNode.AppendChild(xmlSharedSettings.CreateTextNode(nCount.ToString()));
           }
           trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1,"Updated Job Gateway "  + nCount.ToString());
                  // Save a copy back
                   FileStream fsWrite = new FileStream(sSharedFile, FileMode.Create,
                                                           FileAccess.Write, FileShare.ReadWrite);
                   xmlSharedSettings.Save(fsWrite);
                   fsWrite.Close();
                          
           }


        /// <summary>
        /// sApp is evaluated as an XPath relative to the root and, if nothing matches, used as the
        /// new element's name, so it must be a plain XML element name. A new element is placed
        /// first under the root.
        /// </summary>
        public void SetInstallerVersion( string sApp,  string sVersion ) 
        {
           XmlDocument xmlSharedSettings = new XmlDocument();
           xmlSharedSettings.XmlResolver = null;
           FileStream fsRead = new FileStream(sSharedFile, FileMode.Open,
                                                   FileAccess.Read, FileShare.ReadWrite);
           try
           {
               xmlSharedSettings.Load(fsRead);
               fsRead.Close();
           }
           catch (Exception err)
           {
               fsRead.Close();
               trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 1,"SetInstallerVersion: Exception loading " + sSharedFile + " Error: " + err.Message);
               return;
           }
           // service settings
           XmlElement rootSharedSettings = xmlSharedSettings.DocumentElement;
           XmlNode settingNode;
           // update existing setting
           settingNode = rootSharedSettings.SelectSingleNode(sApp);
           if ( settingNode != null )
           {
              settingNode.InnerText = sVersion;
           }
           else
           {
               // add setting if not found 
               settingNode = xmlSharedSettings.CreateElement(sApp);
               rootSharedSettings.PrependChild(settingNode);
               settingNode.AppendChild(xmlSharedSettings.CreateTextNode(sVersion));
           }
           trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1,"Updated  " + sApp + " Installer Version " + sVersion );
           // Save a copy back
           FileStream fsWrite = new FileStream(sSharedFile, FileMode.Create,
                                                   FileAccess.Write, FileShare.ReadWrite);
           xmlSharedSettings.Save(fsWrite);
           fsWrite.Close();
        }
        
        /// <summary>
        /// If loading fails, the error is logged and every field keeps its value. Otherwise a flag
        /// must read true or false in any letter case and a number must fit UInt16; other text
        /// makes Convert throw out of Refresh, and fields assigned before that point keep their new
        /// values.
        /// </summary>
        public void Refresh()
        {
            XmlNode setting;
            FileStream fs1 = null;
            // Load Settings
            try
            {
                // Opening is inside the try, so a missing or locked settings file is logged and
                // ignored instead of thrown.
                fs1 = new FileStream(sSettingsFile, FileMode.Open,
                                                       FileAccess.Read, FileShare.ReadWrite);
                // Load XML
                xmlDoc.Load(fs1);
                fs1.Close();
            }
            // Error Loading File 
            catch (Exception err)
            {
                if (fs1 != null)
                    fs1.Close();
                trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 1,"PTPSettingsRefresh: Exception loading " + sSettingsFile + " Error: " + err.Message);
                return;
            }

            // Kiosk Mode..
            setting = xmlDoc.SelectSingleNode("/PTP_ADMIN/SETTINGS_PAGE/KIOSK_MODE");
            if( setting != null )
            {
                fKisokModeEnabled = Convert.ToBoolean(setting.InnerText);
            }

            // Bin selction
            setting = xmlDoc.SelectSingleNode("/PTP_ADMIN/SETTINGS_PAGE/BIN_SELECTION/ENABLED");
            if (setting != null)
            {
                fBinSelectionEnabled = Convert.ToBoolean(setting.InnerText);
            }
            setting = xmlDoc.SelectSingleNode("/PTP_ADMIN/SETTINGS_PAGE/BIN_SELECTION/LEFTBIN_TYPE");
            if (setting != null)
            {
                nLeftBinType = Convert.ToUInt16(setting.InnerText);
            }
            setting = xmlDoc.SelectSingleNode("/PTP_ADMIN/SETTINGS_PAGE/BIN_SELECTION/RIGHTBIN_TYPE");
            if (setting != null)
            {
                nRightBinType = Convert.ToUInt16(setting.InnerText);
            }

            setting = xmlDoc.SelectSingleNode("/PTP_ADMIN/SETTINGS_PAGE/BIN_SELECTION/DEFAULT_BIN");
            if (setting != null)
            {
                nDefaultBin = Convert.ToUInt16(setting.InnerText);
            }

            // notify on carts
            setting = xmlDoc.SelectSingleNode("/PTP_ADMIN/SETTINGS_PAGE/WARNINGS/NOTIFY_ONCARTSNUM" );
            if (setting != null)
            {
                nCartWarnLevel = Convert.ToUInt16(setting.InnerText);
            }

            // notify on discs
            setting = xmlDoc.SelectSingleNode("/PTP_ADMIN/SETTINGS_PAGE/WARNINGS/NOTIFY_ONDISCSNUM");
            if (setting != null)
            {
                nDiscWarnLevel = Convert.ToUInt16(setting.InnerText);
            }
            
            // Finally Get Smtp Server
            setting = xmlDoc.SelectSingleNode("/PTP_ADMIN/SETTINGS_PAGE/EMAIL/SMTP_SERVER");
            if (setting != null)
            {
                // Used as the SMTP host for outgoing notification mail; it stays empty unless the
                // element exists.
                sSmtpServer = setting.InnerText;
            }
            
            // Archived Jobs Location
            setting = xmlDoc.SelectSingleNode("/PTP_ADMIN/ARCHIVEDJOBS_PAGE/FOLDER_LOCATION");
            if (setting != null)
            {
                // StartJob maps this value's first backslash-separated segment through
                // NetShare.GetSharePath when it locates archived jobs.
                sArchivedJobsLocation = setting.InnerText;
            }

            // Archived Jobs Password
            setting = xmlDoc.SelectSingleNode("/PTP_ADMIN/ARCHIVEDJOBS_PAGE/PASSWORD");
            if (setting != null)
            {
                sArchivedJobsPassword = setting.InnerText;
            }
            // Job startup handling
            setting = xmlDoc.SelectSingleNode("/PTP_ADMIN/SETTINGS_PAGE/CONFIG/HANDLE_JOBS_STARTUP");
            if (setting != null)
            {
                nHandleJobsStartup = Convert.ToUInt16(setting.InnerText);
            }
            
        }
    }
}
