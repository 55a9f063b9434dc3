using System;
using System.IO;
using Xunit;

namespace DallaTo.Tests
{
    /// <summary>
    /// Points the app's data folder (LocalApplicationData, i.e. $XDG_DATA_HOME under Mono) and
    /// Mono's registry at a temporary folder before any test touches them, so a run leaves nothing behind.
    /// </summary>
    public sealed class TestEnv : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "dallato-tests-" + Guid.NewGuid().ToString("N"));

        static TestEnv()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public TestEnv() { }

        public void Dispose() { }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<TestEnv> { }
}
