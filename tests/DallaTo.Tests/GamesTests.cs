/*
 * Tests GameConfigService on a Fortnite INI and a CS2 quoted cfg found through Steam's registry
 * path. It inspects current values, applies selected changes and keeps one backup from before the
 * first change, and restore brings that file back and consumes the backup. It also checks that aim
 * and typing records keep per-field bests through GamesStorage, and that overlay configs
 * round-trip as JSON and fall back to defaults on a broken file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DallaTo.Core;
using DallaTo.Services.Games;
using Xunit;

namespace DallaTo.Tests
{
    [Collection("app")]
    public class GamesTests
    {
        private static string FortniteIni()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "FortniteGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini");
        }

        [Fact]
        public async Task GameConfigInspectsAppliesWithBackupAndRestores()
        {
            string ini = FortniteIni();
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            // CRLF line endings and two sections. The comparison below proves the rewrite keeps
            // both untouched.
            string original = "[/Script/FortniteGame.FortGameUserSettings]\r\nbUseVSync=True\r\nbMotionBlur=False\r\n[ScalabilityGroups]\r\nsg.ShadowQuality=3\r\nsg.EffectsQuality=2\r\n";
            File.WriteAllText(ini, original);

            GameConfigState state = GameConfigService.Inspect("fortnite");
            Assert.True(state.Found);
            Assert.False(state.HasBackup);
            GameConfigChange vsync = state.Changes.Single(c => c.Id == "vsync");
            Assert.True(vsync.Ready);
            // vsync is currently True, so that change is not set yet, while motionblur is already
            // False and counts as set.
            Assert.False(vsync.IsSet);
            Assert.Equal("True", vsync.Current);
            Assert.True(state.Changes.Single(c => c.Id == "motionblur").IsSet);
            // Una clave que el archivo no tiene no se ofrece ni se escribe.
            Assert.False(state.Changes.Single(c => c.Id == "foliage").Ready);

            // Three changes are requested, but foliage has no key in the file, so only two are
            // applied.
            string msg = await GameConfigService.ApplyAsync("fortnite", new[] { "vsync", "shadows", "foliage" });
            Assert.StartsWith("Se aplicaron 2", msg);
            // Only the two values change; every other byte, including order and CRLF, stays the
            // same.
            Assert.Equal(original.Replace("bUseVSync=True", "bUseVSync=False").Replace("sg.ShadowQuality=3", "sg.ShadowQuality=0"), File.ReadAllText(ini));
            Assert.True(GameConfigService.Inspect("fortnite").HasBackup);

            // Un segundo cambio no pisa la copia: restaurar vuelve al archivo de antes del primero.
            await GameConfigService.ApplyAsync("fortnite", new[] { "effects" });
            Assert.StartsWith("Se restauro", await GameConfigService.RestoreAsync("fortnite"));
            Assert.Equal(original, File.ReadAllText(ini));
            // Restore consumes the backup, so a second restore reports there is none.
            Assert.False(GameConfigService.Inspect("fortnite").HasBackup);
            Assert.StartsWith("No hay copia", await GameConfigService.RestoreAsync("fortnite"));
        }

        [Fact]
        public async Task GameConfigFindsCs2UnderSteamAndKeepsItsQuotedFormat()
        {
            string steam = Path.Combine(TestEnv.Root, "steam");
            string cfg = Path.Combine(steam, "userdata", "42", "730", "local", "cfg", "cs2_video.txt");
            // Before the cfg file and the Steam path exist, apply reports the file as not found.
            Assert.StartsWith("No se encontro", await GameConfigService.ApplyAsync("cs2", new[] { "vsync" }));
            Directory.CreateDirectory(Path.GetDirectoryName(cfg));
            File.WriteAllText(cfg, "\"video.cfg\"\n{\n\t\"setting.mat_vsync\"\t\t\"1\"\n\t\"setting.shaderquality\"\t\t\"0\"\n}\n");
            // The Steam path is stored with forward slashes; the lookup still resolves it to the
            // cfg path below.
            RegistryUtil.SetValue(@"HKCU\Software\Valve\Steam", "SteamPath", "String", steam.Replace('\\', '/'));

            GameConfigState state = GameConfigService.Inspect("cs2");
            Assert.Equal(cfg, state.FilePath);
            Assert.True(state.Changes.Single(c => c.Id == "shaders").IsSet);
            Assert.StartsWith("Se aplicaron 1", await GameConfigService.ApplyAsync("cs2", new[] { "vsync" }));
            // The value is replaced in place, keeping its tabs and quotes.
            Assert.Contains("\t\"setting.mat_vsync\"\t\t\"0\"\n", File.ReadAllText(cfg));
            await GameConfigService.RestoreAsync("cs2");
            // HKCU (el HOME de test.runsettings) es compartido entre corridas: no dejar la ruta puesta.
            RegistryUtil.DeleteValue(@"HKCU\Software\Valve\Steam", "SteamPath");
        }

        [Fact]
        public void RecordsKeepTheBestsAndSaveThroughGamesStorage()
        {
            // The starting round count is read first because aim.json may already hold earlier
            // runs.
            int rounds = AimRecords.Get("flick").Rounds;
            AimRecords.Save("flick", 900, 80, 250);
            // Each field keeps its own best: score 900 from the first save, accuracy 90 from the
            // second, reaction 250 (the 0 is not taken). Rounds rise by two.
            AimRecords.Save("flick", 500, 90, 0);
            AimRecord aim = GamesStorage.Load<AimRecordsFile>("aim.json").Modes["flick"];
            Assert.Equal(900, aim.BestScore);
            Assert.Equal(90, aim.BestAccuracy);
            Assert.Equal(250, aim.BestReactionMs);
            Assert.Equal(rounds + 2, aim.Rounds);

            TypingRecords.Save(70, 95);
            TypingRecords.Save(55, 98);
            TypingRecord typing = GamesStorage.Load<TypingRecord>("typing.json");
            // At least 70, since an earlier run may have set a higher best.
            Assert.True(typing.BestWpm >= 70);
            // History is newest first: 55, then 70.
            Assert.Equal(new[] { 55.0, 70.0 }, typing.History.Take(2));
        }

        [Fact]
        public void OverlayConfigsRoundTripAndFallBackToDefaults()
        {
            var cross = CrosshairConfig.FromPreset(GamesData.CrosshairPresets.Single(p => p.Key == "circulo-punto"));
            cross.Color = "#FF0000";
            cross.OffsetX = -12;
            Assert.True(GamesStorage.Save("crosshair-test.json", cross));
            CrosshairConfig loaded = GamesStorage.Load<CrosshairConfig>("crosshair-test.json");
            Assert.Equal(CrosshairShape.CircleDot, loaded.ShapeEnum);
            Assert.Equal("#FF0000", loaded.Color);
            Assert.Equal(-12, loaded.OffsetX);
            // Size 10 comes from the "circulo-punto" preset and survives the round trip.
            Assert.Equal(10.0, loaded.Size);
            // ShapeEnum is not written to the file; it is derived from the Shape string, and an
            // unknown shape reads as Cross.
            Assert.DoesNotContain("ShapeEnum", File.ReadAllText(GamesStorage.FilePath("crosshair-test.json")));
            loaded.Shape = "nada";
            Assert.Equal(CrosshairShape.Cross, loaded.ShapeEnum);

            // Un archivo roto da la config por defecto en vez de fallar.
            File.WriteAllText(GamesStorage.FilePath("keys-test.json"), "{ roto");
            KeyOverlayConfig keys = GamesStorage.Load<KeyOverlayConfig>("keys-test.json");
            Assert.Equal(1, keys.Corner);
            // Defaults from a broken file: corner 1 and opacity 0.88.
            Assert.Equal(0.88, keys.Opacity);
        }
    }
}
