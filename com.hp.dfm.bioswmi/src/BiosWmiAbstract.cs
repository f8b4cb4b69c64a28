/*
 * Declares the contract for BIOS setting access: overloaded getters for string and array values,
 * one with a numeric subcode and its text, and setters taking an optional authorisation string.
 * Every member reports its result as an ItemDispositionCode.
 */
using System.Management;
using com.hp.siam;

namespace com.hp.dfm.bioswmi
{
    public abstract class BiosWmiAbstract
    {
        abstract public ItemDispositionCode GetBiosSettingValue(string sName, out string sValue, out int Subcode, out string SubcodeInfo);

        abstract public ItemDispositionCode GetBiosSettingValue(string sName, out string sValue);

        abstract public ItemDispositionCode GetBiosSettingValue(string sName, out string[] asValues);

        abstract public ItemDispositionCode SetBiosSettingValue(string sName, string sValue, string sAuthString, out int Subcode, out string SubcodeInfo);

        abstract public ItemDispositionCode SetBiosSettingValue(string sName, string sValue, out int Subcode, out string SubcodeInfo);

        protected BiosWmiAbstract()
        {
        }

    } // class BiosWmiAbstract
}
