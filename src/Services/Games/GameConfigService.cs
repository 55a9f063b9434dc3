/*
 * Defines, for each game, a set of video-setting changes and applies them to that game's config
 * file by rewriting the values of keys already in it. Inspect locates the file and reads its
 * values with one regex per format. It marks each change Ready when all its keys exist and IsSet
 * when all values already match. ApplyAsync and RestoreAsync rerun Inspect on a worker thread and
 * use its result to refuse when the file is missing, the game is running or no backup exists.
 * ApplyAsync copies the original once before its first write, and RestoreAsync puts that copy back
 * and deletes it, so the next apply backs up again. Errors come back as user-facing messages or in
 * the state rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Documents;
using DallaTo.Core;

namespace DallaTo.Services.Games
{
    /// <summary>
    /// Keys maps a config key, case-insensitively, to its target value. Ready, IsSet and Current
    /// are only filled in on the copies made by Inspect.
    /// </summary>
    public class GameConfigChange
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public Dictionary<string, string> Keys { get; set; }
        public bool Optional { get; set; }
        public bool Ready { get; set; }
        public bool IsSet { get; set; }
        public string Current { get; set; }
        public GameConfigChange() { Keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// When Found is false, Changes stays empty. Error is set for an unknown game id or a failure
    /// while reading.
    /// </summary>
    public class GameConfigState
    {
        public string GameId { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
        public string Guide { get; set; }
        public bool Found { get; set; }
        public bool GameOpen { get; set; }
        public bool HasBackup { get; set; }
        public string Error { get; set; }
        public List<GameConfigChange> Changes { get; set; }
        public GameConfigState() { Changes = new List<GameConfigChange>(); }
    }
}

namespace DallaTo.Services.Games
{
    /// <summary>
    /// Configs competitivas: busca el archivo de video de cada juego, lee sus valores, escribe solo
    /// claves que ya existen (con copia del original en games/config-backups) y restaura esa copia.
    /// CS2 usa cs2_video.txt ("clave" "valor"); Fortnite, GameUserSettings.ini (clave=valor).
    /// Valorant guarda el video en la nube: solo guia.
    /// </summary>
    public static class GameConfigService
    {
        /// <summary>
        /// Quoted selects QuotedLine or IniLine for parsing and rewriting. Process is the name
        /// given to GetProcessesByName.
        /// </summary>
        private class Def
        {
            public string Name, Process;
            public bool Quoted;
            public GameConfigChange[] Changes;
        }

        /// <summary>
        /// keyValues is read as key/value pairs, so an odd trailing element is ignored and a
        /// repeated key keeps its last value.
        /// </summary>
        private static GameConfigChange Change(string id, string label, params string[] keyValues)
        {
            var c = new GameConfigChange { Id = id, Label = label };
            for (int i = 0; i + 1 < keyValues.Length; i += 2) c.Keys[keyValues[i]] = keyValues[i + 1];
            return c;
        }

        /// <summary>
        /// Lookup ignores case. Valorant has no changes and no config path, so Inspect only reports
        /// its guide.
        /// </summary>
        private static readonly Dictionary<string, Def> Games = new Dictionary<string, Def>(StringComparer.OrdinalIgnoreCase)
        {
            { "cs2", new Def { Name = "Counter-Strike 2", Process = "cs2", Quoted = true, Changes = new[]
                {
                    Change("vsync", "Desactivar VSync", "setting.mat_vsync", "0"),
                    Change("reflex", "NVIDIA Reflex activado", "setting.r_low_latency", "1"),
                    Change("shadows", "Sombras en bajo", "setting.videocfg_shadow_quality", "0"),
                    Change("particles", "Particulas en bajo", "setting.videocfg_particle_detail", "0"),
                    Change("ao", "Sin oclusion ambiental", "setting.videocfg_ao_detail", "0"),
                    Change("fsr", "FidelityFX (FSR) apagado", "setting.videocfg_fsr_detail", "0"),
                    Change("shaders", "Shaders en bajo", "setting.shaderquality", "0")
                } } },
            { "fortnite", new Def { Name = "Fortnite", Process = "FortniteClient-Win64-Shipping", Changes = new[]
                {
                    Change("vsync", "Desactivar VSync", "bUseVSync", "False"),
                    Change("motionblur", "Sin desenfoque de movimiento", "bMotionBlur", "False"),
                    Change("shadows", "Sombras apagadas", "sg.ShadowQuality", "0"),
                    Change("postprocess", "Post-procesado en bajo", "sg.PostProcessQuality", "0"),
                    Change("effects", "Efectos en bajo", "sg.EffectsQuality", "0"),
                    Change("foliage", "Follaje en bajo", "sg.FoliageQuality", "0")
                } } },
            { "valorant", new Def { Name = "Valorant", Process = "VALORANT-Win64-Shipping", Changes = new GameConfigChange[0] } }
        };

        private const string ValorantGuide = "Valorant guarda los ajustes de video en tu cuenta, asi que se cambian dentro del juego (Configuracion > Video). Para competir: modo Pantalla completa, limite de FPS apagado o por encima de tus Hz, NVIDIA Reflex en Activado + Boost, Calidad de material, texturas y detalles en Bajo, Vineta y Distorsion apagadas, Nitidez mejorada desactivada y Anti-aliasing en MSAA 2x o apagado.";

        /// <summary>
        /// Group 1 is everything up to and including the value's opening quote, 2 the key, 3 the
        /// value and 4 the closing quote plus the rest of the line. Example: "setting.mat_vsync"
        /// "1" gives key setting.mat_vsync and value 1. A value containing a quote does not match.
        /// </summary>
        private static readonly Regex QuotedLine = new Regex("^(\\s*\"([^\"]+)\"\\s+\")([^\"]*)(\".*)$");
        /// <summary>
        /// A key may not start with =, ;, #, [ or whitespace, so comments and section headers are
        /// skipped. Example: "bUseVSync=True" gives group 1 "bUseVSync=", key bUseVSync and value
        /// True. The lazy key leaves out spaces before the equals sign.
        /// </summary>
        private static readonly Regex IniLine = new Regex("^(\\s*([^=;#\\[\\s][^=]*?)\\s*=)(.*)$");

        /// <summary>
        /// Unknown ids fall back to the id itself, and null stays null.
        /// </summary>
        public static string GameName(string gameId)
        {
            Def d;
            return gameId != null && Games.TryGetValue(gameId, out d) ? d.Name : gameId;
        }

        /// <summary>Ruta esperada del archivo (aunque no exista), o null si el juego no tiene archivo.</summary>
        private static string FindConfig(string gameId)
        {
            // A null id becomes empty and falls through to return null.
            switch ((gameId ?? "").ToLowerInvariant())
            {
                case "cs2":
                    // Un cs2_video.txt por cuenta de Steam: se toma el ultimo que se escribio.
                    string steam = RegistryUtil.ReadValue(@"HKCU\Software\Valve\Steam", "SteamPath") as string;
                    if (string.IsNullOrEmpty(steam)) steam = @"C:\Program Files (x86)\Steam";
                    // SteamPath may use forward slashes, so they are converted before the path is
                    // combined.
                    string userdata = Path.Combine(steam.Replace('/', Path.DirectorySeparatorChar), "userdata");
                    if (!Directory.Exists(userdata)) return null;
                    // Each folder under userdata is one Steam account, and the newest existing
                    // cs2_video.txt wins. Null is returned when none exists.
                    return Directory.GetDirectories(userdata)
                        .Select(u => Path.Combine(u, "730", "local", "cfg", "cs2_video.txt"))
                        .Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
                case "fortnite":
                    // The path is returned even if the file is missing; Inspect checks that it
                    // exists.
                    return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "FortniteGame", "Saved", "Config", "WindowsClient", "GameUserSettings.ini");
            }
            return null;
        }

        private static string BackupPath(string gameId, string file)
        {
            // One backup per game, for example cs2-cs2_video.txt, which is why ApplyAsync only
            // creates it when absent.
            return Path.Combine(GamesStorage.SubDir("config-backups"), gameId.ToLowerInvariant() + "-" + Path.GetFileName(file));
        }

        private static bool IsRunning(Def d)
        {
            // A failed process lookup is treated as "not running".
            try { return System.Diagnostics.Process.GetProcessesByName(d.Process).Length > 0; }
            catch { return false; }
        }

        /// <summary>Valores del archivo por clave (la primera aparicion manda).</summary>
        private static Dictionary<string, string> ReadValues(string[] lines, bool quoted)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in lines)
            {
                Match m = (quoted ? QuotedLine : IniLine).Match(line);
                // INI values are trimmed; quoted values are taken exactly as they appear between
                // the quotes.
                if (m.Success && !values.ContainsKey(m.Groups[2].Value)) values[m.Groups[2].Value] = (quoted ? m.Groups[3].Value : m.Groups[3].Value.Trim());
            }
            return values;
        }

        public static GameConfigState Inspect(string gameId)
        {
            // Name and, for Valorant, Guide are filled in before any file work, so they are
            // present even when no file is found.
            var state = new GameConfigState { GameId = gameId, Name = GameName(gameId) };
            Def def;
            if (gameId == null || !Games.TryGetValue(gameId, out def)) { state.Error = "Juego desconocido."; return state; }
            if (string.Equals(gameId, "valorant", StringComparison.OrdinalIgnoreCase)) state.Guide = ValorantGuide;
            try
            {
                state.GameOpen = IsRunning(def);
                state.FilePath = FindConfig(gameId);
                state.Found = state.FilePath != null && File.Exists(state.FilePath);
                if (!state.Found) return state;
                // HasBackup is only computed when the game file exists, so RestoreAsync reports
                // "no copy" if the game file is gone.
                state.HasBackup = File.Exists(BackupPath(gameId, state.FilePath));
                var values = ReadValues(File.ReadAllLines(state.FilePath), def.Quoted);
                foreach (var template in def.Changes)
                {
                    var c = new GameConfigChange { Id = template.Id, Label = template.Label };
                    // The keys are copied into a new change so the shared static templates are
                    // never modified.
                    foreach (var kv in template.Keys) c.Keys[kv.Key] = kv.Value;
                    // Solo se ofrece si todas sus claves ya estan en el archivo.
                    c.Ready = c.Keys.Keys.All(values.ContainsKey);
                    if (c.Ready)
                    {
                        // The comparison ignores case, so a file value "false" counts as already
                        // set for a target of "False".
                        c.IsSet = c.Keys.All(kv => string.Equals(values[kv.Key], kv.Value, StringComparison.OrdinalIgnoreCase));
                        // Current lists the file's values in the same key order as Keys.
                        c.Current = string.Join(", ", c.Keys.Keys.Select(k => values[k]));
                    }
                    state.Changes.Add(c);
                }
            }
            catch (Exception ex)
            {
                // Changes added before the failure stay in the state.
                Log.Warn("Configs: " + gameId + ": " + ex.Message);
                state.Error = ex.Message;
            }
            return state;
        }

        public static Task<GameConfigState> InspectAsync(string gameId)
        {
            return Task.Run(() => Inspect(gameId));
        }

        public static Task<string> ApplyAsync(string gameId, IEnumerable<string> changeIds)
        {
            // The id set is built before Task.Run. A null argument becomes an empty set, which
            // leads to the "none exist" message.
            var ids = new HashSet<string>(changeIds ?? new string[0], StringComparer.OrdinalIgnoreCase);
            return Task.Run(() =>
            {
                // Inspecting again at apply time uses the file and process state as they are now,
                // not a possibly stale earlier result.
                GameConfigState state = Inspect(gameId);
                if (!state.Found) return "No se encontro el archivo de configuracion de " + state.Name + ".";
                if (state.GameOpen) return "Cerra " + state.Name + " antes de aplicar: el juego pisaria los cambios.";
                var targets = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int count = 0;
                // Only Ready changes are used, and unknown ids are ignored. If two changes share a
                // key, the later one sets its value.
                foreach (var c in state.Changes.Where(c => c.Ready && ids.Contains(c.Id)))
                {
                    foreach (var kv in c.Keys) targets[kv.Key] = kv.Value;
                    count++;
                }
                if (count == 0) return "Ninguno de los ajustes elegidos existe en el archivo de " + state.Name + ".";
                try
                {
                    // La copia se hace una sola vez: Restaurar vuelve al archivo anterior al primer cambio.
                    string backup = BackupPath(gameId, state.FilePath);
                    // Only the first apply creates the backup, so Restore returns to the file as
                    // it was before any change.
                    if (!File.Exists(backup)) File.Copy(state.FilePath, backup);
                    // Found implies the id passed the lookup in Inspect, so this indexer finds the
                    // definition.
                    bool quoted = Games[gameId].Quoted;
                    // Se conservan la codificacion y los finales de linea del archivo; solo cambian los valores.
                    string text;
                    Encoding encoding;
                    // With BOM detection on and BOM-less UTF-8 as the default, CurrentEncoding
                    // after reading is what the file used, so a file without a BOM is written back
                    // without one.
                    using (var reader = new StreamReader(state.FilePath, new UTF8Encoding(false), true)) { text = reader.ReadToEnd(); encoding = reader.CurrentEncoding; }
                    // Splitting on \n alone leaves any \r at the end of each line, which is
                    // stripped and added back below.
                    string[] lines = text.Split('\n');
                    for (int i = 0; i < lines.Length; i++)
                    {
                        bool cr = lines[i].EndsWith("\r");
                        // Removing \r first keeps it out of the captured INI value, so it is not
                        // lost when the value is replaced.
                        Match m = (quoted ? QuotedLine : IniLine).Match(cr ? lines[i].Substring(0, lines[i].Length - 1) : lines[i]);
                        string value;
                        if (m.Success && targets.TryGetValue(m.Groups[2].Value, out value))
                            lines[i] = m.Groups[1].Value + value + (quoted ? m.Groups[4].Value : "") + (cr ? "\r" : "");
                    }
                    // Joining with \n restores the original line endings, since each \r is still
                    // on its line.
                    File.WriteAllText(state.FilePath, string.Join("\n", lines), encoding);
                    Log.Info("Configs: " + count + " ajustes aplicados en " + state.FilePath);
                    return "Se aplicaron " + count + " ajustes en " + state.Name + ". El original quedo guardado.";
                }
                catch (Exception ex)
                {
                    Log.Error("Configs: aplicando " + gameId, ex);
                    return "No se pudo escribir la configuracion de " + state.Name + ": " + ex.Message;
                }
            });
        }

        public static Task<string> RestoreAsync(string gameId)
        {
            return Task.Run(() =>
            {
                GameConfigState state = Inspect(gameId);
                // This check comes first, so an unknown game or a missing file also reports that
                // no copy exists.
                if (!state.HasBackup) return "No hay copia guardada de " + state.Name + ".";
                if (state.GameOpen) return "Cerra " + state.Name + " antes de restaurar.";
                try
                {
                    string backup = BackupPath(gameId, state.FilePath);
                    // The backup overwrites the current file and is then deleted, so the next
                    // apply takes a fresh backup of the restored file.
                    File.Copy(backup, state.FilePath, true);
                    File.Delete(backup);
                    return "Se restauro la configuracion original de " + state.Name + ".";
                }
                catch (Exception ex)
                {
                    Log.Error("Configs: restaurando " + gameId, ex);
                    return "No se pudo restaurar la configuracion de " + state.Name + ": " + ex.Message;
                }
            });
        }
    }
}
