/*
 * Holds a fixed catalog of downloadable programs and the actions around it: listing installed
 * software, matching catalog entries against that list, and downloading and starting installers.
 * InstallAsync is the main path. Web-only entries just open their page. Otherwise
 * ResolveCandidatesAsync builds URLs from fixed links, the latest GitHub release or a regex run
 * against the product page. DownloadAsync then tries each URL in turn into DownloadsDir.
 * ExecuteInstallerAsync launches the first successful download according to the entry's Kind.
 * Progress goes through an optional IProgress, most failures end by opening the official page, and
 * cancellation propagates as OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using DallaTo.Core;

namespace DallaTo.Services.SystemTools
{
    public static class ProgramsService
    {
        /// <summary>
        /// The folder is created on every read, so callers can write into it directly. Downloads
        /// and ZIP extraction folders share it.
        /// </summary>
        public static string DownloadsDir
        {
            get
            {
                var dir = Path.Combine(Storage.TempDir, "programas");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static Task<List<InstalledProgram>> ListInstalledAsync()
        {
            // Runs the registry scan on the thread pool so the caller's thread is not blocked.
            // Order and deduplication come from ReadAll.
            return Task.Run(() => InstalledAppsReader.ReadAll());
        }

        /// <summary>Detecta si un programa del catálogo ya está instalado (por coincidencia parcial de nombre).</summary>
        public static ProgramDetection Detect(ProgramDef def, List<InstalledProgram> installed)
        {
            // An empty result means "not installed": it is returned for null arguments or when
            // nothing matches.
            var result = new ProgramDetection();
            if (def == null || installed == null) return result;
            // Installed programs are scanned in list order and tokens in catalog order, and the
            // first hit wins. Matching is case-insensitive substring search, so the token "Foo"
            // also matches "Foo Bar Tools".
            foreach (var p in installed)
            {
                if (string.IsNullOrEmpty(p.Name)) continue;
                foreach (var token in def.DetectNames)
                {
                    if (string.IsNullOrEmpty(token)) continue;
                    if (p.Name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        result.Installed = true;
                        result.Name = p.Name;
                        result.Version = p.Version;
                        return result;
                    }
                }
            }
            return result;
        }

        /// <summary>Descarga el instalador oficial del programa y lo ejecuta (silencioso cuando se puede).</summary>
        public static async Task<ProgramActionResult> InstallAsync(ProgramDef def, IProgress<ProgramProgress> progress, CancellationToken ct = default(CancellationToken))
        {
            if (def == null) return ProgramActionResult.Fail("Programa invalido.");
            try
            {
                // Entries that cannot install automatically only open the page. The result is
                // still Ok and Started, so callers cannot tell from those flags whether an
                // installer ran.
                if (!def.CanAutoInstall)
                {
                    Report(progress, "web", 0, "Abriendo el sitio oficial de " + def.Name + "...");
                    PowerShellRunner.OpenUrl(def.PageUrl);
                    return new ProgramActionResult
                    {
                        Ok = true,
                        Started = true,
                        Message = "Se abrió el sitio oficial de " + def.Name + "."
                    };
                }

                Report(progress, "resolviendo", 0, "Buscando el instalador oficial...");
                var candidates = await ResolveCandidatesAsync(def, ct).ConfigureAwait(false);
                // Resolution only watches the token inside its request timeouts. Checking here
                // stops a cancelled request before any download begins.
                ct.ThrowIfCancellationRequested();
                // When no candidate URL is found, the page is opened and the result is reported as
                // a started action, not a failure.
                if (candidates.Count == 0)
                {
                    PowerShellRunner.OpenUrl(def.PageUrl);
                    return new ProgramActionResult
                    {
                        Ok = true,
                        Started = true,
                        Message = "No se pudo resolver un link directo del instalador; se abrió el sitio oficial de " + def.Name + "."
                    };
                }

                // Holds only the latest failure message, which is shown if every candidate fails.
                string lastError = null;
                // Candidates are tried in order. With a fixed DownloadFileName every attempt
                // writes to the same path, and DownloadAsync deletes that path before each
                // attempt.
                foreach (var candidateUrl in candidates)
                {
                    ct.ThrowIfCancellationRequested();
                    var fileName = BuildFileName(def, candidateUrl);
                    var dest = Path.Combine(DownloadsDir, fileName);
                    try
                    {
                        Report(progress, "descargando", 0, "Descargando el instalador oficial...");
                        await DownloadAsync(candidateUrl, dest, progress, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        // Rethrown so that cancellation is not mistaken for a failed mirror and
                        // the next URL is not tried.
                        throw;
                    }
                    catch (Exception ex)
                    {
                        lastError = ex.Message;
                        Log.Warn("Descarga de " + def.Id + " fallo desde " + candidateUrl + ": " + ex.Message);
                        continue;
                    }

                    // The first successful download ends the loop. ExecuteInstallerAsync puts
                    // launch errors in its message text, so this result is always Ok even if the
                    // installer did not start.
                    Report(progress, "instalando", 100, "Ejecutando el instalador...");
                    var msg = await ExecuteInstallerAsync(def, dest).ConfigureAwait(false);
                    return new ProgramActionResult { Ok = true, Started = true, Message = msg };
                }

                // Every candidate failed to download; the user is sent to the official page with
                // the last error message.
                Log.Warn("No se pudo descargar " + def.Id + ": " + lastError);
                PowerShellRunner.OpenUrl(def.PageUrl);
                return new ProgramActionResult
                {
                    Ok = true,
                    Started = true,
                    Message = "No se pudo descargar el instalador (" + (lastError ?? "sin detalle") + "). Se abrió el sitio oficial para descargarlo a mano."
                };
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error("Instalando " + (def != null ? def.Id : "?"), ex);
                // Only unexpected errors outside the per-candidate handling reach this point. The
                // full exception text goes in the detail argument.
                return ProgramActionResult.Fail("Error al preparar la instalación: " + ex.Message, ex.ToString());
            }
        }

        /// <summary>
        /// Returns a message for the user instead of throwing. Launches are fire-and-forget, so a
        /// returned message means the process was started, not that the installation finished.
        /// </summary>
        private static async Task<string> ExecuteInstallerAsync(ProgramDef def, string file)
        {
            try
            {
                switch (def.Kind)
                {
                    case ProgramInstallKind.Msi:
                        // Standard Windows Installer switches: /passive shows only a progress bar,
                        // and /norestart stops an automatic reboot.
                        PowerShellRunner.RunAndForget("msiexec.exe", new List<string> { "/i", file, "/passive", "/norestart" });
                        Log.Info("Instalador MSI iniciado: " + file);
                        return "Instalación de " + def.Name + " iniciada. Windows Installer muestra el progreso; puede tardar unos minutos.";

                    case ProgramInstallKind.Zip:
                        // Each entry gets its own extraction folder, which is cleared first so
                        // files from an earlier run cannot be picked. A failed delete is ignored
                        // because Expand-Archive -Force overwrites what it extracts.
                        var destDir = Path.Combine(DownloadsDir, def.Id + "-extract");
                        try { if (Directory.Exists(destDir)) Directory.Delete(destDir, true); } catch { }
                        Directory.CreateDirectory(destDir);
                        // PowerShell single-quoted strings escape a quote by doubling it, so a
                        // path like C:\it's\a.zip becomes 'C:\it''s\a.zip' inside the script.
                        var zipPath = file.Replace("'", "''");
                        var destPath = destDir.Replace("'", "''");
                        // Setting ErrorActionPreference to Stop makes a failed Expand-Archive end
                        // the script at that point, before 'OK' is written.
                        var script = "$ErrorActionPreference = 'Stop'\r\nExpand-Archive -LiteralPath '" + zipPath + "' -DestinationPath '" + destPath + "' -Force\r\nWrite-Output 'OK'\r\n";
                        var result = await PowerShellRunner.RunScriptAsync(script, 300000).ConfigureAwait(false);
                        if (!result.Ok)
                        {
                            PowerShellRunner.OpenPath(Path.GetDirectoryName(file));
                            return "No se pudo descomprimir el paquete. Se abrió la carpeta con el archivo descargado: " + Path.GetDirectoryName(file);
                        }
                        // All .exe files in every subfolder of the extracted tree are candidates.
                        var exes = Directory.GetFiles(destDir, "*.exe", SearchOption.AllDirectories);
                        string chosen = null;
                        if (!string.IsNullOrEmpty(def.ZipInstallerPattern))
                        {
                            // IsMatch is unanchored and is tested against the file name only, so
                            // the pattern can match anywhere in the name. The first match in
                            // GetFiles order wins.
                            var rx = new Regex(def.ZipInstallerPattern, RegexOptions.IgnoreCase);
                            chosen = exes.FirstOrDefault(f => rx.IsMatch(Path.GetFileName(f)));
                        }
                        // Fallback when nothing matches: the largest executable. Given 1 MB and 40
                        // MB files, the 40 MB one is chosen.
                        if (chosen == null) chosen = exes.OrderByDescending(f => new FileInfo(f).Length).FirstOrDefault();
                        if (chosen != null)
                        {
                            // Started without arguments, so the user completes the installer's own
                            // steps.
                            PowerShellRunner.RunAndForget(chosen, null);
                            return "Se descargó y descomprimió " + def.Name + ". Se abrió el instalador: completá los pasos.";
                        }
                        // The archive had no executables, so the extracted folder is shown
                        // instead.
                        PowerShellRunner.OpenPath(destDir);
                        return "Se descargó y descomprimió " + def.Name + " en " + destDir + ".";

                    default:
                        // Covers every Kind other than Msi and Zip. Empty SilentArgs gives no
                        // arguments, which means an interactive installer.
                        var args = ParseArgs(def.SilentArgs);
                        PowerShellRunner.RunAndForget(file, args);
                        Log.Info("Instalador iniciado: " + file + " " + def.SilentArgs);
                        return args.Count > 0
                            ? "Instalación de " + def.Name + " iniciada sin ventanas (" + def.SilentArgs + ")."
                            : "Se abrió el instalador de " + def.Name + ": completá los pasos en pantalla.";
                }
            }
            catch (Exception ex)
            {
                Log.Error("Ejecutando instalador de " + def.Id, ex);
                return "Se descargó el instalador, pero no se pudo ejecutar: " + ex.Message + ". Está en " + Path.GetDirectoryName(file) + ".";
            }
        }

        /// <summary>
        /// Splits on spaces only, with no quote handling. "/L=1034 /S" becomes ["/L=1034", "/S"],
        /// and a blank string gives an empty list.
        /// </summary>
        private static List<string> ParseArgs(string args)
        {
            var list = new List<string>();
            if (string.IsNullOrWhiteSpace(args)) return list;
            var parts = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts) list.Add(p);
            return list;
        }

        /// <summary>
        /// The name is picked in this priority: the catalog's DownloadFileName, then the last
        /// segment of the URL path, then Id plus ".exe". A path ending in "/setup-2.1.exe" gives
        /// "setup-2.1.exe". A path ending in "/" gives an empty segment, so it falls through to
        /// Id.exe. An invalid URL is caught and also falls through.
        /// </summary>
        private static string BuildFileName(ProgramDef def, string url)
        {
            if (!string.IsNullOrEmpty(def.DownloadFileName)) return Storage.SafeFileName(def.DownloadFileName);
            try
            {
                var uri = new Uri(url);
                var name = Path.GetFileName(uri.AbsolutePath);
                if (!string.IsNullOrEmpty(name)) return Storage.SafeFileName(name);
            }
            catch { }
            return Storage.SafeFileName(def.Id + ".exe");
        }

        /// <summary>
        /// Fixed URLs win and skip every remote lookup, in order DownloadUrl then DownloadUrls. The
        /// GitHub and page lookups each add at most one URL. A failed GitHub lookup falls through
        /// to page scraping, and the list may come back empty.
        /// </summary>
        private static async Task<List<string>> ResolveCandidatesAsync(ProgramDef def, CancellationToken ct)
        {
            var list = new List<string>();
            if (!string.IsNullOrWhiteSpace(def.DownloadUrl)) list.Add(def.DownloadUrl.Trim());
            foreach (var extra in def.DownloadUrls)
                if (!string.IsNullOrWhiteSpace(extra)) list.Add(extra.Trim());
            if (list.Count > 0) return list;

            if (!string.IsNullOrWhiteSpace(def.GitHubRepo))
            {
                var gh = await ResolveGitHubAssetAsync(def, ct).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(gh)) { list.Add(gh); return list; }
            }

            if (!string.IsNullOrWhiteSpace(def.LinkPattern) && !string.IsNullOrWhiteSpace(def.PageUrl))
            {
                var scraped = await ResolveFromPageAsync(def, ct).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(scraped)) list.Add(scraped);
            }
            return list;
        }

        private static async Task<string> ResolveGitHubAssetAsync(ProgramDef def, CancellationToken ct)
        {
            try
            {
                // Calls the GitHub REST endpoint for a repository's latest release. Surrounding
                // slashes are trimmed from the "owner/name" text.
                var api = "https://api.github.com/repos/" + def.GitHubRepo.Trim('/') + "/releases/latest";
                var json = await DownloadStringAsync(api, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(json)) return null;
                // The JSON is read as a loose dictionary. FindAssetUrl expects "assets" to be an
                // enumerable of dictionaries, and any other shape yields null.
                var doc = Storage.Deserialize<Dictionary<string, object>>(json);
                if (doc == null) return null;
                object assetsObj;
                if (!doc.TryGetValue("assets", out assetsObj)) return null;
                var best = FindAssetUrl(assetsObj, def.GitHubAssetSuffix);
                if (!string.IsNullOrEmpty(best)) return best;
            }
            catch (Exception ex)
            {
                // Errors from the request or from parsing are logged and turned into null, so the
                // caller can try page scraping.
                Log.Warn("GitHub release de " + def.Id + ": " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Returns the first asset that has a name and a download URL and whose name contains the
        /// suffix, ignoring case. With an empty suffix, the first such asset wins. The suffix
        /// "-x64-Setup.exe" matches "App-2.0-x64-Setup.exe".
        /// </summary>
        private static string FindAssetUrl(object assetsObj, string suffix)
        {
            // A string is rejected first because it is enumerable as characters and would
            // otherwise pass the check below.
            if (assetsObj == null || assetsObj is string) return null;
            var enumerable = assetsObj as System.Collections.IEnumerable;
            if (enumerable == null) return null;
            foreach (var item in enumerable)
            {
                var asset = item as Dictionary<string, object>;
                if (asset == null) continue;
                var name = asset.ContainsKey("name") ? Convert.ToString(asset["name"]) : "";
                if (string.IsNullOrEmpty(name) || !asset.ContainsKey("browser_download_url")) continue;
                if (!string.IsNullOrEmpty(suffix) && name.IndexOf(suffix, StringComparison.OrdinalIgnoreCase) < 0) continue;
                var url = Convert.ToString(asset["browser_download_url"]);
                if (!string.IsNullOrWhiteSpace(url)) return url;
            }
            return null;
        }

        private static async Task<string> ResolveFromPageAsync(ProgramDef def, CancellationToken ct)
        {
            try
            {
                var html = await DownloadStringAsync(def.PageUrl, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(html)) return null;
                // The whole match text is used as the link, not a capture group, so the pattern
                // must match exactly the URL.
                var matches = Regex.Matches(html, def.LinkPattern, RegexOptions.IgnoreCase);
                string preferredAbsolute = null, firstAbsolute = null, preferredRelative = null, firstRelative = null;
                foreach (Match m in matches)
                {
                    var raw = WebUtility.HtmlDecode(m.Value).Trim();
                    if (string.IsNullOrEmpty(raw)) continue;
                    var abs = MakeAbsolute(def.PageUrl, raw);
                    if (string.IsNullOrWhiteSpace(abs)) continue;
                    // A protocol-relative "//" link counts as absolute, even though MakeAbsolute
                    // adds the page's scheme to it.
                    var isAbsolute = raw.StartsWith("http", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("//", StringComparison.Ordinal);
                    // Links that mention a 64-bit marker anywhere in the resolved URL are
                    // preferred.
                    var preferred = abs.IndexOf("win64", StringComparison.OrdinalIgnoreCase) >= 0
                                    || abs.IndexOf("x64", StringComparison.OrdinalIgnoreCase) >= 0
                                    || abs.IndexOf("amd64", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Only the first link of each kind is kept. For "//h/a-win32.exe" followed by
                    // ".../a-win64.exe", the second fills preferredAbsolute and is returned.
                    if (isAbsolute && preferred && preferredAbsolute == null) preferredAbsolute = abs;
                    else if (isAbsolute && firstAbsolute == null) firstAbsolute = abs;
                    else if (!isAbsolute && preferred && preferredRelative == null) preferredRelative = abs;
                    else if (!isAbsolute && firstRelative == null) firstRelative = abs;
                }
                // Absolute beats relative even when the relative link is 64-bit: a plain absolute
                // link is returned before a relative "files/a-x64.exe".
                return preferredAbsolute ?? firstAbsolute ?? preferredRelative ?? firstRelative;
            }
            catch (Exception ex)
            {
                Log.Warn("Buscando link de descarga de " + def.Id + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Full http and https links are returned unchanged, and "//" links take the page's scheme.
        /// Any other link is resolved against the page, so "files/x.exe" on ".../dl/page.html"
        /// becomes ".../dl/files/x.exe". A bad URI gives null.
        /// </summary>
        private static string MakeAbsolute(string pageUrl, string link)
        {
            if (string.IsNullOrWhiteSpace(link)) return null;
            link = link.Trim();
            try
            {
                if (link.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || link.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    return link;
                var baseUri = new Uri(pageUrl);
                if (link.StartsWith("//", StringComparison.Ordinal)) return baseUri.Scheme + ":" + link;
                return new Uri(baseUri, link).ToString();
            }
            catch { return null; }
        }

        private static async Task<string> DownloadStringAsync(string url, CancellationToken ct)
        {
            using (var client = new WebClient())
            {
                // The GitHub API rejects requests that have no User-Agent header, and the same
                // headers are sent to product pages.
                client.Headers.Add("User-Agent", "DallaTo/1.0 (+Windows)");
                client.Headers.Add("Accept", "text/html,application/json,*/*");
                var task = client.DownloadStringTaskAsync(new Uri(url));
                // Races the request against a 45-second delay. If the delay finishes first, a
                // TimeoutException is thrown instead of returning a partial result.
                var done = await Task.WhenAny(task, Task.Delay(45000, ct)).ConfigureAwait(false);
                if (done != task) throw new TimeoutException("El servidor tardó demasiado en responder.");
                return await task.ConfigureAwait(false);
            }
        }

        private static async Task DownloadAsync(string url, string destination, IProgress<ProgramProgress> progress, CancellationToken ct)
        {
            // Any earlier file at this path is removed first, so the existence and size checks
            // below only see this attempt's output.
            try { if (File.Exists(destination)) File.Delete(destination); } catch { }
            using (var client = new WebClient())
            {
                client.Headers.Add("User-Agent", "DallaTo/1.0 (+Windows)");
                // Bridges WebClient's completion event to a Task. TrySet is used so a late or
                // repeated event cannot throw.
                var tcs = new TaskCompletionSource<bool>();
                long lastReport = 0;
                client.DownloadProgressChanged += (s, e) =>
                {
                    var now = Environment.TickCount;
                    // Progress is reported at most every 250 ms, except that 100% always gets
                    // through. TickCount is in milliseconds.
                    if (e.ProgressPercentage < 100 && now - lastReport < 250) return;
                    lastReport = now;
                    // When the server gives no total size, only the bytes received so far are
                    // shown.
                    var detail = e.TotalBytesToReceive > 0
                        ? Ui.FormatBytes(e.BytesReceived) + " de " + Ui.FormatBytes(e.TotalBytesToReceive)
                        : Ui.FormatBytes(e.BytesReceived);
                    Report(progress, "descargando", e.ProgressPercentage, "Descargando: " + detail);
                };
                client.DownloadFileCompleted += (s, e) =>
                {
                    if (e.Cancelled) tcs.TrySetCanceled();
                    else if (e.Error != null) tcs.TrySetException(e.Error);
                    else tcs.TrySetResult(true);
                };
                // Cancelling the token aborts the transfer, and the completion event then marks
                // the task cancelled. The registration is removed when this block exits.
                using (ct.Register(() => { try { client.CancelAsync(); } catch { } }))
                {
                    client.DownloadFileAsync(new Uri(url), destination);
                    // 600000 ms is the 10-minute limit named in the timeout message.
                    var done = await Task.WhenAny(tcs.Task, Task.Delay(600000, ct)).ConfigureAwait(false);
                    // Checked before the timeout branch so that cancellation surfaces as
                    // OperationCanceledException, not as a timeout.
                    ct.ThrowIfCancellationRequested();
                    if (done != tcs.Task)
                    {
                        try { client.CancelAsync(); } catch { }
                        throw new TimeoutException("La descarga tardó más de 10 minutos.");
                    }
                    // Rethrows the transfer error or cancellation that the completion event
                    // recorded.
                    await tcs.Task.ConfigureAwait(false);
                }
            }

            if (!File.Exists(destination)) throw new IOException("La descarga no generó ningún archivo.");
            long length = 0;
            try { length = new FileInfo(destination).Length; } catch { }
            // Anything under 1 KiB, including an unreadable length that stays 0, is treated as a
            // failed download, so the next candidate is tried.
            if (length < 1024) throw new IOException("El archivo descargado parece inválido (" + Ui.FormatBytes(length) + ").");
            Report(progress, "descargando", 100, "Descarga completa (" + Ui.FormatBytes(length) + ").");
        }

        private static void Report(IProgress<ProgramProgress> progress, string stage, double percent, string message)
        {
            // Progress is optional; every report is dropped when no receiver is given.
            if (progress == null) return;
            progress.Report(new ProgramProgress { Stage = stage, Percent = percent, Message = message });
        }

        /// <summary>
        /// Each entry's fields choose its path through InstallAsync. DownloadUrl or DownloadUrls
        /// are used directly, GitHubRepo with GitHubAssetSuffix uses the latest release,
        /// LinkPattern with PageUrl scrapes the page, and Kind Web only opens the page. DetectNames
        /// feeds Detect, and SilentArgs feeds the default launch.
        /// </summary>
        private static List<ProgramDef> Build()
        {
            return new List<ProgramDef>
            {
                new ProgramDef
                {
                    // This entry has no fixed URL, so its installer link comes from LinkPattern.
                    // Without SilentArgs it runs interactively.
                    Id = "cpu-z", Name = "CPU-Z", Category = "Diagnóstico", Icon = "cpu",
                    Description = "Información detallada de tu procesador, placa madre y memoria RAM, con datos de frecuencia en vivo.",
                    Note = "Instalador oficial de CPUID, sin publicidad.",
                    PageUrl = "https://www.cpuid.com/softwares/cpu-z.html",
                    LinkPattern = @"https://www\.cpuid\.com/downloads/cpu-z/cpu-z_[0-9.]+(?:-[a-z0-9]+)*-en\.exe",
                    DownloadFileName = "cpu-z-setup.exe", DetectNames = new List<string> { "CPU-Z" }
                },
                new ProgramDef
                {
                    Id = "hwinfo", Name = "HWiNFO", Category = "Diagnóstico", Icon = "activity",
                    Description = "Sensores, temperaturas, voltajes y frecuencias de todo el hardware. Ideal para controlar térmicas.",
                    Note = "El sitio oficial bloquea la descarga automática: se abre su página para elegir el instalador (Setup) o la versión portable.",
                    PageUrl = "https://www.hwinfo.com/download/", Kind = ProgramInstallKind.Web,
                    DetectNames = new List<string> { "HWiNFO" }
                },
                new ProgramDef
                {
                    Id = "msi-afterburner", Name = "MSI Afterburner", Category = "Rendimiento", Icon = "gauge",
                    Description = "Monitoreo y overclock de la placa de video, con overlay de FPS, temperaturas y uso de CPU/GPU.",
                    Note = "Se descarga el paquete ZIP oficial de MSI y se ejecuta su instalador.",
                    PageUrl = "https://www.msi.com/Landing/afterburner/graphics-cards",
                    DownloadUrl = "https://download.msi.com/uti_exe/vga/MSIAfterburnerSetup.zip",
                    Kind = ProgramInstallKind.Zip, ZipInstallerPattern = "MSIAfterburner.*\\.exe",
                    DownloadFileName = "MSIAfterburnerSetup.zip", DetectNames = new List<string> { "MSI Afterburner" }
                },
                new ProgramDef
                {
                    Id = "obs", Name = "OBS Studio", Category = "Grabación", Icon = "video",
                    Description = "Grabación y transmisión en vivo con captura de pantalla, juego o cámara. El estándar para streaming.",
                    Note = "Se instala en modo silencioso; después abrí OBS para configurar escenas.",
                    PageUrl = "https://obsproject.com/download",
                    GitHubRepo = "obsproject/obs-studio", GitHubAssetSuffix = "Windows-x64-Installer.exe",
                    SilentArgs = "/S", DownloadFileName = "obs-studio-setup.exe", DetectNames = new List<string> { "OBS Studio" }
                },
                new ProgramDef
                {
                    Id = "discord", Name = "Discord", Category = "Comunicación", Icon = "audio-lines",
                    Description = "Chat de voz y texto para comunidades y equipos de juego. Se actualiza solo después de instalarse.",
                    PageUrl = "https://discord.com/download", DownloadUrl = "https://discord.com/api/download?platform=win",
                    DownloadFileName = "DiscordSetup.exe", DetectNames = new List<string> { "Discord" }
                },
                new ProgramDef
                {
                    Id = "7zip", Name = "7-Zip", Category = "Utilidades", Icon = "archive",
                    Description = "Compresor de archivos libre que abre prácticamente cualquier formato (7z, zip, rar, tar, iso).",
                    Note = "Instalación silenciosa en la ruta por defecto.",
                    PageUrl = "https://www.7-zip.org/download.html",
                    LinkPattern = @"[^""'\s<>]*7z[0-9]+-x64\.exe",
                    SilentArgs = "/S", DownloadFileName = "7zip-setup.exe", DetectNames = new List<string> { "7-Zip" }
                },
                new ProgramDef
                {
                    Id = "vlc", Name = "VLC media player", Category = "Multimedia", Icon = "play",
                    Description = "Reproductor que abre casi cualquier video o audio, sin códecs extra. También reproduce DVDs y streams.",
                    Note = "Instalación silenciosa en español.",
                    PageUrl = "https://www.videolan.org/vlc/download-windows.html",
                    LinkPattern = @"(?:https?:)?//[^""'\s<>]+vlc-[0-9.]+-win(?:64|32)\.exe",
                    SilentArgs = "/L=1034 /S", DownloadFileName = "vlc-setup.exe", DetectNames = new List<string> { "VLC media player" }
                },
                new ProgramDef
                {
                    Id = "steam", Name = "Steam", Category = "Juegos", Icon = "gamepad-2",
                    Description = "La tienda y biblioteca de juegos para PC más grande. El instalador se actualiza solo al abrirse.",
                    Note = "Dejá que el instalador termine; Steam se actualiza la primera vez que lo abrís.",
                    PageUrl = "https://store.steampowered.com/about/",
                    DownloadUrl = "https://cdn.akamai.steamstatic.com/client/installer/SteamSetup.exe",
                    DownloadFileName = "SteamSetup.exe", DetectNames = new List<string> { "Steam" }
                },
                new ProgramDef
                {
                    Id = "spotify", Name = "Spotify", Category = "Multimedia", Icon = "volume-2",
                    Description = "Música y podcasts en streaming, con control desde el celular y listas compartidas.",
                    PageUrl = "https://www.spotify.com/download/windows/",
                    DownloadUrl = "https://download.scdn.co/SpotifySetup.exe",
                    DownloadFileName = "SpotifySetup.exe", DetectNames = new List<string> { "Spotify" }
                },
                new ProgramDef
                {
                    Id = "epic-games", Name = "Epic Games Launcher", Category = "Juegos", Icon = "package",
                    Description = "Launcher de Epic Games: juegos gratis semanales, Fortnite, Rocket League y más.",
                    Note = "Se instala en modo desatendido con Windows Installer.",
                    PageUrl = "https://store.epicgames.com/download",
                    DownloadUrl = "https://launcher-public-service-prod06.ol.epicgames.com/launcher/api/installer/download/EpicGamesLauncherInstaller.msi",
                    Kind = ProgramInstallKind.Msi, DownloadFileName = "EpicGamesLauncherInstaller.msi",
                    DetectNames = new List<string> { "Epic Games Launcher", "Epic Games" }
                },
                new ProgramDef
                {
                    Id = "process-lasso", Name = "Process Lasso", Category = "Rendimiento", Icon = "sliders-horizontal",
                    Description = "Prioriza procesos y evita que los juegos pierdan CPU por picos de otros programas (ProBalance).",
                    Note = "La página oficial ofrece instalador y versión portable; elegí la edición que quieras.",
                    PageUrl = "https://bitsum.com/download-process-lasso/", Kind = ProgramInstallKind.Web,
                    DetectNames = new List<string> { "Process Lasso" }
                },
                new ProgramDef
                {
                    Id = "timer-resolution", Name = "Timer Resolution", Category = "Rendimiento", Icon = "timer",
                    Description = "Baja la resolución del timer de Windows a 0.5 ms para reducir input lag en juegos.",
                    Note = "Herramienta portable del autor original: se abre su sitio oficial para descargarla.",
                    PageUrl = "https://www.timer-tool-author.example/timer-resolution/", Kind = ProgramInstallKind.Web,
                    DetectNames = new List<string> { "Timer Resolution" }
                }
            };
        }

        /// <summary>
        /// Built once during static initialization and shared by every caller, who all see the same
        /// list and the same ProgramDef instances.
        /// </summary>
        public static readonly List<ProgramDef> Programs = Build();
    }
}
