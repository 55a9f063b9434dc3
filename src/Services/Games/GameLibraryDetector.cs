/*
 * Finds games installed through Steam, Epic and Battle.net and returns them as one sorted,
 * deduplicated list plus a per-library summary. Scan runs the three scanners in turn, and each one
 * appends to the same LibraryScanResult. Each scanner reads launcher metadata with small regexes
 * rather than full parsers: Steam .vdf and .acf text, Epic .item JSON or LauncherInstalled.dat,
 * and registry values. Each scanner keeps only entries whose install folder exists, and chooses an
 * executable name from the known-exe table, a launcher field or the folder heuristics in
 * FindGameExe. IsRunning checks such an executable name against live processes.
 */
using DallaTo.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace DallaTo.Services.Games
{
    /// <summary>
    /// Apart from read-only regexes and lookup tables, the class holds no static state, so
    /// concurrent scans share nothing mutable.
    /// </summary>
    public static class GameLibraryDetector
    {
        /// <summary>
        /// The capture stops at the first quote, so a value cannot contain one. Doubled backslashes
        /// are left in the capture and collapsed later by ScanSteam.
        /// </summary>
        static readonly Regex VdfPath = new Regex("\"path\"\\s+\"([^\"]+)\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// The name and installdir patterns accept an empty value, so emptiness is rejected later
        /// by IsNullOrWhiteSpace rather than by a failed match.
        /// </summary>
        static readonly Regex VdfName = new Regex("\"name\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static readonly Regex VdfInstallDir = new Regex("\"installdir\"\\s+\"([^\"]*)\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Only digits count as an app id. When this pattern fails, ScanSteam takes the number from
        /// the manifest's file name.
        /// </summary>
        static readonly Regex VdfAppId = new Regex("\"appid\"\\s+\"([0-9]+)\"", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches "key": "string" pairs and allows backslash escapes inside the value, which is
        /// captured still escaped. Numbers, booleans and nesting are not understood, so string keys
        /// from every object level end up in one flat set.
        /// </summary>
        static readonly Regex JsonString = new Regex("\"([A-Za-z0-9_]+)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);

        /// <summary>
        /// Runs the blocking Scan on a thread-pool thread so a caller can await it.
        /// </summary>
        public static Task<LibraryScanResult> ScanAsync()
        {
            return Task.Run(delegate { return Scan(); });
        }

        public static LibraryScanResult Scan()
        {
            var result = new LibraryScanResult();

            // Each try isolates one launcher: an exception stops only that scanner, and any
            // entries it had already added to result are kept.
            try { ScanSteam(result); } catch (Exception ex) { Log.Warn("Games: Steam " + ex.Message); }
            try { ScanEpic(result); } catch (Exception ex) { Log.Warn("Games: Epic " + ex.Message); }
            try { ScanBattleNet(result); } catch (Exception ex) { Log.Warn("Games: Battle.net " + ex.Message); }

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Dedup key is the executable name together with the display name, compared
            // case-insensitively; the first entry in scan order (Steam, then Epic, then
            // Battle.net) wins, so the same game found by two launchers is kept only once, while
            // two titles that share an executable name are both kept. Entries with a blank name
            // are dropped before they can claim a key.
            result.Games = result.Games
                .Where(g => !string.IsNullOrWhiteSpace(g.Name))
                .Where(g => seen.Add(((g.ExeName ?? "") + "|" + g.Name).ToLowerInvariant()))
                .OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Counts are recomputed after deduplication, so a library's count can be lower than
            // what its scanner recorded; a Steam library counts only the games under its own
            // steamapps folder.
            foreach (var lib in result.Libraries)
                lib.Count = result.Games.Count(g => string.Equals(g.Source, lib.Kind, StringComparison.OrdinalIgnoreCase)
                    && (lib.Kind != "Steam" || g.Path.StartsWith(Path.Combine(lib.Path, "steamapps") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)));

            Log.Info("Games: bibliotecas detectadas, " + result.Games.Count + " juegos.");
            return result;
        }

        /// <summary>
        /// Builds the list of library roots (the Steam root plus folders listed in
        /// libraryfolders.vdf), then turns each appmanifest_*.acf under each root's steamapps into
        /// one DetectedGame.
        /// </summary>
        static void ScanSteam(LibraryScanResult result)
        {
            string steamRoot = ReadSteamPath();
            if (string.IsNullOrEmpty(steamRoot) || !Directory.Exists(steamRoot)) return;

            var libraries = new List<string> { steamRoot };
            try
            {
                string vdf = Path.Combine(steamRoot, "steamapps", "libraryfolders.vdf");
                // Falls back to the copy under config when steamapps has none; only one of the two
                // files is read.
                if (!File.Exists(vdf)) vdf = Path.Combine(steamRoot, "config", "libraryfolders.vdf");
                if (File.Exists(vdf))
                {
                    string text = File.ReadAllText(vdf);
                    foreach (Match m in VdfPath.Matches(text))
                    {
                        // VDF doubles backslashes, so a value written D:\\Games in the file
                        // becomes D:\Games. Listed folders that do not exist are ignored.
                        string p = m.Groups[1].Value.Replace("\\\\", "\\");
                        if (!string.IsNullOrWhiteSpace(p) && Directory.Exists(p))
                            libraries.Add(p);
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Games: libraryfolders.vdf " + ex.Message); }

            // If the root also appears in the .vdf, it is removed here, so its manifests are not
            // read twice.
            libraries = libraries.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            foreach (var lib in libraries)
            {
                string steamapps = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(steamapps)) continue;
                string[] files;
                // An unreadable steamapps folder skips that library only.
                try { files = Directory.GetFiles(steamapps, "appmanifest_*.acf"); } catch { continue; }
                int count = 0;
                foreach (var f in files)
                {
                    try
                    {
                        string text = File.ReadAllText(f);
                        var nameMatch = VdfName.Match(text);
                        var innerMatch = VdfInstallDir.Match(text);
                        var appidMatch = VdfAppId.Match(text);
                        // A manifest missing name or installdir is skipped; a missing appid is
                        // tolerated.
                        if (!nameMatch.Success || !innerMatch.Success) continue;
                        string name = nameMatch.Groups[1].Value.Trim();
                        string inner = innerMatch.Groups[1].Value.Trim();
                        // For example, appmanifest_440.acf without an appid field yields appid
                        // 440.
                        string appid = appidMatch.Success ? appidMatch.Groups[1].Value : Path.GetFileNameWithoutExtension(f).Replace("appmanifest_", "");
                        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(inner)) continue;
                        if (LooksLikeTool(name)) continue;
                        string folder = Path.Combine(steamapps, "common", inner);
                        if (!Directory.Exists(folder)) continue;
                        // The name-to-exe table takes priority over the size heuristic. If neither
                        // finds anything, ExeName stays null and the game is still added.
                        string exe = FindKnownExe(folder, name) ?? FindGameExe(folder);
                        result.Games.Add(new DetectedGame { Id = "steam-" + appid, Name = name, ExeName = exe, Path = folder, Source = "Steam", Extra = appid });
                        count++;
                    }
                    catch { }
                }
                // A library with no accepted games is not reported. Scan overwrites Count
                // afterwards in any case.
                if (count > 0)
                    result.Libraries.Add(new DetectedLibrary { Name = "Steam", Kind = "Steam", Path = lib, Count = count });
            }
        }

        /// <summary>
        /// Tries the per-user SteamPath, then the machine-wide InstallPath, then a few fixed
        /// folders. The first one that exists on disk wins; if none exists, the result is null and
        /// ScanSteam adds nothing.
        /// </summary>
        static string ReadSteamPath()
        {
            try
            {
                object v = RegistryUtil.ReadValue(@"HKCU\Software\Valve\Steam", "SteamPath");
                if (v != null)
                {
                    // Forward slashes, as in c:/games/steam, are turned into backslashes before
                    // the existence check.
                    string p = Convert.ToString(v).Replace('/', '\\').Trim();
                    if (Directory.Exists(p)) return p;
                }
            }
            catch { }
            try
            {
                object v = RegistryUtil.ReadValue(@"HKLM\SOFTWARE\WOW6432Node\Valve\Steam", "InstallPath");
                if (v != null)
                {
                    string p = Convert.ToString(v).Replace('/', '\\').Trim();
                    if (Directory.Exists(p)) return p;
                }
            }
            catch { }
            foreach (var p in new[] { @"C:\Program Files (x86)\Steam", @"C:\Program Files\Steam", @"D:\Steam", @"D:\SteamLibrary" })
                if (Directory.Exists(p)) return p;
            return null;
        }

        static bool LooksLikeTool(string name)
        {
            // A null name is treated as empty and so is never a tool. The name is lower-cased, so
            // the fragments must be lower case. Matching is by substring, so any title that
            // contains a fragment such as "tool" is dropped.
            string n = (name ?? "").ToLowerInvariant();
            foreach (var bad in new[] { "steamworks", "proton", "steam linux runtime", "steamvr", "redistributable",
                "dedicated server", "sdk", "tool", "soundtrack", "playtest", "beta -", "steam client" })
                if (n.Contains(bad)) return true;
            return false;
        }

        /// <summary>
        /// Reads each .item manifest in the ProgramData manifests folder and keeps entries that
        /// have a display name, an existing install location and a launch executable.
        /// </summary>
        static void ScanEpic(LibraryScanResult result)
        {
            string commonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            string epicManifests = Path.Combine(commonData, @"Epic\EpicGamesLauncher\Data\Manifests");
            // Without the manifests folder, the older LauncherInstalled.dat is read instead.
            if (!Directory.Exists(epicManifests))
            {
                string dat = Path.Combine(commonData, @"Epic\UnrealEngineLauncher\LauncherInstalled.dat");
                if (File.Exists(dat))
                    ScanEpicInstalledDat(dat, result);
                // The library is reported only if at least one Epic game was added; its Path is
                // the .dat file rather than a folder.
                if (result.Games.Any(g => g.Source == "Epic"))
                    result.Libraries.Add(new DetectedLibrary { Name = "Epic Games", Kind = "Epic", Path = dat });
                return;
            }
            string[] items;
            // If listing the folder fails, nothing is added and no Epic library is reported.
            try { items = Directory.GetFiles(epicManifests, "*.item"); } catch { return; }
            foreach (var itemFile in items)
            {
                try
                {
                    string json = File.ReadAllText(itemFile);
                    var values = ReadJsonStrings(json);
                    string name = Get(values, "DisplayName");
                    string installFile = Get(values, "InstallLocation");
                    string exe = Get(values, "LaunchExecutable");
                    string catalog = Get(values, "AppName");
                    if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(installFile)) continue;
                    // Entries without LaunchExecutable are skipped here, whereas the .dat fallback
                    // guesses an executable with FindGameExe.
                    if (string.IsNullOrWhiteSpace(exe)) continue;
                    if (name.IndexOf("prerequisite", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (!Directory.Exists(installFile)) continue;
                    // LaunchExecutable can be a relative path such as Binaries/Win64/Game.exe.
                    // Only Game.exe is kept, because IsRunning matches by process name.
                    string exeFile = Path.GetFileName(exe.Replace('/', '\\'));
                    // When AppName is empty the Id uses the manifest file name instead, so Extra
                    // can be empty while Id is not.
                    result.Games.Add(new DetectedGame { Id = "epic-" + (string.IsNullOrWhiteSpace(catalog) ? Path.GetFileNameWithoutExtension(itemFile) : catalog), Name = name, ExeName = exeFile, Path = installFile, Source = "Epic", Extra = catalog });
                }
                catch { }
            }
            if (result.Games.Any(g => g.Source == "Epic"))
                result.Libraries.Add(new DetectedLibrary { Name = "Epic Games", Kind = "Epic", Path = epicManifests });
        }

        /// <summary>
        /// Takes each innermost {...} block of the .dat and reads its string pairs. The .dat has no
        /// display name, so AppName also serves as Name.
        /// </summary>
        static void ScanEpicInstalledDat(string datPath, LibraryScanResult result)
        {
            try
            {
                string text = File.ReadAllText(datPath);
                foreach (Match m in Regex.Matches(text, @"\{([^{}]*)\}"))
                {
                    var values = ReadJsonStrings(m.Groups[1].Value);
                    string catalog = Get(values, "AppName");
                    string location = Get(values, "InstallLocation");
                    if (string.IsNullOrWhiteSpace(catalog) || string.IsNullOrWhiteSpace(location)) continue;
                    if (!Directory.Exists(location)) continue;
                    // The executable is guessed from the folder because the .dat does not name
                    // one; it may be null.
                    string exe = FindGameExe(location);
                    result.Games.Add(new DetectedGame { Id = "epic-" + catalog, Name = catalog, ExeName = exe, Path = location, Source = "Epic", Extra = catalog });
                }
            }
            catch (Exception ex) { Log.Warn("Games: Epic LauncherInstalled.dat " + ex.Message); }
        }

        /// <summary>
        /// Checks a fixed table of titles in the registry, trying the WOW6432Node key before the
        /// native one and using the first InstallPath that exists on disk.
        /// </summary>
        static void ScanBattleNet(LibraryScanResult result)
        {
            foreach (var entry in new[] {
                new { Key = "World of Warcraft", Name = "World of Warcraft", Exes = new[] { "Wow.exe", "WowClassic.exe" } },
                new { Key = "Overwatch", Name = "Overwatch 2", Exes = new[] { "Overwatch.exe" } },
                new { Key = "Diablo IV", Name = "Diablo IV", Exes = new[] { "Diablo IV.exe" } },
                new { Key = "StarCraft II", Name = "StarCraft II", Exes = new[] { "SC2_x64.exe", "SC2.exe" } },
                new { Key = "Hearthstone", Name = "Hearthstone", Exes = new[] { "Hearthstone.exe" } },
                new { Key = "Call of Duty", Name = "Call of Duty", Exes = new[] { "cod.exe" } }
            })
            {
                string path = null;
                foreach (var baseKey in new[] { @"HKLM\SOFTWARE\WOW6432Node\Blizzard Entertainment\", @"HKLM\SOFTWARE\Blizzard Entertainment\" })
                {
                    object v = RegistryUtil.ReadValue(baseKey + entry.Key, "InstallPath");
                    if (v != null)
                    {
                        // Surrounding quotes are stripped from InstallPath before the existence
                        // check.
                        string p = Convert.ToString(v).Trim('"');
                        if (Directory.Exists(p)) { path = p; break; }
                    }
                }
                if (path == null) continue;
                // The listed executables are tried in order and the first one present wins;
                // otherwise FindGameExe guesses from the install folder.
                string exe = entry.Exes.FirstOrDefault(e => File.Exists(Path.Combine(path, e))) ?? FindGameExe(path);
                // Example: a key "My Game" gives the Id bnet-my-game.
                result.Games.Add(new DetectedGame { Id = "bnet-" + entry.Key.ToLowerInvariant().Replace(" ", "-"), Name = entry.Name, ExeName = exe, Path = path, Source = "Battle.net", Extra = entry.Key });
            }
            if (result.Games.Any(g => g.Source == "Battle.net"))
                result.Libraries.Add(new DetectedLibrary { Name = "Battle.net", Kind = "Battle.net", Path = @"Registro de Blizzard" });
        }

        // Pares "clave":"valor" de un JSON sencillo (manifest .item de Epic).
        static Dictionary<string, string> ReadJsonStrings(string json)
        {
            // Keys compare case-insensitively and the first occurrence wins, so a later nested key
            // with the same name cannot override an earlier one.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in JsonString.Matches(json ?? ""))
            {
                string k = m.Groups[1].Value;
                string v = m.Groups[2].Value.Replace("\\\\", "\\").Replace("\\/", "/");
                if (!dict.ContainsKey(k)) dict[k] = v;
            }
            return dict;
        }

        /// <summary>
        /// Returns null, not empty, for a missing key; callers use IsNullOrWhiteSpace, so both
        /// cases are handled the same way.
        /// </summary>
        static string Get(Dictionary<string, string> dict, string key)
        {
            string v;
            return dict.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// Relative subfolders that FindGameExe searches in addition to the install root. Folders
        /// that do not exist are skipped. On a case-insensitive file system, "bin" and "Bin" are
        /// the same folder and are read twice, which does not change which file is largest.
        /// </summary>
        static readonly string[] ExeSubDirs = {
            @"Binaries\Win64", @"Binaries\Win32", "bin", "Bin", "Game", "Win64", "x64", "Retail", "build",
            "Builds", @"game\bin\win64", @"game\bin\win32", @"game\bin", @"Bin\Win64",
            @"Game\Binaries\Win64", @"ShooterGame\Binaries\Win64", @"Engine\Binaries\Win64", "win64", @"Win64\Binaries", @"bin\x64"
        };

        /// <summary>
        /// Lower-case fragments matched against the lower-cased file name. For example,
        /// UnityCrashHandler64.exe contains "crash" and can never be a candidate.
        /// </summary>
        static readonly string[] ExeBadPatterns = { "unins", "redist", "dxsetup", "directx", "dotnet", "vcredist", "vc_redist",
            "eac", "easyanticheat", "battleye", "crash", "report", "updater", "installer", "setup", "helper", "diagnostic",
            "benchmark", "anti-cheat", "anticheat", "dumper", "server", "dedicated", "vconsole", "console", "tool",
            "editor", "crashpad", "steamerror", "thirdparty", "activation" };

        /// <summary>
        /// Maps an exact display name (case-insensitive, trimmed by FindKnownExe) to an exe file
        /// name; several titles may map to the same exe.
        /// </summary>
        static readonly Dictionary<string, string> KnownExes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Counter-Strike 2", "cs2.exe" },
            { "Counter-Strike: Global Offensive", "cs2.exe" },
            { "Dota 2", "dota2.exe" },
            { "Left 4 Dead 2", "left4dead2.exe" },
            { "Team Fortress 2", "hl2.exe" },
            { "Half-Life 2", "hl2.exe" },
            { "Apex Legends", "r5apex.exe" },
            { "Destiny 2", "destiny2.exe" },
            { "Rust", "RustClient.exe" },
            { "Grand Theft Auto V", "GTA5.exe" },
            { "PUBG: BATTLEGROUNDS", "TslGame.exe" },
            { "Tom Clancy's Rainbow Six Siege", "RainbowSix.exe" }
        };

        /// <summary>
        /// Searches the whole folder tree for the mapped file name and returns just the name, not
        /// the path. Returns null if the title is unmapped, the file is absent or the search
        /// throws; an inaccessible subfolder makes the AllDirectories search throw.
        /// </summary>
        public static string FindKnownExe(string folder, string gameName)
        {
            try
            {
                var gn = (gameName ?? "").Trim();
                string target;
                if (string.IsNullOrEmpty(gn) || !KnownExes.TryGetValue(gn, out target)) return null;
                if (string.IsNullOrEmpty(target)) return null;
                var hits = Directory.GetFiles(folder, target, SearchOption.AllDirectories);
                if (hits.Length > 0) return Path.GetFileName(hits[0]);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Collects unfiltered .exe files from the root and every ExeSubDirs entry, and searches
        /// recursively only if that finds nothing. The result is the file name of the largest
        /// candidate, or null if there is none.
        /// </summary>
        public static string FindGameExe(string folder)
        {
            try
            {
                var candidates = new List<FileInfo>();
                // The per-directory and per-file try blocks mean one unreadable folder or file
                // does not discard candidates already found elsewhere.
                Action<string> addFrom = dir =>
                {
                    try
                    {
                        if (!Directory.Exists(dir)) return;
                        foreach (var f in Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly))
                        {
                            try
                            {
                                var fi = new FileInfo(f);
                                string n = fi.Name.ToLowerInvariant();
                                if (ExeBadPatterns.Any(p => n.Contains(p))) continue;
                                candidates.Add(fi);
                            }
                            catch { }
                        }
                    }
                    catch { }
                };
                addFrom(folder);
                foreach (var sub in ExeSubDirs) addFrom(Path.Combine(folder, sub));
                if (candidates.Count == 0) CollectExesRecursive(folder, 0, candidates);
                if (candidates.Count == 0) return null;
                // Example: Game.exe at 80 MB and Launcher.exe at 2 MB give Game.exe.
                return candidates.OrderByDescending(c => c.Length).First().Name;
            }
            catch { return null; }
        }

        /// <summary>
        /// Depth-first walk covering the root and three levels below it. Asset-like folder names
        /// are skipped.
        /// </summary>
        static void CollectExesRecursive(string dir, int depth, List<FileInfo> candidates)
        {
            if (depth > 3 || candidates.Count > 120) return;
            try
            {
                if (!Directory.Exists(dir)) return;
                foreach (var f in Directory.GetFiles(dir, "*.exe", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var fi = new FileInfo(f);
                        string n = fi.Name.ToLowerInvariant();
                        if (ExeBadPatterns.Any(p => n.Contains(p))) continue;
                        candidates.Add(fi);
                    }
                    catch { }
                }
                // Stops descending as soon as this folder yields a candidate, so a shallower match
                // always beats deeper ones.
                if (candidates.Count > 0) return;
                foreach (var d in Directory.GetDirectories(dir))
                {
                    try
                    {
                        string name = Path.GetFileName(d).ToLowerInvariant();
                        if (name == "content" || name == "pak01" || name == "pak" || name == "materials" ||
                            name == "maps" || name == "sounds" || name == "videos" || name == "media") continue;
                        CollectExesRecursive(d, depth + 1, candidates);
                        // Because the walk returns after the first subfolder that yields anything,
                        // FindGameExe's size comparison only sees executables from that one
                        // folder.
                        if (candidates.Count > 0) return;
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks up the name without its extension, so "Game.exe" is searched for as Game. Returns
        /// true if any process with that name exists, and false for blank input or any error.
        /// </summary>
        public static bool IsRunning(string exeName)
        {
            if (string.IsNullOrWhiteSpace(exeName)) return false;
            string name = Path.GetFileNameWithoutExtension(exeName.Trim());
            if (string.IsNullOrWhiteSpace(name)) return false;
            try { return System.Diagnostics.Process.GetProcessesByName(name).Length > 0; }
            catch { return false; }
        }
    }
}
