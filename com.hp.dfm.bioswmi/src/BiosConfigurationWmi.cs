using System;
using System.Collections.Generic;
using com.hp.dfm.bioswmi.Models;

namespace com.hp.dfm.bioswmi
{
    /// <summary>
    /// Each Get/Set helper opens and disposes its own BiosConfiguration on the computer and
    /// namespace this instance was built with.
    /// </summary>
    public class BiosConfigurationWmi : BiosConfiguration
    {
        public BiosPublicWmi publicwmi = new BiosPublicWmi();

        private readonly string computer;
        private readonly string biosNamespace;

        public BiosConfigurationWmi() : this(null, "root\\IXVEVO\\InstrumentedBIOS") { }
        public BiosConfigurationWmi(string computer) : this(computer, "root\\IXVEVO\\InstrumentedBIOS") { }
        public BiosConfigurationWmi(string computer, string biosNamespace) : base(computer, biosNamespace) { this.computer = computer; this.biosNamespace = biosNamespace; }

        /// <summary>
        /// GetBiosSettingValue: This function will return the value of the bios setting user passed
        /// </summary>
        /// <param name="settingName"> The Bios Setting Name </param>
        /// <param name="value"> One of the following, 
        /// hp bios enumerated: the currently selected value (the entry marked with '*').
        /// hp bios integer-type: the numeric value as a string.
        /// hp ordered list: the current order as a formatted string.
        /// hp password: always empty.
        /// hp bios string: returns the Value.         
        /// </param>
        /// <returns> True is successful, false otherwise</returns>
        public bool GetBiosSettingValue(string settingName, out string value)
        {
            bool bRetValue = false;

            value = string.Empty;

            using (BiosConfiguration classbiosConfig = new BiosConfiguration(computer, biosNamespace))
            {

                BiosMethodReturnCodes ret;
                BiosSetting setting;
                ret = classbiosConfig.TryReadSetting(settingName, out setting);
                if (ret == BiosMethodReturnCodes.Success)
                {
                    bRetValue = true;
                    switch (setting.Type)
                    {
                        case BiosSettingType.Enumeration:

                            // The enumeration value is a comma-separated list with the current
                            // choice prefixed by '*'. For example, "Disable, *Enable" yields
                            // "Enable". If none is marked, the value stays empty.
                            string[] s = (setting as BiosEnumerationSetting).CurrentValueFormatted.ToString().Split(',');
                            foreach (string str in s)
                            {
                                string strTrim = str.Trim();
                                if (strTrim != string.Empty && strTrim[0].Equals('*'))
                                {
                                    value = strTrim.Remove(0, 1);
                                    break;
                                }
                            }
                            break;
                        case BiosSettingType.Integer:
                            value = (setting as BiosNumericSetting).Value.ToString();
                            break;
                        case BiosSettingType.List:
                            value = (setting as BiosOrderedListSetting).CurrentValueFormatted.ToString();
                            break;
                        case BiosSettingType.Password:
                            value = string.Empty;
                            break;
                        case BiosSettingType.String:
                            // May return null when the string setting had no Value.
                            value = (setting as BiosStringSetting).Value;
                            break;
                        default:
                            value = string.Empty;
                            break;

                    }
                }
            }


            return bRetValue;
        }

        /// <summary>
        /// GetBiosSettingValue: This function will return the value in an array of the bios setting user passed.
        /// </summary>
        /// <param name="settingName"> The Bios Setting Name. </param>
        /// <param name="asValue"> 
        /// hp ordered list: all the non-empty entries of the current order in an array.
        /// all other types: null.
        /// </param>
        /// <returns> True is succesful, false otherwise. </returns>
        public bool GetBiosSettingValue(string settingName, out string[] asValue)
        {
            bool bRetValue = false;

            asValue = null;

            using (BiosConfiguration classbiosConfig = new BiosConfiguration(computer, biosNamespace))
            {

                BiosMethodReturnCodes ret;
                BiosSetting setting;
                ret = classbiosConfig.TryReadSetting(settingName, out setting);
                if (ret == BiosMethodReturnCodes.Success)
                {
                    bRetValue = true;
                    switch (setting.Type)
                    {
                        case BiosSettingType.List:
                            string[] orderList = (setting as BiosOrderedListSetting).CurrentValueFormatted.ToString().Split(',');
                            int orderSize = orderList.Length;
                            int valCount = 0;
                            // Empty entries are skipped, and the array is cut to the entries kept. For
                            // example, "A,,B" gives {"A","B"}.
                            asValue = new string[orderList.Length];
                            for (; orderSize > 0; orderSize--)
                            {
                                string str = orderList[orderList.Length - orderSize].Trim();
                                if (str != string.Empty)
                                {
                                    asValue[valCount++] = str;
                                }
                            }
                            Array.Resize(ref asValue, valCount);
                            break;
                        default:
                            asValue = null;
                            break;
                    }
                }

            }
            return bRetValue;
        }

        /// <summary>
        /// Sets the bios value(s) with provided password.
        /// </summary>
        /// <param name="name">The name of the setting to write to.</param>
        /// <param name="value">The value of the setting to write.</param>
        /// <param name="password">The admin password.  Can be null or empty string if there is no password.</param>
        /// <returns>The result code of the write.</returns>
        public BiosMethodReturnCodes SetBiosSettingValue(string name, string value, string password = null)
        {
            using (BiosConfiguration classbiosConfig = new BiosConfiguration(computer, biosNamespace))
            {
                return classbiosConfig.TryWriteSetting(name, value, password);
            }
        }

        /// <summary>
        /// Maps result codes 0 to 6 to text. Unknown codes give an empty string.
        /// </summary>
        public string GetSubcodeInfo(int iStatusCode)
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
                { 6, "WMI result code - Setting modification failed due to BIOS permissions." }
            };

            if (!myDic.TryGetValue(iStatusCode, out sInfo))
            {
                sInfo = string.Empty;
            }

            return sInfo;
        }

    }
}
