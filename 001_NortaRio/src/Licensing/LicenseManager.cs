using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Diagnostics;
using System.ServiceProcess;
using System.Runtime.CompilerServices;
using System.Security;
using Microsoft.Win32;

using CopyProtection;

using System.Collections;

namespace Licensing
{
	/// <summary>
	/// Each writer reloads PublisherConfig.xml, edits one element and rewrites the whole file. When
	/// two writers overlap, the last save wins.
	/// </summary>
	class LicenseManager
	{


		/// <summary>
		/// Properties for the service
		/// </summary>

		public ushort MaxAttempts;			//the time to wait between connect retries
		public ushort CheckIntervalMinutes;			//the time to wait between samples
		/// <summary>
		/// Starts true; Authorize sets it on every path.
		/// </summary>
		public bool IsTrialMode;				//true if the service is unlicensed
		public string CustomerName;			//the URL of the home page
		public string ProductKey;			//the name of the program directory
		public ArrayList Entries;		//The array of Configuration2.Entry objects
		public ushort UsageCount;			//Set if free space on destination drive is fixed
		public string RegistrationKey;			//Service id string
		private XmlDocument contactsDocument;		//The XML document for the contacts stuff
		private string contactsFile;			//the location of the MessageSender XML files
		/// <summary>
		/// Service configuration file
		/// </summary>
		private string configFile;
		/// <summary>
		/// Date/time of last update
		/// </summary>
		private DateTime lastUpdate;
		

		//our event log
		public TraceSource TraceLog = null;

		#region class constructor
		/// <summary>
		/// Creates a LicenseManager object.
		/// </summary>
		[MethodImplAttribute(MethodImplOptions.NoInlining)]
		public LicenseManager(string dataDirectory, TraceSource traceSource)
		{
			// These defaults stay in effect when LoadConfiguration cannot read the contact file or
			// an element is missing.
			MaxAttempts = 2;
			CheckIntervalMinutes = 10;
			IsTrialMode = true;

			CustomerName = "";
			ProductKey = "";
			Entries = new ArrayList();
			UsageCount = 0;
			RegistrationKey = "";
			lastUpdate = DateTime.Now;

			// Paths are built by plain concatenation, so dataDirectory must end with a separator.
			// "C:\Data\" gives "C:\Data\ContactList.xml".
			contactsFile = dataDirectory + "ContactList.xml";
			configFile = dataDirectory + "PublisherConfig.xml";

			// Every method logs through TraceLog without a null check, so traceSource must be
			// non-null.
			TraceLog = traceSource;

			//Create the service config file
			try
			{
				// The file is created only when it is absent. An existing file is kept even if it
				// is empty or malformed.
				if (File.Exists(configFile) == false)
				{
					//Create declaration
					XmlDocument doc0 = new XmlDocument();
					XmlDeclaration xmldecl;
					xmldecl = doc0.CreateXmlDeclaration("1.0", "utf-8", null);

					//now the service element
					XmlElement elem0 = doc0.CreateElement("PtService");

					// With no root yet, DocumentElement is null, and InsertBefore appends the
					// declaration. The root must be appended after it.
					doc0.InsertBefore(xmldecl, doc0.DocumentElement);
					doc0.AppendChild(elem0);

					doc0.Save(configFile);
				}
			}
			catch (Exception e)
			{
				TraceLog.TraceEvent(TraceEventType.Error, 1, "Contact list constructor: " + e.Message);
			}

			//Create contact instance
			contactsDocument = new XmlDocument();

			//read existing file
			LoadConfiguration();
		}
		#endregion

		#region Authorization methods
		/// <summary>
		/// Method for determining if the app is a valid version or not.
		/// </summary>
		/// <returns>True if authorization passes</returns>
		[MethodImplAttribute(MethodImplOptions.NoInlining)]
        public bool ValidateSettingsFile()
		{
			TraceLog.Flush();

			//Protect the file...
			FileStream fs = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			XmlDocument doc0 = new XmlDocument();

			// The FileStream is created before this try. An exception from opening the file
			// therefore reaches the caller rather than returning false.
			try
			{
				doc0.Load(fs);
				fs.Close();

				XmlElement elem0 = doc0.DocumentElement;
				XmlNode node0 = elem0.SelectSingleNode("InstallID");
				XmlNode node1 = elem0.SelectSingleNode("Authorization");
				XmlNode node2 = node1.SelectSingleNode("KeyFingerprint");

				if (node0 != null)
				{
					// InstallID is looked up directly under the root, while KeyFingerprint is
					// looked up under Authorization. The fingerprint passes on length alone:
					// exactly 18 characters.
					if (node1 != null && node2 != null && node0.InnerText == "93bgclmedkwp135r80" && node2.InnerText.Length == 18)
						return true;
					else
						return false;
				}
				else
				{
					TraceLog.TraceEvent(TraceEventType.Error, 1, "InstallID node null");
					return false;
				}
			}
			catch (Exception)
			{
				return false;
			}
		}
		#endregion

		#region Trial period methods
		/// <summary>
		/// Method for determining if the app is a valid version or not.
		/// </summary>
		/// <returns>True if authorization passes</returns>
		[MethodImplAttribute(MethodImplOptions.NoInlining)]
        public bool Authorize()
		{
			// Branches are tried in order and the first match wins. SoftKey[1] is read in several
			// branches, so CheckAuthorization must return at least two elements.
			// ValidateSettingsFile rereads the config file in every condition that calls it.
			bool retval = false;
			TraceLog.TraceEvent(TraceEventType.Error, 1, "Authorizing");

			//Make authorization checks
			string[] SoftKey = new String[2];
			string[] strInstallID = new String[2];

			//Always get the InstallID, new or no.
			strInstallID = Authorizer.GetInstallID();
			// The seed is the low 32 bits of the tick count, since an unchecked long-to-int cast
			// truncates. Next(100000000, int.MaxValue) yields 100000000 to 2147483646, a nine- or
			// ten-digit string such as "1234567890". Only the branches that write an empty error
			// use it as the InstallID; the others write strInstallID[1].
			string RandomNumber = new Random((int)DateTime.Now.Ticks).Next(100000000,int.MaxValue).ToString();

			SoftKey = Authorizer.CheckAuthorization();
			if (SoftKey[0] == "Authorized" && ValidateSettingsFile())
			{
				WriteLicenseStatus("SoftKeyResult", "", RandomNumber);
				SetLicenseStatus("No restrictions");
				TraceLog.TraceEvent(TraceEventType.Information, 1, "Authorized app found");
				//disable trial period
				SetActivationFlag(true);

				IsTrialMode = false;
				retval = true;
			}
			else if (SoftKey[0] == "Denied" && !ValidateSettingsFile())
			{
				WriteLicenseStatus("SoftKeyResult", "Application code missing.", RandomNumber);
				//enable trial period
				SetActivationFlag(false);

				IsTrialMode = false;
				retval = false;
			}
			else if (SoftKey[0] == "TamperingDetected")
			{
				TraceLog.TraceEvent(TraceEventType.Error, 1, "3test one " + SoftKey[1]);
				WriteLicenseStatus("SoftKeyResult", "Product key and software do not match.", strInstallID[1]);
				//enable trial period
				SetActivationFlag(false);

				IsTrialMode = false;
				retval = false;
			}
			else if (SoftKey[0] == "Authorized" && ValidateSettingsFile())
			{
				WriteLicenseStatus("SoftKeyResult", "", RandomNumber);
				TraceLog.TraceEvent(TraceEventType.Information, 1, "Authorized app found");
				SetLicenseStatus("Unauthorized install detected");
				//disable trial period
				SetActivationFlag(true);

				IsTrialMode = false;
				retval = true;
			}
			else if (SoftKey[0] == "Invalid" && SoftKey[1] == "")
			{
				WriteLicenseStatus("SoftKeyResult", SoftKey[1], strInstallID[1]);
				TraceLog.TraceEvent(TraceEventType.Information, 1, "Invalid key located. Gray area must equal expired" + SoftKey[1]);
				SetLicenseStatus("Registration expired");

				IsTrialMode = false;
				retval = true;
			}
			else if (SoftKey[0] == "Invalid")
			{
				WriteLicenseStatus("SoftKeyResult", SoftKey[1], strInstallID[1]);
				TraceLog.TraceEvent(TraceEventType.Information, 1, "Invalid key located = " + SoftKey[1] + ". Enabling trial period.");
				SetLicenseStatus("Registration not authorized");
				//enable trial period
				SetActivationFlag(false);

				IsTrialMode = true;
				retval = true;
			}
			else
			{
				TraceLog.TraceEvent(TraceEventType.Error, 1, "Valid key not found " + SoftKey[1]);
				WriteLicenseStatus("Null", "Critical error: valid key not found", strInstallID[1]);

				IsTrialMode = false;
				retval = false;
			}

			return retval;
		}
		#endregion

		#region free space maintaining methods
		/// <summary>
		/// Method to store the available amount of space on the drive
		/// </summary>
		[MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void RecordDiskSpace()
		{
			// Only the first drive whose name starts with "d:", in any case, is recorded. With no
			// such drive, nothing is written. Sizes are whole KB by integer division: 5000000000
			// bytes gives 4882812 KB.
			UInt64 freeKB;
			UInt64 totalKB;

			foreach (DriveInfo drive in DriveInfo.GetDrives())
			{
				if (drive.Name.ToLower().StartsWith("d:"))
				{
					freeKB = (UInt64)(drive.TotalFreeSpace / 1024);
					totalKB = (UInt64)(drive.TotalSize / 1024);

					//Protect the file...
					FileStream fs = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					XmlDocument doc0 = new XmlDocument();

					try
					{
						doc0.Load(fs);
						fs.Close();
					}
					catch (Exception e)
					{
						TraceLog.TraceEvent(TraceEventType.Error, 1, "While reading the " + configFile + " file, an exception occurred! " + e.Message);
						// Leaving the loop on a read failure keeps the file untouched.
						break;
					}

					//Find the node and save free space stats
					XmlElement elem0 = doc0.DocumentElement;

					XmlNode node0 = elem0.SelectSingleNode("CurrentFreeSpaceKB");
					if (node0 != null)
					{
						node0.InnerText = freeKB.ToString();
					}
					else
					{
						XmlElement myElem = doc0.CreateElement("CurrentFreeSpaceKB");
						elem0.AppendChild(myElem);
						myElem.AppendChild(doc0.CreateTextNode(freeKB.ToString()));
					}

					//we can do the same for total space
					node0 = null;

					node0 = elem0.SelectSingleNode("TotalSpace");
					if (node0 != null)
					{
						node0.InnerText = totalKB.ToString();
					}
					else
					{
						XmlElement myElem = doc0.CreateElement("TotalSpace");
						elem0.AppendChild(myElem);
						myElem.AppendChild(doc0.CreateTextNode(totalKB.ToString()));
					}

					//Re-protect the file...
					fs = new FileStream(configFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
					doc0.Save(fs);
					TraceLog.TraceEvent(TraceEventType.Information, 1, "Drive space updated to " + freeKB.ToString() + " KB Free of " + totalKB.ToString() + " KB.");

					fs.Close();

					break; // we found the drive, we can exit
				}
			}
		}
		#endregion


		#region Post-launch restriction methods
		/// <summary>
		/// Sets the DisableTrialPeriod value
		/// </summary>
		/// <param name="disabled"></param>
		[MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void SetActivationFlag(bool disabled)
		{
			//Create authorization instance
			XmlDocument doc0 = new XmlDocument();

			//Protect the file...
			FileStream fs = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			try
			{
				doc0.Load(fs);
				fs.Close();
			}
			catch (Exception e)
			{
				TraceLog.TraceEvent(TraceEventType.Error, 1, "While reading the " + configFile + " file, an exception occurred! " + e.Message);
				return;
			}

			//Update the trial period element
			XmlElement elem0 = doc0.DocumentElement;
			XmlNode node0 = elem0.SelectSingleNode("DisableTrialPeriod");

			if (node0 == null)
			{
				XmlElement nodeElem = doc0.CreateElement("DisableTrialPeriod");
				elem0.AppendChild(nodeElem);
				// bool.ToString stores "True" or "False".
				nodeElem.AppendChild(doc0.CreateTextNode(disabled.ToString()));
				TraceLog.TraceEvent(TraceEventType.Information, 1, "No DisableTrialPeriod element found. Element created.");
			}
			else
				node0.InnerText = disabled.ToString();

			//Re-protect the file...
			fs = new FileStream(configFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			doc0.Save(fs);
			fs.Close();
		}

		/// <summary>
		/// Sets result node values for the SoftKeyResults string
		/// </summary>
		/// <param name="SoftKeyResult"></param>
		/// <param name="SoftKeyError"></param>
		/// <param name="InstallID"></param>
		[MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void WriteLicenseStatus(string SoftKeyResult, string SoftKeyError, string InstallID)
		{
			//Create authorization instance
			XmlDocument doc1 = new XmlDocument();
			TraceLog.TraceEvent(TraceEventType.Information, 1, "SetSoftKeyResults: " + SoftKeyResult + " " + SoftKeyError + " " + InstallID);

			//Protect the file...
			FileStream fs = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			try
			{
				doc1.Load(fs);
				fs.Close();
			}
			catch (Exception e)
			{
				TraceLog.TraceEvent(TraceEventType.Error, 1, "While reading the " + configFile + " file, an exception occurred! " + e.Message);
				return;
			}

			//Update the Authorization element
			XmlElement elem0 = doc1.DocumentElement;
			// Created elements are prepended, so the newest one comes first. A fresh Authorization
			// holds InstallID, then SoftKeyError, then SoftKeyResult.
			XmlNode node1 = elem0.SelectSingleNode("Authorization");
			if (node1 == null)
			{
				node1 = doc1.CreateElement("Authorization");
				elem0.PrependChild(node1);
			}

			XmlNode node2 = node1.SelectSingleNode("SoftKeyResult");
			if (node2 == null)
			{
				node2 = doc1.CreateElement("SoftKeyResult");
				node2.AppendChild(doc1.CreateTextNode(SoftKeyResult));
				node1.PrependChild(node2);
			}
			else
				node2.InnerText = SoftKeyResult;

			XmlNode node3 = node1.SelectSingleNode("SoftKeyError");
			if (node3 == null)
			{
				node3 = doc1.CreateElement("SoftKeyError");
				node3.AppendChild(doc1.CreateTextNode(SoftKeyError));
				node1.PrependChild(node3);
			}
			else
				node3.InnerText = SoftKeyError;

			XmlNode node4 = node1.SelectSingleNode("InstallID");
			if (node4 == null)
			{
				node4 = doc1.CreateElement("InstallID");
				node4.AppendChild(doc1.CreateTextNode(InstallID));
				node1.PrependChild(node4);
			}
			else
				node4.InnerText = InstallID;

			TraceLog.TraceEvent(TraceEventType.Information, 1, "Authorization result string: " + SoftKeyResult + " " + SoftKeyError + " ");

			//Re-protect the file...
			fs = new FileStream(configFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			doc1.Save(fs);
			fs.Close();
		}

		/// <summary>
		/// Sets result node values for the StatusMessage string
		/// </summary>
		/// <param name="message"></param>
		[MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void SetProductKey(string message)
		{
			XmlDocument doc0 = new XmlDocument();
			TraceLog.TraceEvent(TraceEventType.Information, 1, "SetStatusMessage: " + message);

			//Protect the file...
			FileStream fs = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			try
			{
				doc0.Load(fs);
				fs.Close();
			}
			catch (Exception e)
			{
				TraceLog.TraceEvent(TraceEventType.Error, 1, "While reading the " + configFile + " file, an exception occurred! " + e.Message);
				return;
			}

			//Update the Authorization element
			XmlElement elem0 = doc0.DocumentElement;
			XmlNode node0 = elem0.SelectSingleNode("Authorization");
			if (node0 == null)
			{
				node0 = doc0.CreateElement("Authorization");
				elem0.PrependChild(node0);
			}

			// StatusMessage sits inside Authorization. Both elements are created on demand.
			XmlNode node1 = node0.SelectSingleNode("StatusMessage");
			if (node1 == null)
			{
				node1 = doc0.CreateElement("StatusMessage");
				node1.AppendChild(doc0.CreateTextNode(message));
				node0.PrependChild(node1);
			}
			else
				node1.InnerText = message;

			TraceLog.TraceEvent(TraceEventType.Information, 1, "Wrote status message: " + message);

			//Re-protect the file...
			fs = new FileStream(configFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			doc0.Save(fs);
			fs.Close();
		}

		[MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void SetLicenseStatus(string notes)
		{
			XmlDocument doc0 = new XmlDocument();

            TraceLog.TraceEvent(TraceEventType.Error, 1, "SetSoftKeyNotes: " + notes);

			//Protect the file...
			FileStream fs = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			try
			{
				doc0.Load(fs);
				fs.Close();
			}
			catch (Exception e)
			{
				TraceLog.TraceEvent(TraceEventType.Error, 1, "While reading the " + configFile + " file, an exception occurred! " + e.Message);
				return;
			}

			//Update the Authorization element
			XmlElement elem0 = doc0.DocumentElement;
			XmlNode node0 = elem0.SelectSingleNode("Authorization");
			if (node0 == null)
			{
				node0 = doc0.CreateElement("Authorization");
				elem0.PrependChild(node0);
			}

			// SoftKeyResultNotes sits inside Authorization. Both elements are created on demand.
			XmlNode node1 = node0.SelectSingleNode("SoftKeyResultNotes");
			if (node1 == null)
			{
				node1 = doc0.CreateElement("SoftKeyResultNotes");
				node1.AppendChild(doc0.CreateTextNode(notes));
				node0.PrependChild(node1);
			}
			else
				node1.InnerText = notes;

			TraceLog.TraceEvent(TraceEventType.Information, 1, "Authorization result notes: " + notes);

			//Re-protect the file...
			fs = new FileStream(configFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			doc0.Save(fs);
			fs.Close();
		}
		#endregion

		#region Contact management methods
		/// <summary>
		/// Gets the contact name from the list if it exists
		/// </summary>
		/// <param name="contactName"></param>
		/// <returns></returns>
		[MethodImplAttribute(MethodImplOptions.NoInlining)]
        public Configuration2.Entry FindEntry(string contactName)
		{
			Configuration2.Entry theContact = null;

			//Find the contact
			foreach (Configuration2.Entry current in Entries)
			{
				// This is a case-sensitive match on ServerUrl, and the first match wins. The
				// method logs and returns null when nothing matches.
				if (current.ServerUrl == contactName)
				{
					theContact = current;
					break;
				}
			}

			//Contact not found, report error
			if (theContact == null)
			{
				TraceLog.TraceEvent(TraceEventType.Error, 1, "Could not locate contact " + contactName);
				return null;
			}

			return theContact;
		}

		/// <summary>
		/// Validates the existence of the contact name
		/// </summary>
		/// <param name="matchName"></param>
		/// <returns></returns>
		[MethodImplAttribute(MethodImplOptions.NoInlining)]
        public bool IsListed(string matchName)
		{
			TraceLog.TraceEvent(TraceEventType.Error, 1, "Validate inbound contact name " + matchName);

			//Protect the file...
			FileStream fs;
			try
			{
				// The contact file is opened for ReadWrite even for reading, so read access alone
				// is not enough. Any open or parse failure returns false, the same result as not
				// found.
				fs = new FileStream(contactsFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
				// Loading replaces whatever contactsDocument held before, so each call works on
				// the current file.
				contactsDocument.Load(fs);
				fs.Close();
			}
			catch (Exception)
			{
				return false;
			}

			XmlElement root1 = contactsDocument.DocumentElement;
			XmlNode node0 = root1.SelectSingleNode(".//Contacts");

			bool retval = false;
			string iName;
			//Validate the contact name
			if (node0 != null)
			{
				//Get the list of contacts
				foreach (XmlNode node1 in node0)
				{
					// A child without a Name, such as a comment, is no contact.
					XmlNode nameNode = node1.SelectSingleNode(".//Name");
					if (nameNode == null)
						continue;
					iName = nameNode.InnerText;
					if (iName == matchName)
					{
						retval = true;
						break;
					}
				}
			}
			else
			{
				//List is empty, they will not exist
				retval = false;
			}

			return retval;
		}

		/// <summary>
		/// Inserts the contat name into the list of approved domains
		/// </summary>
		/// <param name="contactName"></param>
		/// <returns></returns>
		[MethodImplAttribute(MethodImplOptions.NoInlining)]
        public bool AddEntry(string contactName)
		{
			TraceLog.TraceEvent(TraceEventType.Error, 1, "Insert inbound contact name " + contactName);

			//Protect the file...
			FileStream fs;
			try
			{
				fs = new FileStream(contactsFile, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
				contactsDocument.Load(fs);
				fs.Close();
			}
			catch (Exception)
			{
				return false;
			}

			XmlElement root1 = contactsDocument.DocumentElement;
			XmlNode node0 = root1.SelectSingleNode(".//Contacts");

			//Validate the contact name
			if (node0 == null)
			{
				node0 = contactsDocument.CreateElement("Contacts");
				root1.PrependChild(node0); //add the Contacts root node
			}

			// Nothing checks for duplicates: adding the same name twice gives two Contact
			// elements. Entries is not updated here; LoadConfiguration rebuilds it from the file.
			XmlNode node1 = contactsDocument.CreateElement("Contact");
			// Escaping keeps markup characters from breaking InnerXml; "A&B" is stored as
			// "A&amp;B".
			string s2 = "<Name>" + SecurityElement.Escape(contactName) + "</Name>";
			node1.InnerXml = s2;
			node0.AppendChild(node1);

			//Re-protect the file...
			try
			{
				fs = new FileStream(contactsFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
				contactsDocument.Save(fs);
				fs.Close();
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}
		#endregion

		#region Config file methods
		/// <summary>
		/// Sets the total sample failure counter in the config file for this service.
		/// </summary>
		/// <param name="reset"></param>
		[MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void UpdateUsageCount(bool reset)
		{
            // The ceiling is 5, and reset sets the count to this ceiling, not to zero. Otherwise
            // "3" becomes 4, and "5" becomes 6, which is clamped back to 5. A missing FailCount
            // element is created with 5.
            int n = 5;	//set this as the ceiling

			//Create authorization instance
			XmlDocument doc0 = new XmlDocument();
			TraceLog.TraceEvent(TraceEventType.Error, 1, "IncrementFailureCount: " + reset.ToString());

			//Protect the file...
			FileStream fs = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			try
			{
				doc0.Load(fs);
				fs.Close();
			}
			catch (Exception e)
			{
                TraceLog.TraceEvent(TraceEventType.Error, 1, "While reading the " + configFile + " file, an exception occurred! " + e.Message);
				return;
			}

			XmlElement elem0 = doc0.DocumentElement;
			// ".//FailCount" matches at any depth, but a created FailCount element goes directly
			// under the root.
			XmlNode node0 = elem0.SelectSingleNode(".//FailCount");
			if (node0 != null)
			{
				if (reset)
				{
					//reset the failure count to the ceiling
					node0.InnerText = n.ToString();
				}
				else
				{
					//increment the failure count
					n = Convert.ToUInt16(node0.InnerText);
					n++;

					if (n > 5)
					{
						TraceLog.TraceEvent(TraceEventType.Warning, 1, "Failure count greater than 5: " + n.ToString());
						n = 5;
					}

					node0.InnerText = n.ToString();
				}
			}
			else
			{
				//No node found, lets create one
				XmlElement myElem = doc0.CreateElement("FailCount");
				elem0.PrependChild(myElem);
				myElem.AppendChild(doc0.CreateTextNode(n.ToString()));
			}

			TraceLog.TraceEvent(TraceEventType.Information, 1, "Failure count incremented to: " + n.ToString());

			//Re-protect the file...
			fs = new FileStream(configFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			doc0.Save(fs);
			fs.Close();
		}

		/// <summary>
		/// Writes the entered status to the node name specified.
		/// </summary>
		/// <param name="nodeName"></param>
		/// <param name="message"></param>
		[MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void SaveSetting(string nodeName, string message)
		{
			XmlDocument doc0 = new XmlDocument();

			TraceLog.TraceEvent(TraceEventType.Error, 1, "Node: " + nodeName + " message: " + message);
			FileStream fs = new FileStream(configFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			try
			{
				doc0.Load(fs);
				fs.Close();
			}
			catch (Exception e)
			{
				TraceLog.TraceEvent(TraceEventType.Error, 1, "While reading the " + configFile + " file, an exception occurred! " + e.Message);
				return;
			}

			XmlElement elem0 = doc0.DocumentElement;
			// nodeName is both the XPath for the lookup and the name of any created element. It
			// must be a plain element name such as "HomePage", and it matches only direct children
			// of the root.
			XmlNode node0 = elem0.SelectSingleNode(nodeName);

			if (node0 != null)
			{
				node0.InnerText = message;
			}
			else
			{
				//No node found, lets create one
				node0 = doc0.CreateElement(nodeName);
				elem0.PrependChild(node0);
				node0.AppendChild(doc0.CreateTextNode(message));
			}

			TraceLog.TraceEvent(TraceEventType.Information, 1, "Node " + nodeName + " = " + message);

			//Re-protect the file...
			fs = new FileStream(configFile, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
			doc0.Save(fs);
			fs.Close();
		}

		/// <summary>
		/// Method for retrieving all user defined settings
		/// </summary>
		[MethodImplAttribute(MethodImplOptions.NoInlining)]
        public void LoadConfiguration()
		{
			FileStream fs = null;
			try
			{
				fs = new FileStream(contactsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				contactsDocument.Load(fs);
				fs.Close();
			}
			catch (Exception e)
			{
				if (fs != null)
					fs.Close();
				TraceLog.TraceEvent(TraceEventType.Error, 1, "While reading the " + contactsFile + " file, an exception occurred! " + e.Message);
				return;
			}
			// Entries is cleared only after a successful load. A missing or unreadable file keeps
			// the previous entries and settings.
			Entries.Clear();

			XmlElement root1 = contactsDocument.DocumentElement;
			XmlNode root2 = root1.SelectSingleNode(".//Contacts");
			if (root2 == null)
			{
				// The new Contacts element exists only in memory; this method never saves the
				// file.
				root2 = contactsDocument.CreateElement("Contacts");
				root1.AppendChild(root2); //add the Contacts root node
			}

			// Every child node becomes an entry, comments included. IsListed, by contrast, skips
			// children without a Name.
			foreach (XmlNode node1 in root2.ChildNodes)
			{
				Entries.Add(new Configuration2.Entry(contactsDocument, node1));
			}

			// Get the updates to pick us up
			XmlNode node = root1.SelectSingleNode("TimeToWaitAfterError");
			if (node != null)
				CheckIntervalMinutes = Convert.ToUInt16(node.InnerText);

			node = root1.SelectSingleNode("TimeToWaitBetweenAttemptingConnections");
			if (node != null)
				MaxAttempts = Convert.ToUInt16(node.InnerText);

			node = root1.SelectSingleNode("AutomatedRegistrationKey");
			if (node != null)
				RegistrationKey = node.InnerText;

			node = root1.SelectSingleNode("HomePage");
			if (node != null)
				CustomerName = node.InnerText;

			node = root1.SelectSingleNode("ProgramFilesDir");
			if (node != null)
				ProductKey = node.InnerText;

			// FixedSpace fills UsageCount. HomePage and ProgramFilesDir fill CustomerName and
			// ProductKey.
			node = root1.SelectSingleNode("FixedSpace");
			if (node != null)
				UsageCount = Convert.ToUInt16(node.InnerText);

		}
		#endregion
	}
}
