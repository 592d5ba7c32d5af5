/*
 * Scans job subfolders under a PDL folder for ticket files, rewrites this machine's shared paths
 * inside them, and submits each as a new job. CleanFolder drives the work: for each .job ticket,
 * or .prefsonly ticket when allowed, it checks authorization, calls RewriteXmlPaths, then
 * ProcessJobFile, and deletes the ticket when a check fails or processing returns false.
 * ProcessJobFile reads the ticket's settings, may pass them to ApplyJobOptions for an existing
 * job, prepares a .pdf file, either a web ticket copy or the renamed ticket, and hands it to the
 * job manager. ProcessJobFile loads the configuration store and the license manager configuration
 * before reading the ticket, and ApplyJobOptions loads the license configuration again.
 */
using System;
using System.Diagnostics;
using System.Xml;
using System.IO;

namespace Publishing.FileMaintenance
{
	/// <summary>
	/// Holds the folder root, job manager, configuration store, trace source and license manager
	/// given to the constructor; the public fields can be replaced by callers after construction.
	/// </summary>
	internal class FileJobPublisher
	{
		/// <summary>
		/// Only the immediate subfolders of this path are scanned by CleanFolder, and only the
		/// files directly inside them.
		/// </summary>
		public string FolderPath;
        public NortaRio.JobManager Jobs;
        public Configuration.ConfigurationStore Validator;
        public System.Diagnostics.TraceSource TraceLog;
		private Licensing.LicenseManager m_LicenseManager;
		private object m_Lock;
		
		//*********************************************************************
		//*																		*
		//*	FileJobPublisher													*
		//*	Constructor															*
		//*********************************************************************
		public FileJobPublisher(string strDefaultInput, NortaRio.JobManager cJobManager, Configuration.ConfigurationStore cValidator, System.Diagnostics.TraceSource traceSource, Licensing.LicenseManager licenseManager)
		{
			m_Lock = new object();
			// The input folder is joined with a literal backslash, so "C:\In" gives "C:\In\PDL".
			FolderPath = strDefaultInput + "\\PDL";
			Jobs = cJobManager;
            Validator = cValidator;
            TraceLog = traceSource;
            m_LicenseManager = licenseManager;
		}
		
		
		//*********************************************************************
		//*																		*
		//*	CleanFolder()														*
		//*	Purpose: Process all job and prefsonly files in the job			*
		//*			 sub directories and remove those that can't be applied.	*
		//*********************************************************************
		public void CleanFolder(bool fAuthorized, ushort mpd)
        {
            // GetDirectories throws when the folder does not exist, and nothing here catches it,
            // so the exception reaches the caller.
            DirectoryInfo dirInfoInput = new DirectoryInfo(FolderPath);

            //Scan through all job directories
            foreach (DirectoryInfo dirInfoSub in dirInfoInput.GetDirectories())
            {
                // Folder names are compared exactly and case-sensitively; any folder whose name
                // starts with "PageN-" is skipped too.
                if (dirInfoSub.Name != "PATS"
                    && dirInfoSub.Name != "Completed"
                    && dirInfoSub.Name != "Archived"
                    && !dirInfoSub.Name.StartsWith("PageN-"))
                {
                    //Get all files from job directories
                    foreach (FileInfo fileInfo in dirInfoSub.GetFiles())
                    {
                        // Extensions are compared case-sensitively, so ".PrefsOnly" or ".JOB"
                        // files are passed over. A .prefsonly file seen while fAuthorized is false
                        // also fails the .job test below and is left untouched.
                        if (fAuthorized && fileInfo.Extension == ".prefsonly")
                        {
                            m_LicenseManager.a2JhErluPW();
                            TraceLog.TraceEvent(TraceEventType.Error, 1, "Applying /PrefsOnly: " + fileInfo.FullName);
                            // Any nonzero mpd removes the ticket without processing. Authorized()
                            // is tried first, so ValidateSettingsFile runs only when it returns
                            // false.
                            if (mpd == 0 && (NortaRio.Authorizer2.Authorized() || m_LicenseManager.ValidateSettingsFile()))
                            {
                                // The result of RewriteXmlPaths is not checked; a ticket it could
                                // not load is still passed to ProcessJobFile, which fails to load
                                // it as well and returns false, so the ticket is deleted.
                                RewriteXmlPaths(fileInfo.FullName);
                                // On success the ticket no longer has its old name, because
                                // ProcessJobFile either deletes it or renames it to .pdf, so later
                                // scans do not pick it up again.
                                if (ProcessJobFile(fileInfo.FullName) == false)
                                {
                                    TraceLog.TraceEvent(TraceEventType.Error, 1, "\"*.PrefsOnly\" Out of network, deleting file " + fileInfo.FullName);
                                    try
                                    {
                                        System.IO.File.Delete(fileInfo.FullName);
                                    }
                                    catch { }
                                }
                            }
                            else
                            {
                                TraceLog.TraceEvent(TraceEventType.Error, 1, "MPD is forcing auto printing, but we are not in Boot Camp and the system is not authorized. Removing " + fileInfo.FullName);
                                // A locked file is left for a later scan, so the remaining
                                // folders are still scanned.
                                try
                                {
                                    System.IO.File.Delete(fileInfo.FullName);
                                }
                                catch { }
                            }
                        }
                        else if (fileInfo.Extension == ".job")
                        {
                            m_LicenseManager.a2JhErluPW();
                            TraceLog.TraceEvent(TraceEventType.Error, 1, "Applying \"*.job\" " + fileInfo.FullName);
                            // A .job ticket ignores both fAuthorized and mpd; only the two
                            // authorization checks decide whether it is applied.
                            if (NortaRio.Authorizer2.Authorized() || m_LicenseManager.ValidateSettingsFile())
                            {
                                RewriteXmlPaths(fileInfo.FullName);
                                if (ProcessJobFile(fileInfo.FullName) == false)
                                {
                                    TraceLog.TraceEvent(TraceEventType.Error, 1, "Out of network, removing job " + fileInfo.FullName);
                                    try
                                    {
                                        System.IO.File.Delete(fileInfo.FullName);
                                        // File.Delete does not throw for a missing file, so an
                                        // absent .temp sibling is fine. Both deletes share one
                                        // try, so if the first throws the second is not attempted.
                                        System.IO.File.Delete(Path.ChangeExtension(fileInfo.FullName, ".temp"));
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            else
                            {
                                TraceLog.TraceEvent(TraceEventType.Error, 1, "ApplyPrefsChanges is enabled, but we are not in Boot Camp and the system is not authorized. Removing job-ticket" + fileInfo.FullName);
                                try
                                {
                                    System.IO.File.Delete(fileInfo.FullName);
                                }
                                catch { }
                            }
                        }
                    }
                }
            }
        }

        //*********************************************************************
        //*																		*
        //*	RewriteXmlPaths()													*
        //*	Purpose: Open XML job file and replace all shared input			*
        //*			 paths with actual path info.								*
        //*********************************************************************
        public bool RewriteXmlPaths(string docPath)
        {
            // With no resolver, the document does not fetch external DTDs or entities while
            // loading.
            XmlDocument XMLDOC = new XmlDocument();
            XMLDOC.XmlResolver = null;
            XmlNode node;
            string strNodeData, strTemp, strOriginalPath, strNewPath, strPath;
            // The prefix embeds this machine's name, so only paths pointing at this machine's
            // ganged PDL location are rewritten; each test lowercases both sides, so the match
            // ignores case.
            string pathToLookFor = "file://SERVER/DigitalStation/Ganged/" + System.Environment.MachineName + "/PDL";
            string[] szItems;

            // The stream is opened before the try, so a missing or locked file throws out of this
            // method instead of returning false. FileShare.ReadWrite lets other processes keep the
            // file open for writing.
            FileStream inFile = new FileStream(docPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                XMLDOC.Load(inFile);
                inFile.Close();
            }
            catch (Exception e)
            {
                inFile.Close();
                TraceLog.TraceEvent(TraceEventType.Error, 1, "Can't load: " + docPath + " - " + e.Message);
                // On a load failure the file is left exactly as it was.
                return false;
            }

            node = XMLDOC.SelectSingleNode("/PTPInput/InputFolder/Path");
            if (node != null)
            {
                strNodeData = node.InnerText;
                if (strNodeData.ToLower().StartsWith(pathToLookFor.ToLower()))
                {
                    // szItems[0] is the text between the prefix and the first backslash after it.
                    // For text prefix + "S\a.pdf", strTemp is "S\a.pdf", szItems[0] is "S",
                    // strOriginalPath is prefix + "\S" (one character longer than prefix + "S"),
                    // and the result is GetSharePath("S") + "\a.pdf".
                    strTemp = strNodeData.Remove(0, pathToLookFor.Length);
                    szItems = strTemp.Split('\\');
                    // The "\\" counts one character, so removing strOriginalPath also drops the
                    // backslash after the segment. If the text ends right after the segment, only
                    // the share path is left.
                    strOriginalPath = pathToLookFor + "\\" + szItems[0];
                    // Each rewritten node triggers its own GetSharePath lookup with its own
                    // segment.
                    strNewPath = SharedFolders.ShareNative.GetSharePath(szItems[0]);
                    strNodeData = strNewPath + "\\" + strNodeData.Remove(0, Math.Min(strOriginalPath.Length, strNodeData.Length));
                    TraceLog.TraceEvent(TraceEventType.Information, 4, "Changing InputPath from " + node.InnerText + " to " + strNodeData);
                    node.InnerText = strNodeData;
                }
            }

            // The ArchiveFolder element's own text is rewritten, while for InputFolder only its
            // Path child is rewritten; the substitution is the same.
            node = XMLDOC.SelectSingleNode("/PTPInput/ArchiveFolder");
            if (node != null)
            {
                strNodeData = node.InnerText;
                if (strNodeData.ToLower().StartsWith(pathToLookFor.ToLower()))
                {
                    strTemp = strNodeData.Remove(0, pathToLookFor.Length);
                    szItems = strTemp.Split('\\');
                    strOriginalPath = pathToLookFor + "\\" + szItems[0];
                    strNewPath = SharedFolders.ShareNative.GetSharePath(szItems[0]);
                    strNodeData = strNewPath + "\\" + strNodeData.Remove(0, Math.Min(strOriginalPath.Length, strNodeData.Length));
                    TraceLog.TraceEvent(TraceEventType.Information, 4, "Changing ArchivePath from " + node.InnerText + " to " + strNodeData);
                    node.InnerText = strNodeData;
                }
            }

            // Each direct child of FilePaths is tested on its own; children that do not start with
            // the prefix keep their text.
            node = XMLDOC.SelectSingleNode("/PTPInput/FilePaths");
            if (node != null)
            {
                for (int x = 0; x < node.ChildNodes.Count; x++)
                {
                    strPath = node.ChildNodes[x].InnerText;
                    if (strPath.ToLower().StartsWith(pathToLookFor.ToLower()))
                    {
                        strTemp = strPath.Remove(0, pathToLookFor.Length);
                        szItems = strTemp.Split('\\');
                        strOriginalPath = pathToLookFor + "\\" + szItems[0];
                        strNewPath = SharedFolders.ShareNative.GetSharePath(szItems[0]);
                        strPath = strNewPath + "\\" + strPath.Remove(0, Math.Min(strOriginalPath.Length, strPath.Length));
                        TraceLog.TraceEvent(TraceEventType.Information, 4, "Changing FilePath from " + node.ChildNodes[x].InnerText + " to " + strPath);
                        node.ChildNodes[x].InnerText = strPath;
                    }
                }
            }

            // FileMode.Create truncates the original before writing. The document is written back
            // whether or not any node matched.
            FileStream outFile = new FileStream(docPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            try
            {
                XMLDOC.Save(outFile);
            }
            finally
            {
                outFile.Close();
            }
            return true;
        }


        //*********************************************************************
        //*																		*
        //*	ApplyJobOptions()													*
        //*	Purpose: Set the bin selection or robot options of a job			*
        //*********************************************************************
        public void ApplyJobOptions(uint jobID, string ruleName)
        {
            // The configuration is reloaded on every call. When FindEntry finds no entry for
            // ruleName, no bin or robot option is changed.
            m_LicenseManager.LoadConfiguration();
            var settings = m_LicenseManager.FindEntry(ruleName);
            if (settings != null)
            {
                NortaRio.JobManager.JM_BinSelection binSelection = new NortaRio.JobManager.JM_BinSelection();

                // With UseProxy, FirstPort becomes the left bin type and SecondPort the right,
                // selection is enabled with 1, and the method returns before any robot option is
                // set.
                if (settings.UseProxy)
                {
                    TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "\tAssocode: " + settings.FirstPort.ToString() + ", Dissoccode: " + settings.SecondPort.ToString());
                    binSelection.fEnabled = 1;
                    binSelection.nLeftBinType = settings.FirstPort;
                    binSelection.nRightBinType = settings.SecondPort;

                    Jobs.SetBinSelection(jobID, ref binSelection);
                    return;
                }
                    
                TraceLog.TraceEvent(TraceEventType.Information, 1, "APD Failsafe");
                binSelection.fEnabled = 0;

                // Without UseProxy, only the robot option is set: kiosk mode when AutoStart is on,
                // otherwise 0.
                if (settings.AutoStart)
                {
                    TraceLog.TraceEvent(TraceEventType.Information, 1, "Fail on safe");
                    Jobs.SetRobotOptions(jobID, (uint)NortaRio.REMO_ROBOT_OPTION.ROBOT_KIOSKMODE);
                    return;
                }
                    
                TraceLog.TraceEvent(TraceEventType.Information, 1, "Fail on print");
                Jobs.SetRobotOptions(jobID, 0);
            }
        }

        //*********************************************************************
        //*																		*
        //*	ProcessJobFile()													*
        //*	Purpose: Open prefsonly XML file and send the job to the JobManager	*
        //*			 COM object. set the pref info that is in the prefsonly 	*
        //*			 XML file													*
        //*********************************************************************
        public bool ProcessJobFile(string docPath)
        {
            XmlDocument XMLDoc = new XmlDocument();
            XMLDoc.XmlResolver = null;
            XmlNode node;
            string ruleName = null, defaultRuleName = null, context = null, newfile = null;
            // pagesPerDoc starts at 1, so a ticket without CopyCount writes 1 into the web
            // ticket's CopyCount. jobID stays 0 without a Jobid node, which turns off
            // ApplyJobOptions below.
            uint errorCode = 0, newJobID = 0, jobID = 0, pagesPerDoc = 1;
            string thisBinType = "";
            bool StackCopies = false;
            // Both configurations are loaded before the ticket is opened, so the loads happen even
            // for tickets that then fail to load.
            Validator.Load();
            m_LicenseManager.LoadConfiguration();
            // As in RewriteXmlPaths, an error while opening the stream propagates to the caller;
            // only Load errors are caught.
            FileStream inFile = new FileStream(docPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

            try
            {
                XMLDoc.Load(inFile);
                inFile.Close();
            }
            catch (System.Exception e)
            {
                inFile.Close();
                TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, "Can't Load: " + docPath + " - " + e.Message);
                return false;
            }

            // These lookups use the PTPRefs root, while RewriteXmlPaths and the web ticket use
            // PTPInput; a ticket without PTPRefs elements gets every default: no rule, "Default",
            // "Standard", no stacking, count 1, no job.
            node = XMLDoc.SelectSingleNode("/PTPRefs/Rule");
            if (node != null)
            {
                ruleName = node.InnerText;
            }

            // DefaultRule and Context together decide, through IsValidChange below, whether
            // anything is submitted.
            node = XMLDoc.SelectSingleNode("/PTPRefs/DefaultRule");
            if (node != null)
            {
                defaultRuleName = node.InnerText;
            }
            else
            {
                defaultRuleName = "Default";
            }

            node = XMLDoc.SelectSingleNode("/PTPRefs/Context");
            if (node != null)
            {
                context = node.InnerText;
            }
            else
            {
                context = "Standard";
            }

            node = XMLDoc.SelectSingleNode("/PTPRefs/StackCopies");
            if (node != null)
            {
                // Only "True" or "False" in any case is read, and only numbers in range below. Other
                // text returns false, so CleanFolder removes the ticket.
                if (!System.Boolean.TryParse(node.InnerText, out StackCopies))
                {
                    return false;
                }
            }

            node = XMLDoc.SelectSingleNode("/PTPRefs/CopyCount");
            if (node != null)
            {
                // The CopyCount value is kept in pagesPerDoc; UInt32.TryParse rejects "-1" and
                // "4294967296", so either makes the method return false.
                if (!System.UInt32.TryParse(node.InnerText, out pagesPerDoc))
                {
                    return false;
                }
            }

            node = XMLDoc.SelectSingleNode("/PTPRefs/Jobid");
            if (node != null)
            {
                if (!System.UInt32.TryParse(node.InnerText, out jobID))
                {
                    return false;
                }
            }

            node = XMLDoc.SelectSingleNode("/PTPRefs/BinType");
            if (node != null)
            {
                // Only the text before the first CRLF is kept; text with no CRLF is used whole.
                string[] separators = { "\r\n" };
                String[] lines = node.InnerText.Split(separators, System.StringSplitOptions.None);
                thisBinType = lines[0];
            }

            // Options are applied to the existing job jobID before any new job is created, and
            // only when both Jobid and a non-empty BinType are present.
            if (jobID != 0 && !string.IsNullOrEmpty(thisBinType))
            {
                ApplyJobOptions(jobID, thisBinType);
            }

            // Locking the license manager object serializes these two calls with any other code
            // that locks the same object.
            lock (m_LicenseManager)
            {
                m_LicenseManager.RecordDiskSpace();
                m_LicenseManager.UpdateUsageCount(false);
            }

            TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Sending job: " + docPath + " to PDFlite with rule: ");
            // When the rule and context are rejected, nothing is submitted and false makes
            // CleanFolder delete the ticket; the job options and usage updates above have already
            // been made.
            if (Validator.IsValidChange(defaultRuleName, context))
            {
                if (StackCopies)
                {
                    // CustomerName is split as a backslash path: its first segment is replaced by
                    // its share path. For "C\X\Y", tempPath is GetSharePath("C") + "\X\Y\Web\" +
                    // the file name part of ruleName; with no Rule node, GetFileName(null) gives
                    // null and the path ends at "\Web\".
                    string[] thisPath = m_LicenseManager.CustomerName.Split('\\');
                    string liveWebPath = SharedFolders.ShareNative.GetSharePath(thisPath[0]);
                    string tempPath = liveWebPath + m_LicenseManager.CustomerName.Remove(0, thisPath[0].Length) + "\\Web\\" + System.IO.Path.GetFileName(ruleName);
                    TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Live Web Job ticket: " + tempPath);
                    TraceLog.TraceEvent(TraceEventType.Information, 1, ">>>> Deleting " + docPath);

                    try
                    {
                        // The ticket is deleted before the copy is made, so if a later step fails
                        // the ticket is already gone and CleanFolder's delete finds nothing.
                        System.IO.File.Delete(docPath);
                    }
                    catch (Exception e)
                    {
                        TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, e.Message);
                        TraceLog.TraceEvent(TraceEventType.Error, 1, "Unable to remove: " + docPath);
                        return false;
                    }

                    string filedirectory = System.IO.Path.GetDirectoryName(docPath);
                    // The base name is the web ticket's name without extension, placed in the
                    // ticket's own folder: a ticket in "D" with tempPath ending "\Web\R.xml" gives
                    // "D\R".
                    string filenameWithoutExtention = System.IO.Path.GetFileNameWithoutExtension(tempPath);
                    newfile = filedirectory + "\\" + filenameWithoutExtention;

                    // The probe checks the names finally used. For base "D\\R", the loop checks
                    // "D\\RWeb.XML" and "D\\RWeb.pdf", then "D\\R_N1_Web.XML" and
                    // "D\\R_N1_Web.pdf", and so on. It waits 500 ms between tries and loops until
                    // one pair is free.
                    int i = 1;
                    while (true)
                    {
                        TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "newFile value: " + newfile);
                        System.IO.FileInfo fileinfo = new System.IO.FileInfo(newfile + "Web.XML");
                        System.IO.FileInfo fileWeb = new System.IO.FileInfo(newfile + "Web.pdf");

                        if (!fileinfo.Exists && !fileWeb.Exists)
                        {
                            break;
                        }

                        newfile = filedirectory + "\\" + filenameWithoutExtention + "_N" + i + "_";

                        i++;
                        TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "trying: " + newfile);

                        System.Threading.Thread.Sleep(500);
                    }

                    // After the probe, "D\R" becomes "D\RWeb.XML", or after one retry
                    // "D\R_N1_Web.XML".
                    newfile += "Web.XML";

                    TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Copied to: " + newfile);

                    try
                    {
                        // File.Copy does not overwrite, so a target that appeared after the probe
                        // makes the copy throw and the method return false.
                        System.IO.File.Copy(tempPath, newfile);
                    }
                    catch
                    {
                        TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Unable to copy to:" + newfile);
                        return false;
                    }

                    // The result of RewriteXmlPaths is ignored. The copy is then loaded into
                    // XMLDoc, replacing the ticket loaded earlier, so the edits below apply to the
                    // copy.
                    RewriteXmlPaths(newfile);
                    FileStream file = new FileStream(newfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    try
                    {
                        XMLDoc.Load(file);
                        file.Close();
                    }
                    catch (System.Exception e)
                    {
                        file.Close();
                        TraceLog.TraceEvent(TraceEventType.Error, 1, "Can't Load: " + newfile + " " + e.Message);
                        return false;
                    }

                    // The web ticket's CopyCount takes the ticket's CopyCount, or 1 when that was
                    // absent.
                    node = XMLDoc.SelectSingleNode("/PTPInput/CopyCount");
                    if (node != null)
                    {
                        node.InnerText = pagesPerDoc.ToString();
                    }

                    // Filename is set to the name the XML file itself takes after the Move below,
                    // for example "D\RWeb.pdf".
                    string newPath = System.IO.Path.ChangeExtension(newfile, ".pdf");

                    node = XMLDoc.SelectSingleNode("/PTPInput/Filename");
                    if (node != null)
                    {
                        node.InnerText = newPath;
                        ruleName = newPath;
                    }

                    node = XMLDoc.SelectSingleNode("/PTPInput/Context");
                    if (node != null)
                    {
                        // The web ticket's Context receives the default rule name, not the context
                        // read from the ticket.
                        node.InnerText = defaultRuleName;
                    }

                    file = new FileStream(newfile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                    try
                    {
                        XMLDoc.Save(file);
                    }
                    finally
                    {
                        file.Close();
                    }

                    try
                    {
                        TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Renaming web job to " + newfile + " *.pdf");
                        // File.Move throws when the target exists, which ends the method with
                        // false and leaves the copied XML in place.
                        System.IO.File.Move(newfile, System.IO.Path.ChangeExtension(newfile, ".pdf"));
                    }
                    catch
                    {
                        TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Unable to rename: " + newfile);
                        return false;
                    }

                    newfile = System.IO.Path.ChangeExtension(newfile, ".pdf");
                }
                else
                {
                    // Without StackCopies the ticket itself is submitted: "D\t.job" is renamed to
                    // "D\t.pdf" first, and a name already ending in ".pdf" is used unchanged.
                    newfile = docPath;

                    if (System.IO.Path.GetExtension(newfile) != ".pdf")
                    {
                        TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Renaming file to PDF: " + newfile);

                        try
                        {
                            TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Renaming web job to " + newfile + " *.pdf");
                            System.IO.File.Move(newfile, System.IO.Path.ChangeExtension(newfile, ".pdf"));
                        }
                        catch
                        {
                            TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Information, 1, "Unable to rename " + newfile);
                            return false;
                        }

                        newfile = System.IO.Path.ChangeExtension(newfile, ".pdf");
                    }
                }

                // Authorization is checked again just before submitting; on failure NewJob is not
                // called and errorCode 1444 takes the failure path below.
                if (NortaRio.Authorizer2.Authorized() || m_LicenseManager.ValidateSettingsFile())
                {
                    // A zero return counts as success; any other value is logged with the code and
                    // treated as failure.
                    errorCode = Jobs.NewJob(newfile, ref newJobID);
                }
                else
                {
                    errorCode = 1444;
                }

                if (errorCode == 0)
                {
                    TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Information, 4, "Prefs Only: " + newfile + " Sent to: " + defaultRuleName);
                }
                else
                {
                    TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, "Failed to write Prefs Only " + newfile + " to: " + defaultRuleName + " @ " + errorCode);
                    // The caller deletes the ticket's old name, so the renamed .pdf goes here.
                    try
                    {
                        System.IO.File.Delete(newfile);
                    }
                    catch { }
                    return false;
                }
            }
            else
            {
                TraceLog.TraceEvent(System.Diagnostics.TraceEventType.Error, 1, "Rule: " + defaultRuleName + " has no associated InputPath @ " + context);
                return false;
            }

            // True is reached only after the rule check passed, the file was prepared and NewJob
            // returned zero.
            return true;
        }
    }
}
