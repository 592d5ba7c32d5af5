/*
 * Parses one client message file, an XML document rooted at MESSAGE, into public fields: a numeric
 * type, the client and job names, and a numeric and a string parameter. Each element is optional.
 * A missing element, or a file that fails to load, leaves the default set by the constructor.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Diagnostics;

namespace NortaRio
{
    class PTMessage
    {
        public uint dwMessageType;
        public string sClient;
        public string sJob;
        public uint dwParam;
        public string sParam;

        private TraceSource trace;

        public PTMessage(TraceSource traceIn)
        {
            // The defaults are type MSG_NONE, empty strings and parameter 0; a caller sees these
            // for any part the file lacks.
            dwMessageType = (uint)MessageTypes.MSG_NONE;
            sClient = "";
            sJob = "";
            dwParam = 0;
            sParam = "";

            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace = traceIn;
        }

        public void GetMessage(string sFile)
        {
            XmlDocument xmlDoc = new XmlDocument();

            XmlNode oNode;

            // ReadWrite sharing lets the file be read even while its writer still holds it open.
            FileStream file = new FileStream(sFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                // A load failure is logged and ends the parse with every field still at its
                // default, so the message handler matches no type for it.
                xmlDoc.Load(file);
                file.Close();
            }
            catch (Exception ex)
            {
                file.Close();
                //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
                trace.TraceEvent(TraceEventType.Error, (int)(EventIds.LOGEVENT_MAINTHREAD), 
                    "GetMessage: Exception loading " + sFile + " Error: " + ex.Message);
                return;
            }

            if ((oNode = xmlDoc.SelectSingleNode("/MESSAGE/TYPE")) != null)
            {
                // For example, <TYPE>3</TYPE> gives 3; text that is not a non-negative whole
                // number makes Convert.ToUInt32 throw out of this method.
                dwMessageType = Convert.ToUInt32(oNode.InnerText);
            }

            if ((oNode = xmlDoc.SelectSingleNode("/MESSAGE/CLIENT")) != null)
            {
                sClient = oNode.InnerText;
            }

            if ((oNode = xmlDoc.SelectSingleNode("/MESSAGE/JOB")) != null)
            {
                sJob = oNode.InnerText;
            }

            if ((oNode = xmlDoc.SelectSingleNode("/MESSAGE/PARAM_STRING")) != null)
            {
                sParam = oNode.InnerText;
            }

            if ((oNode = xmlDoc.SelectSingleNode("/MESSAGE/PARAM_NUM")) != null)
            {
                dwParam = Convert.ToUInt32(oNode.InnerText);
            }
        }
   }
}
