/*
 * Applies and reverts catalog tweaks. ApplyAsync first snapshots the registry values a tweak
 * touches and saves that backup through AppState. It then runs the optional apply script and each
 * declared operation in order, stops at the first failure, and records the tweak as applied with
 * the backup id. RevertAsync runs the revert script and operations while only logging their
 * failures, restores the saved values and marks the tweak reverted. ExecuteOpAsync turns an
 * operation's type string into registry, process, power or monitor calls. RestorePointService
 * creates and queries restore points through PowerShell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DallaTo.Core
{
    /// <summary>
    /// Motor de tweaks: aplica con backup previo y revierte ejecutando las operaciones inversas declaradas
    /// en el catálogo + restaurando los valores respaldados.
    /// </summary>
    public static class TweakEngine
    {
        /// <summary>
        /// Exposed for callers to lock on; no method in this class takes it, so ApplyAsync and
        /// RevertAsync do not serialise concurrent runs themselves.
        /// </summary>
        public static readonly object RunGate = new object();

        /// <summary>
        /// Raised after a successful apply (true) or revert (false); subscriber exceptions are
        /// swallowed so a UI handler cannot turn a completed change into a failure result.
        /// </summary>
        public static event Action<TweakDef, bool> TweakChanged;
        /// <summary>
        /// Status lines delivered through Report, which swallows handler exceptions.
        /// </summary>
        public static event Action<string> Progress;
        /// <summary>
        /// Raised by the "navigate" operation with its Url, only when there is a subscriber and the
        /// Url is non-empty.
        /// </summary>
        public static event Action<string> NavigateRequested;

        private static void Report(string message)
        {
            // Copying the delegate to a local keeps the null check and the call on the same
            // instance even if a subscriber detaches in between.
            var handler = Progress;
            if (handler != null)
            {
                try { handler(message); } catch { }
            }
        }

        /// <summary>
        /// Any value other than "riesgoso" or "moderado", including null, maps to the safe label.
        /// </summary>
        public static string RiskLabel(string risk)
        {
            switch (risk)
            {
                case "riesgoso": return "Riesgoso";
                case "moderado": return "Precaucion";
                default: return "Seguro";
            }
        }

        /// <summary>
        /// The backup is built and saved before any script or operation runs, so values are
        /// captured in their pre-change state. Never throws: cancellation returns "Cancelado." and
        /// other exceptions are logged and returned with their message.
        /// </summary>
        public static async Task<TweakResult> ApplyAsync(TweakDef tweak, CancellationToken ct = default(CancellationToken))
        {
            if (tweak == null) return TweakResult.Fail("Tweak invalido.");
            try
            {
                Report("Aplicando: " + tweak.Name);
                var backup = BuildBackup(tweak);
                // The backup is saved only when it holds registry values or resource files;
                // backup.Id is still passed to MarkApplied below even when nothing was saved here.
                if (backup.Values.Count > 0 || backup.ResourceFiles.Count > 0)
                {
                    AppState.Instance.SaveBackup(backup);
                }

                if (!string.IsNullOrEmpty(tweak.ApplyScript))
                {
                    // The apply script runs before the declared operations with a 240000 ms
                    // timeout; if it fails, no operation runs and the tweak is not marked applied.
                    var r = await PowerShellRunner.RunScriptAsync(tweak.ApplyScript, 240000, ct).ConfigureAwait(false);
                    if (!r.Ok) return TweakResult.Fail("El script fallo.", r.Output);
                }

                // A null Apply list counts as empty. The first non-Ok result stops the loop and is
                // returned, so earlier operations stay in effect and the tweak is not marked
                // applied.
                foreach (var op in tweak.Apply ?? new List<TweakOp>())
                {
                    ct.ThrowIfCancellationRequested();
                    var opResult = await ExecuteOpAsync(op, ct).ConfigureAwait(false);
                    if (opResult != null && !opResult.Ok) return opResult;
                }

                // Reached only when the script and every operation succeeded; the record links the
                // tweak to backup.Id, which RevertAsync later uses to find the values to restore.
                AppState.Instance.MarkApplied(tweak, backup.Id);
                Log.Info("Tweak aplicado: " + tweak.Name + " (" + tweak.Id + ")");
                var handler = TweakChanged;
                if (handler != null)
                {
                    try { handler(tweak, true); } catch { }
                }
                Report("Listo: " + tweak.Name);
                return TweakResult.Success(tweak.ActionOnly ? "Accion completada." : "Tweak activado.", backup.Id);
            }
            catch (OperationCanceledException)
            {
                return TweakResult.Fail("Cancelado.");
            }
            catch (Exception ex)
            {
                Log.Error("Aplicando " + tweak.Id, ex);
                return TweakResult.Fail("Error al aplicar.", ex.Message);
            }
        }

        /// <summary>
        /// Unlike ApplyAsync, a failing revert script or operation is only logged. The remaining
        /// operations still run, the backup is still restored and the tweak is still marked
        /// reverted.
        /// </summary>
        public static async Task<TweakResult> RevertAsync(TweakDef tweak, CancellationToken ct = default(CancellationToken))
        {
            if (tweak == null) return TweakResult.Fail("Tweak invalido.");
            try
            {
                Report("Revirtiendo: " + tweak.Name);
                if (!string.IsNullOrEmpty(tweak.RevertScript))
                {
                    var r = await PowerShellRunner.RunScriptAsync(tweak.RevertScript, 240000, ct).ConfigureAwait(false);
                    if (!r.Ok) Log.Warn("Revert script con errores: " + r.Output);
                }
                foreach (var op in tweak.Revert ?? new List<TweakOp>())
                {
                    ct.ThrowIfCancellationRequested();
                    var opResult = await ExecuteOpAsync(op, ct).ConfigureAwait(false);
                    if (opResult != null && !opResult.Ok)
                    {
                        Log.Warn("Revert op con errores (" + tweak.Id + "): " + opResult.Message);
                    }
                }
                // With no applied record or no stored backup, only the revert script and
                // operations take effect.
                var record = AppState.Instance.GetApplied(tweak.Id);
                var backup = record != null ? AppState.Instance.LoadBackup(record.BackupId) : null;
                if (backup != null)
                {
                    // Values are restored last-captured first, the reverse of the order
                    // BuildBackup snapshotted them.
                    foreach (var bv in backup.Values.Reverse<BackupValue>())
                    {
                        RegistryUtil.Restore(bv);
                    }
                }
                AppState.Instance.MarkReverted(tweak.Id);
                Log.Info("Tweak revertido: " + tweak.Name + " (" + tweak.Id + ")");
                var handler = TweakChanged;
                if (handler != null)
                {
                    try { handler(tweak, false); } catch { }
                }
                Report("Revertido: " + tweak.Name);
                return TweakResult.Success("Tweak desactivado.");
            }
            catch (OperationCanceledException)
            {
                return TweakResult.Fail("Cancelado.");
            }
            catch (Exception ex)
            {
                Log.Error("Revirtiendo " + tweak.Id, ex);
                return TweakResult.Fail("Error al revertir.", ex.Message);
            }
        }

        /// <summary>Revierte TODOS los tweaks aplicados.</summary>
        public static async Task<int> RevertAllAsync(IProgress<string> progress = null, CancellationToken ct = default(CancellationToken))
        {
            int done = 0;
            // Copied with ToList so the loop walks a fixed list while RevertAsync updates
            // AppState.
            var applied = AppState.Instance.Applied.ToList();
            // Reversed, so applied entries A, B, C are reverted as C, B, A.
            foreach (var a in applied.Reverse<AppliedTweak>())
            {
                ct.ThrowIfCancellationRequested();
                var tweak = Catalog.Instance.Get(a.Id);
                // An applied id missing from the catalog cannot be reverted, so its record is only
                // cleared and it is not counted in done.
                if (tweak == null)
                {
                    AppState.Instance.MarkReverted(a.Id);
                    continue;
                }
                if (progress != null) progress.Report("Revirtiendo " + tweak.Name + "...");
                // The result is ignored, so done counts attempted reverts, including ones that
                // returned a failure.
                await RevertAsync(tweak, ct).ConfigureAwait(false);
                done++;
            }
            if (progress != null) progress.Report("Se revirtieron " + done + " tweaks.");
            return done;
        }

        /// <summary>Aplica varios tweaks en secuencia.</summary>
        public static async Task ApplyManyAsync(IEnumerable<TweakDef> tweaks, IProgress<string> progress = null, CancellationToken ct = default(CancellationToken))
        {
            // Already-applied tweaks are skipped and a failure is reported without stopping the
            // loop. Cancellation between tweaks throws out of this method instead of becoming a
            // result.
            foreach (var t in tweaks)
            {
                ct.ThrowIfCancellationRequested();
                if (AppState.Instance.IsApplied(t.Id)) continue;
                if (progress != null) progress.Report("Aplicando " + t.Name + "...");
                var r = await ApplyAsync(t, ct).ConfigureAwait(false);
                if (!r.Ok && progress != null) progress.Report("Fallo " + t.Name + ": " + r.Message);
            }
        }

        /// <summary>
        /// Snapshots each registry value named by an Apply operation or a Backups entry once,
        /// before anything is changed.
        /// </summary>
        private static BackupRecord BuildBackup(TweakDef tweak)
        {
            var backup = new BackupRecord
            {
                TweakId = tweak.Id,
                TweakName = tweak.Name,
                CreatedAt = DateTime.Now.ToString("o")
            };
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var ops = new List<TweakOp>();
            if (tweak.Apply != null) ops.AddRange(tweak.Apply);
            if (tweak.Backups != null) ops.AddRange(tweak.Backups);
            foreach (var op in ops)
            {
                // Only regSet, regDel and backup operations that have both Path and Name qualify;
                // a regDel flagged NoBackup is left out.
                if (op == null || string.IsNullOrEmpty(op.Path) || string.IsNullOrEmpty(op.Name)) continue;
                if (op.T != "regSet" && op.T != "regDel" && op.T != "backup") continue;
                if (op.T == "regDel" && op.NoBackup) continue;
                string key = op.Path + "\u0001" + op.Name;
                if (!seen.Add(key)) continue;
                backup.Values.Add(RegistryUtil.Snapshot(op.Path, op.Name));
            }
            return backup;
        }

        /// <summary>
        /// Dispatches on the lower-cased operation type. A null operation, "note" and any unknown
        /// type (which is logged) all count as success. Process-based cases use a 240000 ms timeout
        /// unless TimeoutMs is set.
        /// </summary>
        private static async Task<TweakResult> ExecuteOpAsync(TweakOp op, CancellationToken ct)
        {
            if (op == null) return TweakResult.Success();
            string t = (op.T ?? "").ToLowerInvariant();
            switch (t)
            {
                case "regset":
                    return RegistryUtil.SetValue(op.Path, op.Name, op.Kind, op.Value)
                        ? TweakResult.Success()
                        : TweakResult.Fail("No se pudo escribir en el registro: " + op.Path + "\\" + op.Name);
                // The deletion outcome is not checked; this case always reports success.
                case "regdel":
                    RegistryUtil.DeleteValue(op.Path, op.Name);
                    return TweakResult.Success();
                case "script":
                case "ps":
                {
                    // When Script is null the text falls back to Cmd, then to an empty string.
                    var r = await PowerShellRunner.RunScriptAsync(op.Script ?? op.Cmd ?? "", op.TimeoutMs ?? 240000, ct).ConfigureAwait(false);
                    return r.Ok ? TweakResult.Success() : TweakResult.Fail("Fallo un script del tweak.", r.Output);
                }
                case "cmd":
                {
                    var r = await PowerShellRunner.RunCommandAsync(op.File, op.Args, op.TimeoutMs ?? 240000, ct).ConfigureAwait(false);
                    return r.Ok ? TweakResult.Success() : TweakResult.Fail("Fallo el comando " + op.File + ".", r.Output);
                }
                case "raw":
                {
                    var r = await PowerShellRunner.RunRawAsync(op.Cmd ?? "", op.TimeoutMs ?? 240000, ct).ConfigureAwait(false);
                    return r.Ok ? TweakResult.Success() : TweakResult.Fail("Fallo el comando.", r.Output);
                }
                case "openurl":
                    PowerShellRunner.OpenUrl(op.Url);
                    return TweakResult.Success();
                case "openapp":
                    PowerShellRunner.RunAndForget(op.Exe, op.Args);
                    return TweakResult.Success();
                case "openpath":
                    PowerShellRunner.OpenPath(op.Path);
                    return TweakResult.Success();
                case "audiorefresh":
                    await PowerShellRunner.RefreshAudioEndpointAsync().ConfigureAwait(false);
                    return TweakResult.Success();
                case "regimport":
                {
                    // The resource name gets the prefix "Resources.regs." and its slashes become
                    // dots: "gaming/net.reg" looks up "Resources.regs.gaming.net.reg". A null path
                    // means the resource was not found.
                    var tmp = Storage.ExtractEmbeddedToTemp("Resources.regs." + (op.Resource ?? "").Replace('/', '.'), op.Resource);
                    if (tmp == null) return TweakResult.Fail("No se encontro el archivo .reg embebido: " + op.Resource);
                    var r = await PowerShellRunner.RunCommandAsync("reg.exe", new List<string> { "import", tmp }, 120000, ct).ConfigureAwait(false);
                    return r.Ok ? TweakResult.Success() : TweakResult.Fail("Fallo la importacion del .reg.", r.Output);
                }
                case "powimport":
                    return await PowerPlanService.ImportAndActivateAsync(op.Resource, op.Kind, default(CancellationToken)).ConfigureAwait(false);
                case "powersetting":
                    {
                        // Sets the plugged-in (AC) value of setting op.Name in subgroup op.Path on
                        // the current scheme, then reactivates the scheme. Only the first
                        // command's outcome decides the result.
                        var r = await PowerShellRunner.RunCommandAsync("powercfg.exe", new List<string> { "/setacvalueindex", "SCHEME_CURRENT", op.Path, op.Name, op.Value }, 60000, ct).ConfigureAwait(false);
                        await PowerShellRunner.RunCommandAsync("powercfg.exe", new List<string> { "/setactive", "SCHEME_CURRENT" }, 60000, ct).ConfigureAwait(false);
                        return r.Ok ? TweakResult.Success() : TweakResult.Fail("Fallo el ajuste de energia.", r.Output);
                    }
                case "navigate":
                {
                    var nav = NavigateRequested;
                    if (nav != null && !string.IsNullOrEmpty(op.Url)) nav(op.Url);
                    return TweakResult.Success();
                }
                case "purge":
                    return LiveMonitor.PurgeStandbyList() ? TweakResult.Success("Lista de espera liberada.") : TweakResult.Fail("No se pudo liberar la lista de espera.");
                case "timer":
                {
                    double ms = 0;
                    // The value is in milliseconds and a comma decimal is accepted, so "0,5"
                    // becomes 0.5; an unparseable value leaves ms at 0.
                    double.TryParse((op.Value ?? "0").Replace(",", "."), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ms);
                    // Zero, negative or unparseable values release the timer request instead of
                    // setting one.
                    if (ms <= 0)
                    {
                        LiveMonitor.ReleaseTimerResolution();
                        return TweakResult.Success("Timer restablecido.");
                    }
                    // Milliseconds are scaled by 1000 and rounded, so 0.5 passes 500.
                    return LiveMonitor.SetTimerResolution((uint)Math.Round(ms * 1000)) ? TweakResult.Success("Timer de " + ms + " ms activo.") : TweakResult.Fail("No se pudo cambiar el timer.");
                }
                case "note":
                    return TweakResult.Success();
                default:
                    Log.Warn("Operacion de tweak desconocida: " + op.T);
                    return TweakResult.Success();
            }
        }
    }

    public static class RestorePointService
    {
        /// <summary>
        /// Returns the PowerShell result; a null or blank description falls back to the default
        /// label.
        /// </summary>
        public static async Task<ProcessResult> CreateAsync(string description, CancellationToken ct = default(CancellationToken))
        {
            // Crea el punto usando Checkpoint-Computer (nativo de Windows).
            string desc = string.IsNullOrWhiteSpace(description) ? "DallaTo" : description;
            // Doubling single quotes escapes them inside the single-quoted PowerShell literal, so
            // "it's" becomes "it''s".
            desc = desc.Replace("'", "''");
            // Setting the creation frequency to 0 lets a restore point be made even when another
            // was created shortly before. Errors from Checkpoint-Computer are written to the
            // output instead of thrown, so an "ERROR:" line turns Ok off below.
            var r = await PowerShellRunner.RunScriptAsync(
                "$ErrorActionPreference='Stop';" +
                "$freq='HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SystemRestore';" +
                "if (-not (Test-Path $freq)) { New-Item -Path $freq -Force | Out-Null };" +
                "Set-ItemProperty -Path $freq -Name 'SystemRestorePointCreationFrequency' -Type DWord -Value 0 -Force;" +
                "try { Checkpoint-Computer -Description '" + desc + "' -RestorePointType MODIFY_SETTINGS -ErrorAction Stop; 'OK' } catch { 'ERROR: ' + $_.Exception.Message }",
                300000, ct).ConfigureAwait(false);
            if (r.Ok && r.Output.Contains("ERROR: ")) r.ExitCode = 1;
            Log.Info("Punto de restauracion: " + r.Output);
            return r;
        }

        /// <summary>
        /// Runs with a 120000 ms timeout and no cancellation token.
        /// </summary>
        public static async Task<bool> IsEnabledAsync()
        {
            var r = await PowerShellRunner.RunScriptAsync(
                "$p='HKLM:\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\SystemRestore';$v=(Get-ItemProperty -Path $p -Name RPSessionInterval -ErrorAction SilentlyContinue);if ($env:SystemDrive) { $s=(Get-CimInstance -Namespace root/default -ClassName SystemRestore -ErrorAction SilentlyContinue); if ($s) {'ON'} else {'OFF'} } else {'OFF'}",
                120000).ConfigureAwait(false);
            // Any output containing "ON" counts as enabled; the script prints "ON" only when a
            // SystemRestore CIM instance is found in root/default.
            return r.Output.Contains("ON");
        }
    }
}
