using System.IO;
using DallaTo.Core;
using Xunit;

namespace DallaTo.Tests
{
    [Collection("app")]
    public class AppStateTests
    {
        [Fact]
        public void SettingsAndAppliedTweaksSurviveAReload()
        {
            var state = AppState.Instance;
            state.Settings.UserName = "Dalla";
            state.Settings.Theme = "oled";
            state.Settings.Compact = true;
            state.SaveSettings();
            state.MarkApplied(new TweakDef { Id = "test-reload", Name = "Prueba", Category = "Sistema" }, "bk1");

            state.Load();

            Assert.Equal("Dalla", state.Settings.UserName);
            Assert.Equal("oled", state.Settings.Theme);
            Assert.True(state.Settings.Compact);
            Assert.Equal("bk1", state.GetApplied("TEST-RELOAD").BackupId);
            Assert.StartsWith(TestEnv.Root, state.SettingsFile);
            state.MarkReverted("test-reload");
        }

        [Fact]
        public void BackupRoundTripsThroughStorage()
        {
            var saved = AppState.Instance.SaveBackup(new BackupRecord
            {
                TweakId = "t1",
                Values = { new BackupValue { Path = @"HKCU\Software\X", Name = "A", Existed = true, Kind = "MultiString", MultiValue = new System.Collections.Generic.List<string> { "a", "b" } } }
            });

            var loaded = AppState.Instance.LoadBackup(saved.Id);

            Assert.Equal(12, saved.Id.Length);
            Assert.Equal(new[] { "a", "b" }, loaded.Values[0].MultiValue);
            Assert.True(loaded.Values[0].Existed);
            Assert.Contains(AppState.Instance.ListBackups(), b => b.Id == saved.Id);
            AppState.Instance.DeleteBackup(saved.Id);
            Assert.False(File.Exists(Path.Combine(Storage.BackupsDir, saved.Id + ".json")));
        }
    }
}
