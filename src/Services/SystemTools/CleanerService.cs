using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DallaTo.Core;

namespace DallaTo.Services.SystemTools
{
    /// <summary>
    /// Limpiador: mide y vacía las carpetas de cada categoría con System.IO, repara Windows con
    /// DISM y SFC y programa la limpieza automática con el Programador de tareas.
    /// </summary>
    public static class CleanerService
    {
        private const string TaskFolder = "DallaTo";
        private const string TaskName = "Limpieza";

        /// <summary>Carpeta de datos de las herramientas del sistema (respaldos, script programado).</summary>
        public static string SystemToolsDir
        {
            get
            {
                string dir = Path.Combine(Storage.AppDataDir, "systools");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Las rutas llevan variables de entorno que se expanden al usarlas; una ruta que no queda
        /// absoluta o no existe no aporta nada. Filter elige las entradas de primer nivel.
        /// </summary>
        public static readonly List<CleanCategoryDef> Categories = new List<CleanCategoryDef>
        {
            new CleanCategoryDef { Id = "user-temp", Name = "Temporales de tu usuario", Icon = "folder",
                Description = "Archivos que los programas dejan en tu carpeta temporal.", Paths = { "%TEMP%" } },
            new CleanCategoryDef { Id = "windows-temp", Name = "Temporales de Windows", Icon = "folder", RequiresAdmin = true,
                Description = "La carpeta Temp de Windows.", Paths = { @"%SystemRoot%\Temp" } },
            new CleanCategoryDef { Id = "update-cache", Name = "Caché de Windows Update", Icon = "refresh-cw", RequiresAdmin = true,
                Description = "Actualizaciones ya descargadas e instaladas.", Paths = { @"%SystemRoot%\SoftwareDistribution\Download" } },
            new CleanCategoryDef { Id = "prefetch", Name = "Prefetch", Icon = "zap", RequiresAdmin = true, Filter = "*.pf",
                Description = "Datos de arranque de programas; Windows los vuelve a crear.", Paths = { @"%SystemRoot%\Prefetch" } },
            new CleanCategoryDef { Id = "thumbnails", Name = "Miniaturas", Icon = "image", Filter = "thumbcache_*.db",
                NeedsClosed = "Explorador de archivos",
                Description = "Caché de vistas previas del Explorador.", Paths = { @"%LOCALAPPDATA%\Microsoft\Windows\Explorer" } },
            new CleanCategoryDef { Id = "error-reports", Name = "Reportes de errores", Icon = "file-text",
                Description = "Reportes y volcados de fallos viejos.",
                Paths = { @"%ProgramData%\Microsoft\Windows\WER\ReportArchive", @"%ProgramData%\Microsoft\Windows\WER\ReportQueue", @"%LOCALAPPDATA%\CrashDumps" } },
            new CleanCategoryDef { Id = "recycle-bin", Name = "Papelera de reciclaje", Icon = "trash-2", Filter = "$*",
                Description = "Lo que borraste; no se puede recuperar después.", Paths = RecycleBinPaths() }
        };

        /// <summary>La papelera de la usuaria en cada disco fijo: X:\$Recycle.Bin\&lt;SID&gt;.</summary>
        private static List<string> RecycleBinPaths()
        {
            var paths = new List<string>();
            try
            {
                string sid = WindowsIdentity.GetCurrent().User.Value;
                foreach (DriveInfo d in DriveInfo.GetDrives())
                    if (d.DriveType == DriveType.Fixed) paths.Add(Path.Combine(d.Name, "$Recycle.Bin", sid));
            }
            catch (Exception ex) { Log.Warn("Papelera de reciclaje: " + ex.Message); }
            return paths;
        }

        public static Task<List<DriveUsage>> ListDrivesAsync()
        {
            return Task.Run(() =>
            {
                const double gb = 1024d * 1024 * 1024;
                var drives = new List<DriveUsage>();
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    try
                    {
                        if (d.DriveType != DriveType.Fixed || !d.IsReady || d.TotalSize <= 0) continue;
                        double total = d.TotalSize / gb, free = d.TotalFreeSpace / gb;
                        drives.Add(new DriveUsage { Letter = d.Name.TrimEnd('\\'), TotalGb = total, FreeGb = free, UsedGb = total - free, PercentUsed = (total - free) * 100 / total });
                    }
                    catch (Exception ex) { Log.Warn("Disco " + d.Name + ": " + ex.Message); }
                }
                return drives;
            });
        }

        /// <summary>Bytes que ocupa cada categoría, por Id.</summary>
        public static Task<Dictionary<string, long>> ScanAsync()
        {
            return Task.Run(() => Categories.ToDictionary(c => c.Id, c => Walk(c, false, null)));
        }

        /// <summary>
        /// Vacía las categorías pedidas. Lo que no se puede borrar (en uso, sin permiso) y las
        /// carpetas que faltan quedan en Detail; el resultado falla solo si no se pudo borrar nada.
        /// </summary>
        public static Task<CleanResult> CleanAsync(List<string> ids, IProgress<string> progress)
        {
            return Task.Run(() =>
            {
                var problems = new List<string>();
                var missing = new List<string>();
                var after = new Dictionary<string, long>();
                long freed = 0;
                foreach (CleanCategoryDef c in Categories.Where(x => ids != null && ids.Contains(x.Id)))
                {
                    if (progress != null) progress.Report("Limpiando " + c.Name + "...");
                    freed += Walk(c, true, problems, missing);
                    after[c.Id] = Walk(c, false, null);
                }

                string detail = string.Join(Environment.NewLine, problems.Concat(missing));
                if (detail.Length > 0) Log.Warn("Limpieza con avisos: " + detail);
                if (freed == 0 && problems.Count > 0)
                    return new CleanResult { Ok = false, Categories = after.Count, SizesAfter = after, Detail = detail, Message = "No se pudo borrar nada: " + problems[0] };
                string msg = "Se liberaron " + Ui.FormatBytes(freed) + " en " + after.Count + " categoría(s)."
                             + (problems.Count > 0 ? " Algunos archivos quedaron porque están en uso." : "");
                return new CleanResult { Ok = true, FreedBytes = freed, Categories = after.Count, SizesAfter = after, Detail = detail, Message = msg };
            });
        }

        /// <summary>Mide (o con delete, borra y devuelve lo borrado) las entradas de la categoría.</summary>
        private static long Walk(CleanCategoryDef c, bool delete, List<string> problems, List<string> missing = null)
        {
            long total = 0;
            foreach (string raw in c.Paths)
            {
                string dir = Environment.ExpandEnvironmentVariables(raw ?? "");
                if (!Path.IsPathRooted(dir) || !Directory.Exists(dir))
                {
                    if (missing != null) missing.Add(c.Name + ": no existe la carpeta " + dir);
                    continue;
                }
                string[] entries;
                try { entries = Directory.GetFileSystemEntries(dir, string.IsNullOrEmpty(c.Filter) ? "*" : c.Filter); }
                catch (Exception ex)
                {
                    if (problems != null) problems.Add(c.Name + ": sin acceso a " + dir + " (" + ex.Message + ")");
                    continue;
                }
                int failed = 0;
                foreach (string entry in entries) total += Entry(entry, delete, ref failed);
                if (failed > 0 && problems != null) problems.Add(c.Name + ": " + failed + " elemento(s) en uso o protegidos en " + dir);
            }
            return total;
        }

        /// <summary>
        /// Un archivo o una carpeta entera. Los enlaces (junctions) se quitan sin entrar en ellos,
        /// para no medir ni borrar lo que hay fuera de la categoría.
        /// </summary>
        private static long Entry(string path, bool delete, ref int failed)
        {
            try
            {
                FileAttributes attr = File.GetAttributes(path);
                if ((attr & FileAttributes.Directory) == 0)
                {
                    long length = new FileInfo(path).Length;
                    if (delete)
                    {
                        if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
                        File.Delete(path);
                    }
                    return length;
                }
                long sum = 0;
                if ((attr & FileAttributes.ReparsePoint) == 0)
                    foreach (string child in Directory.GetFileSystemEntries(path)) sum += Entry(child, delete, ref failed);
                if (delete)
                {
                    // Una carpeta que conserva algo en uso queda; eso ya se contó en su hijo.
                    try { Directory.Delete(path, false); } catch { }
                }
                return sum;
            }
            catch
            {
                if (delete) failed++;
                return 0;
            }
        }

        // ------------------------------------------------------------ reparar

        /// <summary>
        /// DISM /RestoreHealth y después SFC /scannow. Cada herramienta deja su salida en progress
        /// al terminar; cancelar mata la que corre. Como el arreglo de FixService, falla solo si
        /// las dos fallan.
        /// </summary>
        public static async Task<RepairResult> RunRepairAsync(IProgress<string> progress, CancellationToken ct)
        {
            var watch = Stopwatch.StartNew();
            var result = new RepairResult();
            try
            {
                Report(progress, "Paso 1 de 2: DISM /RestoreHealth (descarga los archivos sanos de Windows Update)...");
                ProcessResult dism = await PowerShellRunner.RunCommandAsync("dism.exe",
                    new List<string> { "/Online", "/Cleanup-Image", "/RestoreHealth", "/NoRestart" }, 3600000, ct).ConfigureAwait(false);
                ReportLines(progress, dism);
                result.DismExitCode = dism.ExitCode;

                Report(progress, "Paso 2 de 2: SFC /scannow (revisa los archivos protegidos de Windows)...");
                ProcessResult sfc = await PowerShellRunner.RunCommandAsync("sfc.exe", new List<string> { "/scannow" }, 3600000, ct).ConfigureAwait(false);
                ReportLines(progress, sfc);
                result.SfcExitCode = sfc.ExitCode;

                if (dism.ExitCode != 0 && sfc.ExitCode != 0)
                    result.Message = "DISM y SFC no pudieron terminar. Revisá que haya internet y que DallaTo se ejecute como administrador.";
                else
                {
                    result.Ok = true;
                    result.Message = dism.ExitCode != 0
                        ? "SFC terminó; DISM no pudo descargar la imagen sana (¿sin internet?). Reiniciá la PC."
                        : "Imagen de Windows y archivos del sistema revisados y reparados. Reiniciá la PC.";
                }
            }
            catch (OperationCanceledException)
            {
                result.Cancelled = true;
                result.Message = "Reparación cancelada.";
            }
            result.ElapsedSeconds = (int)watch.Elapsed.TotalSeconds;
            Log.Info("Reparacion: " + result.Message + " (DISM " + result.DismExitCode + ", SFC " + result.SfcExitCode + ")");
            return result;
        }

        private static void ReportLines(IProgress<string> progress, ProcessResult r)
        {
            // SFC escribe UTF-16 aunque se lea como UTF-8: se quitan los nulos que deja.
            foreach (string line in (r.Output ?? "").Replace("\0", "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                Report(progress, line.Trim());
        }

        private static void Report(IProgress<string> progress, string message)
        {
            if (progress != null) progress.Report(message);
        }

        // ------------------------------------------------------- programación

        /// <summary>
        /// Escribe un script que vacía las categorías elegidas y lo programa con schtasks cada
        /// semana ("semanal") o cada 4 semanas ("mensual").
        /// </summary>
        public static async Task<ProcessResult> ApplyScheduleAsync(string frequency, List<string> ids)
        {
            var script = new StringBuilder("$ErrorActionPreference = 'SilentlyContinue'\r\n");
            foreach (CleanCategoryDef c in Categories.Where(x => ids != null && ids.Contains(x.Id)))
                foreach (string raw in c.Paths)
                    script.Append("Get-ChildItem -LiteralPath " + PsQuote(Environment.ExpandEnvironmentVariables(raw)) + " -Filter "
                                  + PsQuote(string.IsNullOrEmpty(c.Filter) ? "*" : c.Filter) + " -Force | Remove-Item -Recurse -Force\r\n");
            string file = Path.Combine(SystemToolsDir, "limpieza-programada.ps1");
            File.WriteAllText(file, script.ToString(), new UTF8Encoding(true));

            string action = "powershell.exe -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + file + "\"";
            ProcessResult r = await PowerShellRunner.RunCommandAsync("schtasks.exe", new List<string>
            {
                "/Create", "/TN", TaskFolder + "\\" + TaskName, "/TR", action, "/SC", "WEEKLY",
                "/MO", frequency == "mensual" ? "4" : "1", "/D", "SUN", "/ST", "12:00", "/RL", "HIGHEST", "/F"
            }, 60000).ConfigureAwait(false);
            if (r.Ok) Log.Info("Limpieza automatica programada: " + frequency);
            return r;
        }

        public static async Task<CleanScheduleStatus> GetScheduleStatusAsync()
        {
            ProcessResult r = await PowerShellRunner.RunScriptAsync(@"
$t = Get-ScheduledTask -TaskPath '\" + TaskFolder + @"\' -TaskName '" + TaskName + @"' -ErrorAction SilentlyContinue
if (-not $t -or $t.State -eq 'Disabled') { Write-Output 'NO'; exit 0 }
$i = $t | Get-ScheduledTaskInfo
$ultima = ''
if ($i.LastRunTime -and $i.LastRunTime.Year -gt 2000) { $ultima = $i.LastRunTime.ToString('dd/MM/yyyy HH:mm') }
Write-Output ('SI|' + ($t.Triggers | Select-Object -First 1).WeeksInterval + '|' + $ultima)
", 60000).ConfigureAwait(false);
            string line = (r.StdOut ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith("SI|", StringComparison.Ordinal));
            if (!r.Ok || line == null) return CleanScheduleStatus.Inactive();
            string[] parts = line.Split('|');
            return new CleanScheduleStatus { Active = true, Frequency = parts[1] == "4" ? "mensual" : "semanal", LastRun = parts[2] };
        }

        public static async Task<ProcessResult> RemoveScheduleAsync()
        {
            ProcessResult r = await PowerShellRunner.RunScriptAsync("Unregister-ScheduledTask -TaskPath '\\" + TaskFolder + "\\' -TaskName '" + TaskName
                + "' -Confirm:$false -ErrorAction SilentlyContinue\r\nWrite-Output 'OK'\r\n", 60000).ConfigureAwait(false);
            if (r.Ok)
            {
                try { File.Delete(Path.Combine(SystemToolsDir, "limpieza-programada.ps1")); } catch { }
                Log.Info("Limpieza automatica desactivada.");
            }
            return r;
        }

        private static string PsQuote(string text)
        {
            return "'" + (text ?? "").Replace("'", "''") + "'";
        }
    }
}
