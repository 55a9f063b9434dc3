/*
 * Keeps the program's persisted settings and its list of applied tweaks in one lazily created
 * shared instance, loaded on first access from two JSON files under the app data folder.
 * MarkApplied and MarkReverted change the in-memory list and then call SaveState, which rewrites
 * the state file and raises AppliedChanged. SaveSettings does the same for the settings file and
 * raises SettingsChanged. Each backup lives as its own JSON file in the backups folder, named from
 * its Id, and PruneBackups checks the applied list so that the backup of an applied tweak
 * survives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DallaTo.Core
{
    /// <summary>Estado persistente: configuracion y que optimizaciones estan aplicadas (sobrevive cierres).</summary>
    public sealed class AppState
    {
        private static readonly object Gate = new object();
        private static AppState _instance;
        public static AppState Instance
        {
            get
            {
                // The second null check inside the lock stops two threads that both saw null from
                // creating two instances; the first caller also runs Load.
                if (_instance == null) lock (Gate) { if (_instance == null) { _instance = new AppState(); _instance.Load(); } }
                return _instance;
            }
        }

        public AppSettings Settings { get; private set; }
        public List<AppliedTweak> Applied { get; private set; }

        public event Action AppliedChanged;
        public event Action SettingsChanged;

        public string StateFile { get { return Path.Combine(Storage.AppDataDir, "state.json"); } }
        public string SettingsFile { get { return Path.Combine(Storage.AppDataDir, "settings.json"); } }

        /// <summary>
        /// Private, so Instance is the only way in; the empty defaults keep Settings and Applied
        /// non-null even when Load fails before replacing them.
        /// </summary>
        private AppState()
        {
            Settings = new AppSettings();
            Applied = new List<AppliedTweak>();
        }

        public void Load()
        {
            try
            {
                var s = Storage.ReadJson<AppSettings>(SettingsFile);
                // A missing or unreadable settings file yields fresh defaults; an exception
                // anywhere below is only logged and leaves whatever was already assigned.
                Settings = s ?? new AppSettings();
                var st = Storage.ReadJson<StateFileModel>(StateFile);
                Applied = (st != null && st.Applied != null) ? st.Applied : new List<AppliedTweak>();
                // An empty UserName is filled from the OS account name in memory only; it reaches
                // disk on the next SaveSettings.
                if (string.IsNullOrEmpty(Settings.UserName)) Settings.UserName = Environment.UserName;
            }
            catch (Exception ex) { Log.Error("Cargando estado", ex); }
        }

        public void SaveSettings()
        {
            Storage.WriteJson(SettingsFile, Settings);
            if (SettingsChanged != null) SettingsChanged();
        }

        public void SaveState()
        {
            Storage.WriteJson(StateFile, new StateFileModel { Applied = Applied });
            if (AppliedChanged != null) AppliedChanged();
        }

        public bool IsApplied(string tweakId)
        {
            return Applied.Any(a => string.Equals(a.Id, tweakId, StringComparison.OrdinalIgnoreCase));
        }

        public AppliedTweak GetApplied(string tweakId)
        {
            return Applied.FirstOrDefault(a => string.Equals(a.Id, tweakId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Applying a tweak already in the list refreshes its timestamp and backup id rather than
        /// adding a duplicate; ids match ignoring case and times use the round-trip "o" format.
        /// </summary>
        public void MarkApplied(TweakDef tweak, string backupId)
        {
            var existing = GetApplied(tweak.Id);
            if (existing != null)
            {
                existing.AppliedAt = DateTime.Now.ToString("o");
                existing.BackupId = backupId;
            }
            else
            {
                Applied.Add(new AppliedTweak
                {
                    Id = tweak.Id,
                    Name = tweak.Name,
                    Category = tweak.Category,
                    AppliedAt = DateTime.Now.ToString("o"),
                    BackupId = backupId
                });
            }
            SaveState();
        }

        public void MarkReverted(string tweakId)
        {
            // Every matching entry is removed, so duplicates also go; an unknown id still rewrites
            // the file and raises AppliedChanged.
            Applied.RemoveAll(a => string.Equals(a.Id, tweakId, StringComparison.OrdinalIgnoreCase));
            SaveState();
        }

        public int AppliedCount { get { return Applied.Count; } }

        // ----------------- Backups -----------------

        public List<BackupRecord> ListBackups()
        {
            var list = new List<BackupRecord>();
            try
            {
                // Files that don't deserialize are skipped; any exception, such as a missing
                // folder, ends the scan and keeps what was read so far.
                foreach (var f in Directory.GetFiles(Storage.BackupsDir, "*.json"))
                {
                    var b = Storage.ReadJson<BackupRecord>(f);
                    if (b != null) list.Add(b);
                }
            }
            catch (Exception ex) { Log.Warn("Listando backups: " + ex.Message); }
            // Newest first, by comparing the CreatedAt strings rather than parsed dates.
            return list.OrderByDescending(b => b.CreatedAt).ToList();
        }

        public BackupRecord SaveBackup(BackupRecord record)
        {
            // A missing id becomes the first 12 hex characters of a new GUID and a missing
            // timestamp becomes now, so callers can pass a bare record and read the assigned
            // values from the return.
            if (record.Id == null) record.Id = Guid.NewGuid().ToString("N").Substring(0, 12);
            if (record.CreatedAt == null) record.CreatedAt = DateTime.Now.ToString("o");
            Storage.WriteJson(Path.Combine(Storage.BackupsDir, Storage.SafeFileName(record.Id) + ".json"), record);
            return record;
        }

        public BackupRecord LoadBackup(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // The id goes through SafeFileName just as in SaveBackup, so the path matches the file
            // that was written.
            return Storage.ReadJson<BackupRecord>(Path.Combine(Storage.BackupsDir, Storage.SafeFileName(id) + ".json"));
        }

        public void DeleteBackup(string id)
        {
            try
            {
                string p = Path.Combine(Storage.BackupsDir, Storage.SafeFileName(id) + ".json");
                if (File.Exists(p)) File.Delete(p);
            }
            catch { }
        }

        public void PruneBackups(int keepDays = 30)
        {
            try
            {
                foreach (var f in Directory.GetFiles(Storage.BackupsDir, "*.json"))
                {
                    var fi = new FileInfo(f);
                    // Age is taken from the file's write time, not CreatedAt; the backup of a tweak
                    // still applied is kept. The first error stops pruning silently.
                    if (Applied.Any(a => Storage.SafeFileName(a.BackupId) + ".json" == fi.Name)) continue;
                    if ((DateTime.Now - fi.LastWriteTime).TotalDays > keepDays) fi.Delete();
                }
            }
            catch { }
        }
    }

    public class StateFileModel
    {
        public List<AppliedTweak> Applied { get; set; } = new List<AppliedTweak>();
    }
}
