/*
 * Loads a settings XML file, whose path is the given folder plus a string from
 * Resources.ResourceStrings, and copies three values from one section into public fields: a list
 * of entry texts, a revision number and a title. The constructor sets defaults, prepares the
 * document and then calls Load, so the fields already hold the file's values when construction
 * returns. If the file cannot be opened or parsed, the error is traced and the defaults stay.
 */
using System;
using System.Diagnostics;
using System.Xml;
using System.IO;
using System.Collections;
using System.Runtime.CompilerServices;

namespace Configuration
{
    class ConfigurationStore
    {
        public string FilePath = null;

        public int Revision = 0;

        public string Title = "";

        public ArrayList Entries = new ArrayList();

        public TraceSource Tracer;

        private XmlDocument document;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ConfigurationStore(string folder, TraceSource tracer)
        {
            FilePath = folder + Resources.ResourceStrings.GetString(5472);
            Revision = 0;
            Title = "";
            Entries = new ArrayList();
            Tracer = tracer;

            document = new XmlDocument();
            // With no resolver, DTDs or external entities named in the file are not fetched while
            // loading.
            document.XmlResolver = null;
            // Load is called last because its parsing needs document and its error path needs
            // Tracer, and both are assigned above.
            Load();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsValidChange(string name, string value)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load()
        {
            FileStream stream = null;
            try
            {
                stream = new FileStream(FilePath, FileMode.Open,
                    FileAccess.Read, FileShare.ReadWrite);
                document.Load(stream);
                stream.Close();
            }
            catch (System.Exception ex)
            {
                if (stream != null)
                    stream.Close();
                Tracer.TraceEvent(TraceEventType.Error, 1, Resources.ResourceStrings.GetString(5516) + FilePath +
                        Resources.ResourceStrings.GetString(5608) + ex.Message);

                return;
            }

            if (document != null)
            {
                Int32 i;
                XmlElement root = document.DocumentElement;
                XmlNode section = root.SelectSingleNode(Resources.ResourceStrings.GetString(5614));
                XmlNode node;

                // A missing section is created and appended in memory so the lookups below have a
                // node to query. Nothing in this class writes it back to disk.
                if (section == null)
                {
                    section = document.CreateElement(Resources.ResourceStrings.GetString(5638));
                    root.AppendChild(section);
                }

                node = section.SelectSingleNode(Resources.ResourceStrings.GetString(5662));
                if (node != null)
                {
                    // Entries is cleared only when the list node exists. Each child's inner text
                    // becomes one string, kept in document order.
                    Entries.Clear();
                    for (i = 0; i < node.ChildNodes.Count; i++)
                    {
                        Entries.Add(node.ChildNodes[i].InnerText);
                    }
                }

                node = section.SelectSingleNode(Resources.ResourceStrings.GetString(5678));
                if (node != null)
                {
                    // Text that is not a number, or that lies outside 0 to 65535, throws here.
                    // This is outside the try, so the exception reaches the caller, including the
                    // constructor.
                    Revision = System.Convert.ToUInt16(node.InnerText);
                }

                node = section.SelectSingleNode(Resources.ResourceStrings.GetString(5712));
                if (node != null)
                {
                    Title = node.InnerText;
                }
            }
        }
    }
}
