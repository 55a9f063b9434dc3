/*
 * View models and plain data shapes behind the system-tool screens: guided fixes, the disk cleaner
 * and drive usage, the app installer, the startup manager, the uninstaller with its leftovers, and
 * startup backups. Each Vm class wraps a Def or Dto whose values it republishes through
 * getter-only properties, and keeps its own mutable UI state in private fields. Those fields
 * change only through VmBase.Set, and each setter then raises the names of the computed properties
 * that read the same field, so bound views refresh together. Colors come from Ui.ThemeBrush, which
 * is called with a theme key and a literal color.
 */
using System;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services;

namespace DallaTo.Services.SystemTools
{
    // ================= View models ====================================

    public class VmBase : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Compares with EqualityComparer&lt;T&gt;.Default and returns false without raising
        /// anything when the value is unchanged. Setters rely on that result to raise dependent
        /// names only after a real change: assigning IsRunning = true twice raises IsRunning,
        /// ButtonText and CanRun once.
        /// </summary>
        protected bool Set<T>(ref T field, T value, string propertyName)
        {
            if (System.Collections.Generic.EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(propertyName);
            return true;
        }
        protected void Raise(string propertyName)
        {
            // The handler is copied to a local first, so a subscriber removed between the null
            // check and the call cannot leave a null delegate to invoke.
            var h = PropertyChanged;
            if (h != null) h(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Outcome of one fix run; the Success and Fail factories set Ok, and Fail defaults Detail to
    /// null and ElapsedMs to 0 when they are not given.
    /// </summary>
    public class FixRunResult
    {
        public bool Ok { get; set; }
        public string Summary { get; set; }
        public string Detail { get; set; }
        public int ElapsedMs { get; set; }

        public static FixRunResult Success(string summary, string detail, int elapsedMs)
        {
            return new FixRunResult { Ok = true, Summary = summary, Detail = detail, ElapsedMs = elapsedMs };
        }

        public static FixRunResult Fail(string summary, string detail = null, int elapsedMs = 0)
        {
            return new FixRunResult { Ok = false, Summary = summary, Detail = detail, ElapsedMs = elapsedMs };
        }
    }

    /// <summary>Un arreglo guiado: su script corre tras el preludio comun de FixService.</summary>
    public class FixDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string Icon { get; set; }
        /// <summary>"seguro" salvo que el arreglo diga otra cosa; solo los demas piden confirmacion.</summary>
        public string Risk { get; set; }
        public string Script { get; set; }
        public int TimeoutMs { get; set; }
        public bool LongRunning { get; set; }
        public bool RequiresRestart { get; set; }
        public FixDef() { Risk = "seguro"; }
    }

    /// <summary>
    /// Def values are republished through getter-only properties that raise no change events; only
    /// the run state (IsRunning, StatusText, StatusKind, Detail, LastRunText) notifies the view.
    /// </summary>
    public class FixItemVm : VmBase
    {
        public FixDef Def { get; private set; }
        private bool _running;
        private string _statusText;
        private string _statusKind;
        private string _detail;
        private string _lastRunText;

        public FixItemVm(FixDef def) { Def = def; }

        public string Id { get { return Def.Id; } }
        public string Name { get { return Def.Name; } }
        public string Description { get { return Def.Description; } }
        public string Category { get { return Def.Category; } }
        public string Risk { get { return Def.Risk; } }
        public string RiskLabel { get { return Ui.RiskText(Def.Risk); } }
        /// <summary>
        /// Exact, case-sensitive comparison: any Risk other than "seguro", including null or
        /// "Seguro", shows the risk badge.
        /// </summary>
        public bool IsRiskVisible { get { return Def.Risk != "seguro"; } }
        /// <summary>
        /// Only the exact value "riesgoso" counts as risky, so a third value such as one that is
        /// neither "seguro" nor "riesgoso" is shown but not flagged.
        /// </summary>
        public bool IsRisky { get { return Def.Risk == "riesgoso"; } }
        public Brush RiskBrush { get { return Ui.RiskSoftBrush(Def.Risk); } }
        public Brush RiskTextBrush { get { return Ui.RiskBrush(Def.Risk); } }
        public bool RequiresRestart { get { return Def.RequiresRestart; } }
        public bool LongRunning { get { return Def.LongRunning; } }
        public Geometry IconGeometry { get { return IconHelper.Get(Def.Icon); } }

        public bool IsRunning
        {
            get { return _running; }
            // ButtonText and CanRun both read _running, so they are raised with it.
            set { if (Set(ref _running, value, "IsRunning")) { Raise("ButtonText"); Raise("CanRun"); } }
        }
        public string ButtonText { get { return _running ? "Ejecutando..." : "Ejecutar"; } }
        public bool CanRun { get { return !_running; } }

        public string StatusText
        {
            get { return _statusText; }
            // HasStatus is derived from this text and must be re-read on every change; a null or
            // empty text hides the status line.
            set { if (Set(ref _statusText, value, "StatusText")) { Raise("HasStatus"); Raise("StatusBrush"); } }
        }
        public bool HasStatus { get { return !string.IsNullOrEmpty(_statusText); } }
        public string StatusKind
        {
            get { return _statusKind; }
            set { if (Set(ref _statusKind, value, "StatusKind")) { Raise("StatusBrush"); } }
        }
        public Brush StatusBrush
        {
            get
            {
                // A null or unrecognized kind falls to the default branch, which gives the muted
                // text brush; "ok", "error" and "running" are the only kinds with their own color.
                switch (_statusKind)
                {
                    case "ok": return Ui.ThemeBrush("SuccessBrush", Color.FromRgb(0x34, 0xD3, 0x99));
                    case "error": return Ui.ThemeBrush("DangerBrush", Color.FromRgb(0xF8, 0x71, 0x71));
                    case "running": return Ui.ThemeBrush("Accent2Brush", Color.FromRgb(0x22, 0xD3, 0xEE));
                    default: return Ui.ThemeBrush("TextMutedBrush", Color.FromRgb(0x77, 0x80, 0x9A));
                }
            }
        }
        public string Detail
        {
            get { return _detail; }
            // Detail and LastRunText have no computed dependents, so only their own names are
            // raised.
            set { Set(ref _detail, value, "Detail"); }
        }
        public string LastRunText
        {
            get { return _lastRunText; }
            set { Set(ref _lastRunText, value, "LastRunText"); }
        }
    }

    // ================= Limpiador de equipo ==============================

    public class CleanCategoryDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public string NeedsClosed { get; set; }
        public string Kind { get; set; }
        public System.Collections.Generic.List<string> Paths { get; set; }
        public string Filter { get; set; }
        public bool RequiresAdmin { get; set; }
        /// <summary>
        /// Kind starts as "files" and Paths as an empty list, so a category built with no paths has
        /// a non-null list to iterate.
        /// </summary>
        public CleanCategoryDef() { Kind = "files"; Paths = new System.Collections.Generic.List<string>(); }
    }

    /// <summary>
    /// Cleaner row: SizeBytes and Selected are the mutable state; everything else comes from Def.
    /// </summary>
    public class CleanCategoryVm : VmBase
    {
        public CleanCategoryDef Def { get; private set; }
        private long _sizeBytes;
        private bool _selected;

        /// <summary>
        /// New categories start selected; the field is set directly because nothing is bound yet
        /// during construction.
        /// </summary>
        public CleanCategoryVm(CleanCategoryDef def) { Def = def; _selected = true; }

        public string Id { get { return Def.Id; } }
        public string Name { get { return Def.Name; } }
        public string Description { get { return Def.Description; } }
        public string NeedsClosed { get { return Def.NeedsClosed; } }
        public bool HasClosedNote { get { return !string.IsNullOrEmpty(Def.NeedsClosed); } }
        public Geometry IconGeometry { get { return IconHelper.Get(Def.Icon); } }

        public long SizeBytes
        {
            get { return _sizeBytes; }
            // SizeText and HasSize are both computed from _sizeBytes and are raised with it.
            set { if (Set(ref _sizeBytes, value, "SizeBytes")) { Raise("SizeText"); Raise("HasSize"); } }
        }
        public bool Selected
        {
            get { return _selected; }
            set { Set(ref _selected, value, "Selected"); }
        }
        public string SizeText { get { return Ui.FormatBytes(_sizeBytes); } }
        /// <summary>
        /// Only a positive size counts, so zero or a negative value hides the size text.
        /// </summary>
        public bool HasSize { get { return _sizeBytes > 0; } }
    }

    /// <summary>
    /// All values are supplied by the caller; PercentUsed is not recomputed here from UsedGb and
    /// TotalGb.
    /// </summary>
    public class DriveUsage
    {
        public string Letter { get; set; }
        public double UsedGb { get; set; }
        public double FreeGb { get; set; }
        public double TotalGb { get; set; }
        public double PercentUsed { get; set; }

        public string PercentText
        {
            // Format "0" rounds to a whole number, so 89.6 shows as "90%".
            get { return PercentUsed.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%"; }
        }
        public Brush UsedBrush
        {
            get
            {
                // The thresholds test the percent rounded as PercentText shows it. At 75 and above
                // it is warning, at 90 and above danger.
                double shownPercent = Math.Round(PercentUsed, MidpointRounding.AwayFromZero);
                // Example: 89.5 rounds to 90 and gets the danger brush, while 89.4 rounds to 89
                // and gets the warning brush; 74.4 rounds to 74 and stays on success.
                if (shownPercent >= 90) return Ui.ThemeBrush("DangerBrush", Color.FromRgb(0xF8, 0x71, 0x71));
                if (shownPercent >= 75) return Ui.ThemeBrush("WarningBrush", Color.FromRgb(0xFB, 0xBF, 0x24));
                return Ui.ThemeBrush("SuccessBrush", Color.FromRgb(0x34, 0xD3, 0x99));
            }
        }
        public string DetailText
        {
            // Format "0.#" keeps at most one decimal and drops a trailing zero: 12.34 becomes
            // "12.3" and 12.0 becomes "12".
            get { return FreeGb.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " GB libres de " + TotalGb.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " GB"; }
        }
    }

    public class CleanScheduleStatus
    {
        public bool Active { get; set; }
        public string Frequency { get; set; }
        public string LastRun { get; set; }
        /// <summary>
        /// Inactive state uses empty strings rather than null for Frequency and LastRun.
        /// </summary>
        public static CleanScheduleStatus Inactive() { return new CleanScheduleStatus { Active = false, Frequency = "", LastRun = "" }; }
    }

    // ================= App installer ======================================

    public class ProgramDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string Icon { get; set; }
        public string Note { get; set; }
        public string VersionHint { get; set; }
        public ProgramInstallKind Kind { get; set; }
        public string PageUrl { get; set; }
        public string DownloadUrl { get; set; }
        public System.Collections.Generic.List<string> DownloadUrls { get; set; }
        public string LinkPattern { get; set; }
        public string GitHubRepo { get; set; }
        public string GitHubAssetSuffix { get; set; }
        public string DownloadFileName { get; set; }
        public string SilentArgs { get; set; }
        public string ZipInstallerPattern { get; set; }
        public System.Collections.Generic.List<string> DetectNames { get; set; }

        /// <summary>
        /// Kind defaults to Exe and both lists start empty, so CanAutoInstall can read
        /// DownloadUrls.Count without a null check on a default-built definition.
        /// </summary>
        public ProgramDef()
        {
            Kind = ProgramInstallKind.Exe;
            DownloadUrls = new System.Collections.Generic.List<string>();
            DetectNames = new System.Collections.Generic.List<string>();
        }

        public bool CanAutoInstall
        {
            // A Web kind can never auto-install; any other kind needs at least one download
            // source. Example: an Exe with only PageUrl set gives false, and the same definition
            // with one entry in DownloadUrls gives true.
            get { return Kind != ProgramInstallKind.Web && (DownloadUrl != null || DownloadUrls.Count > 0 || LinkPattern != null || GitHubRepo != null); }
        }
    }

    public class ProgramProgress
    {
        public string Stage { get; set; }
        public double Percent { get; set; }
        public string Message { get; set; }
    }

    public class ProgramActionResult
    {
        public bool Ok { get; set; }
        /// <summary>
        /// Started is separate from Ok; Fail leaves it false.
        /// </summary>
        public bool Started { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }

        public static ProgramActionResult Fail(string message, string detail = null)
        {
            return new ProgramActionResult { Ok = false, Message = message, Detail = detail };
        }
    }

    public class ProgramDetection
    {
        public bool Installed { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }

    /// <summary>
    /// Installer row: Def supplies the fixed text, and detection, busy and progress state live in
    /// fields whose setters raise the computed properties that depend on them.
    /// </summary>
    public class ProgramVm : VmBase
    {
        public ProgramDef Def { get; private set; }
        private bool _installed;
        private string _detectedText;
        private bool _isBusy;
        private double _percent;
        private string _statusText;
        private string _statusKind;

        public ProgramVm(ProgramDef def) { Def = def; }

        public string Id { get { return Def.Id; } }
        public string Name { get { return Def.Name; } }
        public string Description { get { return Def.Description; } }
        public string Category { get { return Def.Category; } }
        public string Note { get { return Def.Note; } }
        public bool HasNote { get { return !string.IsNullOrEmpty(Def.Note); } }
        public string VersionHint { get { return Def.VersionHint; } }
        public Geometry IconGeometry { get { return IconHelper.Get(Def.Icon); } }
        public bool CanAutoInstall { get { return Def.CanAutoInstall; } }
        public bool MustOpenWeb { get { return !Def.CanAutoInstall; } }

        public string InstallButtonText
        {
            // Busy text wins over both install modes, so a running web-only entry also reads
            // "Trabajando...".
            get { return _isBusy ? "Trabajando..." : (Def.CanAutoInstall ? "Descargar e instalar" : "Abrir sitio oficial"); }
        }

        public bool Installed
        {
            get { return _installed; }
            // InstalledLabel and NotInstalled both read _installed, so they are raised with it.
            set { if (Set(ref _installed, value, "Installed")) { Raise("InstalledLabel"); Raise("NotInstalled"); } }
        }
        public bool NotInstalled { get { return !_installed; } }
        public string InstalledLabel
        {
            get
            {
                if (!_installed) return "No detectado";
                // Example: installed with DetectedText "2.1" gives "Instalado · 2.1"; installed
                // with no detected text gives just "Instalado".
                return string.IsNullOrEmpty(_detectedText) ? "Instalado" : ("Instalado · " + _detectedText);
            }
        }
        public string DetectedText
        {
            get { return _detectedText; }
            // InstalledLabel also includes this text, so it is raised here even when Installed
            // itself is unchanged.
            set { if (Set(ref _detectedText, value, "DetectedText")) { Raise("InstalledLabel"); } }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            // Five computed properties read _isBusy, and each is raised here so the button, cancel
            // control and progress bar switch together.
            set { if (Set(ref _isBusy, value, "IsBusy")) { Raise("CanClick"); Raise("InstallButtonText"); Raise("ShowCancel"); Raise("ShowProgress"); Raise("IsIndeterminate"); } }
        }
        public bool CanClick { get { return !_isBusy; } }
        public bool ShowCancel { get { return _isBusy; } }
        public bool ShowProgress { get { return _isBusy; } }
        /// <summary>
        /// While busy with Percent at 0 or below the bar is indeterminate; the first positive
        /// Percent makes it determinate, which is why the Percent setter also raises this name.
        /// </summary>
        public bool IsIndeterminate { get { return _isBusy && _percent <= 0; } }

        public double Percent
        {
            get { return _percent; }
            set { if (Set(ref _percent, value, "Percent")) { Raise("PercentText"); Raise("IsIndeterminate"); } }
        }
        public string PercentText { get { return Percent.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%"; } }

        public bool HasStatus { get { return !string.IsNullOrEmpty(_statusText); } }
        public string StatusText
        {
            get { return _statusText; }
            // Only HasStatus depends on the text; StatusBrush depends on StatusKind alone and is
            // raised from that setter.
            set { if (Set(ref _statusText, value, "StatusText")) { Raise("HasStatus"); } }
        }
        public string StatusKind
        {
            get { return _statusKind; }
            set { if (Set(ref _statusKind, value, "StatusKind")) { Raise("StatusBrush"); } }
        }
        public Brush StatusBrush
        {
            get
            {
                // Same mapping as FixItemVm: null or unknown kinds get the muted brush.
                switch (_statusKind)
                {
                    case "ok": return Ui.ThemeBrush("SuccessBrush", Color.FromRgb(0x34, 0xD3, 0x99));
                    case "error": return Ui.ThemeBrush("DangerBrush", Color.FromRgb(0xF8, 0x71, 0x71));
                    case "running": return Ui.ThemeBrush("Accent2Brush", Color.FromRgb(0x22, 0xD3, 0xEE));
                    default: return Ui.ThemeBrush("TextMutedBrush", Color.FromRgb(0x77, 0x80, 0x9A));
                }
            }
        }
    }

    // ================= Startup manager ====================================

    /// <summary>Un elemento tal como lo emite el script de listado (ConvertTo-Json).</summary>
    public class StartupItemDto
    {
        public string Name { get; set; }
        public string Command { get; set; }
        public string Source { get; set; }
        public string Location { get; set; }
        public string ValueName { get; set; }
        public string Kind { get; set; }
        public bool Enabled { get; set; }
        public bool Running { get; set; }
    }

    /// <summary>
    /// Enabled and Running are copied from the Dto once in the constructor; later changes go only
    /// to the fields, so Dto keeps the values it was listed with.
    /// </summary>
    public class StartupItemVm : VmBase
    {
        public StartupItemDto Dto { get; private set; }
        public string Id { get; set; }
        private bool _enabled;
        private bool _running;
        private bool _busy;

        public StartupItemVm(StartupItemDto dto) { Dto = dto; _enabled = dto.Enabled; _running = dto.Running; }

        public string Name { get { return Dto.Name; } }
        public string Command { get { return Dto.Command; } }
        public string SourceLabel
        {
            get
            {
                if (Dto.Kind == "task") return "Tarea programada";
                // Kind is matched case-sensitively but Source ignoring case; a startup-folder item
                // whose Source is anything but "CommonStartup" is labeled as per-user.
                if (Dto.Kind == "startup-folder") return string.Equals(Dto.Source, "CommonStartup", StringComparison.OrdinalIgnoreCase) ? "Inicio (equipo)" : "Inicio (usuario)";
                // Any Kind other than "task" or "startup-folder", including null, is treated as a
                // registry entry, and only Source "HKLM" counts as machine-wide.
                return string.Equals(Dto.Source, "HKLM", StringComparison.OrdinalIgnoreCase) ? "Registro (equipo)" : "Registro (usuario)";
            }
        }
        public string Location { get { return Dto.Location; } }
        public string Kind { get { return Dto.Kind; } }
        public Geometry KindIcon
        {
            get
            {
                if (Dto.Kind == "task") return IconHelper.Get("calendar-clock");
                if (Dto.Kind == "startup-folder") return IconHelper.Get("folder");
                return IconHelper.Get("settings");
            }
        }

        public bool Enabled
        {
            get { return _enabled; }
            // EnabledLabel and EnabledBrush both read _enabled, so they are raised with it.
            set { if (Set(ref _enabled, value, "Enabled")) { Raise("EnabledLabel"); Raise("EnabledBrush"); } }
        }
        public bool Running
        {
            get { return _running; }
            set { Set(ref _running, value, "Running"); }
        }
        public bool Busy
        {
            get { return _busy; }
            // CanInteract is the inverse of _busy and is raised whenever it changes.
            set { if (Set(ref _busy, value, "Busy")) { Raise("CanInteract"); } }
        }
        public bool CanInteract { get { return !_busy; } }
        public string EnabledLabel { get { return _enabled ? "Activado" : "Desactivado"; } }
        public Brush EnabledBrush
        {
            get { return _enabled ? Ui.ThemeBrush("SuccessBrush", Color.FromRgb(0x34, 0xD3, 0x99)) : Ui.ThemeBrush("TextMutedBrush", Color.FromRgb(0x77, 0x80, 0x9A)); }
        }

        public string Impact
        {
            get
            {
                // Concatenating a null Name or Command yields an empty part, so the text is
                // lowercased without a null check.
                string text = (Dto.Name + " " + Dto.Command).ToLowerInvariant();
                string[] highHints = new string[] { "steam", "discord", "onedrive", "dropbox", "adobe", "creative cloud", "teams", "slack", "spotify", "epic", "battle.net", "razer", "logitech", "corsair", "armoury", "nvidia", "radeon", "amd software", "surfshark", "vpn", "zoom", "skype", "google drive", "icloud", "utorrent", "qbittorrent" };
                // The high list is checked before the low list, so a match in both wins as "Alto":
                // "discord updater" contains "discord" and is high even though it also contains
                // "updater". Matches are plain substrings, so they also hit inside longer words.
                foreach (string hint in highHints) if (text.Contains(hint)) return "Alto";
                string[] lowHints = new string[] { "update", "updater", "helper", "telemetry", "crash", "reporter", "java", "acrotray", "jusched" };
                foreach (string hint in lowHints) if (text.Contains(hint)) return "Bajo";
                return "Medio";
            }
        }
        public Brush ImpactBrush
        {
            // Recomputes Impact on each read: "Alto" maps to danger, "Bajo" to success and "Medio"
            // to warning.
            get { return Impact == "Alto" ? Ui.ThemeBrush("DangerBrush", Color.FromRgb(0xF8, 0x71, 0x71)) : (Impact == "Bajo" ? Ui.ThemeBrush("SuccessBrush", Color.FromRgb(0x34, 0xD3, 0x99)) : Ui.ThemeBrush("WarningBrush", Color.FromRgb(0xFB, 0xBF, 0x24))); }
        }
        public Brush ImpactSoftBrush
        {
            // The soft variants use the same three colors with alpha 0x1F for a faint background.
            get { return Impact == "Alto" ? Ui.ThemeBrush("DangerSoftBrush", Color.FromArgb(0x1F, 0xF8, 0x71, 0x71)) : (Impact == "Bajo" ? Ui.ThemeBrush("SuccessSoftBrush", Color.FromArgb(0x1F, 0x34, 0xD3, 0x99)) : Ui.ThemeBrush("WarningSoftBrush", Color.FromArgb(0x1F, 0xFB, 0xBF, 0x24))); }
        }

        public bool Risky
        {
            get
            {
                string text = (Dto.Name + " " + Dto.Command).ToLowerInvariant();
                // Substring matches on the lowercased name and command; some hints, such as
                // "onedrive" and "nvidia", are also in the high-impact list, so one item can be
                // both high impact and risky.
                string[] riskyHints = new string[] { "defender", "windows security", "avast", "avg", "norton", "mcafee", "kaspersky", "bitdefender", "eset", "malwarebytes", "nvidia", "radeon", "amd software", "realtek", "synaptics", "intel graphics", "onedrive", "dropbox", "google drive" };
                foreach (string hint in riskyHints) if (text.Contains(hint)) return true;
                return false;
            }
        }
        public string RiskMessage
        {
            get
            {
                // Non-risky items get an empty message, not null.
                if (!Risky) return "";
                string text = (Dto.Name + " " + Dto.Command).ToLowerInvariant();
                // Checks run in order: sync apps first, then security apps, then everything else
                // falls to the driver/vendor message. Example: "nvidia container" is risky via
                // "nvidia", matches neither of the first two checks and gets the driver message.
                if (text.Contains("onedrive") || text.Contains("dropbox") || text.Contains("google drive")) return "Es una app de sincronizacion: si la desactivas pueden dejar de subirse tus archivos automaticamente.";
                if (text.Contains("defender") || text.Contains("security") || text.Contains("avast") || text.Contains("avg") || text.Contains("norton") || text.Contains("mcafee") || text.Contains("kaspersky") || text.Contains("bitdefender") || text.Contains("eset") || text.Contains("malwarebytes")) return "Es una app de seguridad: si la desactivas, tu PC puede quedar menos protegida.";
                return "Parece un componente de driver o del fabricante: si lo desactivas pueden dejar de funcionar atajos o perfiles del equipo.";
            }
        }
        public bool HasCommand { get { return !string.IsNullOrEmpty(Dto.Command); } }
        /// <summary>
        /// Location on the first line and Command on the second.
        /// </summary>
        public string Tooltip { get { return Dto.Location + Environment.NewLine + Dto.Command; } }
    }

    // ================= Uninstaller =========================================

    public class InstalledProgram
    {
        public string Name { get; set; }
        public string Publisher { get; set; }
        public string Version { get; set; }
        public string InstallDate { get; set; }
        public long EstimatedSizeBytes { get; set; }
        public string InstallLocation { get; set; }
        public string UninstallString { get; set; }
        public string QuietUninstallString { get; set; }
        public string KeyPath { get; set; }
        public string Hive { get; set; }
        public bool IsWow64 { get; set; }

        /// <summary>
        /// A size of 0 or below shows the unknown-size text instead of formatting bytes.
        /// </summary>
        public string SizeText { get { return EstimatedSizeBytes <= 0 ? "Tamano desconocido" : Ui.FormatBytes(EstimatedSizeBytes); } }
        public string DateText
        {
            get
            {
                // The length check runs before Trim, so a padded seven-character value passes it
                // and is then returned trimmed and unchanged.
                if (string.IsNullOrWhiteSpace(InstallDate) || InstallDate.Length < 8) return "";
                string digits = InstallDate.Trim();
                // Only exactly eight characters are reordered, from the AAAAMMDD layout to
                // DD/MM/AAAA; the characters are not checked to be digits, and any other length is
                // returned as trimmed.
                if (digits.Length == 8)
                {
                    string year = digits.Substring(0, 4);
                    string month = digits.Substring(4, 2);
                    string day = digits.Substring(6, 2);
                    return day + "/" + month + "/" + year;
                }
                return digits;
            }
        }
        public string Summary
        {
            get
            {
                string publisher = string.IsNullOrEmpty(Publisher) ? "Editor desconocido" : Publisher;
                string version = string.IsNullOrEmpty(Version) ? "" : (" · v" + Version);
                return publisher + version;
            }
        }
        /// <summary>
        /// A null Name or Publisher contributes an empty part, so the text is still lowercase and
        /// searchable.
        /// </summary>
        public string SearchText { get { return (Name + " " + Publisher).ToLowerInvariant(); } }
        /// <summary>
        /// The first character uppercased, or "?" when Name is null or empty.
        /// </summary>
        public string Initial { get { return string.IsNullOrEmpty(Name) ? "?" : Name.Substring(0, 1).ToUpperInvariant(); } }
    }

    /// <summary>
    /// Only Selected raises change events; the other properties are plain auto-properties, and
    /// unlike CleanCategoryVm the row starts unselected.
    /// </summary>
    public class LeftoverItemVm : VmBase
    {
        public string Kind { get; set; }
        public string Path { get; set; }
        public string Display { get; set; }
        public long SizeBytes { get; set; }
        public string KeyHive { get; set; }
        public string KeySubPath { get; set; }
        public bool KeyWow64 { get; set; }

        private bool _selected;

        public string KindLabel
        {
            // "registry" and "file" are matched exactly; any other Kind, including null, is
            // treated as a folder.
            get { return Kind == "registry" ? "Registro" : (Kind == "file" ? "Archivo" : "Carpeta"); }
        }
        public Geometry KindIcon
        {
            get
            {
                if (Kind == "registry") return IconHelper.Get("database");
                if (Kind == "file") return IconHelper.Get("file-text");
                return IconHelper.Get("folder");
            }
        }
        /// <summary>
        /// Registry entries have no byte size, so they show a dash instead of SizeBytes.
        /// </summary>
        public string SizeText { get { return Kind == "registry" ? "—" : Ui.FormatBytes(SizeBytes); } }
        public bool Selected
        {
            get { return _selected; }
            set { Set(ref _selected, value, "Selected"); }
        }
    }

    // ================= Startup backups ====================================

    public class StartupBackup
    {
        public string Id { get; set; }
        public string CreatedAt { get; set; }
        public string Kind { get; set; }
        public string Name { get; set; }
        public string Location { get; set; }
        public string ValueName { get; set; }
        public string Command { get; set; }
        public string FilePath { get; set; }
        public string XmlPath { get; set; }
        public string ApprovedBase64 { get; set; }
        public bool WasEnabled { get; set; }
    }
}
