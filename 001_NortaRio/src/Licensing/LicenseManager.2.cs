namespace Licensing
{
	using System;
	using System.IO;
	using System.Diagnostics;
	using System.Collections;
	using System.Security;
	using System.Xml;
	using CopyProtection;
	
	/// <summary>
	/// Holds the publishing options read from publishing.dat and writes licence, disk and setting
	/// values into status.xml. Every status method reloads the file from disk, edits it and
	/// rewrites it whole, so nothing is cached between calls.
	/// </summary>
	internal class LicenseManager
	{
		//These are all the public properties (config settings) that one of these objects will have
		public ushort MaxFilesPerRun = 2;	// Number of files to publish at one time
		public ushort TrialDays = 10;	// Hours old before files gets force published
		public bool IsAuthorized              = true;
		public string CustomerName       = "";
		public string CustomerEmail    = "";
		public ArrayList Registrations              = new ArrayList();
		public ushort RunCount             = 0;	//0 = Wait on new files, 1 = Process new files. 
													//For example, if in the past we couldn't publish files
													//due to no transport, after a reboot, process new files
													//to publish what we missed.
		public string ProductKey          = "";
		private XmlDocument publishingDocument;
		private string publishingFile             = "";
		private string statusFile     = "";
		private DateTime createdTime = DateTime.Now;
		public TraceSource Log;					//Tracing for the service

		public LicenseManager(string folder, TraceSource traceSource)
		{
			// Both paths join the folder and the file name with a forward slash, which Windows
			// file APIs accept as a separator.
			publishingFile                 = folder + '\x2F' + "publishing.dat";
			statusFile         = folder + '\x2F' + "status.xml";
			Log  = traceSource;

			//Check to see if there is a status file in the gateway folder
			//if not, create one...
			try
			{
				// Later methods open status.xml with FileMode.Open outside their try blocks, so a
				// missing file makes them throw to the caller. This step makes sure a minimal
				// document exists before any of them runs.
				if(!File.Exists(statusFile))
				{
					XmlDocument statusDocument = new XmlDocument();
					XmlDeclaration declaration = statusDocument.CreateXmlDeclaration ("1.0", "UTF-8", null); 
					XmlElement root = statusDocument.CreateElement("status");
					
					// The document has no root yet, so InsertBefore with a null reference node
					// appends the declaration. It must come before the root is appended so the
					// declaration stays first.
					statusDocument.InsertBefore(declaration, statusDocument.DocumentElement); 
					statusDocument.AppendChild(root);
					statusDocument.Save(statusFile);				
				}
			}
			catch(Exception ex)
			{
				Log.TraceEvent(TraceEventType.Error, 1, "Error Checking Status File: " + ex.Message);
			}
			
			// The document is created before load() because IsKeyRegistered and AddRegisteredKey
			// reuse this same instance.
			publishingDocument = new XmlDocument();
			load();
		}

		public bool CheckLicense()
		{
			
			bool okToRun = false;

			string[] result = new string[2];

			string[] installId = new string[2];
			installId = Authorizer.GetInstallID();
			result = Authorizer.CheckAuthorization();

			// Order matters here: "trial" with an empty detail means expired, so that case must be
			// tested before the general "trial" branch.
			if (result[0] == "noteFound")
			{
				Log.TraceEvent(TraceEventType.Error, 1, "License: License file not found: " + result[1]);
				WriteLicenseStatus("license file not found", "n/a", installId[1]);
				IsAuthorized = false;
				okToRun = false;		// We are NOT OK to Run!
			}
			else if ((result[0] == "trial") && (result[1] == ""))
			{
				// The expired case still returns true, so the caller keeps running until the next
				// check refuses it.
				WriteLicenseStatus("This license has expired", result[1], installId[1]);
				Log.TraceEvent(TraceEventType.Information, 1, "License: Trial has expired: " + result[1]);
				SaveStatus("EXPIRED");
				IsAuthorized = false;
				okToRun = true;		//We are OK to run right now, but on the next check
										//it will detect that we are out of the trial period
										// and Stop.
			}
			else if (result[0] == "trial")
			{
				WriteLicenseStatus("This license will EXPIRE in " + result[1] + " days. Please contact sales@publisher.example for more info.", result[1], installId[1]);
			
				Log.TraceEvent(TraceEventType.Information, 1, "License: Trial will expire in: " + result[1] + " days");

				SaveStatus("TRIAL");

				IsAuthorized = true;
				okToRun = true;		//We are OK to Run!
			}
			else
			{
				Log.TraceEvent(TraceEventType.Error, 1, "License: Authorization Failed: " + result[1]);
				WriteLicenseStatus("Authorization Failed, please contact support@publisher.example", "Authorization failed", installId[1]);
				IsAuthorized = false;
				okToRun = false;		// We are NOT OK to Run!
			}

			return okToRun;
		}

		//Got new drive space data... update it
		public void UpdateDiskSpace()
		{
			//Loop through all the devices
			foreach(System.IO.DriveInfo drive in System.IO.DriveInfo.GetDrives())
			{
				//Check to see which device is mapped to c:\
				if(drive.Name.ToLower().StartsWith("c:" + '\x5C'))
				{
					//Calculate the new values of free space and max space
					uint freeSpace = (uint)(drive.TotalFreeSpace/1024); 
					uint totalSize = (uint)(drive.TotalSize/1024);
				
					//Load the file
					FileStream stream = new FileStream(statusFile, FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
					XmlDocument statusDocument = new XmlDocument();
					try 
					{
						statusDocument.Load(stream);
						stream.Close();
					}
					catch(Exception ex)
					{
						Log.TraceEvent(TraceEventType.Error, 1, "Error Loading Status file " + statusFile + ": " + ex.Message);
						// The break leaves the drive loop without writing anything. Only the first
						// drive whose name starts with "c:\" is ever handled.
						break;
					}
					
					XmlElement root = statusDocument.DocumentElement;
					XmlNode node = root.SelectSingleNode("device_free_space_in_kb");
					if(node != null)
					{
						node.InnerText=freeSpace.ToString();					
					}
					else
					{
						XmlElement freeSpaceElement = statusDocument.CreateElement("device_free_space_in_kb");
						root.AppendChild(freeSpaceElement);
						freeSpaceElement.AppendChild(statusDocument.CreateTextNode(freeSpace.ToString()));
					}					  
					node = null;
					node =root.SelectSingleNode("device_size_in_kb");
					if(node != null)
					{
						node.InnerText = totalSize.ToString();						
					}
					else
					{
						XmlElement sizeElement = statusDocument.CreateElement("device_size_in_kb");
						root.AppendChild(sizeElement);
						sizeElement.AppendChild(statusDocument.CreateTextNode(totalSize.ToString()));
					}				
					//Save the file back
					stream = new FileStream(statusFile, FileMode.Create,FileAccess.Write,FileShare.ReadWrite);
					statusDocument.Save(stream);
					Log.TraceEvent(TraceEventType.Information, 1, "Updating device space (free, max): " + freeSpace.ToString() + " " + totalSize.ToString());
					stream.Close();
					
					break;
				};
			};
		}

		//This function updates the status.xml file
		public void WriteLicenseStatus(string status, string licenseFile, string licenseKey)
		{
			//The Status.xml doc
			XmlDocument statusDocument = new XmlDocument();
			FileStream stream = new FileStream(statusFile, FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
			
			//Load the status
			try
			{
				statusDocument.Load(stream);
				stream.Close();
			}
			catch(Exception ex)
			{
				Log.TraceEvent(TraceEventType.Error, 1, "Error Loading Status file " + statusFile + ": " + ex.Message);
				return;
			}
			
			//Get the document element
			XmlElement root = statusDocument.DocumentElement;
			XmlNode licenseStatusNode = root.SelectSingleNode("license_status");
			if(licenseStatusNode == null) 
			{
				licenseStatusNode = statusDocument.CreateElement("license_status");
				// Each missing child is prepended. On a fresh file the final order is license_key,
				// license_file, status, and license_status sits first under the root.
				root.PrependChild(licenseStatusNode);
			}

			XmlNode statusNode = licenseStatusNode.SelectSingleNode("status");
			if(statusNode == null)
			{
				statusNode = statusDocument.CreateElement("status");
				statusNode.AppendChild(statusDocument.CreateTextNode(status));
				licenseStatusNode.PrependChild(statusNode);
			}
			else
			{
				statusNode.InnerText = status;
			}
				
			XmlNode licenseFileNode = licenseStatusNode.SelectSingleNode("license_file");
			if (licenseFileNode == null)
			{
				licenseFileNode = statusDocument.CreateElement("license_file");
				licenseFileNode.AppendChild(statusDocument.CreateTextNode(licenseFile));	
				licenseStatusNode.PrependChild(licenseFileNode);
			}
			else
			{
				licenseFileNode.InnerText = licenseFile;
			}

			XmlNode licenseKeyNode = licenseStatusNode.SelectSingleNode("license_key");
			if (licenseKeyNode == null)
			{
				licenseKeyNode = statusDocument.CreateElement("license_key");
				licenseKeyNode.AppendChild(statusDocument.CreateTextNode(licenseKey));	
				licenseStatusNode.PrependChild(licenseKeyNode);
			}
			else
			{
				licenseKeyNode.InnerText = licenseKey;
			}

			//Stuff the license_status/status (1) and license_status (2) values into the log
			Log.TraceEvent(TraceEventType.Information, 1, "License: Updating status.xml with: status = " + status + ". Further detail = " + licenseFile + ".");

			stream = new FileStream(statusFile, FileMode.Create,FileAccess.Write,FileShare.ReadWrite);
			statusDocument.Save(stream);
			stream.Close();
		}

		//This function updates the status text element in the status.xml file
		public void SaveStatusText(string status)
		{
			//The Status.xml doc
			XmlDocument statusDocument = new XmlDocument();
			FileStream stream = new FileStream(statusFile, FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
			
			//Load the status
			try
			{
				statusDocument.Load(stream);
				stream.Close();
			}
			catch(Exception ex)
			{
				Log.TraceEvent(TraceEventType.Error, 1, "Error Loading Status file " + statusFile + ": " + ex.Message);
				return;
			}
			
			//Get the document element
			XmlElement root = statusDocument.DocumentElement;
			XmlNode licenseStatusNode = root.SelectSingleNode("license_status");
			if(licenseStatusNode == null) 
			{
				licenseStatusNode = statusDocument.CreateElement("license_status");
				root.PrependChild(licenseStatusNode);
			}

			XmlNode statusNode = licenseStatusNode.SelectSingleNode("status");
			if(statusNode == null)
			{
				statusNode = statusDocument.CreateElement("status");
				statusNode.AppendChild(statusDocument.CreateTextNode(status));
				licenseStatusNode.PrependChild(statusNode);
			}
			else
			{
				statusNode.InnerText = status;
			}

			Log.TraceEvent(TraceEventType.Information, 1, "License: Updating status text: " + status);

			stream = new FileStream(statusFile, FileMode.Create,FileAccess.Write,FileShare.ReadWrite);
			statusDocument.Save(stream);
			stream.Close();
		}
			
		//This function updates the status element in the statys.xml file
		public void SaveStatus(string status)
		{
			//The Status.xml doc
			XmlDocument statusDocument = new XmlDocument();
			FileStream stream = new FileStream(statusFile, FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
			
			//Load the status
			try
			{
				statusDocument.Load(stream);
				stream.Close();
			}
			catch(Exception ex)
			{
				Log.TraceEvent(TraceEventType.Error, 1, "Error Loading Status file " + statusFile + ": " + ex.Message);
				return;
			}
			
			//Get the document element
			XmlElement root = statusDocument.DocumentElement;
			XmlNode licenseStatusNode = root.SelectSingleNode("license_status");
			if(licenseStatusNode == null) 
			{
				licenseStatusNode = statusDocument.CreateElement("license_status");
				root.PrependChild(licenseStatusNode);
			}

			XmlNode statusNode = licenseStatusNode.SelectSingleNode("status");
			if(statusNode == null)
			{
				statusNode= statusDocument.CreateElement("status");
				statusNode.AppendChild(statusDocument.CreateTextNode(status));
				licenseStatusNode.PrependChild(statusNode);
			}
			else
			{
				statusNode.InnerText = status;
			}			
				
			Log.TraceEvent(TraceEventType.Information, 1, "License: Updating license status: " + status);

			stream = new FileStream(statusFile, FileMode.Create,FileAccess.Write,FileShare.ReadWrite);
			statusDocument.Save(stream);
			stream.Close();
		}

		//Searches the ArrayList for the item with the given key[0]
		public Models.RegistrationEntry FindRegistration(string key)
		{
			//Iterator through all the entries in the ArrayList and return the Key/Value pair with
			//the key
			foreach(Models.RegistrationEntry entry in Registrations)
			{
				// The match uses ordinal, case-sensitive string equality and returns the first
				// entry found. When nothing matches, the result is null.
				if(entry.Key==key)
				{
					return entry;
				}
			
			}
			return null;	
		}
		
		//Checks to see if a rule exists in the publishing.dat file
		public bool IsKeyRegistered(string sourcePath)
		{			
			//Open the publishing.dat file
			try 
			{
				// Any failure to open or parse the file is reported as "not registered", the same
				// as a true miss.
				FileStream stream = new FileStream(publishingFile, FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite);
				publishingDocument.Load(stream);
				stream.Close();
			}
			catch (Exception)
			{
				return false;
			}

			XmlElement root = publishingDocument.DocumentElement;
			XmlNode jobFolders = root.SelectSingleNode("job_folders");
			string currentPath;
			if(jobFolders == null)
			{
				return false;
			}
			else
			{			
				foreach(XmlNode folderNode in jobFolders)
				{				
					// A folder node without a source_path child makes this lookup return null, and
					// InnerText then throws.
					currentPath = folderNode.SelectSingleNode("source_path").InnerText;			
					if(currentPath == sourcePath)
					{
						return true;
					}
				}
			}
			return false;
		}

		//Saves a publishing rule to the publishing.dat file
		public bool AddRegisteredKey(string sourcePath)
		{
			XmlElement root;

			//Open the publishing.dat file
			try 
			{
				FileStream stream = new FileStream(publishingFile, FileMode.Open,FileAccess.ReadWrite,FileShare.ReadWrite);
				publishingDocument.Load(stream);
				stream.Close();
			}
			catch (Exception)
			{
				return false;
			}

			//If the folder list doesn't exist... create it
			root = publishingDocument.DocumentElement;
			XmlNode jobFolders = root.SelectSingleNode("job_folders");
			if(jobFolders == null) 
			{
				jobFolders = publishingDocument.CreateElement("job_folders");		
				root.PrependChild(jobFolders);
			}

			XmlNode folderNode = publishingDocument.CreateElement("folder");
			// SecurityElement.Escape stops characters such as & or < in the path from breaking the
			// InnerXml parse. The destination is always the same fixed path.
			string folderXml = "<source_path>" + SecurityElement.Escape(sourcePath) + "</source_path><destination_path>M:\\shared\\backup2\\</destination_path>";
			// Setting InnerXml parses the two sibling elements as the folder's children.
			folderNode.InnerXml = folderXml;
			jobFolders.AppendChild(folderNode);

			//Write the config file back to disk 
			try
			{
				// The whole shared document is written back, including any changes load() made in
				// memory.
				FileStream stream = new FileStream(publishingFile, FileMode.Create,FileAccess.Write,FileShare.ReadWrite);
				publishingDocument.Save(stream);
				stream.Close();
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}
	
		//This function updates the disable_publishing element in the statys.xml file
		public void IncrementRunCount(bool reset)
		{
			// The tick count is capped at 5. A reset writes 5, and a missing element is created
			// with 5.
			int ticks = 5;

			//The Status.xml doc
			XmlDocument statusDocument = new XmlDocument();
			FileStream stream = new FileStream(statusFile, FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
			
			//Load the status
			try
			{
				statusDocument.Load(stream);
				stream.Close();
			}
			catch(Exception ex)
			{
				Log.TraceEvent(TraceEventType.Error, 1, "Error Loading Status file " + statusFile + ": " + ex.Message);
				return;
			}
			
			//Get the document element
			XmlElement root = statusDocument.DocumentElement;

			//Insert the element if necessary
			XmlNode ticksNode = root.SelectSingleNode("disable_publishing_ticks");
			if(ticksNode != null)
			{
				if(reset == true)
				{
					ticksNode.InnerText = ticks.ToString();
				}
				else
				{
					// Convert.ToUInt16 throws on empty, non-numeric, negative or out-of-range
					// text. That exception is not caught here. For example, 3 becomes 4, and 5
					// becomes 6, which is then clamped back to 5.
					ticks = Convert.ToUInt16(ticksNode.InnerText);
					ticks++;
					if(ticks > 5)
					{
						Log.TraceEvent(TraceEventType.Warning, 1, "Resetting value above acceptable limits of 5: " + ticks.ToString());
						ticks = 5;
					}
					ticksNode.InnerText = ticks.ToString();
				}
			}
			else
			{
				ticksNode = statusDocument.CreateElement("disable_publishing_ticks");
				root.PrependChild(ticksNode);
				ticksNode.AppendChild(statusDocument.CreateTextNode(ticks.ToString()));
			}
			Log.TraceEvent(TraceEventType.Information, 1, "Updating stopped ticks: " + ticks.ToString());
			stream = new FileStream(statusFile, FileMode.Create,FileAccess.Write,FileShare.ReadWrite);
			statusDocument.Save(stream);
			stream.Close();
		}

		//This function updates any element in the status.xml file
		public void SetSetting(string name, string value)
		{			
			//The Status.xml doc
			XmlDocument statusDocument = new XmlDocument();
			FileStream stream = new FileStream(statusFile, FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
			
			//Load the status
			try
			{
				statusDocument.Load(stream);
				stream.Close();
			}
			catch(Exception ex)
			{
				Log.TraceEvent(TraceEventType.Error, 1, "Error Loading Status file " + statusFile + ": " + ex.Message);
				return;
			}
			
			//Get the document element
			XmlElement root = statusDocument.DocumentElement;

			//Insert the element if necessary
			XmlNode settingNode = root.SelectSingleNode(name);
			if(settingNode != null)
			{			
				settingNode.InnerText = value;				
			}
			else
			{
				settingNode = statusDocument.CreateElement(name);
				// New settings are prepended, so the most recently added setting appears first
				// under the root.
				root.PrependChild(settingNode);
				settingNode.AppendChild(statusDocument.CreateTextNode(value));				
			}
			Log.TraceEvent(TraceEventType.Information, 1, "Updating " + name + " " + value);
			stream = new FileStream(statusFile, FileMode.Create,FileAccess.Write,FileShare.ReadWrite);
			statusDocument.Save(stream);
			stream.Close();
		}
		
		//Loads up the options from the publishing.dat file
		public void load()
		{
			XmlNode node;
			
			//Load the publishing.dat
			try
			{
				FileStream stream = new FileStream(publishingFile, FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
				publishingDocument.Load(stream);
				stream.Close();
			}
			catch(Exception ex)
			{
				Log.TraceEvent(TraceEventType.Error, 1, "Error Loading Publishing rules file " + publishingFile + ": " + ex.Message);
				// When the load fails, the earlier Registrations and option values stay as they
				// were.
				return;
			}
				
			//Reset all the values, in the event that one of them is not in the file...
			Registrations.Clear();
			
			XmlElement root = publishingDocument.DocumentElement;
			XmlNode jobFolders = root.SelectSingleNode("job_folders");
			if(jobFolders == null) 
			{
				jobFolders = publishingDocument.CreateElement("job_folders");		
				// The job_folders element added here lives only in memory. It reaches disk only if
				// AddRegisteredKey later saves the same document.
				root.AppendChild(jobFolders);
			}
			
			//Iterate through all the folder objects...
			foreach(XmlNode folderNode in jobFolders.ChildNodes)
			{
				// Every child node becomes an entry, including comments or whitespace nodes if the
				// parser keeps them.
				Registrations.Add(new Models.RegistrationEntry(publishingDocument, folderNode));
			}

			//How often to publish gateway files
			node = publishingDocument.SelectSingleNode("publish_gateway_files_how_often_in_hours");
			if(node !=null)
			{
				// This hours value is stored in TrialDays. Convert.ToUInt16 throws on bad text,
				// and because this code runs from the constructor, the exception reaches whoever
				// constructs the object.
				TrialDays = Convert.ToUInt16(node.InnerText);				
			}

			//Number of files to publish at a time
			node = publishingDocument.SelectSingleNode("max_published_files_per_run");
			if(node !=null)
			{
				MaxFilesPerRun = Convert.ToUInt16(node.InnerText);
			}

			//Email publishing address
			node = publishingDocument.SelectSingleNode("email_publishing_address");
			if(node != null)
			{
				// These fields are filled from differently named elements: the publishing address
				// goes to ProductKey, the notice address to CustomerName, and the server to
				// CustomerEmail.
				ProductKey = node.InnerText;
			}
			
			//Email notice address
			node = publishingDocument.SelectSingleNode("email_notice_address");
			if(node != null)
			{
				CustomerName = node.InnerText;
			}

			//Email server
			node = publishingDocument.SelectSingleNode("email_server");
			if(node != null)
			{
				CustomerEmail = node.InnerText;
			}

			//Auto pub new files on the start?
			node = publishingDocument.SelectSingleNode("auto_pub_new_files_during_startup");
			if(node != null)
			{
				// A value of 0 means wait for new files, and 1 means process new files at startup.
				RunCount = Convert.ToUInt16(node.InnerText);
			}
		}	

	} //End of class	
}
