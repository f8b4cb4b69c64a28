/*
 * Reads and writes BIOS settings over WMI, either on the local machine or on a named computer. The
 * constructor refuses callers who are not administrators, builds the scope, and caches the first
 * setting-interface instance along with one parameter object for SetBIOSSetting, which every later
 * write reuses and changes in place. Reads query setting objects by name, or all at once, and turn
 * each one into a typed model chosen from its WMI superclass. Writes and default resets turn the
 * method's numeric return code into Success or a typed exception, and TryWriteSetting turns a
 * caught BiosWmiMethodError back into a return code.
 */
using System;
using System.Collections.Generic;
using System.Management;
using com.hp.dfm.bioswmi.Models;
using System.Security.Principal;
using com.hp.dfm.bioswmi.Exceptions;

namespace com.hp.dfm.bioswmi
{
    public class BiosConfiguration : IDisposable
    {
        /// <summary>
        /// Set once in the constructor and used by every read query; it is not disposed here.
        /// </summary>
        private ManagementScope _scope = null;
        /// <summary>
        /// Shared input object for SetBIOSSetting, filled anew by each WriteSetting call; it stays
        /// null if the interface query returns no instance.
        /// </summary>
        private ManagementBaseObject _callParams = null;
        /// <summary>
        /// First instance found by the constructor's interface query; every method invocation goes
        /// through it, and it stays null when nothing matched.
        /// </summary>
        private ManagementObject _biosInterfaceInstance = null;

        /// <summary>
        /// Standard dispose pattern: it releases the cached interface instance and parameter
        /// object, and suppresses finalization because there is no finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed path does any work; each field is nulled after disposal, so a second
        /// Dispose call finds nothing left to release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_callParams != null)
                {
                    _callParams.Dispose();
                    _callParams = null;
                }
                if (_biosInterfaceInstance != null)
                {
                    _biosInterfaceInstance.Dispose();
                    _biosInterfaceInstance = null;
                }
            }
        }

        public BiosConfiguration() : this(null, "root\\IXVEVO\\InstrumentedBIOS") { }
        public BiosConfiguration(string computer) : this(computer, "root\\IXVEVO\\InstrumentedBIOS")
        {
        }

        /// <summary>
        /// Maps the name of a setting's WMI superclass to the model type to build;
        /// managementObjectToSetting looks up each object here, and a name that is not listed
        /// becomes Unknown.
        /// </summary>
        private readonly Dictionary<string, BiosSettingType> BiosDatatypes = new Dictionary<string, BiosSettingType>()
        {
            { "HP_BIOSString", BiosSettingType.String },
            { "HP_BIOSEnumeration", BiosSettingType.Enumeration },
            { "HP_BIOSPassword", BiosSettingType.Password },
            { "HP_BIOSOrderedList", BiosSettingType.List },
            { "HP_BIOSInteger", BiosSettingType.Integer }

        };

        /// <summary>
        /// The administrator check runs before any WMI work, so a non-elevated caller gets
        /// BiosWmiException and no connection is made.
        /// </summary>
        public BiosConfiguration(string computer, string biosNamespace)
        {
            if (!isUserAdministrator())
            {
                throw new BiosWmiException("This library requires administrator priviledges");
            }

            // Comparison ignores case and surrounding spaces, so " LocalHost " gives a local
            // scope; any other name gives "\\name\namespace", for example \\pc1\ followed by the
            // namespace path.
            if (String.IsNullOrEmpty(computer) || computer.ToLower().Trim() == "localhost")
            {
                _scope = new ManagementScope(biosNamespace);
            }
            else
            {
                _scope = new ManagementScope(String.Format(@"\\{0}\{1}", computer, biosNamespace));
            }

            ObjectQuery q = new ObjectQuery("select * from HP_BIOSSettingInterface");

            using (ManagementObjectSearcher queryResult = new ManagementObjectSearcher(_scope, q))
            {
                using (ManagementObjectCollection interfaceInstances = queryResult.Get())
                {
                    foreach (ManagementObject instance in interfaceInstances)
                    {
                        _biosInterfaceInstance = instance;
                        _callParams = _biosInterfaceInstance.GetMethodParameters("SetBIOSSetting");
                        // Only the first enumerated interface instance is kept; its SetBIOSSetting
                        // parameter template is fetched once and reused by WriteSetting.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// _readSetting returns only Success or NotSupported, so a missing setting always becomes
        /// BiosWmiSettingNotFound here instead of a null result.
        /// </summary>
        public BiosSetting ReadSetting(string settingName)
        {
            BiosSetting SettingValue;

            if (_readSetting(settingName, out SettingValue) == BiosMethodReturnCodes.NotSupported)
            {
                throw new BiosWmiSettingNotFound("Setting '" + settingName + "' does not exist on this platform.");
            }

            return SettingValue;
        }

        /// <summary>
        /// Same lookup as ReadSetting but without the exception: on NotSupported, value is null.
        /// </summary>
        public BiosMethodReturnCodes TryReadSetting(string settingName, out BiosSetting value)
        {
            return _readSetting(settingName, out value);
        }

        /// <summary>
        /// Queries setting objects whose Name equals the escaped name and converts the first match;
        /// an empty result gives NotSupported with a null setting.
        /// </summary>
        private BiosMethodReturnCodes _readSetting(string settingName, out BiosSetting setting)
        {
            SelectQuery qObj = new SelectQuery("HP_BiosSetting");
            // Escaping keeps the name inside the double-quoted WQL literal; for example, a"b
            // becomes Name="a\"b".
            qObj.Condition = string.Format("Name=\"{0}\"", escapeWqlString(settingName));

            using (ManagementObjectSearcher queryResult = new ManagementObjectSearcher(_scope, qObj))
            {
                using (ManagementObjectCollection biosSettings = queryResult.Get())
                {
                    // Count enumerates the result, and a fresh enumerator is then taken below to
                    // read the first object.
                    if (biosSettings.Count == 0)
                    {
                        setting = null;
                        return BiosMethodReturnCodes.NotSupported;
                    }

                    using (ManagementObjectCollection.ManagementObjectEnumerator s = biosSettings.GetEnumerator())
                    {
                        if (s.MoveNext())
                        {
                            setting = managementObjectToSetting(s.Current);
                            return BiosMethodReturnCodes.Success;
                        }
                    }

                    setting = null;
                    return BiosMethodReturnCodes.NotSupported;
                }
            }
        }

        /// <summary>
        /// Backslashes are doubled first, then double quotes get a backslash, so the backslash
        /// added for a quote is not itself doubled; null passes through as null.
        /// </summary>
        private static string escapeWqlString(string value)
        {
            return value == null ? null : value.Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Returns every setting in the namespace in query order; a setting of any superclass not
        /// in BiosDatatypes throws and aborts the whole read.
        /// </summary>
        public List<BiosSetting> ReadSettings()
        {
            List<BiosSetting> settings = new List<BiosSetting>();

            SelectQuery qObj = new SelectQuery("HP_BiosSetting");

            using (ManagementObjectSearcher queryResult = new ManagementObjectSearcher(_scope, qObj))
            {
                using (ManagementObjectCollection biosSettings = queryResult.Get())
                {
                    foreach (ManagementBaseObject s in biosSettings)
                    {
                        settings.Add(managementObjectToSetting(s));
                    }
                }
            }

            return settings;
        }


        /// <summary>
        /// Picks the model type from the __SUPERCLASS system property, fills the type-specific
        /// fields in the switch, then sets the fields that all types share.
        /// </summary>
        private BiosSetting managementObjectToSetting(ManagementBaseObject obj)
        {
            BiosSetting setting = null;

            // getIfExists returns object, hence the cast; an unlisted superclass gives Unknown and
            // ends in the default branch's exception.
            switch ((BiosSettingType)getIfExists(BiosDatatypes, obj.SystemProperties["__SUPERCLASS"].Value as string, BiosSettingType.Unknown))
            {
                case BiosSettingType.List:
                    setting = new BiosOrderedListSetting();
                    if (obj.Properties["Elements"].Value != null)
                    {
                        ((setting as BiosOrderedListSetting).PossibleValues).AddRange((string[])(obj.Properties["Elements"].Value));
                        if (obj.Properties["Value"].Value != null)
                        {
                            (setting as BiosOrderedListSetting).CurrentValueFormatted = obj.Properties["Value"].Value as string;
                        }
                    }
                    // IsReadOnly is read as a uint: 1 means ReadOnly and any other value, such as
                    // 0 or 2, means ReadWrite; the same rule recurs in each of the other typed
                    // branches.
                    setting.Access = (uint)obj.Properties["IsReadOnly"].Value == 1 ? BiosSettingAccessModeType.ReadOnly : BiosSettingAccessModeType.ReadWrite;
                    break;
                case BiosSettingType.Enumeration:
                    setting = new BiosEnumerationSetting();
                    if (obj.Properties["PossibleValues"].Value != null)
                    {
                        (setting as BiosEnumerationSetting).PossibleValues.AddRange((string[])(obj.Properties["PossibleValues"].Value));
                    }
                    if (obj.Properties["CurrentValue"].Value != null)
                    {
                        (setting as BiosEnumerationSetting).CurrentValueFormatted = (string)obj.Properties["Value"].Value;
                    }
                    setting.Access = (uint)obj.Properties["IsReadOnly"].Value == 1 ? BiosSettingAccessModeType.ReadOnly : BiosSettingAccessModeType.ReadWrite;
                    break;
                case BiosSettingType.String:
                    setting = new BiosStringSetting();
                    // MaxLength may be null and is kept as a nullable Max, while MinLength is
                    // unboxed directly as uint.
                    setting.Max = (uint?)obj.Properties["MaxLength"].Value;
                    setting.Min = (uint)obj.Properties["MinLength"].Value;
                    if (obj.Properties["Value"].Value != null)
                    {
                        (setting as BiosStringSetting).Value = (string)obj.Properties["Value"].Value;
                    }
                    setting.Access = (uint)obj.Properties["IsReadOnly"].Value == 1 ? BiosSettingAccessModeType.ReadOnly : BiosSettingAccessModeType.ReadWrite;
                    break;
                case BiosSettingType.Integer:
                    setting = new BiosNumericSetting();
                    setting.Max = (uint)obj.Properties["UpperBound"].Value;
                    setting.Min = (uint)obj.Properties["LowerBound"].Value;
                    setting.Access = (uint)obj.Properties["IsReadOnly"].Value == 1 ? BiosSettingAccessModeType.ReadOnly : BiosSettingAccessModeType.ReadWrite;

                    // The current integer value comes from WMI as a string and is parsed, so "15"
                    // gives 15; text that is not a uint makes uint.Parse throw.
                    if (obj.Properties["Value"].Value != null)
                    {
                        (setting as BiosNumericSetting).Value = uint.Parse(obj.Properties["Value"].Value as string);
                    }

                    break;
                case BiosSettingType.Password:
                    setting = new BiosPasswordSetting();
                    if (obj.Properties["SupportedEncoding"].Value != null)
                    {
                        (setting as BiosPasswordSetting).Encodings.AddRange((string[])(obj.Properties["SupportedEncoding"].Value));
                    }
                    setting.Max = (uint?)obj.Properties["MaxLength"].Value;
                    setting.Min = (uint)obj.Properties["MinLength"].Value;
                    // Password settings are always reported as WriteOnly, whatever IsReadOnly
                    // says.
                    setting.Access = BiosSettingAccessModeType.WriteOnly;

                    // Any non-zero IsSet counts as set, and a null IsSet counts as not set.
                    if (obj.Properties["IsSet"].Value != null)
                    {
                        (setting as BiosPasswordSetting).IsSet = ((uint)obj.Properties["IsSet"].Value == 0) ? false : true;
                    }
                    else
                    {
                        (setting as BiosPasswordSetting).IsSet = false;
                    }
                    break;
                default:
                    throw new BiosWmiException("Unsupported data type");
            }

            // These common fields are read the same way for every type; Visibility and
            // RequiresPhysicalPresence treat only the value 1 as true.
            setting.Name = obj.Properties["Name"].Value as string;
            setting.Active = (bool)obj.Properties["Active"].Value;
            setting.Visibility = (uint)obj.Properties["DisplayInUI"].Value == 1 ? BiosSettingVisibilityType.Visible : BiosSettingVisibilityType.Hidden;
            setting.Sequence = (uint)obj.Properties["Sequence"].Value;
            setting.RequiresPhysicalPresence = ((uint)obj.Properties["RequiresPhysicalPresence"].Value == 1) ? true : false;
            setting.Category = (obj.Properties["Path"].Value as string).Trim();

            return setting;
        }

        /// <summary>
        /// Returns the mapped enum boxed as object, or Default when the key is absent.
        /// </summary>
        private object getIfExists(Dictionary<string, BiosSettingType> b, string key, object Default)
        {
            if (b.ContainsKey(key))
            {
                return b[key];
            }

            return Default;
        }

        /// <summary>
        /// Every exception from the identity check is turned into false, so any failure here counts
        /// as not being an administrator.
        /// </summary>
        private bool isUserAdministrator()
        {
            try
            {
#pragma warning disable CA1416 // Validate platform compatibility
                WindowsIdentity identity = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator);
#pragma warning restore CA1416 // Validate platform compatibility
            }
            catch (System.UnauthorizedAccessException)
            {
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Only BiosWmiMethodError is caught; its MethodError is cast straight to
        /// BiosMethodReturnCodes, a missing value becomes UnspecifiedError, and any other exception
        /// propagates.
        /// </summary>
        public BiosMethodReturnCodes TryWriteSetting(string name, string value, string password = null)
        {
            try
            {
                WriteSetting(name, value, password);
            }
            catch (BiosWmiMethodError e)
            {
                if (e.MethodError.HasValue)
                {
                    return (BiosMethodReturnCodes)e.MethodError.Value;
                }
                else
                {
                    return BiosMethodReturnCodes.UnspecifiedError;
                }
            }

            return BiosMethodReturnCodes.Success;
        }

        /// <summary>
        /// Not thread-safe, because the shared parameter object is mutated in place.
        /// </summary>
        public BiosMethodReturnCodes WriteSetting(string name, string value, string password = null)
        {
            _callParams["Name"] = name;
            // Only the setting named exactly "Setup Password" has its new value given the UTF-16
            // prefix; every other value is sent unchanged.
            _callParams["Value"] = (name == "Setup Password") ? BiosPassword.FormatUTF16(value) : value;

            // A password that already starts with the "<BEAM/>" marker is sent as is; anything
            // else, including null, goes through FormatUTF16, so null becomes the bare prefix.
            if (!(password == null) && password.StartsWith("<BEAM/>"))
            {
                _callParams["Password"] = password;
            }
            else
            {
                _callParams["Password"] = BiosPassword.FormatUTF16(password);
            }
            
            using (ManagementBaseObject result = _biosInterfaceInstance.InvokeMethod("SetBIOSSetting", _callParams, null))
            {
                // Return 0 is the only value that returns; 1 through 6 each throw a specific
                // exception, and any other code throws BiosWmiUnspecifiedError.
                switch ((uint)result["Return"])
                {
                    case 0:
                        return BiosMethodReturnCodes.Success;
                    case 1:
                        throw new BiosWmiNotSupported("This operation is not supported.");
                    case 2:
                        throw new BiosWmiUnspecifiedError("Unspecified error.");
                    case 3:
                        throw new BiosWmiTimeoutError("The operation has timed out.");
                    case 4:
                        throw new BiosWmiFailedError("The operation has failed.");
                    case 5:
                        throw new BiosWmiInvalidParameterError("Invalid parameter.");
                    case 6:
                        throw new BiosWmiAccessDeniedError("Access denied.");
                    default:
                        throw new BiosWmiUnspecifiedError("An unknown error has occured.");
                }
            }
        }

        /// <summary>
        /// Uses its own parameter object for SetSystemDefaults, disposed by the using block, so the
        /// shared write parameters are left untouched; the default "" password is sent as the bare
        /// UTF-16 prefix.
        /// </summary>
        public BiosMethodReturnCodes ResetToDefaults(string password = "")
        {
            ManagementBaseObject callParams = _biosInterfaceInstance.GetMethodParameters("SetSystemDefaults");
            callParams["Password"] = BiosPassword.FormatUTF16(password);

            using (callParams)
            using (ManagementBaseObject result = _biosInterfaceInstance.InvokeMethod("SetSystemDefaults", callParams, null))
            {
                // Same return-code mapping as WriteSetting.
                switch ((uint)result["Return"])
                {
                    case 0:
                        return BiosMethodReturnCodes.Success;
                    case 1:
                        throw new BiosWmiNotSupported("This operation is not supported.");
                    case 2:
                        throw new BiosWmiUnspecifiedError("Unspecified error.");
                    case 3:
                        throw new BiosWmiTimeoutError("The operation has timed out.");
                    case 4:
                        throw new BiosWmiFailedError("The operation has failed.");
                    case 5:
                        throw new BiosWmiInvalidParameterError("Invalid parameter.");
                    case 6:
                        throw new BiosWmiAccessDeniedError("Access denied.");
                    default:
                        throw new BiosWmiUnspecifiedError("An unknown error has occured.");
                }
            }
        }


        /// <summary>
        /// Reads the setting on every access: true or false from the password setting's IsSet, or
        /// null when it cannot tell.
        /// </summary>
        public bool? IsPasswordSet
        {
            get
            {
                return checkPassword();
            }
        }

        private bool? checkPassword()
        {
            BiosSetting pwdSetting;

            //If Setup password doesnt exist we cant tell if a password is used or not
            if (TryReadSetting("Setup Password", out pwdSetting) == BiosMethodReturnCodes.NotSupported)
            {
                return null;
            }

            // A "Setup Password" setting of any type other than a password setting also gives
            // null.
            if (pwdSetting is BiosPasswordSetting password)
            {
                return password.IsSet;
            }

            //Shouldnt go into here, this would be an error if we did.
            return null;
        }
    }
}
