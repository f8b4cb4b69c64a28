/*
 * Reads BIOS settings from a fixed WMI namespace and reports each outcome as an
 * ItemDispositionCode. GetBiosSettingObject finds the first setting object with the given name and
 * returns 0, or a negative internal code when nothing matches or WMI throws.
 * GetBiosSettingValueAndClass chooses which property to read from the object's class, and the
 * typed GetBiosSettingValue overloads check that class against the output type they were asked
 * for. Each status, whether it comes from WMI or is internal, passes through GetDispositionCode,
 * and the overload with a subcode also returns the status's text from GetSubcodeInfo.
 */
using System;
using System.Collections.Generic;
using System.Management;
using com.hp.siam;

namespace com.hp.dfm.bioswmi
{
    public class BiosPublicWmi
    {
        private const string PUBLIC_WMI_NAMESPACE = "root\\IXVEVO\\InstrumentedBIOS";
        private const string GET_SETTING_QUERY_FMT = "SELECT * FROM HP_BIOSSetting where Name = '{0}'";
        private const string CLASS_ENUMERATION = "HPBIOS_BIOSEnumeration";
        private const string CLASS_INTEGER = "HPBIOS_BIOSInteger";
        private const string CLASS_ORDERED_LIST = "HPBIOS_BIOSOrderedList";
        private const string CLASS_STRING = "HPBIOS_BIOSString";

        /// <summary>
        /// Negative values keep these internal failures apart from the non-negative WMI return
        /// codes held in the same lookup tables.
        /// </summary>
        private enum INTERNAL_ERROR: int
        {
            NoWMIMgmtObj = -1,
            WrongVarType = -2,
            MissingInterface = -3,
            MgmtException = -6
        }

        /// <summary>
        /// Returns 0 and the first match, -1 with a null object when nothing matches, or -6 after
        /// logging a ManagementException.
        /// </summary>
        private int GetBiosSettingObject(string sName, out ManagementObject moSetting)
        {

            int rc = 0;
            moSetting = null;

            try{
                // The name goes inside a single-quoted WQL literal, so it is escaped first.
                String sQuery = string.Format(GET_SETTING_QUERY_FMT, EscapeWqlString(sName));
                using (ManagementObjectSearcher mos = new ManagementObjectSearcher(PUBLIC_WMI_NAMESPACE, sQuery))
                using (ManagementObjectCollection moc = mos.Get())
                {
                    foreach (ManagementObject obj in moc)
                    {
                        moSetting = obj;
                        break;
                    }
                }

                if (moSetting == null)
                {
                    rc = (int)INTERNAL_ERROR.NoWMIMgmtObj;
                }

            }
            catch(ManagementException mgmtE){
                State.logger.error("ManagementException {0} occurred while querying for WMI data (name = '{1}'): {2}", mgmtE.ErrorCode, sName, mgmtE);
                rc = (int)INTERNAL_ERROR.MgmtException;
            }
            
            return rc;
        }

        /// <summary>
        /// Backslashes are doubled before single quotes are escaped, so a'b becomes a\'b and the
        /// added backslash is not doubled again.
        /// </summary>
        private static string EscapeWqlString(string sValue)
        {
            return sValue == null ? null : sValue.Replace("\\", "\\\\").Replace("'", "\\'");
        }

        /// <summary>
        /// Settings of the enumeration class report CurrentValue, and every other class reports
        /// Value; sClass stays "" if no object is found.
        /// </summary>
        public ItemDispositionCode GetBiosSettingValueAndClass(string sName, out object oValue, out string sClass)
        {
            int rc = 0;
            oValue = null;
            sClass = "";

            try
            {

                ManagementObject moSetting;

                rc = GetBiosSettingObject(sName, out moSetting);

                if (rc == 0)
                {
                    sClass = moSetting["__CLASS"] as string;

                    if (sClass == CLASS_ENUMERATION)
                    {
                        oValue = moSetting["CurrentValue"];
                    }
                    else
                    {
                        oValue = moSetting["Value"];
                    }

                }
            }
            catch (ManagementException mgmtE)
            {
                State.logger.verbose("ManagementException {0} occurred while querying for WMI data (name = '{1}'): {2}", mgmtE.ErrorCode, sName, mgmtE.Message);
                rc = (int)INTERNAL_ERROR.MgmtException;
            }

            return GetDispositionCode(rc);
        }

        public ItemDispositionCode GetBiosSettingValue(string sName, out string sValue)
        {
            int rc = 0;
            sValue = "";

            object oValue;
            string sClass;

            // The disposition code is cast back to int and compared with 0; a mismatched class
            // replaces it with -2 before it is mapped again.
            rc = (int)GetBiosSettingValueAndClass(sName, out oValue, out sClass);

            if (rc == 0)
            {
                // Only string and enumeration classes are accepted, so an integer setting gives
                // WrongVarType here, while the subcode overload below does accept it.
                if (sClass == CLASS_STRING || sClass == CLASS_ENUMERATION)
                {
                    sValue = oValue as string;
                }
                else
                {
                    rc = (int)INTERNAL_ERROR.WrongVarType;
                }
            }

            return GetDispositionCode(rc);
        }

        public ItemDispositionCode GetBiosSettingValue(string sName, out string sValue, out int Subcode, out string SubcodeInfo)
        {
            State.logger.information("GetBiosSettingValue(), sName = {0}", sName);
            
            int rc = 0;
            
            sValue = "";
            Subcode = 0;
            SubcodeInfo = string.Empty;

            object oValue;
            string sClass;

            rc = (int)GetBiosSettingValueAndClass(sName, out oValue, out sClass);

            if (rc == 0)
            {
                if (sClass == CLASS_STRING || sClass == CLASS_ENUMERATION || sClass == CLASS_INTEGER)
                {
                    sValue = oValue as string;
                }
                else
                {
                    rc = (int)INTERNAL_ERROR.WrongVarType;
                }
            }

            ItemDispositionCode ReturnCode = GetDispositionCode(rc);
            
            // Subcode is the status number that was mapped, so SubcodeInfo describes that same
            // number, and an unknown number gives empty text.
            Subcode = rc;
            SubcodeInfo = GetSubcodeInfo(rc);

            return ReturnCode;
        }

        public ItemDispositionCode GetBiosSettingValue(string sName, out int iValue)
        {
            int rc = 0;
            iValue = 0;

            object oValue;
            string sClass;

            rc = (int)GetBiosSettingValueAndClass(sName, out oValue, out sClass);

            if (rc == 0)
            {
                if (sClass == CLASS_INTEGER)
                {
                    // Integer values come from WMI as strings, so "15" becomes 15; text that is
                    // not a number makes Convert.ToInt32 throw.
                    iValue = Convert.ToInt32((string)oValue);
                }
                else
                {
                    rc = (int)INTERNAL_ERROR.WrongVarType;
                }
            }
            
            return GetDispositionCode(rc);
        }

        /// <summary>
        /// Reads the object directly instead of going through GetBiosSettingValueAndClass, so the
        /// ordered-list Size property can set the array length.
        /// </summary>
        public ItemDispositionCode GetBiosSettingValue(string sName, out string[] asValues)
        {

            int rc = 0;
            asValues = null;

            ManagementObject moSetting;

            rc = GetBiosSettingObject(sName, out moSetting);

            if (rc == 0)
            {
                
                if ((moSetting["__CLASS"] as string) == CLASS_ORDERED_LIST)
                {

                    UInt32 size = (UInt32)moSetting["Size"];

                    string[] sValuesDelimited = ((string)moSetting["Value"]).Split(',');

                    // The array has Size slots, filled from the comma-split Value: Size 4 with
                    // "A,B" gives {"A","B",null,null}, and Size 2 with "A,B,C" gives {"A","B"}.
                    asValues = new string[size];
                    for (int i = 0; i < size && i < sValuesDelimited.Length; i++)
                    {
                        asValues[i] = sValuesDelimited[i];
                    }
                }
                else
                {
                    rc = (int)INTERNAL_ERROR.WrongVarType;
                }
            }

            return GetDispositionCode(rc);
        }

        // This is a generic function that returns the ItemDispositionCode based on the statusCode pass-in
        internal ItemDispositionCode GetDispositionCode(int iStatusCode)
        {
            ItemDispositionCode rcDisposition = ItemDispositionCode.Success;

            var myDic = new Dictionary<int, ItemDispositionCode>()
            {
                { 0, ItemDispositionCode.Success },
                { 1, ItemDispositionCode.NotExist },
                { 2, ItemDispositionCode.SystemCallFailure },
                { 3, ItemDispositionCode.TimedOutWaiting },
                { 4, ItemDispositionCode.SystemCallFailure },
                { 5, ItemDispositionCode.SystemCallFailure },
                { 6, ItemDispositionCode.PermissionDenied },
                { 32768, ItemDispositionCode.PermissionDenied },
                { 32769, ItemDispositionCode.DependencyError },
                { 32770, ItemDispositionCode.DependencyError },
                { (int)INTERNAL_ERROR.NoWMIMgmtObj, ItemDispositionCode.NotExist },
                { (int)INTERNAL_ERROR.WrongVarType, ItemDispositionCode.DependencyError },
                { (int)INTERNAL_ERROR.MissingInterface, ItemDispositionCode.NotSupported },
                { (int)INTERNAL_ERROR.MgmtException, ItemDispositionCode.NotPreset }
            };

            if (!myDic.TryGetValue(iStatusCode, out rcDisposition))
            {
                rcDisposition = ItemDispositionCode.SystemCallFailure;
            }

            return rcDisposition;
        }

        // This is a generic function that returns the SubcodeInfo based on the statusCode pass-in
        private string GetSubcodeInfo(int iStatusCode)
        {
            string sInfo;
            var myDic = new Dictionary<int, string>()
            {
                { 0, "Operation succeeded." },
                { 1, "WMI result code - Setting is not supported on system." },
                { 2, "WMI result code - Operation failed for unknown reason." },
                { 3, "WMI result code - Operation timed out." },
                { 4, "WMI result code - Operation failed." },
                { 5, "WMI result code - A parameter is missing or wrong type." },
                { 6, "WMI result code - Setting modification failed due to BIOS permissions." },
                { 32768, "Security policy is violated." },
                { 32769, "Dependency condition is not met." },
                { 32770, "Unsupported configuration." },
                { (int)INTERNAL_ERROR.NoWMIMgmtObj, "-1 No WMI ManagementObject found for the setting" },
                { (int)INTERNAL_ERROR.WrongVarType, "-2 Caller's output variable does not match the type of the requested setting" },
                { (int)INTERNAL_ERROR.MissingInterface, "-3 Could not find instance of HPBIOS_BIOSSettingInteface" },
                { (int)INTERNAL_ERROR.MgmtException, "-6 Exception caught while querying for WMI data -- check logs for details" }
            };

            if (!myDic.TryGetValue(iStatusCode, out sInfo))
            {
                sInfo = string.Empty;
            }

            return sInfo;
        }

    } // class
}
