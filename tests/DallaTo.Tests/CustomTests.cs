/*
 * Covers profile export and import as a short code and as JSON, refusal of bad input with a
 * message, import reporting of unknown tweak ids, the assistant's keyword-to-page routing, usage
 * tracking and its achievement, the start-with-Windows Run value written through the launcher,
 * update-check input handling and version comparison, and the blank user name fallback. Several
 * tests change AppState or CustomPrefsService and reset them afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DallaTo.Core;
using DallaTo.Services.Custom;
using Xunit;

namespace DallaTo.Tests
{
    [Collection("app")]
    public class CustomTests
    {
        [Fact]
        public void ExportedCodeAndFileImportBackWithSettingsAndTweaks()
        {
            var s = AppState.Instance.Settings;
            s.Theme = "midnight"; s.Accent = "#22D3EE"; s.Background = "glow"; s.UserName = "Dalla";
            AppState.Instance.MarkApplied(new TweakDef { Id = "custom-export", Name = "Prueba", Category = "Red" }, null);
            try
            {
                ProfileConfig config, fromFile;
                string error;
                // Both ToCode output and ToJson output go back through the same TryParse, which
                // accepts either form.
                Assert.True(ProfileService.TryParse(ProfileService.ToCode(ProfileService.GetConfig()), out config, out error), error);
                Assert.True(ProfileService.TryParse(ProfileService.ToJson(ProfileService.GetConfig()), out fromFile, out error), error);

                foreach (var c in new[] { config, fromFile })
                {
                    // Comparing object arrays checks all four fields in one assertion.
                    Assert.Equal(new object[] { "midnight", "#22D3EE", "glow", "Dalla" }, new object[] { c.Theme, c.Accent, c.Background, c.UserName });
                    Assert.Contains("custom-export", c.Tweaks);
                }
            }
            finally { AppState.Instance.MarkReverted("custom-export"); }
        }

        [Fact]
        public void BadCodesAreRefusedWithAReason()
        {
            string code = ProfileService.ToCode(new ProfileConfig());
            // Keeps the real code's header up to and including the first colon, so the next cases
            // fail in the body, not in the header.
            string prefix = code.Substring(0, code.IndexOf(':') + 1);
            ProfileConfig config;
            string error;

            // Whitespace-only input counts as empty, and the reason mentions "vacio".
            Assert.False(ProfileService.TryParse("   ", out config, out error));
            Assert.Contains("vacio", error);
            Assert.False(ProfileService.TryParse(prefix + "no-es-base64!!", out config, out error));
            Assert.StartsWith("Configuracion invalida", error);
            Assert.False(ProfileService.TryParse("hola, esto no es una configuracion", out config, out error));
            // Valid base64 that does not decode to a config is still refused, and `config` comes
            // back null.
            Assert.False(ProfileService.TryParse(prefix + Convert.ToBase64String(Encoding.UTF8.GetBytes("texto suelto")), out config, out error));
            Assert.Null(config);
        }

        [Fact]
        public async System.Threading.Tasks.Task ImportCountsTweaksMissingFromTheCatalogOnce()
        {
            // The three entries are an id, the same id with a leading space and upper case, and an
            // empty string. A single missing count means ids are trimmed, compared ignoring case
            // and blanks skipped. MissingIds keeps the lower-case trimmed form.
            var report = await ProfileService.ImportAsync(new ProfileConfig { Tweaks = new List<string> { "no-existe-xyz", " NO-EXISTE-XYZ", "" } }, null);
            // A list holding only blanks yields an Error instead of an empty report.
            var empty = await ProfileService.ImportAsync(new ProfileConfig { Tweaks = new List<string> { " " } }, null);

            Assert.Equal(1, report.Missing);
            Assert.Equal(0, report.Applied + report.Failed);
            Assert.Equal(new[] { "no-existe-xyz" }, report.MissingIds);
            Assert.NotNull(empty.Error);
        }

        [Fact]
        public void AssistantAnswersWithPagesAndActions()
        {
            // Uses PageKey, falling back to Kind for actions without a page.
            Func<string, string[]> keys = q => AssistantEngine.Respond(q).Actions.Select(a => a.PageKey ?? a.Kind).ToArray();

            // Assert.Equal on arrays checks order too, so each suggestion order is part of the
            // contract.
            Assert.Equal(new[] { "restorepoint", "backups", "tweaks" }, keys("Quiero crear un PUNTO DE RESTAURACIÓN"));
            Assert.Equal(new[] { "customize", "profile" }, keys("cambiar el tema"));
            Assert.Equal(new[] { "settings", "about" }, keys("idioma"));
            Assert.Equal(new[] { "backups", "restorepoint" }, keys("backup del sistema"));
            Assert.DoesNotContain("fixes", keys("reducir el uso de ram"));
            // An empty query still offers restorepoint, greetings give no actions, and unmatched
            // text gets a default trio.
            Assert.Contains("restorepoint", keys(""));
            Assert.Empty(keys("gracias, hola"));
            Assert.Equal(new[] { "tweaks", "diagnose", "settings" }, keys("zzqx wvvy"));
            var fps = AssistantEngine.Respond("mas fps");
            Assert.Contains("optimizeall", fps.Actions.Select(a => a.PageKey));
            // FPS suggestions exclude "riesgoso" tweaks and ones already applied.
            Assert.All(fps.Tweaks, t => Assert.True(t.Risk != "riesgoso" && !AppState.Instance.IsApplied(t.Id)));
            // Each topic suggests from a catalog category it names, so the catalog must hold it.
            foreach (var q in new[] { "limpiar disco", "modo juego", "teclado", "nvidia", "privacidad" })
                Assert.NotEmpty(AssistantEngine.Respond(q).Tweaks);
        }

        [Fact]
        public void TrackCountsEachUseAndSavesIt()
        {
            // Reset first so every counter starts at zero.
            CustomPrefsService.Reset();
            CustomPrefsService.Track("theme");
            CustomPrefsService.Track("theme");
            CustomPrefsService.Track("assistant");
            // An unknown key changes none of the three counters checked below.
            CustomPrefsService.Track("otra-cosa");

            // Reloading proves that Track saved the counts, not just kept them in memory.
            CustomPrefsService.Load();

            var p = CustomPrefsService.Current;
            Assert.Equal(new[] { 2, 0, 1 }, new[] { p.ThemeChanges, p.AccentChanges, p.AssistantUses });
            Assert.True(ProfileService.GetSnapshot().Achievements.Single(a => a.Id == "theme").Unlocked);
            CustomPrefsService.Reset();
        }

        [Fact]
        public async System.Threading.Tasks.Task StartWithWindowsWritesTheRunValueThroughTheLauncher()
        {
            // DallaTo.cmd, at the project's root, stands above the test's copy of the program.
            Assert.True(await StartupService.SetEnabledAsync(true));
            Assert.True(StartupService.IsEnabled);
            // The launcher path sits inside doubled quotes for `cmd /c`, for example `cmd.exe /c
            // ""C:\app\DallaTo.cmd""`.
            Assert.Equal("cmd.exe /c \"\"" + StartupService.LauncherPath + "\"\"", StartupService.LegacyRunCommand);
            Assert.EndsWith("DallaTo.cmd", StartupService.LauncherPath);
            Assert.Equal("Registro HKCU Run con el lanzador DallaTo.cmd.", StartupService.StatusDescription);

            Assert.True(await StartupService.SetEnabledAsync(false));
            Assert.False(StartupService.IsEnabled);
            // Disabling deletes the Run value rather than leaving it blank.
            Assert.Null(RegistryUtil.ReadValue(StartupService.RunKey, StartupService.LegacyRunValue));
        }

        [Fact]
        public async System.Threading.Tasks.Task UpdateCheckRefusesARepoThatIsNotOwnerSlashRepoAndComparesVersions()
        {
            // A repo with no owner/ part is refused with a hint about the expected format.
            var info = await UpdateService.CheckAsync("solo-un-nombre");
            Assert.False(info.Ok);
            Assert.StartsWith("Escribi el repositorio como usuario/repositorio", info.Message);
            // A leading host is stripped, leaving owner/repo.
            Assert.Equal("owner/repo", UpdateService.NormalizeRepo("github.com/owner/repo"));

            // A leading "v" and missing trailing zeros are ignored. 1.10.0 beats 1.9.9, so parts
            // compare as numbers, and text that is not a version sorts below any real one.
            Assert.Equal(0, UpdateService.CompareVersions("v2.1", "2.1.0"));
            Assert.True(UpdateService.CompareVersions("1.10.0", "1.9.9") > 0);
            Assert.True(UpdateService.CompareVersions("sin version", "1.0.0") < 0);
        }

        [Fact]
        public void ABlankUserNameReadsBackAsTheAccountName()
        {
            // A blank name is saved on purpose; after Load it reads back as the Windows account
            // name.
            AppState.Instance.Settings.UserName = "";
            AppState.Instance.SaveSettings();

            AppState.Instance.Load();

            Assert.Equal(Environment.UserName, AppState.Instance.Settings.UserName);
        }
    }
}
