/*
 * Builds one alert rule from an XML element and decides whether a status event should be mailed to
 * its recipients. The XML constructor sets every flag to false and Address to empty. LoadSettings
 * then overwrites each value whose child element exists, and Matches compares an event against the
 * resulting flags.
 */
using System;
using System.Xml;

namespace AlertRules
{
    /// <summary>
    /// One alert rule read from a child of the operator element. Its flags decide which status
    /// events it accepts, and Address is the recipient that the notifier mails.
    /// </summary>
    class AlertRule
    {
        public string Address;
        public bool Enabled;
        public bool NotifyOnSystemError;
        public bool NotifyOnBinLow;
        public bool NotifyOnCartLow;
        protected XmlDocument document;
        protected XmlNode ruleNode;


        /****************************************************************************
        *
        * Call this constructor when you want to create
        * a totally empty alert rule.
        *
        ****************************************************************************/
        public AlertRule()
        {
            Address = "";
            Enabled = false;
            NotifyOnSystemError = false;
            NotifyOnBinLow = false;
            NotifyOnCartLow = false;
        }
        /// <summary>
        /// Returns true only for an enabled rule whose flag covers the event, and both cartridge
        /// events use NotifyOnCartLow. The event is compared by equality, so EVENT_NONE, or a
        /// combined value such as 3 (bin low plus colour cartridge low), matches nothing.
        /// </summary>
        public bool Matches(NortaRio.StatusEvents statusEvent)
        {
            bool result = false;
            if (Enabled)
            {
                if ((statusEvent == NortaRio.StatusEvents.EVENT_BLACKCARTLOW || statusEvent == NortaRio.StatusEvents.EVENT_COLORCARTLOW) && NotifyOnCartLow)
                {
                    result = true;
                }
                else if (statusEvent == NortaRio.StatusEvents.EVENT_BINLOW && NotifyOnBinLow)
                {
                    result = true;
                }
                else if (statusEvent == NortaRio.StatusEvents.EVENT_SYSTEMERROR && NotifyOnSystemError)
                {
                    result = true;
                }
            }
            return result;
        }

        /****************************************************************************
        *
        * Create an alert rule from an XML source.
        *
        ****************************************************************************/
        public AlertRule(XmlDocument doc, XmlNode node)
        {
            document = doc;
            ruleNode = node;
            Address = "";
            Enabled = false;
            NotifyOnSystemError = false;
            NotifyOnBinLow = false;
            NotifyOnCartLow = false;
            // Runs inside the constructor, so a value that fails to parse makes the constructor
            // throw and the rule is never added.
            LoadSettings();
        }

        /****************************************************************************
        *
        * Fill in any settings from the XML
        *
        ****************************************************************************/
        public void LoadSettings()
        {
            XmlNode node = null;

            // A null node, as left by the parameterless constructor, keeps all the defaults
            // untouched.
            if (ruleNode != null)
            {
                // Each child element is optional, and a missing one keeps the earlier value. For
                // example, a rule that has only recipients stays disabled and never matches.
                node = ruleNode.SelectSingleNode("recipients");
                if (node != null)
                    Address = node.InnerText;

                node = ruleNode.SelectSingleNode("broadcastinprogress");

                if (node != null)
                {
                    // Convert.ToBoolean accepts true or false in any letter case and ignores
                    // surrounding white space. Any other text throws FormatException.
                    Enabled = Convert.ToBoolean(node.InnerText);
                }

                node = ruleNode.SelectSingleNode("fatalerrors");
                if (node != null)
                    NotifyOnSystemError = Convert.ToBoolean(node.InnerText);

                node = ruleNode.SelectSingleNode("binfull");
                if (node != null)
                    NotifyOnBinLow = Convert.ToBoolean(node.InnerText);

                node = ruleNode.SelectSingleNode("inklow");
                if (node != null)
                    NotifyOnCartLow = Convert.ToBoolean(node.InnerText);
            }
        }
    }//END OF AlertRule
} //END OF NAMESPACE AlertRules
