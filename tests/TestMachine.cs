using System;
using System.IO;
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
    }
}
