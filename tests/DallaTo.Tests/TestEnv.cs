using System;
using System.IO;
using Xunit;

namespace DallaTo.Tests
{
    /// <summary>
    /// Points the app's data folder (LocalApplicationData, i.e. $XDG_DATA_HOME under Mono) and
    /// Mono's registry (HKLM here, HKCU through HOME in test.runsettings) at a temporary folder
    /// before any test touches them, and deletes it at the end, so a run leaves nothing behind.
    /// </summary>
    public sealed class TestEnv : IDisposable
    {
        /// <summary>The folder test.runsettings puts HOME and TMPDIR in.</summary>
        private static readonly string Base = Path.GetDirectoryName(Environment.GetEnvironmentVariable("HOME").TrimEnd('/'));
        public static readonly string Root = Path.Combine(Base, "run-" + System.Diagnostics.Process.GetCurrentProcess().Id);

        static TestEnv()
        {
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        }

        public TestEnv() { }

        public void Dispose()
        {
            try
            {
                Directory.Delete(Root, true);
                // HOME and TMPDIR (test.runsettings) are shared by runs that overlap; the last one
                // out removes them.
                if (Directory.GetDirectories(Base, "run-*").Length == 0) Directory.Delete(Base, true);
            }
            catch { }
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<TestEnv> { }
}
