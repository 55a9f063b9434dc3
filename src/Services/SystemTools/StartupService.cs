/*
 * Lists the programs Windows starts at sign-in, lets each one be enabled, disabled or removed,
 * starts uninstallers for installed programs, and finds what an uninstalled program leaves behind.
 * Startup entries come from one PowerShell script whose JSON output ParseStartupJson turns into
 * view models, and SetEnabledAsync and RemoveAsync act on those models by Kind. Both of those
 * methods call SaveBackupAsync before they change anything, so a JSON record, plus a copied
 * shortcut or exported task XML, lands in BackupDir first. Leftover scanning builds name tokens
 * once and matches them against top-level data folders, shortcuts and uninstall registry entries.
 * DeleteLeftoverAsync then removes any chosen item using the fields that scan set. Most operations
 * report failure as a ProcessResult with ExitCode -1, or as false, and log it; ListStartupAsync
 * instead throws when the script fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using DallaTo.Core;

namespace DallaTo.Services.SystemTools
{
    /// <summary>
    /// Holds no fields of its own. The only state it shares between calls is on disk and in the
    /// registry: the backup folder and the StartupApproved values.
    /// </summary>
    public static class StartupService
    {
        /// <summary>
        /// Each object the script emits carries Name, Command, Source, Location, ValueName, Kind,
        /// Enabled and Running. Run and RunOnce values come from HKCU, HKLM and the HKLM
        /// Wow6432Node branch, skipping the PS-prefixed properties that Get-ItemProperty adds.
        /// Files come from the user and common Startup folders, and scheduled tasks only from the
        /// root task path. Enabled is then overridden from StartupApproved entries keyed as
        /// tag|name, and Running is set when Stem's executable base name matches a running process
        /// name, ignoring case.
        /// </summary>
        private const string ListStartupScript = @"
$ErrorActionPreference = 'SilentlyContinue'
$items = New-Object System.Collections.ArrayList
$runPaths = @(
  @{ Path = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Run'; Scope = 'HKCU' },
  @{ Path = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\RunOnce'; Scope = 'HKCU' },
  @{ Path = 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Run'; Scope = 'HKLM' },
  @{ Path = 'HKLM:\Software\Microsoft\Windows\CurrentVersion\RunOnce'; Scope = 'HKLM' },
  @{ Path = 'HKLM:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Run'; Scope = 'HKLM' },
  @{ Path = 'HKLM:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\RunOnce'; Scope = 'HKLM' }
)
foreach ($rp in $runPaths) {
  if (Test-Path $rp.Path) {
    $props = Get-ItemProperty -Path $rp.Path -ErrorAction SilentlyContinue
    if ($props) {
      $props.PSObject.Properties | Where-Object { $_.Name -notmatch '^PS' } | ForEach-Object {
        [void]$items.Add([PSCustomObject]@{
          Name = [string]$_.Name
          Command = [string]$_.Value
          Source = $rp.Scope
          Location = $rp.Path
          ValueName = [string]$_.Name
          Kind = 'reg-value'
          Enabled = $true
          Running = $false
        })
      }
    }
  }
}
$folders = @(
  @{ Path = [Environment]::GetFolderPath('Startup'); Scope = 'UserStartup' },
  @{ Path = [Environment]::GetFolderPath('CommonStartup'); Scope = 'CommonStartup' }
)
foreach ($f in $folders) {
  if (Test-Path $f.Path) {
    Get-ChildItem -Path $f.Path -File -ErrorAction SilentlyContinue | ForEach-Object {
      [void]$items.Add([PSCustomObject]@{
        Name = [string]$_.BaseName
        Command = [string]$_.FullName
        Source = $f.Scope
        Location = [string]$f.Path
        ValueName = [string]$_.Name
        Kind = 'startup-folder'
        Enabled = $true
        Running = $false
      })
    }
  }
}
Get-ScheduledTask -ErrorAction SilentlyContinue | Where-Object { $_.TaskPath -eq '\' } | ForEach-Object {
  $accion = ''
  try { $a = $_.Actions | Select-Object -First 1; $accion = (([string]$a.Execute) + ' ' + ([string]$a.Arguments)).Trim() } catch { }
  [void]$items.Add([PSCustomObject]@{
    Name = [string]$_.TaskName
    Command = $accion
    Source = 'Task'
    Location = ([string]$_.TaskPath + [string]$_.TaskName)
    ValueName = [string]$_.TaskName
    Kind = 'task'
    Enabled = ($_.State -ne 'Disabled')
    Running = ($_.State -eq 'Running')
  })
}
$approved = @{}
$approvedKeys = @(
  @{ Path = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run'; Tag = 'HKCU' },
  @{ Path = 'HKLM:\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run'; Tag = 'HKLM' },
  @{ Path = 'HKLM:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32'; Tag = 'HKLM32' },
  @{ Path = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder'; Tag = 'HKCUStartupFolder' }
)
foreach ($ak in $approvedKeys) {
  if (Test-Path $ak.Path) {
    $props = Get-ItemProperty -Path $ak.Path -ErrorAction SilentlyContinue
    if ($props) {
      $props.PSObject.Properties | Where-Object { $_.Name -notmatch '^PS' } | ForEach-Object {
        $bytes = $_.Value
        if ($bytes -is [byte[]] -and $bytes.Length -gt 0) { $approved[($ak.Tag + '|' + $_.Name)] = (($bytes[0] -band 1) -eq 0) }
      }
    }
  }
}
function Stem($cmd) {
  if ([string]::IsNullOrWhiteSpace($cmd)) { return $null }
  $t = ([string]$cmd).Trim()
  if ($t.StartsWith([string][char]34)) {
    $fin = $t.IndexOf([char]34, 1)
    if ($fin -gt 0) { $ruta = $t.Substring(1, $fin - 1) } else { $ruta = $t.Substring(1) }
  } else {
    $ruta = $null
    for ($i = $t.IndexOf(' '); $i -ge 0; $i = $t.IndexOf(' ', $i + 1)) {
      if ([System.IO.File]::Exists($t.Substring(0, $i))) { $ruta = $t.Substring(0, $i); break }
    }
    if (-not $ruta) { if ([System.IO.File]::Exists($t)) { $ruta = $t } else { $ruta = ($t -split ' ')[0] } }
  }
  try { return [System.IO.Path]::GetFileNameWithoutExtension($ruta) } catch { return $null }
}
$running = @{}
Get-Process -ErrorAction SilentlyContinue | ForEach-Object { $running[$_.ProcessName.ToLowerInvariant()] = $true }
foreach ($item in $items) {
  $tag = ''
  if ($item.Kind -eq 'reg-value') {
    if ($item.Location -like 'HKCU*') { $tag = 'HKCU' }
    elseif ($item.Location -like '*Wow6432Node*') { $tag = 'HKLM32' }
    else { $tag = 'HKLM' }
    $clave = $tag + '|' + $item.Name
  } elseif ($item.Kind -eq 'startup-folder') {
    $clave = 'HKCUStartupFolder|' + $item.ValueName
  } else { $clave = $null }
  if ($clave -and $approved.ContainsKey($clave)) { $item.Enabled = $approved[$clave] }
  if ($item.Kind -ne 'task') {
    $stem = Stem $item.Command
    if ($stem) { $item.Running = $running.ContainsKey($stem.ToLowerInvariant()) }
  }
}
$items | ConvertTo-Json -Compress
";

        /// <summary>
        /// Creates the folder on every read, so callers can write into the returned path straight
        /// away.
        /// </summary>
        public static string BackupDir
        {
            get
            {
                string dir = Path.Combine(CleanerService.SystemToolsDir, "startup-backups");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Stem resolves unquoted commands the way UnquotedPathEnd does. For C:\Program
        /// Files\App\app.exe --min it tries C:\Program, then C:\Program Files\App\app.exe, and once
        /// that file exists it yields app as the name to compare with processes. Items from the
        /// common Startup folder are also looked up under the HKCU StartupFolder tag, which is the
        /// key ApprovalKeyPath returns for them. A failed run throws, with run.Output in the
        /// message.
        /// </summary>
        public static async Task<List<StartupItemVm>> ListStartupAsync(CancellationToken ct = default(CancellationToken))
        {
            ProcessResult run = await PowerShellRunner.RunScriptAsync(ListStartupScript, 120000, ct).ConfigureAwait(false);
            if (!run.Ok)
                throw new InvalidOperationException("No se pudo listar el inicio del sistema: " + run.Output);

            return ParseStartupJson(run.StdOut);
        }

        /// <summary>Convierte la salida JSON del script de listado en elementos de inicio.</summary>
        public static List<StartupItemVm> ParseStartupJson(string output)
        {
            List<StartupItemVm> result = new List<StartupItemVm>();
            // Null, blank or whitespace-only output gives an empty list rather than an error.
            string json = (output ?? "").Trim();
            if (json.Length == 0) return result;

            List<StartupItemDto> dtos;
            try
            {
                // ConvertTo-Json writes a bare object instead of an array when the script found
                // exactly one item, so both shapes must be accepted.
                if (json.StartsWith("[", StringComparison.Ordinal))
                    dtos = Storage.Deserialize<List<StartupItemDto>>(json);
                else
                {
                    StartupItemDto single = Storage.Deserialize<StartupItemDto>(json);
                    dtos = new List<StartupItemDto>();
                    if (single != null) dtos.Add(single);
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON is logged and yields an empty list, so callers never see a parse
                // exception.
                Log.Warn("Parseando inicio del sistema: " + ex.Message);
                return result;
            }

            if (dtos == null) return result;
            // Ids follow the script's output order and count only the items that are kept.
            // Nameless entries are skipped before numbering, so the ids stay dense: startup-0,
            // startup-1 and so on.
            int counter = 0;
            foreach (StartupItemDto dto in dtos)
            {
                if (dto == null || string.IsNullOrWhiteSpace(dto.Name)) continue;
                StartupItemVm vm = new StartupItemVm(dto);
                vm.Id = "startup-" + counter;
                counter++;
                result.Add(vm);
            }
            // Enabled items come first, then items are ordered by name, ignoring case under the
            // current culture. Because ids were given before sorting, an id does not reflect the
            // item's position in the returned list.
            return result.OrderByDescending(i => i.Enabled).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>
        /// Returns a ProcessResult instead of throwing. A null item, a failed registry write or any
        /// exception all become ExitCode -1 with the message in StdErr.
        /// </summary>
        public static async Task<ProcessResult> SetEnabledAsync(StartupItemVm item, bool enabled, CancellationToken ct = default(CancellationToken))
        {
            if (item == null) return Fail("Elemento invalido.");
            try
            {
                // The backup records the opposite of the target state as the state before the
                // change. SaveBackupAsync swallows its own errors, so a failed backup never blocks
                // the toggle.
                await SaveBackupAsync(item, !enabled).ConfigureAwait(false);
                // Tasks are switched through the task scheduler by task name alone. The script
                // lists only root-path tasks, so that name is enough to find them.
                if (item.Kind == "task")
                {
                    string name = PsQuote(item.Dto.ValueName);
                    // -ErrorAction Stop turns a cmdlet error into a script failure, so the OK line
                    // is written only when the change succeeded.
                    string script = enabled
                        ? "Enable-ScheduledTask -TaskName " + name + " -ErrorAction Stop | Out-Null\r\nWrite-Output 'OK'\r\n"
                        : "Disable-ScheduledTask -TaskName " + name + " -ErrorAction Stop | Out-Null\r\nWrite-Output 'OK'\r\n";
                    ProcessResult r = await PowerShellRunner.RunScriptAsync(script, 60000, ct).ConfigureAwait(false);
                    if (r.Ok) Log.Info("Tarea de inicio " + (enabled ? "activada: " : "desactivada: ") + item.Name);
                    return r;
                }

                // Registry and Startup-folder entries are not edited or moved. Only their
                // StartupApproved flag is written, which leaves the original entry in place so it
                // can be turned back on.
                string keyPath = ApprovalKeyPath(item);
                if (string.IsNullOrEmpty(keyPath)) return Fail("No se pudo determinar la clave de inicio de " + item.Name + ".");
                if (!WriteApprovalValue(keyPath, item.Dto.ValueName, enabled))
                    return Fail("Windows no permitió cambiar el estado de " + item.Name + ".");
                Log.Info("Inicio " + (enabled ? "activado: " : "desactivado: ") + item.Name);
                return new ProcessResult { ExitCode = 0, StdOut = "OK" };
            }
            catch (Exception ex)
            {
                Log.Error("Cambiando estado de inicio " + item.Name, ex);
                return Fail(ex.Message);
            }
        }

        /// <summary>
        /// The backup keeps the item's current Enabled state and runs before anything is deleted.
        /// Each Kind is handled by its own branch, and any other Kind fails.
        /// </summary>
        public static async Task<ProcessResult> RemoveAsync(StartupItemVm item, CancellationToken ct = default(CancellationToken))
        {
            if (item == null) return Fail("Elemento invalido.");
            try
            {
                await SaveBackupAsync(item, item.Enabled).ConfigureAwait(false);

                if (item.Kind == "reg-value")
                {
                    // Location holds the PowerShell-style key path the script reported, for
                    // example HKCU:\Software\...\Run, and ValueName holds the value inside it.
                    if (!RegistryUtil.DeleteValue(item.Dto.Location, item.Dto.ValueName))
                        return Fail("No se pudo quitar el valor del registro (¿permisos?).");
                    Log.Info("Elemento de inicio eliminado: " + item.Name + " (" + item.Dto.Location + ")");
                    return new ProcessResult { ExitCode = 0, StdOut = "OK" };
                }

                if (item.Kind == "startup-folder")
                {
                    // For Startup-folder items the script put the file's full path in Command. A
                    // file that is already gone still counts as removed.
                    string path = item.Dto.Command;
                    if (File.Exists(path))
                    {
                        File.Delete(path);
                        Log.Info("Acceso directo de inicio eliminado: " + path);
                    }
                    return new ProcessResult { ExitCode = 0, StdOut = "OK" };
                }

                if (item.Kind == "task")
                {
                    // -Confirm:$false keeps Unregister-ScheduledTask from waiting for an answer
                    // that a hidden script run could never give.
                    ProcessResult r = await PowerShellRunner.RunScriptAsync("Unregister-ScheduledTask -TaskName " + PsQuote(item.Dto.ValueName) + " -Confirm:$false -ErrorAction Stop | Out-Null\r\nWrite-Output 'OK'\r\n", 60000, ct).ConfigureAwait(false);
                    if (r.Ok) Log.Info("Tarea de inicio eliminada: " + item.Name);
                    return r;
                }

                return Fail("Tipo de elemento de inicio desconocido.");
            }
            catch (Exception ex)
            {
                Log.Error("Eliminando inicio " + item.Name, ex);
                return Fail(ex.Message);
            }
        }

        /// <summary>
        /// Chooses the approval key with the same tests, in the same order, as the tag logic in the
        /// listing script. An HKCU prefix is checked before Wow6432Node, and anything else falls
        /// back to the HKLM Run key. Startup-folder items from both the user and common folders map
        /// to the HKCU StartupFolder key. If this drifts from the script, a written state would not
        /// be read back.
        /// </summary>
        private static string ApprovalKeyPath(StartupItemVm item)
        {
            if (item.Kind == "startup-folder")
                return @"HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";
            string location = item.Dto.Location ?? "";
            if (location.StartsWith("HKCU", StringComparison.OrdinalIgnoreCase))
                return @"HKCU:\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
            if (location.IndexOf("Wow6432Node", StringComparison.OrdinalIgnoreCase) >= 0)
                return @"HKLM:\Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32";
            return @"HKLM:\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
        }

        private static bool WriteApprovalValue(string keyPath, string valueName, bool enabled)
        {
            try
            {
                string subPath;
                // ParseHive splits a path such as HKLM:\Software\... into its hive and the rest of
                // the path.
                RegistryHive hive = RegistryUtil.ParseHive(keyPath, out subPath);
                // The 64-bit view is opened explicitly, so the HKLM paths are used as written and
                // not redirected. The Wow6432Node key is addressed by its own path instead.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                using (RegistryKey key = baseKey.CreateSubKey(subPath, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (key == null) return false;
                    byte[] current = key.GetValue(valueName) as byte[];
                    // Reuse the existing blob when it holds at least 12 bytes, so that the bytes
                    // after the first keep their current values. Otherwise start from 12 zero
                    // bytes. Only byte 0 carries the state this code reads and writes. The listing
                    // script reads its low bit: clear means enabled, set means disabled.
                    byte[] data = current != null && current.Length >= 12 ? (byte[])current.Clone() : new byte[12];
                    // 0x02 marks the entry as enabled and 0x03 as disabled. This must stay in step
                    // with the `$bytes[0] -band 1` test in ListStartupScript, or the state shown
                    // after a toggle will not match the state that was written.
                    data[0] = enabled ? (byte)0x02 : (byte)0x03;
                    // The value is written as binary because the listing script only reads it when
                    // it is a byte array.
                    key.SetValue(valueName, data, RegistryValueKind.Binary);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any registry error is logged and reported as false, which SetEnabledAsync turns
                // into its "Windows did not allow" failure.
                Log.Warn("StartupApproved " + keyPath + "\\" + valueName + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// All files from one call share a second-resolution stamp plus the item id as their name
        /// prefix, for example 20240101-120000-startup-3.json. Errors are logged and swallowed, so
        /// callers continue without a backup.
        /// </summary>
        private static async Task SaveBackupAsync(StartupItemVm item, bool wasEnabled)
        {
            try
            {
                Directory.CreateDirectory(BackupDir);
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                StartupBackup backup = new StartupBackup
                {
                    Id = item.Id,
                    CreatedAt = DateTime.Now.ToString("o"),
                    Kind = item.Kind,
                    Name = item.Name,
                    Location = item.Location,
                    ValueName = item.Dto.ValueName,
                    Command = item.Command,
                    WasEnabled = wasEnabled,
                    ApprovedBase64 = ReadApprovedBase64(item)
                };
                if (item.Kind == "startup-folder" && File.Exists(item.Command))
                {
                    string archived = Path.Combine(BackupDir, Storage.SafeFileName(stamp + "-" + item.Id) + "-" + Storage.SafeFileName(Path.GetFileName(item.Command)));
                    // The copy overwrites an existing file of the same name. A failed copy leaves
                    // FilePath unset, but the JSON record is still written.
                    try { File.Copy(item.Command, archived, true); backup.FilePath = archived; } catch { }
                }
                else if (item.Kind == "task")
                {
                    string xml = Path.Combine(BackupDir, Storage.SafeFileName(stamp + "-" + item.Id) + "-tarea.xml");
                    // Uses its own default token, so cancelling the caller's operation cannot cut
                    // the export short. XmlPath is set only when the export script succeeds.
                    ProcessResult r = await PowerShellRunner.RunScriptAsync("Export-ScheduledTask -TaskName " + PsQuote(item.Dto.ValueName) + " | Out-File -FilePath " + PsQuote(xml) + " -Encoding UTF8\r\nWrite-Output 'OK'\r\n", 60000, default(CancellationToken)).ConfigureAwait(false);
                    if (r.Ok) backup.XmlPath = xml;
                }
                Storage.WriteJson(Path.Combine(BackupDir, Storage.SafeFileName(stamp + "-" + item.Id) + ".json"), backup);
            }
            catch (Exception ex)
            {
                Log.Warn("Respaldo de inicio: " + ex.Message);
            }
        }

        private static string ReadApprovedBase64(StartupItemVm item)
        {
            try
            {
                string keyPath = ApprovalKeyPath(item);
                if (string.IsNullOrEmpty(keyPath)) return null;
                // Any failure to read the value, or a value that is not binary, yields null
                // instead of an exception.
                byte[] bytes = RegistryUtil.ReadValue(keyPath, item.Dto.ValueName) as byte[];
                return bytes != null ? Convert.ToBase64String(bytes) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Builds a single-quoted PowerShell literal, inside which only a quote needs escaping. For
        /// example O'Brien becomes 'O''Brien', and null becomes ''.
        /// </summary>
        private static string PsQuote(string text)
        {
            return "'" + (text ?? "").Replace("'", "''") + "'";
        }

        private static ProcessResult Fail(string message)
        {
            // Failures carry ExitCode -1 and the message in StdErr.
            return new ProcessResult { ExitCode = -1, StdErr = message };
        }

        public static Task<List<InstalledProgram>> ListInstalledProgramsAsync()
        {
            // Moves the reading onto a thread-pool thread so the caller is not blocked.
            return Task.Run(() => InstalledAppsReader.ReadAll());
        }

        /// <summary>
        /// Only starts the uninstaller and does not wait for it to finish. A success result means
        /// the process was launched, not that the program is gone.
        /// </summary>
        public static Task<ProcessResult> UninstallAsync(InstalledProgram program)
        {
            return Task.Run(() =>
            {
                if (program == null) return Fail("Programa invalido.");
                try
                {
                    string command = BuildUninstallCommand(program);
                    if (string.IsNullOrWhiteSpace(command))
                        return Fail("Este programa no declaró un comando de desinstalación.");

                    string fileName;
                    string arguments;
                    string trimmed = command.Trim();
                    // A quoted command runs up to its closing quote. If that quote is missing, the
                    // whole text with its quotes trimmed becomes the file name and there are no
                    // arguments.
                    if (trimmed.StartsWith("\"", StringComparison.Ordinal))
                    {
                        int closing = trimmed.IndexOf('"', 1);
                        if (closing < 0)
                        {
                            fileName = trimmed.Trim('"');
                            arguments = "";
                        }
                        else
                        {
                            fileName = trimmed.Substring(1, closing - 1);
                            arguments = trimmed.Substring(closing + 1).Trim();
                        }
                    }
                    else
                    {
                        int space = UnquotedPathEnd(trimmed);
                        if (space < 0)
                        {
                            fileName = trimmed;
                            arguments = "";
                        }
                        else
                        {
                            fileName = trimmed.Substring(0, space);
                            arguments = trimmed.Substring(space + 1).Trim();
                        }
                    }

                    ProcessStartInfo psi = new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = arguments,
                        UseShellExecute = true,
                        WindowStyle = ProcessWindowStyle.Normal
                    };
                    Process.Start(psi);
                    Log.Info("Desinstalador iniciado: " + program.Name + " -> " + fileName + " " + arguments);
                    return new ProcessResult
                    {
                        ExitCode = 0,
                        StdOut = "Se inició el desinstalador de " + program.Name + ". Seguí los pasos en pantalla y después actualizá la lista."
                    };
                }
                catch (Exception ex)
                {
                    Log.Error("Desinstalando " + program.Name, ex);
                    return Fail("No se pudo iniciar el desinstalador: " + ex.Message);
                }
            });
        }

        public static string BuildUninstallCommand(InstalledProgram program)
        {
            string normal = program.UninstallString ?? "";
            string quiet = program.QuietUninstallString ?? "";
            // The interactive UninstallString wins, and QuietUninstallString is used only when the
            // first is blank.
            string chosen = !string.IsNullOrWhiteSpace(normal) ? normal : quiet;
            if (string.IsNullOrWhiteSpace(chosen)) return null;

            // Looks for a braced 36-character GUID. When it sits in an msiexec command, the
            // command is rebuilt so that, for example, MsiExec.exe /I{GUID} becomes msiexec.exe /x
            // {GUID}, which asks for removal instead of install or change.
            Match m = Regex.Match(chosen, @"\{[0-9A-Fa-f-]{36}\}");
            if (m.Success && chosen.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0)
                return "msiexec.exe /x " + m.Value;

            return chosen;
        }

        public static Task<List<LeftoverItemVm>> ScanLeftoversAsync(InstalledProgram program, IProgress<string> progress, CancellationToken ct)
        {
            return Task.Run(() =>
            {
                List<LeftoverItemVm> result = new List<LeftoverItemVm>();
                // A null program gives an empty list. Cancellation breaks the loops and returns
                // whatever was found so far; a token already cancelled before the start cancels
                // the task itself.
                if (program == null) return result;

                Report(progress, "Preparando el escaneo de restos de " + program.Name + "...");
                List<string> tokens = BuildTokens(program.Name);
                // Without tokens every name would fail to match, so the scan stops early. For
                // example VLC gives no word of at least 4 letters and a compact name shorter than
                // 5.
                if (tokens.Count == 0)
                {
                    Report(progress, "El nombre del programa es demasiado corto para buscar restos con seguridad.");
                    return result;
                }

                // The trailing backslash is trimmed so the install-folder tests below compare like
                // with like. A candidate that is the install folder, lies inside it, or contains
                // it is skipped. With InstallLocation C:\Program Files\Zeta\App, the folder
                // C:\Program Files\Zeta is left out.
                string excludedInstallFolder = (program.InstallLocation ?? "").TrimEnd('\\');
                HashSet<string> seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                List<string> roots = new List<string>();
                SafeAddRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                SafeAddRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
                SafeAddRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                SafeAddRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                SafeAddRoot(roots, Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));

                foreach (string root in roots)
                {
                    if (ct.IsCancellationRequested) break;
                    Report(progress, "Analizando " + root + "...");
                    try
                    {
                        // Only the direct children of each root are examined, not deeper folders.
                        IEnumerable<string> directories = Directory.EnumerateDirectories(root);
                        foreach (string dir in directories)
                        {
                            if (ct.IsCancellationRequested) break;
                            try
                            {
                                string folderName = Path.GetFileName(dir);
                                if (!MatchesTokens(folderName, tokens)) continue;

                                // Nunca proponer como sobra la propia carpeta de instalación del programa.
                                if (!string.IsNullOrEmpty(excludedInstallFolder) &&
                                    (string.Equals(dir.TrimEnd('\\'), excludedInstallFolder, StringComparison.OrdinalIgnoreCase) ||
                                     dir.StartsWith(excludedInstallFolder + "\\", StringComparison.OrdinalIgnoreCase) ||
                                     excludedInstallFolder.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)))
                                    continue;

                                // seenPaths drops a folder already reported through another root.
                                // The size is measured only after the name and exclusion tests
                                // pass.
                                if (!seenPaths.Add(dir)) continue;
                                Report(progress, "Midiendo " + folderName + "...");
                                long size = DirectorySize(dir, ct);
                                result.Add(new LeftoverItemVm { Kind = "folder", Path = dir, Display = folderName, SizeBytes = size, Selected = true });
                            }
                            catch { }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warn("Escaneando restos en " + root + ": " + ex.Message);
                    }
                }

                List<string> startMenuRoots = new List<string>();
                SafeAddRoot(startMenuRoots, Environment.GetFolderPath(Environment.SpecialFolder.StartMenu));
                SafeAddRoot(startMenuRoots, Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu));
                SafeAddRoot(startMenuRoots, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
                SafeAddRoot(startMenuRoots, Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
                foreach (string root in startMenuRoots)
                {
                    if (ct.IsCancellationRequested) break;
                    try
                    {
                        // Shortcuts are searched through all subfolders, because Start menu
                        // entries usually sit inside program folders.
                        IEnumerable<string> shortcuts = Directory.EnumerateFiles(root, "*.lnk", SearchOption.AllDirectories);
                        foreach (string file in shortcuts)
                        {
                            if (ct.IsCancellationRequested) break;
                            try
                            {
                                string fileName = Path.GetFileNameWithoutExtension(file);
                                if (!MatchesTokens(fileName, tokens)) continue;
                                if (!seenPaths.Add(file)) continue;
                                FileInfo fi = new FileInfo(file);
                                result.Add(new LeftoverItemVm { Kind = "file", Path = file, Display = Path.GetFileName(file), SizeBytes = fi.Length, Selected = true });
                            }
                            catch { }
                        }
                    }
                    catch { }
                }

                Report(progress, "Revisando claves de registro huérfanas...");
                IEnumerable<LeftoverItemVm> orphanKeys = ScanOrphanRegistryEntries(program, tokens, ct);
                foreach (LeftoverItemVm orphan in orphanKeys)
                {
                    // Registry items keep their hive-prefixed path as Path and go through the same
                    // duplicate set. They have no size, so the sort puts them last.
                    if (seenPaths.Add(orphan.Path)) result.Add(orphan);
                }

                Report(progress, "Listo: " + result.Count + " resto(s) encontrados.");
                // Sorted so the largest items come first; every item starts out selected.
                return result.OrderByDescending(x => x.SizeBytes).ToList();
            }, ct);
        }

        private static IEnumerable<LeftoverItemVm> ScanOrphanRegistryEntries(InstalledProgram program, List<string> tokens, CancellationToken ct)
        {
            List<LeftoverItemVm> result = new List<LeftoverItemVm>();
            // Each tuple holds the hive, the view, the hive prefix used in paths, and an unused
            // string. Both views of HKLM are read, and only the 64-bit view of HKCU.
            List<Tuple<RegistryHive, RegistryView, string, string>> bases = new List<Tuple<RegistryHive, RegistryView, string, string>>();
            bases.Add(Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM", ""));
            bases.Add(Tuple.Create(RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM", ""));
            bases.Add(Tuple.Create(RegistryHive.CurrentUser, RegistryView.Registry64, "HKCU", ""));

            foreach (Tuple<RegistryHive, RegistryView, string, string> b in bases)
            {
                if (ct.IsCancellationRequested) break;
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(b.Item1, b.Item2))
                    using (RegistryKey uparent = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (uparent == null) continue;
                        foreach (string sub in uparent.GetSubKeyNames())
                        {
                            if (ct.IsCancellationRequested) break;
                            try
                            {
                                using (RegistryKey child = uparent.OpenSubKey(sub))
                                {
                                    if (child == null) continue;
                                    string dn = Convert.ToString(child.GetValue("DisplayName"));
                                    if (string.IsNullOrWhiteSpace(dn)) continue;
                                    if (!MatchesTokens(dn, tokens)) continue;
                                    string us = Convert.ToString(child.GetValue("UninstallString"));
                                    if (string.IsNullOrWhiteSpace(us)) continue;
                                    string exePath = ExtractExecutablePath(us);
                                    // An entry counts as orphaned only when its executable path
                                    // can be worked out and that file no longer exists. msiexec
                                    // commands and unclosed quotes yield null and are never
                                    // reported.
                                    if (string.IsNullOrEmpty(exePath) || File.Exists(exePath)) continue;
                                    string fullPath = b.Item3 + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + sub;
                                    // The selected program's own uninstall key is skipped,
                                    // compared against program.KeyPath in the same HKLM\... or
                                    // HKCU\... form.
                                    if (program != null && string.Equals(fullPath, program.KeyPath, StringComparison.OrdinalIgnoreCase)) continue;
                                    result.Add(new LeftoverItemVm
                                    {
                                        Kind = "registry",
                                        Path = fullPath,
                                        Display = dn,
                                        KeyHive = b.Item3,
                                        KeySubPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + sub,
                                        KeyWow64 = (b.Item2 == RegistryView.Registry32),
                                        Selected = true
                                    });
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("Claves huerfanas: " + ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// This returns null, meaning "cannot judge", for msiexec commands and for a quote that is
        /// never closed. Unquoted paths that contain spaces are cut at the first space where the
        /// part before it names an existing file, or at the first space when none does.
        /// </summary>
        private static string ExtractExecutablePath(string command)
        {
            if (string.IsNullOrWhiteSpace(command)) return null;
            string trimmed = command.Trim();
            if (trimmed.StartsWith("\"", StringComparison.Ordinal))
            {
                int closing = trimmed.IndexOf('"', 1);
                if (closing > 0) return trimmed.Substring(1, closing - 1);
                return null;
            }
            // The msiexec test applies only to unquoted commands. A quoted command has already
            // returned its quoted path.
            if (trimmed.IndexOf("msiexec", StringComparison.OrdinalIgnoreCase) >= 0) return null;
            int space = UnquotedPathEnd(trimmed);
            if (space >= 0) return trimmed.Substring(0, space);
            return trimmed;
        }

        private static int UnquotedPathEnd(string trimmed)
        {
            int space = trimmed.IndexOf(' ');
            for (int i = space; i >= 0; i = trimmed.IndexOf(' ', i + 1))
            {
                if (File.Exists(trimmed.Substring(0, i))) return i;
            }
            if (space >= 0 && File.Exists(trimmed)) return -1;
            return space;
        }

        /// <summary>
        /// Returns false for a null item or an empty path and for any exception. A target that is
        /// already gone still counts as deleted.
        /// </summary>
        public static Task<bool> DeleteLeftoverAsync(LeftoverItemVm item)
        {
            return Task.Run(() =>
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Path)) return false;
                try
                {
                    if (item.Kind == "registry")
                    {
                        // A missing hive prefix falls back to HKLM. The path is rebuilt from
                        // KeyHive and KeySubPath instead of Path so that ParseHive gets a hive
                        // name it can read.
                        string wanted = (item.KeyHive ?? "HKLM") + "\\" + item.KeySubPath;
                        string subPath;
                        RegistryHive hive = RegistryUtil.ParseHive(wanted, out subPath);
                        RegistryView view = item.KeyWow64 ? RegistryView.Registry32 : RegistryView.Registry64;
                        using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                        {
                            // Deletes the whole key with its subkeys. The false argument means a
                            // key that no longer exists raises no error.
                            baseKey.DeleteSubKeyTree(subPath, false);
                        }
                        Log.Info("Resto de registro eliminado: " + item.Path);
                        return true;
                    }
                    else if (item.Kind == "folder")
                    {
                        // Deletes the folder recursively, including any files inside it.
                        if (Directory.Exists(item.Path)) Directory.Delete(item.Path, true);
                        Log.Info("Carpeta restante eliminada: " + item.Path);
                        return true;
                    }
                    else
                    {
                        if (File.Exists(item.Path)) File.Delete(item.Path);
                        Log.Info("Archivo restante eliminado: " + item.Path);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn("No se pudo borrar el resto " + item.Path + ": " + ex.Message);
                    return false;
                }
            });
        }

        /// <summary>
        /// Splits the lowercased name on anything other than ASCII letters and digits. It keeps up
        /// to 4 distinct words of at least 4 characters that are not stop words, then adds the
        /// whole name with separators removed if that is at least 5 characters. Zeta Photo Editor
        /// gives zeta, photo, editor and zetaphotoeditor. A name written only in non-ASCII letters
        /// gives no tokens.
        /// </summary>
        private static List<string> BuildTokens(string name)
        {
            List<string> tokens = new List<string>();
            if (string.IsNullOrWhiteSpace(name)) return tokens;

            string lower = name.ToLowerInvariant();

            HashSet<string> stopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "microsoft", "windows", "update", "updater", "version", "edition", "suite", "premium",
                "microsoft", "software", "launcher", "client", "player", "media", "studio", "setup",
                "installer", "desktop", "runtime", "redistributable", "package", "program", "programs",
                "common", "files", "file", "free", "trial", "core", "tool", "tools", "util", "utils",
                "the", "and", "for", "with", "inc", "ltd", "llc", "corporation", "corp", "company"
            };

            string[] rawWords = Regex.Split(lower, "[^a-z0-9]+");
            foreach (string w in rawWords)
            {
                if (w.Length < 4) continue;
                if (stopWords.Contains(w)) continue;
                if (!tokens.Contains(w)) tokens.Add(w);
                // The word limit is checked after adding, so the compact name can still make a
                // fifth token.
                if (tokens.Count >= 4) break;
            }

            string compact = Regex.Replace(lower, "[^a-z0-9]+", "");
            if (compact.Length >= 5 && !tokens.Contains(compact)) tokens.Add(compact);

            return tokens;
        }

        /// <summary>
        /// Normalizes the text the same way as BuildTokens and checks whether it contains any
        /// token. For example the folder Zeta-Photo becomes zetaphoto, which contains zeta and so
        /// matches.
        /// </summary>
        private static bool MatchesTokens(string text, List<string> tokens)
        {
            if (string.IsNullOrWhiteSpace(text)) return false;
            string compact = Regex.Replace(text.ToLowerInvariant(), "[^a-z0-9]+", "");
            foreach (string token in tokens)
            {
                if (!string.IsNullOrEmpty(token) && compact.Contains(token)) return true;
            }
            return false;
        }

        /// <summary>
        /// Skips empty, missing or already-listed paths. Any error checking the path is ignored, so
        /// an unusable root is simply left out.
        /// </summary>
        private static void SafeAddRoot(List<string> roots, string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                if (!Directory.Exists(path)) return;
                if (!roots.Contains(path)) roots.Add(path);
            }
            catch { }
        }

        /// <summary>
        /// Adds up file lengths through all subfolders, skipping files it cannot read. An
        /// enumeration error or a cancellation stops the count and returns the partial total.
        /// </summary>
        private static long DirectorySize(string path, CancellationToken ct)
        {
            long size = 0;
            try
            {
                IEnumerable<string> files = Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories);
                foreach (string f in files)
                {
                    if (ct.IsCancellationRequested) break;
                    try { size += new FileInfo(f).Length; } catch { }
                }
            }
            catch { }
            return size;
        }

        private static void Report(IProgress<string> progress, string message)
        {
            // Progress is optional; with null, messages are dropped.
            if (progress != null) progress.Report(message);
        }
    }
}
