using System;
using System.IO;
using System.Runtime.CompilerServices;
using FenreRen.Stubs.Services;
using Xunit;

namespace FenreRen.Tests
{
    /// <summary>
    /// Starts the services stand-in (stubs/Services) in-process on a free port and points the
    /// clients' settings (FENREREN_NETEASE_BASE, FENREREN_QQ_BASE, ...) at it. Tests that use it
    /// carry [Collection(ServicesCollection.Name)].
    /// </summary>
    public sealed class ServicesFixture : IDisposable
    {
        public ServicesHost Host { get; }

        public ServicesFixture()
        {
            Host = ServicesHost.Start(0);
            foreach (var kv in Host.Env) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
        }

        public void Dispose() { Host.Stop(); }

        // The cookie and library files (ApplicationData) of the whole test run go to a temporary
        // folder, never to this machine's user.
        [ModuleInitializer]
        internal static void IsolateAppData()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fenreren-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch { } };
        }
    }

    [CollectionDefinition(Name)]
    public sealed class ServicesCollection : ICollectionFixture<ServicesFixture>
    {
        public const string Name = "services";
    }
}
