using System;
using System.Xml;
using System.IO;
using System.Collections;
using System.Diagnostics;


namespace NortaRio
{
	/// <summary>
	/// Defines a class used to manipulate all user's settings such as username which will be able to submit print jobs
	/// </summary>
	/// <remarks>This uses a multi-level XML structure</remarks>
	class UsersHandler
	{
		/// <summary>
		/// Path of the admin settings file that holds the users page.
		/// </summary>
		public string sSettingsFile;
		public int nLimitUsersOption;
		public string sPassword;
		public ArrayList UsersList;

        //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
        public TraceSource trace;

        private XmlDocument xmlDoc;

		/// <summary>
		/// UsersHandler constructor
		/// </summary>
		/// <param name="sPath">The path on which the XML file is to be handled</param>
        public UsersHandler(string sPath, TraceSource traceIn)
		{
			sSettingsFile = sPath + "\\PTAdminSettings.xml";
			nLimitUsersOption = 0;
			sPassword = "";
			UsersList = new ArrayList();

            //Added 4.0.10.1051 Adding custom TraceListeners and TraceSources
            trace = traceIn;

            xmlDoc = new XmlDocument();
            // Loads at construction. A read failure is logged and leaves the defaults set above.
            Refresh();
		}

        public Boolean IsValidUser(string sName, string sPassword)
        {
            return true;
        }
		
		#region "Other Functions, Methods, Subs and Types"
		/// <summary>
		/// Refresh all the internal defined variables with the ones in the XML file
		/// </summary>
		/// <remarks></remarks>
		public void Refresh()
		{
            FileStream file = null;
            try
            {
                file = new FileStream(sSettingsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                xmlDoc.Load(file);
                file.Close();
            }
            catch (Exception e)
            {
                if (file != null)
                    file.Close();
                trace.TraceEvent(TraceEventType.Error, (int)(EventIds.LOGEVENT_MAINTHREAD), "UserHandler: Exception loading (UserHandler)" + sSettingsFile + " " + e.Message);
                return;
            }

			if (xmlDoc != null)
			{
				XmlElement xmlUserInfoElement = xmlDoc.DocumentElement;
				XmlNode xmlUserInfoNode;
				XmlNode xmlNode;

				xmlUserInfoNode = xmlUserInfoElement.SelectSingleNode("USERS_PAGE");
				if (xmlUserInfoNode == null)
				{
					// The created USERS_PAGE exists only in memory, so the lookups below find
					// nothing and the current values stay.
					xmlUserInfoNode = xmlDoc.CreateElement("USERS_PAGE");
					xmlUserInfoElement.AppendChild(xmlUserInfoNode);
				}
				if ((xmlNode = xmlUserInfoNode.SelectSingleNode("ADMINS")) != null)
				{
					// The list is replaced only when ADMINS exists. Each child's text becomes one
					// entry.
					UsersList.Clear();
					for (int i = 0; i < xmlNode.ChildNodes.Count; i++)
					{
						UsersList.Add(xmlNode.ChildNodes[i].InnerText);
					}
				} 
				if ((xmlNode = xmlUserInfoNode.SelectSingleNode("SELECTED_OPTION")) != null)
				{
					// Convert.ToUInt16 throws for negative values or values above 65535.
					nLimitUsersOption = Convert.ToUInt16(xmlNode.InnerText);
				}
				if ((xmlNode = xmlUserInfoNode.SelectSingleNode("PASSWORD")) != null)
				{
					sPassword = xmlNode.InnerText;
				}
			}
		}
		#endregion
	}
}
