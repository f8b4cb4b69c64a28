/*
 * Tests a Device Guard policy provider through its static get, put and exec entry points, which
 * take a request document and return a code and a response document. Each test starts from a fresh
 * machine with the DeviceGuard registry key deleted. An ActivateDeviceGuard put is checked against
 * three places: firmware settings, the EnableVirtualizationBasedSecurity registry value, and the
 * two Windows features read through DISMFunctions. Other tests show that a failing check or a
 * refused firmware write stops before the registry changes, and that each failure is reported with
 * its step.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Win32;
using com.hp.siam.deviceguard;
using Xunit;

namespace com.hp.siam.tests
{
    public class DeviceGuardTests
    {
        /// <summary>
        /// Full path for Registry.GetValue. The constructor deletes the same key under
        /// LocalMachine, so a missing value reads as null.
        /// </summary>
        const string Vbs = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\DeviceGuard";
        readonly string machine;

        public DeviceGuardTests()
        {
            TestMachine.Init();
            machine = TestMachine.Fresh();
            // Passing false keeps DeleteSubKeyTree from throwing when the key is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Control\DeviceGuard", false);
        }

        /// <summary>
        /// Wraps one ActivateDeviceGuard put, with an optional BeamParam body, in a request. It
        /// asserts the document code and returns the single item element of the response. The value
        /// is inserted without escaping.
        /// </summary>
        static XElement Put(string value, string beam = "", int code = 0)
        {
            string rsp;
            Assert.Equal(code, HP_DeviceGuardPolicy.put("<SiamRequest><SiamPut Name=\"ActivateDeviceGuard\" Value=\"" + value + "\">" + beam + "</SiamPut></SiamRequest>", out rsp));
            return XElement.Parse(rsp).Elements().Single();
        }

        /// <summary>
        /// Asserts that both features are in the same expected state.
        /// </summary>
        static void Features(bool on)
        {
            bool hyperV, isolated;
            Assert.True(DISMFunctions.GetInstance().GetWindowsFeature("Microsoft-Hyper-V-Hypervisor", out hyperV));
            Assert.True(DISMFunctions.GetInstance().GetWindowsFeature("IsolatedUserMode", out isolated));
            Assert.Equal(new[] { on, on }, new[] { hyperV, isolated });
        }

        [Fact]
        public void BindingRegistersAndReportsTheStatus()
        {
            var policy = new HP_DeviceGuardPolicy();
            // Constructing the provider registers it, and on a fresh machine the status reads
            // Disabled.
            Assert.True(State.IsRegistered);
            Assert.Equal("Disabled", policy.DeviceGuardStatus);
            Assert.Equal("34ce59a4-0268-4429-b932-e328435d30e0", policy.ID);
            Assert.Equal("HP_DeviceGuardPolicyProvider", policy.Description);
        }

        [Fact]
        public void GetAnswersTheLiveStatusAndRefusesOtherNames()
        {
            string rsp;
            // A known name answers Code 0 with the live status; an unknown name answers Code 1
            // with "Item is not known." A SiamGet without a Name fails the whole document with 2
            // and an empty response.
            Assert.Equal(0, HP_DeviceGuardPolicy.get("<SiamRequest><SiamGet Name=\"deviceGuardStatus\"/><SiamGet Name=\"Color\"/></SiamRequest>", out rsp));
            var items = XElement.Parse(rsp).Elements().ToList();
            Assert.Equal(new[] { "0", "1" }, items.Select(i => (string)i.Attribute("Code")));
            Assert.Equal("Disabled", (string)items[0].Attribute("Value"));
            Assert.Equal("Item is not known.", (string)items[1].Attribute("Info"));
            Assert.Equal(2, HP_DeviceGuardPolicy.get("<SiamRequest><SiamGet/></SiamRequest>", out rsp));
            Assert.Equal("", rsp);
        }

        [Fact]
        public void EnableSetsFirmwareRegistryAndFeaturesThenDisableUndoesThem()
        {
            // Enable writes four firmware settings in this order, sets the registry value to 1,
            // turns both features on, and the live status then reads Enabled.
            Assert.Equal("0", (string)Put("Enable").Attribute("Code"));
            Assert.Equal(new[] { "Enable", "Disable", "UEFI Native (Without CSM)", "Enable" },
                new[] { "Virtualization Technology (VTx)", "USB Storage Boot", "Boot Mode", "Secure Boot" }.Select(TestMachine.Firmware));
            Assert.Equal(1, Registry.GetValue(Vbs, "EnableVirtualizationBasedSecurity", null));
            Features(true);
            Assert.Equal("Enabled", DeviceGuardFunctions.GetDeviceGuardStatus());

            // Disable sets the registry value to 0 and turns both features off; the firmware
            // settings are not checked here.
            Assert.Equal("0", (string)Put("Disable").Attribute("Code"));
            Assert.Equal(0, Registry.GetValue(Vbs, "EnableVirtualizationBasedSecurity", null));
            Features(false);
            Assert.Equal("Disabled", new HP_DeviceGuardPolicy().DeviceGuardStatus);
        }

        [Theory]
        [InlineData("Win32_OperatingSystem", "Version", "6.3.9600", 2)]
        [InlineData("Win32_VideoController", "DriverVersion", "9.18.13.4192", 4)]
        public void AFailingCheckStopsBeforeAnythingChanges(string cls, string property, string value, int code)
        {
            // Changes the one instance whose class starts with cls, making a prerequisite check
            // fail with code 2 or 4. The item code and the document code both carry it.
            TestMachine.Edit(machine, m => m.Descendants("instance").Single(i => ((string)i.Attribute("class")).StartsWith(cls)).SetElementValue(property, value));
            Assert.Equal(code.ToString(), (string)Put("Enable", code: code).Attribute("Code"));
            // Nothing was changed: VTx stays Disable, the registry value is absent and the
            // features stay off.
            Assert.Equal("Disable", TestMachine.Firmware("Virtualization Technology (VTx)"));
            Assert.Null(Registry.GetValue(Vbs, "EnableVirtualizationBasedSecurity", null));
            Features(false);
        }

        [Fact]
        public void ARefusedFirmwareWriteGivesItsStepNumberAndName()
        {
            // A setup password in the machine file makes the first firmware write refused. Its
            // item reports step 1, the setting name and the info text, and the document code is 5.
            TestMachine.Edit(machine, m => TestMachine.Setting(m, "Setup Password").SetAttributeValue("password", "secret"));
            XElement item = Put("Enable", code: 5);
            Assert.Equal(new[] { "1", "Virtualization Technology (VTx)", "Failed to enable BIOS CPU virtualisation." },
                new[] { "Subcode", "SubcodeInfo", "Info" }.Select(a => (string)item.Attribute(a)));

            // With VTx removed and a BeamParam for USB Storage Boot, the failure is reported at
            // step 4 (Network (PXE) Boot) with document code 8, and the registry value stays
            // unset.
            TestMachine.Edit(machine, m => TestMachine.Setting(m, "Virtualization Technology (VTx)").Remove());
            item = Put("Enable", "<BeamParam Name=\"USB Storage Boot\" Value=\"Disable\" AuthString=\"" + TestMachine.BeamToken(machine) + "\"/>", 8);
            Assert.Equal("Disable", TestMachine.Firmware("USB Storage Boot"));
            Assert.Equal(new[] { "4", "Network (PXE) Boot" }, new[] { "Subcode", "SubcodeInfo" }.Select(a => (string)item.Attribute(a)));
            Assert.Null(Registry.GetValue(Vbs, "EnableVirtualizationBasedSecurity", null));
        }

        [Fact]
        public void FeaturesAlreadyOnAreLeftAndOtherValuesChangeNothing()
        {
            // When the features are already on, CheckWindowsFeatures returns 0, Enable still
            // succeeds, and the features stay on.
            Assert.True(DISMFunctions.GetInstance().SetWindowsFeature("Microsoft-Hyper-V-Hypervisor", true));
            Assert.True(DISMFunctions.GetInstance().SetWindowsFeature("IsolatedUserMode", true));
            Assert.Equal(0, DeviceGuardFunctions.CheckWindowsFeatures());
            Assert.Equal("0", (string)Put("Enable").Attribute("Code"));
            Features(true);

            // An unrecognised value such as Toggle still gives Code 0 and leaves the registry
            // value at 1.
            Assert.Equal("0", (string)Put("Toggle").Attribute("Code"));
            Assert.Equal(1, Registry.GetValue(Vbs, "EnableVirtualizationBasedSecurity", null));
            XElement unknown = XElement.Parse(PutRaw("<SiamPut Name=\"Color\" Value=\"Red\"/>")).Elements().Single();
            Assert.Equal("Item is not known.", (string)unknown.Attribute("Info"));
        }

        [Fact]
        public void PutRefusesRollbackAndUndecodableDocumentsAndGivesTheFirstFailure()
        {
            string rsp;
            // A rollback request is refused with 1. A document holding a SiamGet gives 2 and an
            // empty response and changes nothing. With an unknown item before Toggle, the document
            // code is 1, the code of the first failing item.
            Assert.Equal(1, HP_DeviceGuardPolicy.put("<SiamRequest Rollback=\"true\"><SiamPut Name=\"ActivateDeviceGuard\" Value=\"Enable\"/></SiamRequest>", out rsp));
            Assert.Equal(2, HP_DeviceGuardPolicy.put("<SiamRequest><SiamGet Name=\"ActivateDeviceGuard\"/></SiamRequest>", out rsp));
            Assert.Equal("", rsp);
            Assert.Null(Registry.GetValue(Vbs, "EnableVirtualizationBasedSecurity", null));
            Assert.Equal(1, HP_DeviceGuardPolicy.put("<SiamRequest><SiamPut Name=\"Color\" Value=\"Red\"/><SiamPut Name=\"ActivateDeviceGuard\" Value=\"Toggle\"/></SiamRequest>", out rsp));
        }

        /// <summary>
        /// Returns only the response; the return code is ignored here.
        /// </summary>
        static string PutRaw(string body)
        {
            string rsp;
            HP_DeviceGuardPolicy.put("<SiamRequest>" + body + "</SiamRequest>", out rsp);
            return rsp;
        }

        [Fact]
        public void ExecSetsManagedModeOrAppliesItsPuts()
        {
            // Constructs a provider first so registration state exists before exec runs.
            new HP_DeviceGuardPolicy();
            // XAttribute.ToString escapes the nested request, so it can sit inside the Value
            // attribute of an exec parameter.
            string put = new XAttribute("Value", "<SiamRequest><SiamPut Name=\"ActivateDeviceGuard\" Value=\"Enable\"/></SiamRequest>").ToString();
            string rsp;
            Assert.Equal(0, HP_DeviceGuardPolicy.exec("<SiamRequest><SiamExec Method=\"SetComponentManagedMode\"><SiamExecParameter Name=\"ManagedMode\" Value=\"Enable\"/></SiamExec>"
                + "<SiamExec Method=\"SetComponentManagedMode\"/><SiamExec Method=\"Apply\"><SiamExecParameter Name=\"put\" " + put + "/></SiamExec></SiamRequest>", out rsp));
            // Item codes are 0 for the managed-mode exec with its parameter, 1 for the one without
            // it, and 1 for Apply. Afterwards the provider is managed and the status reads
            // Enabled.
            Assert.Equal(new[] { "0", "1", "1" }, XElement.Parse(rsp).Elements().Select(i => (string)i.Attribute("Code")));
            Assert.True(State.managedMode.IsManaged(State.RegisteredProviderCorrelationIdentifier));
            Assert.Equal("Enabled", DeviceGuardFunctions.GetDeviceGuardStatus());
        }

        [Fact]
        public void InstallutilRunsTheInstallersCommit()
        {
            // Running InstallUtil on the assembly must reach the installer's commit step, as its
            // trace output shows.
            Assert.Contains("[TRACEIN] OnCommitting", TestMachine.InstallUtil("com.hp.siam.deviceguard.dll"));
        }
    }
}
