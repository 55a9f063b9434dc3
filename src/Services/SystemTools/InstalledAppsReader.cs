/*
 * Collects the programs that Windows lists as uninstallable. It reads the Uninstall key under HKLM
 * and HKCU, in both the 64-bit and 32-bit registry views, and turns each usable subkey into an
 * InstalledProgram. ReadAll runs four ReadHive passes that add to one shared list. ReadHive opens
 * each subkey and passes it to ReadEntry, which decides whether it counts as a program. ReadAll
 * then removes duplicates and sorts by name. Registry errors are logged as warnings and skipped,
 * so callers get a partial list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using DallaTo.Core;

namespace DallaTo.Services.SystemTools
{
    internal static class InstalledAppsReader
    {
        /// <summary>
        /// Relative path opened under every hive and view, and also used to build each entry's
        /// KeyPath text.
        /// </summary>
        private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        /// <summary>
        /// The pass order matters because deduplication keeps the first occurrence. When the same
        /// entry shows up in both views, the HKLM 64-bit copy is the one kept, with its Hive and
        /// IsWow64 values.
        /// </summary>
        public static List<InstalledProgram> ReadAll()
        {
            var list = new List<InstalledProgram>();
            // The wow64 flag only tags entries from the 32-bit view. It is copied onto each
            // program and never used for filtering.
            ReadHive(RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM", false, list);
            ReadHive(RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM", true, list);
            ReadHive(RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU", false, list);
            ReadHive(RegistryHive.CurrentUser, RegistryView.Registry32, "HKCU", true, list);

            // The key joins name and uninstall command with a control character, so ("AB","C") and
            // ("A","BC") stay distinct. Comparison ignores case, and a null command just adds
            // nothing to the key.
            var unique = new List<InstalledProgram>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in list)
            {
                var key = p.Name + "\u0001" + p.UninstallString;
                if (seen.Add(key)) unique.Add(p);
            }
            // Sorting uses the current culture without case. OrderBy is stable, so entries with
            // equal names keep the order in which the passes found them.
            return unique.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Two try levels are used. The outer one covers opening the hive view, and the inner one
        /// covers each subkey, so one unreadable entry does not stop the rest.
        /// </summary>
        private static void ReadHive(RegistryHive hive, RegistryView view, string hiveLabel, bool wow64, List<InstalledProgram> list)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var uninstall = baseKey.OpenSubKey(UninstallPath))
                {
                    // The key can be missing in a given hive or view; that pass then adds nothing
                    // and logs nothing.
                    if (uninstall == null) return;
                    foreach (var sub in uninstall.GetSubKeyNames())
                    {
                        try
                        {
                            using (var key = uninstall.OpenSubKey(sub))
                            {
                                // A subkey can disappear between listing the names and opening it,
                                // so a null result is skipped.
                                if (key == null) continue;
                                var program = ReadEntry(key, hiveLabel, wow64, sub);
                                if (program != null) list.Add(program);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warn("Leyendo programa instalado " + sub + ": " + ex.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Leyendo programas instalados (" + hiveLabel + " " + view + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null to mean "not a user-facing program". Each check below returns early, so the
        /// cheapest rejections come first.
        /// </summary>
        private static InstalledProgram ReadEntry(RegistryKey key, string hiveLabel, bool wow64, string subName)
        {
            var systemComponent = key.GetValue("SystemComponent");
            if (systemComponent != null)
            {
                // Only a SystemComponent value of exactly 1 hides the entry. If the value cannot
                // be converted, it is ignored and the remaining checks decide.
                try { if (Convert.ToInt32(systemComponent) == 1) return null; } catch { }
            }
            // Convert.ToString turns a missing value into an empty string, so only a non-blank
            // ParentKeyName excludes the entry.
            if (!string.IsNullOrWhiteSpace(Convert.ToString(key.GetValue("ParentKeyName")))) return null;

            var releaseType = Convert.ToString(key.GetValue("ReleaseType"));
            // Matches anywhere in ReleaseType and ignores case, so "Security Update" and "hotfix"
            // both exclude the entry.
            if (!string.IsNullOrWhiteSpace(releaseType) &&
                (releaseType.IndexOf("Update", StringComparison.OrdinalIgnoreCase) >= 0 ||
                 releaseType.IndexOf("Hotfix", StringComparison.OrdinalIgnoreCase) >= 0))
                return null;

            var name = Convert.ToString(key.GetValue("DisplayName"));
            if (string.IsNullOrWhiteSpace(name)) return null;
            // Skips update and hotfix entries by their name prefix. It also skips any name that
            // starts with "{" and ends with "}".
            if (name.StartsWith("Update for ", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Security Update for ", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Hotfix for ", StringComparison.OrdinalIgnoreCase) ||
                (name.StartsWith("{", StringComparison.Ordinal) && name.EndsWith("}", StringComparison.Ordinal)))
                return null;

            var uninstallString = Convert.ToString(key.GetValue("UninstallString"));
            var quiet = Convert.ToString(key.GetValue("QuietUninstallString"));
            // At least one of the two commands must be non-blank. The other one may still be empty
            // in the result.
            if (string.IsNullOrWhiteSpace(uninstallString) && string.IsNullOrWhiteSpace(quiet)) return null;

            long size = 0;
            var sizeObj = key.GetValue("EstimatedSize");
            if (sizeObj != null)
            {
                // EstimatedSize is treated as kilobytes, so 2048 becomes 2,097,152 bytes. An
                // unconvertible value leaves the size at 0.
                try { size = Convert.ToInt64(sizeObj) * 1024L; } catch { }
            }

            // Missing text values become empty strings before Trim. The two uninstall commands are
            // stored exactly as read, untrimmed. KeyPath uses the short hive label and does not
            // show which view the entry came from.
            return new InstalledProgram
            {
                Name = name.Trim(),
                Publisher = Convert.ToString(key.GetValue("Publisher")).Trim(),
                Version = Convert.ToString(key.GetValue("DisplayVersion")).Trim(),
                InstallDate = Convert.ToString(key.GetValue("InstallDate")).Trim(),
                EstimatedSizeBytes = size,
                InstallLocation = Convert.ToString(key.GetValue("InstallLocation")).Trim(),
                UninstallString = uninstallString,
                QuietUninstallString = quiet,
                KeyPath = hiveLabel + "\\" + UninstallPath + "\\" + subName,
                Hive = hiveLabel,
                IsWow64 = wow64
            };
        }
    }
}
