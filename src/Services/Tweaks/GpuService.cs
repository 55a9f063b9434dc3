/*
 * Finds the machine's video boards from the system snapshot and from the numbered subkeys of the
 * registry class in ClassRoot, then lets the caller list, apply, save and restore a fixed set of
 * per-vendor tweaks. AMD tweaks are registry values written under each AMD board's key after the
 * RadeonSoftware.exe process is closed, and each original value is snapshotted before its first
 * write. NVIDIA tweaks go into the base profile through a downloaded, SHA-256-checked profile tool
 * that imports a generated .nip file. Both vendors share one JSON backup keyed by vendor, touched
 * only through LoadBackup and SaveBackup under the Gate lock. Restore replays AMD snapshots or
 * writes NVIDIA factory values, then drops that vendor's entry, and SaveBackup deletes the file
 * once no vendor holds data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DallaTo.Core;
using Microsoft.Win32;

namespace DallaTo.Services.Tweaks
{
    /// <summary>
    /// Ajustes rápidos de la placa de video (grupo "Placa de video").
    ///
    ///   1) AMD: valores del subárbol de la placa en
    ///      HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}.
    ///      El driver los lee al arrancar, por eso piden reiniciar.
    ///   2) NVIDIA: se aplican sobre el perfil base con NVIDIA Profile Inspector,
    ///      que se descarga una sola vez y se verifica con SHA-256.
    /// </summary>
    public static class GpuService
    {
        /// <summary>
        /// Board paths are stored in this "HKLM\..." string form so RegistryUtil can open them. The
        /// subkey opened in EnumerateBoards repeats the same class path as a literal, so the two
        /// must be changed together.
        /// </summary>
        private const string ClassRoot = @"HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        /// <summary>
        /// Set to true after CloseAmdSoftwareAsync has force-closed the process. Nothing in this
        /// class resets it.
        /// </summary>
        private static bool _amdClosedOnce;

        /// <summary>
        /// Part of the tool's folder name, so a different version is downloaded into its own folder
        /// and is not mixed with an older copy.
        /// </summary>
        private const string NpiVersion = "3.0.2.1";
        private const string NpiUrl = "https://github.com/Orbmu2k/nvidiaProfileInspector/releases/download/v3.0.2.1/nvidiaProfileInspector.zip";
        /// <summary>
        /// Expected lowercase hex SHA-256 of the downloaded zip. EnsureNpiAsync compares against it
        /// case-insensitively and refuses the data on any difference.
        /// </summary>
        private const string NpiSha256 = "88dcf3514111e8de630688467c03c36d8c2a8ad9ebc8073f27c069f82b75bb40";

        /// <summary>
        /// One JSON file holds the backups of every vendor. SaveBackup deletes it when no vendor
        /// has anything recorded.
        /// </summary>
        private static readonly string BackupPath = Path.Combine(Storage.AppDataDir, "gpu-respaldo.json");
        /// <summary>
        /// Serializes each individual read and write of the backup file.
        /// </summary>
        private static readonly object Gate = new object();

        /// <summary>
        /// Maps free text to "nvidia", "amd", "intel" or "none" by substring, checking NVIDIA
        /// first. Text that mentions both NVIDIA and Intel yields "nvidia". "AMD Radeon RX 6600"
        /// yields "amd", and empty or null text yields "none".
        /// </summary>
        private static string VendorOf(string text)
        {
            // Lower-casing once makes every Contains test case-insensitive, and a null becomes ""
            // so the result is "none".
            string t = (text ?? "").ToLowerInvariant();
            if (t.Contains("nvidia")) return "nvidia";
            if (t.Contains("amd") || t.Contains("radeon") || t.Contains("advanced micro") || t.Contains("ati technologies")) return "amd";
            if (t.Contains("intel")) return "intel";
            return "none";
        }

        /// <summary>
        /// Returns one Board per numbered device subkey whose provider or description names a known
        /// vendor. An unreadable class key yields an empty list, with a warning logged.
        /// </summary>
        private static List<Board> EnumerateBoards()
        {
            var boards = new List<Board>();
            try
            {
                // The 64-bit view is opened explicitly so a 32-bit process reads the same device
                // keys as the driver instead of a redirected view.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (root == null) return boards;

                    foreach (string sub in root.GetSubKeyNames())
                    {
                        // Device instances are four-digit subkeys such as "0000" or "0001". Any
                        // other subkey name is skipped.
                        if (!Regex.IsMatch(sub, @"^\d{4}$")) continue;
                        // Each subkey is read in its own try, so one key that throws is skipped
                        // without dropping the boards already found.
                        try
                        {
                            using (RegistryKey key = root.OpenSubKey(sub))
                            {
                                if (key == null) continue;
                                // A missing value reads as "", so VendorOf still gets a string.
                                string provider = Convert.ToString(key.GetValue("ProviderName", ""), CultureInfo.InvariantCulture);
                                string desc = Convert.ToString(key.GetValue("DriverDesc", ""), CultureInfo.InvariantCulture);
                                string vendor = VendorOf(provider + " " + desc);
                                // Devices from unknown vendors are never listed, so every Board's
                                // Vendor is one of the three known names.
                                if (vendor == "none") continue;

                                // The display name falls back to the provider when the description
                                // is blank.
                                boards.Add(new Board
                                {
                                    KeyPath = ClassRoot + @"\" + sub,
                                    Name = string.IsNullOrWhiteSpace(desc) ? provider : desc,
                                    Provider = provider,
                                    Vendor = vendor
                                });
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, the boards collected before the error are still returned.
                Log.Warn("GPU: no se pudo leer la clase de video: " + ex.Message);
            }
            return boards;
        }

        /// <summary>
        /// Combines the cached system snapshot, or a freshly collected one, with the registry board
        /// list. Snapshot failures only log a warning, and missing fields turn into "No detectada"
        /// or "N/D" placeholders.
        /// </summary>
        public static async Task<GpuStatus> DetectAsync()
        {
            // The cached snapshot is reused when present, so the collection step runs only when
            // none exists yet.
            SystemSnapshot snapshot = SystemInfoService.Current;
            if (snapshot == null)
            {
                try
                {
                    snapshot = await SystemInfoService.CollectAsync().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Log.Warn("GPU: fallo WMI: " + ex.Message);
                }
            }

            // The registry scan runs on the thread pool, keeping the caller's thread free.
            List<Board> boards = await Task.Run(() => EnumerateBoards()).ConfigureAwait(false);

            var status = new GpuStatus();
            // Vendor and names come from the snapshot. The registry list only adds the Has* flags
            // and the count, and fills the vendor when the snapshot gave none.
            if (snapshot != null)
            {
                status.GpuName = string.IsNullOrWhiteSpace(snapshot.GpuName) ? "No detectada" : snapshot.GpuName;
                status.Driver = string.IsNullOrWhiteSpace(snapshot.GpuDriver) ? "N/D" : snapshot.GpuDriver;
                status.Vram = string.IsNullOrWhiteSpace(snapshot.GpuVram) ? "N/D" : snapshot.GpuVram;
                status.IsLaptop = snapshot.IsLaptop;
                status.Vendor = string.IsNullOrWhiteSpace(snapshot.GpuVendor) ? "none" : snapshot.GpuVendor;
            }
            else
            {
                status.GpuName = "No detectada";
                status.Driver = "N/D";
                status.Vram = "N/D";
                status.Vendor = "none";
            }

            // The flags are independent, so a laptop with Intel and NVIDIA boards gets both
            // HasIntel and HasNvidia set.
            status.HasNvidia = boards.Any(b => b.Vendor == "nvidia");
            status.HasAmd = boards.Any(b => b.Vendor == "amd");
            status.HasIntel = boards.Any(b => b.Vendor == "intel");
            status.BoardCount = boards.Count;

            // When the snapshot gave no vendor, the first registry board decides it. For example,
            // boards [intel, nvidia] give "intel".
            if ((status.Vendor == "none" || status.Vendor == null) && boards.Count > 0)
                status.Vendor = boards[0].Vendor;
            if ((status.Vendor == "none" || status.Vendor == null) && status.HasNvidia)
                status.Vendor = "nvidia";
            if ((status.Vendor == "none" || status.Vendor == null) && status.HasAmd)
                status.Vendor = "amd";

            // The label is always derived from the final vendor, so an unrecognized value shows
            // "Sin identificar".
            status.VendorLabel = VendorLabel(status.Vendor);
            return status;
        }

        /// <summary>
        /// Case-insensitive mapping to a display label. Null or any other text falls to the default
        /// label.
        /// </summary>
        public static string VendorLabel(string vendor)
        {
            switch ((vendor ?? "").ToLowerInvariant())
            {
                case "nvidia": return "NVIDIA";
                case "amd": return "AMD Radeon";
                case "intel": return "Intel";
                default: return "Sin identificar";
            }
        }

        /// <summary>
        /// Rescans the registry on each call instead of caching, so the apply, save and options
        /// paths see boards installed since detection.
        /// </summary>
        private static List<Board> BoardsOf(string vendor)
        {
            return EnumerateBoards().Where(b => b.Vendor == vendor).ToList();
        }

        /// <summary>
        /// Builds the option list for one vendor. Any vendor other than "nvidia" or "amd",
        /// including null, gets an empty list.
        /// </summary>
        public static List<GpuOption> GetOptions(string vendor)
        {
            var options = new List<GpuOption>();
            string v = (vendor ?? "").ToLowerInvariant();
            // The vendor's backup entry, or null when none is stored. For NVIDIA it is the only
            // source for the applied state.
            GpuVendorBackup backup = LoadBackup().Vendors.ContainsKey(v) ? LoadBackup().Vendors[v] : null;

            // NVIDIA options always have CanDetect false. Applied is true only when the backup
            // recorded the option id, and null (unknown) otherwise, never false.
            if (v == "nvidia")
            {
                foreach (NvDef def in NvDefs)
                {
                    // Each entry copies its text from the static NvDefs table, so the list order
                    // follows NvDefs.
                    options.Add(new GpuOption
                    {
                        Id = def.Id,
                        Name = def.Name,
                        Description = def.Description,
                        Warning = def.Warning,
                        Recommended = def.Recommended,
                        RequiresRestart = false,
                        CanDetect = false,
                        Applied = backup != null && backup.PanelOptions.Contains(def.Id) ? true : (bool?)null
                    });
                }
                return options;
            }

            if (v == "amd")
            {
                // AMD options read the live registry. Applied is null when no AMD board is found,
                // otherwise true only if every value matches on every board.
                List<Board> boards = BoardsOf("amd");
                foreach (AmdDef def in AmdDefs)
                {
                    // RequiresRestart is false in the listed options. The restart requirement is
                    // reported by ApplyAmdAsync and RestoreAsync in their results.
                    options.Add(new GpuOption
                    {
                        Id = def.Id,
                        Name = def.Name,
                        Description = def.Description,
                        Warning = def.Warning,
                        Recommended = def.Recommended,
                        RequiresRestart = false,
                        CanDetect = true,
                        Applied = boards.Count != 0 ? IsAmdApplied(boards, def) : null
                    });
                }
                return options;
            }

            return options;
        }

        /// <summary>
        /// True only when the vendor's entry exists and holds at least one AMD value or one NVIDIA
        /// panel option. An entry that has only a name and time counts as no backup.
        /// </summary>
        public static bool HasBackup(string vendor)
        {
            GpuVendorBackup backup;
            return LoadBackup().Vendors.TryGetValue(vendor ?? "", out backup)
                && backup != null
                && (backup.Values.Count > 0 || backup.PanelOptions.Count > 0);
        }

        /// <summary>
        /// Returns null when the vendor has no entry at all. Otherwise it describes the save time
        /// and how many changes are recorded.
        /// </summary>
        public static string BackupDescription(string vendor)
        {
            GpuVendorBackup backup;
            if (!LoadBackup().Vendors.TryGetValue(vendor ?? "", out backup) || backup == null)
                return null;

            DateTime created;
            // A stored time that does not parse shows "fecha desconocida" instead of failing.
            string when = DateTime.TryParse(backup.CreatedAt, out created) ? created.ToString("dd/MM/yyyy HH:mm") : "fecha desconocida";
            // Counts AMD values and NVIDIA options together. For example, 3 values and no options
            // give "3 cambios", and 1 gives "1 cambio".
            int count = backup.Values.Count + backup.PanelOptions.Count;
            return "Guardado el " + when + " · " + count.ToString() + " cambio" + (count == 1 ? "" : "s") + " registrados";
        }

        /// <summary>
        /// Records the current state before any tweak so that RestoreAsync can return to it. Any
        /// exception becomes a failed result carrying the exception message.
        /// </summary>
        public static GpuApplyResult SaveState(string vendor)
        {
            string v = (vendor ?? "").ToLowerInvariant();
            try
            {
                // The file is read once and modified in memory. Only the entry for this vendor is
                // replaced before it is written back.
                GpuBackupFile file = LoadBackup();

                if (v == "amd")
                {
                    // With no AMD board there is nothing to snapshot, so the call fails and the
                    // file is not touched.
                    List<Board> boards = BoardsOf("amd");
                    if (boards.Count == 0)
                        return GpuApplyResult.Fail("No se encontró una placa AMD Radeon en esta PC.", null);

                    // AMD SaveState keeps the values any previous AMD backup already holds and
                    // adds a snapshot of every other defined value on every board, refreshing only
                    // the name and time.
                    GpuVendorBackup backup;
                    if (!file.Vendors.TryGetValue(v, out backup) || backup == null)
                        backup = new GpuVendorBackup();
                    backup.CreatedAt = DateTime.Now.ToString("o");
                    backup.GpuName = boards[0].Name;
                    var saved = new HashSet<string>(backup.Values.Select(b => b.Path + "\u0001" + b.Name), StringComparer.OrdinalIgnoreCase);
                    foreach (Board board in boards)
                    {
                        foreach (AmdDef def in AmdDefs)
                        {
                            foreach (AmdValue val in def.Values)
                            {
                                string path = BoardValuePath(board, val);
                                // A value already in the backup keeps its older snapshot, so the
                                // first recorded state wins.
                                if (saved.Contains(path + "\u0001" + val.Name)) continue;
                                // Entries where Snapshot returns null are not added.
                                BackupValue snap = RegistryUtil.Snapshot(path, val.Name);
                                if (snap != null) backup.Values.Add(snap);
                            }
                        }
                    }
                    // Assigning by key replaces any earlier entry for the vendor in the file.
                    file.Vendors[v] = backup;
                    SaveBackup(file);
                    Log.Info("GPU: estado de AMD guardado (" + backup.Values.Count.ToString() + " valores).");
                    return new GpuApplyResult
                    {
                        Ok = true,
                        Message = "Estado de AMD guardado. Ya podés volver a como estaba cuando quieras."
                    };
                }

                // NVIDIA settings are not read here. Only the GPU name and time are refreshed, and
                // the recorded PanelOptions stay as they were.
                if (v == "nvidia")
                {
                    GpuVendorBackup backup;
                    if (!file.Vendors.TryGetValue(v, out backup) || backup == null)
                        backup = new GpuVendorBackup();
                    // The name comes from the cached snapshot when there is one, else the literal
                    // "NVIDIA".
                    backup.GpuName = SystemInfoService.Current != null ? SystemInfoService.Current.GpuName : "NVIDIA";
                    backup.CreatedAt = DateTime.Now.ToString("o");
                    file.Vendors[v] = backup;
                    SaveBackup(file);
                    return new GpuApplyResult
                    {
                        Ok = true,
                        Message = "Estado de NVIDIA guardado. Ojo: el panel de NVIDIA no se puede leer, así que \"Restaurar\" devuelve a fábrica solo las opciones que se cambiaron desde Obroren."
                    };
                }

                // Reached for Intel, unknown vendors and null.
                return GpuApplyResult.Fail("No hay ajustes automáticos para esta marca.", null);
            }
            catch (Exception ex)
            {
                Log.Error("GPU: guardando estado", ex);
                return GpuApplyResult.Fail("No se pudo guardar el estado de la placa.", ex.Message);
            }
        }

        /// <summary>
        /// Entry point for applying chosen option ids. The vendor is lower-cased, and an empty or
        /// null id list fails before anything is touched.
        /// </summary>
        public static async Task<GpuApplyResult> ApplyAsync(string vendor, IList<string> ids, IProgress<string> progress = null)
        {
            string v = (vendor ?? "").ToLowerInvariant();
            if (ids == null || ids.Count == 0)
                return GpuApplyResult.Fail("Elegí al menos una opción para aplicar.", null);

            // Exceptions from the vendor paths, such as a failed tool download or import, become a
            // failed result carrying the exception message.
            try
            {
                if (v == "amd")
                    return await ApplyAmdAsync(ids, progress).ConfigureAwait(false);
                if (v == "nvidia")
                    return await ApplyNvidiaAsync(ids, progress).ConfigureAwait(false);
                return GpuApplyResult.Fail("No hay ajustes automáticos para " + VendorLabel(v) + ".", null);
            }
            catch (Exception ex)
            {
                Log.Error("GPU: aplicando ajustes", ex);
                return GpuApplyResult.Fail("No se pudieron aplicar los ajustes de la placa.", ex.Message);
            }
        }

        /// <summary>
        /// Returns the vendor to its saved state. It fails early unless a backup entry with at
        /// least one AMD value or NVIDIA option exists.
        /// </summary>
        public static async Task<GpuApplyResult> RestoreAsync(string vendor, IProgress<string> progress = null)
        {
            string v = (vendor ?? "").ToLowerInvariant();
            try
            {
                GpuBackupFile file = LoadBackup();
                GpuVendorBackup backup;
                // The same test as HasBackup, so an entry with only a name and time cannot be
                // restored.
                if (!file.Vendors.TryGetValue(v, out backup) || backup == null
                    || (backup.Values.Count == 0 && backup.PanelOptions.Count == 0))
                {
                    return GpuApplyResult.Fail("Todavía no hay un estado guardado para esta placa.", null);
                }

                if (v == "amd")
                {
                    if (progress != null) progress.Report("Restaurando los valores de AMD...");
                    // AMD Software is closed first, as in ApplyAmdAsync, before the snapshots are
                    // written back.
                    await CloseAmdSoftwareAsync().ConfigureAwait(false);

                    // Snapshots are replayed in reverse order of recording, each one through
                    // RegistryUtil.Restore.
                    foreach (BackupValue value in Enumerable.Reverse(backup.Values))
                        RegistryUtil.Restore(value);

                    // The entry is removed after the values are restored. If this was the last
                    // data in the file, SaveBackup deletes it.
                    file.Vendors.Remove(v);
                    SaveBackup(file);
                    Log.Info("GPU: estado de AMD restaurado (" + backup.Values.Count.ToString() + " valores).");
                    // RequiresRestart follows the number of restored values, since the driver
                    // reads them at startup.
                    return new GpuApplyResult
                    {
                        Ok = true,
                        Changed = backup.Values.Count,
                        RequiresRestart = backup.Values.Count > 0,
                        Message = "Listo: los ajustes de AMD volvieron a como estaban. Reiniciá la PC para que el driver los tome."
                    };
                }

                if (v == "nvidia")
                {
                    // An NVIDIA entry with no options has nothing to undo. It is just removed and
                    // reported as success.
                    if (backup.PanelOptions.Count == 0)
                    {
                        file.Vendors.Remove(v);
                        SaveBackup(file);
                        return new GpuApplyResult { Ok = true, Message = "No había ajustes del panel de NVIDIA para restaurar." };
                    }

                    if (progress != null) progress.Report("Devolviendo las opciones de NVIDIA a fábrica...");

                    // Only ids still present in NvDefs are restored. Recorded ids with no matching
                    // definition are dropped when the entry is removed.
                    List<NvDef> wanted = NvDefs.Where(d => backup.PanelOptions.Contains(d.Id)).ToList();
                    // Writes each option's Factory value in place of the Max value that
                    // ApplyNvidiaAsync wrote.
                    await ApplyNvidiaPanelAsync(
                        wanted.Select(d => new NpiValue { Name = d.NpiName, Id = d.NpiId, Value = d.Factory }).ToList(),
                        progress).ConfigureAwait(false);

                    // Reached only if the import did not throw, so a failed import keeps the entry
                    // and restore can be retried.
                    file.Vendors.Remove(v);
                    SaveBackup(file);
                    return new GpuApplyResult
                    {
                        Ok = true,
                        Changed = wanted.Count,
                        Message = "Listo: las opciones del panel de NVIDIA volvieron a sus valores de fábrica."
                    };
                }

                return GpuApplyResult.Fail("No hay ajustes automáticos para esta marca.", null);
            }
            catch (Exception ex)
            {
                Log.Error("GPU: restaurando ajustes", ex);
                return GpuApplyResult.Fail("No se pudo restaurar el estado de la placa.", ex.Message);
            }
        }

        /// <summary>
        /// An empty Sub means the value lives directly on the board's key. For example, Sub "UMD"
        /// on "...\0000" gives "...\0000\UMD".
        /// </summary>
        private static string BoardValuePath(Board board, AmdValue val)
        {
            if (val.Sub.Length <= 0) return board.KeyPath;
            return board.KeyPath + @"\" + val.Sub;
        }

        /// <summary>
        /// Returns null for a definition with no values or when reading throws, false at the first
        /// value that differs on any board, and true when all match. For example, with two boards
        /// where only the first has the value set, the result is false.
        /// </summary>
        private static bool? IsAmdApplied(List<Board> boards, AmdDef def)
        {
            if (def == null || def.Values == null || def.Values.Count == 0)
                return null;

            try
            {
                foreach (Board board in boards)
                {
                    foreach (AmdValue val in def.Values)
                    {
                        if (!AmdValueMatches(BoardValuePath(board, val), val))
                            return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("GPU: leyendo estado AMD: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Tells whether the registry already holds the target for one value. A missing value falls
        /// back to a sibling named with a "_DEF" suffix.
        /// </summary>
        private static bool AmdValueMatches(string path, AmdValue val)
        {
            object raw = RegistryUtil.ReadValue(path, val.Name);

            // Text values may be stored as UTF-16 bytes, as written by ApplyAmdAsync, or as a
            // string. A missing value with no "_DEF" fallback counts as not matching.
            if (val.Text)
            {
                if (raw == null)
                {
                    object def = RegistryUtil.ReadValue(path, val.Name + "_DEF");
                    return def != null
                        && string.Equals(Convert.ToString(def, CultureInfo.InvariantCulture), val.TextValue, StringComparison.Ordinal);
                }
                // Binary data is decoded as UTF-16 with trailing NULs trimmed. Bytes 32 00 00 00
                // therefore compare equal to "2".
                byte[] bytes = raw as byte[];
                if (bytes != null)
                    return string.Equals(Encoding.Unicode.GetString(bytes).TrimEnd('\0'), val.TextValue, StringComparison.Ordinal);
                return string.Equals(Convert.ToString(raw, CultureInfo.InvariantCulture), val.TextValue, StringComparison.Ordinal);
            }

            // DWord targets compare the current number first, then the "_DEF" number.
            int? current = ToInt(raw);
            if (current.HasValue) return current.Value == val.Dword;

            int? fallback = ToInt(RegistryUtil.ReadValue(path, val.Name + "_DEF"));
            if (fallback.HasValue) return fallback.Value == val.Dword;

            // When neither value exists, only a target of 0 counts as matching. For example,
            // KMD_ChillEnabled with target 0 on a board lacking both values is treated as already
            // applied and is not written.
            return val.Dword == 0;
        }

        /// <summary>
        /// Converts a registry value to int. Null, and anything that neither converts nor parses as
        /// an integer, gives null.
        /// </summary>
        private static int? ToInt(object raw)
        {
            if (raw == null) return null;
            try
            {
                // Handles numeric values and numeric strings directly. Binary data or a number out
                // of the int range throws and drops to the parse fallback.
                return Convert.ToInt32(raw, CultureInfo.InvariantCulture);
            }
            catch
            {
                // The fallback parses the value's text form. Text such as "System.Byte[]" fails to
                // parse and yields null.
                int parsed;
                if (int.TryParse(Convert.ToString(raw, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
                    return parsed;
                return null;
            }
        }

        /// <summary>
        /// Writes the chosen AMD values on every AMD board. Each differing value is snapshotted
        /// before its first write, the backup is saved, and then every successful write is read
        /// back.
        /// </summary>
        private static async Task<GpuApplyResult> ApplyAmdAsync(IList<string> ids, IProgress<string> progress)
        {
            List<Board> boards = BoardsOf("amd");
            if (boards.Count == 0)
                return GpuApplyResult.Fail("No se encontró una placa AMD Radeon en esta PC.", null);

            // Ids that belong to no AMD definition are ignored. When none remain, nothing is
            // closed or written.
            List<AmdDef> wanted = AmdDefs.Where(d => ids.Contains(d.Id)).ToList();
            if (wanted.Count == 0)
                return GpuApplyResult.Fail("Las opciones elegidas no son de AMD.", null);

            if (progress != null) progress.Report("Cerrando AMD Software para que no pise los cambios...");
            // Closing the process before writing keeps it from putting its own values back over
            // the new ones, as the progress text says.
            await CloseAmdSoftwareAsync().ConfigureAwait(false);

            // An existing backup entry is extended. A new one takes the current time and the first
            // board's name.
            GpuBackupFile file = LoadBackup();
            GpuVendorBackup backup;
            if (!file.Vendors.TryGetValue("amd", out backup) || backup == null)
            {
                backup = new GpuVendorBackup
                {
                    CreatedAt = DateTime.Now.ToString("o"),
                    GpuName = boards[0].Name
                };
            }

            // The same path-and-name key as in SaveState, so a value snapshotted earlier is not
            // snapshotted again and its original state is kept.
            var saved = new HashSet<string>(backup.Values.Select(b => b.Path + "\u0001" + b.Name), StringComparer.OrdinalIgnoreCase);
            int changed = 0;
            var changedOptions = new HashSet<string>();
            var written = new List<KeyValuePair<string, AmdValue>>();
            var errors = new List<string>();

            foreach (Board board in boards)
            {
                foreach (AmdDef def in wanted)
                {
                    foreach (AmdValue val in def.Values)
                    {
                        string path = BoardValuePath(board, val);
                        // Values that already match are skipped. They are not written, not backed
                        // up and not counted.
                        if (AmdValueMatches(path, val)) continue;

                        string key = path + "\u0001" + val.Name;
                        // The snapshot is taken before the write attempt, so the backup keeps the
                        // pre-change value even when this write fails.
                        if (!saved.Contains(key))
                        {
                            backup.Values.Add(RegistryUtil.Snapshot(path, val.Name));
                            saved.Add(key);
                        }

                        if (progress != null) progress.Report("Aplicando " + def.Name + "...");

                        // Text values become REG_BINARY hex of their UTF-16 text. Numbers are
                        // written as REG_DWORD in decimal.
                        bool ok = val.Text
                            ? RegistryUtil.SetValue(path, val.Name, "Binary", TextToBinaryHex(val.TextValue))
                            : RegistryUtil.SetValue(path, val.Name, "DWord", val.Dword.ToString(CultureInfo.InvariantCulture));

                        // A failed write records the option name and the loop goes on with the
                        // remaining values and boards.
                        if (!ok) errors.Add(def.Name);
                        else
                        {
                            // changed counts values and changedOptions counts distinct option ids.
                            // For example, amd_tess on two boards with both values differing gives
                            // changed 4 and changedOptions 1.
                            changed++;
                            changedOptions.Add(def.Id);
                            written.Add(new KeyValuePair<string, AmdValue>(path, val));
                        }
                    }
                }
            }

            // The backup is saved before verification, so snapshots survive even when the result
            // below is a failure.
            file.Vendors["amd"] = backup;
            SaveBackup(file);

            // Every value written is read back. A write reported as successful that did not stick
            // turns the whole result into a failure.
            bool mismatch = false;
            foreach (KeyValuePair<string, AmdValue> w in written)
                if (!AmdValueMatches(w.Key, w.Value))
                    mismatch = true;

            Log.Info("GPU AMD: aplicados " + changed.ToString() + " valores, errores=" + errors.Count.ToString());

            if (mismatch)
                return GpuApplyResult.Fail("Windows no guardó algún cambio. Cerrá AMD Software y probá de nuevo.", null);
            // This is only a failure when nothing at all was written. A partial success still
            // returns Ok with the count of options that changed.
            if (errors.Count > 0 && changed == 0)
                return GpuApplyResult.Fail("No se pudo escribir en el registro de la placa. Abrí DallaTo como administrador.", null);

            // Changed reports options, not values. RequiresRestart is set only when at least one
            // value was written.
            return new GpuApplyResult
            {
                Ok = true,
                Changed = changedOptions.Count,
                RequiresRestart = changed > 0,
                Message = changed == 0
                    ? "Ya estaba todo así: no hubo nada que cambiar."
                    : "Listo: cambiamos " + changedOptions.Count.ToString() + " opciones. El driver de la placa las lee al arrancar: reiniciá la PC y vas a verlas en AMD Software."
            };
        }

        /// <summary>
        /// Turns text into uppercase hex of its UTF-16LE bytes with no terminator appended. For
        /// example, "2" becomes bytes 32 00, giving "3200".
        /// </summary>
        private static string TextToBinaryHex(string text)
        {
            byte[] bytes = Encoding.Unicode.GetBytes(text ?? "");
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// Force-closes RadeonSoftware.exe only when it is running, then waits briefly. Every
        /// failure is logged and swallowed, so applying or restoring continues either way.
        /// </summary>
        private static async Task CloseAmdSoftwareAsync()
        {
            try
            {
                // tasklist filtered by image name, with /NH to omit the header. Each command has a
                // 15-second limit.
                ProcessResult list = await PowerShellRunner.RunCommandAsync(
                    "tasklist.exe",
                    new List<string> { "/FI", "IMAGENAME eq RadeonSoftware.exe", "/NH" },
                    15000, default(CancellationToken)).ConfigureAwait(false);

                // The process is considered absent when the output lacks the image name, and
                // nothing is killed.
                if (list.StdOut == null || list.StdOut.IndexOf("RadeonSoftware.exe", StringComparison.OrdinalIgnoreCase) < 0)
                    return;

                // /F forces termination without asking the program to close itself.
                await PowerShellRunner.RunCommandAsync(
                    "taskkill.exe",
                    new List<string> { "/IM", "RadeonSoftware.exe", "/F" },
                    15000, default(CancellationToken)).ConfigureAwait(false);

                _amdClosedOnce = true;
                // A 700 ms pause after the kill, before the caller starts writing registry values.
                await Task.Delay(700).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn("GPU: cerrando AMD Software: " + ex.Message);
            }
        }

        /// <summary>
        /// Requires an NVIDIA board in the registry, imports each chosen option's Max value, and
        /// only then records the option ids in the backup.
        /// </summary>
        private static async Task<GpuApplyResult> ApplyNvidiaAsync(IList<string> ids, IProgress<string> progress)
        {
            List<Board> boards = BoardsOf("nvidia");
            if (boards.Count == 0)
                return GpuApplyResult.Fail("No se encontró una placa de video NVIDIA en esta PC.", null);

            // Unknown ids are dropped. An empty result fails before the tool is downloaded.
            List<NvDef> wanted = NvDefs.Where(d => ids.Contains(d.Id)).ToList();
            if (wanted.Count == 0)
                return GpuApplyResult.Fail("Las opciones elegidas no son de NVIDIA.", null);

            // If the import throws, the method exits here and no option is recorded as applied.
            await ApplyNvidiaPanelAsync(
                wanted.Select(d => new NpiValue { Name = d.NpiName, Id = d.NpiId, Value = d.Max }).ToList(),
                progress).ConfigureAwait(false);

            GpuBackupFile file = LoadBackup();
            GpuVendorBackup backup;
            if (!file.Vendors.TryGetValue("nvidia", out backup) || backup == null)
            {
                backup = new GpuVendorBackup
                {
                    CreatedAt = DateTime.Now.ToString("o"),
                    GpuName = boards[0].Name
                };
            }
            // Adds each id at most once, so re-applying does not duplicate entries.
            foreach (NvDef def in wanted)
            {
                if (!backup.PanelOptions.Contains(def.Id))
                    backup.PanelOptions.Add(def.Id);
            }
            file.Vendors["nvidia"] = backup;
            SaveBackup(file);

            Log.Info("GPU NVIDIA: aplicadas " + wanted.Count.ToString() + " opciones del panel.");
            return new GpuApplyResult
            {
                Ok = true,
                Changed = wanted.Count,
                Message = "Listo: cambiamos " + wanted.Count.ToString() + " opciones del panel de NVIDIA. Los juegos que abras desde ahora ya las usan."
            };
        }

        /// <summary>
        /// Runs the profile tool on a temporary .nip file holding the given settings. A null or
        /// empty list returns without downloading anything.
        /// </summary>
        private static async Task ApplyNvidiaPanelAsync(List<NpiValue> values, IProgress<string> progress)
        {
            if (values == null || values.Count == 0) return;

            if (progress != null) progress.Report("Preparando NVIDIA Profile Inspector...");
            // Downloads or reuses the tool before the file is written, so a download failure
            // leaves no temporary file behind.
            string exe = await EnsureNpiAsync(progress).ConfigureAwait(false);
            string nip = WriteNipFile(values);
            try
            {
                if (progress != null) progress.Report("Aplicando los ajustes del panel de NVIDIA...");
                // -silentImport runs without the tool's window, and -mergeImport adds these
                // settings to the profile instead of replacing it. The limit is 120 seconds.
                ProcessResult result = await PowerShellRunner.RunCommandAsync(
                    exe,
                    new List<string> { nip, "-silentImport", "-mergeImport" },
                    120000, default(CancellationToken)).ConfigureAwait(false);
                // A failed run throws with any captured output appended, and the callers turn that
                // into a failed result.
                if (!result.Ok)
                {
                    throw new InvalidOperationException("NVIDIA Profile Inspector devolvió un error."
                        + (string.IsNullOrWhiteSpace(result.Output) ? "" : " " + result.Output));
                }
            }
            finally
            {
                // The .nip file is deleted whether the import succeeded or threw. A failed delete
                // is ignored.
                try { File.Delete(nip); } catch { }
            }
        }

        /// <summary>
        /// Builds the import XML by hand, with one DWORD setting per value under "Base Profile",
        /// and returns the path of the written file. The caller deletes it.
        /// </summary>
        private static string WriteNipFile(List<NpiValue> values)
        {
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-16\"?>\r\n");
            sb.Append("<ArrayOfProfile xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\">\r\n");
            // The element name Executeables is kept exactly as written here.
            sb.Append("  <Profile>\r\n    <ProfileName>Base Profile</ProfileName>\r\n    <Executeables />\r\n    <Settings>\r\n");
            foreach (NpiValue v in values)
            {
                sb.Append("      <ProfileSetting>\r\n");
                sb.Append("        <SettingNameInfo>").Append(XmlEscape(v.Name)).Append("</SettingNameInfo>\r\n");
                sb.Append("        <SettingID>").Append(v.Id.ToString(CultureInfo.InvariantCulture)).Append("</SettingID>\r\n");
                sb.Append("        <SettingValue>").Append(v.Value.ToString(CultureInfo.InvariantCulture)).Append("</SettingValue>\r\n");
                sb.Append("        <ValueType>Dword</ValueType>\r\n");
                sb.Append("      </ProfileSetting>\r\n");
            }
            sb.Append("    </Settings>\r\n  </Profile>\r\n</ArrayOfProfile>\r\n");

            // A GUID in "N" form makes each temporary file name unique, so concurrent calls do not
            // overwrite each other's file.
            string path = Path.Combine(Storage.TempDir, "obroren-nvidia-" + Guid.NewGuid().ToString("N") + ".nip");
            // Encoding.Unicode writes UTF-16, matching the encoding named in the XML declaration.
            File.WriteAllText(path, sb.ToString(), Encoding.Unicode);
            return path;
        }

        /// <summary>
        /// Escapes text for element content. Null becomes "".
        /// </summary>
        private static string XmlEscape(string text)
        {
            if (text == null) return "";
            // "&" is replaced first so the entities added afterwards, such as "&lt;", are not
            // escaped a second time.
            return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Returns the path of the tool executable, downloading it once into a versioned folder.
        /// The download is refused on a hash mismatch, and the method throws when the executable
        /// cannot be found.
        /// </summary>
        private static async Task<string> EnsureNpiAsync(IProgress<string> progress)
        {
            string dir = Path.Combine(Storage.AppDataDir, "herramientas", "nvidiaProfileInspector-" + NpiVersion);
            // A search of any depth finds the executable wherever the zip placed it, so a previous
            // extraction is reused.
            string existing = FindFileRecursive(dir, "nvidiaprofileinspector.exe");
            if (!string.IsNullOrEmpty(existing)) return existing;

            if (progress != null) progress.Report("Descargando NVIDIA Profile Inspector (una sola vez)...");

            // WebClient downloads synchronously, so the work runs on the thread pool. Any failure
            // is rethrown with a connection message and the cause attached.
            byte[] data = await Task.Run(() =>
            {
                try
                {
                    try
                    {
                        // TLS 1.2 is added to the protocols already enabled. A runtime that
                        // rejects the change is ignored.
                        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    }
                    catch
                    {
                    }
                    using (var client = new WebClient())
                    {
                        client.Headers[HttpRequestHeader.UserAgent] = "DallaTo";
                        return client.DownloadData(NpiUrl);
                    }
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("No se pudo descargar NVIDIA Profile Inspector: revisá tu conexión a internet.", ex);
                }
            }).ConfigureAwait(false);

            // The digest is formatted as lowercase hex, two characters per byte, to compare with
            // NpiSha256.
            string hash;
            using (var sha = new SHA256Managed())
            {
                byte[] digest = sha.ComputeHash(data);
                var sb = new StringBuilder(digest.Length * 2);
                foreach (byte b in digest)
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                hash = sb.ToString();
            }
            // The check runs before anything is written to disk, so rejected data never reaches
            // the tool folder.
            if (!string.Equals(hash, NpiSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("La descarga de NVIDIA Profile Inspector no coincide con la oficial, así que no se usó.");

            Directory.CreateDirectory(dir);
            string zip = Path.Combine(dir, "npi.zip");
            File.WriteAllBytes(zip, data);
            try
            {
                // Extraction first tries the system tar.exe with a 60-second limit.
                ProcessResult tar = await PowerShellRunner.RunCommandAsync(
                    Path.Combine(Environment.SystemDirectory, "tar.exe"),
                    new List<string> { "-xf", zip, "-C", dir },
                    60000, default(CancellationToken)).ConfigureAwait(false);
                // If tar reports failure, PowerShell Expand-Archive is tried. Single quotes in the
                // paths are doubled, as PowerShell single-quoted strings require.
                if (!tar.Ok)
                {
                    await PowerShellRunner.RunScriptAsync(
                        "Expand-Archive -LiteralPath '" + zip.Replace("'", "''") + "' -DestinationPath '" + dir.Replace("'", "''") + "' -Force",
                        120000, default(CancellationToken)).ConfigureAwait(false);
                }
            }
            finally
            {
                // The zip is deleted in every case, leaving only the extracted files.
                try { File.Delete(zip); } catch { }
            }

            // A second search confirms the extraction produced the executable.
            string exe = FindFileRecursive(dir, "nvidiaprofileinspector.exe");
            if (string.IsNullOrEmpty(exe))
                throw new InvalidOperationException("No se encontró NVIDIA Profile Inspector dentro de la descarga.");

            if (progress != null) progress.Report("NVIDIA Profile Inspector listo.");
            return exe;
        }

        /// <summary>
        /// Depth-first search by file name, case-insensitive, checking a folder's files before its
        /// subfolders. A missing folder, or an error while listing at any level, gives null for
        /// that level.
        /// </summary>
        private static string FindFileRecursive(string dir, string fileName)
        {
            try
            {
                if (!Directory.Exists(dir)) return null;
                foreach (string file in Directory.GetFiles(dir))
                {
                    if (string.Equals(Path.GetFileName(file), fileName, StringComparison.OrdinalIgnoreCase))
                        return file;
                }
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    string found = FindFileRecursive(sub, fileName);
                    if (!string.IsNullOrEmpty(found)) return found;
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Launches the first installed control panel for the vendor from a fixed list of candidate
        /// paths. It returns false for unknown vendors or when no candidate exists or starts.
        /// </summary>
        public static bool OpenVendorPanel(string vendor)
        {
            string v = (vendor ?? "").ToLowerInvariant();
            string system = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            // The drive root comes from the system folder, with "C:\" as the fallback.
            string drive = Path.GetPathRoot(system) ?? @"C:\";

            var candidates = new List<string>();
            if (v == "nvidia")
            {
                candidates.Add(Path.Combine(programFiles, @"NVIDIA Corporation\Control Panel Client\nvcplui.exe"));
                candidates.Add(Path.Combine(programFiles, @"NVIDIA Corporation\NVIDIA app\CEF\NVIDIA app.exe"));
                candidates.Add(Path.Combine(drive, @"Program Files\NVIDIA Corporation\Control Panel Client\nvcplui.exe"));
            }
            else if (v == "amd")
            {
                candidates.Add(Path.Combine(programFiles, @"AMD\CNext\CNext\RadeonSoftware.exe"));
                candidates.Add(Path.Combine(programFilesX86, @"AMD\CNext\CNext\RadeonSoftware.exe"));
                candidates.Add(Path.Combine(programFiles, @"AMD\CNext\CNext\cncmd.exe"));
            }
            else if (v == "intel")
            {
                candidates.Add(Path.Combine(programFiles, @"Intel\Intel Arc Control\ArcControlAssist.exe"));
                candidates.Add(Path.Combine(programFiles, @"Intel\Intel Graphics Software\IntelGraphicsSoftware.exe"));
                candidates.Add(Path.Combine(programFilesX86, @"Intel\Intel Graphics Software\IntelGraphicsSoftware.exe"));
            }

            // Candidates are tried in list order. A launch that throws is logged, and the next
            // candidate is tried.
            foreach (string path in candidates)
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
                try
                {
                    PowerShellRunner.RunAndForget(path, null);
                    return true;
                }
                catch (Exception ex)
                {
                    Log.Warn("GPU: abriendo panel: " + ex.Message);
                }
            }
            return false;
        }

        /// <summary>
        /// Opens the display page of Windows Settings through the ms-settings URI. Failures are
        /// only logged.
        /// </summary>
        public static void OpenWindowsDisplaySettings()
        {
            try
            {
                PowerShellRunner.OpenUrl("ms-settings:display");
            }
            catch (Exception ex)
            {
                Log.Warn("GPU: abriendo pantalla: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the backup file under the lock. Any read or parse failure, or a missing file,
        /// gives an empty GpuBackupFile, so a corrupt backup behaves like no backup.
        /// </summary>
        private static GpuBackupFile LoadBackup()
        {
            lock (Gate)
            {
                try
                {
                    GpuBackupFile file = Storage.ReadJson<GpuBackupFile>(BackupPath);
                    if (file == null) return new GpuBackupFile();
                    // A recreated dictionary ignores case for vendor keys.
                    if (file.Vendors == null)
                        file.Vendors = new Dictionary<string, GpuVendorBackup>(StringComparer.OrdinalIgnoreCase);
                    // Null lists are replaced, so callers can use Values.Count and
                    // PanelOptions.Count without null checks. Null entries are left in place.
                    foreach (GpuVendorBackup backup in file.Vendors.Values)
                    {
                        if (backup == null) continue;
                        if (backup.Values == null) backup.Values = new List<BackupValue>();
                        if (backup.PanelOptions == null) backup.PanelOptions = new List<string>();
                    }
                    return file;
                }
                catch (Exception ex)
                {
                    Log.Warn("GPU: leyendo respaldo: " + ex.Message);
                    return new GpuBackupFile();
                }
            }
        }

        /// <summary>
        /// Writes the file, or deletes it when no vendor has any value or option left. Errors are
        /// only logged, so callers still report success when the write itself failed.
        /// </summary>
        private static void SaveBackup(GpuBackupFile file)
        {
            lock (Gate)
            {
                try
                {
                    // An entry holding only a name and time counts as empty, as in HasBackup.
                    bool empty = file == null || file.Vendors == null || file.Vendors.Count == 0
                        || file.Vendors.Values.All(b => b == null || (b.Values.Count == 0 && b.PanelOptions.Count == 0));
                    if (empty)
                    {
                        if (File.Exists(BackupPath)) File.Delete(BackupPath);
                        return;
                    }
                    Storage.WriteJson(BackupPath, file);
                }
                catch (Exception ex)
                {
                    Log.Warn("GPU: guardando respaldo: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Each AMD option lists the registry values it sets on every board. Text values are
        /// compared as strings and written as UTF-16 binary, while the others are DWORDs. amd_tess
        /// sets two values and counts as applied only when both match.
        /// </summary>
        private static readonly List<AmdDef> AmdDefs = new List<AmdDef>
        {
            new AmdDef
            {
                // Sub "" targets the board key itself, and "UMD" targets its UMD subkey.
                Id = "amd_antilag", Recommended = true,
                Name = "Radeon Anti-Lag: activado",
                Description = "Menos input lag en casi todos los juegos.",
                Warning = "En algunos juegos puede dar microtirones: si lo notás, volvé atrás.",
                Values = new List<AmdValue> { new AmdValue { Sub = "", Name = "KMD_DeLagEnabled", Dword = 1 } }
            },
            new AmdDef
            {
                Id = "amd_chill", Recommended = true,
                Name = "Radeon Chill: desactivado",
                Description = "Chill baja los FPS a propósito para ahorrar energía.",
                Warning = "La placa consume y calienta un poco más que con Chill.",
                Values = new List<AmdValue> { new AmdValue { Sub = "", Name = "KMD_ChillEnabled", Dword = 0 } }
            },
            new AmdDef
            {
                Id = "amd_esync", Recommended = true,
                Name = "Enhanced Sync: desactivado",
                Description = "En muchas placas da tirones y pantallazos negros.",
                Warning = "Si ves la imagen cortada (tearing), probá activarlo desde AMD Software.",
                Values = new List<AmdValue> { new AmdValue { Sub = "UMD", Name = "TurboSync", Text = true, TextValue = "0" } }
            },
            new AmdDef
            {
                Id = "amd_vsync", Recommended = true,
                Name = "Sincronización vertical: la decide el juego",
                Description = "Que el driver no la fuerce: menos input lag.",
                Warning = "Si ves la imagen cortada (tearing), activá FreeSync o la vsync del juego.",
                Values = new List<AmdValue> { new AmdValue { Sub = "UMD", Name = "VSyncControl", Text = true, TextValue = "1" } }
            },
            new AmdDef
            {
                Id = "amd_tfq", Recommended = true,
                Name = "Calidad de filtrado de texturas: Rendimiento",
                Description = "Un poco más de FPS, sobre todo en placas de gama baja.",
                Warning = "Las texturas lejanas se ven un poco menos nítidas.",
                Values = new List<AmdValue> { new AmdValue { Sub = "UMD", Name = "TFQ", Text = true, TextValue = "2" } }
            },
            new AmdDef
            {
                Id = "amd_sfo", Recommended = false,
                Name = "Optimización de formato de superficie: activada",
                Description = "Más rendimiento casi sin diferencia visual.",
                Warning = "En algunos juegos viejos puede mostrar colores raros.",
                Values = new List<AmdValue> { new AmdValue { Sub = "UMD", Name = "SurfaceFormatReplacements", Text = true, TextValue = "1" } }
            },
            new AmdDef
            {
                Id = "amd_tess", Recommended = false,
                Name = "Teselado: máximo 8x",
                Description = "Limita un efecto que en algunos juegos come muchos FPS.",
                Warning = "En juegos que lo usan mucho (pasto, terreno) se ve menos detalle.",
                Values = new List<AmdValue>
                {
                    new AmdValue { Sub = "UMD", Name = "Tessellation_OPTION", Text = true, TextValue = "2" },
                    new AmdValue { Sub = "UMD", Name = "Tessellation", Text = true, TextValue = "8" }
                }
            }
        };

        private static readonly List<NvDef> NvDefs = new List<NvDef>
        {
            new NvDef
            {
                // Max is the value ApplyNvidiaAsync imports, and Factory is the value RestoreAsync
                // imports. NpiName and NpiId identify the setting in the .nip file.
                Id = "nv_energia", Recommended = true,
                NpiName = "Power management mode", NpiId = 274197361u, Max = 1, Factory = 5,
                Name = "Modo de energía: máximo rendimiento",
                Description = "La placa no baja la velocidad en medio del juego.",
                Warning = "Más consumo y temperatura con la PC en reposo."
            },
            new NvDef
            {
                Id = "nv_texturas", Recommended = true,
                NpiName = "Texture filtering - Quality", NpiId = 13510289u, Max = 20, Factory = 0,
                Name = "Filtrado de texturas: alto rendimiento",
                Description = "Un poco más de FPS.",
                Warning = "Las texturas lejanas se ven un poco menos nítidas."
            },
            new NvDef
            {
                Id = "nv_latencia", Recommended = true,
                NpiName = "Maximum pre-rendered frames", NpiId = 8102046u, Max = 1, Factory = 0,
                Name = "Modo de baja latencia: activado",
                Description = "Menos input lag.",
                Warning = "Si el que limita es tu procesador, puede bajar un poco los FPS."
            },
            new NvDef
            {
                Id = "nv_hilos", Recommended = false,
                NpiName = "Threaded optimization", NpiId = 549528094u, Max = 1, Factory = 0,
                Name = "Optimización de subprocesos: activada",
                Description = "Reparte el trabajo del driver entre más núcleos.",
                Warning = "En algunos juegos viejos va peor que en \"automática\"."
            },
            new NvDef
            {
                Id = "nv_cache", Recommended = true,
                NpiName = "Shader disk cache maximum size", NpiId = 11306135u, Max = 0, Factory = 16384,
                Name = "Caché de sombreadores: sin límite",
                Description = "Menos tirones la primera vez que cargás un mapa.",
                Warning = "Ocupa más espacio en disco con el correr de las semanas."
            },
            new NvDef
            {
                Id = "nv_aniso", Recommended = true,
                NpiName = "Texture filtering - Anisotropic sample optimization", NpiId = 15151633u, Max = 1, Factory = 0,
                Name = "Optimización de muestras anisotrópicas: activada",
                Description = "Un poco más de FPS con el filtrado anisotrópico.",
                Warning = "Puede notarse un poco menos de detalle a lo lejos."
            }
        };

        /// <summary>
        /// One numbered device subkey of the class. KeyPath is in ClassRoot form, and Vendor is
        /// always "nvidia", "amd" or "intel".
        /// </summary>
        private class Board
        {
            public string KeyPath { get; set; }
            public string Name { get; set; }
            public string Provider { get; set; }
            public string Vendor { get; set; }
        }

        /// <summary>
        /// One registry value an AMD option sets, relative to a board's key.
        /// </summary>
        private class AmdValue
        {
            public string Sub { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Chooses the representation. When true, TextValue is compared and written and Dword
            /// is ignored. When false, Dword is used.
            /// </summary>
            public bool Text { get; set; }
            public int Dword { get; set; }
            public string TextValue { get; set; }
        }

        /// <summary>
        /// One AMD option as shown to the user, plus the values that make it up.
        /// </summary>
        private class AmdDef
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Warning { get; set; }
            public bool Recommended { get; set; }
            public List<AmdValue> Values { get; set; }
        }

        /// <summary>
        /// One NVIDIA option. Its values are imported into the base profile instead of written to
        /// the registry.
        /// </summary>
        private class NvDef
        {
            public string Id { get; set; }
            public string NpiName { get; set; }
            public uint NpiId { get; set; }
            /// <summary>
            /// Value imported when the option is applied.
            /// </summary>
            public int Max { get; set; }
            /// <summary>
            /// Value imported when the option is restored.
            /// </summary>
            public int Factory { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public string Warning { get; set; }
            public bool Recommended { get; set; }
        }

        /// <summary>
        /// One ProfileSetting row written by WriteNipFile, always with the Dword type.
        /// </summary>
        private class NpiValue
        {
            public string Name { get; set; }
            public uint Id { get; set; }
            public int Value { get; set; }
        }
    }
}
