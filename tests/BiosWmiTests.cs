/*
 * Tests a BIOS settings library against a simulated machine that TestMachine.Fresh prepares. xUnit
 * builds a new instance of the class for every test, so each test gets its own fresh machine and
 * its own BiosConfiguration, which is disposed afterwards. The tests read typed settings, list
 * every setting, write with and without a setup password, and reset to defaults. They also check
 * how firmware refusals become exceptions or return codes. Later tests go through
 * BiosConfigurationWmi, BiosPublicWmi and BiosWmiAdapter over the same machine and confirm their
 * writes by reading back through BiosConfiguration.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using com.hp.dfm.bioswmi;
using com.hp.dfm.bioswmi.Exceptions;
using com.hp.dfm.bioswmi.Models;
using Xunit;

namespace com.hp.siam.tests
{
    public class BiosWmiTests : IDisposable
    {
        /// <summary>
        /// Expected UEFI boot order joined by commas; splitting on ',' gives the four entries that
        /// list values and string arrays are compared against.
        /// </summary>
        const string BootOrder = "HDD:M.2:1,USB:1,NETWORK IPV4:EMBEDDED:1,NETWORK IPV6:EMBEDDED:1";
        /// <summary>
        /// Location of the machine description that TestMachine.Fresh returns; XDocument.Load opens
        /// it to read settings, and TestMachine.Edit changes it before a test acts.
        /// </summary>
        readonly string machine;
        readonly BiosConfiguration bios;

        /// <summary>
        /// The machine is prepared before the configuration is opened, so the configuration sees
        /// this test's fresh machine.
        /// </summary>
        public BiosWmiTests()
        {
            machine = TestMachine.Fresh();
            bios = new BiosConfiguration();
        }

        /// <summary>
        /// xUnit calls this after each test, through IDisposable.
        /// </summary>
        public void Dispose() => bios.Dispose();

        /// <summary>
        /// Reads the current Boot Delay as a number, used to confirm writes. The cast throws
        /// InvalidCastException if the setting is not read back as a numeric setting.
        /// </summary>
        uint BootDelay() => ((BiosNumericSetting)bios.ReadSetting("Boot Delay (sec)")).Value;

        /// <summary>
        /// Writes the password without giving a current one and asserts Success. Tests that need a
        /// setup password call it before anything else.
        /// </summary>
        void SetSetupPassword(string password) => Assert.Equal(BiosMethodReturnCodes.Success, bios.WriteSetting("Setup Password", password));

        [Fact]
        public void ReadsEachKindWithItsMembers()
        {
            // The selected entry carries a leading '*', so "*Off,On" means Off is current.
            var en = (BiosEnumerationSetting)bios.ReadSetting("Num Lock State at Power-On");
            Assert.Equal(BiosSettingType.Enumeration, en.Type);
            Assert.Equal(new[] { "Off", "On" }, en.PossibleValues);
            Assert.Equal("*Off,On", en.CurrentValueFormatted);
            Assert.Equal(@"\Advanced\Boot Options", en.Category);

            var str = (BiosStringSetting)bios.ReadSetting("Serial Number");
            Assert.Equal(BiosSettingType.String, str.Type);
            Assert.Equal("5CG0281XYZ", str.Value);
            Assert.Equal(BiosSettingAccessModeType.ReadOnly, str.Access);
            // Max is read from the base BiosSetting without a cast.
            Assert.Equal(18u, bios.ReadSetting("Asset Tracking Number").Max);

            var num = (BiosNumericSetting)bios.ReadSetting("Battery Charge Limit (%)");
            Assert.Equal(BiosSettingType.Integer, num.Type);
            // Value 100, Min 50 and Max 100 are compared together as nullable values.
            Assert.Equal(new uint?[] { 100, 50, 100 }, new uint?[] { num.Value, num.Min, num.Max });

            var list = (BiosOrderedListSetting)bios.ReadSetting("UEFI Boot Order");
            Assert.Equal(BiosSettingType.List, list.Type);
            // For an ordered list, PossibleValues is the current order, and the formatted value is
            // that order joined by commas with no '*' marker.
            Assert.Equal(BootOrder.Split(','), list.PossibleValues);
            Assert.Equal(BootOrder, list.CurrentValueFormatted);

            // On a fresh machine no setup password is set; the setting is write-only and lists two
            // encodings.
            var pw = (BiosPasswordSetting)bios.ReadSetting("Setup Password");
            Assert.Equal(BiosSettingType.Password, pw.Type);
            Assert.False(pw.IsSet);
            Assert.Equal(BiosSettingAccessModeType.WriteOnly, pw.Access);
            Assert.Equal(new[] { "kbd", "utf-16" }, pw.Encodings);
        }

        [Fact]
        public void ReadSettingsGivesEverySettingOfTheMachine()
        {
            // Expected names come from the machine file: each instance whose ':'-separated,
            // trimmed class list contains the base setting class. Both sides are sorted before
            // comparing, so order does not matter, but duplicate names must match in count.
            var names = XDocument.Load(machine).Descendants("instance")
                .Where(i => ((string)i.Attribute("class")).Split(':').Any(c => c.Trim() == "HP_BIOSSetting"))
                .Select(i => (string)i.Element("Name"));
            Assert.Equal(names.OrderBy(n => n), bios.ReadSettings().Select(s => s.Name).OrderBy(n => n));
        }

        [Fact]
        public void MissingSettingIsNotFound()
        {
            BiosSetting setting;
            // For an unknown name, the Try form returns NotSupported and a null setting, while
            // ReadSetting throws BiosWmiSettingNotFound.
            Assert.Equal(BiosMethodReturnCodes.NotSupported, bios.TryReadSetting("No Such Setting", out setting));
            Assert.Null(setting);
            Assert.Throws<BiosWmiSettingNotFound>(() => bios.ReadSetting("No Such Setting"));
            Assert.Equal(BiosMethodReturnCodes.Success, bios.TryReadSetting("Boot Delay (sec)", out setting));
            Assert.Equal("Boot Delay (sec)", setting.Name);
        }

        [Fact]
        public void WritesWithoutPasswordAndResetsToDefaults()
        {
            // With no setup password, both write forms succeed. Values are passed as strings even
            // for numeric settings.
            Assert.Equal(BiosMethodReturnCodes.Success, bios.WriteSetting("Boot Delay (sec)", "10"));
            Assert.Equal(BiosMethodReturnCodes.Success, bios.TryWriteSetting("Num Lock State at Power-On", "On"));
            Assert.Equal(10u, BootDelay());
            Assert.Equal("Off,*On", ((BiosEnumerationSetting)bios.ReadSetting("Num Lock State at Power-On")).CurrentValueFormatted);

            // Resetting brings Boot Delay back to 0 and Num Lock back to Off, undoing both writes
            // above.
            Assert.Equal(BiosMethodReturnCodes.Success, bios.ResetToDefaults());
            Assert.Equal(0u, BootDelay());
            Assert.Equal("*Off,On", ((BiosEnumerationSetting)bios.ReadSetting("Num Lock State at Power-On")).CurrentValueFormatted);
        }

        [Fact]
        public void OnceASetupPasswordIsSetWritesNeedIt()
        {
            // IsPasswordSet follows the setup password, which changes from unset to set through
            // SetSetupPassword.
            Assert.False(bios.IsPasswordSet);
            SetSetupPassword("secret");
            Assert.True(bios.IsPasswordSet);

            // Once a password is set, a write or reset without one throws
            // BiosWmiAccessDeniedError; the Try form with a wrong password returns AccessDenied
            // instead of throwing.
            Assert.Throws<BiosWmiAccessDeniedError>(() => bios.WriteSetting("Boot Delay (sec)", "5"));
            Assert.Equal(BiosMethodReturnCodes.AccessDenied, bios.TryWriteSetting("Boot Delay (sec)", "5", "wrong"));
            Assert.Throws<BiosWmiAccessDeniedError>(() => bios.ResetToDefaults());
            Assert.Equal(BiosMethodReturnCodes.Success, bios.TryWriteSetting("Boot Delay (sec)", "5", "secret"));
            // A password prefixed with "<utf-16/>" is accepted like the plain one. The write of 6
            // follows the write of 5, so reading back 6 shows the second write landed.
            Assert.Equal(BiosMethodReturnCodes.Success, bios.WriteSetting("Boot Delay (sec)", "6", "<utf-16/>secret"));
            Assert.Equal(6u, BootDelay());
            Assert.Equal(BiosMethodReturnCodes.Success, bios.ResetToDefaults("secret"));
            Assert.Equal(0u, BootDelay());
        }

        /// <summary>
        /// Runs with and without a setup password. In both cases the "&lt;BEAM/&gt;" payload
        /// succeeds only when it carries TestMachine.BeamToken for this machine.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void BeamPayloadReachesTheFirmwareAsSent(bool setupPasswordSet)
        {
            if (setupPasswordSet)
            {
                SetSetupPassword("secret");
            }
            // A payload with the wrong token throws; an empty payload through the Try form gives
            // AccessDenied.
            Assert.Throws<BiosWmiAccessDeniedError>(() => bios.WriteSetting("Boot Delay (sec)", "7", "<BEAM/>NOT-THE-TOKEN"));
            Assert.Equal(BiosMethodReturnCodes.AccessDenied, bios.TryWriteSetting("Boot Delay (sec)", "7", "<BEAM/>"));
            Assert.Equal(BiosMethodReturnCodes.Success, bios.WriteSetting("Boot Delay (sec)", "7", "<BEAM/>" + TestMachine.BeamToken(machine)));
            Assert.Equal(7u, BootDelay());
        }

        /// <summary>
        /// Each row pairs a refused write with its exception type and return code: an unknown
        /// setting, a Boot Delay of 61 (30 is accepted elsewhere), and the read-only Serial Number.
        /// </summary>
        [Theory]
        [InlineData("No Such Setting", "x", typeof(BiosWmiNotSupported), BiosMethodReturnCodes.NotSupported)]
        [InlineData("Boot Delay (sec)", "61", typeof(BiosWmiInvalidParameterError), BiosMethodReturnCodes.InvalidParameter)]
        [InlineData("Serial Number", "X", typeof(BiosWmiAccessDeniedError), BiosMethodReturnCodes.AccessDenied)]
        public void FirmwareRefusalBecomesItsExceptionAndCode(string name, string value, Type exception, BiosMethodReturnCodes code)
        {
            // Assert.Throws returns the thrown exception; casting it to BiosWmiMethodError reads
            // MethodError, so each listed exception type must derive from that class.
            Assert.Equal(code, ((BiosWmiMethodError)Assert.Throws(exception, () => bios.WriteSetting(name, value))).MethodError);
            Assert.Equal(code, bios.TryWriteSetting(name, value));
        }

        /// <summary>
        /// The current value comes back as a string by kind. Enumerations give the selected entry
        /// without '*', integers give decimal text, lists give the comma-joined order, strings give
        /// their value, and the password gives "".
        /// </summary>
        [Theory]
        [InlineData("Fan Always on while on AC Power", "Enable")]
        [InlineData("Battery Charge Limit (%)", "100")]
        [InlineData("UEFI Boot Order", BootOrder)]
        [InlineData("Serial Number", "5CG0281XYZ")]
        [InlineData("Setup Password", "")]
        public void ConfigurationWmiGivesTheCurrentValueByKind(string name, string expected)
        {
            string value;
            Assert.True(new BiosConfigurationWmi().GetBiosSettingValue(name, out value));
            Assert.Equal(expected, value);
        }

        [Fact]
        public void ConfigurationWmiSkipsAnEmptyEnumerationEntryAndReadsItsOwnNamespace()
        {
            // Puts an empty entry into the Fan enumeration, then copies the first namespace as
            // root\Copy and changes the copied value so that Disable is selected there.
            TestMachine.Edit(machine, m =>
            {
                TestMachine.Setting(m, "Fan Always on while on AC Power").Element("Value").Value = "Disable,,*Enable";
                var copy = new XElement(m.Root.Element("namespace"));
                copy.SetAttributeValue("name", @"root\Copy");
                copy.Descendants("Value").First(v => v.Value == "Disable,,*Enable").Value = "*Disable,Enable";
                m.Root.Add(copy);
            });
            string value;
            // The default namespace gives Enable, skipping the empty entry. An instance built with
            // root\Copy gives Disable, which shows the namespace argument selects where values are
            // read.
            Assert.True(new BiosConfigurationWmi().GetBiosSettingValue("Fan Always on while on AC Power", out value));
            Assert.Equal("Enable", value);
            var other = new BiosConfigurationWmi(null, @"root\Copy");
            Assert.True(other.GetBiosSettingValue("Fan Always on while on AC Power", out value));
            Assert.Equal("Disable", value);
        }

        [Fact]
        public void ConfigurationWmiGivesTheOrderAsArrayAndWritesWithItsCode()
        {
            var wmi = new BiosConfigurationWmi();
            string[] order;
            // The string[] overload returns a list setting as its entries and returns false for an
            // unknown name.
            Assert.True(wmi.GetBiosSettingValue("UEFI Boot Order", out order));
            Assert.Equal(BootOrder.Split(','), order);
            Assert.False(wmi.GetBiosSettingValue("No Such Setting", out order));

            // SetBiosSettingValue returns the firmware code instead of throwing. The accepted 30
            // is confirmed through BiosConfiguration.
            Assert.Equal(BiosMethodReturnCodes.InvalidParameter, wmi.SetBiosSettingValue("Boot Delay (sec)", "61"));
            Assert.Equal(BiosMethodReturnCodes.Success, wmi.SetBiosSettingValue("Boot Delay (sec)", "30"));
            Assert.Equal(30u, BootDelay());
            // GetSubcodeInfo maps a numeric code to its message (6 is the permissions refusal) and
            // returns "" for a code it does not know, such as 99.
            Assert.Equal("WMI result code - Setting modification failed due to BIOS permissions.", wmi.GetSubcodeInfo(6));
            Assert.Equal("", wmi.GetSubcodeInfo(99));
        }

        [Fact]
        public void PublicWmiGivesValuesAndClass()
        {
            // Each overload returns an ItemDispositionCode and hands the value back in the type of
            // its out parameter. The ValueAndClass form also gives the WMI class of the setting.
            var wmi = new BiosPublicWmi();
            object o; string s, c, info; int i, sub; string[] a;
            Assert.Equal(ItemDispositionCode.OK, wmi.GetBiosSettingValueAndClass("Num Lock State at Power-On", out o, out c));
            Assert.Equal(new object[] { "Off", "HPBIOS_BIOSEnumeration" }, new[] { o, c });
            Assert.Equal(ItemDispositionCode.OK, wmi.GetBiosSettingValue("Serial Number", out s));
            Assert.Equal("5CG0281XYZ", s);
            // The overload with subcode and info gives subcode 0 and "Operation succeeded." on a
            // good read.
            Assert.Equal(ItemDispositionCode.OK, wmi.GetBiosSettingValue("Battery Charge Limit (%)", out s, out sub, out info));
            Assert.Equal(new object[] { "100", 0, "Operation succeeded." }, new object[] { s, sub, info });
            Assert.Equal(ItemDispositionCode.OK, wmi.GetBiosSettingValue("Battery Charge Limit (%)", out i));
            Assert.Equal(100, i);
            Assert.Equal(ItemDispositionCode.OK, wmi.GetBiosSettingValue("UEFI Boot Order", out a));
            Assert.Equal(BootOrder.Split(','), a);
        }

        /// <summary>
        /// An overload that does not fit the setting's kind gives DependencyError: a numeric or
        /// list setting read as a string, a string setting read as an int, and an enumeration read
        /// as an array.
        /// </summary>
        [Fact]
        public void PublicWmiRefusesASettingOfAnotherKind()
        {
            var wmi = new BiosPublicWmi();
            string s, info; int i, sub; string[] a;
            Assert.Equal(ItemDispositionCode.DependencyError, wmi.GetBiosSettingValue("Boot Delay (sec)", out s));
            Assert.Equal(ItemDispositionCode.DependencyError, wmi.GetBiosSettingValue("UEFI Boot Order", out s, out sub, out info));
            Assert.Equal(ItemDispositionCode.DependencyError, wmi.GetBiosSettingValue("Serial Number", out i));
            Assert.Equal(ItemDispositionCode.DependencyError, wmi.GetBiosSettingValue("Num Lock State at Power-On", out a));
        }

        /// <summary>
        /// An unknown name gives NotExist. Renaming the namespace makes even an existing setting
        /// fail with NotPreset, and all five overloads must agree.
        /// </summary>
        [Theory]
        [InlineData(false, ItemDispositionCode.NotExist)]
        [InlineData(true, ItemDispositionCode.NotPreset)]
        public void PublicWmiReportsAMissingSettingOrAWmiFailure(bool namespaceMissing, ItemDispositionCode expected)
        {
            if (namespaceMissing)
            {
                // Renames the namespace the library reads by default, so its queries find nothing
                // to read.
                TestMachine.Edit(machine, m => m.Descendants("namespace").Single(n => (string)n.Attribute("name") == @"root\IXVEVO\InstrumentedBIOS").SetAttributeValue("name", @"root\Gone"));
            }
            string name = namespaceMissing ? "Battery Charge Limit (%)" : "No Such Setting";
            var wmi = new BiosPublicWmi();
            object o; string s, c, info; int i, sub; string[] a;
            Assert.Equal(new[] { expected, expected, expected, expected, expected }, new[] {
                wmi.GetBiosSettingValueAndClass(name, out o, out c), wmi.GetBiosSettingValue(name, out s),
                wmi.GetBiosSettingValue(name, out s, out sub, out info), wmi.GetBiosSettingValue(name, out i), wmi.GetBiosSettingValue(name, out a) });
        }

        /// <summary>
        /// The "&lt;utf-16/&gt;" prefix is added only when it is missing: "" becomes the prefix
        /// alone, and an already prefixed password is returned unchanged.
        /// </summary>
        [Theory]
        [InlineData("", "<utf-16/>")]
        [InlineData("<utf-16/>pw", "<utf-16/>pw")]
        [InlineData("pw", "<utf-16/>pw")]
        public void FormatUTF16PrefixesOnce(string password, string expected)
        {
            Assert.Equal(expected, BiosPassword.FormatUTF16(password));
        }

        /// <summary>
        /// Firmware code 0 maps to OK, 5 to SystemCallFailure and 6 to PermissionDenied. The
        /// subcode is the raw firmware code, and the info is the same text GetSubcodeInfo gives for
        /// it.
        /// </summary>
        [Theory]
        [InlineData("Boot Delay (sec)", "30", 0, "Operation succeeded.", ItemDispositionCode.OK)]
        [InlineData("Boot Delay (sec)", "61", 5, "WMI result code - A parameter is missing or wrong type.", ItemDispositionCode.SystemCallFailure)]
        [InlineData("Serial Number", "X", 6, "WMI result code - Setting modification failed due to BIOS permissions.", ItemDispositionCode.PermissionDenied)]
        public void AdapterMapsTheFirmwareCode(string name, string value, int code, string info, ItemDispositionCode disposition)
        {
            int subcode; string subcodeInfo;
            Assert.Equal(disposition, new BiosWmiAdapter(AdapteeType.BiosWmiSet).SetBiosSettingValue(name, value, out subcode, out subcodeInfo));
            Assert.Equal(new object[] { code, info }, new object[] { subcode, subcodeInfo });
        }

        /// <summary>
        /// With a setup password set, a write without an auth string is denied. The auth string is
        /// accepted either as the password or as a "&lt;BEAM/&gt;" payload with this machine's
        /// token, and the readback of 8 confirms the last write.
        /// </summary>
        [Fact]
        public void AdapterPassesTheAuthStringAsPassword()
        {
            SetSetupPassword("secret");
            var adapter = new BiosWmiAdapter(AdapteeType.BiosWmiSet);
            int subcode; string info;
            Assert.Equal(ItemDispositionCode.PermissionDenied, adapter.SetBiosSettingValue("Boot Delay (sec)", "9", out subcode, out info));
            Assert.Equal(ItemDispositionCode.OK, adapter.SetBiosSettingValue("Boot Delay (sec)", "9", "secret", out subcode, out info));
            Assert.Equal(ItemDispositionCode.OK, adapter.SetBiosSettingValue("Boot Delay (sec)", "8", "<BEAM/>" + TestMachine.BeamToken(machine), out subcode, out info));
            Assert.Equal(8u, BootDelay());
        }
    }
}
