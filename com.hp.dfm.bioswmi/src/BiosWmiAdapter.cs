/*
 * Adapts firmware access to BiosWmiAbstract by handing each call to one of two firmware objects.
 * The constructor picks these objects from the AdapteeType. Reads go straight to BiosPublicWmi.
 * Writes go through BiosConfigurationWmi, and the numeric result is then turned into a disposition
 * by BiosPublicWmi. The adapter keeps no state of its own beyond the two references, which are
 * fixed at construction.
 */
using com.hp.siam;

namespace com.hp.dfm.bioswmi
{
    public enum AdapteeType
    {
        WMI,
        BiosWmiGet,
        BiosWmiSet
    }

    /// <summary>
    /// WMI reads through BiosPublicWmi alone. BiosWmiGet and BiosWmiSet go through
    /// BiosConfigurationWmi: its publicwmi for reads, its SetBiosSettingValue for writes.
    /// </summary>
    public class BiosWmiAdapter : BiosWmiAbstract
    {
        private readonly BiosPublicWmi publicWmi;
        private readonly BiosConfigurationWmi configurationWmi;

        public BiosWmiAdapter(AdapteeType adapteeType)
        {
            if (adapteeType == AdapteeType.WMI)
            {
                publicWmi = new BiosPublicWmi();
            }
            else
            {
                configurationWmi = new BiosConfigurationWmi();
                // Shares the configuration object's own reader, so reads and the mapping of write
                // results go through one BiosPublicWmi instance.
                publicWmi = configurationWmi.publicwmi;
            }
        }

        public override ItemDispositionCode GetBiosSettingValue(string sName, out string sValue, out int Subcode, out string SubcodeInfo)
        {
            return publicWmi.GetBiosSettingValue(sName, out sValue, out Subcode, out SubcodeInfo);
        }

        public override ItemDispositionCode GetBiosSettingValue(string sName, out string sValue)
        {
            return publicWmi.GetBiosSettingValue(sName, out sValue);
        }

        public override ItemDispositionCode GetBiosSettingValue(string sName, out string[] asValues)
        {
            return publicWmi.GetBiosSettingValue(sName, out asValues);
        }

        /// <summary>
        /// sAuthString is passed on as the password; the firmware's return code becomes Subcode.
        /// </summary>
        public override ItemDispositionCode SetBiosSettingValue(string sName, string sValue, string sAuthString, out int Subcode, out string SubcodeInfo)
        {
            // Needs an adapter built with BiosWmiGet or BiosWmiSet, since only those types create
            // configurationWmi. The numeric result is named by configurationWmi and mapped to a
            // disposition by publicWmi.
            Subcode = (int)configurationWmi.SetBiosSettingValue(sName, sValue, sAuthString);
            SubcodeInfo = configurationWmi.GetSubcodeInfo(Subcode);
            return publicWmi.GetDispositionCode(Subcode);
        }

        public override ItemDispositionCode SetBiosSettingValue(string sName, string sValue, out int Subcode, out string SubcodeInfo)
        {
            // Passes a null auth string, so the write is attempted without a password.
            return SetBiosSettingValue(sName, sValue, null, out Subcode, out SubcodeInfo);
        }
    }
}
