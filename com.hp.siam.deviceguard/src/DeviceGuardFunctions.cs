/*
 * Each check or change returns a DGErrorcodes value and starts from a failure default (or success
 * for the setters). Any exception is caught and logged, so callers get a code instead of a throw.
 * The firmware steps go through BiosWmiAdapter: a WMI-type adapter reads, and a BiosWmiSet adapter
 * writes. The Windows features are queried and switched through the DISMFunctions singleton, and
 * the registry request flag is a DWORD under the DeviceGuard key. GetDeviceGuardStatus joins the
 * registry flag with CheckWindowsFeatures, so it reports Enabled only when both agree. iProcessID
 * is static state shared with DISMFunctions.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

using com.hp.siam.models;
using com.hp.dfm.bioswmi;

namespace com.hp.siam.deviceguard
{
    /// <summary>
    /// The checks and setup steps behind HP_DeviceGuardPolicy, and the DISM API declarations that
    /// DISMFunctions calls.
    /// </summary>
    public static class DeviceGuardFunctions
    {
        /// <summary>
        /// Both feature names are used for querying and switching, always in this order: Hyper-V
        /// first, then Isolated User Mode.
        /// </summary>
        private const string HyperVFeature = "Microsoft-Hyper-V-Hypervisor";
        private const string IsolatedUserModeFeature = "IsolatedUserMode";
        /// <summary>
        /// Used relative to HKLM by SetRegistryStatus and with an explicit HKEY_LOCAL_MACHINE
        /// prefix by GetDeviceGuardStatus, so both touch the same value.
        /// </summary>
        private const string DeviceGuardKey = @"SYSTEM\CurrentControlSet\Control\DeviceGuard";
        private const string VbsValueName = "EnableVirtualizationBasedSecurity";

        // The BIOS steps in the order of their DGErrorcodes, 5 to 12. The step number is the index
        // plus one.
        private static readonly (string Name, string Value, DGErrorcodes Code)[] BiosSteps =
        {
            ("Virtualization Technology (VTx)", "Enable", DGErrorcodes.DG_ERROR_BIOS_CPU_VIRTUALISATION),
            ("TPM Device", "Available", DGErrorcodes.DG_ERROR_BIOS_TPM),
            ("USB Storage Boot", "Disable", DGErrorcodes.DG_ERROR_BIOS_USB_DEVICE_BOOT),
            ("Network (PXE) Boot", "Disable", DGErrorcodes.DG_ERROR_BIOS_PXE_BOOT),
            ("Floppy Boot", "Disable", DGErrorcodes.DG_ERROR_BIOS_FLOPPY_BOOT),
            ("Optical Disk Boot", "Disable", DGErrorcodes.DG_ERROR_BIOS_CDROM_BOOT),
            ("Boot Mode", "UEFI Native (Without CSM)", DGErrorcodes.DG_ERROR_BIOS_BOOT_MODE),
            ("Secure Boot", "Enable", DGErrorcodes.DG_ERROR_BIOS_SECURE_BOOT)
        };

        /// <summary>
        /// The process that has called DismInitialize; DISMFunctions compares it with the current one.
        /// </summary>
        public static int iProcessID;

        /// <summary>
        /// Only the reboot-required success result is named here, and it takes its value from
        /// WinError.
        /// </summary>
        public enum DismErrors : uint
        {
            DISM_ERROR_SUCCESS_REBOOT_REQUIRED = WinError.ERROR_SUCCESS_REBOOT_REQUIRED
        }

        /// <summary>
        /// Tells DismEnableFeature and DismGetFeatureInfo how to read their identifier argument:
        /// not at all, as a package name, or as a package path.
        /// </summary>
        public enum DismPackageIdentifier
        {
            None = 0,
            Name = 1,
            Path = 2
        }

        /// <summary>
        /// A DISM session handle. DISMFunctions.Dispose closes the session itself, so releasing the
        /// handle does not close it again.
        /// </summary>
        public sealed class DismSession : SafeHandleZeroOrMinusOneIsInvalid
        {
            /// <summary>
            /// Passing true makes the SafeHandle own the handle, so ReleaseHandle runs when the
            /// handle is released or finalized.
            /// </summary>
            public DismSession() : base(true)
            {
            }

            protected override bool ReleaseHandle()
            {
                return true;
            }
        }

        public static class DismNativeMethods
        {
            public enum DismPackageFeatureState
            {
                NotPresent = 0,
                UninstallPending = 1,
                Staged = 2,
                Removed = 3,
                Installed = 4,
                InstallPending = 5,
                Superseded = 6,
                PartiallyInstalled = 7
            }

            /// <summary>
            /// The sequential layout, 4-byte packing and Unicode strings must match the native
            /// structure that DismGetFeatureInfo returns. Reordering or retyping any field would
            /// misread every field after it.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 4)]
            public struct DismFeatureInfo
            {
                public string FeatureName;
                public DismPackageFeatureState FeatureState;
                public string DisplayName;
                public string Description;
                public uint RestartRequired;        // DismRestartType
                public IntPtr CustomProperty;       // DismCustomProperty*
                public uint CustomPropertyCount;
            }

            /// <summary>
            /// A delegate passed to the DISM calls must stay referenced for as long as DISM may
            /// invoke it, or it can be collected while native code still holds it.
            /// </summary>
            [UnmanagedFunctionPointer(CallingConvention.StdCall)]
            public delegate void DismProgressCallback(uint current, uint total, IntPtr userData);

            [DllImport("DismApi.dll", CharSet = CharSet.Unicode)]
            public static extern int DismInitialize(uint logLevel, string logFilePath, string scratchDirectory);

            [DllImport("DismApi.dll", CharSet = CharSet.Unicode)]
            public static extern int DismOpenSession(string imagePath, string windowsDirectory, string systemDrive, out DismSession session);

            /// <summary>
            /// Takes a raw IntPtr rather than a DismSession, so closing a session does not go
            /// through the SafeHandle release path.
            /// </summary>
            [DllImport("DismApi.dll", CharSet = CharSet.Unicode)]
            public static extern int DismCloseSession(IntPtr session);

            [DllImport("DismApi.dll", CharSet = CharSet.Unicode)]
            public static extern uint DismEnableFeature(DismSession session, string featureName, string identifier, DismPackageIdentifier packageIdentifier,
                bool limitAccess, string[] sourcePaths, uint sourcePathCount, bool enableAll, SafeWaitHandle cancelEvent, DismProgressCallback progress, IntPtr userData);

            [DllImport("DismApi.dll", CharSet = CharSet.Unicode)]
            public static extern int DismDisableFeature(DismSession session, string featureName, string packageName, bool removePayload,
                SafeWaitHandle cancelEvent, DismProgressCallback progress, IntPtr userData);

            /// <summary>
            /// On success, featureInfo points to DISM-owned memory holding a DismFeatureInfo, which
            /// has to be freed with DismDelete.
            /// </summary>
            [DllImport("DismApi.dll", CharSet = CharSet.Unicode)]
            public static extern int DismGetFeatureInfo(DismSession session, string featureName, string identifier, DismPackageIdentifier packageIdentifier, out IntPtr featureInfo);

            [DllImport("DismApi.dll", CharSet = CharSet.Unicode)]
            public static extern int DismDelete(IntPtr dismStructure);
        }

        /// <summary>
        /// "Enabled" when the registry asks for virtualization-based security and both Windows
        /// features are on, else "Disabled".
        /// </summary>
        public static string GetDeviceGuardStatus()
        {
            State.logger.tracein();
            string status = "Disabled";
            try
            {
                // A null default makes a missing key and a missing value look the same. The int
                // pattern rejects them and any non-DWORD kind. For example, a DWORD of 1 moves on
                // to the feature check, while 0 or 2 leaves the result Disabled.
                object vbs = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + DeviceGuardKey, VbsValueName, null);
                // Short-circuits, so DISM is queried only when the registry flag is 1.
                if (vbs is int i && i == 1 && CheckWindowsFeatures() == 0)
                {
                    status = "Enabled";
                }
            }
            catch (Exception ex)
            {
                // On an exception the status stays Disabled.
                State.logger.error("GetDeviceGuardStatus(), exception: {0}", ex.Message);
            }
            State.logger.traceout("status = {0}", status);
            return status;
        }

        public static DGErrorcodes CheckWindowsVersion()
        {
            State.logger.tracein();
            // Stays unsupported when the query returns no rows or throws.
            DGErrorcodes ret = DGErrorcodes.DG_NOT_SUPPORTED_OS;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\cimv2", "SELECT * FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject os in searcher.Get())
                    {
                        Version version;
                        string text = Convert.ToString(os["Version"]);
                        State.logger.verbose("CheckWindowsVersion(), Version = '{0}'", text);
                        // Example: "10.0.19045" parses to 10.0.19045, which is at least 10.0
                        // because a set build outranks the unset build of 10.0. "6.3.9600" fails
                        // the test. A later row cannot undo an earlier success.
                        if (Version.TryParse(text, out version) && version >= new Version(10, 0))
                        {
                            ret = DGErrorcodes.DG_OPERATION_SUCCESS;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                State.logger.error("CheckWindowsVersion(), exception: {0}", ex.Message);
            }
            State.logger.traceout("ret = {0}", ret);
            return ret;
        }

        /// <summary>
        /// A display driver version starts with its WDDM version times ten; virtualization-based
        /// security needs WDDM 2.0, so every controller must report 20 or more.
        /// </summary>
        public static DGErrorcodes CheckVideoController()
        {
            State.logger.tracein();
            // Success needs at least one controller and no outdated one, so a query with no rows
            // also reports an outdated driver.
            DGErrorcodes ret = DGErrorcodes.DG_OUTDATED_GRAPHICS_DRIVER;
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\cimv2", "SELECT * FROM Win32_VideoController"))
                {
                    bool found = false, outdated = false;
                    foreach (ManagementObject controller in searcher.Get())
                    {
                        int wddm;
                        // Convert.ToString turns a missing DriverVersion into an empty string,
                        // which then fails the parse and counts as outdated.
                        string driverVersion = Convert.ToString(controller["DriverVersion"]);
                        State.logger.verbose("CheckVideoController(), '{0}' DriverVersion = '{1}'", controller["Name"], driverVersion);
                        found = true;
                        // Example: "27.20.100.8935" gives 27, which passes. "9.18.13.4195" gives
                        // 9, and a first part that is not a number also counts, so either marks
                        // the whole result outdated.
                        if (!int.TryParse(driverVersion.Split('.')[0], out wddm) || wddm < 20)
                        {
                            outdated = true;
                        }
                    }
                    if (found && !outdated)
                    {
                        ret = DGErrorcodes.DG_OPERATION_SUCCESS;
                    }
                }
            }
            catch (Exception ex)
            {
                State.logger.error("CheckVideoController(), exception: {0}", ex.Message);
            }
            State.logger.traceout("ret = {0}", ret);
            return ret;
        }

        /// <summary>
        /// Brings each BIOS setting the firmware has to its Device Guard value, stopping at the
        /// first failed write, whose step number and setting name go out.
        /// </summary>
        public static DGErrorcodes CheckSetBiosSettings(out int stepNum, out string stepName, List<BeamParam> beamParams)
        {
            State.logger.tracein();
            stepNum = 0;
            stepName = string.Empty;
            // Steps run in table order, so the step number reported for a failure matches the
            // table index plus one.
            for (int i = 0; i < BiosSteps.Length; i++)
            {
                var step = BiosSteps[i];
                string current;
                // A setting that cannot be read is taken as absent from this firmware and skipped,
                // not failed.
                if (new BiosWmiAdapter(AdapteeType.WMI).GetBiosSettingValue(step.Name, out current) != ItemDispositionCode.Success)
                {
                    State.logger.verbose("CheckSetBiosSettings(), '{0}' not present, skipped", step.Name);
                    continue;
                }
                // An exact, case-sensitive comparison: a current value of "enable" differs from
                // "Enable" and is written again.
                if (current == step.Value)
                {
                    State.logger.verbose("CheckSetBiosSettings(), '{0}' already '{1}'", step.Name, current);
                    continue;
                }

                int subcode;
                string subcodeInfo;
                ItemDispositionCode rc;
                // The write needs a BiosWmiSet adapter, because only the non-WMI types create the
                // configuration object that writes.
                BiosWmiAdapter setter = new BiosWmiAdapter(AdapteeType.BiosWmiSet);
                // beamParams may be null, which sends every write without a password. Otherwise
                // the first BeamParam whose Name equals the setting name supplies the auth string,
                // behind the fixed "<BEAM/>" prefix.
                BeamParam beam = beamParams?.Find(b => b.Name == step.Name);
                if (beam != null)
                {
                    rc = setter.SetBiosSettingValue(step.Name, step.Value, "<BEAM/>" + beam.AuthString, out subcode, out subcodeInfo);
                }
                else
                {
                    rc = setter.SetBiosSettingValue(step.Name, step.Value, out subcode, out subcodeInfo);
                }
                State.logger.verbose("CheckSetBiosSettings(), set '{0}' = '{1}', rc = {2}, subcode = {3} '{4}'", step.Name, step.Value, rc, subcode, subcodeInfo);
                // Example: a failed write of "Network (PXE) Boot", at index 3, gives stepNum 4 and
                // returns DG_ERROR_BIOS_PXE_BOOT. Earlier writes stay in place and later steps are
                // not tried.
                if (rc != ItemDispositionCode.Success)
                {
                    stepNum = i + 1;
                    stepName = step.Name;
                    State.logger.traceout("ret = {0}", step.Code);
                    return step.Code;
                }
            }
            // Also reached when every step was skipped or already matched.
            State.logger.traceout("ret = {0}", DGErrorcodes.DG_OPERATION_SUCCESS);
            return DGErrorcodes.DG_OPERATION_SUCCESS;
        }

        public static DGErrorcodes SetRegistryStatus(int value)
        {
            State.logger.tracein("value = {0}", value);
            DGErrorcodes ret = DGErrorcodes.DG_OPERATION_SUCCESS;
            try
            {
                // CreateSubKey opens the key writable, or creates it first if it is missing.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DeviceGuardKey))
                {
                    // Written as a DWORD, so GetDeviceGuardStatus later reads it back as an int
                    // and compares it with 1.
                    key.SetValue(VbsValueName, value, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                State.logger.error("SetRegistryStatus(), exception: {0}", ex.Message);
                // Any failure, such as missing rights or a failed key creation, maps to this one
                // code.
                ret = DGErrorcodes.DG_ERROR_SETTING_REGISTRY;
            }
            State.logger.traceout("ret = {0}", ret);
            return ret;
        }

        /// <summary>
        /// 0 when Hyper-V hypervisor and Isolated User Mode are both enabled, else 1.
        /// </summary>
        public static int CheckWindowsFeatures()
        {
            State.logger.tracein();
            int ret = 1;
            try
            {
                bool hyperV, isolatedUserMode;
                DISMFunctions dism = DISMFunctions.GetInstance();
                // Short-circuits: Isolated User Mode is queried only after Hyper-V reads as
                // enabled. A failed query counts the same as a disabled feature.
                if (dism.GetWindowsFeature(HyperVFeature, out hyperV) && hyperV
                    && dism.GetWindowsFeature(IsolatedUserModeFeature, out isolatedUserMode) && isolatedUserMode)
                {
                    ret = 0;
                }
            }
            catch (Exception ex)
            {
                // On an exception the result stays 1, so the features count as not enabled.
                State.logger.error("CheckWindowsFeatures(), exception: {0}", ex.Message);
            }
            State.logger.traceout("ret = {0}", ret);
            return ret;
        }

        public static DGErrorcodes SetWindowsFeatures(bool on)
        {
            State.logger.tracein("on = {0}", on);
            DGErrorcodes ret = DGErrorcodes.DG_OPERATION_SUCCESS;
            try
            {
                DISMFunctions dism = DISMFunctions.GetInstance();
                // The same order holds for turning on and off. When Hyper-V fails, Isolated User
                // Mode is left untouched and that failure's code is returned.
                if (!dism.SetWindowsFeature(HyperVFeature, on))
                {
                    ret = DGErrorcodes.DG_ERROR_SETTING_HYPERV;
                }
                else if (!dism.SetWindowsFeature(IsolatedUserModeFeature, on))
                {
                    ret = DGErrorcodes.DG_ERROR_SETTING_ISOLATED_USER_MODE;
                }
            }
            catch (Exception ex)
            {
                State.logger.error("SetWindowsFeatures(), exception: {0}", ex.Message);
                // An exception may come after Hyper-V was already switched, so that feature can be
                // left changed.
                ret = DGErrorcodes.DG_ERROR_EXCEPTION_HANDLED;
            }
            State.logger.traceout("ret = {0}", ret);
            return ret;
        }
    }
}
