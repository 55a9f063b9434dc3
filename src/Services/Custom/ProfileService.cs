/*
 * Builds the user's profile view from local state. GetSnapshot counts applied tweaks, backups,
 * diagnostic records, game-session entries and preference counters, turns them into XP, a level
 * capped at MaxLevel and a rank, and derives the achievement list from those same numbers.
 * GetConfig packages settings and applied tweak ids into a ProfileConfig, which ToJson or ToCode
 * turn into text and TryParse turns back. ImportAsync applies a parsed config's tweaks one at a
 * time through TweakEngine and tallies the outcome. The file-reading counters catch their own
 * errors, so a missing or malformed file contributes zero instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using DallaTo.Core;

namespace DallaTo.Services.Custom
{
    public static class ProfileService
    {
        /// <summary>
        /// XP needed per level, used as level = 1 + Xp / XpPerLevel: 0 to 119 XP is level 1, and
        /// 240 XP is level 3.
        /// </summary>
        public const int XpPerLevel = 120;
        /// <summary>
        /// Level is clamped to this value, and at this level LevelProgress is pinned to 100
        /// whatever the XP.
        /// </summary>
        public const int MaxLevel = 20;
        /// <summary>
        /// Marks the Base64 form made by ToCode. TryParse matches it case-insensitively, so
        /// "obroren1:" is accepted too.
        /// </summary>
        private const string CodePrefix = "OBROREN1:";

        /// <summary>
        /// Stats are computed before the achievements because several achievements read finished
        /// stats, including Level.
        /// </summary>
        public static ProfileSnapshot GetSnapshot()
        {
            var snap = new ProfileSnapshot();
            var stats = snap.Stats;
            var prefs = CustomPrefsService.Current;
            stats.Applied = AppState.Instance.AppliedCount;
            // Counts distinct non-empty category names, ignoring case, so "Red" and "red" count
            // once and null categories are dropped.
            stats.Categories = AppState.Instance.Applied
                .Select(a => a.Category ?? "")
                .Where(c => c.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Count();
            // A failure while listing backups counts as zero backups instead of aborting the
            // snapshot.
            try { stats.Backups = AppState.Instance.ListBackups().Count; } catch { stats.Backups = 0; }
            stats.TestRecords = CountTestRecords();
            stats.GameSessions = CountGameSessions();
            int actions = prefs.ThemeChanges + prefs.AccentChanges + prefs.Exports + prefs.Imports
                + prefs.AssistantUses;
            // Worked example: 5 applied, 2 backups, 1 test record, 0 sessions, 3 actions and a
            // name set give 100 + 10 + 6 + 0 + 30 + 10 = 156 XP.
            stats.Xp = stats.Applied * 20 + stats.Backups * 5 + stats.TestRecords * 6
                + stats.GameSessions * 10 + actions * 10 + (prefs.UserNameSet ? 10 : 0);
            // With 156 XP, integer division gives 156 / 120 = 1, so the level is 2.
            int level = 1 + stats.Xp / XpPerLevel;
            if (level > MaxLevel) level = MaxLevel;
            stats.Level = level;
            // For level 2, LevelBase is 120 and LevelNext is 240, the XP bounds of the current
            // level.
            stats.LevelBase = (level - 1) * XpPerLevel;
            stats.LevelNext = level * XpPerLevel;
            // For 156 XP at level 2, (156 - 120) * 100.0 / 120 = 30.0 percent. The result is
            // clamped to the range 0 to 100.
            stats.LevelProgress = level >= MaxLevel
                ? 100
                : Math.Max(0, Math.Min(100, (stats.Xp - stats.LevelBase) * 100.0 / XpPerLevel));
            stats.Rank = RankFor(level);

            // Each entry pairs a current progress value taken from stats or preferences with the
            // target that unlocks it. Yes/no facts such as UserNameSet are passed as 0 or 1
            // against a target of 1.
            var list = new List<Achievement>
            {
                Make("first-tweak", "Primer paso", "Aplica tu primer tweak del catalogo.", "zap", stats.Applied, 1),
                Make("tweaks-10", "Optimizador", "Aplica 10 tweaks distintos.", "sliders-horizontal", stats.Applied, 10),
                Make("tweaks-25", "Maestro del rendimiento", "Aplica 25 tweaks en tu equipo.", "rocket", stats.Applied, 25),
                Make("categories-3", "Todoterreno", "Aplica tweaks de al menos 3 categorias.", "layers", stats.Categories, 3),
                Make("backups-5", "Previsor", "Junta 5 backups o puntos de restauracion.", "shield-check", stats.Backups, 5),
                Make("theme", "Estilo propio", "Cambia el tema de la aplicacion.", "palette", prefs.ThemeChanges, 1),
                Make("accent", "Color a tu gusto", "Cambia el color de acento.", "paintbrush", prefs.AccentChanges, 1),
                Make("identity", "Identidad", "Personaliza el nombre de tu perfil.", "user", prefs.UserNameSet ? 1 : 0, 1),
                Make("export", "Embajador", "Exporta tu configuracion para compartirla.", "share", prefs.Exports, 1),
                Make("import", "Importador", "Importa una configuracion de la comunidad.", "download", prefs.Imports, 1),
                Make("assistant-5", "Conversador", "Consulta al asistente 5 veces.", "message-circle", prefs.AssistantUses, 5),
                Make("analyst", "Analista", "Completa una prueba de diagnostico.", "flask-conical", stats.TestRecords > 0 ? 1 : 0, 1),
                Make("level-5", "Nivel 5", "Alcanza el nivel 5 de perfil.", "star", stats.Level, 5)
            };
            // Counted before the collector entry is added, so the collector cannot count itself
            // toward its own target of 8.
            int unlocked = list.Count(a => a.Unlocked);
            list.Add(Make("collector-8", "Coleccionista", "Desbloquea 8 logros distintos.", "trophy", unlocked, 8));
            // Recounted after the collector is added, so the totals include the collector's own
            // state.
            stats.UnlockedAchievements = list.Count(a => a.Unlocked);
            stats.TotalAchievements = list.Count;
            snap.Achievements = list;
            return snap;
        }

        private static Achievement Make(string id, string title, string description, string icon,
            int progress, int target)
        {
            return new Achievement
            {
                Id = id, Title = title, Description = description, Icon = icon,
                Progress = progress, Target = target
            };
        }

        /// <summary>
        /// Maps a level to a rank name: 0 or below also gives "Novato", 4 and 5 give "Optimizador",
        /// and 12 or more gives "Leyenda".
        /// </summary>
        public static string RankFor(int level)
        {
            if (level <= 1) return "Novato";
            if (level <= 3) return "Aprendiz";
            if (level <= 5) return "Optimizador";
            if (level <= 8) return "Experto";
            if (level <= 11) return "Maestro";
            return "Leyenda";
        }

        public static ProfileConfig GetConfig()
        {
            AppSettings s = AppState.Instance.Settings;
            // ExportedAt uses the round-trip "o" format of local time. Level and Rank each call
            // GetLevelSafe, so a full snapshot is built twice.
            var config = new ProfileConfig
            {
                ExportedAt = DateTime.Now.ToString("o"),
                UserName = s.UserName,
                Theme = s.Theme,
                Accent = s.Accent,
                Background = s.Background,
                Level = GetLevelSafe(),
                Rank = RankFor(GetLevelSafe()),
                Tweaks = new List<string>()
            };
            // Replaces the empty list with the distinct non-empty ids of applied tweaks. This
            // Distinct compares case-sensitively, unlike the one in ImportAsync.
            config.Tweaks = AppState.Instance.Applied
                .Select(a => a.Id)
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct()
                .ToList();
            return config;
        }

        /// <summary>
        /// Rebuilds a whole snapshot just to read the level, and falls back to level 1 if any part
        /// of it throws.
        /// </summary>
        private static int GetLevelSafe()
        {
            try { return GetSnapshot().Stats.Level; } catch { return 1; }
        }

        public static string ToJson(ProfileConfig config)
        {
            // A null config serializes as an empty JSON object rather than throwing.
            if (config == null) return "{}";
            return Storage.Serialize(config, true);
        }

        public static string ToCode(ProfileConfig config)
        {
            // Serializes compact JSON, encodes it as UTF-8, and writes it as Base64 after
            // CodePrefix.
            string json = Storage.Serialize(config, false);
            return CodePrefix + Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        }

        /// <summary>
        /// Accepts either raw JSON or a prefixed Base64 code. On false, error holds a user-facing
        /// message in Spanish.
        /// </summary>
        public static bool TryParse(string text, out ProfileConfig config, out string error)
        {
            config = null;
            error = null;
            string trimmed = (text ?? "").Trim();
            if (trimmed.Length == 0)
            {
                error = "El codigo esta vacio.";
                return false;
            }
            try
            {
                if (trimmed.StartsWith(CodePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Whitespace after the prefix is trimmed before decoding. Invalid Base64
                    // throws FormatException, which the catch below turns into an error message.
                    string payload = trimmed.Substring(CodePrefix.Length).Trim();
                    byte[] data = Convert.FromBase64String(payload);
                    trimmed = Encoding.UTF8.GetString(data);
                }
                // A quick shape check on the text, applied after any decoding, so text that is
                // neither JSON nor a code is rejected without calling the deserializer.
                if (!trimmed.StartsWith("{") && !trimmed.StartsWith("["))
                {
                    error = "El codigo no tiene el formato de una configuracion de Obroren.";
                    return false;
                }
                config = Storage.Deserialize<ProfileConfig>(trimmed);
                if (config == null)
                {
                    error = "No se pudo leer la configuracion.";
                    return false;
                }
                // Tweaks is normalized to an empty list, so callers can count it without a null
                // check.
                if (config.Tweaks == null) config.Tweaks = new List<string>();
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from decoding or deserializing becomes a message that includes the
                // exception text.
                error = "Configuracion invalida: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Example: 3 tweaks, no theme, no accent, level 6 with rank "Experto" gives "3 tweaks -
        /// Tema tema actual - Acento #7C5CFF - Nivel 6 (Experto)". An empty Rank omits the level
        /// part entirely.
        /// </summary>
        public static string Describe(ProfileConfig config)
        {
            if (config == null) return "Configuracion vacia";
            int count = config.Tweaks == null ? 0 : config.Tweaks.Count;
            string theme = string.IsNullOrEmpty(config.Theme)
                ? "tema actual"
                : AppearanceService.ThemeName(config.Theme);
            string accent = string.IsNullOrEmpty(config.Accent) ? "#7C5CFF" : config.Accent;
            string rank = string.IsNullOrEmpty(config.Rank)
                ? ""
                : " - Nivel " + config.Level + " (" + config.Rank + ")";
            return count + " tweaks - Tema " + theme + " - Acento " + accent + rank;
        }

        /// <summary>
        /// Applies tweaks one after another, never in parallel. The report separates ids unknown to
        /// the catalog, tweaks already applied, successes and failures.
        /// </summary>
        public static async Task<ImportReport> ImportAsync(ProfileConfig config, IProgress<string> progress)
        {
            var report = new ImportReport();
            if (config == null || config.Tweaks == null)
            {
                report.Error = "La configuracion no contiene tweaks.";
                return report;
            }
            // Ids are trimmed and deduplicated ignoring case, and blank ids are dropped, so " a "
            // and "A" are applied once.
            var ids = config.Tweaks
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Select(id => id.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (ids.Count == 0)
            {
                report.Error = "La configuracion no contiene tweaks.";
                return report;
            }
            int index = 0;
            foreach (string id in ids)
            {
                // Index advances for skipped ids too, so the reported position can jump, for
                // example from 1/5 straight to 4/5.
                index++;
                TweakDef def = Catalog.Instance.Get(id);
                if (def == null)
                {
                    report.Missing++;
                    report.MissingIds.Add(id);
                    continue;
                }
                // The check uses the catalog's def.Id rather than the imported text, so an id that
                // differs only in form still matches.
                if (AppState.Instance.IsApplied(def.Id))
                {
                    report.AlreadyApplied++;
                    continue;
                }
                if (progress != null) progress.Report("Aplicando " + index + "/" + ids.Count + ": " + def.Name);
                try
                {
                    // Runs without cancellation, and ConfigureAwait(false) lets the rest of the
                    // loop continue off the caller's context.
                    TweakResult result = await TweakEngine.ApplyAsync(def, default(System.Threading.CancellationToken)).ConfigureAwait(false);
                    // A null result counts as a failure, just like a result whose Ok is false.
                    if (result != null && result.Ok)
                    {
                        report.Applied++;
                    }
                    else
                    {
                        report.Failed++;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Importando " + id + ": " + ex.Message);
                    report.Failed++;
                }
            }
            if (progress != null) progress.Report("Importacion terminada.");
            return report;
        }

        /// <summary>
        /// Reads diagnostics\records.json under the app data folder and counts the "Records"
        /// collection. A missing file, a non-object root, a missing key or any exception gives 0.
        /// </summary>
        private static int CountTestRecords()
        {
            try
            {
                string file = Path.Combine(Storage.AppDataDir, "diagnostics", "records.json");
                if (!File.Exists(file)) return 0;
                string json = File.ReadAllText(file);
                // Raises the serializer's JSON length limit to 8 * 1024 * 1024 characters so
                // larger record files still parse.
                var serializer = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
                var root = serializer.DeserializeObject(json) as Dictionary<string, object>;
                if (root == null) return 0;
                object records;
                if (root.TryGetValue("Records", out records))
                {
                    return CountCollection(records);
                }
            }
            catch { }
            return 0;
        }

        private static int CountGameSessions()
        {
            int total = 0;
            try { total += CountSessionsInDir(Storage.AppDataDir, 0); } catch { }
            return total;
        }

        /// <summary>
        /// Searches the app data folder down to depth 2, meaning the folder itself and two levels
        /// of subfolders. Only .json files whose names contain "session", "history" or "game" are
        /// counted.
        /// </summary>
        private static int CountSessionsInDir(string dir, int depth)
        {
            int total = 0;
            if (depth > 2 || string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return 0;
            try
            {
                foreach (string file in Directory.GetFiles(dir, "*.json"))
                {
                    string name = Path.GetFileName(file).ToLowerInvariant();
                    // The app's own state and settings files are skipped even when their names
                    // would match the filter.
                    if (name == "state.json" || name == "settings.json" || name == "custom-prefs.json") continue;
                    if (name.Contains("session") || name.Contains("history") || name.Contains("game"))
                    {
                        total += CountSessionItems(file);
                    }
                }
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    string name = Path.GetFileName(sub).ToLowerInvariant();
                    // Backup, log and temp folders are not searched.
                    if (name == "backups" || name == "logs" || name == "temp") continue;
                    total += CountSessionsInDir(sub, depth + 1);
                }
            }
            catch { }
            return total;
        }

        /// <summary>
        /// If the file's root is itself a collection, its length is returned. Otherwise it takes
        /// the largest collection among top-level keys that contain "session", "history" or "game".
        /// Example: {"sessions":[a,b],"gameHistory":[c]} gives 2, not 3.
        /// </summary>
        private static int CountSessionItems(string file)
        {
            try
            {
                string json = File.ReadAllText(file);
                var serializer = new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024 };
                object root = serializer.DeserializeObject(json);
                int collection = CountCollection(root);
                if (collection > 0) return collection;
                var dict = root as Dictionary<string, object>;
                if (dict == null) return 0;
                int count = 0;
                foreach (var pair in dict)
                {
                    string key = (pair.Key ?? "").ToLowerInvariant();
                    if (key.Contains("session") || key.Contains("history") || key.Contains("game"))
                    {
                        count = Math.Max(count, CountCollection(pair.Value));
                    }
                }
                return count;
            }
            catch { return 0; }
        }

        /// <summary>
        /// Returns the element count for the array shapes the serializer may produce. Dictionaries,
        /// scalars and null count as 0.
        /// </summary>
        private static int CountCollection(object value)
        {
            if (value == null) return 0;
            var arr = value as ArrayList;
            if (arr != null) return arr.Count;
            var objs = value as object[];
            if (objs != null) return objs.Length;
            var list = value as IList;
            if (list != null) return list.Count;
            return 0;
        }
    }
}
