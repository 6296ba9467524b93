using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The stand-ins (Unity, Photon) and the stores (cookies, favourites) are process-wide: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenreRen.Tests
{
    /// <summary>Every test runs with a temporary home, so no test reads or writes the user's own files.</summary>
    static class TestEnv
    {
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "fenreren-tests-" + Environment.ProcessId);

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
            Environment.SetEnvironmentVariable("HOME", Home);
        }
    }
}
