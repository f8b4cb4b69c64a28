/*
 * Serves firmware policy settings as a singleton WMI entity with read-only probes and get, put and
 * exec tasks. Reads go through GetSureStartPolicyValue, which maps a policy name via the shared
 * static policyTranslator, reads it with a new BiosWmiAdapter and wraps the result in a
 * SiamGetItemResponse. Writes go through SetSureStartPolicyValue, which uses BEAM auth content
 * from the first BeamParam when one is given, or otherwise a plain write with one retry on a
 * substitute value. The get and put tasks decode an XML request, send each directive through
 * evaluateGetOperation or evaluatePutOperation and serialize the per-item responses, while the
 * exec task sets managed mode through State and replays put documents carried in its parameters
 * through put. The partition-table setting is resolved per call, with IdentifyPartitionType
 * querying WMI to choose the GPT or MBR variant.
 */
using com.hp.siam.models;
using System;
using System.Collections.Generic;
using System.Management.Instrumentation;
using System.Reflection;
using com.hp.siam.core;
using System.IO;
using System.Management;
using System.Linq;
using System.Xml.Linq;
using com.hp.dfm.bioswmi;

namespace com.hp.siam.surestart
{
    /// <summary>
    /// Singleton = true makes WMI expose a single keyless instance; each setting probe calls
    /// GetSureStartPolicyValue on every access, so nothing is cached between queries.
    /// </summary>
    [ManagementEntity(Name = "HP_SureStartPolicy", Singleton = true),
        ManagementQualifier("Description", Value = "HP Sure Start Policy Settings")]
    public class HP_SureStartPolicy : SW_ManagedServiceBase, contracts.IzGenericSingletonServiceContract
    {
        /// <summary>
        /// These constants feed both State.Register in the constructor and the ID, Description and
        /// Publisher probes, so editing one changes the registration record and what WMI reports
        /// together.
        /// </summary>
        internal const string name = "HP_SureStartPolicyProvider";
        internal const string identifier = "hp-surestart-policy-provider";
        internal const string correlationId = "798ef319-e81a-428e-b40b-b95617563fec";
        internal const string publisher = "HP Inc.";

        /// <summary>
        /// Shared by every instance and every static method; it supplies the name and value
        /// mappings in both directions, the retry substitute for failed writes and the level used
        /// by SureStartVersion.
        /// </summary>
        private static SureStartPolicyTranslator policyTranslator = new SureStartPolicyTranslator();

        /// <summary>
        /// WMI calls this when binding the singleton. It sets ID and, only while State.IsRegistered
        /// is false, registers the provider with the constants, the executing assembly's version
        /// and this type's GUID.
        /// </summary>
        [ManagementBind]
        public HP_SureStartPolicy() : base()
        {
            State.logger.tracein();
            // The assignment goes through the base property's setter; the overriding getter below
            // returns correlationId no matter what is stored.
            ID = correlationId;
            if (!State.IsRegistered)
            {
                Assembly thisAssemblyInfo = Assembly.GetExecutingAssembly();
                string version = thisAssemblyInfo.GetName().Version.ToString();
                Guid implementationGUID = typeof(HP_SureStartPolicy).GUID;

                State.Register(identifier, name, version, publisher, correlationId, implementationGUID);
            }
            State.logger.traceout();
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "HP Sure Start version")]
        public string SureStartVersion
        {
            get
            {
                string result;
                // The level is mapped to a label: 1, 2 and 3 give "SS 1.0" to "SS 3.0"; anything
                // else, e.g. 4, gives "UNKNOWN (4)" instead of throwing, so new levels stay
                // readable.
                int level = policyTranslator.GetSureStartLevel();
                switch (level)
                {
                    case 1:
                        {
                            result = "SS 1.0";
                            break;
                        }
                    case 2:
                        {
                            result = "SS 2.0";
                            break;
                        }
                    case 3:
                        {
                            result = "SS 3.0";
                            break;
                        }
                    default:
                        {
                            result = "UNKNOWN (" + level.ToString() + ")";
                            break;
                        }
                }
                return result;
            }
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "HP Sure Start checks on startup for unauthorized modification to the HP system firmware boot image stored in the non-volatile memory (flash) component on the system board. Disable (default): Verify the integrity of the HP firmware boot image before resume from Sleep, Hibernate, or Off. Enable: Verify the integrity of the HP firmware boot image across operating system restart (warm reset) in addition to resume from Sleep, Hibernate Off.This setting provides higher security assurance, but could increase the time required to restart the operating system.")]
        public string BootImagePreBootVerification
        {
            get
            {
                // Starts empty so any non-OK disposition reads as an empty string; the code,
                // subcode and info reach callers only through the get task.
                string value = string.Empty;
                // The name must keep this exact case: GetSureStartPolicyValue compares it
                // case-sensitively, and only this setting gets its raw value reverse-translated
                // before being returned.
                SiamGetItemResponse siamGetItemResponse = GetSureStartPolicyValue("BootImagePreBootVerification");
                if (siamGetItemResponse.Code == (int)ItemDispositionCode.OK)
                {
                    value = siamGetItemResponse.Value;
                }
                return value;
            }
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "When enabled (default), HP Sure Start will verify the integrity of the HP firmware boot image periodically while the system in the On state with the user operating system active.")]
        public string BootImageRuntimeVerification
        {
            get
            {
                string value = string.Empty;
                // Unlike the pre-boot setting, this value comes back exactly as the adapter read
                // it, with no reverse translation.
                SiamGetItemResponse siamGetItemResponse = GetSureStartPolicyValue("BootImageRuntimeVerification");
                if (siamGetItemResponse.Code == (int)ItemDispositionCode.OK)
                {
                    value = siamGetItemResponse.Value;
                }
                return value;
            }
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "When enabled, HP Sure Start will lock all critical BIOS settings and provide enhanced protection for these settings via the HP Sure Start non-volatile (flash) memory. The BIOS administrator password must be set to enable this setting.")]
        public string SureStartBIOSSettingsProtection
        {
            get
            {
                string value = string.Empty;
                // Keep this spelling identical to the matching case in evaluateGetOperation so
                // that the WMI property and the get task report the same setting.
                SiamGetItemResponse siamGetItemResponse = GetSureStartPolicyValue("SureStartBIOSSettingsProtection");
                if (siamGetItemResponse.Code == (int)ItemDispositionCode.OK)
                {
                    value = siamGetItemResponse.Value;
                }
                return value;
            }
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "Automatic (default): HP Sure Start will automatically repair any firmware integrity issues in the non-volatile (flash) memory. Manual: HP Sure Start will not repair any firmware integrity issues in the non-volatile (flash) memory until the Esc+Windows+UpArrow+DownArrow keys are pressed.")]
        public string SureStartRecoveryPolicy
        {
            get
            {
                string value = string.Empty;
                // Any value returned here is the adapter's raw string; no mapping to the wording
                // in the qualifier text happens in this class.
                SiamGetItemResponse siamGetItemResponse = GetSureStartPolicyValue("SureStartRecoveryPolicy");
                if (siamGetItemResponse.Code == (int)ItemDispositionCode.OK)
                {
                    value = siamGetItemResponse.Value;
                }
                return value;
            }
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "When enabled (default), monitors HP system firmware executing out of main memory while the user operating system is running. Any anomaly detected in HP System firmware that is active while the user operating system is running will result in a Sure Start Security Event being generated.")]
        public string RuntimeFWIntrusionPreventionAndOrDetection
        {
            get
            {
                string value = string.Empty;
                // Each probe performs its own read, so querying all properties of the instance
                // performs one adapter read per property.
                SiamGetItemResponse siamGetItemResponse = GetSureStartPolicyValue("RuntimeFWIntrusionPreventionAndOrDetection");
                if (siamGetItemResponse.Code == (int)ItemDispositionCode.OK)
                {
                    value = siamGetItemResponse.Value;
                }
                return value;
            }
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "Controls HP Sure Start behavior upon identifying a critical security event (any modification to HP firmware) during operating system runtime. Log Event Only: HP Sure Start will log all critical security events in the HP Sure Start Audit Log within the HP Sure Start non-volatile (flash) memory. Log Event and Notify User (default): In addition to logging all critical security events, HP Sure Start will notify the user within the operating system that a critical event has occurred. Log Event and Power Off System: In addition to logging all critical events, HP Sure Start will power off the system upon detecting an HP Sure Start Security Event.")]
        public string SureStartSecurityEventPolicy
        {
            get
            {
                string value = string.Empty;
                // A failed read is logged inside GetSureStartPolicyValue; here the failure shows
                // only as an empty string.
                SiamGetItemResponse siamGetItemResponse = GetSureStartPolicyValue("SureStartSecurityEventPolicy");
                if (siamGetItemResponse.Code == (int)ItemDispositionCode.OK)
                {
                    value = siamGetItemResponse.Value;
                }
                return value;
            }
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "When enabled (not by default), HP Sure Start will monitor the network controller configuration and prompt the local user if any changes are detected compared to the factory configuration.")]
        public string PromptOnNetworkControllerConfigChange
        {
            get
            {
                string value = string.Empty;
                // No default from the qualifier text is substituted when the read fails; the
                // property is then simply empty.
                SiamGetItemResponse siamGetItemResponse = GetSureStartPolicyValue("PromptOnNetworkControllerConfigChange");
                if (siamGetItemResponse.Code == (int)ItemDispositionCode.OK)
                {
                    value = siamGetItemResponse.Value;
                }
                return value;
            }
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "Controls whether BIOS updates are allowed. Disabled (default): HP Sure Start hardware will independently validate any BIOS update and (if valid) HP Sure Start hardware will update the HP Sure Start backup copy of the BIOS. Enabled: the HP BIOS update tools will refuse to update the BIOS. Additionally, in the event an attacker finds a way to replace the BIOS in the system flash with anything other than the version that was present when this setting was enabled, the HP Sure Start hardware will remove the BIOS update from the system flash and replace it with the HP Sure Start backup copy.")]
        public string LockBIOSVersion
        {
            get
            {
                string value = string.Empty;
                // An empty result can mean either an empty firmware value or a failed read;
                // callers that need to tell them apart should use the get task.
                SiamGetItemResponse siamGetItemResponse = GetSureStartPolicyValue("LockBIOSVersion");
                if (siamGetItemResponse.Code == (int)ItemDispositionCode.OK)
                {
                    value = siamGetItemResponse.Value;
                }
                return value;
            }
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "When enabled (not by default), saves the partition table (MBR/GPT) of the system hard drive. If the MBR/GPT gets changed, the user is prompted to authorize restoring the MBR/GPT.")]
        public string SaveRestoreSystemHardDrivePartitionTable
        {
            get
            {
                string value = string.Empty;
                SiamGetItemResponse siamGetItemResponse;
                // The setting read depends on the detected partition style: only GPT selects the
                // GPT setting, while MBR and UNKNOWN, which includes any WMI failure, both fall
                // back to the MBR setting. Detection runs a fresh WMI search on every access.
                if (IdentifyPartitionType() == PartitionType.GPT)
                {
                    siamGetItemResponse = GetSureStartPolicyValue("SaveRestoreSystemHardDriveGPT");
                }
                else
                {
                    siamGetItemResponse = GetSureStartPolicyValue("SaveRestoreSystemHardDriveMBR");
                }
                if (siamGetItemResponse.Code == (int)ItemDispositionCode.OK)
                {
                    value = siamGetItemResponse.Value;
                }
                return value;
            }
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "Provider ID")]
        public override string ID
        {
            // Returns the constant directly, so the value assigned in the constructor has no
            // effect on what WMI reports.
            get { return correlationId; }
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "Sure Start Provider")]
        public override string Description
        {
            // Reports the provider name constant, not the qualifier text.
            get { return name; }
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "HP Inc.")]
        public override string Publisher
        {
            get { return publisher; }
        }

        [ManagementProbe,
            ManagementQualifier("Description", Value = "Provider version")]
        public string Version
        {
            // Read on each access; it is the same version string passed to State.Register at
            // construction.
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }


        /// <summary>
        /// Resolves the partition style of the disk holding the system folder. The folder's root,
        /// e.g. C:\ for C:\Windows\System32, becomes the quoted key "C:" and is matched against the
        /// Dependent path of each logical-disk-to-partition link; the matching link's Antecedent
        /// names the partition, whose Win32_DiskPartition Description decides the result: text
        /// containing GPT gives GPT, anything else gives MBR. If no link matches, UNKNOWN is
        /// returned.
        /// </summary>
        static PartitionType IdentifyPartitionType()
        {
            PartitionType partitiontype = PartitionType.UNKNOWN;
            // Every failure inside, such as a missing property, a path without '=' or a failed WMI
            // query, ends in the catch and yields UNKNOWN rather than an exception for the caller.
            try
            {
                string child_sysdirectory = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                // Dropping the backslash and adding quotes turns C:\ into "C:", the form the drive
                // letter takes after the '=' in a WMI object path such as
                // Win32_LogicalDisk.DeviceID="C:".
                child_sysdirectory = child_sysdirectory.TrimEnd(new[] { '\\' });
                child_sysdirectory = String.Format("\"{0}\"", child_sysdirectory);

                using (ManagementObjectSearcher disksearch = new ManagementObjectSearcher("select * from Win32_DiskDrive"))
                using (ManagementObjectCollection disks = disksearch.Get())
                // The inner association query does not use the disk, so it repeats once per disk.
                // Each repeat reaches the same result and writes the same value again.
                foreach (var disk in disks)
                {
                    // This association query is not filtered by drive, so every link on the
                    // machine is checked against the system drive key.
                    using (var linkSearch = new ManagementObjectSearcher("select * from Win32_LogicalDiskToPartition"))
                    using (ManagementObjectCollection links = linkSearch.Get())
                    foreach (ManagementObject link in links)
                    {
                        // Antecedent is a partition object path, e.g. ending in
                        // Win32_DiskPartition.DeviceID="Disk #0, Partition #2"; its text after the
                        // '=' keeps the quotes.
                        var antecedent = link["Antecedent"];

                        var dependent = link.Properties["Dependent"].Value.ToString();
                        // Split('=') puts the key value at index 1; if the path holds no '=',
                        // indexing throws and the whole search reports UNKNOWN.
                        List<string> parsedvalue = dependent.Split('=').ToList();
                        if (parsedvalue[1].Equals(child_sysdirectory))
                        {
                            string partitiondiskid = antecedent.ToString();
                            List<string> stringVal = partitiondiskid.Split('=').ToList();
                            //stringVal[1] holds the partition disk id
                            string partitionName = stringVal[1].Replace("\"", "");

                            // stringVal[1] still carries its quotes, so it can go straight into
                            // the WQL literal. partitionName is stripped of them so it can be
                            // compared with Name.
                            using (ManagementObjectSearcher innerdisksearch = new ManagementObjectSearcher($"select * from Win32_DiskPartition where DeviceID = {stringVal[1]}"))
                            using (ManagementObjectCollection partitions = innerdisksearch.Get())
                            foreach (var partition in partitions)
                            {
                                // string.Equals(object) is true only when Name is a string with
                                // the same text, so a null Name simply fails the match.
                                if (partitionName.Equals(partition.Properties["Name"].Value))
                                {
                                    State.logger.verbose("IdentifyPartitionType, Name = {0}", partition.Properties["Name"].Value);
                                    State.logger.verbose("IdentifyPartitionType, Description = {0}", partition.Properties["Description"].Value);
                                    State.logger.verbose("IdentifyPartitionType, Type = {0}", partition.Properties["Type"].Value);
                                    // A null Description casts to a null string and Contains then
                                    // throws, which the catch turns into UNKNOWN.
                                    if (((string)partition.Properties["Description"].Value).Contains("GPT"))
                                    {
                                        State.logger.verbose("IdentifyPartitionType, Its GPT partition");
                                        // The variable is overwritten on each match, so with
                                        // several matches the last one decides.
                                        partitiontype = PartitionType.GPT;
                                    }
                                    else
                                    {
                                        State.logger.verbose("IdentifyPartitionType, Its MBR partition");
                                        partitiontype = PartitionType.MBR;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Callers treat UNKNOWN like MBR, so a detection failure routes partition-table
                // reads and writes to the MBR setting.
                partitiontype = PartitionType.UNKNOWN;
            }

            return partitiontype;
        }


        #region Custom methods to interact with DCM HP_BIOSEnumeration + HP_BIOSString

        /// <summary>
        /// Routes one get item by name, matched case-insensitively through ToUpper, e.g.
        /// "lockbiosversion" reaches the LockBIOSVersion read. Recognized items return the
        /// canonical spelling in Name; an unknown name comes back unchanged with UNRECOGNIZED_ITEM,
        /// an empty value and no InterpretAs, so one bad item does not fail the document.
        /// </summary>
        static SiamGetItemResponse evaluateGetOperation(SiamGet operation)
        {
            State.logger.tracein("operation.Name = '{0}'", operation.Name);

            SiamGetItemResponse rsp;

            switch (operation.Name.ToUpper())
            {
                case "BOOTIMAGEPREBOOTVERIFICATION":
                    rsp = GetSureStartPolicyValue("BootImagePreBootVerification");
                    break;
                case "BOOTIMAGERUNTIMEVERIFICATION":
                    rsp = GetSureStartPolicyValue("BootImageRuntimeVerification");
                    break;
                case "SURESTARTBIOSSETTINGSPROTECTION":
                    rsp = GetSureStartPolicyValue("SureStartBIOSSettingsProtection");
                    break;
                case "SURESTARTRECOVERYPOLICY":
                    rsp = GetSureStartPolicyValue("SureStartRecoveryPolicy");
                    break;
                case "RUNTIMEFWINTRUSIONPREVENTIONANDORDETECTION":
                    rsp = GetSureStartPolicyValue("RuntimeFWIntrusionPreventionAndOrDetection");
                    break;
                case "SURESTARTSECURITYEVENTPOLICY":
                    rsp = GetSureStartPolicyValue("SureStartSecurityEventPolicy");
                    break;
                case "PROMPTONNETWORKCONTROLLERCONFIGCHANGE":
                    rsp = GetSureStartPolicyValue("PromptOnNetworkControllerConfigChange");
                    break;
                case "LOCKBIOSVERSION":
                    rsp = GetSureStartPolicyValue("LockBIOSVersion");
                    break;
                case "SAVERESTORESYSTEMHARDDRIVEPARTITIONTABLE":
                    if (IdentifyPartitionType() == PartitionType.GPT)
                    {
                        rsp = GetSureStartPolicyValue("SaveRestoreSystemHardDriveGPT");
                        // Renamed so the caller sees the name it asked for rather than the GPT or
                        // MBR setting actually read.
                        rsp.Name = "SaveRestoreSystemHardDrivePartitionTable";
                    }
                    else
                    {
                        rsp = GetSureStartPolicyValue("SaveRestoreSystemHardDriveMBR");
                        rsp.Name = "SaveRestoreSystemHardDrivePartitionTable";
                    }
                    break;
                default:
                    {
                        State.logger.verbose("Item not recognized: " + operation.Name);

                        rsp = new SiamGetItemResponse()
                        {
                            Code = (int)ItemDispositionCode.UNRECOGNIZED_ITEM,
                            Name = operation.Name,
                            Value = "",
                            Info = SiamDirective.ItemDispositionCodeDictionary[ItemDispositionCode.UNRECOGNIZED_ITEM]
                        };

                        break;
                    }
            }

            State.logger.traceout("SiamGetItemResponse.Code = {0}", rsp.Code);

            return rsp;
        }

        /// <summary>
        /// Builds one get response: the policy name is translated to the firmware setting name and
        /// read through a new get-mode adapter, and on OK only BootImagePreBootVerification is
        /// reverse-translated. On any other code Value stays empty while Code, Subcode and
        /// SubcodeInfo carry the adapter's result. Info is looked up by code, so every code the
        /// adapter can return needs an entry in ItemDispositionCodeDictionary.
        /// </summary>
        static SiamGetItemResponse GetSureStartPolicyValue(string sPolicyName)
        {
            State.logger.tracein("Policy name = '{0}'", sPolicyName);

            ItemDispositionCode iRC = ItemDispositionCode.OK;
            int iSubCode = 0;
            string sSubCodeInfo = string.Empty;

            // A new get-mode adapter per call; nothing is reused between reads.
            var adapter = new BiosWmiAdapter(AdapteeType.BiosWmiGet);
            string sPolicyValue;
            string translatedEnumValue = string.Empty;

            // The canonical name is kept for the response; only the translated one goes to the
            // adapter.
            string translatedPropertyName = policyTranslator.TranslatedPropertyName(sPolicyName);

            iRC = adapter.GetBiosSettingValue(translatedPropertyName, out sPolicyValue, out iSubCode, out sSubCodeInfo);

            if (iRC == ItemDispositionCode.OK)
            {
                State.logger.verbose("Raw policy value = '{0}'", sPolicyValue);

                // Need to translate back to enum
                if (sPolicyName == "BootImagePreBootVerification")
                {
                    // The comparison above is exact and case-sensitive, so callers must pass the
                    // canonical spelling, as the probes and evaluateGetOperation do.
                    translatedEnumValue = policyTranslator.ReverseTranslatedPropertyValue(sPolicyValue);
                }
                else
                {
                    translatedEnumValue = sPolicyValue;
                }

                State.logger.verbose("Translated policy value = '{0}'", translatedEnumValue);
            }

            State.logger.traceout("SiamGetItemResponse.code = {0}.  Value = '{1}'", iRC, translatedEnumValue);

            return new SiamGetItemResponse()
            {
                Code = (int)iRC,
                Name = sPolicyName,
                Value = translatedEnumValue,
                InterpretAs = "string",
                Subcode = iSubCode,
                SubcodeInfo = sSubCodeInfo,
                Info = SiamDirective.ItemDispositionCodeDictionary[iRC]
            };
        }

        /// <summary>
        /// Routes one put item the same way evaluateGetOperation routes reads: case-insensitive
        /// name match, the caller's value and BEAM parameters passed through unchanged, canonical
        /// names in the response, and UNRECOGNIZED_ITEM without any write for unknown names.
        /// </summary>
        static SiamPutItemResponse evaluatePutOperation(SiamPut operation)
        {
            State.logger.tracein("operation.Name = '{0}'", operation.Name);

            SiamPutItemResponse rsp;

            switch (operation.Name.ToUpper())
            {
                case "BOOTIMAGEPREBOOTVERIFICATION":
                    rsp = SetSureStartPolicyValue("BootImagePreBootVerification", operation.Value, operation.BeamParams);
                    break;
                case "BOOTIMAGERUNTIMEVERIFICATION":
                    rsp = SetSureStartPolicyValue("BootImageRuntimeVerification", operation.Value, operation.BeamParams);
                    break;
                case "SURESTARTBIOSSETTINGSPROTECTION":
                    rsp = SetSureStartPolicyValue("SureStartBIOSSettingsProtection", operation.Value, operation.BeamParams);
                    break;
                case "SURESTARTRECOVERYPOLICY":
                    rsp = SetSureStartPolicyValue("SureStartRecoveryPolicy", operation.Value, operation.BeamParams);
                    break;
                case "RUNTIMEFWINTRUSIONPREVENTIONANDORDETECTION":
                    rsp = SetSureStartPolicyValue("RuntimeFWIntrusionPreventionAndOrDetection", operation.Value, operation.BeamParams);
                    break;
                case "SURESTARTSECURITYEVENTPOLICY":
                    rsp = SetSureStartPolicyValue("SureStartSecurityEventPolicy", operation.Value, operation.BeamParams);
                    break;
                case "PROMPTONNETWORKCONTROLLERCONFIGCHANGE":
                    rsp = SetSureStartPolicyValue("PromptOnNetworkControllerConfigChange", operation.Value, operation.BeamParams);
                    break;
                case "LOCKBIOSVERSION":
                    rsp = SetSureStartPolicyValue("LockBIOSVersion", operation.Value, operation.BeamParams);
                    break;
                case "SAVERESTORESYSTEMHARDDRIVEPARTITIONTABLE":
                    // Detection runs again for each write, so a put uses whichever partition style
                    // is found at that moment.
                    if (IdentifyPartitionType() == PartitionType.GPT)
                    {
                        rsp = SetSureStartPolicyValue("SaveRestoreSystemHardDriveGPT", operation.Value, operation.BeamParams);
                        rsp.Name = "SaveRestoreSystemHardDrivePartitionTable";
                    }
                    else
                    {
                        rsp = SetSureStartPolicyValue("SaveRestoreSystemHardDriveMBR", operation.Value, operation.BeamParams);
                        rsp.Name = "SaveRestoreSystemHardDrivePartitionTable";
                    }
                    break;
                default:
                    {
                        State.logger.verbose("Item not recognized: " + operation.Name);
                        // No write is attempted for an unknown item; later items in the same
                        // document still run.
                        rsp = new SiamPutItemResponse()
                        {
                            Code = (int)ItemDispositionCode.UNRECOGNIZED_ITEM,
                            Name = operation.Name,
                            Info = SiamDirective.ItemDispositionCodeDictionary[ItemDispositionCode.UNRECOGNIZED_ITEM]
                        };
                        break;
                    }
            }

            State.logger.traceout("SiamPutItemResponse.Code = {0}", rsp.Code);

            return rsp;
        }

        /// <summary>
        /// Only builds the acknowledgement: exec performs the managed-mode change and nested puts
        /// before calling this. The method name is matched case-sensitively, unlike get and put
        /// item names, so "setcomponentmanagedmode" is unrecognized.
        /// </summary>
        static SiamExecResponseMethodItem evaluateExecOperation(SiamExec operation)
        {
            State.logger.tracein("operation.Method = '{0}'", operation.Method);

            SiamExecResponseMethodItem rsp;
            switch (operation.Method)
            {
                case "SetComponentManagedMode":
                    rsp = new SiamExecResponseMethodItem()
                    {
                        Code = (int)ItemDispositionCode.OK,
                        Method = operation.Method,
                        Info = SiamDirective.ItemDispositionCodeDictionary[ItemDispositionCode.OK]
                    };
                    break;
                default:
                    {
                        State.logger.verbose("Item not recognized: " + operation.Method);
                        rsp = new SiamExecResponseMethodItem()
                        {
                            Code = (int)ItemDispositionCode.UNRECOGNIZED_ITEM,
                            Method = operation.Method,
                            Info = SiamDirective.ItemDispositionCodeDictionary[ItemDispositionCode.UNRECOGNIZED_ITEM]
                        };
                        break;
                    }
            }
            State.logger.traceout("SiamExecResponseMethodItem.Code = {0}", rsp.Code);

            return rsp;
        }

        /// <summary>
        /// Writes one setting through a new set-mode adapter. With at least one BEAM parameter, the
        /// first one's Name, Value and AuthString replace the translated name and value and are
        /// written with BEAM content; further parameters are ignored. Otherwise the translated pair
        /// is written and, if that fails and the translator offers a substitute for the value,
        /// written once more with the substitute.
        /// </summary>
        static SiamPutItemResponse SetSureStartPolicyValue(string sPolicyName, string sPolicyValue, List<BeamParam> BEAMParams = null)
        {
            State.logger.tracein("Policy name = '{0}'.  New value: '{1}'", sPolicyName, sPolicyValue);
            ItemDispositionCode iRC = ItemDispositionCode.OK;
            var adapter = new BiosWmiAdapter(AdapteeType.BiosWmiSet);
            // Both a null list and an empty list select the legacy path.
            var isBEAMRequest = BEAMParams != null && BEAMParams.Count > 0;
            State.logger.tracein(isBEAMRequest ? "Beam is enabled" : "Legacy bios password used");
            int iSubCode = 0;
            string sSubCodeInfo = string.Empty;
            string translatedPropertyName = policyTranslator.TranslatedPropertyName(sPolicyName);
            string translatedPropertyValue = policyTranslator.TranslatedPropertyValue(sPolicyValue);
            State.logger.verbose("Translated policy name = '{0}'", translatedPropertyName);
            State.logger.verbose("Translated policy value = '{0}'", translatedPropertyValue);

            if (isBEAMRequest)
            {
                var firstItem = BEAMParams.First();
                translatedPropertyName = firstItem.Name;
                translatedPropertyValue = firstItem.Value;

                State.logger.verbose("BEAM mode. Setting name = {0} and value = {1}", translatedPropertyName, translatedPropertyValue);

                var authString = firstItem.AuthString;
                // For an AuthString of abc the content is <BEAM/>abc.
                var innerContent = $@"<BEAM/>{authString}"; // intentionally not adding a space 

                iRC = adapter.SetBiosSettingValue(translatedPropertyName, translatedPropertyValue, innerContent, out iSubCode, out sSubCodeInfo);
            }
            else
            {
                // Legacy BIOS password
                iRC = adapter.SetBiosSettingValue(translatedPropertyName, translatedPropertyValue, out iSubCode, out sSubCodeInfo);

                string substitutePropertyValue;
                // The substitute is tried only on the legacy path and only after a non-OK first
                // write; a false return from GetSubstitutePropertyValue skips the retry and keeps
                // the first result.
                if (iRC != ItemDispositionCode.OK && policyTranslator.GetSubstitutePropertyValue(translatedPropertyValue, out substitutePropertyValue))
                {
                    State.logger.verbose("Trying substitute value '{0}' since original value '{1}' failed with code {2}", substitutePropertyValue, translatedPropertyValue, iRC);

                    // Cleared before the retry so the response reports the retry's subcode and
                    // info, even when the retry also fails.
                    iSubCode = 0;
                    sSubCodeInfo = string.Empty;
                    ItemDispositionCode iRCSubstitute = adapter.SetBiosSettingValue(translatedPropertyName, substitutePropertyValue, out iSubCode, out sSubCodeInfo);

                    if (iRCSubstitute == ItemDispositionCode.OK)
                    {
                        State.logger.verbose("Substitute value '{0}' succeeded!", substitutePropertyValue);
                        // Only a successful retry replaces the code. Example: the first write
                        // fails with code X and the retry fails with subcode 5, so the response
                        // carries X with subcode 5 and the retry's info.
                        iRC = iRCSubstitute;
                    }
                }

                State.logger.traceout("SiamPutItemResponse.Code = {0} and iSubcode = {1}, sSubcodeInfo = {2}", iRC, iSubCode, sSubCodeInfo);
            }
            // Name is the canonical policy name; evaluatePutOperation renames partition-table
            // responses afterwards.
            return new SiamPutItemResponse()
            {
                Code = (int)iRC,
                Name = sPolicyName,
                Subcode = iSubCode,
                SubcodeInfo = sSubCodeInfo,
                Info = SiamDirective.ItemDispositionCodeDictionary[iRC]
            };
        }

        #endregion

        #region SIAM methods

        /// <summary>
        /// Decodes the XML as Get directives and answers them in request order, one response each.
        /// A decode failure returns the decoder's code with an empty response; a rollback request
        /// is refused with DOCUMENT_CLASS_VERSION_MISMATCH. Per-item failures show only in item
        /// codes; the return value is what toXml reports.
        /// </summary>
        [ManagementTask]
        public static int get(string xmlDocument, out string xmlResponse)
        {
            State.logger.tracein();

            int retValue;

            DocumentParser parser = new DocumentParser();
            State.logger.verbose("Received GET document: {0}", xmlDocument);

            List<SiamDirective> directives;
            bool rollback = false;

            DocumentDispositionCode rc = parser.DecodeRequestDirectives(xmlDocument, out directives, out rollback, SiamRequestDirectiveType.Get);
            if (rc != DocumentDispositionCode.OK)
            {
                State.logger.verbose("DecodeRequestDirectives() failed to process input.  response = {0}", rc);
                xmlResponse = "";
                retValue = (int)rc;
            }
            else if (rollback)
            {
                State.logger.warning("Rollback not supported on a get operation");
                xmlResponse = "";
                retValue = (int)DocumentDispositionCode.DOCUMENT_CLASS_VERSION_MISMATCH;
            }
            else
            {

                SiamGetResponse rsp = new SiamGetResponse();
                rsp.responses = new List<SiamGetItemResponse>();

                State.logger.verbose("Found {0} directives", directives.Count);
                foreach (SiamDirective directive in directives)
                {
                    // The cast relies on the decoder yielding SiamGet items for a Get request; any
                    // other directive type throws InvalidCastException.
                    SiamGet item = (SiamGet)directive;
                    State.logger.verbose("Adding directive {0}", item.Name);

                    rsp.responses.Add(evaluateGetOperation(item));
                }

                // Passing OK as the document code reports the document as successful even when
                // every item failed; the item codes carry those failures.
                retValue = (int)rsp.toXml(DocumentDispositionCode.OK, out xmlResponse);
            }

            State.logger.traceout("iRet = {0}", retValue);

            return retValue;
        }

        /// <summary>
        /// Same flow as get, for Put directives. Items are written one after another with no
        /// rollback, so a failure in a later item leaves earlier writes in place. exec also calls
        /// this for put documents nested in SetComponentManagedMode.
        /// </summary>
        [ManagementTask]
        public static int put(string xmlDocument, out string xmlResponse)
        {
            State.logger.tracein();
            DocumentParser parser = new DocumentParser();

            int retValue;

            List<SiamDirective> directives;
            bool rollback = false;

            DocumentDispositionCode rc = parser.DecodeRequestDirectives(xmlDocument, out directives, out rollback, SiamRequestDirectiveType.Put);
            if (rc != DocumentDispositionCode.OK)
            {
                State.logger.verbose("DecodeRequestDirectives failed to process input. Response = {0}", rc);
                xmlResponse = "";
                retValue = (int)rc;
            }
            else if (rollback)
            {
                State.logger.warning("Rollback not supported");
                xmlResponse = "";
                retValue = (int)DocumentDispositionCode.DOCUMENT_CLASS_VERSION_MISMATCH;
            }
            else
            {
                SiamPutResponse rsp = new SiamPutResponse();
                rsp.responses = new List<SiamPutItemResponse>();

                State.logger.verbose("Found {0} directives", directives.Count);
                foreach (SiamDirective directive in directives)
                {
                    SiamPut item = (SiamPut)directive;
                    State.logger.verbose("Adding directive {0}", item.Name);

                    rsp.responses.Add(evaluatePutOperation(item));

                }

                // As in get, item failures stay in item codes and do not change the document code
                // returned.
                retValue = (int)rsp.toXml(DocumentDispositionCode.OK, out xmlResponse);
            }

            State.logger.traceout("iRet = {0}", retValue);

            return retValue;
        }

        /// <summary>
        /// Runs exec directives, each answered by exactly one response. For
        /// SetComponentManagedMode, State.managedMode is updated first with
        /// State.RegisteredProviderCorrelationIdentifier; if that returns false, the directive is
        /// answered with UNRECOGNIZED_ITEM and its put parameters are not applied. Any other method
        /// name is answered with UNRECOGNIZED_ITEM by evaluateExecOperation.
        /// </summary>
        [ManagementTask]
        public static int exec(string xmlDocument, out string xmlResponse)
        {
            State.logger.tracein();

            DocumentParser parser = new DocumentParser();

            int retValue;

            List<SiamDirective> directives;

            bool rollback = false;

            DocumentDispositionCode rc = parser.DecodeRequestDirectives(xmlDocument, out directives, out rollback, SiamRequestDirectiveType.Exec);
            if (rc != DocumentDispositionCode.OK)
            {
                State.logger.verbose("DecodeRequestDirectives failed to process input. Response = {0}", rc);
                xmlResponse = "";
                retValue = (int)rc;
            }
            else
            {

                SiamExecResponse rsp = new SiamExecResponse();
                rsp.responses = new List<SiamExecResponseMethodItem>();

                // Rollback is checked only after the decoder succeeds, and the response list built
                // above is then discarded.
                if (rollback)
                {
                    State.logger.warning("Rollback not supported");
                    xmlResponse = "";
                    retValue = (int)DocumentDispositionCode.DOCUMENT_CLASS_VERSION_MISMATCH;
                }
                else
                {
                    State.logger.verbose("Found {0} directives", directives.Count);
                    foreach (SiamDirective directive in directives)
                    {
                        SiamExec item = (SiamExec)directive;
                        // Reset per directive, so a failed nested put marks only its own
                        // directive.
                        bool putFailed = false;
                        if (item.Method.Equals("SetComponentManagedMode"))
                        {
                            if (!State.managedMode.SetComponentManagedMode(item, State.RegisteredProviderCorrelationIdentifier))
                            {
                                SiamExecResponseMethodItem sExecRsp = new SiamExecResponseMethodItem()
                                {
                                    Code = (int)ItemDispositionCode.UNRECOGNIZED_ITEM,
                                    Method = item.Method,
                                    Info = SiamDirective.ItemDispositionCodeDictionary[ItemDispositionCode.UNRECOGNIZED_ITEM]
                                };
                                rsp.responses.Add(sExecRsp);
                                // continue skips the nested puts and the evaluateExecOperation
                                // acknowledgement for this directive.
                                continue;
                            }
                            // Each non-empty "put" parameter holds a full put document that is
                            // applied through put. A refused document or a failed item answers the
                            // method with OperationFailed; the nested response itself is not passed on.
                            foreach (SiamExecParameter b in item.Parameters)
                            {
                                // Parameter names are matched case-sensitively; parameters with
                                // other names are ignored.
                                if (b.Name.Equals("put"))
                                {
                                    if (!string.IsNullOrEmpty(b.Value))
                                    {
                                        State.logger.verbose("SetComponentManagedMode(), b.Name = {0}", b.Name);
                                        State.logger.verbose("SetComponentManagedMode(), b.Value length = {0}", b.Value.Length);

                                        string strPUTXMLDoc = b.Value;
                                        State.logger.verbose("SetComponentManagedMode(), strPUTXMLDoc length = {0}", strPUTXMLDoc.Length);
                                        // The || short-circuits, so the response is parsed only
                                        // when put returned OK; a refused document leaves an empty
                                        // response that XElement.Parse would reject. Every child
                                        // element of the response root must carry a Code
                                        // attribute, since casting a missing attribute to int
                                        // throws. |= keeps a failure once set, e.g. a failed first
                                        // put followed by a successful second still yields
                                        // OperationFailed.
                                        putFailed |= put(strPUTXMLDoc, out xmlResponse) != (int)DocumentDispositionCode.OK
                                            || XElement.Parse(xmlResponse).Elements().Any(e => (int)e.Attribute("Code") != (int)ItemDispositionCode.OK);
                                    }
                                    else
                                    {
                                        State.logger.verbose("SetComponentManagedMode(), b.Value is empty");
                                    }
                                }
                            }

                        }
                        State.logger.verbose("Adding directive {0}", item.Method);
                        // After successful managed-mode handling, this adds the OK
                        // acknowledgement, or OperationFailed when a nested put failed. Both paths
                        // add exactly one response per directive.
                        SiamExecResponseMethodItem execRsp = evaluateExecOperation(item);
                        if (putFailed)
                        {
                            execRsp.Code = (int)ItemDispositionCode.OperationFailed;
                            execRsp.Info = SiamDirective.ItemDispositionCodeDictionary[ItemDispositionCode.OperationFailed];
                        }
                        rsp.responses.Add(execRsp);
                    }

                    // This serialization overwrites any response text left in xmlResponse by
                    // nested puts.
                    retValue = (int)rsp.toXml(DocumentDispositionCode.OK, out xmlResponse);
                }
            }

            State.logger.traceout("iRet = {0}", retValue);

            return retValue;
        }

        #endregion

    }
}
