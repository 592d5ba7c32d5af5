/*
 * Reads an XML configuration file, turns each child of a list node inside a section node into an
 * alert entry, and on every status notification reloads the file and mails each enabled entry that
 * handles the event. Entries persist between loads, so a failed or partial load leaves earlier
 * entries in place.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Xml;
using System.Diagnostics;

namespace ConfigMonitoring
{
    class ConfigMonitor
    {
        private string configPath;
        public ArrayList entries;
        public AlertMailing.AlertMailer notifier;
        private System.Xml.XmlDocument document;
        private System.Diagnostics.TraceSource trace;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigMonitor(string basePath, AlertMailing.AlertMailer mailer, System.Diagnostics.TraceSource traceSource)
        {
            // The base path and table string are joined directly, so any separator must come from
            // one of them.
            configPath = basePath + Resources.StringTable.Get(12678);
            entries = new ArrayList();
            notifier = mailer;
            trace = traceSource;
            document = new System.Xml.XmlDocument();
            // With no resolver, external resources such as DTDs are not fetched during Load.
            document.XmlResolver = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load()
        {
            try
            {
                // ReadWrite sharing lets the file be read while another process holds it open for
                // writing.
                using (System.IO.FileStream stream =
                new System.IO.FileStream(configPath, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite))
                {
                    document.Load(stream);
                }
            }
            catch (System.Exception ex)
            {
                // After logging the failure, Load returns early and entries keeps whatever the
                // last successful load produced.
                trace.TraceEvent(TraceEventType.Error, 1,
                    Resources.StringTable.Get(12722) +
                    configPath + Resources.StringTable.Get(12762) + ex.Message);
                return;
            }

            if (document != null)
            {
                System.Xml.XmlElement root =
                    document.DocumentElement;

                XmlNode listNode, sectionNode;

                sectionNode = root.SelectSingleNode(Resources.StringTable.Get(12782));
                if (sectionNode == null)
                {
                    // The created element exists only in memory; it is never saved, and its list
                    // lookup then yields null.
                    sectionNode = document.CreateElement(Resources.StringTable.Get(12828));
                    root.AppendChild(sectionNode);
                }

                listNode = sectionNode.SelectSingleNode(Resources.StringTable.Get(12874));
                if (listNode != null)
                {
                    // Entries are cleared only when a list node is found.
                    entries.Clear();
                    for (int i = 0; i < listNode.ChildNodes.Count; i++)
                    {
                        entries.Add(new AlertRules.ConfigEntry(document,
                            listNode.ChildNodes[i]));
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NotifyStatus(NortaRio.StatusEvents status, string subject, string message)
        {
            Load();

            foreach (AlertRules.ConfigEntry entry in entries)
            {
                if (entry.HandlesEvent(status) && entry.Enabled)
                {
                    // The count passed is all loaded entries, not only the matching ones.
                    notifier.Send(entry.Address, subject, message, entries.Count);
                }
            }
        }
    }
}
