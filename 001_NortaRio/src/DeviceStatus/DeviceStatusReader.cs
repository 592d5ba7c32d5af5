/*
 * Answers questions about a device from a status XML file, whose path is the folder plus a
 * resource string. Every method reopens and reparses the file, then finds the entries it needs by
 * a numeric code or a name. GetStatusEvents is the only stateful method: it compares each reading
 * with StatusCode and the three alert flags left by the previous call, then returns a bit mask of
 * events. Each event fires once per transition rather than on every poll. If the file cannot be
 * opened or parsed, each method returns a default: fallback text, an empty list, a zero mask or
 * false. Missing nodes or non-numeric text inside a file that did load are not caught and reach
 * the caller.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.IO;
using System.Xml;
using System.Runtime.CompilerServices;

namespace DeviceStatus
{
    class DeviceStatusReader
    {
        public string SourcePath = null;

        public uint StatusCode = 0;

        public string LastMessage = null;

        public bool BinAlertRaised = false;

        public bool BlackCartAlertRaised = false;

        public bool ColorCartAlertRaised = false;

        public bool IsReady = false;

        public TraceSource Tracer;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DeviceStatusReader(string folder, TraceSource tracer)
        {
            // Only the path is stored here and no file is read yet. StatusCode starts at 0, so the
            // first nonzero code seen by GetStatusEvents counts as a change.
            SourcePath = folder + Resources.ResourceStrings.GetString(5732);
            BinAlertRaised = false;
            BlackCartAlertRaised = false;
            ColorCartAlertRaised = false;
            IsReady = false;
            Tracer = tracer;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetMessageText(uint code)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            // This resource text is returned when the file cannot be read or when no entry carries
            // the requested code.
            string text = Resources.ResourceStrings.GetString(5780);
            FileStream stream = null;
            try
            {
                stream = new FileStream(SourcePath, FileMode.Open, FileAccess.Read,
                                                    FileShare.ReadWrite);
                document.Load(stream);
                stream.Close();
            }
            catch
            {
                if (stream != null)
                    stream.Close();
                return text;
            }

            // Entries are scanned in document order and the first matching code wins. Codes are
            // parsed as UInt32 before comparing, so text "007" matches code 7.
            XmlNode list = document.SelectSingleNode(Resources.ResourceStrings.GetString(5798));
            foreach (XmlNode entry in list.ChildNodes)
            {
                XmlNode codeNode = entry.SelectSingleNode(Resources.ResourceStrings.GetString(5848));
                if (Convert.ToUInt32(codeNode.InnerText) == code)
                {
                    XmlNode textNode = entry.SelectSingleNode(Resources.ResourceStrings.GetString(5868));
                    text = textNode.InnerText;
                    break;
                }
            }

            return text;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ArrayList GetAllCodes()
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            // Codes are added as boxed uint values in document order, and duplicates are kept.
            ArrayList codes = new ArrayList();
            FileStream stream = null;
            try
            {
                stream = new FileStream(SourcePath, FileMode.Open, FileAccess.Read,
                                                    FileShare.ReadWrite);
                document.Load(stream);
                stream.Close();
            }
            catch
            {
                if (stream != null)
                    stream.Close();
                return codes;
            }

            XmlNode list = document.SelectSingleNode(Resources.ResourceStrings.GetString(5880));
            foreach (XmlNode entry in list.ChildNodes)
            {
                XmlNode codeNode = entry.SelectSingleNode(Resources.ResourceStrings.GetString(5930));
                codes.Add(Convert.ToUInt32(codeNode.InnerText));
            }

            return codes;
        }

        /// <summary>
        /// Reads the entry for one status code and updates the ready flag, the last status code and
        /// the last message. It returns EVENT_* bits for a new system error, a low black or colour
        /// supply, and a low bin. If no entry matches, the fields are left unchanged and 0 is
        /// returned. The license thresholds and the settings flags decide which checks run and how
        /// bin counts are combined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ushort GetStatusEvents(uint code, Licensing.LicenseManager license, Configuration2.Settings settings)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            XmlNode node;
            // value is reused twice: first for the parsed status code, then for the combined bin
            // count.
            uint value = 0;
            ushort events = 0;
            FileStream stream = null;
            try
            {
                stream = new FileStream(SourcePath, FileMode.Open, FileAccess.Read,
                                                    FileShare.ReadWrite);
                document.Load(stream);
                stream.Close();
            }
            catch
            {
                if (stream != null)
                    stream.Close();
                return events;
            }

            XmlNode list = document.SelectSingleNode(Resources.ResourceStrings.GetString(5950));
            XmlNode match = null;
            foreach (XmlNode entry in list.ChildNodes)
            {
                XmlNode codeNode = entry.SelectSingleNode(Resources.ResourceStrings.GetString(6000));
                if (Convert.ToUInt32(codeNode.InnerText) == code)
                {
                    match = entry;
                    break;
                }
            }

            if (match != null)
            {
                node = match.SelectSingleNode(Resources.ResourceStrings.GetString(6020));
                if (node != null)
                {
                    // Only the lowest bit of the parsed number decides readiness, so 3 means ready
                    // and 2 means not ready.
                    if ((Convert.ToUInt32(node.InnerText) & 1) == 1)
                    {
                        IsReady = true;
                    }
                    else
                    {
                        IsReady = false;
                    }
                }

                node = match.SelectSingleNode(Resources.ResourceStrings.GetString(6050));
                if (node != null)
                {
                    value = Convert.ToUInt32(node.InnerText);

                    // A system error fires only when the code is nonzero, not SYSTEM_NOTRESPONDING
                    // (15), and different from the previous code. StatusCode is always updated, so a
                    // repeated code fires once. Example: 0→5 fires, 5→5 does not, 5→15 does not, 15→5
                    // fires again.
                    if (value != 0 && value != StatusCode && value != (uint)NortaRio.REMO_ERROR_CODE.SYSTEM_NOTRESPONDING)
                    {
                        events |= Convert.ToUInt16(NortaRio.StatusEvents.EVENT_SYSTEMERROR);
                    }

                    StatusCode = value;
                }

                node = match.SelectSingleNode(Resources.ResourceStrings.GetString(6078));
                if (node != null)
                {
                    // LastMessage is replaced only when the entry has a message node; otherwise it
                    // keeps the previous call's text.
                    LastMessage = node.InnerText;
                }

                // license.CheckIntervalMinutes is the threshold that supply levels are compared
                // against. A null license, or a value of 0 or less, skips the supply check and
                // leaves both supply flags as they were.
                if (license != null && license.CheckIntervalMinutes > 0)
                {
                    // check supplies
                    node = match.SelectSingleNode(Resources.ResourceStrings.GetString(6108));
                    if (node != null)
                    {
                        int i;
                        for (i = 0; i < node.ChildNodes.Count; i++)
                        {
                            XmlNode typeNode = node.ChildNodes[i].SelectSingleNode(Resources.ResourceStrings.GetString(6132));
                            if (typeNode != null)
                            {
                                XmlNode levelNode = node.ChildNodes[i].SelectSingleNode(Resources.ResourceStrings.GetString(6144));
                                if (levelNode != null)
                                {
                                    // Each flag gives hysteresis. With a threshold of 20, a level
                                    // of 15 fires once and sets the flag, and a later 15 stays
                                    // silent. A level of 25 clears the flag, and exactly 20
                                    // neither fires nor clears.
                                    int level = Convert.ToInt32(levelNode.InnerText);
                                    // Only type text equal to this resource string updates the
                                    // black flag. Every other type is treated as colour, so all
                                    // colour supplies share one flag and can raise only one colour
                                    // event per call.
                                    if (typeNode.InnerText == Resources.ResourceStrings.GetString(6156))
                                    {
                                        if (BlackCartAlertRaised == false && level < license.CheckIntervalMinutes)
                                        {
                                            events |= Convert.ToUInt16(NortaRio.StatusEvents.EVENT_BLACKCARTLOW);
                                            BlackCartAlertRaised = true;
                                        }
                                        else if (level > license.CheckIntervalMinutes)
                                        {
                                            BlackCartAlertRaised = false;
                                        }
                                    }
                                    else
                                    {
                                        if (ColorCartAlertRaised == false && level < license.CheckIntervalMinutes)
                                        {
                                            events |= Convert.ToUInt16(NortaRio.StatusEvents.EVENT_COLORCARTLOW);
                                            ColorCartAlertRaised = true;
                                        }
                                        else if (level > license.CheckIntervalMinutes)
                                        {
                                            ColorCartAlertRaised = false;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // license.MaxAttempts is the threshold for bins. A null license, or a value of 0
                // or less, skips this check and leaves BinAlertRaised unchanged.
                if (license != null && license.MaxAttempts > 0)
                {
                    // check Bins
                    node = match.SelectSingleNode(Resources.ResourceStrings.GetString(6170));
                    if (node != null)
                    {
                        // Bin counts are combined according to settings, and UseProxy takes
                        // priority over AutoStart. With counts 4, 9 and 2, UseProxy keeps the
                        // minimum (2) and AutoStart keeps the sum (15). Otherwise the count of the
                        // first bin whose flag node is 1 is used, and the loop stops there. Bins
                        // without a count node are skipped.
                        value = 0;
                        int i;
                        for (i = 0; i < node.ChildNodes.Count; i++)
                        {
                            XmlNode countNode = node.ChildNodes[i].SelectSingleNode(Resources.ResourceStrings.GetString(6182));
                            if (countNode != null)
                            {
                                if (settings != null && settings.UseProxy)
                                {
                                    // 0 doubles as "no count yet", so a bin reporting 0 is
                                    // replaced by the next bin's count. Counts 0, 7 and 3 give 3.
                                    if (value == 0)
                                    {
                                        value = Convert.ToUInt32(countNode.InnerText);
                                    }
                                    else
                                    {
                                        if (value > Convert.ToUInt32(countNode.InnerText))
                                        {
                                            value = Convert.ToUInt32(countNode.InnerText);
                                        }
                                    }
                                }
                                else if (settings != null && settings.AutoStart)
                                {
                                    value += Convert.ToUInt32(countNode.InnerText);
                                }
                                else
                                {
                                    XmlNode flagNode = node.ChildNodes[i].SelectSingleNode(Resources.ResourceStrings.GetString(6210));
                                    if (flagNode != null)
                                    {
                                        if (1 == Convert.ToUInt16(flagNode.InnerText))
                                        {
                                            value = Convert.ToUInt32(countNode.InnerText);
                                            break;
                                        }
                                    }
                                }
                            }
                        }

                        // The same hysteresis applies as for supplies. If no bin was flagged,
                        // value stays 0, which is below any positive threshold. With a threshold
                        // of 10, a value of 0 or 9 fires once, 11 clears the flag, and 10 does
                        // neither.
                        if (BinAlertRaised == false && value < license.MaxAttempts)
                        {
                            events |= Convert.ToUInt16(NortaRio.StatusEvents.EVENT_BINLOW);
                            BinAlertRaised = true;
                        }
                        else if (value > license.MaxAttempts)
                        {
                            BinAlertRaised = false;
                        }
                    }
                }
            }

            // The mask can hold several EVENT_* bits from this one reading, combined with OR.
            return events;
        }

        /// <summary>
        /// Finds the first entry whose name text equals name, then parses two of its child nodes
        /// into first and second. It returns true whenever the file loads, even if no entry
        /// matches. In that case the ref arguments keep the caller's values.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ReadCounters(string name, ref uint first, ref uint second)
        {
            XmlDocument document = new XmlDocument();
            document.XmlResolver = null;
            FileStream stream = null;
            try
            {
                stream = new FileStream(SourcePath, FileMode.Open, FileAccess.Read,
                                                    FileShare.ReadWrite);
                document.Load(stream);
                stream.Close();
            }
            catch
            {
                if (stream != null)
                    stream.Close();
                return false;
            }

            XmlNode list = document.SelectSingleNode(Resources.ResourceStrings.GetString(6230));
            foreach (XmlNode entry in list.ChildNodes)
            {
                XmlNode nameNode = entry.SelectSingleNode(Resources.ResourceStrings.GetString(6280));
                if (nameNode.InnerText == name)
                {
                    XmlNode valueNode = entry.SelectSingleNode(Resources.ResourceStrings.GetString(6292));
                    first = Convert.ToUInt32(valueNode.InnerText);
                    valueNode = entry.SelectSingleNode(Resources.ResourceStrings.GetString(6312));
                    second = Convert.ToUInt32(valueNode.InnerText);
                    break;
                }
            }

            return true;
        }
    }
}
