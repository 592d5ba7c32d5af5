/*
 * Wraps the native Filechck.dll licensing library through P/Invoke and turns each integer result
 * into a two-slot string array. Slot 0 is always "SUCCESS" or "FAIL", and slot 1 holds a message,
 * a remaining count, an ID or a raw numeric code. CheckAuthorization runs a handshake first: it
 * calls ValidateDLL with offset arithmetic and goes on to CheckLicense only if the result matches.
 * It then decodes the license result together with the license-state value written back through
 * the same ref argument. The activation, deactivation and installation-ID methods are thin
 * wrappers that report 0 as success and pass any other code back as text.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace CopyProtection
{
	/// <summary>
	/// Static-only wrapper: the private constructor stops callers from creating instances, so every
	/// entry point is a public static method that returns a fresh string[2].
	/// </summary>
	public class Authorizer
	{

		#region DLL Return Values
		/// <summary>
		/// Two separate code sets share this region. Values 0, 10000 and the negatives are compared
		/// against the function result rc. Values 0 through 13 further down are compared against
		/// sKey after CheckLicense. That is why CPROT_OK and CPROT_NEVER_AUTHORIZED can both be 0
		/// without clashing.
		/// </summary>
		private const int CPROT_OK = 0;
		private const int CPROT_PRODUCT_AUTHORIZED = 10000;
		private const int CPROT_MISSING_PARM = -1;
		private const int CPROT_BAD_PARM = -2;
		private const int CPROT_BAD_UNLOCK_CODE = -3;
		private const int CPROT_PRODUCT_NOT_AUTHORIZED = -4;
		private const int CPROT_DEMO_EXPIRED = -5;
		private const int CPROT_EVAL_USES_EXPIRED = -6;
		private const int CPROT_LEASE_EXPIRED = -7;
		private const int CPROT_USES_EXHAUSED = -8;
		private const int CPROT_OPEN_DRIVE_FAILURE = -9;
		private const int CPROT_CANNOT_FIND_HARD_DRIVE = -10;
		private const int CPROT_SERVICE_INSTALL_FAILED= -11;
		private const int CPROT_SERVICE_FAILURE = -12;
		private const int CPROT_HARDDRIVE_READ_FAILURE = -13;
		private const int CPROT_HARDDRIVE_WRITE_FAILURE = -14;
		private const int CPROT_NO_ROOM_FOR_ENTRY = -15;
		private const int CPROT_FIND_ENTRY_FAILURE = -16;
		private const int CPROT_INTERNET_DLL_NOT_PRESENT = -17;
		private const int CPROT_CANNOT_LOAD_INTERNET_DLL = -18;
		private const int CPROT_ERROR_GETTING_UNLOCKING_CODE = -19;
		private const int CPROT_INVALID_LICENSE_NUMBER = -20;
		private const int CPROT_INVALID_INSTALLATION_ID = -21;
		private const int CPROT_WRONG_LICENSE_NUMBER = -22;
		private const int CPROT_LICENSE_NUMBER_ALREADY_USED = -23;
		private const int CPROT_CANNOT_ACCESS_WEB_SITE = -24;
		private const int CPROT_CONCURRENT_USERS_EXCEEDED = -25;
		private const int CPROT_UNABLE_TO_READ_FROM_MEDIA = -26;
		private const int CPROT_UNABLE_TO_WRITE_TO_MEDIA = -27;
		private const int CPROT_INVALID_MEDIA_DATA = -28;
		private const int CPROT_LICENSE_ALREADY_INSTALLED = -29;
		private const int CPROT_UNKNOWN_ERROR = -30;
		private const int CPROT_INAPPROPRIATE_FUNCTION_CALL = -31;
		private const int CPROT_LICENSE_ALREADY_RETURNED = -32;
		private const int CPROT_DLL_NOT_CUSTOMIZED = -33;
		private const int CPROT_UNDEFINED_LICENSE_CONDITION = -34;
		private const int CPROT_SUBTRACTION_AMOUNT_GREATER_THAN_USES = -35;
		private const int CPROT_USER_IS_CHANGING_DATE = -36;
		private const int CPROT_NO_DRIVE_PRESENT = -37;
		private const int CPROT_NOT_INITIALIZED = -38;
		private const int CPROT_DLLNT_MISSING = -39;
		private const int CPROT_DLL9X_MISSING = -40;
		private const int CPROT_ASTDLL_MISSING = -53;
		private const int CPROT_ASTDLL_VERSION_NOT_CURRENT = -54;
		private const int CPROT_WRITE_DOES_NOT_VERIFY = -55;
		private const int CPROT_UNABLE_VERIFY_WRITE = -56;
		private const int CPROT_FUNCTION_NOT_ALLOWED = -59;
		private const int CPROT_SERVICE_MISSING = -63;
		private const int CPROT_ERROR_GETTING_DISK_SPECIFICATRIONS = -64;
		private const int CPROT_SERVICE_VERSION_NOT_CURRENT = -65;
		private const int CPROT_CANNOT_CONNECT_TO_INTERNET = -68;
		private const int CPROT_VMWARE_ENVIRONMENT = -71;
		private const int CPROT_VPC_ENVIRONMENT = -72;
		private const int CPROT_LICENSE_READ_FAILURE = -80;
		private const int CPROT_LICENSE_WRITE_FAILURE = -81;
		/// <summary>
		/// License-state codes, matched against sKey as read back after CheckLicense, never against
		/// rc.
		/// </summary>
		private const int CPROT_NEVER_AUTHORIZED = 0;
		private const int CPROT_NOT_AUTHORIZED = 1;
		private const int CPROT_UNLIMITED_USAGE = 2;
		private const int CPROT_LEASE_PERIOD_LIMITED = 3;
		private const int CPROT_AUTHORIZED_USES_LIMITED = 4;
		private const int CPROT_DEMO_DAYS_LIMITED = 5;
		private const int CPROT_DEMO_USES_LIMITED = 6;
		private const int CPROT_DEMO_USES_DAYS_LIMITED = 7;
		private const int CPROT_LIMITED_NETWORK_LICENSES = 8;
		private const int CPROT_DEMO_DAYS_EXPIRED = 9;
		private const int CPROT_DEMO_USES_EXPIRED = 10;
		private const int CPROT_LEASE_PERIOD_EXPIRED = 11;
		private const int CPROT_AUTHORIZED_USES_EXPIRED = 12;
		private const int CPROT_LEASE_USES_LIMITED = 13;
		/// <summary>
		/// The only two values ever written to slot 0 of a returned array.
		/// </summary>
		private const string CPROT_RETURN_TRUE = "SUCCESS";
		private const string CPROT_RETURN_FALSE = "FAIL";

		#endregion

		#region DLL Function Calls
		/// <summary>
		/// A ref long is marshalled as a pointer to a 64-bit value. CheckAuthorization passes a
		/// random key in and then reads the same variable back as the license state.
		/// </summary>
		[DllImport ("Filechck.dll")]
		private static extern int CheckLicense (ref long parmValue);

		/// <summary>
		/// All three arguments go by reference. CheckAuthorization adjusts the returned int by a
		/// locally computed offset before it accepts the result.
		/// </summary>
		[DllImport ("Filechck.dll")]
		private static extern int ValidateDLL(ref long customerNumber, ref long productNumber, ref long parmValue);

		/// <summary>
		/// UnmanagedType.LPStr marshals each string as a null-terminated ANSI buffer, so characters
		/// outside the current ANSI code page will not survive the trip.
		/// </summary>
		[DllImport ("Filechck.dll", CharSet=CharSet.Ansi)]
		private static extern int InternetActivate([MarshalAs (UnmanagedType.LPStr)]string szLicense, [MarshalAs (UnmanagedType.LPStr)]string szpProxyPort, int PortNumber);

		[DllImport ("Filechck.dll", CharSet=CharSet.Ansi)]
		private static extern int InstallLicense([MarshalAs (UnmanagedType.LPStr)]string szUnlockCode);

		[DllImport ("Filechck.dll", CharSet=CharSet.Ansi)]
		private static extern int ReturnLicense([MarshalAs (UnmanagedType.LPStr)]string szLicense, [MarshalAs (UnmanagedType.LPStr)]string szpProxyPort, int PortNumber);

		/// <summary>
		/// The StringBuilder acts as an output buffer whose capacity is set by the caller (30 in
		/// GetInstallID).
		/// </summary>
		[DllImport ("Filechck.dll", CharSet=CharSet.Ansi)]
		private static extern int DisplayInstallationID(StringBuilder buffer);

		[DllImport ("Filechck.dll", CharSet=CharSet.Ansi)]
		private static extern int GetComputerID([MarshalAs (UnmanagedType.LPStr)]string szComputerID);

		#endregion

		// Constructor
		private Authorizer ()
		{
		}

		/// <summary>
		/// Parses the response from checking the license on the client machine
		/// </summary>
		/// <returns> An array with the License Authorized (SUCCESS or FAIL) or the appropriate failure message</returns>
		public static string[] CheckAuthorization()
		{

			// sKey does two jobs. It is the random key sent into each native call, and after
			// CheckLicense it holds the license-state code that the decoding chain below tests.
			long sKey = 0;
			// iLocalValue is the offset expected in the native result for the current sKey. It is
			// subtracted from rc before any comparison.
			int iLocalValue = 0;
			int rc;

			// Slot 0 gets CPROT_RETURN_TRUE or CPROT_RETURN_FALSE; slot 1 gets a message, a count
			// or an empty string.
			string[] sReturnCodes = new string[2];

			//customer constants from IP Lock
			long CustomerNumber = 2208;
			long ProductNumber = 45808;
			long ZeroTest = 21;
			long Multiplier = 503;
			long AddNumber = 485;


			// ZeroTest is fixed at 21, so the nonzero branch is the one taken here and in the
			// later ZeroTest checks.
			if (ZeroTest == 0)
				sKey = 50;
			else
			{
				DateTime dtValue1 = DateTime.Now;
				// Seeding Random from the truncated tick count gives a different key on most
				// calls. Next(1,500) returns a value from 1 to 499.
				Random r = new Random((int) dtValue1.Ticks);
				sKey = (int) r.Next(1,500);
				// Offset formula, for example with sKey = 10: 10 × 503 = 5030, 5030 mod 485 = 180,
				// and 21 + 180 gives iLocalValue = 201.
				iLocalValue = (int) (ZeroTest + ((sKey * Multiplier) % AddNumber));
			}

			// Both numbers are nonzero constants, so the ValidateDLL handshake always runs before
			// CheckLicense.
			if ( (CustomerNumber != 0) && (ProductNumber != 0) )
			{
				if (ZeroTest == 0)
				{
					sKey = 50;
					iLocalValue = 0;
				}
				else
				{
					// A fresh key and offset are computed right before the call, so the value
					// subtracted afterward belongs to the key that was actually sent.
					DateTime dtValue1 = DateTime.Now;
					Random r = new Random((int) dtValue1.Ticks);
					sKey = (int) r.Next(1,500);
					iLocalValue = (int) (ZeroTest + ((sKey * Multiplier) % AddNumber));
				}

				try
				{
					// DllNotFoundException is caught separately so a missing library yields a
					// specific message. Any other exception from the call is reported with its
					// text in slot 1.
					rc = ValidateDLL(ref CustomerNumber, ref ProductNumber, ref sKey);
				}
				catch (System.DllNotFoundException)
				{
					sReturnCodes[0] = CPROT_RETURN_FALSE;
					sReturnCodes[1] = "Authorization component not found";
					return sReturnCodes;
				}
				catch (Exception ex)
				{
					sReturnCodes[0] = CPROT_RETURN_FALSE;
					sReturnCodes[1] = "Unknown error [" + ex.Message +"]";
					return sReturnCodes;
				}

				// After the offset is removed, only an exact result of 1 is accepted. For the sKey
				// = 10 example, the raw result must be 202; anything else returns FAIL with the
				// different-product message.
				rc -= iLocalValue;

				if (rc != 1)
				{
					sReturnCodes[0] = CPROT_RETURN_FALSE;
					sReturnCodes[1] = "One of the support DLLs in this folder is for a different product. Run setup again";
					return sReturnCodes;
				}
			}

			if (ZeroTest != 0)
			{
				// A new key from 50 to 499 is used for CheckLicense. For example, sKey = 100 gives
				// 50300 mod 485 = 345, so iLocalValue = 366.
				sKey = (int) new Random((int)DateTime.Now.Ticks).Next(50,500);
				iLocalValue = (int) (ZeroTest + ((sKey * Multiplier) % AddNumber));
			}
			else
			{
				sKey = 50;
				iLocalValue = 0;
			}

			try
			{
				// After this call, sKey is read as one of the CPROT license-state codes (0–13),
				// not as the random key that was passed in.
				rc = CheckLicense(ref sKey);
			}
			catch (System.DllNotFoundException)
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Authorization component not found";
				return sReturnCodes;
			}
			catch (Exception ex)
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Unknown error [" + ex.Message +"]";
				return sReturnCodes;
			}

			// The offset is removed here, so a raw result of 10366 for the sKey = 100 example
			// becomes 10000 (CPROT_PRODUCT_AUTHORIZED) in the checks below.
			if (ZeroTest != 0)
				rc -= iLocalValue;

			// These two codes are tested before any state checks, so they return their message
			// whatever sKey holds.
			if (rc == -39)
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "DLLNT.dll is missing";
				return sReturnCodes;
			}
			else if (rc == -40)
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "DLL9X.dll is missing";
				return sReturnCodes;
			}

			//FIXED/SITE
			if ( (rc == CPROT_PRODUCT_AUTHORIZED) && ((sKey == CPROT_UNLIMITED_USAGE) || (sKey == CPROT_LEASE_USES_LIMITED)) )
			{
				sReturnCodes[0] = CPROT_RETURN_TRUE;
				sReturnCodes[1] = "";
				return sReturnCodes;
			}

			//Time/Fixed
			if ( (rc == CPROT_PRODUCT_AUTHORIZED) && ((sKey == CPROT_LEASE_PERIOD_LIMITED) ||
				(sKey == CPROT_AUTHORIZED_USES_LIMITED)) )
			{
				sReturnCodes[0] = CPROT_RETURN_TRUE;
				sReturnCodes[1] = "";
				return sReturnCodes;
			}

			if ( (rc == CPROT_PRODUCT_AUTHORIZED) && ( sKey == CPROT_LIMITED_NETWORK_LICENSES) )
			{
				sReturnCodes[0] = CPROT_RETURN_TRUE;
				sReturnCodes[1] = "";
				return sReturnCodes;
			}

			//Evaluation periods
			if ( ((rc >= 0) && (rc <= 100)) && (sKey == CPROT_DEMO_DAYS_LIMITED))
			{
				sReturnCodes[0] = CPROT_RETURN_TRUE;
				rc = rc+1;
				sReturnCodes[1] = rc.ToString();
				return sReturnCodes;
			}

			// For use-limited evaluations, rc = 0 gets the last-trial message, and any other value
			// from 1 to 100 is quoted as trials left.
			if ( ((rc >= 0) && (rc <= 100)) && (sKey == CPROT_DEMO_USES_LIMITED))
			{
				if (rc == 0)
				{
					sReturnCodes[0] = CPROT_RETURN_TRUE;
					sReturnCodes[1] = "This program is running in Evaluation mode. This is your last evaluation trial";
				}
				else
				{
					sReturnCodes[0] = CPROT_RETURN_TRUE;
					sReturnCodes[1] = "This program is running in Evaluation mode. You have " + rc.ToString() + " evaluation trials left";
				}
				return sReturnCodes;
			}

			// The same pattern applies to the combined uses-and-days state: 0 means the last day,
			// 1–100 is quoted as days left.
			if ( ((rc >= 0) && (rc <= 100)) && (sKey == CPROT_DEMO_USES_DAYS_LIMITED))
			{
				if (rc == 0)
				{
					sReturnCodes[0] = CPROT_RETURN_TRUE;
					sReturnCodes[1] = "This program is running in Evaluation mode. This is your last day of evaluation";
				}
				else
				{
					sReturnCodes[0] = CPROT_RETURN_TRUE;
					sReturnCodes[1] = "This program is running in Evaluation mode. You have " + rc.ToString() + " evaluation days left";
				}
				return sReturnCodes;
			}

			// A negative rc with the combined evaluation state is a failure. -7 picks the
			// "evaluations are over" text, and every other negative picks the expired-period text.
			if ( (rc < 0) && (sKey == CPROT_DEMO_USES_DAYS_LIMITED))
			{
				if (rc == -7)
				{
					sReturnCodes[0] = CPROT_RETURN_FALSE;
					sReturnCodes[1] = "Your evaluations are over";
				}
				else
				{
					sReturnCodes[0] = CPROT_RETURN_FALSE;
					sReturnCodes[1] = "The evaluation period has expired";
				}
				return sReturnCodes;
			}

			// A lease state with rc from 0 to 48 still returns TRUE but adds a warning. rc = 0
			// means the last day, and for example rc = 5 says 5 days left.
			if ( ((rc >= 0) && (rc <= 48)) && ((sKey == CPROT_LEASE_PERIOD_LIMITED) || (sKey == CPROT_LEASE_USES_LIMITED)))
			{
				if (rc == 0)
				{
					sReturnCodes[0] = CPROT_RETURN_TRUE;
					sReturnCodes[1] = "This is the last day of your license period";
				}
				else
				{
					sReturnCodes[0] = CPROT_RETURN_TRUE;
					sReturnCodes[1] = "This program's licence period is about to expire. You have " + rc.ToString() + " days left in this license period";
				}
				return sReturnCodes;
			}

			//Failures
			if ( (rc == CPROT_PRODUCT_NOT_AUTHORIZED) && (sKey == CPROT_NOT_AUTHORIZED) )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "This program must be unlocked to use.";
				return sReturnCodes;
			}

			if ( (rc == CPROT_DEMO_EXPIRED) && (sKey == CPROT_DEMO_DAYS_EXPIRED) )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "The evaluation period has expired";
				return sReturnCodes;
			}

			if ( (rc == CPROT_EVAL_USES_EXPIRED) && (sKey == CPROT_DEMO_USES_EXPIRED) )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "There are no more evaluation uses";
				return sReturnCodes;
			}

			if ( (rc == CPROT_LEASE_EXPIRED) && (sKey == CPROT_LEASE_PERIOD_EXPIRED) )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "The lease period has expired";
				return sReturnCodes;
			}

			if ( (rc == CPROT_USES_EXHAUSED) && (sKey == CPROT_AUTHORIZED_USES_EXPIRED) )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "All uses have been exhausted";
				return sReturnCodes;
			}

			// From here down, the checks look at rc alone, so these messages appear whatever
			// license state sKey reports.
			if ( rc == CPROT_SERVICE_INSTALL_FAILED )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Unable to install Windows Service";
				return sReturnCodes;
			}

			if ( rc == CPROT_SERVICE_FAILURE )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Windows Service failure";
				return sReturnCodes;
			}

			if ( rc == CPROT_HARDDRIVE_READ_FAILURE )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Unable to read from hard drive";
				return sReturnCodes;
			}

			if ( rc == CPROT_HARDDRIVE_WRITE_FAILURE )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Unable to write to hard drive";
				return sReturnCodes;
			}

			if ( rc == CPROT_NO_ROOM_FOR_ENTRY )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "License access failure 1";
				return sReturnCodes;
			}

			if ( rc == CPROT_FIND_ENTRY_FAILURE )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "License access failure 2";
				return sReturnCodes;
			}

			if ( rc == CPROT_CONCURRENT_USERS_EXCEEDED )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Maximum number of cuncurrent users exceeded";
				return sReturnCodes;
			}

			if ( rc == CPROT_UNABLE_TO_READ_FROM_MEDIA )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Unable to read USB Key";
				return sReturnCodes;
			}

			if ( rc == CPROT_UNABLE_TO_WRITE_TO_MEDIA )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Unable to write to USB Key";
				return sReturnCodes;
			}

			if ( rc == CPROT_DLL_NOT_CUSTOMIZED )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Publisher supplied non-customized DLL";
				return sReturnCodes;
			}

			if ( rc ==  CPROT_UNDEFINED_LICENSE_CONDITION )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "License state undefined - reinstall authorization";
				return sReturnCodes;
			}

			if ( rc == CPROT_USER_IS_CHANGING_DATE )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Securtiy bypass attempted - product must be reauthorized";
				return sReturnCodes;
			}

			if ( rc == CPROT_DLLNT_MISSING )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "DLLNT.dll is missing";
				return sReturnCodes;
			}

			if ( rc == CPROT_ASTDLL_MISSING )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "File astdll.dll is missing";
				return sReturnCodes;
			}

			if ( rc == CPROT_ASTDLL_VERSION_NOT_CURRENT )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "File astdll.dll is not current";
				return sReturnCodes;
			}

			if ( rc == CPROT_WRITE_DOES_NOT_VERIFY )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Media is bad or computer is not writing correctly";
				return sReturnCodes;
			}

			if ( rc == CPROT_UNABLE_VERIFY_WRITE )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Media defective or computer not reading correctly";
				return sReturnCodes;
			}

			if ( rc == CPROT_SERVICE_MISSING )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = " File astsrv.exe is missing";
				return sReturnCodes;
			}

			// This code is reported with the text about dllnt.dll not being current, even though
			// the constant is named after disk specifications.
			if ( rc == CPROT_ERROR_GETTING_DISK_SPECIFICATRIONS )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "File dllnt.dll is not current version.";
				return sReturnCodes;
			}

			if ( rc == CPROT_SERVICE_VERSION_NOT_CURRENT )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "File astsrv.exe is not current version";
				return sReturnCodes;
			}

			if ( rc == CPROT_VMWARE_ENVIRONMENT )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "This product will not work in a VMWare environment";
				return sReturnCodes;
			}

			if ( rc == CPROT_VPC_ENVIRONMENT )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "This product will not work in a Virtual PC environment";
				return sReturnCodes;
			}

			if ( rc == CPROT_LICENSE_READ_FAILURE )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = " Error reading license data";
				return sReturnCodes;
			}

			if ( rc == CPROT_LICENSE_WRITE_FAILURE )
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Error writing license data";
				return sReturnCodes;
			}

			// Any rc not matched above and not equal to 10000 ends here. That includes the -4 to
			// -8 codes when they come with an unexpected state.
			if ( rc != CPROT_PRODUCT_AUTHORIZED)
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Unknown error";
				return sReturnCodes;
			}

			//if we're here then the license is just fine and dandy
			sReturnCodes[0] = CPROT_RETURN_TRUE;
			// Only reachable with rc equal to 10000 and a state not covered by the earlier
			// authorized checks, and this is reported as success.
			sReturnCodes[1] = "";
			return sReturnCodes;

		}//end check authorization

	
		/// <summary>
		/// Activates the product over the internet
		/// </summary>
		/// <param name="sLicense">The baseKey or one of the raw keys</param>
		/// <param name="sProxyPort">The name of the proxy server</param>
		/// <param name="PortNumber">The port the proxy server is listening on</param>
		/// <returns>Success or the appropriate failure</returns>		
		public static string[] ActivateOnline(string sLicense, string sProxyPort, int PortNumber)
		{
			// rc is assigned only inside the try block; every catch returns, so rc is always set
			// by the time it is tested.
			int rc;
			string[] sReturnCodes = new string[2];
			
			try
			{
				// The proxy name and port are passed through unchanged; the native call decides
				// how an empty proxy is treated.
				rc = InternetActivate(sLicense, sProxyPort, PortNumber);
			}
			catch (System.DllNotFoundException)
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Authorization component not found";
				return sReturnCodes;
			}
			catch (Exception ex)
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Unknown error [" + ex.Message +"]";
				return sReturnCodes;
			}

			// These defaults are overwritten by the if/else below in both branches.
			sReturnCodes[0] = CPROT_RETURN_TRUE;
			sReturnCodes[1] = "";
		
			if (rc == 0)
			{
				sReturnCodes[0] = CPROT_RETURN_TRUE;
				sReturnCodes[1] = "";
			}
			else
			{
				// Failures are not translated: the raw native code goes back as text, for example
				// "-22", and callers must interpret it themselves.
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = rc.ToString();
			}
			
			return sReturnCodes;
			
		}//end single activation

		/// <summary>
		/// When activated offline, this method adds the unlock code to the system
		/// </summary>
		/// <param name="sUnlockCode">The unlock code</param>
		/// <returns>Success or the appropriate failure</returns>		
		public static string[] ActivateLocally(string sUnlockCode)
		{
			int rc;
			string[] sReturnCodes = new string[2];

			try
			{
				// The unlock code is marshalled as an ANSI string, and the result is handled the
				// same way as in ActivateOnline.
				rc = InstallLicense(sUnlockCode);
			}
			catch (System.DllNotFoundException)
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Authorization component not found";
				return sReturnCodes;
			}
			catch (Exception ex)
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Unknown error [" + ex.Message +"]";
				return sReturnCodes;
			}

			// These defaults are always replaced by the rc test below.
			sReturnCodes[0] = CPROT_RETURN_TRUE;
			sReturnCodes[1] = "";
		
			if (rc == 0)
			{
				sReturnCodes[0] = CPROT_RETURN_TRUE;
				sReturnCodes[1] = "";
			}
			else
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = rc.ToString();
			}
			
			return sReturnCodes;

		}

		/// <summary>
		/// Deactivates the product
		/// </summary>
		/// <param name="sLicense">The base key or one of the raw keys</param>
		/// <param name="sProxyPort">The proxy server name</param>
		/// <param name="PortNumber">The port the proxy server is listening on</param>
		/// <returns>Success or the appropriate failure</returns>		
		public static string[] DeActivate(string sLicense, string sProxyPort, int PortNumber)
		{
			int rc;
			string[] sReturnCodes = new string[2];
			
			try
			{
				// The same argument pattern as ActivateOnline, but it releases the license rather
				// than installing it.
				rc = ReturnLicense(sLicense, sProxyPort, PortNumber);
			}
			catch (System.DllNotFoundException)
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Authorization component not found";
				return sReturnCodes;
			}
			catch (Exception ex)
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Unknown error [" + ex.Message +"]";
				return sReturnCodes;
			}

			// 0 means the license was returned; any other value goes back as its numeric text in
			// slot 1.
			if (rc == 0)
			{
				sReturnCodes[0] = CPROT_RETURN_TRUE;
				sReturnCodes[1] = "";
			}
			else
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = rc.ToString();
			}
			
			return sReturnCodes;
			
		}//end deactivate


		/// <summary>
		/// This method returns the hardware fingerprint of the machine, or Installation ID
		/// </summary>
		/// <returns> CPROT_RETURN_TRUE with the InstallationID in the second slot of an array, or CPROT_RETURN_FALSE with the failure in the second slot of the array</returns>
		public static string[] GetInstallID()
		{
			int rtnVal;
			string[] sReturnCodes = new string[2];
			// A capacity of 30 sets the buffer size the native call writes the ID into.
			StringBuilder InstallID = new StringBuilder(30);
			
			try
			{
				rtnVal = DisplayInstallationID(InstallID);
			}
			catch (System.DllNotFoundException)
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Authorization component not found";
				return sReturnCodes;
			}
			catch (Exception ex)
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Unknown error [" + ex.Message +"]";
				return sReturnCodes;
			}
			
			// Only a zero return copies the buffer into slot 1. Otherwise slot 1 holds "Error "
			// followed by the code, for example "Error -9".
			if (rtnVal == 0)
			{
				sReturnCodes[0] = CPROT_RETURN_TRUE;
				sReturnCodes[1] = InstallID.ToString();
			}
			else
			{
				sReturnCodes[0] = CPROT_RETURN_FALSE;
				sReturnCodes[1] = "Error " + rtnVal.ToString();
			}
			
			return sReturnCodes;
		}
	
	}//end class
}//end namespace
