/*
 * Finds job files in per-client folders under a Clients directory and passes them to the job
 * manager for the robot given by dwRobotID. ScanForJobs walks the folders and, for each candidate,
 * calls UpdatePathsInJob to rewrite paths that begin with this machine's UNC name, then StartJob;
 * when StartJob returns false, the scan deletes the file it found. StartJob reloads users and
 * settings, sends bin and robot options, checks the author's password, and may copy in a job from
 * the archive folder. It then renames the job to .ptpi and submits it with NewJob. Job files are
 * XML documents that are read and written back in place.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace NortaRio
{
    class JobHandler
    {
        /// <summary>
        /// Root that ScanForJobs walks; the constructor appends \Clients to the given path, so
        /// D:\Data becomes D:\Data\Clients.
        /// </summary>
        public string sPath;
        public JobManager myJobManager;
        public UsersHandler usersHandler;
        public System.Diagnostics.TraceSource trace;
        /// <summary>
        /// StartJob refreshes these settings before each job and locks on this object while it
        /// updates drive space and the job counter, so those two writes cannot interleave with
        /// other code that locks the same object.
        /// </summary>
        private PTPSettings mySettings;
        /// <summary>
        /// Robot ID passed to every SetBinSelection and SetRobotOptions call made here.
        /// </summary>
        private UInt32 dwRobotID;
        private Object JobsListLock = new Object();

        public JobHandler( string sPathIn, JobManager jobManager, UsersHandler usersHandlerIn,
            System.Diagnostics.TraceSource traceIn, PTPSettings settingsIn, UInt32 dwRobotIDIn )
        {
            sPath =  sPathIn + "\\Clients";
            myJobManager = jobManager;
            usersHandler = usersHandlerIn;
            trace = traceIn;
            dwRobotID = dwRobotIDIn;
            mySettings = settingsIn;
        }
        /// <summary>
        /// Visits each client subfolder once per call and chooses by file extension, compared
        /// case-sensitively. A .ptpi file is handled only when fFirstTime is true:
        /// nHandleJobsStartup 0 restarts it and any other value deletes it. A .ptpt file is
        /// submitted on every scan, including the first. Other files are ignored. If a job cannot
        /// be opened inside UpdatePathsInJob or StartJob, the exception is not caught here and ends
        /// the scan.
        /// </summary>
        public void ScanForJobs(bool fFirstTime, UInt16 nHandleJobsStartup)
        {
            DirectoryInfo info = new DirectoryInfo(sPath);
            // Folder names are matched exactly, so a folder named log or status in lower case is
            // scanned as a client folder.
            foreach (DirectoryInfo clientDir in info.GetDirectories())
            {
               // exclude these directories from job scan
               if (( clientDir.Name != "Log" ) && ( clientDir.Name != "Status" ) && ( clientDir.Name != "SharedJobs" ) && (!clientDir.Name.StartsWith(".")))
                {
                    foreach (FileInfo fileInfo in clientDir.GetFiles())
                    {
                        // Startup Check 
                        if( fFirstTime && fileInfo.Extension == ".ptpi" )
                        {
                            if (nHandleJobsStartup == 0)
                            {
                                UpdatePathsInJob(fileInfo.FullName);
                                // The result of UpdatePathsInJob is not checked. If the file fails
                                // to parse there, StartJob fails to load the same file, returns
                                // false, and the file is deleted below.
                                if (false == StartJob(fileInfo.FullName))
                                {
                                    trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, "StartJob Failed Deleting" + fileInfo.FullName);
                                    // Delete him if the job fails
                                    try
                                    {
                                        System.IO.File.Delete(fileInfo.FullName);
                                    }
                                    catch
                                    {
                                        
                                    }
                                }
                            }
                            else
                            {
                                // A locked file is left for a later start, so the remaining
                                // clients are still visited.
                                try
                                {
                                    File.Delete(fileInfo.FullName); 
                                }
                                catch
                                {

                                }
                            }
                        }
                        else if (fileInfo.Extension == ".ptpt")
                        {
                            UpdatePathsInJob(fileInfo.FullName);
                            if (false == StartJob(fileInfo.FullName))
                            {
                                trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, "StartJob Failed Deleting" + fileInfo.FullName);
                                // Delete him if the job fails
                                try
                                {
                                    System.IO.File.Delete(fileInfo.FullName);
                                }
                                catch
                                {

                                }
                            }
                        }

                    }
                }
            }
        }
        // This code replaces server names with their shared directory name, ie: \\BLAHSERVER\JOBS -> \\BLAHSERVER_SHARD_Jobs_SHARD
        // This was needed because jobs sometimes don't work when running under the localSystem account when using a especially quoted 
        // UNC path to a network share like \\BLAHSERVER\JOBS
        public bool UpdatePathsInJob(string sFile)
        {
            // JOB_NAME, PRINTING/FILE and each child of RECORDING/SOURCE/FILES are rewritten the
            // same way. Only values that begin with \\<machine>\, in any letter case, change; the
            // document is saved back even when nothing changed.
            XmlNode jobName;
            string sNewJobName;
            string sJobName;
            string sDiscFile;
            // This prefix already ends in a backslash, so sOrgSharePath below holds a doubled
            // backslash and is one character longer than "\\PUB\Jobs". Remove(0,
            // sOrgSharePath.Length) therefore also drops the separator after the share name; a
            // path with nothing after the share name keeps only the share's path.
            string sOrgServerName = @"\\" + System.Environment.MachineName + @"\";
            string[] strServerInfo;
            string sOrgSharePath;
            string sSharePath;

            XmlDocument xmlDoc = new XmlDocument();
            // With a null resolver, the load does not fetch external DTDs or entities that the job
            // file refers to.
            xmlDoc.XmlResolver = null;

             // Load current Job
            FileStream fs1 = new FileStream(sFile, FileMode.Open,
                                                    FileAccess.Read, FileShare.ReadWrite);
            // The stream is opened before the try, so a missing or locked file throws out of this
            // method; only parse errors are turned into a false return.
            try
            {
                // Load Job
                xmlDoc.Load(fs1);
                fs1.Close();
            }
            catch (Exception err)
            {
                fs1.Close();
                trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 1,"StartJob: Exception loading " + sFile + " Error: " + err.Message);
                // Stop Here
                return false;
            }
            // Fix JobName Path
            jobName = xmlDoc.SelectSingleNode("/PTJOB/JOB_PROPERTIES/JOB_NAME");
            if (jobName != null )
            {
                sJobName = jobName.InnerText;
                // The comparison is case-insensitive, so \\pub\ and \\PUB\ are both rewritten.
                if (sJobName.ToLower().StartsWith(sOrgServerName.ToLower()))
                {
                    //  Just get stuff after server name
                    string strtmp = sJobName.Remove(0, sOrgServerName.Length);
                    // Only the first element of the split is used, as the share name; a value of
                    // just \\<machine>\ gives an empty share name.
                    strServerInfo = strtmp.Split('\\');
                    // Also get the shared jobs directory  name \\blahserver\SHARED_whatever
                    sOrgSharePath = sOrgServerName + "\\" + strServerInfo[0];
                    sSharePath = NetShare.GetSharePath(strServerInfo[0]);
                    // Worked example for machine PUB and \\PUB\Jobs\a\b.ptpt: strtmp is
                    // Jobs\a\b.ptpt and the share name is Jobs. Removing 11 characters leaves
                    // a\b.ptpt, so the result is the path returned for Jobs followed by \a\b.ptpt.
                    sNewJobName = sSharePath + "\\" + sJobName.Remove(0, Math.Min(sOrgSharePath.Length, sJobName.Length));

                    trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 4, "Updating " + jobName.InnerText + " to " + sNewJobName );
                    jobName.InnerText = sNewJobName; 
                }
            }
            jobName = xmlDoc.SelectSingleNode("/PTJOB/PRINTING/FILE");
            if (jobName != null )
            {
                sDiscFile = jobName.InnerText;
                if (sDiscFile.ToLower().StartsWith(sOrgServerName.ToLower()))
                {
                    //  Just get stuff after server name
                    string strtmp = sDiscFile.Remove(0, sOrgServerName.Length);
                    strServerInfo = strtmp.Split('\\');
                    // Also get the shared jobs directory  name \\blahserver\SHARED_whatever
                    sOrgSharePath = sOrgServerName + "\\" + strServerInfo[0];
                    sSharePath = NetShare.GetSharePath(strServerInfo[0]);
                    sNewJobName = sSharePath + "\\" + sDiscFile.Remove(0, Math.Min(sOrgSharePath.Length, sDiscFile.Length));
                    trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 4, "Updating " + jobName.InnerText + " to " + sNewJobName);
                    jobName.InnerText = sNewJobName;
                }
            }
            jobName = xmlDoc.SelectSingleNode("/PTJOB/RECORDING/SOURCE/FILES");
            if (jobName != null)
            {
                // Each child is checked separately, so in a list that mixes local and UNC paths
                // only the UNC entries are rewritten.
                for (int i = 0; i < jobName.ChildNodes.Count; i++)
                {
                    sDiscFile = jobName.ChildNodes[i].InnerText;
                    if (sDiscFile.ToLower().StartsWith(sOrgServerName.ToLower()))
                    {
                        //  Just get stuff after server name
                        string strtmp = sDiscFile.Remove(0, sOrgServerName.Length);
                        strServerInfo = strtmp.Split('\\');
                        // Also get the shared jobs directory  name \\blahserver\SHARED_whatever
                        sOrgSharePath = sOrgServerName + "\\" + strServerInfo[0];
                        sSharePath = NetShare.GetSharePath(strServerInfo[0]);
                        sNewJobName = sSharePath + "\\" + sDiscFile.Remove(0, Math.Min(sOrgSharePath.Length, sDiscFile.Length));
                        trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 4, "Updating " + jobName.ChildNodes[i].InnerText + " to " + sNewJobName);
                        jobName.ChildNodes[i].InnerText = sNewJobName;
                    }
                }
            }
            // Save Job Back 
            FileStream fs = new FileStream(sFile, FileMode.Create,
                                                    FileAccess.Write, FileShare.ReadWrite);
            // Save Job
            xmlDoc.Save(fs);
            fs.Close();
            // Returns true once the file has parsed and been saved, whether or not any value was
            // rewritten.
            return true; 
        }

        /// <summary>
        /// Returns true only when NewJob reports 0. Settings are refreshed before bin options are
        /// sent and before the archive location is read. The job counter is advanced before the
        /// user check, so a job from an invalid user still counts, while a bad ARCHIVED_JOB or
        /// COPIES value returns before the counter changes.
        /// </summary>
        public bool StartJob(string sJob)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlDocument xmlDocUpdated = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDocUpdated.XmlResolver = null;

            XmlNode jobProps;

            // Job Vars
            string sJobName = null;
            string sAuthor = null;
            UInt32 dwID = 0;
            UInt32 err = 0;
            // Stays 1 when COPIES is absent; on the archive path this value is written into the
            // copied job.
            UInt32 nCopies = 1; 
            string sPassword = null;
            bool bArchived = false;

            // Archive Vars 
            string sArchiveJobFile = null;

            // Reload users and settings
            usersHandler.Refresh();
            // Reloading here applies admin changes to bin, kiosk and archive settings to this job;
            // if the settings file cannot be loaded, Refresh keeps the previous values.
            mySettings.Refresh();

            // Bin selection and robot options for this job
            JobManager.JM_BinSelection binSelection = new JobManager.JM_BinSelection();
            // Both branches send the left and right bin types, but only the disabled branch calls
            // SetRobotOptions, so kiosk mode is set only when bin selection is off.
            if (mySettings.fBinSelectionEnabled)
            {
                binSelection.fEnabled = 1;
                binSelection.nLeftBinType = mySettings.nLeftBinType;
                binSelection.nRightBinType = mySettings.nRightBinType;
                myJobManager.SetBinSelection(dwRobotID, ref binSelection);
                trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Bin Selection Enabled for this job Left:" + mySettings.nLeftBinType.ToString() + " Right:" + mySettings.nRightBinType.ToString());
            }
            else
            {
                binSelection.fEnabled = 0;
                binSelection.nLeftBinType = mySettings.nLeftBinType;
                binSelection.nRightBinType = mySettings.nRightBinType;
                myJobManager.SetBinSelection(dwRobotID, ref binSelection);
                trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Bin Selection Disabled for this job");
                if (mySettings.fKisokModeEnabled)
                {
                    trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Setting Kiosk Mode for this job");
                    myJobManager.SetRobotOptions(dwRobotID, (uint)REMO_ROBOT_OPTION.ROBOT_KIOSKMODE);
                }
                else
                {
                    trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Setting Non Kiosk Mode for this job");
                    myJobManager.SetRobotOptions(dwRobotID, 0);
                }
            }

            // Load current Job
            FileStream fs1 = new FileStream(sJob, FileMode.Open,
                                                    FileAccess.Read, FileShare.ReadWrite);
            // As in UpdatePathsInJob, only parse errors return false; an open failure propagates
            // to the caller.
            try
            {
                // Load Job
                xmlDoc.Load(fs1);
                fs1.Close();
            }
            catch (Exception err1)
            {
                fs1.Close();
                trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, "StartJob: Exception loading " + sJob + " Error: " + err1.Message);
                return false;
            }


            // Get JobName
            jobProps = xmlDoc.SelectSingleNode("/PTJOB/JOB_PROPERTIES/JOB_NAME");
            if (jobProps != null)
            {
                // Get the Job ID/Name
                sJobName = jobProps.InnerText;
            }

            // Get Author
            jobProps = xmlDoc.SelectSingleNode("/PTJOB/JOB_PROPERTIES/AUTHOR");
            // A missing AUTHOR or PASSWORD becomes "??", which IsValidUser then checks like any
            // other value.
            if (jobProps != null)
            {
                sAuthor = jobProps.InnerText;
            }
            else
            {
                sAuthor = "??";
            }
            // Get Password
            jobProps = xmlDoc.SelectSingleNode("/PTJOB/JOB_PROPERTIES/PASSWORD");
            if (jobProps != null)
            {
                sPassword = jobProps.InnerText;
            }
            else
            {
                sPassword = "??";
            }
            // Get Archived Job Flag 

            jobProps = xmlDoc.SelectSingleNode("/PTJOB/JOB_PROPERTIES/ARCHIVED_JOB");
            if ( jobProps != null )
            {
                // Only "True"/"False" (case-insensitive) are read. Values like "1" reject the job.
                if (!Boolean.TryParse(jobProps.InnerText, out bArchived))
                {
                    return false;
                }
            }

            // Get Copies
            jobProps = xmlDoc.SelectSingleNode("/PTJOB/JOB_PROPERTIES/COPIES");
            if (jobProps != null)
            {
                // A non-numeric or negative COPIES rejects the job.
                if (!UInt32.TryParse(jobProps.InnerText, out nCopies))
                {
                    return false;
                }
            }

            // Under this lock the shared settings file is updated with drive space, and its
            // JOB_GATEWAY count rises by one, capped at 5.
            lock (mySettings)
            {
                mySettings.UpdateDriveSpace();
                mySettings.AdjustJobSubmissionCounter(false);
            }
            
            trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Job " + sJob + " found on the Server, Attempt to start" );

            
            // Check Users
            if (usersHandler.IsValidUser(sAuthor, sPassword))
            {
                // Need To archive this job
                if ( bArchived )
                {
                    string[] strServerInfo;
                    string strServerName; 

                    // sJob is the trigger Job 
                    // Job in the archived directory we want to copy over is always .ptpt
                    // ie: Unarchived job may have been .ptpt
                    strServerInfo = mySettings.sArchivedJobsLocation.Split('\\');
                    strServerName = strServerInfo[0];
                    string strTmp = NetShare.GetSharePath(strServerName);
                    // Worked example: for a location Jobs\Archive and a JOB_NAME ending in x.ptpt,
                    // the first segment Jobs is mapped through GetSharePath, and the archive file
                    // is that path followed by \Archive\x.ptpt.
                    sArchiveJobFile = strTmp + mySettings.sArchivedJobsLocation.Remove(0, strServerName.Length) + "\\" + Path.GetFileName(sJobName);
                    trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Archive Job: Original File: " + sArchiveJobFile );
                    // Delete Trigger File Now That we have job name
                    trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Archive Job: Delete ArchJob Trigger File: " + sJob );
                    // The trigger is deleted before the copy, so any later failure returns false
                    // with the trigger already gone, and the caller's delete finds nothing to
                    // remove.
                    try
                    {
                        File.Delete(sJob);
                    }
                    catch (Exception)
                    {
                        trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, "Archive Job: Error Deleting " + sJob );
                        return false; 
                    }
                   // copy over job
                   string name = Path.GetDirectoryName(sJob);
                   string file = Path.GetFileNameWithoutExtension(sArchiveJobFile);
                   int counter = 1;
                   // The new job goes into the trigger's client folder under the archive file's
                   // base name, not the trigger's name.
                   sJob = name + @"\" + file;

                   // Tries base, base(1), base(2) and so on until neither a .ptpt nor a .ptpi of
                   // that name exists. For example, with b.ptpt and b(1).ptpi present, the loop
                   // settles on b(2) after two half-second sleeps.
                   while (true)
                   {
                        trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Archive Job: Trying " + sJob);
                        FileInfo info = new FileInfo(sJob + ".ptpt");
                        FileInfo info2 = new FileInfo(sJob + ".ptpi");

                        // others file needs to exist 
                       if (!info.Exists && !info2.Exists)
                       {
                           break;
                       }
                       else
                       {
                           sJob = name + @"\" + file + "(" + counter + ")";
                           counter++;
                           trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Archive Job: New " + sJob);
                           // sleep to make sure we have a unique timestamp
                           System.Threading.Thread.Sleep(500);
                       }  
                   }

                    // The copy is edited under .pttt and renamed to .ptpi only when complete, so a
                    // scan running meanwhile ignores it, because ScanForJobs acts only on .ptpi
                    // and .ptpt.
                    sJob = sJob + ".pttt";
                    trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Archive Job: Copy over Temp File " + sJob );
                   // pttt extension means job is not complete but we are archiving it
                    try
                    {
                        // File.Copy does not overwrite, so an existing file of this name makes the
                        // copy fail and the job is dropped.
                        File.Copy(sArchiveJobFile, sJob);
                    }
                    catch 
                    {
                        trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Exception Copying " + sJob);
                        return false; 
                    }

                    // Update Disc File assets in job path with shared drive paths
                    UpdatePathsInJob(sJob);
                    
                    // Load updated job that is copied over 
                    // Load current Job
                    FileStream fs2 = new FileStream( sJob, FileMode.Open,
                                                            FileAccess.Read, FileShare.ReadWrite);
                    try
                    {
                        // Load Job
                        xmlDocUpdated.Load(fs2);
                        fs2.Close();
                    }
                    catch (Exception err1)
                    {
                        fs2.Close();
                        trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, "Update Archive: Exception loading " + sJob + " Error: " + err1.Message);
                        return false;
                    }

                    // Update Copies 
                    jobProps = xmlDocUpdated.SelectSingleNode("/PTJOB/JOB_PROPERTIES/COPIES");
                    if (jobProps != null)
                    {
                        // The copy count from the trigger replaces the one stored in the archived
                        // job, and the trigger's AUTHOR replaces the archived author below.
                        jobProps.InnerText = nCopies.ToString();
                    }

                    // Update Job Name and Author 
                    string sNewJobId;
                    // JOB_NAME is set to the .ptpt form of the new name even though the file ends
                    // as .ptpi; for example, ...\b(2).pttt gives ...\b(2).ptpt.
                    sNewJobId = Path.ChangeExtension(sJob, ".ptpt");
                    jobProps = xmlDocUpdated.SelectSingleNode("/PTJOB/JOB_PROPERTIES/JOB_NAME");
                    if (jobProps != null)
                    {
                        jobProps.InnerText = sNewJobId;
                        sJobName = sNewJobId; 
                    }
                    // Update Author
                    jobProps = xmlDocUpdated.SelectSingleNode("/PTJOB/JOB_PROPERTIES/AUTHOR");
                    if (jobProps != null)
                    {
                        jobProps.InnerText = sAuthor;
                    }

                    // Save Job Back 
                    FileStream fs3 = new FileStream(sJob, FileMode.Create,
                                                            FileAccess.Write, FileShare.ReadWrite);
                    // Save Job
                    xmlDocUpdated.Save(fs3);
                    fs3.Close();
                    
                    trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Archive Job: Moving " + sJob + " to .ptpi" );
                    // rename extension to .ptpi 
                    try
                    {
                        File.Move(sJob, Path.ChangeExtension(sJob, ".ptpi"));
                    }
                    catch
                    {
                        trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Exception Moving " + sJob );
                        return false; 
                    }

                    // Update Job name with new extension
                    sJob = Path.ChangeExtension(sJob, ".ptpi");
                }                        
                else
                {
                    // sJob should have .ptpt for archive jobs or .pti for non archive jobs

                   if (Path.GetExtension(sJob) != ".ptpi")
                   {
                       // A .ptpt is renamed to .ptpi before it is submitted; a .ptpi restarted at
                       // startup is passed on unchanged. After the rename, later scans no longer
                       // pick the job up as .ptpt.
                       trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Archive Job: Copy over Temp File " + sJob);

                       try
                       {
                           trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Normal Job: Moving " + sJob + " to .ptpi");
                           // rename extension to .ptpi 
                           File.Move(sJob, Path.ChangeExtension(sJob, ".ptpi"));
                       }
                       catch
                       {
                           trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Exception Moving " + sJob);
                           return false;
                       }
                       // Update Job name with new extension
                       sJob = Path.ChangeExtension(sJob, ".ptpi");
                   }                    
                }
                
                // Pass the PTPI Job to the JM 
                err = myJobManager.NewJob(sJob, ref dwID);
                // Only a return value of 0 counts as started; any other value is logged with the
                // job and author.
                if (err == 0)
                {
                    trace.TraceEvent(System.Diagnostics.TraceEventType.Information, 4, "Job " + sJob + " from " + sAuthor + " started!" );
                }
                else
                {
                    trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, "Job " + sJob + " from " + sAuthor + " failed to start Error: " + err.ToString() );
                    // The caller deletes the name it found, so the renamed job goes here.
                    try
                    {
                        File.Delete(sJob);
                    }
                    catch
                    {

                    }
                    return false; 
                }
            }
            else
            {
                // An invalid user returns false before any rename, so the caller deletes the file
                // under the name it found.
                trace.TraceEvent(System.Diagnostics.TraceEventType.Error, 1,"User is Invalid! Name: " + sAuthor);
                return false; 
            }
            return true; 
        }

    }
}
