/*
 * Holds one admin's e-mail address and notification switches, read from child elements of a node
 * in a document the caller supplies, and decides whether a status event should be mailed to that
 * admin. The two-argument constructor reads the node at once, and Refresh re-reads the same node
 * after the document changes.
 */
using System;
using System.Xml;

namespace NortaRio
{
    class XMLAdmin
    {
        public string sEmail;
        public bool fNotifyEmail;
        public bool fNotifyOnErrors;
        public bool fNotifyOnDiscs;
        public bool fNotifyOnCarts;

        protected XmlDocument xmlDoc; 
        protected XmlNode StartNode;
        /// <summary>
        /// StartNode stays null here, so Refresh changes nothing and all switches stay false.
        /// </summary>
        public XMLAdmin()
        {
            sEmail = "";
            fNotifyEmail = false;
            fNotifyOnErrors = false;
            fNotifyOnDiscs = false;
            fNotifyOnCarts = false;
        }

        /// <summary>
        /// Returns false unless fNotifyEmail is set. After that, low-cartridge events follow
        /// fNotifyOnCarts, bin-low follows fNotifyOnDiscs, system errors follow fNotifyOnErrors,
        /// and any other event gives false.
        /// </summary>
        public bool WantsNotification(StatusEvents statusEvent)
        {
            bool fNotify = false;

            if (fNotifyEmail )
            {
                if (statusEvent == StatusEvents.EVENT_BLACKCARTLOW || statusEvent == StatusEvents.EVENT_COLORCARTLOW)
                {
                    if (fNotifyOnCarts)
                    {
                        fNotify = true;
                        return fNotify;
                    }
                }

                if (statusEvent == StatusEvents.EVENT_BINLOW)
                {
                    if (fNotifyOnDiscs)
                    {
                        fNotify = true;
                    }

                }
                else if( statusEvent == StatusEvents.EVENT_SYSTEMERROR)
                {
                    if( fNotifyOnErrors )
                    {
                        fNotify = true;
                    }
                } 
            }
            return fNotify;
        }

        public XMLAdmin(XmlDocument XmlDocIn , XmlNode StartNodeIn)
        {
            xmlDoc = XmlDocIn ;
            StartNode = StartNodeIn;
            sEmail = "";
            fNotifyEmail = false;
            fNotifyOnErrors = false;
            fNotifyOnDiscs = false;
            fNotifyOnCarts = false;
            Refresh();
        }
        /// <summary>
        /// Elements missing under StartNode keep the current values; flag text other than true or
        /// false throws FormatException out of Refresh.
        /// </summary>
        public void Refresh()
        {
            if (StartNode != null)
            {
                XmlNode Value;

                // Email
                Value = StartNode.SelectSingleNode("EMAIL");
                if( Value != null )
                {
                    sEmail = Value.InnerText;
                }
 
                // Notify By Email
                Value = StartNode.SelectSingleNode("NOTIFY_TYPE_EMAIL");
                if( Value != null )
                {
                    fNotifyEmail = Convert.ToBoolean(Value.InnerText);
                }
                // Notify On Errors
                Value = StartNode.SelectSingleNode("NOTIFY_ONERRORS");
                if( Value != null )
                {
                    fNotifyOnErrors = Convert.ToBoolean(Value.InnerText);
                }
                // Notify On Discs
                Value = StartNode.SelectSingleNode("NOTIFY_ONDISCS");
                if( Value != null )
                {
                    fNotifyOnDiscs = Convert.ToBoolean(Value.InnerText);
                }

                // Notify On Carts
                Value = StartNode.SelectSingleNode("NOTIFY_ONCARTS");
                if( Value != null )
                {
                    fNotifyOnCarts = Convert.ToBoolean(Value.InnerText);
                }
            }
        }
    }
}
