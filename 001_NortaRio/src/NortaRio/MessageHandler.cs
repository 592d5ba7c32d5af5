/*
 * Turns message files dropped by clients into actions on the robot. ScanForMessages walks each
 * subfolder of the Clients directory except Log, Status and names starting with a dot, and hands
 * every .ptmsg file to ProcessMessage. ProcessMessage parses the file through PTMessage and
 * branches on its numeric type: cancel a job, run a robot action, start a program from the service
 * folder, or start the report tool. The job manager and robot ID given at construction are shared
 * with the rest of the service. Each processed file is deleted afterwards, so the next scan does
 * not act on it again.
 */
using System;
using System.Linq;
using System.IO;
using System.Xml.Schema;
using System.Diagnostics;

namespace NortaRio
{
    class MessageHandler
    {
        /// <summary>
        /// Shared job manager; abort and robot-action messages call into it with dwRobotID.
        /// </summary>
        public JobManager myJobManager;
        private JobHandler myJobHandler;
        public string sPath;

        /// <summary>
        /// Robot that job-manager calls target, set once at construction from the ID the service
        /// read from the status file.
        /// </summary>
        public uint dwRobotID;

        //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
        public TraceSource trace;

        public MessageHandler(string sPathIn, JobManager jobManager, JobHandler jobHandlerIn, uint dwRobotIDIn, TraceSource traceIn)
        {
            // Only the Clients subfolder of the share is scanned; e.g. a share at C:\PTPJobs gives
            // C:\PTPJobs\Clients.
            sPath = sPathIn + "\\Clients";
            myJobManager = jobManager;
            myJobHandler = jobHandlerIn;
            dwRobotID = dwRobotIDIn;

            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace = traceIn;
        }

        /// <summary>
        /// Called once per pass of the service's polling loop. It looks exactly one level deep, so
        /// files lying directly in Clients or in nested folders below a client folder are not
        /// picked up.
        /// </summary>
        public void ScanForMessages()
        {
            DirectoryInfo dirInfo = new DirectoryInfo(sPath);

            foreach (DirectoryInfo dirs in dirInfo.GetDirectories())
            {
                // The name comparison is exact and case-sensitive, so a folder called "log" would
                // still be scanned as a client folder.
                if ((dirs.Name != "Log") && (dirs.Name != "Status") && !dirs.Name.StartsWith("."))
                {
                    foreach (FileInfo f in dirs.GetFiles())
                    {
                        // The extension match is case-sensitive, so a file ending in .PTMSG is
                        // left where it is.
                        if (f.Extension == ".ptmsg")
                        {
                            ProcessMessage(f.FullName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the file, acts on its type, then deletes it whatever the type was. A file whose
        /// XML fails to load keeps type MSG_NONE, matches no branch and is still deleted.
        /// </summary>
        public void ProcessMessage(string sFile)
        {
            PTMessage myMessage = new PTMessage(trace);
            myMessage.GetMessage(sFile);

            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD),
                "Processing Message Type " + myMessage.dwMessageType.ToString() + " Job" + myMessage.sJob + " Client " + myMessage.sClient);
            // For an abort, PARAM_NUM carries the job ID that is passed to CancelJob.
            if (myMessage.dwMessageType == Convert.ToUInt32(MessageTypes.MSG_ABORTJOB))
            {
                //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
                trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD),
                    "Message to abort job " + myMessage.dwParam.ToString() + " discovered");
                
                myJobManager.CancelJob(dwRobotID, myMessage.dwParam);

                //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
                trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD),
                    "Abort Processed for job " + myMessage.dwParam.ToString());
            }
            else if (myMessage.dwMessageType == Convert.ToUInt32(MessageTypes.MSG_ROBOTACTION))
            {
                // uint.MaxValue (4294967295) means no action is requested, and the file is only
                // deleted. A message without PARAM_NUM keeps dwParam at 0, which is passed on as
                // action 0.
                if (myMessage.dwParam != uint.MaxValue)
                {
                    //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
                    trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD),
                        "Message to perform robotic action " + myMessage.dwParam.ToString() + " discovered");
                    //Added 4.0.10.1051 Support Autoload actions from service
                    myJobManager.SystemAction(dwRobotID, myMessage.dwParam);
                }
            }
            else if (myMessage.dwMessageType == Convert.ToUInt32(MessageTypes.MSG_UPDATESOFTWARE))
            {
                // PARAM_STRING names the program relative to the service folder; a missing or
                // empty value starts nothing.
                if ((myMessage.sParam != null) && (myMessage.sParam.Length > 0))
                {
                    //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
                    trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), 
                        "Message to perform update Software: " + myMessage.sParam + " discovered");
                    // Only a program in the service's own folder is started, as TechSupReport.exe is.
                    string sAppFolder = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + Path.DirectorySeparatorChar);
                    // Path.Combine returns sParam itself when it is rooted, and GetFullPath
                    // collapses ".." segments, so the prefix test below sees the real target; e.g.
                    // "..\x.exe" resolves outside the folder and fails it.
                    string sApp = Path.GetFullPath(Path.Combine(sAppFolder, myMessage.sParam));
                    // The folder string ends in a separator, so a sibling folder whose name merely
                    // begins the same way does not pass; case is ignored as in Windows paths.
                    if (sApp.StartsWith(sAppFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        // Started with no arguments, and the service does not wait for it to
                        // finish.
                        System.Diagnostics.Process.Start(sApp);
                    }
                }
            }
            else if (myMessage.dwMessageType == Convert.ToUInt32(MessageTypes.MSG_GENERATEREPORT))
            {
               // The report tool is expected beside the service executable; if it is absent, the
               // message is just deleted.
               String sApp = AppDomain.CurrentDomain.BaseDirectory + "TechSupReport.exe";
               if (File.Exists(sApp))
               {
                   // Started with the /netPTP argument and not waited for.
                   System.Diagnostics.Process.Start(sApp, "/netPTP");
               }
            }
            // Deleting here, after whichever branch ran, is what stops the next 2-second pass from
            // handling the same message again.
            File.Delete(sFile);
            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace.TraceEvent(TraceEventType.Information, (int)(EventIds.LOGEVENT_MAINTHREAD), 
                "Abort File Deleted" + sFile);
        }
    }
}
