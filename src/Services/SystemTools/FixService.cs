/*
 * Runs a fixed catalogue of PowerShell repair scripts and turns each run into a FixRunResult that
 * carries a message for the user. Build creates the catalogue once into the static Fixes list, and
 * All, Count and Get expose that list. RunAsync puts the shared Prelude in front of the chosen
 * script, passes the combined text and the entry's timeout to PowerShellRunner, and sorts the
 * outcome into timed out, failed or succeeded. Scripts report back through two Prelude helpers.
 * Listo writes a line prefixed with "@@", which ExtractSummary and CleanOutput recognise. Falla
 * writes its message to the error stream and exits with code 1, and LastError reads that message
 * first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DallaTo.Core;

namespace DallaTo.Services.SystemTools
{
    /// <summary>Servicio que ejecuta los arreglos guiados.</summary>
    public static class FixService
    {
        /// <summary>Preludio de PowerShell común a todos los arreglos.</summary>
        private const string Prelude = @"
$ErrorActionPreference = 'Continue'
$ProgressPreference = 'SilentlyContinue'
function Falla([string]$m) { [Console]::Error.WriteLine($m); exit 1 }
function Listo([string]$m) { Write-Output ('@@' + $m) }
function Reiniciar-Servicio([string]$nombre, [string]$inicio = 'Manual') {
  $s = Get-Service -Name $nombre -ErrorAction SilentlyContinue
  if (-not $s) { return $false }
  if ($s.StartType -eq 'Disabled') { Set-Service -Name $nombre -StartupType $inicio -ErrorAction SilentlyContinue }
  if ($s.Status -eq 'Running') { Restart-Service -Name $nombre -Force -ErrorAction SilentlyContinue 3>$null }
  else { Start-Service -Name $nombre -ErrorAction SilentlyContinue 3>$null }
  return ((Get-Service -Name $nombre -ErrorAction SilentlyContinue).Status -eq 'Running')
}
function Volver-Explorer {
  for ($i = 0; $i -lt 16; $i++) {
    Start-Sleep -Milliseconds 250
    if (Get-Process explorer -ErrorAction SilentlyContinue) { return }
  }
  $t = 'ObrorenExplorer' + (Get-Random)
  schtasks /Create /TN $t /TR 'explorer.exe' /SC ONCE /ST 00:00 /RL LIMITED /RU $env:USERNAME /IT /F *>$null
  schtasks /Run /TN $t *>$null
  Start-Sleep -Seconds 2
  schtasks /Delete /TN $t /F *>$null
  if (-not (Get-Process explorer -ErrorAction SilentlyContinue)) { Start-Process explorer.exe }
}
function Reregistrar-App([string]$nombre) {
  $p = Get-AppxPackage -AllUsers -Name $nombre -ErrorAction SilentlyContinue | Select-Object -First 1
  if (-not $p) { return $false }
  Add-AppxPackage -DisableDevelopmentMode -Register (Join-Path $p.InstallLocation 'AppXManifest.xml') -ErrorAction SilentlyContinue | Out-Null
  return $true
}
";

        /// <summary>Lista de arreglos disponibles.</summary>
        private static readonly List<FixDef> Fixes = Build();

        /// <summary>Todos los arreglos disponibles.</summary>
        public static List<FixDef> All { get { return Fixes; } }

        /// <summary>Cantidad de arreglos disponibles.</summary>
        public static int Count { get { return Fixes.Count; } }

        /// <summary>Busca un arreglo por su identificador.</summary>
        public static FixDef Get(string id)
        {
            // Compares with ordinal, case-insensitive rules, so "FIX-AUDIO" finds the "fix-audio"
            // entry. Returns the first match, or null when nothing matches. Every entry built
            // below sets an Id, so a null id matches nothing.
            return Fixes.FirstOrDefault(f => string.Equals(f.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Ejecuta un arreglo y devuelve el resultado con un mensaje para la usuaria.</summary>
        public static async Task<FixRunResult> RunAsync(FixDef fix, CancellationToken ct = default)
        {
            // A null fix is rejected before the stopwatch and the try block run. No log line is
            // written, and the result uses Fail's message-only form with no output or elapsed
            // time.
            if (fix == null)
            {
                // Message shown to the user for a missing fix definition.
                return FixRunResult.Fail("Arreglo invalido.");
            }

            // Started before the try block so that every exit path, including both catch blocks,
            // can report how long the attempt took.
            var watch = Stopwatch.StartNew();
            // Everything from the log line through result building is wrapped, so an exception
            // from the runner or from parsing becomes a Fail result instead of escaping to the
            // page.
            try
            {
                // Logs both the id and the display name, so the later warning, success and error
                // lines can be matched to this start by the id.
                Log.Info("Arreglo iniciado: " + fix.Id + " (" + fix.Name + ")");
                // Prelude goes first, joined by CRLF, because the scripts call Falla, Listo,
                // Reiniciar-Servicio, Volver-Explorer and Reregistrar-App, which only the Prelude
                // defines. The Prelude also sets ErrorActionPreference to Continue, so a failing
                // cmdlet does not stop the script. The entry's TimeoutMs and the caller's token go
                // to the runner unchanged. ConfigureAwait(false) lets the rest of the method run
                // off the caller's context, which is fine because the code after the await only
                // builds strings and results.
                var result = await PowerShellRunner.RunScriptAsync(Prelude + "\r\n" + fix.Script, fix.TimeoutMs, ct).ConfigureAwait(false);
                // Stopped right after the script returns, so the elapsed time covers the script
                // run and not the parsing and logging that follow.
                watch.Stop();
                // ElapsedMilliseconds is a long. The unchecked cast narrows it to int without an
                // overflow exception and would wrap only past 2,147,483,647 ms, which is about
                // 24.8 days. The largest TimeoutMs in the catalogue, 4,500,000 ms, is far below
                // that.
                var elapsed = unchecked((int)watch.ElapsedMilliseconds);

                // The timeout check comes before the Ok check, so a run stopped by its timeout
                // always gets the timeout message, whatever Ok says. No summary is taken from a
                // timed-out run, but its cleaned output is still passed on so the user can see how
                // far it got.
                if (result.TimedOut)
                {
                    // The warning uses only the id, with no output, because the partial output
                    // already travels in the result.
                    Log.Warn("Arreglo agotó el tiempo: " + fix.Id);
                    // The result carries the fixed message, whatever output the script produced
                    // before it was stopped, and the elapsed time.
                    return FixRunResult.Fail(
                        "El arreglo tardó más de lo esperado y se canceló. Puede haber quedado a medias: revisá el resultado y volvé a intentar.",
                        CleanOutput(result.Output), elapsed);
                }

                // The summary is read here but used only on the success path. On failure the
                // reason comes from LastError, so a Listo line printed before a Falla never
                // becomes the failure text.
                var summary = ExtractSummary(result.Output);
                // A script that calls Falla ends with exit code 1 after writing to the error
                // stream. This branch depends on the runner reporting such a run as not Ok.
                if (!result.Ok)
                {
                    // Picks the most specific reason available: the last stderr line, then the
                    // last non-marker stdout line, then a generic message with the exit code.
                    var reason = LastError(result);
                    // The log line pairs the id with the same reason text shown to the user,
                    // separated by " :: ".
                    Log.Warn("Arreglo falló: " + fix.Id + " :: " + reason);
                    // The cleaned output goes along with the reason, so the user sees the steps
                    // the script printed before it failed.
                    return FixRunResult.Fail(reason, CleanOutput(result.Output), elapsed);
                }

                // Covers a successful run that never called Listo, and also Listo with empty text.
                // For example, a bare "@@" line becomes "" after Substring(2).Trim(), which counts
                // as whitespace here, so the default text is used.
                if (string.IsNullOrWhiteSpace(summary))
                {
                    // Default success text for scripts that end without a Listo message.
                    summary = "Listo. El arreglo se aplicó correctamente.";
                }

                // The success log records the same summary the user will see.
                Log.Info("Arreglo OK: " + fix.Id + " :: " + summary);
                // On success the result has the summary as its message, plus the cleaned output
                // with the "@@" markers turned into bullets, plus the elapsed time.
                return FixRunResult.Success(summary, CleanOutput(result.Output), elapsed);
            }
            catch (OperationCanceledException)
            {
                // Cancellation through the token lands here, and so does TaskCanceledException,
                // which derives from OperationCanceledException. This block must stay above the
                // general catch. Otherwise a user's cancel would be logged as an error and
                // reported as an unexpected failure.
                watch.Stop();
                // No output is available here because the runner never returned a result, so
                // details are null and only the elapsed time is kept.
                return FixRunResult.Fail("Cancelado.", null, unchecked((int)watch.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                // Any other exception, whether from the runner or from the result handling above,
                // stops the stopwatch before anything else so the reported time stays accurate.
                watch.Stop();
                // The full exception goes to the log, while the user only gets the generic text
                // below.
                Log.Error("Ejecutando arreglo " + fix.Id, ex);
                // ex.Message becomes the details text, so the user can see the underlying cause
                // next to the generic message.
                return FixRunResult.Fail("Error inesperado al ejecutar el arreglo.", ex.Message, unchecked((int)watch.ElapsedMilliseconds));
            }
        }

        /// <summary>Extrae la última línea marcada con «@@» del output (mensaje de éxito).</summary>
        private static string ExtractSummary(string output)
        {
            // Null, empty or whitespace-only output yields null, and RunAsync then falls back to
            // its default success text.
            if (string.IsNullOrWhiteSpace(output))
            {
                // Null, not "", so the caller's IsNullOrWhiteSpace check treats a missing summary
                // the same way whatever the cause.
                return null;
            }

            // Stays null when no line carries the marker.
            string summary = null;
            // Splitting on both CR and LF, with RemoveEmptyEntries dropping the empty piece
            // between them, handles CRLF and LF-only line endings alike.
            var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Every marker line overwrites the previous one, so the last one wins. For example,
            // "@@Paso 1\r\nlog\r\n@@Final" gives "Final".
            foreach (var rawLine in lines)
            {
                // Trimming first means a marker preceded by spaces or tabs is still recognised.
                var line = rawLine.Trim();
                // An ordinal comparison matches the two literal characters exactly, independent of
                // the current culture.
                if (line.StartsWith("@@", StringComparison.Ordinal))
                {
                    // Drops the two-character marker and trims again, so "@@  Listo  " becomes
                    // "Listo".
                    summary = line.Substring(2).Trim();
                }
            }

            // The last marker line seen, or null when there was none.
            return summary;
        }

        /// <summary>Extrae el último mensaje de error del resultado del script.</summary>
        private static string LastError(ProcessResult result)
        {
            // The error stream is read first because Falla writes its message there just before
            // exiting. The ?? "" lets a null StdErr fall through to the stdout search instead of
            // throwing.
            var stderrLines = (result.StdErr ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // The search walks backwards because the last line is the one nearest the point where
            // the script stopped. For example, with StdErr "aviso\r\nEl servicio no arranco.\r\n",
            // the result is "El servicio no arranco.".
            for (var i = stderrLines.Length - 1; i >= 0; i--)
            {
                // RemoveEmptyEntries only drops zero-length pieces, so a line of spaces survives
                // the split. Trimming here reduces such a line to length zero.
                var line = stderrLines[i].Trim();
                // The length check after trimming skips those whitespace-only lines, so the loop
                // keeps looking for real text.
                if (line.Length > 0)
                {
                    // Returns the trimmed line, without the surrounding whitespace.
                    return line;
                }
            }

            // Used only when stderr had no text, for example when the script failed without
            // calling Falla.
            var stdoutLines = (result.StdOut ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            // Scanned backwards for the same reason as stderr: the last printed line is closest to
            // the failure.
            for (var i = stdoutLines.Length - 1; i >= 0; i--)
            {
                // Trimmed for the same reason as the stderr lines, and also so the marker test
                // below sees "@@" even after indentation.
                var line = stdoutLines[i].Trim();
                // Marker lines are skipped so that a Listo success message printed before the
                // failure is never shown as the failure reason.
                if (line.Length > 0 && !line.StartsWith("@@", StringComparison.Ordinal))
                {
                    // The last plain stdout line serves as the reason.
                    return line;
                }
            }

            // Last resort when both streams are empty. It still tells the user the exit code, for
            // example "(código de salida 1)".
            return "El arreglo no pudo completarse (código de salida " + result.ExitCode + ").";
        }

        /// <summary>Acomoda el output para mostrarlo en la UI (sin marcas internas).</summary>
        private static string CleanOutput(string output)
        {
            // Null or empty input gives "" rather than null, so the page always receives a string.
            if (string.IsNullOrEmpty(output))
            {
                // An empty string, never null, for a run with no output.
                return "";
            }

            // The text is built line by line so that marker lines can be rewritten and the size
            // can be capped.
            var builder = new StringBuilder();
            // Splits only on CR, and the Trim below removes the LF each piece then starts with.
            // For example, "a\r\n@@Hecho\r\n" gives "a", "\n@@Hecho" and "\n", which trim to "a",
            // "@@Hecho" and "".
            var lines = output.Split(new[] { '\r' }, StringSplitOptions.RemoveEmptyEntries);
            // Each piece is trimmed, filtered, rewritten and appended in turn until the size cap
            // is reached.
            foreach (var rawLine in lines)
            {
                // Trimming removes the leading LF left by the split and any indentation, so the
                // shown output is flush left.
                var line = rawLine.Trim();
                // Lines that were only whitespace or a line break are dropped, so blank lines from
                // the script do not show.
                if (line.Length == 0)
                {
                    continue;
                }

                // The same ordinal "@@" test that ExtractSummary uses, so every Listo line gets
                // the same treatment here.
                if (line.StartsWith("@@", StringComparison.Ordinal))
                {
                    // Replaces the internal marker with a bullet. For example, "@@ Cola vaciada"
                    // becomes "• Cola vaciada".
                    line = "• " + line.Substring(2).Trim();
                }

                // AppendLine adds Environment.NewLine after each kept line.
                builder.AppendLine(line);

                // The size is checked after appending, so the text can go past 6000 characters by
                // the length of the line just added. When it does, an ellipsis line is appended
                // and the loop stops.
                if (builder.Length > 6000)
                {
                    // Marks that more output existed than is shown.
                    builder.AppendLine("…");
                    // Stops reading further lines once the cap is reached.
                    break;
                }
            }

            // The final Trim removes the newline that AppendLine left after the last line.
            return builder.ToString().Trim();
        }

        /// <summary>Construye la lista de arreglos.</summary>
        private static List<FixDef> Build()
        {
            // Every script here reports success through Listo and, where it checks for a failure,
            // stops through Falla. Both come from Prelude, so a script reused elsewhere needs
            // those definitions too. Each Category value is spelled exactly like one of the five
            // entries in Categories below, and the banner comments group the entries in that same
            // order. TimeoutMs ranges from 90000 (90 seconds) up to 4500000 (75 minutes) for the
            // DISM and SFC repair. Risk is "seguro", "moderado" or "riesgoso", or is left unset,
            // and LongRunning and RequiresRestart are set only on some entries.
            return new List<FixDef>
            {
                // ---------------- Periféricos y sonido ----------------
                new FixDef
                {
                    // The audio script makes its registry and service changes with errors silenced
                    // and checks only one condition at the end: it calls Falla only if Audiosrv is
                    // not Running. So a step that changed nothing still ends in the Listo text.
                    // Audiosrv and AudioEndpointBuilder are stopped together, then
                    // AudioEndpointBuilder is started first, and after a 1.2 second pause
                    // Audiosrv. The vendor services come last, and they are set to Automatic only
                    // when they exist on the machine. The 240000 ms timeout allows four minutes.
                    Id = "fix-audio",
                    Category = "Periféricos y sonido",
                    Icon = "volume-2",
                    Name = "Audio y micrófono",
                    Description = "Arregla el sonido o el micrófono cuando dejan de funcionar: restaura los parlantes en notebooks (Intel SST / Realtek), quita la suspensión agresiva de audio, corrige MPO y MMCSS, reinicia los servicios de sonido y habilita el micrófono en Privacidad.",
                    Risk = "seguro",
                    TimeoutMs = 240000,
                    Script = @"
# 1. Quita la suspension agresiva del chip de audio (bocinas que se cortan al inicio o en reposo)
Get-ChildItem -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Class\{4d36e96c-e325-11ce-bfc1-08002be10318}' -ErrorAction SilentlyContinue | ForEach-Object {
  $pwr = Join-Path $_.PSPath 'PowerSettings'
  if (Test-Path $pwr) {
    Set-ItemProperty -Path $pwr -Name 'ConservationIdleTime' -Value ([byte[]](0,0,0,0)) -Type Binary -ErrorAction SilentlyContinue
    Set-ItemProperty -Path $pwr -Name 'PerformanceIdleTime' -Value ([byte[]](0,0,0,0)) -Type Binary -ErrorAction SilentlyContinue
    Set-ItemProperty -Path $pwr -Name 'IdlePowerState' -Value ([byte[]](0,0,0,0)) -Type Binary -ErrorAction SilentlyContinue
  }
}
# 2. Todos los endpoints de reproduccion quedan activos
Get-ChildItem -Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\Render' -ErrorAction SilentlyContinue | ForEach-Object {
  Set-ItemProperty -Path $_.PSPath -Name 'DeviceState' -Value 1 -Type DWord -ErrorAction SilentlyContinue
}
# 3. SystemResponsiveness normal (la CPU nunca le quita prioridad al audio)
Set-ItemProperty -Path 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile' -Name 'SystemResponsiveness' -Value 20 -Type DWord -ErrorAction SilentlyContinue
# 4. Restaura MPO en DWM
Remove-ItemProperty -Path 'HKLM:\SOFTWARE\Microsoft\Windows\Dwm' -Name 'OverlayTestMode' -ErrorAction SilentlyContinue
# 5. Desactiva Inicio Rapido para que el kernel no congele el audio al bootear
Set-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager\Power' -Name 'HiberbootEnabled' -Value 0 -Type DWord -ErrorAction SilentlyContinue
# 6. Reactiva SysMain
Set-Service -Name SysMain -StartupType Automatic -ErrorAction SilentlyContinue
Start-Service -Name SysMain -ErrorAction SilentlyContinue
# 7. Limpia FxProperties corruptas que dejan el audio en silencio
foreach ($tipo in 'Render','Capture') {
  $baseAudio = 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\MMDevices\Audio\' + $tipo
  if (Test-Path $baseAudio) {
    Get-ChildItem $baseAudio -ErrorAction SilentlyContinue | ForEach-Object {
      $fx = Join-Path $_.PSPath 'FxProperties'
      if (Test-Path $fx) { Remove-ItemProperty -Path $fx -Name '{1da5d803-d492-4edd-8c23-e0c0ffee7f0e},5' -ErrorAction SilentlyContinue }
    }
  }
}
Remove-ItemProperty -Path 'HKLM:\SYSTEM\CurrentControlSet\Control\Power' -Name 'PlatformAoAcOverride' -ErrorAction SilentlyContinue
# 8. Servicios de audio estandar y OEM
foreach ($n in 'RtkAudioService','RealtekService','WavesSysSvc','NahimicService','AudioEndpointBuilder','Audiosrv') {
  $s = Get-Service -Name $n -ErrorAction SilentlyContinue
  if ($s) { Set-Service -Name $n -StartupType Automatic -ErrorAction SilentlyContinue }
}
Stop-Service -Name Audiosrv -Force -ErrorAction SilentlyContinue
Stop-Service -Name AudioEndpointBuilder -Force -ErrorAction SilentlyContinue
Start-Sleep -Milliseconds 600
Start-Service -Name AudioEndpointBuilder -ErrorAction SilentlyContinue
Start-Sleep -Milliseconds 1200
Start-Service -Name Audiosrv -ErrorAction SilentlyContinue
foreach ($n in 'RtkAudioService','RealtekService','WavesSysSvc','NahimicService') { Start-Service -Name $n -ErrorAction SilentlyContinue 3>$null }
# 9. Microfono habilitado en Privacidad
foreach ($raiz in 'HKCU:','HKLM:') {
  $k = $raiz + '\SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone'
  if (Test-Path $k) { Set-ItemProperty -Path $k -Name Value -Value 'Allow' -ErrorAction SilentlyContinue }
}
Remove-ItemProperty -Path 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\AppPrivacy' -Name LetAppsAccessMicrophone -ErrorAction SilentlyContinue
if ((Get-Service -Name Audiosrv -ErrorAction SilentlyContinue).Status -ne 'Running') {
  Falla 'El servicio de audio de Windows no arranco. Reinicia la PC; si sigue igual, reinstala el driver de sonido.'
}
Listo 'Audio restaurado: parlantes activados, suspension de audio quitada, MPO/MMCSS corregidos y microfono habilitado.'
"
                },
                new FixDef
                {
                    Id = "fix-bluetooth",
                    Category = "Periféricos y sonido",
                    Icon = "bluetooth",
                    Name = "Bluetooth",
                    Description = "Restaura el Bluetooth cuando no encuentra dispositivos o se desconecta solo: reinicia sus servicios (aunque estén deshabilitados) y la placa Bluetooth si Windows la marca con error.",
                    TimeoutMs = 120000,
                    Script = @"
if (-not (Get-Service -Name bthserv -ErrorAction SilentlyContinue)) {
  Falla 'Esta PC no tiene el servicio de Bluetooth (no tiene placa Bluetooth o le falta el driver).'
}
foreach ($n in 'bthserv','BTAGService','BthAvctpSvc') { Reiniciar-Servicio $n 'Manual' | Out-Null }
$malos = @(Get-PnpDevice -Class Bluetooth -PresentOnly -ErrorAction SilentlyContinue | Where-Object { $_.Status -eq 'Error' })
foreach ($d in $malos) { pnputil /restart-device $d.InstanceId *>$null }
if ($malos.Count) { Listo ('Servicios de Bluetooth reiniciados y ' + $malos.Count + ' dispositivo(s) con error reiniciados.') }
else { Listo 'Servicios de Bluetooth reiniciados.' }
"
                },
                new FixDef
                {
                    Id = "fix-camera",
                    Category = "Periféricos y sonido",
                    Icon = "camera",
                    Name = "Cámara",
                    Description = "Arregla la cámara web cuando ninguna app la puede usar: la vuelve a permitir en Privacidad, reinicia el servicio de cámara de Windows y reactiva la cámara si quedó deshabilitada o con error.",
                    TimeoutMs = 120000,
                    Script = @"
foreach ($raiz in 'HKCU:','HKLM:') {
  $k = $raiz + '\SOFTWARE\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\webcam'
  if (-not (Test-Path $k)) { New-Item -Path $k -Force | Out-Null }
  Set-ItemProperty -Path $k -Name Value -Value 'Allow' -ErrorAction SilentlyContinue
}
Remove-ItemProperty -Path 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\AppPrivacy' -Name LetAppsAccessCamera -ErrorAction SilentlyContinue
Remove-ItemProperty -Path 'HKLM:\SOFTWARE\Policies\Microsoft\Camera' -Name AllowCamera -ErrorAction SilentlyContinue
Reiniciar-Servicio 'FrameServer' 'Manual' | Out-Null
Reiniciar-Servicio 'FrameServerMonitor' 'Manual' | Out-Null
$cams = @(Get-PnpDevice -PresentOnly -ErrorAction SilentlyContinue | Where-Object { $_.Class -eq 'Camera' -or $_.Class -eq 'Image' })
if (-not $cams.Count) { Falla 'Windows no detecta ninguna camara conectada. Proba con otro puerto USB o revisa que la camara de la notebook no este apagada con una tecla (Fn).' }
$arregladas = 0
foreach ($c in $cams) {
  if ($c.Status -ne 'OK') {
    Enable-PnpDevice -InstanceId $c.InstanceId -Confirm:$false -ErrorAction SilentlyContinue
    pnputil /restart-device $c.InstanceId *>$null
    $arregladas++
  }
}
if ($arregladas) { Listo ('Camara permitida en Privacidad y ' + $arregladas + ' camara(s) reactivada(s).') }
else { Listo 'Camara permitida en Privacidad y servicio de camara reiniciado.' }
"
                },
                new FixDef
                {
                    Id = "fix-usb-devices",
                    Category = "Periféricos y sonido",
                    Icon = "usb",
                    Name = "USB y periféricos no detectados",
                    Description = "Cuando un mouse, teclado, joystick o cualquier USB no aparece: busca cambios de hardware (como «Buscar cambios» del Administrador de dispositivos) y reinicia los periféricos que Windows marca con error.",
                    TimeoutMs = 120000,
                    Script = @"
pnputil /scan-devices *>$null
Start-Sleep -Seconds 2
$clases = 'USB','HIDClass','Mouse','Keyboard','MEDIA','Image','Camera','XnaComposite','XboxComposite','Bluetooth','AudioEndpoint','Monitor','Ports'
$malos = @(Get-PnpDevice -PresentOnly -ErrorAction SilentlyContinue | Where-Object { $_.Status -eq 'Error' -and $clases -contains $_.Class })
foreach ($d in $malos) { pnputil /restart-device $d.InstanceId *>$null }
if ($malos.Count) {
  $nombres = ($malos | Select-Object -First 3 | ForEach-Object { $_.FriendlyName }) -join ', '
  Listo ('Hardware re-escaneado. Se reiniciaron ' + $malos.Count + ' dispositivo(s) con error: ' + $nombres)
} else { Listo 'Hardware re-escaneado: no hay perifericos con error.' }
"
                },
                new FixDef
                {
                    Id = "fix-print-spooler",
                    Category = "Periféricos y sonido",
                    Icon = "printer",
                    Name = "Impresión",
                    Description = "Cuando la impresora no imprime o queda un documento trabado en la cola: borra los trabajos atascados y reinicia el servicio de cola de impresión.",
                    TimeoutMs = 120000,
                    Script = @"
$s = Get-Service -Name Spooler -ErrorAction SilentlyContinue
if (-not $s) { Falla 'El servicio de impresion no existe en esta PC.' }
Stop-Service -Name Spooler -Force -ErrorAction SilentlyContinue 3>$null
$cola = Join-Path $env:SystemRoot 'System32\spool\PRINTERS'
$trabados = @(Get-ChildItem -Path $cola -File -ErrorAction SilentlyContinue).Count
Remove-Item -Path ($cola + '\*') -Force -ErrorAction SilentlyContinue
if ($s.StartType -eq 'Disabled') { Set-Service -Name Spooler -StartupType Automatic }
Start-Service -Name Spooler -ErrorAction SilentlyContinue
if ((Get-Service -Name Spooler).Status -ne 'Running') { Falla 'El servicio de cola de impresion no arranco.' }
if ($trabados) { Listo ('Cola de impresion vaciada (' + $trabados + ' archivo(s) trabados) y servicio reiniciado.') }
else { Listo 'Servicio de impresion reiniciado.' }
"
                },
                new FixDef
                {
                    Id = "fix-language-bar",
                    Category = "Periféricos y sonido",
                    Icon = "keyboard",
                    Name = "Barra de idioma y teclado",
                    Description = "Cuando la barra de idioma desaparece, no se puede cambiar la distribución del teclado o no se puede escribir: reactiva la tarea de Windows que la mantiene viva y reinicia la entrada de texto.",
                    TimeoutMs = 90000,
                    Script = @"
Enable-ScheduledTask -TaskPath '\Microsoft\Windows\TextServicesFramework\' -TaskName 'MsCtfMonitor' -ErrorAction SilentlyContinue | Out-Null
Reiniciar-Servicio 'TextInputManagementService' 'Automatic' | Out-Null
Stop-Process -Name ctfmon -Force -ErrorAction SilentlyContinue
schtasks /Run /TN '\Microsoft\Windows\TextServicesFramework\MsCtfMonitor' *>$null
Start-Sleep -Seconds 2
if (-not (Get-Process ctfmon -ErrorAction SilentlyContinue)) { Start-Process (Join-Path $env:SystemRoot 'System32\ctfmon.exe') }
Listo 'Entrada de texto reiniciada.'
"
                },

                // ---------------- Internet y red ----------------
                new FixDef
                {
                    Id = "fix-network-adapter",
                    Category = "Internet y red",
                    Icon = "cable",
                    Name = "Adaptador de red",
                    Description = "Reinicia las placas de red (cable y Wi-Fi) cuando la conexión se corta o aparece «Sin internet», sin reiniciar la PC. No toca las placas virtuales (VPN, máquinas virtuales).",
                    TimeoutMs = 120000,
                    Script = @"
$ads = @(Get-NetAdapter -Physical -ErrorAction SilentlyContinue | Where-Object { $_.Status -ne 'Disabled' })
if (-not $ads.Count) { Falla 'No se encontro ninguna placa de red fisica activa.' }
$ads | Restart-NetAdapter -Confirm:$false -ErrorAction SilentlyContinue
ipconfig /flushdns *>$null
Listo ('Se reinicio la red: ' + (($ads | ForEach-Object { $_.Name }) -join ', ') + '. Puede tardar unos segundos en volver.')
"
                },
                new FixDef
                {
                    Id = "fix-wifi",
                    Category = "Internet y red",
                    Icon = "wifi",
                    Name = "Wi-Fi",
                    Description = "Cuando el Wi-Fi no encuentra redes o no conecta: reinicia el servicio de redes inalámbricas (aunque esté deshabilitado) y reactiva la placa Wi-Fi.",
                    TimeoutMs = 120000,
                    Script = @"
if (-not (Get-Service -Name WlanSvc -ErrorAction SilentlyContinue)) { Falla 'Esta PC no tiene Wi-Fi (no esta el servicio de redes inalambricas).' }
Reiniciar-Servicio 'WlanSvc' 'Automatic' | Out-Null
$wifi = @(Get-NetAdapter -Physical -ErrorAction SilentlyContinue | Where-Object { $_.NdisPhysicalMedium -eq 9 -or $_.PhysicalMediaType -match '802\.11' })
if (-not $wifi.Count) { Falla 'No se encontro ninguna placa Wi-Fi. Si es USB, proba desconectarla y volver a conectarla.' }
foreach ($a in $wifi) {
  if ($a.Status -eq 'Disabled') { Enable-NetAdapter -Name $a.Name -Confirm:$false -ErrorAction SilentlyContinue }
  else { Restart-NetAdapter -Name $a.Name -Confirm:$false -ErrorAction SilentlyContinue }
}
Listo 'Servicio y placa Wi-Fi reiniciados. Si sigue sin ver redes, revisa que no este activado el modo avion.'
"
                },
                new FixDef
                {
                    Id = "fix-dns-reset",
                    Category = "Internet y red",
                    Icon = "server",
                    Name = "DNS automático",
                    Description = "Vuelve los DNS de todas las placas de red al automático (los del router o tu proveedor) y vacía la caché DNS. Útil si pusiste DNS personalizados y ahora algunas páginas no cargan.",
                    Risk = "moderado",
                    TimeoutMs = 90000,
                    Script = @"
$ads = @(Get-NetAdapter -Physical -ErrorAction SilentlyContinue | Where-Object { $_.Status -ne 'Disabled' })
if (-not $ads.Count) { Falla 'No se encontro ninguna placa de red fisica activa.' }
foreach ($a in $ads) { Set-DnsClientServerAddress -InterfaceIndex $a.ifIndex -ResetServerAddresses -ErrorAction SilentlyContinue }
Clear-DnsClientCache -ErrorAction SilentlyContinue
Listo 'DNS en automatico en todas las placas de red y cache DNS vaciada.'
"
                },
                new FixDef
                {
                    Id = "fix-proxy",
                    Category = "Internet y red",
                    Icon = "globe",
                    Name = "Proxy que bloquea internet",
                    Description = "Quita un proxy que quedó configurado (por una VPN, un programa o malware) y hace que el navegador o algunas apps no tengan internet aunque la PC esté conectada. Si usás un proxy a propósito, vas a tener que volver a ponerlo.",
                    Risk = "moderado",
                    TimeoutMs = 90000,
                    Script = @"
$k = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Internet Settings'
$antes = (Get-ItemProperty -Path $k -ErrorAction SilentlyContinue).ProxyEnable
Set-ItemProperty -Path $k -Name ProxyEnable -Value 0 -Type DWord
Remove-ItemProperty -Path $k -Name ProxyServer,AutoConfigURL -ErrorAction SilentlyContinue
netsh winhttp reset proxy *>$null
if ($antes -eq 1) { Listo 'Habia un proxy activo y se quito.' }
else { Listo 'No habia proxy manual; se limpio igual la configuracion de proxy del sistema.' }
"
                },
                new FixDef
                {
                    Id = "fix-network-stack",
                    Category = "Internet y red",
                    Icon = "network",
                    Name = "Reset de red completo",
                    Description = "Para problemas de conexión que no se arreglan con lo anterior: limpia la caché DNS, el proxy del sistema y reinicia el catálogo Winsock y las pilas IPv4/IPv6. Deshace ajustes manuales de red (como una IP fija). Hay que reiniciar la PC después.",
                    Risk = "riesgoso",
                    RequiresRestart = true,
                    TimeoutMs = 120000,
                    Script = @"
ipconfig /flushdns *>$null
netsh winhttp reset proxy *>$null
netsh winsock reset *>$null
netsh int ip reset *>$null
netsh int ipv6 reset *>$null
Listo 'Red restablecida. Reinicia la PC para que termine de aplicarse.'
"
                },
                new FixDef
                {
                    Id = "fix-ethernet-duplex-reset",
                    Category = "Internet y red",
                    Icon = "cable",
                    Name = "Volver Ethernet a Auto Negociación",
                    Description = "Deshace el tweak de «Forzar Ethernet a 1 Gbps Full Duplex»: vuelve la placa de red por cable a «Auto Negociación» (el valor normal de fábrica) si la conexión quedó inestable después de forzarla.",
                    Risk = "moderado",
                    TimeoutMs = 120000,
                    Script = @"
$cands = Get-NetAdapter -Physical -ErrorAction SilentlyContinue | Where-Object { $_.PhysicalMediaType -eq '802.3' -or $_.NdisPhysicalMedium -eq 14 } | Sort-Object @{ Expression = { $_.Status -eq 'Up' }; Descending = $true }
if (-not $cands) { Falla 'No se encontro ninguna placa de red por cable (las VPN y las placas virtuales no cuentan).' }
$adapter = $null; $prop = $null
foreach ($c in $cands) {
  $p = Get-NetAdapterAdvancedProperty -Name $c.Name -ErrorAction SilentlyContinue |
    Where-Object { $_.RegistryKeyword -match '^\*?SpeedDuplex$' -or $_.DisplayName -match 'Speed.*Duplex|Velocidad.*D.plex' } |
    Select-Object -First 1
  if ($p) { $adapter = $c; $prop = $p; break }
}
if (-not $prop) { Falla 'Tu placa de red no tiene la opcion Velocidad y Duplex (Speed and Duplex).' }
$auto = $prop.ValidDisplayValues | Where-Object { $_ -match 'Auto' } | Select-Object -First 1
if (-not $auto) { Falla 'No se encontro la opcion de Auto Negociacion en esta placa.' }
Set-NetAdapterAdvancedProperty -Name $adapter.Name -DisplayName $prop.DisplayName -DisplayValue $auto
Disable-NetAdapter -Name $adapter.Name -Confirm:$false
Start-Sleep -Seconds 2
Enable-NetAdapter -Name $adapter.Name -Confirm:$false
Listo ($adapter.Name + ' volvio a Auto Negociacion (' + $auto + ').')
"
                },

                // ---------------- Windows y escritorio ----------------
                new FixDef
                {
                    Id = "fix-explorer",
                    Category = "Windows y escritorio",
                    Icon = "folder",
                    Name = "Explorador de Windows",
                    Description = "Reinicia el Explorador de Windows cuando la barra de tareas, el escritorio o las ventanas de carpetas quedan colgadas o sin responder.",
                    TimeoutMs = 90000,
                    Script = @"
Stop-Process -Name explorer -Force -ErrorAction SilentlyContinue
Volver-Explorer
Listo 'Explorador reiniciado.'
"
                },
                new FixDef
                {
                    Id = "fix-start-menu",
                    Category = "Windows y escritorio",
                    Icon = "layout-grid",
                    Name = "Menú Inicio o buscador que no abren",
                    Description = "Cuando el menú Inicio, el buscador o el centro de notificaciones no abren o quedan en blanco: reinicia sus procesos y vuelve a registrar el menú Inicio.",
                    TimeoutMs = 120000,
                    Script = @"
Stop-Process -Name StartMenuExperienceHost,SearchHost,SearchApp,ShellExperienceHost -Force -ErrorAction SilentlyContinue
Start-Sleep -Milliseconds 800
Reregistrar-App 'Microsoft.Windows.StartMenuExperienceHost' | Out-Null
Reregistrar-App 'Microsoft.Windows.ShellExperienceHost' | Out-Null
Listo 'Menu Inicio y buscador reiniciados. Proba abrirlos de nuevo.'
"
                },
                new FixDef
                {
                    Id = "fix-icon-cache",
                    Category = "Windows y escritorio",
                    Icon = "image",
                    Name = "Iconos en blanco o incorrectos",
                    Description = "Reconstruye la caché de íconos de Windows cuando aparecen en blanco, genéricos o desactualizados en el escritorio y la barra de tareas.",
                    TimeoutMs = 90000,
                    Script = @"
Stop-Process -Name explorer -Force -ErrorAction SilentlyContinue
Start-Sleep -Milliseconds 300
Remove-Item -Path (Join-Path $env:LOCALAPPDATA 'IconCache.db') -Force -ErrorAction SilentlyContinue
Remove-Item -Path (Join-Path $env:LOCALAPPDATA 'Microsoft\Windows\Explorer\iconcache*.db') -Force -ErrorAction SilentlyContinue
Volver-Explorer
ie4uinit.exe -show *>$null
Listo 'Cache de iconos reconstruida.'
"
                },
                new FixDef
                {
                    Id = "fix-thumbnail-cache",
                    Category = "Windows y escritorio",
                    Icon = "image",
                    Name = "Miniaturas de archivos",
                    Description = "Limpia la caché de miniaturas cuando las vistas previas de imágenes y videos aparecen en blanco o desactualizadas en el Explorador.",
                    TimeoutMs = 90000,
                    Script = @"
Stop-Process -Name explorer -Force -ErrorAction SilentlyContinue
Start-Sleep -Milliseconds 300
Remove-Item -Path (Join-Path $env:LOCALAPPDATA 'Microsoft\Windows\Explorer\thumbcache_*.db') -Force -ErrorAction SilentlyContinue
Volver-Explorer
Listo 'Cache de miniaturas limpiada: se van a regenerar al abrir cada carpeta.'
"
                },
                new FixDef
                {
                    Id = "fix-search-index",
                    Category = "Windows y escritorio",
                    Icon = "search",
                    Name = "Búsqueda de Windows",
                    Description = "Reconstruye desde cero el índice de búsqueda cuando el buscador del Explorador o del menú Inicio no encuentra archivos que sí existen. Si la búsqueda estaba deshabilitada, la vuelve a activar. Re-indexar tarda un rato en segundo plano.",
                    Risk = "moderado",
                    TimeoutMs = 240000,
                    Script = @"
$s = Get-Service -Name WSearch -ErrorAction SilentlyContinue
if (-not $s) { Falla 'El servicio de busqueda de Windows no existe en esta PC.' }
if ($s.StartType -eq 'Disabled') { Set-Service -Name WSearch -StartupType Automatic }
Stop-Service -Name WSearch -Force -ErrorAction SilentlyContinue 3>$null
Set-ItemProperty -Path 'HKLM:\SOFTWARE\Microsoft\Windows Search' -Name SetupCompletedSuccessfully -Value 0 -Type DWord -ErrorAction SilentlyContinue
$datos = Join-Path $env:ProgramData 'Microsoft\Search\Data\Applications\Windows'
Get-ChildItem -Path $datos -File -Filter 'Windows*' -ErrorAction SilentlyContinue | Remove-Item -Force -ErrorAction SilentlyContinue
Start-Service -Name WSearch -ErrorAction SilentlyContinue
Stop-Process -Name SearchHost,SearchApp -Force -ErrorAction SilentlyContinue
if ((Get-Service -Name WSearch).Status -ne 'Running') { Falla 'El servicio de busqueda no arranco. Reinicia la PC y volve a intentar.' }
Listo 'Indice de busqueda borrado: Windows lo esta reconstruyendo en segundo plano.'
"
                },
                new FixDef
                {
                    Id = "fix-notifications",
                    Category = "Windows y escritorio",
                    Icon = "bell",
                    Name = "Notificaciones",
                    Description = "Cuando no aparecen las notificaciones de Windows ni de las apps: las vuelve a activar y reinicia los servicios de notificaciones.",
                    TimeoutMs = 90000,
                    Script = @"
$k = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\PushNotifications'
if (-not (Test-Path $k)) { New-Item -Path $k -Force | Out-Null }
Set-ItemProperty -Path $k -Name ToastEnabled -Value 1 -Type DWord
Reiniciar-Servicio 'WpnService' 'Automatic' | Out-Null
Get-Service -Name 'WpnUserService_*' -ErrorAction SilentlyContinue | ForEach-Object { Restart-Service -Name $_.Name -Force -ErrorAction SilentlyContinue 3>$null }
Listo 'Notificaciones activadas y servicios reiniciados. Si siguen sin aparecer, revisa que no este activo No molestar.'
"
                },
                new FixDef
                {
                    Id = "fix-clipboard",
                    Category = "Windows y escritorio",
                    Icon = "clipboard",
                    Name = "Portapapeles (copiar y pegar)",
                    Description = "Cuando copiar y pegar deja de funcionar o Win + V no abre nada: reinicia el servicio del portapapeles y vuelve a activar el historial.",
                    TimeoutMs = 90000,
                    Script = @"
Remove-ItemProperty -Path 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\System' -Name AllowClipboardHistory -ErrorAction SilentlyContinue
New-Item -Path 'HKCU:\Software\Microsoft\Clipboard' -Force | Out-Null
Set-ItemProperty -Path 'HKCU:\Software\Microsoft\Clipboard' -Name EnableClipboardHistory -Type DWord -Value 1
Get-Service -Name 'cbdhsvc_*' -ErrorAction SilentlyContinue | ForEach-Object { Restart-Service -Name $_.Name -Force -ErrorAction SilentlyContinue 3>$null }
Listo 'Portapapeles reiniciado e historial activado (Win + V).'
"
                },
                new FixDef
                {
                    Id = "fix-font-cache",
                    Category = "Windows y escritorio",
                    Icon = "type",
                    Name = "Fuentes o letras que se ven mal",
                    Description = "Reconstruye la caché de fuentes cuando las letras se ven raras, aparecen cuadraditos o una fuente instalada no se muestra en los programas.",
                    Risk = "moderado",
                    RequiresRestart = true,
                    TimeoutMs = 120000,
                    Script = @"
Stop-Service -Name FontCache -Force -ErrorAction SilentlyContinue 3>$null
Remove-Item -Path (Join-Path $env:SystemRoot 'ServiceProfiles\LocalService\AppData\Local\FontCache\*') -Recurse -Force -ErrorAction SilentlyContinue
Remove-Item -Path (Join-Path $env:SystemRoot 'System32\FNTCACHE.DAT') -Force -ErrorAction SilentlyContinue
Reiniciar-Servicio 'FontCache' 'Automatic' | Out-Null
Listo 'Cache de fuentes borrada. Reinicia la PC para que se reconstruya.'
"
                },
                new FixDef
                {
                    Id = "fix-time-sync",
                    Category = "Windows y escritorio",
                    Icon = "clock",
                    Name = "Fecha y hora",
                    Description = "Resincroniza el reloj con los servidores de hora (Windows y Cloudflare de respaldo), aunque el servicio de hora esté deshabilitado. Útil cuando la hora está desfasada y eso rompe sitios web o el login de algunas apps.",
                    TimeoutMs = 90000,
                    Script = @"
$s = Get-Service -Name W32Time -ErrorAction SilentlyContinue
if (-not $s) { Falla 'El servicio de hora de Windows no existe en esta PC.' }
if ($s.StartType -eq 'Disabled') { Set-Service -Name W32Time -StartupType Manual }
Start-Service -Name W32Time -ErrorAction SilentlyContinue
w32tm /config '/manualpeerlist:time.windows.com,0x9 time.cloudflare.com,0x9 pool.ntp.org,0x9' /syncfromflags:manual /update *>$null
w32tm /resync /force *>$null
if ($LASTEXITCODE -ne 0) {
  Restart-Service -Name W32Time -Force -ErrorAction SilentlyContinue 3>$null
  Start-Sleep -Seconds 2
  w32tm /resync /force *>$null
}
if ($LASTEXITCODE -ne 0) { Falla 'No se pudo sincronizar la hora. Revisa que haya internet (y que un firewall no bloquee el puerto 123).' }
Listo ('Hora sincronizada: ' + (Get-Date -Format 'HH:mm:ss'))
"
                },

                // ---------------- Apps de Windows ----------------
                new FixDef
                {
                    Id = "fix-obs",
                    Category = "Apps de Windows",
                    Icon = "video",
                    Name = "OBS se cierra o la captura sale en negro",
                    Description = "Deshace los ajustes que pueden hacer fallar a OBS: la preferencia de placa de video para todas las apps, un archivo de paginación fijo y chico (vuelve a automático) y el Fault Tolerant Heap apagado. No toca tus escenas ni la configuración de OBS.",
                    Risk = "moderado",
                    RequiresRestart = true,
                    TimeoutMs = 120000,
                    Script = @"
$hechos = @()
$ruta = 'HKCU:\Software\Microsoft\DirectX\UserGpuPreferences'
$actual = (Get-ItemProperty -Path $ruta -Name DirectXUserGlobalSettings -ErrorAction SilentlyContinue).DirectXUserGlobalSettings
if ($actual -and $actual -match 'GpuPreference=') {
  $resto = (@($actual.Split(';') | Where-Object { $_ -and $_ -notmatch '^GpuPreference=' }) -join ';')
  if ($resto) { Set-ItemProperty -Path $ruta -Name DirectXUserGlobalSettings -Value ($resto + ';') }
  else { Remove-ItemProperty -Path $ruta -Name DirectXUserGlobalSettings -ErrorAction SilentlyContinue }
  $hechos += 'se quito la preferencia de placa de video para todas las apps'
}
$cs = Get-CimInstance Win32_ComputerSystem
if (-not $cs.AutomaticManagedPagefile) {
  $pf = @(Get-CimInstance Win32_PageFileSetting -ErrorAction SilentlyContinue)
  $chico = ($pf.Count -eq 0) -or (@($pf | Where-Object { $_.MaximumSize -gt 0 -and $_.MaximumSize -lt 16384 }).Count -gt 0)
  if ($chico) {
    Set-CimInstance -InputObject $cs -Property @{ AutomaticManagedPagefile = $true } | Out-Null
    $hechos += 'el archivo de paginacion volvio a automatico'
  }
}
if ((Get-ItemProperty -Path 'HKLM:\SOFTWARE\Microsoft\FTH' -Name Enabled -ErrorAction SilentlyContinue).Enabled -eq 0) {
  Remove-ItemProperty -Path 'HKLM:\SOFTWARE\Microsoft\FTH' -Name Enabled -ErrorAction SilentlyContinue
  $hechos += 'se reactivo el Fault Tolerant Heap'
}
if ($hechos.Count) { Listo ('Listo: ' + ($hechos -join ', ') + '.') }
else { Listo 'No habia ajustes de DallaTo que afecten a OBS. Si se sigue cerrando, pasa el informe de fallos de OBS (Ayuda - Informes de fallos).' }
"
                },
                new FixDef
                {
                    Id = "fix-microsoft-store",
                    Category = "Apps de Windows",
                    Icon = "shopping-bag",
                    Name = "Microsoft Store",
                    Description = "Cuando la Microsoft Store no abre o no descarga apps: reactiva su servicio de instalación, la vuelve a registrar y limpia su caché. Si un debloat la quitó, la reinstala.",
                    LongRunning = true,
                    TimeoutMs = 300000,
                    Script = @"
Stop-Process -Name WinStore.App -Force -ErrorAction SilentlyContinue
Reiniciar-Servicio 'InstallService' 'Manual' | Out-Null
if (-not (Reregistrar-App 'Microsoft.WindowsStore')) {
  Start-Process -FilePath wsreset.exe -ArgumentList '-i' -WindowStyle Hidden
  Listo 'La Microsoft Store no estaba instalada: se esta reinstalando en segundo plano (puede tardar unos minutos).'
  exit 0
}
$p = Start-Process -FilePath wsreset.exe -PassThru
$p.WaitForExit(60000) | Out-Null
Listo 'Microsoft Store re-registrada y cache limpiada.'
"
                },
                new FixDef
                {
                    Id = "fix-windows-security",
                    Category = "Apps de Windows",
                    Icon = "shield",
                    Name = "Seguridad de Windows no abre",
                    Description = "Restablece la app «Seguridad de Windows» (antivirus y firewall) cuando no abre, aparece en blanco o pide «una app para abrir este enlace windowsdefender».",
                    TimeoutMs = 120000,
                    Script = @"
$p = Get-AppxPackage -AllUsers -Name 'Microsoft.SecHealthUI' -ErrorAction SilentlyContinue | Select-Object -First 1
if (-not $p) { Falla 'La app Seguridad de Windows no esta instalada (puede haberla quitado un debloat).' }
Stop-Process -Name SecHealthUI -Force -ErrorAction SilentlyContinue
if (Get-Command Reset-AppxPackage -ErrorAction SilentlyContinue) {
  Get-AppxPackage -Name 'Microsoft.SecHealthUI' -ErrorAction SilentlyContinue | Reset-AppxPackage -ErrorAction SilentlyContinue
} else { Reregistrar-App 'Microsoft.SecHealthUI' | Out-Null }
Listo 'Seguridad de Windows restablecida. Proba abrirla de nuevo.'
"
                },
                new FixDef
                {
                    Id = "fix-settings-app",
                    Category = "Apps de Windows",
                    Icon = "settings",
                    Name = "Configuración de Windows no abre",
                    Description = "Cuando la app Configuración no abre, se cierra sola o dice que la bloqueó el administrador: quita ese bloqueo y la vuelve a registrar.",
                    TimeoutMs = 90000,
                    Script = @"
foreach ($raiz in 'HKCU:','HKLM:') {
  Remove-ItemProperty -Path ($raiz + '\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer') -Name NoControlPanel -ErrorAction SilentlyContinue
}
Stop-Process -Name SystemSettings -Force -ErrorAction SilentlyContinue
if (-not (Reregistrar-App 'windows.immersivecontrolpanel')) { Falla 'No se encontro la app Configuracion en esta PC.' }
Listo 'Configuracion re-registrada. Proba abrirla de nuevo.'
"
                },
                new FixDef
                {
                    Id = "fix-xbox",
                    Category = "Apps de Windows",
                    Icon = "gamepad-2",
                    Name = "Xbox y Game Bar",
                    Description = "Reinicia los servicios de Xbox, Gaming Services y la Game Bar cuando no abren, no inician sesión o no guardan capturas.",
                    TimeoutMs = 120000,
                    Script = @"
Stop-Process -Name GameBar,GameBarFTServer,XboxPcApp -Force -ErrorAction SilentlyContinue
$ok = 0
foreach ($n in 'XblAuthManager','XblGameSave','XboxNetApiSvc','XboxGipSvc') { if (Reiniciar-Servicio $n 'Manual') { $ok++ } }
foreach ($n in 'GamingServices','GamingServicesNet') { Reiniciar-Servicio $n 'Automatic' | Out-Null }
Listo ('Servicios de Xbox reiniciados (' + $ok + ' activos). Si las capturas siguen sin guardarse, revisa que no tengas activo el tweak que desactiva Game DVR.')
"
                },
                new FixDef
                {
                    Id = "fix-xbox-services-disabled",
                    Category = "Apps de Windows",
                    Icon = "gamepad-2",
                    Name = "Servicios de Xbox deshabilitados",
                    Description = "Vuelve a habilitar los servicios de Xbox (incluido xbgm) con su configuración de fábrica cuando quedaron deshabilitados del todo y con «Xbox y Game Bar» no alcanza.",
                    Risk = "moderado",
                    TimeoutMs = 120000,
                    Script = @"
foreach ($n in 'xbgm','XblAuthManager','XblGameSave','XboxGipSvc','XboxNetApiSvc') {
  if (Get-Service -Name $n -ErrorAction SilentlyContinue) { sc.exe config $n start= demand *>$null }
}
foreach ($n in 'GamingServices','GamingServicesNet') {
  if (Get-Service -Name $n -ErrorAction SilentlyContinue) { sc.exe config $n start= auto *>$null; Start-Service -Name $n -ErrorAction SilentlyContinue }
}
Start-Service -Name XblAuthManager -ErrorAction SilentlyContinue
Listo 'Servicios de Xbox habilitados de nuevo (inicio Manual, como vienen de fabrica).'
"
                },

                // ---------------- Sistema ----------------
                new FixDef
                {
                    Id = "fix-windows-update",
                    Category = "Sistema",
                    Icon = "refresh-cw",
                    Name = "Windows Update",
                    Description = "Arregla Windows Update cuando no descarga, se queda trabado o tira errores: reinicia sus servicios (aunque estén deshabilitados) y limpia la caché de descargas, el catálogo de firmas y la cola de BITS.",
                    Risk = "moderado",
                    TimeoutMs = 300000,
                    Script = @"
$svcs = 'wuauserv','bits','cryptsvc','UsoSvc'
foreach ($n in $svcs) {
  $s = Get-Service -Name $n -ErrorAction SilentlyContinue
  if ($s -and $s.StartType -eq 'Disabled') { Set-Service -Name $n -StartupType Manual -ErrorAction SilentlyContinue }
}
Stop-Service -Name $svcs -Force -ErrorAction SilentlyContinue 3>$null
$sd = Join-Path $env:SystemRoot 'SoftwareDistribution'
$cr = Join-Path $env:SystemRoot 'System32\catroot2'
Remove-Item -Path ($sd + '.old'),($cr + '.old') -Recurse -Force -ErrorAction SilentlyContinue
Rename-Item -Path $sd -NewName 'SoftwareDistribution.old' -ErrorAction SilentlyContinue
if (Test-Path $sd) { Remove-Item -Path ($sd + '\Download\*') -Recurse -Force -ErrorAction SilentlyContinue }
Rename-Item -Path $cr -NewName 'catroot2.old' -ErrorAction SilentlyContinue
Remove-Item -Path (Join-Path $env:ProgramData 'Microsoft\Network\Downloader\qmgr*.dat') -Force -ErrorAction SilentlyContinue
Start-Service -Name cryptsvc,bits,wuauserv -ErrorAction SilentlyContinue
if ((Get-Service -Name wuauserv).Status -ne 'Running') { Falla 'El servicio de Windows Update no arranco. Reinicia la PC y volve a intentar.' }
Listo 'Windows Update reiniciado y cache limpia. Volve a buscar actualizaciones.'
"
                },
                new FixDef
                {
                    Id = "fix-system-files",
                    Category = "Sistema",
                    Icon = "shield-check",
                    Name = "Reparar archivos de Windows",
                    Description = "Escanea y repara archivos dañados de Windows con las herramientas oficiales (DISM y SFC). Útil si hay cuelgues, pantallazos azules o funciones de Windows que no abren. Tarda entre 10 y 30 minutos: no cierres DallaTo mientras tanto.",
                    Risk = "moderado",
                    LongRunning = true,
                    RequiresRestart = true,
                    TimeoutMs = 4500000,
                    Script = @"
$d = Start-Process -FilePath dism.exe -ArgumentList '/Online','/Cleanup-Image','/RestoreHealth','/NoRestart' -Wait -PassThru -WindowStyle Hidden
$s = Start-Process -FilePath sfc.exe -ArgumentList '/scannow' -Wait -PassThru -WindowStyle Hidden
if ($d.ExitCode -ne 0 -and $s.ExitCode -ne 0) { Falla 'DISM y SFC no pudieron terminar. Revisa que haya internet (DISM descarga los archivos sanos de Windows Update) y volve a intentar.' }
if ($d.ExitCode -ne 0) { Listo 'SFC termino; DISM no pudo descargar la imagen sana (sin internet?). Reinicia la PC.' }
else { Listo 'Imagen de Windows y archivos del sistema revisados y reparados. Reinicia la PC.' }
"
                },
                new FixDef
                {
                    Id = "fix-diagnostics",
                    Category = "Sistema",
                    Icon = "activity",
                    Name = "Diagnóstico y reporte de errores",
                    Description = "Reactiva el reporte de errores y el servicio de directivas de diagnóstico, que usan los solucionadores de problemas de Windows y el diagnóstico de red. Sirve si alguno de esos dice que «el servicio no está en ejecución».",
                    TimeoutMs = 120000,
                    Script = @"
$ok = @()
if (Reiniciar-Servicio 'DPS' 'Automatic') { $ok += 'directivas de diagnostico' }
if (Reiniciar-Servicio 'WerSvc' 'Manual') { $ok += 'reporte de errores' }
Reiniciar-Servicio 'WdiServiceHost' 'Manual' | Out-Null
Reiniciar-Servicio 'WdiSystemHost' 'Manual' | Out-Null
if (-not $ok.Count) { Falla 'No se pudieron arrancar los servicios de diagnostico. Reinicia la PC y volve a intentar.' }
Listo ('Servicios activos: ' + ($ok -join ', ') + '.')
"
                },
                new FixDef
                {
                    Id = "fix-cleanup-inputlag",
                    Category = "Sistema",
                    Icon = "trash-2",
                    Name = "Limpieza rápida",
                    Description = "Vacía los archivos temporales de Windows y de tu usuario, los reportes de errores viejos y la caché DNS. Es seguro: no toca tus archivos. Para elegir qué limpiar, usá la página Limpieza.",
                    TimeoutMs = 150000,
                    Script = @"
$rutas = @($env:TEMP, (Join-Path $env:SystemRoot 'Temp'), (Join-Path $env:ProgramData 'Microsoft\Windows\WER\ReportArchive'), (Join-Path $env:ProgramData 'Microsoft\Windows\WER\ReportQueue'))
function Peso($r) { (Get-ChildItem -Path $r -Recurse -Force -File -ErrorAction SilentlyContinue | Measure-Object -Property Length -Sum).Sum }
$antes = 0
foreach ($r in $rutas) { $antes += [double](Peso $r) }
foreach ($r in $rutas) { Get-ChildItem -Path $r -Force -ErrorAction SilentlyContinue | Remove-Item -Recurse -Force -ErrorAction SilentlyContinue }
$despues = 0
foreach ($r in $rutas) { $despues += [double](Peso $r) }
ipconfig /flushdns *>$null
$mb = [math]::Round([math]::Max(0, $antes - $despues) / 1MB)
Listo ('Se liberaron ' + $mb + ' MB de temporales y se vacio la cache DNS. Lo que quedo esta en uso por programas abiertos.')
"
                }
            };
        }

        /// <summary>Categorías usadas por la página Arreglos para agrupar las tarjetas.</summary>
        public static readonly List<string> Categories = new List<string>
        {
            "Periféricos y sonido", "Internet y red", "Windows y escritorio", "Apps de Windows", "Sistema"
        };
    }
}
