/*
 * Loads administrator notification settings from PTAdminSettings.xml in a given directory and
 * emails a message to the administrators who want a given status event. SendNotification reloads
 * the list through GetAdmins on every call, then filters each entry by WantsNotification and its
 * email flag before handing it to the notifier.
 */
using System;
using System.IO;
using System.Timers;
using System.Diagnostics;

using System.Collections;

using System.Xml;

namespace NortaRio
{
    class AdminHandler
    {
        private string sFile;
        public ArrayList Administrators;
        public Notifier notifier;

        private XmlDocument xmlDoc;
        private TraceSource trace;

        // C'tor
        public AdminHandler(string sPath, Notifier NotifIn, TraceSource traceIn)
        {
            sFile = sPath + "\\PTAdminSettings.xml";
            Administrators = new ArrayList();
            notifier = NotifIn;
            trace = traceIn;

            xmlDoc = new XmlDocument();
        }

        public void GetAdmins()
        {
            FileStream fs = null;
            try
            {
                // FileShare.ReadWrite lets other processes keep the file open for writing while it
                // is read here.
                fs = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                xmlDoc.Load(fs);
                fs.Close();

            }
            catch (Exception ex)
            {
                if (fs != null)
                    fs.Close();
                trace.TraceEvent(TraceEventType.Error, 1,
                    "Exception loading " + sFile + " Error: " + ex.Message);

                // Returning here leaves Administrators as it was after the last successful load,
                // so a broken file still notifies the previous list.
                return;
            }


            if (xmlDoc != null)
            {
                XmlElement root = xmlDoc.DocumentElement;

                XmlNode xNotifyPage;
                // find the notification page...  if it doesnt exist then create it
                xNotifyPage = root.SelectSingleNode("NOTIFICATIONUSER_PAGE");
                // A missing page node is added only to the in-memory document; this class never
                // saves it back to disk.
                if (xNotifyPage == null)
                {
                    xNotifyPage = xmlDoc.CreateElement("NOTIFICATIONUSER_PAGE");
                    root.AppendChild(xNotifyPage);
                }
                XmlNode xNotifyTop;
                xNotifyTop = xNotifyPage.SelectSingleNode("NOTIFICATIONUSERS");

                if (xNotifyTop != null)
                {
                    // The list is cleared only when the user node exists. Each of its child nodes
                    // becomes one XMLAdmin.
                    Administrators.Clear();

                    for (int i = 0; i < xNotifyTop.ChildNodes.Count; i++)
                    {
                        Administrators.Add(new XMLAdmin(xmlDoc, xNotifyTop.ChildNodes[i]));
                    }
                }

            }
        }

        public void SendNotification(StatusEvents statusEvent, string sSubject, string sMessage)
        {
            GetAdmins();
            foreach (XMLAdmin admin in Administrators)
            {
                if (admin.WantsNotification(statusEvent))
                {
                    if (admin.fNotifyEmail == true)
                    {
                        // The count passed is the total number of loaded administrators, not the
                        // number actually notified.
                        notifier.SendEmail(admin.sEmail, sSubject, sMessage, Administrators.Count);
                    }
                } // end WantsNotification
            } // end foreach (XMLAdmin admin in Administrators)
        }

    }
}
