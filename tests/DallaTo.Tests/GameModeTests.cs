/*
 * Tests game-library detection, saved game profiles and test sessions against the real singletons,
 * the registry and the stored gamemode.json. The detector test builds Steam and Battle.net folders
 * under a temporary root and points registry values at them. It then checks game ids, order,
 * chosen exes and per-library counts. The profile test checks how duplicate profiles are matched
 * and what is saved, and the session test applies, records and reverts a registry tweak. Each test
 * removes what it adds in finally blocks or at its end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DallaTo.Core;
using DallaTo.Services.Games;
using Xunit;

namespace DallaTo.Tests
{
    /// <summary>
    /// The tests share the same singletons, storage file, registry keys and process-wide current
    /// directory, so they sit in one named xUnit collection and do not run in parallel with the
    /// rest of it.
    /// </summary>
    [Collection("app")]
    public class GameModeTests
    {
        const string SteamKey = @"HKCU\Software\Valve\Steam";
        const string BnetKey = @"HKLM\SOFTWARE\Blizzard Entertainment\Hearthstone";

        /// <summary>
        /// Creates parent folders first so nested fixture paths can be written directly; relative
        /// paths resolve against the current directory.
        /// </summary>
        static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void DetectorReadsSteamLibrariesAndManifests()
        {
            // El detector pasa "/" a "\" (rutas de Windows), asi que aca Steam es una carpeta relativa al directorio actual.
            string root = Path.Combine(TestEnv.Root, "gm-steam");
            Directory.CreateDirectory(root);
            // The current directory is process-wide, so it is saved here and restored in finally.
            string cwd = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = root;
                // The library file lists two relative libraries, Steam and Biblioteca.
                Write("Steam/steamapps/libraryfolders.vdf", "\"libraryfolders\"\n{\n \"0\" { \"path\" \"Steam\" }\n \"1\" { \"path\" \"Biblioteca\" }\n}");
                Write("Steam/steamapps/appmanifest_440.acf", "\"AppState\"\n{\n \"appid\" \"440\"\n \"name\" \"Mi Juego\"\n \"installdir\" \"MiJuego\"\n}");
                Write("Steam/steamapps/common/MiJuego/MiJuego.exe", "x");
                // The uninstaller is 500 bytes against MiJuego.exe's one byte, yet MiJuego.exe is
                // expected, so size alone must not pick the exe.
                Write("Steam/steamapps/common/MiJuego/unins000.exe", new string('x', 500));
                // Proton is installed but steam-9 is absent from the expected ids and from Steam's
                // count of 1.
                Write("Steam/steamapps/appmanifest_9.acf", "\"AppState\" { \"appid\" \"9\" \"name\" \"Proton 8.0\" \"installdir\" \"Proton\" }");
                Write("Steam/steamapps/common/Proton/proton.exe", "x");
                // These manifests have no appid, yet ids steam-730 and steam-731 are expected,
                // taken from the manifest file names.
                Write("Biblioteca/steamapps/appmanifest_730.acf", "\"AppState\" { \"name\" \"Otro Juego\" \"installdir\" \"Otro\" }");
                Write("Biblioteca/steamapps/common/Otro/otro.exe", "x");
                Write("Biblioteca/steamapps/appmanifest_731.acf", "\"AppState\" { \"name\" \"Otro Juego 2\" \"installdir\" \"Otro2\" }");
                Write("Biblioteca/steamapps/common/Otro2/otro.exe", "x");
                RegistryUtil.SetValue(SteamKey, "SteamPath", "string", "Steam");
                // Battle.net: la carpeta sale del registro (entre comillas) y el exe de su lista.
                Write("Hearthstone/Hearthstone.exe", "x");
                // The install path is written wrapped in quotes, which the detector has to strip.
                RegistryUtil.SetValue(BnetKey, "InstallPath", "string", "\"" + Path.Combine(root, "Hearthstone") + "\"");

                LibraryScanResult scan = GameLibraryDetector.Scan();

                Assert.Equal(new[] { "bnet-hearthstone", "steam-440", "steam-730", "steam-731" }, scan.Games.Select(g => g.Id).ToArray());
                Assert.Equal("Hearthstone.exe", scan.Games[0].ExeName);
                Assert.Equal("MiJuego.exe", scan.Games[1].ExeName);
                Assert.Equal("Steam", scan.Games[2].Source);
                // Steam counts 1 (Proton excluded), Biblioteca 2 and the Blizzard registry entry
                // 1.
                Assert.Equal(new[] { "Steam", "Biblioteca", "Registro de Blizzard" }, scan.Libraries.Select(l => l.Path).ToArray());
                Assert.Equal(new[] { 1, 2, 1 }, scan.Libraries.Select(l => l.Count).ToArray());
            }
            finally
            {
                RegistryUtil.DeleteValue(SteamKey, "SteamPath");
                RegistryUtil.DeleteValue(BnetKey, "InstallPath");
                Environment.CurrentDirectory = cwd;
            }
        }

        [Fact]
        public void DetectedAndManualGamesBecomeSavedProfiles()
        {
            var svc = GameModeService.Instance;
            var detected = svc.AddFromDetection(new DetectedGame { Id = "steam-440", Name = "Mi Juego", ExeName = "MiJuego.exe", Path = "/juegos/MiJuego", Source = "Steam" });
            var manual = svc.AddManual("/juegos/Otro/otro.exe", null);

            // A detection with the same name and a differently cased exe returns the existing
            // profile even with a new id. A manual add with the same exe name from another folder
            // does too.
            Assert.Same(detected, svc.AddFromDetection(new DetectedGame { Id = "steam-999", Name = "Mi Juego", ExeName = "mijuego.exe" }));
            Assert.Same(manual, svc.AddManual("/otra/carpeta/OTRO.exe", "Otro"));
            // Dos juegos detectados sin exe no son el mismo perfil.
            var alfa = svc.AddFromDetection(new DetectedGame { Id = "epic-alfa", Name = "Alfa", Path = "/juegos/Alfa" });
            var beta = svc.AddFromDetection(new DetectedGame { Id = "epic-beta", Name = "Beta", Path = "/juegos/Beta" });
            // Beta keeps its own id, so it was not merged into Alfa.
            Assert.Equal("epic-beta", beta.GameId);
            svc.RemoveProfile(alfa.GameId);
            svc.RemoveProfile(beta.GameId);
            // With no name given, the name comes from the exe file name without its extension.
            Assert.Equal("otro", manual.Name);
            Assert.StartsWith("manual-", manual.GameId);

            detected.Notes = "nota";
            detected.Priority = "aboveNormal";
            detected.TweakIds = new List<string> { "t1" };
            svc.SaveProfile(detected);
            // Reads the file back so the assertions check what was persisted, not the in-memory
            // object.
            var saved = GamesStorage.Load<GameModeData>("gamemode.json");

            var reloaded = saved.Games.Single(g => g.GameId == "steam-440");
            Assert.Equal("nota", reloaded.Notes);
            Assert.Equal("aboveNormal", reloaded.Priority);
            Assert.Equal(new[] { "t1" }, reloaded.TweakIds);
            // The stored exe keeps the first add's casing, not the OTRO.exe of the duplicate call.
            Assert.Contains(saved.Games, g => g.GameId == manual.GameId && g.ExeName == "otro.exe");

            svc.RemoveProfile(detected.GameId);
            svc.RemoveProfile(manual.GameId);
            // Passes only because every profile this test added, including Alfa and Beta, has been
            // removed.
            Assert.Empty(GamesStorage.Load<GameModeData>("gamemode.json").Games);
        }

        [Fact]
        public async Task TestSessionAppliesAndRevertsProfileTweakAndRecordsHistory()
        {
            const string key = @"HKCU\Software\DallaToTests\GameMode";
            var tweak = new TweakDef
            {
                Id = "gm-test-reg", Name = "Prueba de Modo Juego", Category = "Juegos",
                Apply = new List<TweakOp> { new TweakOp { T = "regSet", Path = key, Name = "Valor", Kind = "dword", Value = "1" } }
            };
            // The tweak is put straight into the catalog so the service can resolve its id;
            // finally removes it.
            Catalog.Instance.ById[tweak.Id] = tweak;
            var svc = GameModeService.Instance;
            var profile = svc.AddManual("/juegos/prueba/prueba.exe", "Prueba");
            profile.TweakIds = new List<string> { tweak.Id };
            profile.Priority = "normal";
            svc.SaveProfile(profile);
            // The close-apps option is off for this profile, so starting the session only involves
            // the tweak and priority.
            svc.SetCloseApps(profile.GameId, false);
            try
            {
                // True means the session started.
                Assert.True(await svc.TestProfileAsync(profile));
                Assert.Equal(1, Convert.ToInt32(RegistryUtil.ReadValue(key, "Valor")));
                Assert.Equal(new[] { tweak.Id }, GamesStorage.Load<GameModeData>("gamemode.json").PendingTweaks);
                // A second start while a session is active returns false.
                Assert.False(await svc.TestProfileAsync(profile));

                await svc.StopTestAsync();

                // A null read means the applied value was deleted on revert.
                Assert.Null(RegistryUtil.ReadValue(key, "Valor"));
                Assert.False(AppState.Instance.IsApplied(tweak.Id));
                Assert.Null(svc.ActiveGame);
                Assert.Empty(GamesStorage.Load<GameModeData>("gamemode.json").PendingTweaks);
                Assert.Equal("Prueba", svc.Sessions[0].GameName);
                // The session lasted milliseconds but is expected to count as one minute.
                Assert.Equal(1, profile.TotalMinutes);

                svc.ClearHistory();

                // ClearHistory empties the stored sessions and resets the profile's minutes to 0.
                Assert.Empty(GamesStorage.Load<GameModeData>("gamemode.json").Sessions);
                Assert.Equal(0, profile.TotalMinutes);
            }
            finally
            {
                svc.RemoveProfile(profile.GameId);
                Catalog.Instance.ById.Remove(tweak.Id);
            }
        }
    }
}
