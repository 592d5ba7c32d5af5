/*
 * Reads alert rules from settingspolled.xml in the settings folder and mails the recipients whose
 * rules accept a status event. Notify reloads the file on every call before testing each rule with
 * AlertRule.Matches, so edits to the file apply to the next event. Rules and the XmlDocument are
 * kept between calls, and a load that fails leaves the earlier Rules in place.
 */
using System;
using System.Xml;
using System.IO;
using AlertMailing;
using System.Diagnostics;

namespace AlertConfig
{
    class AlertDispatcher
    {
        string settingsFile;
        /// <summary>
        /// Holds AlertRules.AlertRule objects; Load refills it only when it finds an operator
        /// element.
        /// </summary>
        public System.Collections.ArrayList Rules;
        public AlertMailing.AlertMailer Notifier;
        XmlDocument settingsDocument;
        TraceSource traceSource;

        public AlertDispatcher(string settingsFolder, AlertMailing.AlertMailer notifier, TraceSource trace)
        {
            settingsFile = settingsFolder + "\\settingspolled.xml";
            Rules = new System.Collections.ArrayList();
            Notifier = notifier;
            traceSource = trace;
            settingsDocument = new XmlDocument();
        }

        public void Load()
        {
            XmlElement root;
            XmlNode operatorNode;
            XmlNode operators;
            FileStream stream = null;

            try
            {
                // FileShare.ReadWrite lets the file be opened while another process still holds it
                // open for writing.
                stream = new FileStream(settingsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                settingsDocument.Load(stream);
                stream.Close();
            }
            catch (Exception ex)
            {
                if (stream != null)
                    stream.Close();
                // Logged as an error with event id 1; Notify then works from the rules of the last
                // load that succeeded.
                traceSource.TraceEvent(TraceEventType.Error, 1, "Invalid XML InsufficientResourcesPolled.Initialize " + settingsFile + "\r\n\r\n" + ex.Message);
                return;
            }
            if (settingsDocument != null)
            {
                root = settingsDocument.DocumentElement;
                operators = root.SelectSingleNode("operators");
                if (operators == null)
                {
                    // The new element exists only in memory, because Load never saves the
                    // document. An empty element yields no operator child, so Rules stays as it
                    // was.
                    operators = settingsDocument.CreateElement("operators");
                    root.AppendChild(operators);
                }

                // Only the first operator element is read, and each of its child nodes becomes one
                // rule.
                operatorNode = operators.SelectSingleNode("operator");

                if (operatorNode != null)
                {
                    Rules.Clear();
                    for (int i = 0; i < operatorNode.ChildNodes.Count; i++)
                    {
                        // A rule whose flag is not true or false is left out; the others still apply.
                        try
                        {
                            Rules.Add(new AlertRules.AlertRule(settingsDocument, operatorNode.ChildNodes[i]));
                        }
                        catch (FormatException)
                        {
                        }
                    }
                }
            }
        }

        public void Notify(NortaRio.StatusEvents statusEvent, string subject, string body)
        {
            Load();
            foreach (AlertRules.AlertRule rule in Rules)
            {
                if (rule.Matches(statusEvent))
                {
                    if (rule.Enabled)
                        Notifier.SendMail(rule.Address, subject, body, Rules.Count);
                }
            }
        }
    }//END OF AlertDispatcher
} //END OF NAMESPACE AlertConfig
