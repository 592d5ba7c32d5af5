/*
 * Reads printer state from an XML data file tied to an instance name and turns it into serials,
 * enterprise lists and alert bitmasks. Each method opens the file with shared read/write access,
 * so another process may hold it open for writing, and loads it whole. It then scans the children
 * of the root TrsData node for the entry whose Enterprise text matches. CheckStatus is the only
 * stateful path: LastSystemEvent and the three LowSent flags persist across calls, so each alert
 * fires once until its reading recovers, and it also refreshes PrintEnabled and PrinterStatus. A
 * file that cannot be opened or parsed yields a default result instead of an exception.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Xml;
namespace PrinterData
{
    internal class PrinterDataReader
    {
        public string DataFile;
        /// <summary>
        /// The System_Event value from the previous CheckStatus call, used to keep an unchanged
        /// event from alerting again.
        /// </summary>
        public uint LastSystemEvent;
        public string PrinterStatus;
        public bool BinLowSent;
        /// <summary>
        /// Set when an alert is raised and cleared once the reading climbs above its threshold, so
        /// each low condition is reported once per drop.
        /// </summary>
        public bool BlackLowSent;
        public bool ColorLowSent;
        public bool PrintEnabled;
        public TraceSource Log;

        public PrinterDataReader(string InstName, TraceSource log)
        {
            // The file name is InstName with "dTd.xml" appended, so "Site1" gives "Site1dTd.xml".
            // The file is resolved against the current directory when InstName has no path.
            DataFile = InstName + "dTd.xml";
            BinLowSent = false;
            BlackLowSent = false;
            ColorLowSent = false;
            PrintEnabled = false;
            Log = log;
        }

        /// <summary>
        /// Returns the OmxSerial text of the first entry whose Enterprise equals enti. It returns
        /// "NotAvailable" when no entry matches or the file cannot be loaded.
        /// </summary>
        public string GetSerial(uint enti)
        {
            XmlDocument xmlDoc = new XmlDocument();
            System.IO.FileStream fs = null;
            string ret_string = "NotAvailable";
            try
            {
                // FileShare.ReadWrite lets this read succeed while another process has the file
                // open for writing.
                fs = new System.IO.FileStream(DataFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                xmlDoc.Load(fs);
                fs.Close();
            }
            catch
            {
                if (fs != null)
                    fs.Close();
                return ret_string;
            }
            XmlNode TrsData = xmlDoc.SelectSingleNode("TrsData");
            foreach (XmlNode node in TrsData.ChildNodes)
            {
                XmlNode entNode = node.SelectSingleNode("Enterprise");
                if (Convert.ToUInt32(entNode.InnerText) == enti)
                {
                    XmlNode Serial = node.SelectSingleNode("OmxSerial");
                    ret_string = Serial.InnerText;
                    break;
                }
            }
            return ret_string;
        }

        /// <summary>
        /// Returns every Enterprise number as a boxed uint, in document order, with duplicates
        /// kept. The list is empty if the file cannot be loaded.
        /// </summary>
        public ArrayList GetEnterprises()
        {
            XmlDocument xmlDoc = new XmlDocument();
            System.IO.FileStream fs = null;
            ArrayList list_ent = new ArrayList();
            try
            {
                fs = new System.IO.FileStream(DataFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                xmlDoc.Load(fs);
                fs.Close();
            }
            catch
            {
                if (fs != null)
                    fs.Close();
                return list_ent;
            }
            XmlNode TrsData = xmlDoc.SelectSingleNode("TrsData");
            foreach (XmlNode node in TrsData.ChildNodes)
            {
                XmlNode entNode = node.SelectSingleNode("Enterprise");
                list_ent.Add(Convert.ToUInt32(entNode.InnerText));
            }
            return list_ent;
        }

        /// <summary>
        /// Builds a UInt16 bitmask by OR-ing StatusEvents values and returns 0 when the file is
        /// unreadable or enti has no entry. In that case PrintEnabled, PrinterStatus and the stored
        /// flags keep their previous values.
        /// </summary>
        public UInt16 CheckStatus(uint enti, Licensing.LicenseManager JbStat, Models.RegistrationEntry regEntry)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlNode node;
            uint uint_val = 0;
            UInt16 ret_val = 0;
            System.IO.FileStream fs = null;
            try
            {
                fs = new System.IO.FileStream(DataFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                xmlDoc.Load(fs);
                fs.Close();
            }
            catch
            {
                if (fs != null)
                    fs.Close();
                return ret_val;
            }
            XmlNode TrsData = xmlDoc.SelectSingleNode("TrsData");
            XmlNode enterpriseNode = null;
            foreach (XmlNode curnode in TrsData.ChildNodes)
            {
                XmlNode EntNumber = curnode.SelectSingleNode("Enterprise");
                if (Convert.ToUInt32(EntNumber.InnerText) == enti)
                {
                    enterpriseNode = curnode;
                    break;
                }
            }
            if (enterpriseNode == null)
            {
                return (ret_val);
            }
            node = enterpriseNode.SelectSingleNode("PrintEnabled");
            if (node != null)
            {
                // Only the lowest bit decides, so "3" sets PrintEnabled and "2" clears it.
                if ((Convert.ToUInt32(node.InnerText) & 0x1) == 0x1)
                {
                    PrintEnabled = true;
                }
                else
                {
                    PrintEnabled = false;
                }
            }
            node = enterpriseNode.SelectSingleNode("System_Event");
            if (node != null)
            {
                uint_val = Convert.ToUInt32(node.InnerText);
                // An event of 0 or SYSTEM_NOTRESPONDING never alerts. A value equal to the previous
                // reading also does not alert again, so a persistent error is reported once until it
                // changes.
                if (uint_val != 0 && uint_val != LastSystemEvent && uint_val != (uint)NortaRio.REMO_ERROR_CODE.SYSTEM_NOTRESPONDING)
                {
                    ret_val |= Convert.ToUInt16(NortaRio.StatusEvents.EVENT_SYSTEMERROR);
                }
                // Stored even when no alert is raised, so a reading of 0 in between lets the same
                // error alert again. The sequence 5, 5, 0, 5 alerts on the first and fourth calls.
                LastSystemEvent = uint_val;
            }
            node = enterpriseNode.SelectSingleNode("PrinterStatus");
            if (node != null)
            {
                PrinterStatus =  node.InnerText;
            }
            // Supply levels are measured against JbStat.TrialDays, and a threshold of 0 skips the
            // supply check entirely.
            if (JbStat != null && JbStat.TrialDays > 0)
            {
                node = enterpriseNode.SelectSingleNode("SuppliesLevel");
                if (node != null)
                {
                    for (int i=0; i < node.ChildNodes.Count; i++)
                    {
                        XmlNode SupTypNode = node.ChildNodes[i].SelectSingleNode("SuppliesType");
                        if (SupTypNode != null)
                        {
                            XmlNode SupLevNode = node.ChildNodes[i].SelectSingleNode("SuppliesLevel");
                            if (SupLevNode != null)
                            {
                                uint_val = Convert.ToUInt32(SupLevNode.InnerText);
                                // Only an exact "Black Toner" type drives the black flag. Every
                                // other supply type shares the single color flag, so one low color
                                // blocks further color alerts until a color reads above the
                                // threshold.
                                if (SupTypNode.InnerText == "Black Toner")
                                {
                                    if (BlackLowSent == false && uint_val < JbStat.TrialDays)
                                    {
                                        ret_val |= Convert.ToUInt16(NortaRio.StatusEvents.EVENT_BLACKCARTLOW);
                                        BlackLowSent = true;
                                    }
                                    else if (uint_val > JbStat.TrialDays) // replaced ?
                                    {
                                        BlackLowSent = false;
                                    }
                                }
                                else
                                {
                                    if (ColorLowSent == false && uint_val < JbStat.TrialDays)
                                    {
                                        ret_val |= Convert.ToUInt16(NortaRio.StatusEvents.EVENT_COLORCARTLOW);
                                        ColorLowSent = true;
                                    }
                                    else if (uint_val > JbStat.TrialDays) // replaced ?
                                    {
                                        ColorLowSent = false;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The TrayId text of each tray is read as the number compared against TrayLowLevel.
            // regEntry picks how trays combine: the lowest value, the sum, or by default the first
            // tray whose TrayStatus is 1.
            if (JbStat != null && JbStat.TrayLowLevel > 0)
            {
                node = enterpriseNode.SelectSingleNode("InputTrays");
                if (node != null)
                {
                    uint_val = 0;
                    for (int i = 0; i < node.ChildNodes.Count; i++)
                    {
                        XmlNode InTrayID = node.ChildNodes[i].SelectSingleNode("TrayId");
                        if (InTrayID != null)
                        {
                            if (regEntry != null && regEntry.UseLowestTray)
                            {
                                // A running value of 0 counts as unset, so trays reading 0 and 50
                                // produce 50 rather than 0.
                                if (uint_val == 0)
                                {
                                    uint_val = Convert.ToUInt32(InTrayID.InnerText);
                                }
                                else if (uint_val > Convert.ToUInt32(InTrayID.InnerText))
                                {
                                    uint_val = Convert.ToUInt32(InTrayID.InnerText);
                                }
                            }
                            else if (regEntry != null && regEntry.SumTrays)
                            {
                                uint_val += Convert.ToUInt32(InTrayID.InnerText);
                            }
                            else
                            {
                                XmlNode InTrayActive = node.ChildNodes[i].SelectSingleNode("TrayStatus");
                                if (InTrayActive != null && Convert.ToUInt16(InTrayActive.InnerText) == 1)
                                {
                                    uint_val = Convert.ToUInt32(InTrayID.InnerText);
                                    break;  // only process the first found input tray that is in use.
                                }
                            }
                        }
                    }

                    // In the default mode, if no tray has status 1 the value stays 0, which is
                    // below any positive threshold, so a bin-low alert is raised.
                    if (BinLowSent == false && uint_val < JbStat.TrayLowLevel)
                    {
                        ret_val |= Convert.ToUInt16(NortaRio.StatusEvents.EVENT_BINLOW);
                        BinLowSent = true;
                    }
                    else if (uint_val > JbStat.TrayLowLevel)
                    {
                        BinLowSent = false;
                    }
                }
            }
            return ret_val;

        }

        /// <summary>
        /// Sets ent and port from the first entry whose IpAddress text equals ipaddr exactly. It
        /// returns true whenever the file loads, even with no match, in which case ent and port
        /// keep the caller's values; only a load failure returns false.
        /// </summary>
        public bool FindPrinter(string ipaddr, ref uint ent, ref uint port)
        {
            XmlDocument xmlDoc = new XmlDocument();
            System.IO.FileStream fs = null;
            try
            {
                fs = new System.IO.FileStream(DataFile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                xmlDoc.Load(fs);
                fs.Close();
            }
            catch
            {
                if (fs != null)
                    fs.Close();
                return false;
            }

            XmlNode TrsData = xmlDoc.SelectSingleNode("TrsData");
            foreach (XmlNode node in TrsData.ChildNodes)
            {
                XmlNode EntNode = node.SelectSingleNode("IpAddress");
                if (EntNode.InnerText == ipaddr)
                {
                    XmlNode PortNode = node.SelectSingleNode("Enterprise");
                    ent = Convert.ToUInt32(PortNode.InnerText);
                    PortNode = node.SelectSingleNode("SnmpPort");
                    port = Convert.ToUInt32(PortNode.InnerText);
                    break;
                }
            }
            return true;
        }
    }
}
