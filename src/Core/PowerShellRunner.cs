using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DallaTo.Core
{
    /// <summary>
    /// Ejecuta procesos de Windows (powershell.exe, cmd.exe o un ejecutable) sin ventana y devuelve
    /// su salida. Un tiempo agotado mata el proceso y lo dice en el resultado; una cancelacion lo
    /// mata y lanza OperationCanceledException.
    /// </summary>
    public static class PowerShellRunner
    {
        /// <summary>Ejecuta un script de PowerShell desde un .ps1 temporal.</summary>
        public static async Task<ProcessResult> RunScriptAsync(string script, int timeoutMs = 240000, CancellationToken ct = default(CancellationToken))
        {
            string file = Path.Combine(Storage.TempDir, "ps_" + Guid.NewGuid().ToString("N") + ".ps1");
            try
            {
                // The script's output is sent as UTF-8, so accented text arrives intact.
                File.WriteAllText(file, "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\r\n" + (script ?? ""), new UTF8Encoding(true));
                return await RunProcessAsync("powershell.exe",
                    JoinArgs(new List<string> { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", file }),
                    Encoding.UTF8, timeoutMs, ct).ConfigureAwait(false);
            }
            finally
            {
                try { File.Delete(file); } catch { }
            }
        }

        /// <summary>Ejecuta una linea de comandos a traves de cmd.exe /c.</summary>
        public static Task<ProcessResult> RunRawAsync(string command, int timeoutMs = 240000, CancellationToken ct = default(CancellationToken))
        {
            return RunProcessAsync("cmd.exe", "/c " + command, ConsoleEncoding, timeoutMs, ct);
        }

        /// <summary>Ejecuta un programa con sus argumentos (cada uno entrecomillado si hace falta).</summary>
        public static Task<ProcessResult> RunCommandAsync(string file, List<string> args, int timeoutMs = 240000, CancellationToken ct = default(CancellationToken))
        {
            return RunProcessAsync(file, JoinArgs(args), ConsoleEncoding, timeoutMs, ct);
        }

        /// <summary>Console programs write in the OEM code page (850 on a Spanish Windows).</summary>
        private static Encoding ConsoleEncoding
        {
            get
            {
                try { return Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage); }
                catch { return Encoding.UTF8; }
            }
        }

        private static async Task<ProcessResult> RunProcessAsync(string file, string arguments, Encoding encoding, int timeoutMs, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            var psi = new ProcessStartInfo(file ?? "", arguments ?? "")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = encoding,
                StandardErrorEncoding = encoding
            };
            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            using (var proc = new Process { StartInfo = psi, EnableRaisingEvents = true })
            {
                var exited = new TaskCompletionSource<bool>();
                proc.OutputDataReceived += (s, e) => { if (e.Data != null) lock (stdout) stdout.AppendLine(e.Data); };
                proc.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (stderr) stderr.AppendLine(e.Data); };
                proc.Exited += (s, e) => exited.TrySetResult(true);
                try
                {
                    proc.Start();
                }
                catch (Exception ex)
                {
                    Log.Warn("No se pudo iniciar " + file + ": " + ex.Message);
                    return new ProcessResult { ExitCode = -1, StdErr = "No se pudo iniciar " + file + ": " + ex.Message };
                }
                proc.BeginOutputReadLine();
                proc.BeginErrorReadLine();

                var timeout = Task.Delay(timeoutMs > 0 ? timeoutMs : Timeout.Infinite);
                var cancelled = Task.Delay(Timeout.Infinite, ct);
                var first = await Task.WhenAny(exited.Task, timeout, cancelled).ConfigureAwait(false);
                if (first != exited.Task)
                {
                    Kill(proc);
                    if (first == cancelled) throw new OperationCanceledException(ct);
                    Log.Warn("Tiempo agotado: " + file);
                    lock (stderr) stderr.AppendLine("Tiempo de espera agotado (" + timeoutMs + " ms).");
                    return new ProcessResult { ExitCode = -1, TimedOut = true, StdOut = stdout.ToString(), StdErr = stderr.ToString() };
                }
                proc.WaitForExit(); // vacia la salida redirigida
                int code = proc.ExitCode;
                return new ProcessResult { ExitCode = code, StdOut = stdout.ToString(), StdErr = stderr.ToString() };
            }
        }

        private static void Kill(Process proc)
        {
            try
            {
                if (proc.HasExited) return;
                // taskkill /T cierra tambien los hijos (p. ej. lo que lanzo el script).
                try { Process.Start(new ProcessStartInfo("taskkill.exe", "/PID " + proc.Id + " /T /F") { CreateNoWindow = true, UseShellExecute = false })?.WaitForExit(5000); } catch { }
                if (!proc.HasExited) proc.Kill();
            }
            catch { }
        }

        /// <summary>Une argumentos con las reglas de entrecomillado de Windows.</summary>
        public static string JoinArgs(IEnumerable<string> args)
        {
            if (args == null) return "";
            return string.Join(" ", args.Where(a => a != null).Select(Quote));
        }

        private static string Quote(string arg)
        {
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return arg;
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { slashes++; continue; }
                if (c == '"') sb.Append('\\', slashes * 2 + 1);
                else sb.Append('\\', slashes);
                slashes = 0;
                sb.Append(c);
            }
            sb.Append('\\', slashes * 2).Append('"');
            return sb.ToString();
        }

        /// <summary>Abre una direccion web o un enlace ms-settings: con el programa predeterminado.</summary>
        public static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { Log.Warn("Abrir enlace " + url + ": " + ex.Message); }
        }

        /// <summary>Abre un archivo o carpeta con el shell de Windows.</summary>
        public static void OpenPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            try
            {
                string expanded = Environment.ExpandEnvironmentVariables(path);
                Process.Start(new ProcessStartInfo(expanded) { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Warn("Abrir ruta " + path + ": " + ex.Message); }
        }

        /// <summary>
        /// Lanza un programa sin esperar a que termine; uno dado con ruta completa arranca en su
        /// carpeta. Si no arranca, la excepcion llega a quien llama.
        /// </summary>
        public static void RunAndForget(string exe, List<string> args = null)
        {
            if (string.IsNullOrWhiteSpace(exe)) return;
            Process.Start(new ProcessStartInfo(exe, JoinArgs(args)) { UseShellExecute = true, WorkingDirectory = Path.IsPathRooted(exe) ? Path.GetDirectoryName(exe) : "" });
        }

        /// <summary>Reinicia el servicio de audio de Windows para que recargue los dispositivos.</summary>
        public static async Task RefreshAudioEndpointAsync()
        {
            var r = await RunScriptAsync("Restart-Service -Name Audiosrv -Force -ErrorAction Stop", 60000).ConfigureAwait(false);
            if (!r.Ok) Log.Warn("Reinicio de audio: " + r.Output);
        }
    }
}
