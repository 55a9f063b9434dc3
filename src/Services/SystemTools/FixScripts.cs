/*
 * Keeps one PowerShell repair script per system problem, each as a compile-time constant raw
 * string. The constants share no state, and none depends on another having run first. A typical
 * script first checks that the service, package or hardware it needs exists, and calls Falla with
 * an explanation if it does not. It then changes registry values, services, devices or cache
 * files, usually passing -ErrorAction SilentlyContinue so that a missing key or service does not
 * stop the script. It ends with a Listo message. Because these are C# raw string literals, the
 * indentation of the closing quotes is stripped from every line, so each script line must be
 * indented at least that far.
 */
namespace DallaTo.Services.SystemTools;

/// <summary>
/// Scripts de PowerShell de cada arreglo del sistema. Usan las funciones auxiliares del
/// motor común (Falla, Listo, Reiniciar-Servicio, Reregistrar-App, Volver-Explorer) y
/// terminan con el mensaje que se le muestra al usuario.
/// </summary>
internal static class FixScripts
{
    /// <summary>
    /// Changes to the registry are made only where keys already exist: the PowerSettings and
    /// FxProperties subkeys are tested first, and so are the microphone consent keys. Startup type
    /// is set to Automatic only for services that Get-Service finds. The start loop tries all four
    /// OEM names and sends warnings to null with 3&gt;$null. Audiosrv is stopped before
    /// AudioEndpointBuilder, then AudioEndpointBuilder is started first, with 600 ms and 1200 ms
    /// pauses before Audiosrv. Only Audiosrv's final status decides between Falla and Listo.
    /// </summary>
    public const string Audio = """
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
        """;

    /// <summary>
    /// The script calls Falla when bthserv is missing, so a PC without that service never reaches
    /// the restarts. Each of the three services is restarted with Manual startup, and its result is
    /// discarded. Bluetooth devices whose status is Error are wrapped in @() so .Count works for
    /// zero or one match. Each one is restarted through pnputil with all output streams silenced by
    /// *&gt;$null. The count selects the message: two faulty devices give "...y 2 dispositivo(s)
    /// con error reiniciados."
    /// </summary>
    public const string Bluetooth = """
        if (-not (Get-Service -Name bthserv -ErrorAction SilentlyContinue)) {
          Falla 'Esta PC no tiene el servicio de Bluetooth (no tiene placa Bluetooth o le falta el driver).'
        }
        foreach ($n in 'bthserv','BTAGService','BthAvctpSvc') { Reiniciar-Servicio $n 'Manual' | Out-Null }
        $malos = @(Get-PnpDevice -Class Bluetooth -PresentOnly -ErrorAction SilentlyContinue | Where-Object { $_.Status -eq 'Error' })
        foreach ($d in $malos) { pnputil /restart-device $d.InstanceId *>$null }
        if ($malos.Count) { Listo ('Servicios de Bluetooth reiniciados y ' + $malos.Count + ' dispositivo(s) con error reiniciados.') }
        else { Listo 'Servicios de Bluetooth reiniciados.' }
        """;

    /// <summary>
    /// Unlike the microphone step in Audio, the webcam consent key is created with New-Item -Force
    /// when it is missing, in both HKCU and HKLM, before Value is set to Allow. A device counts as
    /// a camera when its PnP class is Camera or Image, and none at all ends in Falla. Each device
    /// whose status is not OK is enabled, restarted and counted. For example, three cameras with
    /// one in Error give $arregladas = 1. When every camera already reports OK, the second message
    /// is used.
    /// </summary>
    public const string Camera = """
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
        """;

    /// <summary>
    /// pnputil /scan-devices runs first, followed by a 2-second pause, so newly detected devices
    /// can appear before the query. A device is picked only if its status is Error and its class
    /// exactly matches an element of $clases, because -contains compares whole elements. Every
    /// faulty device is restarted, but only the first three FriendlyName values go into the
    /// message. For example, five faulty devices report a count of 5 and list three names.
    /// </summary>
    public const string UsbDevices = """
        pnputil /scan-devices *>$null
        Start-Sleep -Seconds 2
        $clases = 'USB','HIDClass','Mouse','Keyboard','MEDIA','Image','Camera','XnaComposite','XboxComposite','Bluetooth','AudioEndpoint','Monitor','Ports'
        $malos = @(Get-PnpDevice -PresentOnly -ErrorAction SilentlyContinue | Where-Object { $_.Status -eq 'Error' -and $clases -contains $_.Class })
        foreach ($d in $malos) { pnputil /restart-device $d.InstanceId *>$null }
        if ($malos.Count) {
          $nombres = ($malos | Select-Object -First 3 | ForEach-Object { $_.FriendlyName }) -join ', '
          Listo ('Hardware re-escaneado. Se reiniciaron ' + $malos.Count + ' dispositivo(s) con error: ' + $nombres)
        } else { Listo 'Hardware re-escaneado: no hay perifericos con error.' }
        """;

    /// <summary>
    /// $s is captured before the stop, so the StartType check sees the startup type from before the
    /// repair. Disabled becomes Automatic and any other type is left as it is. The stuck-file count
    /// is taken before deletion and covers only files at the top level of the spool folder (-File
    /// without -Recurse), while the removal wildcard deletes every entry there. The service is
    /// queried again after Start-Service, and a status other than Running ends in Falla.
    /// </summary>
    public const string Printer = """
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
        """;

    /// <summary>
    /// The MsCtfMonitor scheduled task is enabled first so that schtasks /Run can launch it. Any
    /// running ctfmon is killed before the task runs. After a 2-second wait, the script starts
    /// ctfmon.exe directly from System32 if no ctfmon process exists. There is no failure branch,
    /// so the script finishes with the same Listo message whether the task or the direct start
    /// brought ctfmon back.
    /// </summary>
    public const string LanguageBar = """
        Enable-ScheduledTask -TaskPath '\Microsoft\Windows\TextServicesFramework\' -TaskName 'MsCtfMonitor' -ErrorAction SilentlyContinue | Out-Null
        Reiniciar-Servicio 'TextInputManagementService' 'Automatic' | Out-Null
        Stop-Process -Name ctfmon -Force -ErrorAction SilentlyContinue
        schtasks /Run /TN '\Microsoft\Windows\TextServicesFramework\MsCtfMonitor' *>$null
        Start-Sleep -Seconds 2
        if (-not (Get-Process ctfmon -ErrorAction SilentlyContinue)) { Start-Process (Join-Path $env:SystemRoot 'System32\ctfmon.exe') }
        Listo 'Entrada de texto reiniciada.'
        """;

    /// <summary>
    /// The selection keeps physical adapters with any status other than Disabled, and an empty
    /// result ends in Falla. All selected adapters are restarted through the pipeline in one call,
    /// and then the DNS cache is flushed. The message joins the adapter names with ", ", for
    /// example "Se reinicio la red: Ethernet, Wi-Fi.".
    /// </summary>
    public const string NetworkAdapter = """
        $ads = @(Get-NetAdapter -Physical -ErrorAction SilentlyContinue | Where-Object { $_.Status -ne 'Disabled' })
        if (-not $ads.Count) { Falla 'No se encontro ninguna placa de red fisica activa.' }
        $ads | Restart-NetAdapter -Confirm:$false -ErrorAction SilentlyContinue
        ipconfig /flushdns *>$null
        Listo ('Se reinicio la red: ' + (($ads | ForEach-Object { $_.Name }) -join ', ') + '. Puede tardar unos segundos en volver.')
        """;

    /// <summary>
    /// Falla is called if the WlanSvc service is missing, before any adapter is touched. An adapter
    /// is treated as Wi-Fi if its NdisPhysicalMedium is 9 or its PhysicalMediaType matches the
    /// regex 802\.11, where the dot is escaped to match literally. Unlike NetworkAdapter, disabled
    /// adapters are included here: they are enabled instead of restarted, and every other match is
    /// restarted. The message is the same no matter how many adapters matched.
    /// </summary>
    public const string Wifi = """
        if (-not (Get-Service -Name WlanSvc -ErrorAction SilentlyContinue)) { Falla 'Esta PC no tiene Wi-Fi (no esta el servicio de redes inalambricas).' }
        Reiniciar-Servicio 'WlanSvc' 'Automatic' | Out-Null
        $wifi = @(Get-NetAdapter -Physical -ErrorAction SilentlyContinue | Where-Object { $_.NdisPhysicalMedium -eq 9 -or $_.PhysicalMediaType -match '802\.11' })
        if (-not $wifi.Count) { Falla 'No se encontro ninguna placa Wi-Fi. Si es USB, proba desconectarla y volver a conectarla.' }
        foreach ($a in $wifi) {
          if ($a.Status -eq 'Disabled') { Enable-NetAdapter -Name $a.Name -Confirm:$false -ErrorAction SilentlyContinue }
          else { Restart-NetAdapter -Name $a.Name -Confirm:$false -ErrorAction SilentlyContinue }
        }
        Listo 'Servicio y placa Wi-Fi reiniciados. Si sigue sin ver redes, revisa que no este activado el modo avion.'
        """;

    /// <summary>
    /// This uses the same adapter selection as NetworkAdapter, physical adapters that are not
    /// Disabled. Each adapter's DNS server list is reset by interface index so that it returns to
    /// automatic, and then the DNS client cache is cleared. An empty selection ends in Falla before
    /// anything changes.
    /// </summary>
    public const string DnsReset = """
        $ads = @(Get-NetAdapter -Physical -ErrorAction SilentlyContinue | Where-Object { $_.Status -ne 'Disabled' })
        if (-not $ads.Count) { Falla 'No se encontro ninguna placa de red fisica activa.' }
        foreach ($a in $ads) { Set-DnsClientServerAddress -InterfaceIndex $a.ifIndex -ResetServerAddresses -ErrorAction SilentlyContinue }
        Clear-DnsClientCache -ErrorAction SilentlyContinue
        Listo 'DNS en automatico en todas las placas de red y cache DNS vaciada.'
        """;

    /// <summary>
    /// ProxyEnable is read before it is overwritten, so the message can tell whether a proxy had
    /// been on. The script writes 0 either way and removes ProxyServer and AutoConfigURL in one
    /// call. If ProxyEnable was absent, $antes is null, "-eq 1" is false, and the second message is
    /// shown.
    /// </summary>
    public const string Proxy = """
        $k = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\Internet Settings'
        $antes = (Get-ItemProperty -Path $k -ErrorAction SilentlyContinue).ProxyEnable
        Set-ItemProperty -Path $k -Name ProxyEnable -Value 0 -Type DWord
        Remove-ItemProperty -Path $k -Name ProxyServer,AutoConfigURL -ErrorAction SilentlyContinue
        netsh winhttp reset proxy *>$null
        if ($antes -eq 1) { Listo 'Habia un proxy activo y se quito.' }
        else { Listo 'No habia proxy manual; se limpio igual la configuracion de proxy del sistema.' }
        """;

    /// <summary>
    /// Five network reset commands run in sequence, each with all output discarded. Their exit
    /// codes are not checked. Since there is no failure branch, the script asks for a reboot every
    /// time it reaches the end.
    /// </summary>
    public const string NetworkStack = """
        ipconfig /flushdns *>$null
        netsh winhttp reset proxy *>$null
        netsh winsock reset *>$null
        netsh int ip reset *>$null
        netsh int ipv6 reset *>$null
        Listo 'Red restablecida. Reinicia la PC para que termine de aplicarse.'
        """;

    /// <summary>
    /// Candidates are sorted descending on the Boolean "Status -eq 'Up'", so connected adapters are
    /// checked first. For example, Ethernet 2 (Disconnected) and Ethernet (Up) are checked in the
    /// order Ethernet, then Ethernet 2. The first adapter with a matching advanced property wins.
    /// The regex accepts the keyword SpeedDuplex with an optional leading asterisk, or an English
    /// or Spanish display name, where "." in D.plex matches any character. The first valid value
    /// containing Auto is applied, and the adapter is disabled and then re-enabled after 2 seconds.
    /// </summary>
    public const string EthernetDuplex = """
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
        """;

    /// <summary>
    /// Every explorer process is force-stopped before Volver-Explorer is called. The script has no
    /// check and no failure branch.
    /// </summary>
    public const string Explorer = """
        Stop-Process -Name explorer -Force -ErrorAction SilentlyContinue
        Volver-Explorer
        Listo 'Explorador reiniciado.'
        """;

    /// <summary>
    /// All four shell host processes are stopped in a single call, and names that are not running
    /// are ignored through SilentlyContinue. An 800 ms pause comes before the two packages are
    /// re-registered. The results of Reregistrar-App are discarded, so the success message does not
    /// depend on them.
    /// </summary>
    public const string StartMenu = """
        Stop-Process -Name StartMenuExperienceHost,SearchHost,SearchApp,ShellExperienceHost -Force -ErrorAction SilentlyContinue
        Start-Sleep -Milliseconds 800
        Reregistrar-App 'Microsoft.Windows.StartMenuExperienceHost' | Out-Null
        Reregistrar-App 'Microsoft.Windows.ShellExperienceHost' | Out-Null
        Listo 'Menu Inicio y buscador reiniciados. Proba abrirlos de nuevo.'
        """;

    /// <summary>
    /// Explorer is stopped, and the script waits 300 ms before deleting the cache files. The older
    /// IconCache.db in LOCALAPPDATA is deleted, along with every iconcache*.db in the Explorer
    /// folder. Only after the deletion are Volver-Explorer and ie4uinit -show run.
    /// </summary>
    public const string IconCache = """
        Stop-Process -Name explorer -Force -ErrorAction SilentlyContinue
        Start-Sleep -Milliseconds 300
        Remove-Item -Path (Join-Path $env:LOCALAPPDATA 'IconCache.db') -Force -ErrorAction SilentlyContinue
        Remove-Item -Path (Join-Path $env:LOCALAPPDATA 'Microsoft\Windows\Explorer\iconcache*.db') -Force -ErrorAction SilentlyContinue
        Volver-Explorer
        ie4uinit.exe -show *>$null
        Listo 'Cache de iconos reconstruida.'
        """;

    /// <summary>
    /// This follows the same stop, wait, delete and restart order as IconCache. Only the
    /// thumbcache_*.db files in the Explorer folder are removed.
    /// </summary>
    public const string ThumbnailCache = """
        Stop-Process -Name explorer -Force -ErrorAction SilentlyContinue
        Start-Sleep -Milliseconds 300
        Remove-Item -Path (Join-Path $env:LOCALAPPDATA 'Microsoft\Windows\Explorer\thumbcache_*.db') -Force -ErrorAction SilentlyContinue
        Volver-Explorer
        Listo 'Cache de miniaturas limpiada: se van a regenerar al abrir cada carpeta.'
        """;

    /// <summary>
    /// Falla is called if WSearch does not exist. A Disabled startup type is changed to Automatic
    /// before the stop, so the later Start-Service is not blocked by it. SetupCompletedSuccessfully
    /// is set to 0, and the top-level files whose names start with Windows are deleted from the
    /// index data folder. SearchHost and SearchApp are killed after the service starts. A final
    /// status check other than Running ends in Falla.
    /// </summary>
    public const string SearchIndex = """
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
        """;

    /// <summary>
    /// The PushNotifications key is created if it is missing, so that ToastEnabled can be written
    /// there. WpnService is restarted with Automatic startup. Every service matching the wildcard
    /// WpnUserService_* is then restarted separately, with warnings dropped. The script has no
    /// failure branch.
    /// </summary>
    public const string Notifications = """
        $k = 'HKCU:\Software\Microsoft\Windows\CurrentVersion\PushNotifications'
        if (-not (Test-Path $k)) { New-Item -Path $k -Force | Out-Null }
        Set-ItemProperty -Path $k -Name ToastEnabled -Value 1 -Type DWord
        Reiniciar-Servicio 'WpnService' 'Automatic' | Out-Null
        Get-Service -Name 'WpnUserService_*' -ErrorAction SilentlyContinue | ForEach-Object { Restart-Service -Name $_.Name -Force -ErrorAction SilentlyContinue 3>$null }
        Listo 'Notificaciones activadas y servicios reiniciados. Si siguen sin aparecer, revisa que no este activo No molestar.'
        """;

    /// <summary>
    /// The policy value AllowClipboardHistory is removed from HKLM. The user's Clipboard key is
    /// ensured with New-Item -Force, and EnableClipboardHistory is set to 1 in it. Each service
    /// matching cbdhsvc_* is restarted with warnings discarded. The script ends with Listo and has
    /// no failure branch.
    /// </summary>
    public const string Clipboard = """
        Remove-ItemProperty -Path 'HKLM:\SOFTWARE\Policies\Microsoft\Windows\System' -Name AllowClipboardHistory -ErrorAction SilentlyContinue
        New-Item -Path 'HKCU:\Software\Microsoft\Clipboard' -Force | Out-Null
        Set-ItemProperty -Path 'HKCU:\Software\Microsoft\Clipboard' -Name EnableClipboardHistory -Type DWord -Value 1
        Get-Service -Name 'cbdhsvc_*' -ErrorAction SilentlyContinue | ForEach-Object { Restart-Service -Name $_.Name -Force -ErrorAction SilentlyContinue 3>$null }
        Listo 'Portapapeles reiniciado e historial activado (Win + V).'
        """;

    /// <summary>
    /// The FontCache service is stopped before its cache folder contents are deleted recursively
    /// and FNTCACHE.DAT is removed. It is then restarted through Reiniciar-Servicio with Automatic
    /// startup, and the result is discarded. The success message is always the same and asks for a
    /// reboot.
    /// </summary>
    public const string FontCache = """
        Stop-Service -Name FontCache -Force -ErrorAction SilentlyContinue 3>$null
        Remove-Item -Path (Join-Path $env:SystemRoot 'ServiceProfiles\LocalService\AppData\Local\FontCache\*') -Recurse -Force -ErrorAction SilentlyContinue
        Remove-Item -Path (Join-Path $env:SystemRoot 'System32\FNTCACHE.DAT') -Force -ErrorAction SilentlyContinue
        Reiniciar-Servicio 'FontCache' 'Automatic' | Out-Null
        Listo 'Cache de fuentes borrada. Reinicia la PC para que se reconstruya.'
        """;

    /// <summary>
    /// $LASTEXITCODE holds the exit code of the most recent native command. The first check
    /// therefore reads the code from the first resync. On a nonzero code, the service is restarted
    /// and resync is tried once more after 2 seconds. The second check reads the retry's code, or
    /// the first code again when no retry ran. The message shows the local time, for example "Hora
    /// sincronizada: 14:05:09".
    /// </summary>
    public const string TimeSync = """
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
        """;

    // Limpia los ajustes que puso DallaTo y que pueden romper OBS.
    public const string Obs = """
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
        """;

    /// <summary>
    /// The return value of Reregistrar-App chooses the path. When it is falsy, wsreset -i is
    /// started hidden without waiting, Listo reports a reinstall, and exit 0 stops the script so
    /// the later lines never run. Otherwise wsreset runs visibly and is waited on for up to 60000
    /// ms. Because the Boolean from WaitForExit is discarded, the success message also follows a
    /// timeout.
    /// </summary>
    public const string MicrosoftStore = """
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
        """;

    /// <summary>
    /// The presence check uses -AllUsers, so a package installed for any account is enough to
    /// continue, and none at all ends in Falla. When the Reset-AppxPackage command exists, the
    /// current user's package is reset. Otherwise the script falls back to Reregistrar-App. The
    /// Listo message follows either path.
    /// </summary>
    public const string WindowsSecurity = """
        $p = Get-AppxPackage -AllUsers -Name 'Microsoft.SecHealthUI' -ErrorAction SilentlyContinue | Select-Object -First 1
        if (-not $p) { Falla 'La app Seguridad de Windows no esta instalada (puede haberla quitado un debloat).' }
        Stop-Process -Name SecHealthUI -Force -ErrorAction SilentlyContinue
        if (Get-Command Reset-AppxPackage -ErrorAction SilentlyContinue) {
          Get-AppxPackage -Name 'Microsoft.SecHealthUI' -ErrorAction SilentlyContinue | Reset-AppxPackage -ErrorAction SilentlyContinue
        } else { Reregistrar-App 'Microsoft.SecHealthUI' | Out-Null }
        Listo 'Seguridad de Windows restablecida. Proba abrirla de nuevo.'
        """;

    /// <summary>
    /// The NoControlPanel policy value is removed from both the HKCU and HKLM Explorer policy keys,
    /// and the Settings process is stopped. The result of Reregistrar-App alone decides between
    /// Falla and Listo.
    /// </summary>
    public const string SettingsApp = """
        foreach ($raiz in 'HKCU:','HKLM:') {
          Remove-ItemProperty -Path ($raiz + '\Software\Microsoft\Windows\CurrentVersion\Policies\Explorer') -Name NoControlPanel -ErrorAction SilentlyContinue
        }
        Stop-Process -Name SystemSettings -Force -ErrorAction SilentlyContinue
        if (-not (Reregistrar-App 'windows.immersivecontrolpanel')) { Falla 'No se encontro la app Configuracion en esta PC.' }
        Listo 'Configuracion re-registrada. Proba abrirla de nuevo.'
        """;

    // Cierra la Game Bar y reinicia los servicios de Xbox y de Gaming Services.
    public const string Xbox = """
        Stop-Process -Name GameBar,GameBarFTServer,XboxPcApp -Force -ErrorAction SilentlyContinue
        $ok = 0
        foreach ($n in 'XblAuthManager','XblGameSave','XboxNetApiSvc','XboxGipSvc') { if (Reiniciar-Servicio $n 'Manual') { $ok++ } }
        foreach ($n in 'GamingServices','GamingServicesNet') { Reiniciar-Servicio $n 'Automatic' | Out-Null }
        Listo ('Servicios de Xbox reiniciados (' + $ok + ' activos). Si las capturas siguen sin guardarse, revisa que no tengas activo el tweak que desactiva Game DVR.')
        """;

    // Devuelve los servicios de Xbox a su inicio de fábrica (Manual) y arranca Gaming Services.
    public const string XboxServicesDisabled = """
        foreach ($n in 'xbgm','XblAuthManager','XblGameSave','XboxGipSvc','XboxNetApiSvc') {
          if (Get-Service -Name $n -ErrorAction SilentlyContinue) { sc.exe config $n start= demand *>$null }
        }
        foreach ($n in 'GamingServices','GamingServicesNet') {
          if (Get-Service -Name $n -ErrorAction SilentlyContinue) { sc.exe config $n start= auto *>$null; Start-Service -Name $n -ErrorAction SilentlyContinue }
        }
        Start-Service -Name XblAuthManager -ErrorAction SilentlyContinue
        Listo 'Servicios de Xbox habilitados de nuevo (inicio Manual, como vienen de fabrica).'
        """;

    /// <summary>
    /// Disabled services are set to Manual before they are stopped, so they can be started again
    /// later. Old .old folders are deleted before the renames, because a rename fails if the target
    /// name already exists. If SoftwareDistribution is still present after the rename attempt, only
    /// its Download contents are cleared. The qmgr*.dat files are deleted. Then cryptsvc, bits and
    /// wuauserv are started in that order, and only wuauserv's status is checked.
    /// </summary>
    public const string WindowsUpdate = """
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
        """;

    // DISM y SFC, el reparador estándar de Windows. DISM baja los archivos sanos si hay red.
    public const string SystemFiles = """
        $d = Start-Process -FilePath dism.exe -ArgumentList '/Online','/Cleanup-Image','/RestoreHealth','/NoRestart' -Wait -PassThru -WindowStyle Hidden
        $s = Start-Process -FilePath sfc.exe -ArgumentList '/scannow' -Wait -PassThru -WindowStyle Hidden
        if ($d.ExitCode -ne 0 -and $s.ExitCode -ne 0) { Falla 'DISM y SFC no pudieron terminar. Revisa que haya internet (DISM descarga los archivos sanos de Windows Update) y volve a intentar.' }
        if ($d.ExitCode -ne 0) { Listo 'SFC termino; DISM no pudo descargar la imagen sana (sin internet?). Reinicia la PC.' }
        else { Listo 'Imagen de Windows y archivos del sistema revisados y reparados. Reinicia la PC.' }
        """;

    /// <summary>
    /// Labels are collected in $ok only for DPS and WerSvc, and only when Reiniciar-Servicio
    /// returns a truthy value. The results of the two Wdi host services are discarded and do not
    /// affect the outcome. Falla happens only when both labelled services fail. For example, if DPS
    /// succeeds and WerSvc fails, the message is "Servicios activos: directivas de diagnostico."
    /// </summary>
    public const string Diagnostics = """
        $ok = @()
        if (Reiniciar-Servicio 'DPS' 'Automatic') { $ok += 'directivas de diagnostico' }
        if (Reiniciar-Servicio 'WerSvc' 'Manual') { $ok += 'reporte de errores' }
        Reiniciar-Servicio 'WdiServiceHost' 'Manual' | Out-Null
        Reiniciar-Servicio 'WdiSystemHost' 'Manual' | Out-Null
        if (-not $ok.Count) { Falla 'No se pudieron arrancar los servicios de diagnostico. Reinicia la PC y volve a intentar.' }
        Listo ('Servicios activos: ' + ($ok -join ', ') + '.')
        """;

    /// <summary>
    /// Peso sums the Length of every file under a root recursively, hidden files included, and an
    /// empty or missing root yields a null Sum that [double] turns into 0. The four roots are
    /// measured, their top-level children are deleted recursively, and they are measured again.
    /// Files still in use stay and reduce the freed figure. The difference is clamped at 0, divided
    /// by 1MB and rounded. For example, 524288000 bytes before and 104857600 bytes after gives 400
    /// MB.
    /// </summary>
    public const string QuickCleanup = """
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
        """;
}
