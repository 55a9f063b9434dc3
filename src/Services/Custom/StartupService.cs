/*
 * Finds the project folder once and caches the root, launcher and script paths in static fields
 * under a lock, saving the found launcher path to preferences so later runs check it first. The
 * status getters combine those paths with a cached schtasks query and the HKCU Run value.
 * SetEnabledAsync writes one startup mechanism, removes the other, clears the task cache and
 * records the chosen mode in preferences. The scheduled task is created from a generated XML file
 * passed to schtasks.exe. Task queries run synchronously so they can back property getters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using DallaTo.Core;

namespace DallaTo.Services.Custom
{
    /// <summary>
    /// Turns start-at-logon on or off. A scheduled task running tools\run-app.ps1 is preferred, and
    /// an HKCU Run value pointing at DallaTo.cmd is the fallback. Both depend on finding
    /// the project root folder.
    /// </summary>
    public static class StartupService
    {
        public const string TaskName = "DallaTo";
        public const string RunKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run";
        public const string LegacyRunValue = "DallaTo";
        /// <summary>
        /// Serializes path resolution, so concurrent first callers do not search twice.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Stays null until a root is found. Because EnsureResolved only returns early once this is
        /// set, a failed search is repeated on every call.
        /// </summary>
        private static string _root;
        /// <summary>
        /// Path to DallaTo.cmd under the root, or null when that file does not exist.
        /// </summary>
        private static string _launcher;
        /// <summary>
        /// Path to tools\run-app.ps1 under the root, or null when that file does not exist.
        /// </summary>
        private static string _script;
        /// <summary>
        /// Cached result of QueryTask. Null means not yet queried or invalidated.
        /// </summary>
        private static bool? _taskExists;

        /// <summary>
        /// Returns an empty string, never null, when the location is unavailable or throws.
        /// </summary>
        public static string ExePath
        {
            get
            {
                try
                {
                    string loc = Assembly.GetExecutingAssembly().Location;
                    return string.IsNullOrEmpty(loc) ? "" : loc;
                }
                catch { return ""; }
            }
        }

        /// <summary>
        /// Each of these getters triggers resolution on first use, and the value can still be null
        /// if nothing was found.
        /// </summary>
        public static string ProjectRoot { get { EnsureResolved(); return _root; } }
        public static string LauncherPath { get { EnsureResolved(); return _launcher; } }
        public static string RunAppScript { get { EnsureResolved(); return _script; } }

        /// <summary>
        /// Uses double-checked locking around a fixed search order: the saved preference path
        /// first, then for each candidate directory the directory itself, up to five ancestors, and
        /// finally children two levels deep. The first match wins.
        /// </summary>
        private static void EnsureResolved()
        {
            if (!string.IsNullOrEmpty(_root)) return;
            lock (Gate)
            {
                if (!string.IsNullOrEmpty(_root)) return;
                // 1) Ruta guardada en preferencias.
                string prefLauncher = CustomPrefsService.Current.LauncherPath;
                if (!string.IsNullOrEmpty(prefLauncher))
                {
                    string r = RootFromLauncher(prefLauncher);
                    if (r != null) { SetRoot(r); return; }
                }
                foreach (string dir in CandidateDirs())
                {
                    // 2) el propio directorio.
                    string r = ProbeRoot(dir);
                    if (r != null) { SetRoot(r); return; }
                    // 3) subir ancestros.
                    string parent = dir;
                    // Example: for C:\p\bin\Debug this probes C:\p\bin, C:\p and C:\, then stops
                    // when GetDirectoryName returns null.
                    for (int i = 0; i < 5; i++)
                    {
                        if (string.IsNullOrEmpty(parent)) break;
                        parent = Path.GetDirectoryName(parent);
                        if (string.IsNullOrEmpty(parent)) break;
                        r = ProbeRoot(parent);
                        if (r != null) { SetRoot(r); return; }
                    }
                    // 4) buscar hijos.
                    r = SearchChildren(dir, 2);
                    if (r != null) { SetRoot(r); return; }
                }
            }
        }

        /// <summary>
        /// Root counts as found even if only one of the two files exists. The other path is set to
        /// null.
        /// </summary>
        private static void SetRoot(string root)
        {
            _root = root;
            string cmd = Path.Combine(root, "DallaTo.cmd");
            _launcher = File.Exists(cmd) ? cmd : null;
            string ps = Path.Combine(Path.Combine(root, "tools"), "run-app.ps1");
            _script = File.Exists(ps) ? ps : null;
            try
            {
                // Prefers DallaTo.cmd over the script as the saved path, and saves only when it
                // differs from the stored value ignoring case. A failed save is ignored.
                string usable = _launcher ?? _script;
                // Guarda solo una ruta real del proyecto.
                if (!string.IsNullOrEmpty(usable)
                    && !string.Equals(CustomPrefsService.Current.LauncherPath,
                        usable, StringComparison.OrdinalIgnoreCase))
                {
                    CustomPrefsService.Current.LauncherPath = usable;
                    CustomPrefsService.Save();
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts a stored path to either DallaTo.cmd in the root or a file inside tools, and only
        /// returns a folder that ProbeRoot confirms.
        /// </summary>
        private static string RootFromLauncher(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                string dir = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(dir)) return null;
                // Si la ruta apunta a tools\, el root es el padre.
                if (string.Equals(Path.GetFileName(dir), "tools", StringComparison.OrdinalIgnoreCase))
                    dir = Path.GetDirectoryName(dir);
                if (string.IsNullOrEmpty(dir)) return null;
                return ProbeRoot(dir);
            }
            catch { return null; }
        }

        /// <summary>
        /// Treats a folder as the project root when it contains DallaTo.cmd or tools\run-app.ps1.
        /// Errors such as denied access count as no match.
        /// </summary>
        private static string ProbeRoot(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return null;
            try
            {
                if (!Directory.Exists(dir)) return null;
                if (File.Exists(Path.Combine(dir, "DallaTo.cmd"))) return dir;
                if (File.Exists(Path.Combine(Path.Combine(dir, "tools"), "run-app.ps1")))
                    return dir;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Order sets priority: exe folder, its parent, base directory, working directory, user
        /// profile, then Documents\proyectos and Documents\proyectos\dallato. Duplicates
        /// are possible and only cost a repeated probe.
        /// </summary>
        private static IEnumerable<string> CandidateDirs()
        {
            var dirs = new List<string>();
            try
            {
                string exe = ExePath;
                if (!string.IsNullOrEmpty(exe))
                {
                    string exeDir = Path.GetDirectoryName(exe);
                    if (!string.IsNullOrEmpty(exeDir))
                    {
                        dirs.Add(exeDir);
                        // .../bin/Debug -> .../bin
                        string up1 = Path.GetDirectoryName(exeDir);
                        if (!string.IsNullOrEmpty(up1)) dirs.Add(up1);
                    }
                }
            }
            catch { }
            try { dirs.Add(AppDomain.CurrentDomain.BaseDirectory); } catch { }
            try { dirs.Add(Directory.GetCurrentDirectory()); } catch { }
            // Carpeta del usuario.
            try
            {
                string user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                dirs.Add(user);
            }
            catch { }
            try
            {
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (!string.IsNullOrEmpty(docs))
                {
                    dirs.Add(Path.Combine(docs, "proyectos"));
                    dirs.Add(Path.Combine(Path.Combine(docs, "proyectos"), "dallato"));
                }
            }
            catch { }
            return dirs;
        }

        /// <summary>
        /// With depth 2, this probes each child and then each grandchild, because the recursive
        /// call receives 1 and does not go deeper. Anything under C:\Windows is skipped, and at
        /// most 120 subfolders are examined per folder.
        /// </summary>
        private static string SearchChildren(string baseDir, int depth)
        {
            if (depth < 0 || string.IsNullOrEmpty(baseDir) || !Directory.Exists(baseDir))
                return null;
            try
            {
                if (Path.GetFullPath(baseDir).StartsWith(@"C:\Windows",
                    StringComparison.OrdinalIgnoreCase)) return null;
                int seen = 0;
                foreach (string sub in Directory.GetDirectories(baseDir))
                {
                    if (++seen > 120) break;
                    string r = ProbeRoot(sub);
                    if (r != null) return r;
                    if (depth > 1)
                    {
                        r = SearchChildren(sub, depth - 1);
                        if (r != null) return r;
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A value that is empty or only whitespace counts as absent.
        /// </summary>
        public static bool HasLegacyRunValue
        {
            get
            {
                try
                {
                    object v = RegistryUtil.ReadValue(RunKey, LegacyRunValue);
                    return v != null && Convert.ToString(v).Trim().Length > 0;
                }
                catch { return false; }
            }
        }

        public static string LegacyRunCommand
        {
            get
            {
                try
                {
                    object v = RegistryUtil.ReadValue(RunKey, LegacyRunValue);
                    return v == null ? null : Convert.ToString(v);
                }
                catch { return null; }
            }
        }

        /// <summary>
        /// The first read after an invalidation blocks on a schtasks query of up to 20 seconds.
        /// Later reads reuse the cached answer until InvalidateCache is called.
        /// </summary>
        public static bool TaskExists
        {
            get
            {
                if (_taskExists.HasValue) return _taskExists.Value;
                bool exists = QueryTask();
                _taskExists = exists;
                return exists;
            }
        }

        public static void InvalidateCache()
        {
            _taskExists = null;
        }

        /// <summary>
        /// Startup counts as enabled if either mechanism is present, with the scheduled task
        /// checked first. Any error reads as disabled.
        /// </summary>
        public static bool IsEnabled
        {
            get
            {
                try
                {
                    EnsureResolved();
                    if (TaskExists) return true;
                    return HasLegacyRunValue;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Checked in the same priority as IsEnabled: task, then Run value, then missing launcher
        /// files, then "Desactivado".
        /// </summary>
        public static string StatusDescription
        {
            get
            {
                try
                {
                    EnsureResolved();
                    if (TaskExists)
                    {
                        return "Tarea programada al iniciar sesion con el lanzador seguro "
                            + "(tools\\run-app.ps1).";
                    }
                    if (HasLegacyRunValue)
                    {
                        // An existing Run value that does not go through DallaTo.cmd (one that runs
                        // the .exe directly) is flagged, because re-enabling rewrites it to use a launcher.
                        if ((LegacyRunCommand ?? "").IndexOf("DallaTo.cmd", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            return "Aviso: el arranque actual apunta al .exe y Smart App Control "
                                + "puede bloquearlo. Desactiva y activa de nuevo para usar el lanzador.";
                        }
                        return "Registro HKCU Run con el lanzador DallaTo.cmd.";
                    }
                    if (string.IsNullOrEmpty(_launcher) && string.IsNullOrEmpty(_script))
                    {
                        return "No se encontro el lanzador DallaTo.cmd; esta opcion "
                            + "necesita la carpeta completa del proyecto.";
                    }
                    return "Desactivado.";
                }
                catch (Exception ex)
                {
                    return "No se pudo leer el estado: " + ex.Message;
                }
            }
        }

        /// <summary>
        /// Disabling always returns true. The task and Run deletion results are only logged.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> SetEnabledAsync(bool enabled)
        {
            EnsureResolved();
            if (!enabled)
            {
                bool ok1 = await DeleteTaskAsync().ConfigureAwait(false);
                bool ok2 = DeleteLegacyRunValue();
                InvalidateCache();
                CustomPrefsService.Current.StartupMode = "";
                CustomPrefsService.Save();
                Log.Info("Arranque con Windows desactivado (tarea=" + ok1 + ", run=" + ok2 + ").");
                return true;
            }

            // La ruta debe existir antes de crear el arranque.
            if (string.IsNullOrEmpty(_script) && string.IsNullOrEmpty(_launcher))
            {
                Log.Warn("Arranque con Windows: no se encontro el lanzador DallaTo.cmd.");
                return false;
            }

            // Primario: tarea programada.
            if (!string.IsNullOrEmpty(_script))
            {
                if (await CreateTaskAsync(_script).ConfigureAwait(false))
                {
                    DeleteLegacyRunValue();
                    InvalidateCache();
                    CustomPrefsService.Current.StartupMode = "task";
                    CustomPrefsService.Save();
                    Log.Info("Arranque con Windows activado por tarea programada: " + _script);
                    return true;
                }
            }

            // Alternativa: HKCU Run apuntando al .cmd.
            if (!string.IsNullOrEmpty(_launcher))
            {
                // The whole quoted path sits inside one more pair of quotes, because cmd /c strips
                // the outer pair and leaves paths with spaces quoted. For example: cmd.exe /c
                // ""C:\p x\DallaTo.cmd"".
                string command = "cmd.exe /c \"\"" + _launcher + "\"\"";
                // Reached when the script is missing or task creation failed. After the Run value
                // is written, any task is deleted, again leaving a single mechanism.
                if (RegistryUtil.SetValue(RunKey, LegacyRunValue, "String", command))
                {
                    await DeleteTaskAsync().ConfigureAwait(false);
                    InvalidateCache();
                    CustomPrefsService.Current.StartupMode = "run";
                    CustomPrefsService.Save();
                    Log.Info("Arranque con Windows activado por HKCU Run: " + command);
                    return true;
                }
            }
            // False means neither mechanism could be written.
            return false;
        }

        /// <summary>
        /// A missing Run value counts as already deleted.
        /// </summary>
        private static bool DeleteLegacyRunValue()
        {
            if (!HasLegacyRunValue) return true;
            return RegistryUtil.DeleteValue(RunKey, LegacyRunValue);
        }

        /// <summary>
        /// The XML is written as UTF-16 to match the encoding declared in its header. /F replaces
        /// an existing task of the same name, and success is confirmed by querying the task again
        /// after the cache is cleared.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> CreateTaskAsync(string scriptPath)
        {
            try
            {
                string xml = BuildTaskXml(scriptPath);
                string file = Path.Combine(Storage.TempDir, "obroren-startup-task.xml");
                File.WriteAllText(file, xml, Encoding.Unicode);
                var args = new List<string>
                {
                    "/Create", "/TN", TaskName, "/XML", file, "/F"
                };
                ProcessResult r = await PowerShellRunner.RunCommandAsync("schtasks.exe", args, 45000).ConfigureAwait(false);
                if (!r.Ok)
                {
                    Log.Warn("Tarea de arranque: schtasks fallo: " + Ui.Truncate(r.Output, 300));
                    return false;
                }
                InvalidateCache();
                return QueryTask();
            }
            catch (Exception ex)
            {
                Log.Warn("Tarea de arranque: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A task that does not exist counts as deleted. The cache is cleared whether or not the
        /// delete succeeds.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> DeleteTaskAsync()
        {
            try
            {
                if (!QueryTask()) return true;
                var args = new List<string> { "/Delete", "/TN", TaskName, "/F" };
                ProcessResult r = await PowerShellRunner.RunCommandAsync("schtasks.exe", args, 30000).ConfigureAwait(false);
                InvalidateCache();
                if (!r.Ok)
                {
                    Log.Warn("Tarea de arranque: no se pudo borrar: " + Ui.Truncate(r.Output, 300));
                }
                return r.Ok;
            }
            catch (Exception ex)
            {
                Log.Warn("Tarea de arranque (borrar): " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Blocks on the async runner so that property getters can call it. True means the query
        /// run reported Ok for the task name.
        /// </summary>
        private static bool QueryTask()
        {
            try
            {
                // Sincronico para los getters.
                var args = new List<string> { "/Query", "/TN", TaskName };
                var task = PowerShellRunner.RunCommandAsync("schtasks.exe", args, 20000).GetAwaiter().GetResult();
                return task.Ok;
            }
            catch { return false; }
        }

        /// <summary>
        /// Defines a logon trigger for the current user with an interactive token and the highest
        /// available run level. It has no execution time limit (PT0S), ignores new instances while
        /// one is running, and runs hidden PowerShell with the quoted script path.
        /// </summary>
        private static string BuildTaskXml(string scriptPath)
        {
            string user = Environment.UserDomainName + "\\" + Environment.UserName;
            string args = "-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"" + scriptPath + "\"";
            var sb = new StringBuilder();
            sb.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-16\"?>");
            sb.AppendLine("<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">");
            sb.AppendLine("  <RegistrationInfo>");
            sb.AppendLine("    <Description>Inicia DallaTo al iniciar sesion mediante el lanzador seguro (Smart App Control).</Description>");
            sb.AppendLine("  </RegistrationInfo>");
            sb.AppendLine("  <Triggers>");
            sb.AppendLine("    <LogonTrigger>");
            sb.AppendLine("      <Enabled>true</Enabled>");
            sb.AppendLine("    </LogonTrigger>");
            sb.AppendLine("  </Triggers>");
            sb.AppendLine("  <Principals>");
            sb.AppendLine("    <Principal id=\"Author\">");
            sb.AppendLine("      <UserId>" + EscapeXml(user) + "</UserId>");
            sb.AppendLine("      <LogonType>InteractiveToken</LogonType>");
            sb.AppendLine("      <RunLevel>HighestAvailable</RunLevel>");
            sb.AppendLine("    </Principal>");
            sb.AppendLine("  </Principals>");
            sb.AppendLine("  <Settings>");
            sb.AppendLine("    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>");
            sb.AppendLine("    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>");
            sb.AppendLine("    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>");
            sb.AppendLine("    <AllowHardTerminate>true</AllowHardTerminate>");
            sb.AppendLine("    <StartWhenAvailable>false</StartWhenAvailable>");
            sb.AppendLine("    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>");
            sb.AppendLine("    <AllowStartOnDemand>true</AllowStartOnDemand>");
            sb.AppendLine("    <Enabled>true</Enabled>");
            sb.AppendLine("    <Hidden>false</Hidden>");
            sb.AppendLine("    <RunOnlyIfIdle>false</RunOnlyIfIdle>");
            sb.AppendLine("    <WakeToRun>false</WakeToRun>");
            sb.AppendLine("    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>");
            sb.AppendLine("    <Priority>7</Priority>");
            sb.AppendLine("  </Settings>");
            sb.AppendLine("  <Actions Context=\"Author\">");
            sb.AppendLine("    <Exec>");
            sb.AppendLine("      <Command>powershell.exe</Command>");
            sb.AppendLine("      <Arguments>" + EscapeXml(args) + "</Arguments>");
            sb.AppendLine("    </Exec>");
            sb.AppendLine("  </Actions>");
            sb.AppendLine("</Task>");
            return sb.ToString();
        }

        /// <summary>
        /// "&amp;" is replaced first so that the entities added by the later replacements are not
        /// escaped a second time.
        /// </summary>
        private static string EscapeXml(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            return value.Replace("&", "&amp;")
                        .Replace("<", "&lt;")
                        .Replace(">", "&gt;")
                        .Replace("\"", "&quot;");
        }
    }
}
