/*
 * Reads service settings from an XML file into public fields. Anything missing or unreadable keeps
 * the default set by the constructor. Each value comes from one XPath query. Load errors go to the
 * given trace source instead of being thrown.
 */
namespace Config
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Xml;
    
    internal class XmlSettings
    {
        public uint RetryLimit;
        public string ServerName;
        public string SharePathOverride;
        public uint PortNumber;
        public string LogFileName;
        private TraceSource traceSource;
        
        public XmlSettings(TraceSource source)
        {
            this.RetryLimit = 99;
            this.ServerName = "";
            this.SharePathOverride = "";
            this.PortNumber = 0;
            this.LogFileName = "";
            this.traceSource = source;
        }
        
        public void LoadFromFile(string path)
        {
            XmlNode node;
            XmlDocument document = new XmlDocument();
            // With no resolver, the document does not fetch external DTDs or entities while
            // loading.
            document.XmlResolver = null;
            // The stream is opened outside the try, so a missing or locked file throws to the
            // caller instead of being logged. FileShare.ReadWrite lets other processes keep the
            // file open for writing.
            FileStream inStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                document.Load(inStream);
                inStream.Close();
            }
            catch (Exception exception)
            {
                inStream.Close();
                this.traceSource.TraceEvent(TraceEventType.Error, 1, Resources.ResourceStrings.GetString(0x772) + path + Resources.ResourceStrings.GetString(0x7b2) + exception.Message);
                return;
            }
            if ((node = document.SelectSingleNode(Resources.ResourceStrings.GetString(0x7c6))) != null)
            {
                // Convert.ToUInt32 throws on non-numeric or negative text. Fields read so far stay
                // updated and later ones keep their defaults.
                this.RetryLimit = Convert.ToUInt32(node.InnerText);
            }
            if ((node = document.SelectSingleNode(Resources.ResourceStrings.GetString(0x7e4))) != null)
            {
                this.ServerName = node.InnerText;
            }
            if ((node = document.SelectSingleNode(Resources.ResourceStrings.GetString(0x806))) != null)
            {
                this.SharePathOverride = node.InnerText;
            }
            if ((node = document.SelectSingleNode(Resources.ResourceStrings.GetString(0x822))) != null)
            {
                this.LogFileName = node.InnerText;
            }
            if ((node = document.SelectSingleNode(Resources.ResourceStrings.GetString(0x850))) != null)
            {
                this.PortNumber = Convert.ToUInt32(node.InnerText);
            }
        }
    }
}
