/*
 * Tests the firmware-protection policy provider: its static get, put and exec entry points, the
 * translator that maps policy names to the firmware setting names present on the machine, and the
 * audit log entry instances. Task wraps a body in a request with the given Rollback attribute,
 * runs an entry point, asserts its code and parses any response. Each test starts from a fresh
 * machine, and some first edit the machine file to change which settings exist or how they are
 * protected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management.Instrumentation;
using System.Xml.Linq;
using com.hp.siam.surestart;
using Xunit;

namespace com.hp.siam.tests
{
    public class SureStartTests
    {
        readonly string machine;

        public SureStartTests()
        {
            TestMachine.Init();
            machine = TestMachine.Fresh();
        }

        /// <summary>
        /// Asserts the return code and returns the parsed response, or null when the response is
        /// "".
        /// </summary>
        static XElement Task(Func<string, Tuple<int, string>> task, string body, int code = 0, string rollback = "false")
        {
            var result = task("<SiamRequest Rollback=\"" + rollback + "\">" + body + "</SiamRequest>");
            Assert.Equal(code, result.Item1);
            return result.Item2 == "" ? null : XElement.Parse(result.Item2);
        }

        /// <summary>
        /// These adapters turn an out-parameter entry point into a function Task can call.
        /// </summary>
        static Tuple<int, string> Get(string xml) { string rsp; return Tuple.Create(HP_SureStartPolicy.get(xml, out rsp), rsp); }
        static Tuple<int, string> Put(string xml) { string rsp; return Tuple.Create(HP_SureStartPolicy.put(xml, out rsp), rsp); }
        static Tuple<int, string> Exec(string xml) { string rsp; return Tuple.Create(HP_SureStartPolicy.exec(xml, out rsp), rsp); }

        static string[] Codes(XElement rsp)
        {
            return rsp.Elements().Select(e => (string)e.Attribute("Code")).ToArray();
        }

        [Fact]
        public void BindingRegistersAndReadsThePoliciesFromTheFirmware()
        {
            // On a fresh machine, constructing the provider registers it, and its properties match
            // the machine's firmware values.
            var policy = new HP_SureStartPolicy();
            Assert.True(State.IsRegistered);
            Assert.Equal("SS 3.0", policy.SureStartVersion);
            Assert.Equal("Disable", policy.BootImagePreBootVerification);
            Assert.Equal("Automatic", policy.SureStartRecoveryPolicy);
            Assert.Equal("Log Event and Notify User", policy.SureStartSecurityEventPolicy);
            Assert.Equal("Disable", policy.SaveRestoreSystemHardDrivePartitionTable);
            Assert.Equal("798ef319-e81a-428e-b40b-b95617563fec", policy.ID);
        }

        [Fact]
        public void GetAnswersEachNamedPolicy()
        {
            // Names match without regard to case. An unknown name gives an empty Value and
            // UNRECOGNIZED_ITEM.
            XElement rsp = Task(Get, "<SiamGet Name=\"runtimefwintrusionpreventionandordetection\"/><SiamGet Name=\"LockBIOSVersion\"/><SiamGet Name=\"Nope\"/>");
            Assert.Equal(new[] { "Enable", "Disable", "" }, rsp.Elements().Select(e => (string)e.Attribute("Value")));
            Assert.Equal(new[] { "0", "0", ((int)ItemDispositionCode.UNRECOGNIZED_ITEM).ToString() }, Codes(rsp));
        }

        [Fact]
        public void RollbackAndUndecodableDocumentsAreRefused()
        {
            // Rollback is refused with 3 and no response for get, put and exec. A put given a
            // SiamGet fails with 2, and Lock BIOS Version stays Disable.
            Assert.Null(Task(Get, "<SiamGet Name=\"LockBIOSVersion\"/>", 3, "true"));
            Assert.Null(Task(Put, "<SiamPut Name=\"LockBIOSVersion\" Value=\"Enable\"/>", 3, "true"));
            Assert.Null(Task(Exec, "<SiamExec Method=\"Reboot\"/>", 3, "true"));
            Assert.Null(Task(Put, "<SiamGet Name=\"LockBIOSVersion\"/>", 2));
            Assert.Equal("Disable", TestMachine.Firmware("Lock BIOS Version"));
        }

        [Fact]
        public void PutWritesUnderTheFirmwareNameRetryingTheSubstituteSpelling()
        {
            // Each policy is written under the firmware's name for it. "Log Event only" is stored
            // as "Log Event Only" and "Enabled" as "Enable". An invalid value gives
            // SystemCallFailure and leaves the recovery policy Automatic, and an unknown name
            // gives UNRECOGNIZED_ITEM.
            XElement rsp = Task(Put, "<SiamPut Name=\"SureStartSecurityEventPolicy\" Value=\"Log Event only\"/><SiamPut Name=\"lockbiosversion\" Value=\"Enabled\"/>"
                + "<SiamPut Name=\"SureStartRecoveryPolicy\" Value=\"Sometimes\"/><SiamPut Name=\"Nope\" Value=\"Enable\"/>");
            Assert.Equal(new[] { "0", "0", ((int)ItemDispositionCode.SystemCallFailure).ToString(), ((int)ItemDispositionCode.UNRECOGNIZED_ITEM).ToString() }, Codes(rsp));
            Assert.Equal("Log Event Only", TestMachine.Firmware("Sure Start Security Event Policy"));
            Assert.Equal("Enable", TestMachine.Firmware("Lock BIOS Version"));
            Assert.Equal("Automatic", TestMachine.Firmware("BIOS Data Recovery Policy"));
        }

        [Fact]
        public void PutWithBeamParamsSendsTheFirstOnesNameAndValueWithItsAuthString()
        {
            TestMachine.Edit(machine, m => TestMachine.Setting(m, "Setup Password").SetAttributeValue("password", "secret"));
            // With a setup password set, only the put whose BeamParam carries this machine's token
            // succeeds. A forged AuthString gives PermissionDenied with subcode 6, a put without
            // BeamParam is denied as well, and Lock BIOS Version keeps the value written first.
            XElement rsp = Task(Put, "<SiamPut Name=\"LockBIOSVersion\" Value=\"Enable\"><BeamParam Name=\"Lock BIOS Version\" Value=\"Enable\" AuthString=\"" + TestMachine.BeamToken(machine) + "\"/></SiamPut>"
                + "<SiamPut Name=\"LockBIOSVersion\" Value=\"Disable\"><BeamParam Name=\"Lock BIOS Version\" Value=\"Disable\" AuthString=\"forged\"/></SiamPut>"
                + "<SiamPut Name=\"SureStartRecoveryPolicy\" Value=\"Manual\"/>");
            Assert.Equal(new[] { "0", ((int)ItemDispositionCode.PermissionDenied).ToString(), ((int)ItemDispositionCode.PermissionDenied).ToString() }, Codes(rsp));
            Assert.Equal("6", (string)rsp.Elements().ElementAt(1).Attribute("Subcode"));
            Assert.Equal("Enable", TestMachine.Firmware("Lock BIOS Version"));
        }

        [Fact]
        public void ExecSetsManagedModeThenAppliesItsPuts()
        {
            // Constructs a provider so registration exists. Only the exec with a ManagedMode
            // parameter applies its put (0). The one without it and Reboot give UNRECOGNIZED_ITEM,
            // and its Disable put is not applied.
            new HP_SureStartPolicy();
            string put = new XAttribute("Value", "<SiamRequest><SiamPut Name=\"LockBIOSVersion\" Value=\"Enable\"/></SiamRequest>").ToString();
            XElement rsp = Task(Exec, "<SiamExec Method=\"SetComponentManagedMode\"><SiamExecParameter Name=\"ManagedMode\" Value=\"Enable\"/><SiamExecParameter Name=\"put\" " + put + "/></SiamExec>"
                + "<SiamExec Method=\"SetComponentManagedMode\"><SiamExecParameter Name=\"put\" " + put.Replace("Enable", "Disable") + "/></SiamExec><SiamExec Method=\"Reboot\"/>");
            string unrecognized = ((int)ItemDispositionCode.UNRECOGNIZED_ITEM).ToString();
            Assert.Equal(new[] { "0", unrecognized, unrecognized }, Codes(rsp));
            Assert.True(State.IsI1Allowed);
            Assert.Equal("Enable", TestMachine.Firmware("Lock BIOS Version"));

            // When the put inside the exec fails, the exec item reports OperationFailed.
            string failing = new XAttribute("Value", "<SiamRequest><SiamPut Name=\"SureStartRecoveryPolicy\" Value=\"Sometimes\"/></SiamRequest>").ToString();
            rsp = Task(Exec, "<SiamExec Method=\"SetComponentManagedMode\"><SiamExecParameter Name=\"ManagedMode\" Value=\"Enable\"/><SiamExecParameter Name=\"put\" " + failing + "/></SiamExec>");
            Assert.Equal(new[] { ((int)ItemDispositionCode.OperationFailed).ToString() }, Codes(rsp));
        }

        /// <summary>
        /// Each row removes some settings and may add a copy of Lock BIOS Version under a new name.
        /// As settings disappear, the detected level falls from 3 to 0. Levels 2 and 1 translate
        /// the name to NOT_SUPPORTED, and at level 0 the name comes back unchanged.
        /// </summary>
        [Theory]
        [InlineData(new string[0], null, 3, "Enhanced HP Firmware Runtime Intrusion Prevention and Detection")]
        [InlineData(new[] { "Enhanced HP Firmware Runtime Intrusion Prevention and Detection" }, "HP Firmware Runtime Intrusion Detection", 3, "HP Firmware Runtime Intrusion Detection")]
        [InlineData(new[] { "Enhanced HP Firmware Runtime Intrusion Prevention and Detection", "Prompt on Network Controller Configuration Change" }, null, 2, "NOT_SUPPORTED")]
        [InlineData(new[] { "Enhanced HP Firmware Runtime Intrusion Prevention and Detection", "Prompt on Network Controller Configuration Change", "Save/Restore MBR of System Hard Drive" }, "Save/Restore MBR of the system Hard Drive", 1, "NOT_SUPPORTED")]
        [InlineData(new[] { "Enhanced HP Firmware Runtime Intrusion Prevention and Detection", "Prompt on Network Controller Configuration Change", "Save/Restore MBR of System Hard Drive" }, null, 0, "RuntimeFWIntrusionPreventionAndOrDetection")]
        public void EachProbeDetectsItsLevelAndVendor(string[] removed, string added, int level, string translated)
        {
            TestMachine.Edit(machine, m =>
            {
                XElement template = TestMachine.Setting(m, "Lock BIOS Version");
                foreach (string name in removed)
                {
                    TestMachine.Setting(m, name).Remove();
                }
                if (added != null)
                {
                    // The copy keeps every element of the template except Name and is placed right
                    // after it.
                    var copy = new XElement(template);
                    copy.SetElementValue("Name", added);
                    template.AddAfterSelf(copy);
                }
            });
            var translator = new SureStartPolicyTranslator();
            Assert.Equal(level, translator.GetSureStartLevel());
            Assert.Equal(translated, translator.TranslatedPropertyName("RuntimeFWIntrusionPreventionAndOrDetection"));
        }

        [Fact]
        public void AuditLogEntriesAreDecodedAndARefusedRecordIsLeftOut()
        {
            // Four entries get ids 0000 to 0003 by position. The second is decoded with an
            // accurate timestamp, system state 2, source 0x80, event 0x2E and its text; the last
            // has empty text.
            var entries = HP_SureStartAuditLogEntry.Instances().Cast<HP_SureStartAuditLogEntry>().ToList();
            Assert.Equal(new[] { "0000", "0001", "0002", "0003" }, entries.Select(e => e.InstanceID));
            HP_SureStartAuditLogEntry second = entries[1];
            Assert.Equal("2024-03-15T08:30:59", second.Timestamp);
            Assert.True(second.Accurate);
            Assert.Equal(2, second.SystemState);
            Assert.Equal(0x80, second.SourceID);
            Assert.Equal(0x2E, second.EventID);
            Assert.StartsWith("Sure Start has captured a backup copy", second.Text);
            Assert.Equal("", entries[3].Text);

            // After the first record is given rwReturnCode 4, it is left out. The ids shift: 0000
            // now holds the former second entry, only three instances remain, and 0003 throws
            // InstanceNotFoundException.
            TestMachine.Edit(machine, m => m.Descendants("record").First().SetAttributeValue("rwReturnCode", 4));
            Assert.Equal("2024-03-15T08:30:59", HP_SureStartAuditLogEntry.GetInstance("0000").Timestamp);
            Assert.Equal(3, HP_SureStartAuditLogEntry.Instances().Cast<object>().Count());
            Assert.Throws<InstanceNotFoundException>(() => HP_SureStartAuditLogEntry.GetInstance("0003"));
        }

        [Fact]
        public void AuditLogEntryTasksAnswerEmptyDocumentsAndRefuseRollback()
        {
            var entry = HP_SureStartAuditLogEntry.GetInstance("0001");
            // An entry's get, put and exec each answer code 0 with an empty response document.
            Assert.Empty(Task(x => { string r; return Tuple.Create(entry.get(x, out r), r); }, "<SiamGet Name=\"Status\"/>").Elements());
            Assert.Empty(Task(x => { string r; return Tuple.Create(entry.put(x, out r), r); }, "<SiamPut Name=\"Status\" Value=\"1\"/>").Elements());
            Assert.Empty(Task(x => { string r; return Tuple.Create(entry.exec(x, out r), r); }, "<SiamExec Method=\"Clear\"/>").Elements());
            // Rollback gives 2 with no response, and exec given a SiamGet also gives 2.
            Assert.Null(Task(x => { string r; return Tuple.Create(entry.get(x, out r), r); }, "<SiamGet Name=\"Status\"/>", 2, "true"));
            Assert.Null(Task(x => { string r; return Tuple.Create(entry.exec(x, out r), r); }, "<SiamGet Name=\"Status\"/>", 2));
        }

        [Fact]
        public void InstallutilRunsTheInstallersCommit()
        {
            // Running InstallUtil on the assembly must reach the installer's commit step, as its
            // trace output shows.
            Assert.Contains("[TRACEIN] OnCommitting", TestMachine.InstallUtil("com.hp.siam.surestart.dll"));
        }
    }
}
