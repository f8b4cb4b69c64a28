using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using com.hp.dfm.bioswmi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace com.hp.siam.tests
{
    /// <summary>
    /// Points Mono's registry and the stand-ins' state files at a folder of the test run's own.
    /// </summary>
    public static class TestMachine
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "siam-tests-" + Guid.NewGuid().ToString("N"));

        static TestMachine()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public static void Init()
        {
        }

        /// <summary>
        /// Gives the firmware a fresh copy of the shipped machine file and DISM no enabled feature;
        /// returns the machine file's path.
        /// </summary>
        public static string Fresh()
        {
            string name = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("DISM_STANDIN_STATE", name + ".dism");
            Environment.SetEnvironmentVariable("WMI_STANDIN_STATE", name + ".xml");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "machine.xml"), name + ".xml");
            return name + ".xml";
        }

        /// <summary>
        /// The firmware setting's value, read through the public WMI as the providers read it.
        /// </summary>
        public static string Firmware(string name)
        {
            string value;
            Assert.Equal(ItemDispositionCode.OK, new BiosPublicWmi().GetBiosSettingValue(name, out value));
            return value;
        }

        /// <summary>
        /// The machine file's instance whose Name property is name.
        /// </summary>
        public static XElement Setting(XDocument machine, string name)
        {
            return machine.Descendants("instance").FirstOrDefault(i => (string)i.Element("Name") == name);
        }

        /// <summary>
        /// Installs the assembly beside the tests with Mono's installutil; returns what it and the
        /// providers' log print.
        /// </summary>
        public static string InstallUtil(string assembly)
        {
            var run = Process.Start(new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + assembly)
            {
                UseShellExecute = false,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                RedirectStandardOutput = true,
                EnvironmentVariables = { { "MONO_TRACE_LISTENER", "Console.Out" } }
            });
            string output = run.StandardOutput.ReadToEnd();
            run.WaitForExit();
            Assert.Equal(0, run.ExitCode);
            return output;
        }

        /// <summary>
        /// The BEAM authorization the machine file's firmware accepts.
        /// </summary>
        public static string BeamToken(string path)
        {
            return (string)XDocument.Load(path).Descendants("instance").Single(i => i.Attribute("beam") != null).Attribute("beam");
        }

        public static void Edit(string path, Action<XDocument> change)
        {
            XDocument machine = XDocument.Load(path);
            change(machine);
            machine.Save(path);
        }
    }
}
