/*
 * Wraps a native licensing library through P/Invoke and turns its integer results into either a
 * bool or a two-string message. Authorized makes two native calls in order: a library validation,
 * then a license check. Each call is given a randomized value, and an offset derived from that
 * value is subtracted from the result before it is interpreted. The activation, deactivation and
 * installation-ID methods each make one native call and catch both a missing library and any other
 * exception. They return an array with a heading in [0] and the detail or error code in [1]. Every
 * member is static and the constructor is private.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.ServiceProcess;

namespace NortaRio
{
    public class Authorizer2
    {
        /// <summary>
        /// All entry points live in one native DLL. A missing DLL surfaces as DllNotFoundException
        /// on the first call, and each public method catches it.
        /// </summary>
        [DllImport("Filechck.dll", CharSet = CharSet.Auto)]
        static extern int CheckLicense(ref Int64 ticks);
        [DllImport("Filechck.dll", CharSet = CharSet.Auto)]
        static extern int ValidateDLL(ref Int64 chkstr, ref Int64 tkstr, ref Int64 d);
        [DllImport("Filechck.dll", CharSet = CharSet.Ansi)]
        static extern int InternetActivate([MarshalAs(UnmanagedType.LPStr)] string unlock, [MarshalAs(UnmanagedType.LPStr)] string sProxy, int iPortNo);
        [DllImport("Filechck.dll", CharSet = CharSet.Ansi)]
        static extern int InstallLicense([MarshalAs(UnmanagedType.LPStr)] string unlock);
        [DllImport("Filechck.dll", CharSet = CharSet.Ansi)]
        static extern int ReturnLicense([MarshalAs(UnmanagedType.LPStr)] string unlock, [MarshalAs(UnmanagedType.LPStr)] string sProxy, int iPortNo);
        [DllImport("Filechck.dll", CharSet = CharSet.Ansi)]
        static extern int DisplayInstallationID(StringBuilder instid);
        [DllImport("Filechck.dll", CharSet = CharSet.Ansi)]
        static extern int GetComputerID([MarshalAs(UnmanagedType.LPStr)] string computerName);
        /// <summary>
        /// Native return codes. Authorized compares against UNLOCKED, ERR_ERROR_AUTOLOCKOUT and
        /// ERR_APACHE_SWITCH, while the activation and deactivation methods compare against
        /// SUCCESS.
        /// </summary>
        static private int SUCCESS = 0;
        static  private int UNLOCKED = 10000;
        static private int ERR_NOT_INSTALLED = (-1);
        static private int ERR_NOT_LICENSED = (-2);
        static private int ERR_INFRINGEMENT = (-3);
        static private int ERR_NO_NET_LICENSE = (-4);
        static private int ERR_INVALID_LICENSE = (-5);
        static private int ERR_INVALID_UNLOCK = (-6);
        static private int ERR_EXPIRED_LICENSE = (-7);
        static private int ERR_INTERNET_ERROR = (-8);
        static private int ERR_FAILED_REGISTRATION = (-9);
        static private int ERR_MAX_RETRIES_EXCEEDED = (-10);
        static private int ERR_NO_FLOATING_LICENSE = (-11);
        static private int ERR_NO_PORT_ID = (-12);
        static private int ERR_INVALID_INSTALLATION_ID = (-13);
        static private int ERR_PRODUCT_NOT_AUTHORIZED = (-14);
        static private int ERR_NO_MACHINE_ID = (-15);
        static private int ERR_NO_USER_ID = (-16);
        static private int ERR_FAILED_CHALLENGE = (-17);
        static private int ERR_VALIDATION_KEY_FAILED = (-18);
        static private int ERR_NO_LICENSE_RECORD = (-19);
        static private int ERR_INSTALL_ALREADY_USED = (-20);
        static private int ERR_INTERNAL_ERROR = (-21);
        static private int ERR_COMPUTER_COUNT_EXCEEDED = (-22);
        static private int ERR_LICENSE_LIMIT_EXCEEDED = (-23);
        static private int ERR_INVALID_PORT = (-24);
        static private int ERR_LICENSE_CHECKOUT_ERROR = (-25);
        static private int ERR_SYSTEM_TIME = (-26);
        static private int ERR_NOT_BETA_LICENSE = (-27);
        static private int ERR_KEY_PUBLIC = (-28);
        static private int ERR_KEY_PRIVATE = (-29);
        static private int ERR_UNLOCK_LENGTH = (-30);
        static private int ERR_SERIAL_DECODE = (-31);
        static private int ERR_INVALID_REQ_UNLOCK_COUNT = (-32);
        static private int ERR_INVALID_SESSION_ID = (-33);
        static private int ERR_UNPRIV_ACCESS = (-34);
        static private int ERR_NO_DATABASE_LOCKS = (-35);
        static private int ERR_DATABASE_INTEGRITY = (-36);
        static private int ERR_BAD_DATABASE_UPGRADE = (-37);
        static private int ERR_FEATURE_CODE_LOCKED = (-38);
        static private int ERR_ERROR_AUTOLOCKOUT = (-39);
        static private int ERR_APACHE_SWITCH = (-40);
        static private int ERR_SCAN_DATABASE = (-53);
        static private int ERR_CANNOT_OPEN_DATABASE = (-54);
        static private int ERR_DRIVER = (-55);
        static private int ERR_FEATURE_LIST_CLOSED = (-56);
        static private int ERR_NETWORK_NO_CONNECTION = (-59);
        static private int ERR_NOT_INITIALIZED = (-63);
        static private int ERR_OBSOLETE = (-64);
        static private int ERR_NETWORK_WRITE_TIMEOUT = (-65);
        static private int ERR_FILE_CHECKSUM = (-68);
        static private int ERR_NO_FILE_FOUND = (-71);
        static private int ERR_NO_DATABASE_ACCESS = (-72);
        static private int ERR_INCOMPATABLE_DATABASE = (-80);
        static private int ERR_MAX_LIMIT_EXCEEDED = (-81);

        /// <summary>
        /// Supply and alarm status codes numbered 0 to 13.
        /// </summary>
        static private int IS_BLACK_LOW = 0;
        static private  int IS_CYAN_LOW  = 1;
        static private  int IS_MAGENTA_LOW  = 2;
        static private  int IS_YELLOW_LOW  = 3;
        static private   int IS_ALARM_TRAP_CLOSED  = 4;
        static private   int IS_ALARM_LOW_PAPER  = 5;
        static private   int IS_ALARM_NO_PAPER  = 6;
        static private   int IS_ALARM_TONER_LOW  = 7;
        static private   int IS_ALARM_DOOROPEN  = 8;
        static private   int IS_ALARM_JAMMED  = 9;
        static private   int IS_ALARM_OFFLINE  = 10;
        static private   int IS_ALARM_SERVICEREQ  = 11;
        static private    int IS_ALARM_INPUTTRAYMISSING  = 12;
        static private   int IS_ALARM_OUTPUTTRAYFULL  = 13;
        /// <summary>
        /// ActivateOnline puts INTERNAL_FAIL in message[0] when the library is missing.
        /// </summary>
        static private  String INTERNAL_SUCCESS = "SUCCESS";
        static private  String INTERNAL_FAIL = "FAIL";

        /// <summary>
        /// Private so the class is used only through its static methods.
        /// </summary>
        private Authorizer2()
        {
        }

        /// <summary>
        /// Returns true only when the offset-adjusted CheckLicense result and the ticks value that
        /// comes back by reference match one of the accepted pairs below. Any exception from either
        /// native call, or a ValidateDLL result other than 1 after adjustment, gives false.
        /// </summary>
        public static bool Authorized()
        {
            Int64 ticks = 0;
            int ret_val = 0;
            // All three values are nonzero, so the validation block runs and each step takes the
            // randomized branch.
            Int64 Chk_Sum = 2208;
            Int64 Inst_Sum = 45808;
            Int64 Hash_Seed = 21;
            int offset = 0;
            if (Hash_Seed != 0)
            {
                DateTime dt = DateTime.Now;
                // The cast keeps only the low 32 bits of DateTime.Ticks as the seed, and Next(1,
                // 500) yields a value from 1 to 499.
                ticks = new System.Random((int)dt.Ticks).Next(1, 500);
                // Multiplication and % bind before +, so offset is 21 + (ticks*503 mod 485). For
                // example, ticks = 1 gives 21 + 18 = 39, and ticks = 2 gives 21 + 36 = 57.
                offset = (int)(Hash_Seed + ticks*503%485);
            }
            else //old installations are fixed to this value so we can alleviate the hash checking as it wont work.
            {
                ticks = 50;
            }

            if (Chk_Sum != 0 && Inst_Sum != 0)
            {
                if (Hash_Seed != 0)
                {
                    DateTime dt = DateTime.Now;
                    ticks = new System.Random((int)dt.Ticks).Next(1, 500);
                    offset = (int)(Hash_Seed + ticks*503%485);
                }
                else //old installations are fixed to this value so we can alleviate the hash checking as it wont work.
                {
                    ticks = 50;
                    offset =0;
                }
                try
                {
                    // All three arguments go by reference, so the library may rewrite them. Only
                    // the returned value is checked, and after the offset is subtracted it must
                    // equal exactly 1.
                    ret_val = ValidateDLL(ref Chk_Sum, ref Inst_Sum, ref ticks);
                }
                catch (System.DllNotFoundException)
                {
                    return false;
                }
                catch (System.Exception)
                {
                    return false;
                }
                ret_val = ret_val - offset;
                if (ret_val != 1)
                {
                    return false;
                }
            }
            if (Hash_Seed != 0)
            {
                DateTime dt = DateTime.Now;
                // This step draws from 50 to 499, unlike the 1 to 499 range above.
                ticks = new System.Random((int)dt.Ticks).Next(50, 500);
                offset = (int)(Hash_Seed + ticks*503%485);
            }
            else //old installations are fixed to this value so we can alleviate the hash checking as it wont work.
            {
                ticks = 50;
                offset =0;
            }

            try
            {
                // ticks goes in by reference. The offset was fixed from the value sent in, but the
                // checks below compare the value the library leaves in ticks.
                ret_val = CheckLicense(ref ticks);
            }
            catch (System.DllNotFoundException )
            {
                return false;
            }
            catch (System.Exception)
            {
                return false;
            }

            if (Hash_Seed != 0)
            {
                ret_val = ret_val - offset;
            }

            // The auto-lockout and -40 codes end the check at once, before the success table is
            // consulted.
            if (ret_val == ERR_ERROR_AUTOLOCKOUT)
            {
                return false;
            }
            if (ret_val == ERR_APACHE_SWITCH)
            {
                return false;
            }
            // Accepted pairs: UNLOCKED with ticks 2, 3, 4, 8 or 13; a result from 0 to 100 with
            // ticks 5, 6 or 7; a result from 0 to 48 with ticks 3 or 13. For example, a result of
            // 30 with ticks 3 passes, while 60 with ticks 3 fails.
            if (ret_val == UNLOCKED) 
            {
                if (ticks == 2 || ticks == 13)
                {
                    return true;

                }
            }
            if (ret_val == UNLOCKED)
            {
                if (ticks == 3 || ticks == 4)
                {
                    return true;
                }
            }
            if (ret_val == UNLOCKED && ticks == 8)
            {
                return true;
            }
            
            if (ret_val >= 0 && ret_val <= 100 && ticks == 5)
            {
                return true;
            }
            if (ret_val >= 0 && ret_val <= 100 && ticks == 6)
            {
                return true;
            }
            if (ret_val >= 0 && ret_val <= 100 && ticks == 7)
            {
                return true;
            }

            if (ret_val >= 0 && ret_val <= 48)
            {
                if (ticks == 3 || ticks == 13)
                {
                    return true;
                }
            }
            // Every combination not listed above falls through to false.
            return false;
        }

        /// <summary>
        /// Passes the license string, proxy and port to the library's internet activation. On
        /// SUCCESS, [0] reads "Application Has Been Authorized."; otherwise [0] is an error prefix
        /// and [1] holds the code, so -8 gives "Error OnlineActivate. Error Code=" and "-8".
        /// </summary>
        public static String[] ActivateOnline(String sLicense, String sProxyPort, int PortNumber)
        {
            int ret_val;
            String[] message = new String[2];
            try
            {
                ret_val = InternetActivate(sLicense, sProxyPort, PortNumber);
            }
            catch (System.DllNotFoundException)
            {
                message[0] = INTERNAL_FAIL;
                message[1] = "DLL File Was Not Available To Authorize This Application.";
                return message;
            }
            catch (System.Exception ex)
            {
                message[0] = "Fail";
                // The exception text is embedded in the user-facing message, so whatever the
                // native layer reports is shown as is.
                message[1] = "The Authorization Call Failed With The Following Message." + ex.Message + "  Please Call Examplesoft For Warranty and Pricing Information.";
                return message;
            }
            message[0] = INTERNAL_SUCCESS;
            message[1] = "";
            if (ret_val == SUCCESS)
            {
                message[0] = "Application Has Been Authorized.";
                message[1] = "";
            }
            else
            {
                message[0] = "Error OnlineActivate. Error Code=";
                message[1] = ret_val.ToString();
            }
            return message;
        }

        /// <summary>
        /// Installs an unlock code through the library without network parameters. The result array
        /// follows the same shape as ActivateOnline: a success heading on 0, or an error prefix
        /// plus the numeric code.
        /// </summary>
        public static String[] ActivateLocally(String sUnlockCode)
        {
            int ret_val;
            String[] message = new String[2];
            try
            {
                // Any nonzero return is treated as failure, and its number is returned as text in
                // message[1].
                ret_val = InstallLicense(sUnlockCode);
            }
            catch (System.DllNotFoundException)
            {
                message[0] = "Internet Activation Failed";
                message[1] = "DLL File Was Not Available To Authorize This Application.";
                return message;
            }
            catch (System.Exception ex)
            {
                message[0] = "Internet Activation Failed";
                message[1] = "The Authorization Call Failed With The Following Message." + ex.Message + "  Please Call Examplesoft For Warranty and Pricing Information.";
                return message;
            }
            message[0] = INTERNAL_SUCCESS;
            message[1] = "";
            if (ret_val == SUCCESS)
            {
                message[0] = "Application Has Been Authorized.";
                message[1] = "";
            }
            else
            {
                message[0] = "Error Local Activate. Error Code=";
                message[1] = ret_val.ToString();
            }
            return message;
        }

        /// <summary>
        /// Hands the license back through the library using the same license, proxy and port
        /// arguments as online activation. On failure, [1] carries the native error code as text.
        /// </summary>
        public static String[] DeActivate(String sLicense, String sProxyPort, int PortNumber)
        {
            int ret_val;
            String[] message = new String[2];
            try
            {
                ret_val = ReturnLicense(sLicense, sProxyPort, PortNumber);
            }
            catch (System.DllNotFoundException)
            {
                message[0] = "DeActivation Failed";
                message[1] = "DLL File Was Not Available To Authorize This Application.";
                return message;
            }
            catch (System.Exception ex)
            {
                message[0] = "Authorization Call Failed.";
                message[1] = "The Authorization Call Failed With The Following Message." + ex.Message + "  Please Call Examplesoft For Warranty and Pricing Information.";
                return message;
            }
            if (ret_val == SUCCESS)
            {
                message[0] = "Application Has Been Authorized.";
                message[1] = "";
            }
            else
            {
                message[0] = "Error OnlineDeActivate. Error Code=";
                message[1] = ret_val.ToString();
            }
            return message;
        }

        /// <summary>
        /// Asks the library for this installation's ID and returns it in message[1] when the call
        /// returns 0.
        /// </summary>
        public static String[] GetInstallID()
        {
            int ret_val;
            String[] message = new String[2];
            // P/Invoke passes a StringBuilder as a writable character buffer of this capacity, and
            // the library writes the ID into it.
            StringBuilder sb = new StringBuilder(30);
            try
            {
                ret_val = DisplayInstallationID(sb);
            }
            catch (System.DllNotFoundException)
            {
                message[0] = "Installation ID Retrieval";
                message[1] = "DLL File Was Not Available To Authorize This Application.";
                return message;
            }
            catch (System.Exception ex)
            {
                message[0] = "Authorization Call Failed.";
                message[1] = "The Authorization Call Failed With The Following Message." + ex.Message + "  Please Call Examplesoft For Warranty and Pricing Information.";
                return message;
            }

            // Compared with the literal 0, which equals SUCCESS.
            if (ret_val == 0)
            {
                message[0] = "The Installation ID Is=";
                message[1] = sb.ToString();
            }
            else
            {
                message[0] = "Error Retrieving Installation ID. Error Code=";
                message[1] = "" + ret_val.ToString();
            }
            return message;
        }
    }
}
