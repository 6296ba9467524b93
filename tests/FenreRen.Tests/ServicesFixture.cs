using System;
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
    }

    [CollectionDefinition(Name)]
    public sealed class ServicesCollection : ICollectionFixture<ServicesFixture>
    {
        public const string Name = "services";
    }
}
