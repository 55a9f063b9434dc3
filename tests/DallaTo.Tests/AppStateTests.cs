/*
 * Exercises the shared AppState singleton: settings and applied-tweak marks must survive Load, and
 * PruneBackups must drop old backups while keeping recent ones and any backup still referenced by
 * an applied tweak. Both tests change shared state and undo their marks at the end. The "app"
 * collection runs them one at a time with the other classes that touch the same singletons.
 */
using System;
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
            // Marked as "test-reload" but read as "TEST-RELOAD", so GetApplied matches ids
            // ignoring case.
            Assert.Equal("bk1", state.GetApplied("TEST-RELOAD").BackupId);
            // The settings file must sit under the test root, not a real user profile.
            Assert.StartsWith(TestEnv.Root, state.SettingsFile);
            state.MarkReverted("test-reload");
        }

        [Fact]
        public void PruningKeepsBackupsYoungerThanTheSettingAndThoseOfAppliedTweaks()
        {
            var state = AppState.Instance;
            Services.Custom.CustomPrefsService.Current.BackupKeepDays = 10;
            var kept = state.SaveBackup(new BackupRecord { TweakId = "test-prune" });
            var old = state.SaveBackup(new BackupRecord { TweakId = "test-prune-old" });
            var young = state.SaveBackup(new BackupRecord { TweakId = "test-prune-young" });
            foreach (var b in new[] { kept, old, young })
                File.SetLastWriteTime(Path.Combine(Storage.BackupsDir, b.Id + ".json"), DateTime.Now.AddDays(b == young ? -5 : -12));
            state.MarkApplied(new TweakDef { Id = "test-prune", Name = "Prueba", Category = "Sistema" }, kept.Id);

            // App prunes at start with the days kept in Ajustes.
            state.PruneBackups(Services.Custom.CustomPrefsService.Current.BackupKeepDays);

            Assert.NotNull(state.LoadBackup(kept.Id));
            Assert.NotNull(state.LoadBackup(young.Id));
            Assert.Null(state.LoadBackup(old.Id));
            state.MarkReverted("test-prune");
            // Restores the prefs so BackupKeepDays = 10 does not leak into other tests.
            Services.Custom.CustomPrefsService.Reset();
        }
    }
}
