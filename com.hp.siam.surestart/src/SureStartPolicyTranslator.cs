/*
 * Works out which Sure Start generation (1, 2 or 3) and processor vendor the BIOS exposes by
 * probing generation-specific setting names through a WMI-backed BiosWmiAdapter. It then rewrites
 * generic policy names and values into the form that firmware uses. The constructor runs detection
 * and fills every map once. After that, each translation call switches on the stored level and
 * vendor to choose a map. Any lookup that finds no map or no entry hands back its input unchanged,
 * so callers can pass every name or value through without checking support first.
 */
using System;
using System.Collections.Generic;
using com.hp.dfm.bioswmi;

namespace com.hp.siam.surestart
{
    /// <summary>
    /// Vendor found by detection; SS_VENDOR_UNKNOWN is the field default and stays in place on a
    /// fresh instance when no probe matches.
    /// </summary>
    public enum enSSVendor
    {
        SS_VENDOR_UNKNOWN,
        SS_VENDOR_INTEL,
        SS_VENDOR_AMD
    }

    /// <summary>
    /// One instance holds the detection results and every lookup table; level and vendor do not
    /// change after construction.
    /// </summary>
    public class SureStartPolicyTranslator
    {
        /// <summary>
        /// Read by every translation method, but it only matters for levels 2 and 3, since level 1
        /// lookups ignore it.
        /// </summary>
        enSSVendor m_ssVendor;

        /// <summary>
        /// Name maps go from a generic policy name (the mixed-case public constant) to the BIOS
        /// setting name for one generation and vendor; level 1 has a single map shared by both
        /// vendors.
        /// </summary>
        Dictionary<string, string> m_SS3Intel_SettingNamesMap;
        Dictionary<string, string> m_SS3AMD_SettingNamesMap;
        Dictionary<string, string> m_SS2Intel_SettingNamesMap;
        Dictionary<string, string> m_SS2AMD_SettingNamesMap;
        Dictionary<string, string> m_SS1_SettingNamesMap;
        /// <summary>
        /// Value maps: TranslatedPropertyValue looks the input up by key, while
        /// ReverseTranslatedPropertyValue searches the entries for a matching value and returns its
        /// key.
        /// </summary>
        Dictionary<string, string> m_SS3Intel_SettingValuesMap;
        Dictionary<string, string> m_SS3AMD_SettingValuesMap;
        Dictionary<string, string> m_SS2Intel_SettingValuesMap;
        Dictionary<string, string> m_SS2AMD_SettingValuesMap;
        Dictionary<string, string> m_SS1_SettingValuesMap;
        /// <summary>
        /// Pairs of alternative spellings, each mapped to the other, read only by
        /// GetSubstitutePropertyValue.
        /// </summary>
        Dictionary<string, string> m_ValueSubstitutionsMap;


        /// <summary>
        /// Each policy has a public generic name, an upper-case form of it, and five BIOS names,
        /// one per generation and vendor; the BIOS name NOT_SUPPORTED marks a policy that
        /// generation lacks and is returned as the translated name for it.
        /// </summary>
        public const string PROPNAME_BOOT_IMAGE_PREBOOT_VERIFICATION = "BootImagePreBootVerification";
        public const string PROPNAME_BOOT_IMAGE_PREBOOT_VERIFICATION_UPPER = "BOOTIMAGEPREBOOTVERIFICATION";
        /// <summary>
        /// All five BIOS names are identical here, so this policy translates to the same string
        /// whatever level and vendor are detected.
        /// </summary>
        const string PROPNAME_SS3INTEL_BOOT_IMAGE_PREBOOT_VERIFICATION   = "Verify Boot Block on every boot";
        const string PROPNAME_SS3AMD_BOOT_IMAGE_PREBOOT_VERIFICATION     = "Verify Boot Block on every boot";
        const string PROPNAME_SS2INTEL_BOOT_IMAGE_PREBOOT_VERIFICATION   = "Verify Boot Block on every boot";
        const string PROPNAME_SS2AMD_BOOT_IMAGE_PREBOOT_VERIFICATION     = "Verify Boot Block on every boot";
        const string PROPNAME_SS1_BOOT_IMAGE_PREBOOT_VERIFICATION        = "Verify Boot Block on every boot";

        public const string PROPNAME_BOOT_IMAGE_RUNTIME_VERIFICATION = "BootImageRuntimeVerification";
        public const string PROPNAME_BOOT_IMAGE_RUNTIME_VERIFICATION_UPPER = "BOOTIMAGERUNTIMEVERIFICATION";
        /// <summary>
        /// Only the Intel maps give a real name here; SS3 AMD, SS2 AMD and SS1 lookups of
        /// BootImageRuntimeVerification return NOT_SUPPORTED.
        /// </summary>
        const string PROPNAME_SS3INTEL_BOOT_IMAGE_RUNTIME_VERIFICATION   = "Dynamic Runtime Scanning of Boot Block";
        const string PROPNAME_SS3AMD_BOOT_IMAGE_RUNTIME_VERIFICATION     = "NOT_SUPPORTED";
        const string PROPNAME_SS2INTEL_BOOT_IMAGE_RUNTIME_VERIFICATION   = "Dynamic Runtime Scanning of Boot Block";
        const string PROPNAME_SS2AMD_BOOT_IMAGE_RUNTIME_VERIFICATION     = "NOT_SUPPORTED";
        const string PROPNAME_SS1_BOOT_IMAGE_RUNTIME_VERIFICATION        = "NOT_SUPPORTED";

        public const string PROPNAME_SURE_START_BIOS_SETTINGS_PROTECTION = "SureStartBIOSSettingsProtection";
        public const string PROPNAME_SURE_START_BIOS_SETTINGS_PROTECTION_UPPER = "SURESTARTBIOSSETTINGSPROTECTION";
        const string PROPNAME_SS3INTEL_SURE_START_BIOS_SETTINGS_PROTECTION = "Sure Start BIOS Settings Protection";
        const string PROPNAME_SS3AMD_SURE_START_BIOS_SETTINGS_PROTECTION = "Sure Start BIOS Settings Protection";
        const string PROPNAME_SS2INTEL_SURE_START_BIOS_SETTINGS_PROTECTION = "NOT_SUPPORTED";
        const string PROPNAME_SS2AMD_SURE_START_BIOS_SETTINGS_PROTECTION = "NOT_SUPPORTED";
        const string PROPNAME_SS1_SURE_START_BIOS_SETTINGS_PROTECTION = "NOT_SUPPORTED";

        public const string PROPNAME_SURE_START_RECOVERY_POLICY = "SureStartRecoveryPolicy";
        public const string PROPNAME_SURE_START_RECOVERY_POLICY_UPPER = "SURESTARTRECOVERYPOLICY";
        const string PROPNAME_SS3INTEL_SURE_START_RECOVERY_POLICY = "BIOS Data Recovery Policy";
        const string PROPNAME_SS3AMD_SURE_START_RECOVERY_POLICY = "BIOS Data Recovery Policy";
        const string PROPNAME_SS2INTEL_SURE_START_RECOVERY_POLICY = "BIOS Data Recovery Policy";
        const string PROPNAME_SS2AMD_SURE_START_RECOVERY_POLICY = "BIOS Data Recovery Policy";
        const string PROPNAME_SS1_SURE_START_RECOVERY_POLICY = "BIOS Data Recovery Policy";

        public const string PROPNAME_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION = "RuntimeFWIntrusionPreventionAndOrDetection";
        public const string PROPNAME_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION_UPPER = "RUNTIMEFWINTRUSIONPREVENTIONANDORDETECTION";
        /// <summary>
        /// The SS3 Intel and SS3 AMD names differ here, and that difference is what lets the first
        /// two detection probes tell the vendors apart at level 3.
        /// </summary>
        const string PROPNAME_SS3INTEL_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION= "Enhanced HP Firmware Runtime Intrusion Prevention and Detection";
        const string PROPNAME_SS3AMD_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION = "HP Firmware Runtime Intrusion Detection";
        const string PROPNAME_SS2INTEL_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION= "NOT_SUPPORTED";
        const string PROPNAME_SS2AMD_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION = "NOT_SUPPORTED";
        const string PROPNAME_SS1_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION = "NOT_SUPPORTED";

        public const string PROPNAME_SURE_START_SECURITY_EVENT_POLICY = "SureStartSecurityEventPolicy";
        public const string PROPNAME_SURE_START_SECURITY_EVENT_POLICY_UPPER = "SURESTARTSECURITYEVENTPOLICY";
        const string PROPNAME_SS3INTEL_SURE_START_SECURITY_EVENT_POLICY = "Sure Start Security Event Policy";
        const string PROPNAME_SS3AMD_SURE_START_SECURITY_EVENT_POLICY = "Sure Start Security Event Policy";
        const string PROPNAME_SS2INTEL_SURE_START_SECURITY_EVENT_POLICY = "NOT_SUPPORTED";
        const string PROPNAME_SS2AMD_SURE_START_SECURITY_EVENT_POLICY = "NOT_SUPPORTED";
        const string PROPNAME_SS1_SURE_START_SECURITY_EVENT_POLICY = "NOT_SUPPORTED";

        public const string PROPNAME_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE = "PromptOnNetworkControllerConfigChange";
        public const string PROPNAME_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE_UPPER = "PROMPTONNETWORKCONTROLLERCONFIGCHANGE";
        const string PROPNAME_SS3INTEL_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE   = "Prompt on Network Controller Configuration Change";
        const string PROPNAME_SS3AMD_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE     = "NOT_SUPPORTED";
        /// <summary>
        /// SS2 Intel shares this name with SS3 Intel, so detection has to probe the SS3 names
        /// before this one.
        /// </summary>
        const string PROPNAME_SS2INTEL_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE   = "Prompt on Network Controller Configuration Change";
        const string PROPNAME_SS2AMD_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE     = "NOT_SUPPORTED";
        const string PROPNAME_SS1_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE        = "NOT_SUPPORTED";

        public const string PROPNAME_LOCK_BIOS_VERSION = "LockBIOSVersion";
        public const string PROPNAME_LOCK_BIOS_VERSION_UPPER = "LOCKBIOSVERSION";
        const string PROPNAME_SS3INTEL_LOCK_BIOS_VERSION = "Lock BIOS Version";
        const string PROPNAME_SS3AMD_LOCK_BIOS_VERSION = "Lock BIOS Version";
        const string PROPNAME_SS2INTEL_LOCK_BIOS_VERSION = "Lock BIOS Version";
        const string PROPNAME_SS2AMD_LOCK_BIOS_VERSION = "Lock BIOS Version";
        const string PROPNAME_SS1_LOCK_BIOS_VERSION = "Lock BIOS Version";

        public const string PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_PARTITION_TABLE = "SaveRestoreSystemHardDrivePartitionTable";
        public const string PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_PARTITION_TABLE_UPPER = "SAVERESTORESYSTEMHARDDRIVEPARTITIONTABLE";
        /// <summary>
        /// Only this MBR name, not the PartitionTable name above it, is a key in the name maps, so
        /// the PartitionTable name passes through TranslatedPropertyName unchanged.
        /// </summary>
        public const string PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR = "SaveRestoreSystemHardDriveMBR";
        public const string PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR_UPPER = "SAVERESTORESYSTEMHARDDRIVEMBR";
        const string PROPNAME_SS3INTEL_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR = "Save/Restore MBR of System Hard Drive";
        const string PROPNAME_SS3AMD_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR = "Save/Restore MBR of System Hard Drive";
        const string PROPNAME_SS2INTEL_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR = "Save/Restore MBR of System Hard Drive";
        const string PROPNAME_SS2AMD_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR = "Save/Restore MBR of System Hard Drive";
        /// <summary>
        /// The SS1 spelling differs from the other four by wording and case, which the last
        /// detection probe relies on; the other four are identical.
        /// </summary>
        const string PROPNAME_SS1_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR = "Save/Restore MBR of the system Hard Drive";

        public const string PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT = "SaveRestoreSystemHardDriveGPT";
        public const string PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT_UPPER = "SAVERESTORESYSTEMHARDDRIVEGPT";
        const string PROPNAME_SS3INTEL_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT = "Save/Restore GPT of System Hard Drive";
        const string PROPNAME_SS3AMD_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT   = "Save/Restore GPT of System Hard Drive";
        const string PROPNAME_SS2INTEL_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT = "NOT_SUPPORTED";
        const string PROPNAME_SS2AMD_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT   = "NOT_SUPPORTED";
        const string PROPNAME_SS1_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT      = "NOT_SUPPORTED";

        /// <summary>
        /// -1 means detection has not run; 0 means no probe matched and no name translation
        /// happens; 1 to 3 select the maps.
        /// </summary>
        int m_ssLevel=-1;

        /// <summary>
        /// Each construction issues up to five WMI setting reads, so creating instances repeatedly
        /// repeats the BIOS queries.
        /// </summary>
        public SureStartPolicyTranslator()
        {
            DetermineSSLevelAndVendor();

            InitializeTranslationMaps();
        }

        public int GetSureStartLevel()
        {
            // Re-detects only while the level is -1; detection assigns 0 to 3 in every branch, so
            // a constructed instance returns its cached level without querying again.
            if (-1 == m_ssLevel)
            {
                DetermineSSLevelAndVendor();
            }
            return m_ssLevel;
        }


        /// <summary>
        /// Probes setting names in a fixed order and stops at the first one that
        /// GetBiosSettingValue reports as Success; the setting's value is read into sPolicyName,
        /// but only the success of the read decides the outcome.
        /// </summary>
        void DetermineSSLevelAndVendor()
        {
            State.logger.tracein();

            BiosWmiAdapter biosWmiAdapter = new BiosWmiAdapter(AdapteeType.WMI);
            String sPolicyName;

            // Order matters because probe names overlap: the SS2 Intel probe name is also the SS3
            // Intel network prompt name, and the SS2 AMD probe name is also the SS3 and SS2 Intel
            // MBR name, so checking those earlier could report level 2 when a level 3 name is also
            // present.
            if (ItemDispositionCode.Success == biosWmiAdapter.GetBiosSettingValue(PROPNAME_SS3INTEL_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION, out sPolicyName))
            {
                m_ssLevel = 3;
                m_ssVendor = enSSVendor.SS_VENDOR_INTEL;
            }
            else if (ItemDispositionCode.Success == biosWmiAdapter.GetBiosSettingValue(PROPNAME_SS3AMD_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION, out sPolicyName))
            {
                m_ssLevel = 3;
                m_ssVendor = enSSVendor.SS_VENDOR_AMD;
            }
            else if (ItemDispositionCode.Success == biosWmiAdapter.GetBiosSettingValue(PROPNAME_SS2INTEL_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE, out sPolicyName))
            {
                m_ssLevel = 2;
                m_ssVendor = enSSVendor.SS_VENDOR_INTEL;
            }
            else if (ItemDispositionCode.Success == biosWmiAdapter.GetBiosSettingValue(PROPNAME_SS2AMD_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR, out sPolicyName))
            {
                m_ssLevel = 2;
                m_ssVendor = enSSVendor.SS_VENDOR_AMD;
            }
            else if (ItemDispositionCode.Success == biosWmiAdapter.GetBiosSettingValue(PROPNAME_SS1_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR, out sPolicyName))
            {
                // Level 1 records Intel, although level 1 lookups never read the vendor.
                m_ssLevel = 1;
                m_ssVendor = enSSVendor.SS_VENDOR_INTEL;
            }
            else
            {
                // The vendor is not touched, so on a new instance it stays SS_VENDOR_UNKNOWN;
                // TranslatedPropertyName then returns every name as given.
                m_ssLevel = 0;
            }

            State.logger.traceout("Sure Start level = {0}.  Vendor = {1}", m_ssLevel, m_ssVendor);
        }

        /// <summary>
        /// Fills the five name maps with the same ten generic keys, then the value and substitution
        /// maps; it reads no detection state, so every map exists whatever level was found.
        /// </summary>
        void InitializeTranslationMaps()
        {
            
            m_SS3Intel_SettingNamesMap = new Dictionary<string, string>();
            // Uses indexer assignment rather than Add, so a repeated key overwrites the earlier
            // entry instead of throwing.
            m_SS3Intel_SettingNamesMap[PROPNAME_BOOT_IMAGE_PREBOOT_VERIFICATION     ] = PROPNAME_SS3INTEL_BOOT_IMAGE_PREBOOT_VERIFICATION;
            m_SS3Intel_SettingNamesMap[PROPNAME_BOOT_IMAGE_RUNTIME_VERIFICATION     ] = PROPNAME_SS3INTEL_BOOT_IMAGE_RUNTIME_VERIFICATION;
            m_SS3Intel_SettingNamesMap[PROPNAME_SURE_START_BIOS_SETTINGS_PROTECTION ] = PROPNAME_SS3INTEL_SURE_START_BIOS_SETTINGS_PROTECTION;
            m_SS3Intel_SettingNamesMap[PROPNAME_SURE_START_RECOVERY_POLICY          ] = PROPNAME_SS3INTEL_SURE_START_RECOVERY_POLICY;
            m_SS3Intel_SettingNamesMap[PROPNAME_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION] = PROPNAME_SS3INTEL_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION;
            m_SS3Intel_SettingNamesMap[PROPNAME_SURE_START_SECURITY_EVENT_POLICY    ] = PROPNAME_SS3INTEL_SURE_START_SECURITY_EVENT_POLICY;
            m_SS3Intel_SettingNamesMap[PROPNAME_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE] = PROPNAME_SS3INTEL_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE;
            m_SS3Intel_SettingNamesMap[PROPNAME_LOCK_BIOS_VERSION                   ] = PROPNAME_SS3INTEL_LOCK_BIOS_VERSION;
            m_SS3Intel_SettingNamesMap[PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR  ] = PROPNAME_SS3INTEL_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR;
            m_SS3Intel_SettingNamesMap[PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT  ] = PROPNAME_SS3INTEL_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT;

            m_SS3AMD_SettingNamesMap = new Dictionary<string, string>();
            m_SS3AMD_SettingNamesMap[PROPNAME_BOOT_IMAGE_PREBOOT_VERIFICATION     ] = PROPNAME_SS3AMD_BOOT_IMAGE_PREBOOT_VERIFICATION;
            m_SS3AMD_SettingNamesMap[PROPNAME_BOOT_IMAGE_RUNTIME_VERIFICATION     ] = PROPNAME_SS3AMD_BOOT_IMAGE_RUNTIME_VERIFICATION;
            m_SS3AMD_SettingNamesMap[PROPNAME_SURE_START_BIOS_SETTINGS_PROTECTION ] = PROPNAME_SS3AMD_SURE_START_BIOS_SETTINGS_PROTECTION;
            m_SS3AMD_SettingNamesMap[PROPNAME_SURE_START_RECOVERY_POLICY          ] = PROPNAME_SS3AMD_SURE_START_RECOVERY_POLICY;
            m_SS3AMD_SettingNamesMap[PROPNAME_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION] = PROPNAME_SS3AMD_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION;
            m_SS3AMD_SettingNamesMap[PROPNAME_SURE_START_SECURITY_EVENT_POLICY    ] = PROPNAME_SS3AMD_SURE_START_SECURITY_EVENT_POLICY;
            m_SS3AMD_SettingNamesMap[PROPNAME_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE] = PROPNAME_SS3AMD_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE;
            m_SS3AMD_SettingNamesMap[PROPNAME_LOCK_BIOS_VERSION                   ] = PROPNAME_SS3AMD_LOCK_BIOS_VERSION;
            m_SS3AMD_SettingNamesMap[PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR  ] = PROPNAME_SS3AMD_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR;
            m_SS3AMD_SettingNamesMap[PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT  ] = PROPNAME_SS3AMD_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT;

            m_SS2Intel_SettingNamesMap = new Dictionary<string, string>();
            m_SS2Intel_SettingNamesMap[PROPNAME_BOOT_IMAGE_PREBOOT_VERIFICATION  ] = PROPNAME_SS2INTEL_BOOT_IMAGE_PREBOOT_VERIFICATION;
            m_SS2Intel_SettingNamesMap[PROPNAME_BOOT_IMAGE_RUNTIME_VERIFICATION  ] = PROPNAME_SS2INTEL_BOOT_IMAGE_RUNTIME_VERIFICATION;
            m_SS2Intel_SettingNamesMap[PROPNAME_SURE_START_BIOS_SETTINGS_PROTECTION] = PROPNAME_SS2INTEL_SURE_START_BIOS_SETTINGS_PROTECTION;
            m_SS2Intel_SettingNamesMap[PROPNAME_SURE_START_RECOVERY_POLICY       ] = PROPNAME_SS2INTEL_SURE_START_RECOVERY_POLICY;
            m_SS2Intel_SettingNamesMap[PROPNAME_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION] = PROPNAME_SS2INTEL_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION;
            m_SS2Intel_SettingNamesMap[PROPNAME_SURE_START_SECURITY_EVENT_POLICY ] = PROPNAME_SS2INTEL_SURE_START_SECURITY_EVENT_POLICY;
            m_SS2Intel_SettingNamesMap[PROPNAME_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE] = PROPNAME_SS2INTEL_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE;
            m_SS2Intel_SettingNamesMap[PROPNAME_LOCK_BIOS_VERSION                ] = PROPNAME_SS2INTEL_LOCK_BIOS_VERSION;
            m_SS2Intel_SettingNamesMap[PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR ] = PROPNAME_SS2INTEL_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR;
            m_SS2Intel_SettingNamesMap[PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT ] = PROPNAME_SS2INTEL_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT;

            m_SS2AMD_SettingNamesMap = new Dictionary<string, string>();
            m_SS2AMD_SettingNamesMap[PROPNAME_BOOT_IMAGE_PREBOOT_VERIFICATION  ] = PROPNAME_SS2AMD_BOOT_IMAGE_PREBOOT_VERIFICATION;
            m_SS2AMD_SettingNamesMap[PROPNAME_BOOT_IMAGE_RUNTIME_VERIFICATION  ] = PROPNAME_SS2AMD_BOOT_IMAGE_RUNTIME_VERIFICATION;
            m_SS2AMD_SettingNamesMap[PROPNAME_SURE_START_BIOS_SETTINGS_PROTECTION] = PROPNAME_SS2AMD_SURE_START_BIOS_SETTINGS_PROTECTION;
            m_SS2AMD_SettingNamesMap[PROPNAME_SURE_START_RECOVERY_POLICY       ] = PROPNAME_SS2AMD_SURE_START_RECOVERY_POLICY;
            m_SS2AMD_SettingNamesMap[PROPNAME_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION] = PROPNAME_SS2AMD_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION;
            m_SS2AMD_SettingNamesMap[PROPNAME_SURE_START_SECURITY_EVENT_POLICY ] = PROPNAME_SS2AMD_SURE_START_SECURITY_EVENT_POLICY;
            m_SS2AMD_SettingNamesMap[PROPNAME_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE] = PROPNAME_SS2AMD_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE;
            m_SS2AMD_SettingNamesMap[PROPNAME_LOCK_BIOS_VERSION                ] = PROPNAME_SS2AMD_LOCK_BIOS_VERSION;
            m_SS2AMD_SettingNamesMap[PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR ] = PROPNAME_SS2AMD_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR;
            m_SS2AMD_SettingNamesMap[PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT ] = PROPNAME_SS2AMD_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT;

            m_SS1_SettingNamesMap = new Dictionary<string, string>();
            m_SS1_SettingNamesMap[PROPNAME_BOOT_IMAGE_PREBOOT_VERIFICATION  ] = PROPNAME_SS1_BOOT_IMAGE_PREBOOT_VERIFICATION;
            m_SS1_SettingNamesMap[PROPNAME_BOOT_IMAGE_RUNTIME_VERIFICATION  ] = PROPNAME_SS1_BOOT_IMAGE_RUNTIME_VERIFICATION;
            m_SS1_SettingNamesMap[PROPNAME_SURE_START_BIOS_SETTINGS_PROTECTION] = PROPNAME_SS1_SURE_START_BIOS_SETTINGS_PROTECTION;
            m_SS1_SettingNamesMap[PROPNAME_SURE_START_RECOVERY_POLICY       ] = PROPNAME_SS1_SURE_START_RECOVERY_POLICY;
            m_SS1_SettingNamesMap[PROPNAME_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION] = PROPNAME_SS1_RUNTIME_FW_INTRUSION_PREVENTION_ANDOR_DETECTION;
            m_SS1_SettingNamesMap[PROPNAME_SURE_START_SECURITY_EVENT_POLICY ] = PROPNAME_SS1_SURE_START_SECURITY_EVENT_POLICY;
            m_SS1_SettingNamesMap[PROPNAME_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE] = PROPNAME_SS1_PROMPT_ON_NETWORK_CONTROLLER_CONFIG_CHANGE;
            m_SS1_SettingNamesMap[PROPNAME_LOCK_BIOS_VERSION                ] = PROPNAME_SS1_LOCK_BIOS_VERSION;
            m_SS1_SettingNamesMap[PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR ] = PROPNAME_SS1_SAVE_RESTORE_SYSTEM_HARD_DRIVE_MBR;
            m_SS1_SettingNamesMap[PROPNAME_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT ] = PROPNAME_SS1_SAVE_RESTORE_SYSTEM_HARD_DRIVE_GPT;


            /*
             * Note: There is no value translation for SS3.  Everything is the same.
             */

            m_SS3Intel_SettingValuesMap = new Dictionary<string, string>();

            m_SS3AMD_SettingValuesMap = new Dictionary<string, string>();

            // Starts empty; the AMD and SS1 value maps below are copies taken from it, so entries
            // added here before those copies carry into both, while later additions stay in this
            // map only.
            m_SS2Intel_SettingValuesMap = new Dictionary<string, string>();


            // The copy constructor gives an independent dictionary, so later changes to one map
            // never affect the other.
            m_SS2AMD_SettingValuesMap = new Dictionary<string, string>(m_SS2Intel_SettingValuesMap);

            m_SS1_SettingValuesMap = new Dictionary<string, string>(m_SS2Intel_SettingValuesMap);

            // Each spelling maps to its partner and back, for example Enable gives Enabled and
            // Enabled gives Enable; keys are case-sensitive, which is why Log Event Only and Log
            // Event only need separate entries.
            m_ValueSubstitutionsMap = new Dictionary<string, string>();
            m_ValueSubstitutionsMap["Enable"]        = "Enabled";
            m_ValueSubstitutionsMap["Enabled"]       = "Enable";
            m_ValueSubstitutionsMap["Disable"]       = "Disabled";
            m_ValueSubstitutionsMap["Disabled"]      = "Disable";
            m_ValueSubstitutionsMap["Log Event Only"] = "Log Event only";
            m_ValueSubstitutionsMap["Log Event only"] = "Log Event Only";
            m_ValueSubstitutionsMap["Log Event and Notify User"] = "Log Event and notify user";
            m_ValueSubstitutionsMap["Log Event and notify user"] = "Log Event and Notify User";
            m_ValueSubstitutionsMap["Log Event and Power Off System"] = "Log Event and power off system";
            m_ValueSubstitutionsMap["Log Event and power off system"] = "Log Event and Power Off System";
        }

        /// <summary>
        /// Maps a generic policy name to the BIOS setting name for the detected level and vendor.
        /// Example: BootImageRuntimeVerification becomes Dynamic Runtime Scanning of Boot Block on
        /// SS2 Intel but NOT_SUPPORTED on SS2 AMD. Lookups are case-sensitive, so the _UPPER forms
        /// are not found and come back unchanged.
        /// </summary>
        public string TranslatedPropertyName(string sOrigName)
        {
            State.logger.verbose("TranslatedPropertyName(), Policy name = {0}'", sOrigName);

            // This initial copy is lost whenever TryGetValue runs, because TryGetValue writes its
            // out argument even on a miss.
            string sTranslatedName = sOrigName;
            bool bFound = false;

            // Levels 2 and 3 need a known vendor; with SS_VENDOR_UNKNOWN neither branch runs and
            // bFound stays false.
            switch (m_ssLevel)
            {
                case 3:
                    if (enSSVendor.SS_VENDOR_INTEL == m_ssVendor)
                    {
                        // A null name throws ArgumentNullException from TryGetValue here and in
                        // the other lookups; at level 0 the null is returned instead.
                        bFound = m_SS3Intel_SettingNamesMap.TryGetValue(sOrigName, out sTranslatedName);
                    }
                    else if (enSSVendor.SS_VENDOR_AMD == m_ssVendor)
                    {
                        bFound = m_SS3AMD_SettingNamesMap.TryGetValue(sOrigName, out sTranslatedName);
                    }
                    break;

                case 2:
                    if (enSSVendor.SS_VENDOR_INTEL == m_ssVendor)
                    {
                        bFound = m_SS2Intel_SettingNamesMap.TryGetValue(sOrigName, out sTranslatedName);
                    }
                    else if (enSSVendor.SS_VENDOR_AMD == m_ssVendor)
                    {
                        bFound = m_SS2AMD_SettingNamesMap.TryGetValue(sOrigName, out sTranslatedName);
                    }
                    break;

                // Level 1 uses one map for both vendors.
                case 1:
                    bFound = m_SS1_SettingNamesMap.TryGetValue(sOrigName, out sTranslatedName);
                    break;

                // Level 0, and any unexpected level, performs no lookup.
                case 0:
                default:
                    break;
            }


            // On a miss TryGetValue sets the out string to null, so the original name is restored
            // here; without this step, unknown names would come back as null.
            if (!bFound)
            {
                sTranslatedName = sOrigName;
            }

            State.logger.verbose("TranslatedPropertyName(), sOrigName ={0}, sTranslatedName ={1}, bFound ={2}",
                sOrigName, sTranslatedName, bFound);

            return sTranslatedName;
        }


        /// <summary>
        /// Looks the value up in the value map for the detected level and vendor and returns the
        /// mapped value, or the input on a miss; the same null-restore step as in
        /// TranslatedPropertyName applies.
        /// </summary>
        public string TranslatedPropertyValue(string sOrigValue)
        {
            string sTranslatedValue = sOrigValue;
            bool bFound = false;

            State.logger.verbose("TranslatedPropertyValue(), Policy name = {0}'", sOrigValue);

            // There is no case 3, so at level 3 the value always passes through unchanged, which
            // matches the note in InitializeTranslationMaps.
            switch (m_ssLevel)
            {
                case 2:
                    if (enSSVendor.SS_VENDOR_INTEL == m_ssVendor)
                    {
                        bFound = m_SS2Intel_SettingValuesMap.TryGetValue(sOrigValue, out sTranslatedValue);
                    }
                    else if (enSSVendor.SS_VENDOR_AMD == m_ssVendor)
                    {
                        bFound = m_SS2AMD_SettingValuesMap.TryGetValue(sOrigValue, out sTranslatedValue);
                    }
                    break;

                case 1:
                    bFound = m_SS1_SettingValuesMap.TryGetValue(sOrigValue, out sTranslatedValue);
                    break;

                default:
                    break;
            }


            // Restores the input after a miss, because TryGetValue left null in the out string.
            if (!bFound)
            {
                sTranslatedValue = sOrigValue;
            }

            State.logger.verbose("TranslatedPropertyValue(), sOrigValue ={0}, sTranslatedValue ={1}, bFound ={2}",
                sOrigValue, sTranslatedValue, bFound);

            return sTranslatedValue;
        }

        /// <summary>
        /// Inverse of TranslatedPropertyValue: finds an entry whose mapped value equals the input
        /// and returns its key, or returns the input if none matches. Levels 0 and 3, an unknown
        /// vendor, or an empty map all give back the input. The comparison uses string ==, so it is
        /// ordinal and case-sensitive, and a null input is compared rather than throwing.
        /// </summary>
        public string ReverseTranslatedPropertyValue(string sOrigValue)
        {
            string sTranslatedValue = sOrigValue;
            Dictionary<string, string> mapToUse = null;


            // No default case is needed, because mapToUse stays null for any level other than 1 or
            // 2.
            switch (m_ssLevel)
            {
                case 2:
                    if (enSSVendor.SS_VENDOR_INTEL == m_ssVendor)
                    {
                        mapToUse = m_SS2Intel_SettingValuesMap;
                    }
                    else if (enSSVendor.SS_VENDOR_AMD == m_ssVendor)
                    {
                        mapToUse = m_SS2AMD_SettingValuesMap;
                    }
                    break;

                case 1:
                    mapToUse = m_SS1_SettingValuesMap;


                    break;
            }

            if (null != mapToUse)
            {
                // This is a linear scan, since dictionaries index only by key; if two keys share
                // the same value, which one is returned depends on enumeration order.
                foreach (KeyValuePair<string, string> kvp in mapToUse)
                {
                    if (sOrigValue == kvp.Value)
                    {
                        sTranslatedValue = kvp.Key;
                        break;
                    }

                }
            }

            return sTranslatedValue;
        }


        /// <summary>
        /// Returns true and the alternate spelling for a known value, for example Disabled gives
        /// Disable; for any other value it returns false and sSubstValue is null. A null argument
        /// throws ArgumentNullException. The result does not depend on level or vendor.
        /// </summary>
        public bool GetSubstitutePropertyValue(string sOrigValue, out string sSubstValue)
        {
            return m_ValueSubstitutionsMap.TryGetValue(sOrigValue, out sSubstValue);
        }
    }
}
