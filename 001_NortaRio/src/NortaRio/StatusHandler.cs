/*
 * Reads the robot's status XML from the share's Status folder and turns it into events for the
 * polling loop. CheckStatusForEvent runs on every pass and returns a bitmask. A system error fires
 * when the error code changes to a new nonzero value. Cartridge and disc checks fire once when a
 * level drops below its warning setting, then latch until the level climbs back above it. The
 * latches and the last error code are fields, so their state carries from pass to pass on the one
 * instance the service keeps; GetRobotIDType reads the robot's ID and type once at startup.
 */
using System;
using System.IO;
using System.Xml;
using System.Diagnostics;

namespace NortaRio
{
	/// <summary>
	/// Class giving the possiblity to handle a status file which is updated by the FenroLin
	/// </summary>
	/// <remarks></remarks>
	class StatusHandler
	{
		public string sStatusFile;
        /// <summary>
        /// The last error code seen, kept so that a repeated code does not fire again; the service
        /// also reads it for the notification text.
        /// </summary>
        public uint dwLastSystemError;
        public string sLastSystemError;
        /// <summary>
        /// Latch flags: each turns true after a low-level event and stays true until the level
        /// rises strictly above the warning level.
        /// </summary>
        public Boolean fWarnedOnDiscs;
        public Boolean fWarnedOnBlackCart;
        public Boolean fWarnedOnColorCart;
        /// <summary>
        /// Kiosk bit from the last status that had ROBOT_OPTIONS.
        /// </summary>
        public Boolean fKioskMode;

        //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
        public TraceSource trace;

		/// <summary>
		/// StatusHandler constructor
		/// </summary>
		/// <param name="sPath">The path on which the XML file is to be handled</param>
        public StatusHandler(string sPath, TraceSource traceIn)
		{
			sStatusFile = sPath + "\\Status\\PTP_Status.xml";
            fWarnedOnDiscs = false;
            fWarnedOnBlackCart = false;
            fWarnedOnColorCart = false;
            fKioskMode = false;

            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace = traceIn;
		}

        /// <summary>
        /// Returns 0 when the file cannot be opened or parsed, so a pass with no readable status
        /// raises nothing and leaves the latches unchanged.
        /// </summary>
        public UInt16 CheckStatusForEvent(PTPSettings mySettings)
        {
            XmlDocument xmlStatusDoc = new XmlDocument();
            XmlNode xmlNode;
            UInt32 dwStatusVal = 0;
            UInt16 wEvent = 0;
            FileStream file = null;

            try
            {
                file = new FileStream(sStatusFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                xmlStatusDoc.Load(file);
                file.Close();
            }
            catch
            {
                if (file != null)
                    file.Close();
                return wEvent;
            }

            if ((xmlNode = xmlStatusDoc.SelectSingleNode("/PTRECORD_STATUS/ROBOTS/ROBOT/ROBOT_OPTIONS")) != null)
            {
                // Tests only the kiosk bit of the options mask; any other bits are ignored.
                if ((Convert.ToUInt32(xmlNode.InnerText) & (uint)REMO_ROBOT_OPTION.ROBOT_KIOSKMODE) == (uint)REMO_ROBOT_OPTION.ROBOT_KIOSKMODE)
                {
                    fKioskMode = true;
                }
                else
                {
                    fKioskMode = false;
                }
            }

            // System Error
            if ((xmlNode = xmlStatusDoc.SelectSingleNode("/PTRECORD_STATUS/ROBOTS/ROBOT/SYSTEM_ERROR")) != null)
            {
                dwStatusVal =  Convert.ToUInt32(xmlNode.InnerText);
                // For example, codes 5, 5, 0, 5 over four passes fire on the first and fourth
                // passes only. SYSTEM_NOTRESPONDING never fires, but it still becomes the last
                // code, so a later real error does fire.
                if ((dwStatusVal != 0) && (dwStatusVal != dwLastSystemError) && (dwStatusVal != (uint)REMO_ERROR_CODE.SYSTEM_NOTRESPONDING))
                {
                    wEvent |= Convert.ToUInt16(StatusEvents.EVENT_SYSTEMERROR);
                }
                // The code is stored even when no event fires, including 0, which is what lets a
                // code that comes back fire again.
                dwLastSystemError = dwStatusVal;
            }
            if ((xmlNode = xmlStatusDoc.SelectSingleNode("/PTRECORD_STATUS/ROBOTS/ROBOT/SYSTEM_STATUS")) != null)
            {
                sLastSystemError = xmlNode.InnerText;
            }
            // Cartridge Warning
            if (mySettings.nCartWarnLevel > 0)
            {
                if ((xmlNode = xmlStatusDoc.SelectSingleNode("/PTRECORD_STATUS/ROBOTS/ROBOT/CARTRIDGES")) != null)
                {
                    // A warning level of 0 turns the cartridge check off, as the check above
                    // shows. Children lacking TYPE or FILL are skipped. Any TYPE other than Black
                    // counts as colour, so several colour cartridges share one latch and the first
                    // low one raises the event.
                    for (int i = 0; i < xmlNode.ChildNodes.Count; i++)
                    {
                        XmlNode oCart;
                        XmlNode oFill;
                        if ((oCart = xmlNode.ChildNodes[i].SelectSingleNode("TYPE")) != null)
                        {
                            if ((oFill = xmlNode.ChildNodes[i].SelectSingleNode("FILL")) != null)
                            {
                                dwStatusVal = Convert.ToUInt32(oFill.InnerText);
                                if (oCart.InnerText == "Black")
                                {
                                    // With a warning level of 10, a fill of 8 raises the event and
                                    // sets the latch. Fills of 9 and 10 do nothing, and 11 clears
                                    // the latch, so a later 8 raises the event again.
                                    if ((fWarnedOnBlackCart == false) && (dwStatusVal < mySettings.nCartWarnLevel))
                                    {
                                        wEvent |= Convert.ToUInt16(StatusEvents.EVENT_BLACKCARTLOW);
                                        fWarnedOnBlackCart = true;
                                    }
                                    else if (dwStatusVal > mySettings.nCartWarnLevel)
                                    {
                                        fWarnedOnBlackCart = false;
                                    }
                                }
                                else
                                {
                                    if ((fWarnedOnColorCart == false) && (dwStatusVal < mySettings.nCartWarnLevel))
                                    {
                                        wEvent |= Convert.ToUInt16(StatusEvents.EVENT_COLORCARTLOW);
                                        fWarnedOnColorCart = true;
                                    }
                                    else
                                    {
                                        if (dwStatusVal > mySettings.nCartWarnLevel)
                                        {
                                            fWarnedOnColorCart = false;
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
            }

            // Disc Warning
            if (mySettings.nDiscWarnLevel > 0)
            {

                // This check runs only with a positive disc warning level, and the count compared
                // depends on the mode. With bin selection it is the lowest bin; in kiosk mode it
                // is the sum of all bins; otherwise it is the first bin located at BIN_IN. For
                // example, bins of 30 and 12 give 12 with bin selection and 42 in kiosk mode.
                if ((xmlNode = xmlStatusDoc.SelectSingleNode("/PTRECORD_STATUS/ROBOTS/ROBOT/BINS")) != null)
                {
                    dwStatusVal = 0;
                    Boolean fFirstBin = true;
                    for (int i = 0; i < xmlNode.ChildNodes.Count; i++)
                    {
                        XmlNode oDiscCount;

                        if ((oDiscCount = xmlNode.ChildNodes[i].SelectSingleNode("DISCS_IN_BIN")) != null)
                        {
                            if (mySettings.fBinSelectionEnabled)
                            {
                                if (fFirstBin)
                                {
                                    fFirstBin = false;
                                    // The first bin seeds the minimum, so its count is kept even
                                    // when it is 0.
                                    dwStatusVal = Convert.ToUInt32(oDiscCount.InnerText);
                                }
                                else if (dwStatusVal > Convert.ToUInt32(oDiscCount.InnerText))
                                {
                                    dwStatusVal = Convert.ToUInt32(oDiscCount.InnerText);
                                }
                            }
                            else if (mySettings.fKisokModeEnabled)
                            {
                                dwStatusVal += Convert.ToUInt32(oDiscCount.InnerText);
                            }
                            else
                            {
                                XmlNode oBinLocation;
                                if ((oBinLocation = xmlNode.ChildNodes[i].SelectSingleNode("LOCATION")) != null)
                                {
                                    // If no bin is at the BIN_IN location, the count stays 0, and
                                    // with a positive warning level it reads as low.
                                    if (((int)REMO_BIN_TYPE.BIN_IN) == Convert.ToUInt16(oBinLocation.InnerText))
                                    {
                                        dwStatusVal = Convert.ToUInt32(oDiscCount.InnerText);
                                        // Only the first matching input bin is counted.
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // Uses the same latch rule as the cartridges: one event when the count is
                    // below the level, cleared only when the count is strictly above it.
                    if ((fWarnedOnDiscs == false) && (dwStatusVal < mySettings.nDiscWarnLevel))
                    {
                        wEvent |= Convert.ToUInt16(StatusEvents.EVENT_BINLOW);
                        fWarnedOnDiscs = true;
                    }
                    else if (dwStatusVal > mySettings.nDiscWarnLevel)
                    {
                        fWarnedOnDiscs = false;
                    }
                }
            }

            return wEvent;
        }

        /// <summary>
        /// Fills the ref arguments from ROBOT_ID and ROBOT_TYPE; an absent element leaves that
        /// argument as it was passed in. Returns true when either element was found, and false when
        /// neither was or the file would not load.
        /// </summary>
        public Boolean GetRobotIDType(ref uint dwRobotID, ref uint dwRobotType)
        {
            XmlDocument xmlStatusDoc = new XmlDocument();
            XmlNode xmlNode;
            Boolean fStatus;

            fStatus = false;

            FileStream file = new FileStream(sStatusFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            try
            {
                xmlStatusDoc.Load(file);
                file.Close();
            }
            catch
            {
                file.Close();
                return false;
            }

            if ((xmlNode = xmlStatusDoc.SelectSingleNode("/PTRECORD_STATUS/ROBOTS/ROBOT/ROBOT_ID")) != null)
            {
                dwRobotID = Convert.ToUInt32 (xmlNode.InnerText);
                fStatus = true;
            }
            if ((xmlNode = xmlStatusDoc.SelectSingleNode("/PTRECORD_STATUS/ROBOTS/ROBOT/ROBOT_TYPE")) != null)
            {
                dwRobotType = Convert.ToUInt32(xmlNode.InnerText);
                fStatus = true;
            }

            return fStatus;
        }
	}
}
