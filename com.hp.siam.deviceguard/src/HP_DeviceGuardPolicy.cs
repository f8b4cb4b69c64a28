/*
 * Exposes Device Guard status and activation as a singleton WMI provider with three task methods,
 * get, put and exec, that each take an XML request document and return an XML response.
 * DocumentParser splits each document into directives, and each directive goes to one of three
 * private evaluators. The evaluators call DeviceGuardFunctions and turn the resulting DGErrorcodes
 * into response items, using a static table for the message text. State, shared across the
 * process, holds the logger, the one-time provider registration and the managed-mode handler. exec
 * can hand an embedded put document straight to put, so one call can read the status, change
 * settings, or do both.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Management.Instrumentation;
using System.Reflection;

using com.hp.siam.contracts;
using com.hp.siam.core;
using com.hp.siam.models;

using com.hp.dfm.bioswmi;

namespace com.hp.siam.deviceguard
{
    [ManagementEntity(Name = "HP_DeviceGuardPolicy", Singleton = true)]
    [ManagementQualifier("Description", Value = "Windows 10 DeviceGuard")]
    public class HP_DeviceGuardPolicy : SW_ManagedServiceBase, IzGenericSingletonServiceContract
    {
        internal const string name = "HP_DeviceGuardPolicyProvider";
        internal const string identifier = "hp-deviceguard-policy-provider";
        internal const string correlationId = "34ce59a4-0268-4429-b932-e328435d30e0";
        internal const string publisher = "HP Inc.";
        /// <summary>
        /// Supplies the Info text for every response built from a DGErrorcodes value. Lookups use
        /// the indexer, so any code that DeviceGuardFunctions returns must have an entry here, or
        /// building the response throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<DGErrorcodes, string> DeviceGuardErrorCodeDictionary = new Dictionary<DGErrorcodes, string>()
        {
            { DGErrorcodes.DG_OPERATION_SUCCESS , "OK"},
            { DGErrorcodes.DG_ERROR_FAILED_ITEM_NOT_KNOWN, "Item is not known." },
            { DGErrorcodes.DG_NOT_SUPPORTED_OS, "Not supported OS."},
            { DGErrorcodes.DG_ERROR_NOT_SUPPORTED_CPU, "Not supported CPU."},
            { DGErrorcodes.DG_OUTDATED_GRAPHICS_DRIVER, "Outdated Graphics Driver."},
            { DGErrorcodes.DG_ERROR_BIOS_CPU_VIRTUALISATION, "Failed to enable BIOS CPU virtualisation."},
            { DGErrorcodes.DG_ERROR_BIOS_TPM, "Failed to set BIOS TPM Device as Available."},
            { DGErrorcodes.DG_ERROR_BIOS_USB_DEVICE_BOOT, "Failed to disable BIOS USB device boot."},
            { DGErrorcodes.DG_ERROR_BIOS_PXE_BOOT, "Failed to disable BIOS PXE boot."},
            { DGErrorcodes.DG_ERROR_BIOS_FLOPPY_BOOT, "Failed to disable BIOS Floppy boot."},
            { DGErrorcodes.DG_ERROR_BIOS_CDROM_BOOT, "Failed to disable BIOS CD-ROM boot."},
            { DGErrorcodes.DG_ERROR_BIOS_BOOT_MODE, "Failed to change BIOS Boot Mode to UEFI Native (Wintout CSM)."},
            { DGErrorcodes.DG_ERROR_BIOS_SECURE_BOOT, "Failed to enable BIOS SecureBoot."},
            { DGErrorcodes.DG_ERROR_SETTING_HYPERV, "Failed to set HyperV" },
            { DGErrorcodes.DG_ERROR_SETTING_ISOLATED_USER_MODE, "Failed to set Isolated User Mode." },
            { DGErrorcodes.DG_ERROR_SETTING_REGISTRY, "Error in setting Registry value." },
            { DGErrorcodes.DG_ERROR_SETTING_WINDOWS_FEATURES, "Failed to set Windows features."},
            { DGErrorcodes.DG_ERROR_EXCEPTION_HANDLED, "Received Exception." }
        };

        #region Constructors
        /// <summary>
        /// WMI calls this to bind the singleton instance. Registration goes through State only
        /// while State.IsRegistered is false, so creating more instances in the same process does
        /// not register the provider again.
        /// </summary>
        [ManagementBind]
        public HP_DeviceGuardPolicy() : base()
        {
            State.logger.tracein();
            this.ID = correlationId;
            if (!State.IsRegistered)
            {
                // The version and type GUID are read at run time, so the registered version
                // follows the built assembly and needs no edit here.
                var assembly = Assembly.GetExecutingAssembly();
                string version = assembly.GetName().Version.ToString();
                var correlationIdentifier = typeof(HP_DeviceGuardPolicy).GUID;
                State.Register(identifier, name, version, publisher, correlationId, correlationIdentifier);
            }
            State.logger.traceout();
        }
        #endregion

        #region Properties
        [ManagementConfiguration]
        [ManagementQualifier("Description", Value = "Device Guard Status")]
        public string DeviceGuardStatus
        {
            get
            {
                State.logger.verbose("DeviceGuardStatus() Constructor, before get() method");
                // The value is fetched again on every read, so WMI clients always see the current
                // status and never a cached one.
                string ret = DeviceGuardFunctions.GetDeviceGuardStatus();
                State.logger.verbose("DeviceGuardStatus() Constructor, after get() method");
                return ret;
            }
            set
            {
                State.logger.verbose("DeviceGuardStatus() Constructor, inside set() method");
                // Reads the flag but stores nothing, so writing this property leaves Device Guard
                // unchanged. Changes go through the put task and its ACTIVATEDEVICEGUARD item.
                bool isAllowed = State.IsI1Allowed;
            }
        }

        [ManagementProbe]
        [ManagementQualifier("Description", Value = publisher)]
        public override string Publisher
        {
            get { return HP_DeviceGuardPolicy.publisher; }
        }

        [ManagementProbe]
        [ManagementQualifier("Description", Value = "DeviceGuard Provider")]
        public override string Description
        {
            get { return HP_DeviceGuardPolicy.name; }
        }

        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Provider ID")]
        public override string ID
        {
            get { return HP_DeviceGuardPolicy.correlationId; }
        }

        [ManagementProbe]
        [ManagementQualifier("Description", Value = "Provider version")]
        public string Version
        {
            // Reads the executing assembly's version on each access, so it matches the string
            // passed to State.Register in the constructor.
            get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }
        #endregion  // properties

        #region Directive methods
        /// <summary>
        /// Builds one response item for one GET directive. The item name is matched without regard
        /// to case, so "deviceGuardStatus" also matches. A non-null Name is required, because
        /// ToUpper is called on it. Any other name gives DG_ERROR_FAILED_ITEM_NOT_KNOWN with an
        /// empty Value.
        /// </summary>
        private static SiamGetItemResponse evaluateGetOperation(SiamGet operation)
        {
            State.logger.tracein("operation.Name = '{0}'", operation.Name);
            SiamGetItemResponse item;

            if (operation.Name.ToUpper() == "DEVICEGUARDSTATUS")
            {
                // The status read itself reports no error code, so a recognised item is always
                // marked as success whatever text GetDeviceGuardStatus returns.
                DGErrorcodes statusCode = DGErrorcodes.DG_OPERATION_SUCCESS;

                item = new SiamGetItemResponse
                {
                    Code = (int)statusCode,
                    Name = operation.Name,
                    Value = DeviceGuardFunctions.GetDeviceGuardStatus(),
                    InterpretAs = "string",
                    Info = DeviceGuardErrorCodeDictionary[statusCode]
                };
            }

            else
            {
                State.logger.verbose("Get item not recognized: " + operation.Name);

                item = new SiamGetItemResponse
                {
                    Code = (int)DGErrorcodes.DG_ERROR_FAILED_ITEM_NOT_KNOWN,
                    Name = operation.Name,
                    Value = "",
                    Info = DeviceGuardErrorCodeDictionary[DGErrorcodes.DG_ERROR_FAILED_ITEM_NOT_KNOWN]
                };
            }

            State.logger.traceout("SiamGetItemResponse.Code = {0} and value = {1}", item.Code, item.Value);
            return item;
        }

        /// <summary>
        /// Handles one PUT directive. Only ACTIVATEDEVICEGUARD is recognised, and its Value selects
        /// ENABLE or DISABLE, compared without case. Subcode and SubcodeInfo are filled only by
        /// CheckSetBiosSettings. They stay 0 and empty when that step is not reached, or when a
        /// later step fails.
        /// </summary>
        private static SiamPutItemResponse evaluatePutOperation(SiamPut operation)
        {
            State.logger.tracein("operation.Name = '{0}'", operation.Name);
            SiamPutItemResponse item;
            int lastFailedStepNum = 0;
            string lastFailedStepName = string.Empty;
            // Name and Value must be non-null, because ToUpper is called on both.
            if (operation.Name.ToUpper() == "ACTIVATEDEVICEGUARD")
            {
                DGErrorcodes statusCode = DGErrorcodes.DG_OPERATION_SUCCESS;

                State.logger.verbose("received DEVICEGUARDSTATUS as {0}", operation.Value);

                // The enable steps run in order, and the else-if chain stops at the first step
                // whose code is not success. That code becomes the response code. For example, if
                // CheckVideoController returns DG_OUTDATED_GRAPHICS_DRIVER, BIOS, registry and
                // features are never touched, and the Info is "Outdated Graphics Driver.".
                if (operation.Value.ToUpper().Equals("ENABLE"))
                {
                    if ((statusCode = DeviceGuardFunctions.CheckWindowsVersion()) != DGErrorcodes.DG_OPERATION_SUCCESS)
                    {
                        State.logger.error("evaluatePutOperation(), error in CheckWindowsVersion(), ret = '{0}'", statusCode);
                    }

                    else if ((statusCode = DeviceGuardFunctions.CheckVideoController()) != DGErrorcodes.DG_OPERATION_SUCCESS)
                    {
                        State.logger.error("evaluatePutOperation(), error in CheckVideoController(), ret = '{0}'", statusCode);
                    }

                    else if ((statusCode = DeviceGuardFunctions.CheckSetBiosSettings(out lastFailedStepNum, out lastFailedStepName, operation.BeamParams)) != DGErrorcodes.DG_OPERATION_SUCCESS)
                    {
                        State.logger.error("evaluatePutOperation(), error in CheckSetBiosSettings(), ret = '{0}'", statusCode);
                    }

                    else if ((statusCode = DeviceGuardFunctions.SetRegistryStatus(1)) != DGErrorcodes.DG_OPERATION_SUCCESS)
                    {
                        State.logger.error("evaluatePutOperation(), error in SetRegistryStatus(), ret = '{0}'", statusCode);
                    }

                    else if (DeviceGuardFunctions.CheckWindowsFeatures() == 1)
                    {
                        statusCode = DeviceGuardFunctions.SetWindowsFeatures(true);
                        if (statusCode != DGErrorcodes.DG_OPERATION_SUCCESS)
                        {
                            State.logger.error("evaluatePutOperation(), error in SetWindowsFeatures(), ret = '{0}'", statusCode);
                        }
                    }
                }
                else if (operation.Value.ToUpper().Equals("DISABLE"))
                {
                    // Disabling clears the registry value first and turns off Windows features
                    // only if that worked. It runs no OS, video or BIOS checks, and it does not
                    // undo BIOS settings.
                    if ((statusCode = DeviceGuardFunctions.SetRegistryStatus(0)) != DGErrorcodes.DG_OPERATION_SUCCESS)
                    {
                        State.logger.error("evaluatePutOperation(), error in SetRegistryStatus(), ret = '{0}'", statusCode);
                    }
                    else if ((statusCode = DeviceGuardFunctions.SetWindowsFeatures(false)) != DGErrorcodes.DG_OPERATION_SUCCESS)
                    {
                        State.logger.error("evaluatePutOperation(), error in SetWindowsFeatures(), ret = '{0}'", statusCode);
                    }
                }
                // If Value is neither ENABLE nor DISABLE, no branch runs and statusCode is still
                // DG_OPERATION_SUCCESS, so the item reports OK although nothing was changed.
                item = new SiamPutItemResponse
                {

                    Code = (int)statusCode,
                    Name = operation.Name,
                    Subcode = lastFailedStepNum,
                    SubcodeInfo = lastFailedStepName,
                    Info = DeviceGuardErrorCodeDictionary[statusCode]
                };
            }
            else
            {
                State.logger.verbose("Put item not recognized: " + operation.Name);

                item = new SiamPutItemResponse
                {
                    Code = (int)DGErrorcodes.DG_ERROR_FAILED_ITEM_NOT_KNOWN,
                    Name = operation.Name, 
                    Info = DeviceGuardErrorCodeDictionary[DGErrorcodes.DG_ERROR_FAILED_ITEM_NOT_KNOWN]
                };
            }

            State.logger.traceout("SiamPutItemResponse.Code = {0}", item.Code);
            return item;
        }

        /// <summary>
        /// Only SetComponentManagedMode yields OK. Every other method name yields OperationFailed
        /// with the shared disposition text. The comparison is exact and case-sensitive, unlike the
        /// get and put item names.
        /// </summary>
        private static SiamExecResponseMethodItem evaluateExecOperation(SiamExec operation)
        {
            State.logger.tracein("operation.Method = '{0}'", operation.Method);
            SiamExecResponseMethodItem item;
            if (operation.Method == "SetComponentManagedMode")
            {
                item = new SiamExecResponseMethodItem
                {
                    Code = (int)ItemDispositionCode.OK,
                    Method = operation.Method,
                    Info = SiamDirective.ItemDispositionCodeDictionary[ItemDispositionCode.OK]
                };
            }
            else
            {
                item = new SiamExecResponseMethodItem
                {
                    Code = (int)ItemDispositionCode.OperationFailed,
                    Method = operation.Method,
                    Info = SiamDirective.ItemDispositionCodeDictionary[ItemDispositionCode.OperationFailed]
                };
            }
            State.logger.traceout("SiamExecResponseMethodItem.Code = {0}", item.Code);
            return item;
        }
        #endregion // Directive methods

        #region Signed methods

        /// <summary>
        /// Decodes the document as GET directives and evaluates each one in order, adding one
        /// response item per directive. The return value is the parser's disposition code when
        /// decoding fails, OperationFailed when rollback is requested, and otherwise the result of
        /// toXml.
        /// </summary>
        [ManagementTask]
        public static int get(string xmlDocument, out string xmlResponse)
        {
            State.logger.tracein();
            int iRet;

            DocumentParser reqParser = new DocumentParser();
            List<SiamDirective> directives;
            bool isRollbackNeeded = false;
            State.logger.verbose("Received GET document: {0}", xmlDocument);

            // Both the error branch and the rollback branch set xmlResponse to an empty string, so
            // callers must check the return code before parsing the response.
            DocumentDispositionCode response = reqParser.DecodeRequestDirectives(xmlDocument, out directives, out isRollbackNeeded, SiamRequestDirectiveType.SiamGet);
            if (response != DocumentDispositionCode.OK)
            {
                State.logger.verbose("DecodeRequestDirectives() failed to process input.  response = {0}", response);
                xmlResponse = "";
                iRet = (int)response;
            }
            else if (isRollbackNeeded)
            {
                State.logger.warning("Rollback not supported on a get operation");
                xmlResponse = "";
                iRet = (int)DocumentDispositionCode.OperationFailed;
            }
            else
            {
                SiamGetResponse resp = new SiamGetResponse();
                resp.responses = new List<SiamGetItemResponse>();
                State.logger.verbose("Found {0} directives", directives.Count);
                foreach (SiamDirective ditem in directives)
                {
                    // The cast relies on the parser producing only SiamGet objects when it is
                    // asked for SiamRequestDirectiveType.SiamGet.
                    SiamGet item = (SiamGet)ditem;
                    resp.responses.Add(evaluateGetOperation(item));
                }
                // The success path returns here, so the traceout below runs only for the failure
                // branches.
                return (int)resp.toXml(DocumentDispositionCode.Success, out xmlResponse);
            }

            State.logger.traceout("iRet = {0}", iRet);
            return iRet;

        }

        /// <summary>
        /// Decodes PUT directives and applies each one through evaluatePutOperation. Every
        /// directive gets a response item, even after an earlier one has failed. Parse failures and
        /// rollback requests return before any directive runs, with an empty xmlResponse.
        /// </summary>
        [ManagementTask]
        public static int put(String xmlDocument, out String xmlResponse)
        {
            State.logger.tracein();

            bool isRollbackNeeded = false;
            SiamPutItemResponse item;
            // Starts at 0 so that the loop takes the first item code that differs from
            // DG_OPERATION_SUCCESS and keeps it.
            int returnCode = 0;
            DocumentParser reqParser = new DocumentParser();
            List<SiamDirective> directives;
            DocumentDispositionCode response = reqParser.DecodeRequestDirectives(xmlDocument, out directives, out isRollbackNeeded, SiamRequestDirectiveType.SiamPut);
            if (response != DocumentDispositionCode.OK)
            {
                State.logger.verbose("DecodeRequestDirectives failed to process input. Response = {0}", response);
                xmlResponse = "";
                returnCode = (int)response;
            }
            else if (isRollbackNeeded)
            {
                State.logger.verbose("We don't support rollback currently, failing the request.");
                xmlResponse = "";
                returnCode = (int)DocumentDispositionCode.OperationFailed;
            }
            else
            {
                SiamPutResponse resp = new SiamPutResponse();
                resp.responses = new List<SiamPutItemResponse>();

                // Directives are applied one at a time in document order. Each one may change
                // BIOS, registry and Windows features before the next starts. The first failing
                // directive's code is returned.
                foreach (SiamDirective ditem in directives)
                {
                    item = evaluatePutOperation((SiamPut)ditem);
                    resp.responses.Add(item);
                    if (returnCode == (int)DGErrorcodes.DG_OPERATION_SUCCESS)
                    {
                        returnCode = item.Code;
                    }
                }
                // The toXml result is not used as the return value here, unlike in get and exec.
                // Callers receive the directive code worked out above.
                resp.toXml(DocumentDispositionCode.Success, out xmlResponse);
            }

            return returnCode;
        }

        /// <summary>
        /// Decodes EXEC directives. SetComponentManagedMode goes to the managed-mode handler. For
        /// any other method, each non-empty "put" parameter is run as a full PUT document through
        /// put.
        /// </summary>
        [ManagementTask]
        public static int exec(String xmlDocument, out String xmlResponse)
        {
            State.logger.tracein();

            int iRet;
            DocumentParser reqParser = new DocumentParser();
            List<SiamDirective> directives;
            bool isRollbackNeeded = false;
            DocumentDispositionCode response = reqParser.DecodeRequestDirectives(xmlDocument, out directives, out isRollbackNeeded, SiamRequestDirectiveType.SiamExec);
            if (response != DocumentDispositionCode.OK)
            {
                State.logger.verbose("DecodeRequestDirectives failed to process input. Response = {0}", response);
                xmlResponse = "";
                iRet = (int)response;
            }
            else
            {
                SiamExecResponse resp = new SiamExecResponse();
                resp.responses = new List<SiamExecResponseMethodItem>();

                // The rollback check is made after the response object is created, but on this
                // path the response is still returned empty, with OperationFailed.
                if (isRollbackNeeded)
                {
                    State.logger.warning("Rollback not supported");
                    xmlResponse = "";
                    iRet = (int)DocumentDispositionCode.OperationFailed;
                }
                else
                {
                    State.logger.verbose("Found {0} directives", directives.Count);
                    foreach (SiamDirective ditem in directives)
                    {
                        SiamExec item = (SiamExec)ditem;
                        if (item.Method.Equals("SetComponentManagedMode"))
                        {
                            // When the handler refuses, a failure item is added and continue skips
                            // evaluateExecOperation. Each directive therefore adds exactly one
                            // response item, whether it fails or succeeds.
                            if (!State.managedMode.SetComponentManagedMode(item, State.RegisteredProviderCorrelationIdentifier))
                            {
                                SiamExecResponseMethodItem item_failure = new SiamExecResponseMethodItem();
                                item_failure.Code = (int)ItemDispositionCode.OperationFailed;
                                item_failure.Method = item.Method;
                                item_failure.Info = SiamDirective.ItemDispositionCodeDictionary[ItemDispositionCode.OperationFailed];
                                resp.responses.Add(item_failure);
                                continue;
                            }
                        }
                        else
                        {
                            // Parameter names are matched exactly, so only a parameter named "put"
                            // in lower case triggers the nested PUT.
                            foreach (var parameterItem in item.Parameters)
                            {
                                if (parameterItem.Name.Equals("put"))
                                {
                                    if (!string.IsNullOrEmpty(parameterItem.Value))
                                    {
                                        State.logger.verbose("SetComponentManagedMode(), b.Name = {0}", parameterItem.Name);
                                        State.logger.verbose("SetComponentManagedMode(), b.Name = {0}", parameterItem.Value);
                                        string strPUTXMLDoc = parameterItem.Value;
                                        State.logger.verbose("SetComponentManagedMode(), strPUTXMLDoc = {0}", strPUTXMLDoc);
                                        // The nested put returns a code and writes xmlResponse,
                                        // but the code is not kept, and xmlResponse is overwritten
                                        // by toXml at the end. The embedded document's changes
                                        // take effect, but its result does not appear in this
                                        // response.
                                        HP_DeviceGuardPolicy.put(strPUTXMLDoc, out xmlResponse);
                                    }
                                    else
                                    {
                                        State.logger.verbose("SetComponentManagedMode(), b.Value is empty");
                                    }

                                }

                            }
                        }
                        State.logger.verbose("Adding directive {0}", item.Method);
                        // For methods other than SetComponentManagedMode, evaluateExecOperation
                        // reports OperationFailed regardless of what the nested put did.
                        resp.responses.Add(evaluateExecOperation(item));
                    }
                    iRet = (int)resp.toXml(DocumentDispositionCode.Success, out xmlResponse);
                }
            }
            State.logger.traceout("iRet = {0}", iRet);
            return iRet;
        }

        #endregion
    }

    /// <summary>
    /// Holds the Windows status code 3010, which Windows defines as ERROR_SUCCESS_REBOOT_REQUIRED.
    /// This code means an operation succeeded but takes effect only after a restart.
    /// </summary>
    public sealed class WinError
    {
        public const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
        public WinError()
        {
        }
    }
}
