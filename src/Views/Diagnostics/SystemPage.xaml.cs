/*
 * Shows a system-information page built from two data sources: a snapshot from SystemInfoService
 * and extra hardware data from HardwareProbe. Both are read in the background on the first visit
 * or when Refresh is clicked, stored in _snap and _hw, and turned into a header and six cards.
 * While the page is shown it also subscribes to the shared LiveMonitor. Each Updated event
 * rewrites the CPU, RAM, GPU and disk figures and charts without rebuilding the cards. Leaving the
 * page removes that subscription, and coming back reuses the stored data instead of reading the
 * hardware again. The report builder turns the same stored data into plain text for the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services.Diagnostics;

namespace DallaTo.Views.Diagnostics
{
    public partial class SystemPage : PageBase
    {
        /// <summary>
        /// Primary snapshot, null until the first refresh completes. The card builders read it
        /// without null checks, so they must only run from Populate, after its own null guard.
        /// </summary>
        private SystemSnapshot _snap;
        /// <summary>
        /// Secondary hardware data. Many rows prefer its values and fall back to _snap. After any
        /// completed refresh it is non-null, because a null probe result is replaced with an empty
        /// object.
        /// </summary>
        private HardwareExtra _hw;
        /// <summary>
        /// Time of the last completed read. Used to advance the stored uptime and to stamp the
        /// "actualizado" time in the footer.
        /// </summary>
        private DateTime _dataReadAt;
        /// <summary>
        /// Set once a refresh finishes. OnNavigatedTo uses it together with _snap to skip a new
        /// hardware read.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Guards against overlapping refreshes. A call made while one is running returns at once
        /// without reading anything.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Tracks whether OnLiveStats is subscribed. HookLive and UnhookLive check it so the
        /// handler is never attached twice, which would update the UI twice per tick.
        /// </summary>
        private bool _liveHooked;

        /// <summary>
        /// The chart controls are created by InitializeComponent, so chart setup must come after
        /// it.
        /// </summary>
        public SystemPage()
        {
            InitializeComponent();
            ConfigureCharts();
        }

        /// <summary>
        /// All three charts use a fixed 0 to 100 scale because they plot percentages. Each line is
        /// opaque and each fill is the same hue with a low alpha (42 of 255 for CPU, 36 for RAM and
        /// GPU), so the area under the line stays faint.
        /// </summary>
        private void ConfigureCharts()
        {
            CpuChart.MaxValue = 100;
            CpuChart.LineBrush = Frozen(Color.FromRgb(124, 92, 255));
            CpuChart.FillBrush = Alpha(Color.FromRgb(124, 92, 255), 42);

            RamChart.MaxValue = 100;
            RamChart.LineBrush = Frozen(Color.FromRgb(34, 211, 238));
            RamChart.FillBrush = Alpha(Color.FromRgb(34, 211, 238), 36);

            GpuChart.MaxValue = 100;
            GpuChart.LineBrush = Frozen(Color.FromRgb(52, 211, 153));
            GpuChart.FillBrush = Alpha(Color.FromRgb(52, 211, 153), 36);
        }

        /// <summary>
        /// Freezing makes the brush immutable, so WPF can share it and skip change notification for
        /// it.
        /// </summary>
        private static SolidColorBrush Frozen(Color color)
        {
            var b = new SolidColorBrush(color);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Keeps the RGB channels and replaces only alpha. For example, alpha 36 gives about 14%
        /// opacity.
        /// </summary>
        private static SolidColorBrush Alpha(Color color, byte alpha)
        {
            var b = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// The live hook is attached before anything else on every visit. If data is already
        /// stored, the page is repopulated and seeded with the monitor's current values, which also
        /// recomputes the uptime badge. Otherwise a first read starts.
        /// </summary>
        public override void OnNavigatedTo()
        {
            // En vivo siempre: aunque los datos ya esten cargados, hay que
            // enganchar el monitor para que los numeros no se queden clavados.
            HookLive();

            if (_loaded && _snap != null)
            {
                Populate();
                UpdateLive(LiveMonitor.Instance.Current);
                return;
            }
            // The task is discarded on purpose. RefreshAsync catches and reports its own errors,
            // and it is called with no toast, so an automatic first load stays silent on success.
            _ = RefreshAsync(false);
        }

        /// <summary>
        /// Only the event handler is detached here. The monitor itself is not stopped by this page.
        /// </summary>
        public override void OnNavigatedFrom()
        {
            UnhookLive();
        }

        /// <summary>
        /// Start runs before the handler is attached. If Start throws, the flag stays false, the
        /// warning is logged, and the next navigation tries again.
        /// </summary>
        private void HookLive()
        {
            if (_liveHooked) return;
            try
            {
                LiveMonitor.Instance.Start();
                LiveMonitor.Instance.Updated += OnLiveStats;
                _liveHooked = true;
                // Arranca con los valores ya conocidos, sin esperar un tick.
                UpdateLive(LiveMonitor.Instance.Current);
            }
            catch (Exception ex)
            {
                Log.Warn("SystemPage live: " + ex.Message);
            }
        }

        /// <summary>
        /// Exceptions from removing the handler are swallowed. The flag is still cleared, so a
        /// later HookLive subscribes again.
        /// </summary>
        private void UnhookLive()
        {
            if (!_liveHooked) return;
            try { LiveMonitor.Instance.Updated -= OnLiveStats; } catch { }
            _liveHooked = false;
        }

        /// <summary>
        /// Adapter matching the monitor's Updated event signature.
        /// </summary>
        private void OnLiveStats(LiveStats stats) => UpdateLive(stats);
        /// <summary>
        /// -1 is a sentinel meaning no disk bar has been drawn yet, which forces a draw on the
        /// first reading. It is not reset on unhook, so a returning visit compares against the last
        /// drawn value.
        /// </summary>
        private double _lastDiskPct = -1;

        /// <summary>
        /// Turns one live sample into text and chart updates. A null sample is ignored. Any
        /// exception is logged and swallowed so one bad tick cannot break the event subscription.
        /// </summary>
        private void UpdateLive(LiveStats stats)
        {
            if (stats == null) return;
            try
            {
                CpuValue.Text = HardwareFormat.Percent(stats.Cpu);
                // When the total is known, RAM is shown as used over total, with invariant culture
                // so the decimal mark is a point in every locale. For example, 7.84 used of 16
                // total gives "7.8 / 16.0 GB". Otherwise only the percent is shown.
                RamValue.Text = stats.RamTotalGb > 0
                    ? stats.RamUsedGb.ToString("0.0", CultureInfo.InvariantCulture) + " / " +
                      stats.RamTotalGb.ToString("0.0", CultureInfo.InvariantCulture) + " GB"
                    : HardwareFormat.Percent(stats.RamPercent);
                // A GPU reading of 0 or below is shown as "N/D" rather than as a percentage.
                GpuValue.Text = stats.Gpu > 0 ? HardwareFormat.Percent(stats.Gpu) : "N/D";
                DiskValue.Text = HardwareFormat.Percent(stats.DiskPercent);

                // The charts are fed the monitor's full history lists, not the single sample
                // passed in.
                CpuChart.SetValues(LiveMonitor.Instance.CpuHistory);
                RamChart.SetValues(LiveMonitor.Instance.RamHistory);
                GpuChart.SetValues(LiveMonitor.Instance.GpuHistory);

                // La barra de disco solo se rehace cuando el valor cambia lo
                // suficiente como para notarse a simple vista.
                var diskPct = stats.DiskPercent;
                // The disk bar is rebuilt only when the reading moves more than 1.5 points from
                // the last drawn value. This avoids replacing the bar element on every tick.
                // For example, going from 40.0 to 41.2 keeps the old bar, and going to 41.6 redraws
                // it.
                if (_lastDiskPct < 0 || Math.Abs(diskPct - _lastDiskPct) > 1.5)
                {
                    _lastDiskPct = diskPct;
                    DiskBarHost.Children.Clear();
                    DiskBarHost.Children.Add(DiagnosticsUi.Bar(
                        diskPct, new SolidColorBrush(Color.FromRgb(34, 211, 238))));
                }

                // Recomputed on every tick from UptimeHoursNow, so the uptime keeps counting
                // without re-reading the hardware. It is only shown when the probe reported a
                // positive uptime.
                if (_hw != null && _hw.UptimeHours > 0)
                    UptimeText.Text = "Encendido hace " + FormatUptime(UptimeHoursNow);
            }
            catch (Exception ex)
            {
                Log.Warn("SystemPage UpdateLive: " + ex.Message);
            }
        }

        /// <summary>The uptime read at refresh time, advanced by the time elapsed since then.</summary>
        private double UptimeHoursNow
        {
            // Depends on _hw being non-null, which every caller checks first. For example,
            // UptimeHours 10 read 30 minutes ago gives 10.5.
            get { return _hw.UptimeHours + (DateTime.Now - _dataReadAt).TotalHours; }
        }

        /// <summary>
        /// Uptime of 24 hours or more is shown as whole days plus whole leftover hours. For
        /// example, 50.5 h gives "2 d 2 h". Shorter uptimes are shown as hours plus whole
        /// minutes, so 3.75 h gives "3 h 45 min".
        /// </summary>
        private static string FormatUptime(double hours)
        {
            // Exactly 24 hours gives "1 d 0 h". Just under, 23.99 h gives "23 h 59 min", because
            // minutes are floored.
            if (hours >= 24)
                return Math.Floor(hours / 24).ToString() + " d " +
                       ((int)(hours % 24)).ToString() + " h";
            var h = (int)Math.Floor(hours);
            var m = (int)Math.Floor((hours - h) * 60);
            return h.ToString() + " h " + m.ToString() + " min";
        }

        /// <summary>
        /// A manual refresh passes true so a successful read shows a confirmation toast.
        /// </summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            await RefreshAsync(true);
        }

        /// <summary>
        /// Reads the snapshot first, then runs the hardware probe on the thread pool. The two run
        /// one after the other, not in parallel. After each await the method continues on the UI
        /// context, so the fields and controls are set there. On failure, the previously stored
        /// _snap and _hw stay in place and an error toast is shown.
        /// </summary>
        private async System.Threading.Tasks.Task RefreshAsync(bool showToast)
        {
            // The button is disabled and relabeled for the whole read. The finally block restores
            // it even when the read fails.
            if (_busy) return;
            _busy = true;
            RefreshBtn.IsEnabled = false;
            RefreshBtn.Content = "Leyendo...";
            try
            {
                PcNameText.Text = "Leyendo hardware...";
                PcSummaryText.Text = "Consultando WMI, drivers, discos y pantallas.";

                var snap = await SystemInfoService.CollectAsync();
                var hw = await System.Threading.Tasks.Task.Run(() => HardwareProbe.Collect());

                // Null results are replaced with empty objects so Populate and the card builders
                // never see a null after a completed read.
                _snap = snap ?? new SystemSnapshot();
                _hw = hw ?? new HardwareExtra();
                // The read time is set before Populate so the footer stamp and the uptime
                // calculation both use it.
                _dataReadAt = DateTime.Now;
                _loaded = true;
                Populate();
                // Pushes the current live values straight away so the figures and the uptime line
                // match the new data without waiting for a tick.
                UpdateLive(LiveMonitor.Instance.Current);
                if (showToast) ToastSuccess("Datos del sistema actualizados.");
            }
            catch (Exception ex)
            {
                Log.Error("SystemPage.Refresh", ex);
                ToastError("No se pudo leer el hardware: " + ex.Message);
            }
            finally
            {
                _busy = false;
                RefreshBtn.IsEnabled = true;
                RefreshBtn.Content = "Actualizar";
            }
        }

        /// <summary>
        /// Rebuilds the header and both card columns from the stored data. Every container is
        /// cleared before it is refilled, so repeated calls replace the content instead of
        /// duplicating it.
        /// </summary>
        private void Populate()
        {
            if (_snap == null) return;

            // Falls back to the machine name from the environment when the snapshot name is blank.
            var name = string.IsNullOrWhiteSpace(_snap.PcName) ? Environment.MachineName : _snap.PcName;
            PcNameText.Text = name;
            var pcType = _snap.IsLaptop ? "Notebook" : "Escritorio";
            PcSummaryText.Text =
                (string.IsNullOrWhiteSpace(_snap.CpuName) ? "CPU no detectada" : _snap.CpuName.Trim()) + "  ·  " +
                (string.IsNullOrWhiteSpace(_snap.GpuName) ? "GPU no detectada" : _snap.GpuName.Trim()) + "  ·  " +
                Ui.FormatGb(_snap.RamTotalGb) + " de RAM";

            PcBadges.Children.Clear();
            PcBadges.Children.Add(DiagnosticsUi.Pill(pcType,
                DiagnosticsUi.Br("AccentBrush", Color.FromRgb(124, 92, 255)),
                DiagnosticsUi.Br("AccentSoftBrush", Color.FromArgb(36, 124, 92, 255)),
                _snap.IsLaptop ? "laptop" : "pc-case"));
            // The OS badge prefers the probe's version string and otherwise joins the snapshot's
            // OS name and build. The result is truncated to 46 characters to keep the pill short.
            var osText = _hw != null && !string.IsNullOrEmpty(_hw.WindowsVersion)
                ? _hw.WindowsVersion
                : _snap.OsName + " " + _snap.OsBuild;
            PcBadges.Children.Add(DiagnosticsUi.Pill(Ui.Truncate(osText, 46),
                DiagnosticsUi.Br("TextSecondaryBrush", Color.FromRgb(183, 191, 208)),
                new SolidColorBrush(Color.FromArgb(22, 255, 255, 255)),
                "monitor"));
            // This badge's uptime is fixed when Populate runs, while UptimeText is refreshed on
            // each live tick.
            if (_hw != null && _hw.UptimeHours > 0)
                PcBadges.Children.Add(DiagnosticsUi.Pill("Encendido hace " + FormatUptime(UptimeHoursNow),
                    DiagnosticsUi.Br("SuccessBrush", Color.FromRgb(52, 211, 153)),
                    DiagnosticsUi.Br("SuccessSoftBrush", Color.FromArgb(31, 52, 211, 153)),
                    "clock"));

            // Tarjetas repartidas entre las dos columnas.
            LeftHost.Children.Clear();
            // Cards alternate between the columns: CPU, RAM and display on the left, GPU, storage
            // and system on the right.
            RightHost.Children.Clear();
            LeftHost.Children.Add(BuildCpuCard());
            RightHost.Children.Add(BuildGpuCard());
            LeftHost.Children.Add(BuildRamCard());
            RightHost.Children.Add(BuildStorageCard());
            LeftHost.Children.Add(BuildDisplayCard());
            RightHost.Children.Add(BuildSystemCard());

            // The stamp shows the 24-hour time of the hardware read, not the time of this redraw.
            UpdatedText.Text = "Datos leidos del hardware con WMI y registro · actualizado " +
                               _dataReadAt.ToString("HH:mm:ss");
        }

        /// <summary>
        /// Wraps content in a card with an icon tile, a title, an optional subtitle and a divider
        /// above the content. The 14-unit bottom margin spaces cards stacked in one column.
        /// </summary>
        private Border CardShell(string icon, Brush accent, string title, string subtitle,
            UIElement content, double margin = 0)
        {
            var card = new Border
            {
                Style = DiagnosticsUi.Res("Card"),
                Margin = new Thickness(0, 0, 0, 14),
                Padding = new Thickness(20)
            };
            var stack = new StackPanel();

            var head = new StackPanel { Orientation = Orientation.Horizontal };
            var tile = DiagnosticsUi.IconTile(icon, accent,
                new SolidColorBrush(Color.FromArgb(28, 255, 255, 255)), 36, 10);
            tile.Margin = new Thickness(0, 0, 10, 0);
            head.Children.Add(tile);
            var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock { Text = title, Style = DiagnosticsUi.Res("H4") });
            // The subtitle line is left out entirely when the text is null or empty.
            if (!string.IsNullOrEmpty(subtitle))
                titles.Children.Add(new TextBlock { Text = subtitle, Style = DiagnosticsUi.Res("Muted"), Margin = new Thickness(0, 2, 0, 0) });
            head.Children.Add(titles);
            stack.Children.Add(head);

            var divider = DiagnosticsUi.Divider();
            divider.Margin = new Thickness(0, 12, 0, 6);
            stack.Children.Add(divider);

            stack.Children.Add(content);
            card.Child = stack;
            return card;
        }

        /// <summary>
        /// Builds the CPU rows from the snapshot. The virtualization and chassis rows depend on
        /// _hw, and virtualization reads as not detected when _hw is null.
        /// </summary>
        private UIElement BuildCpuCard()
        {
            var stack = new StackPanel();
            stack.Children.Add(DiagnosticsUi.DataRow("Modelo", string.IsNullOrWhiteSpace(_snap.CpuName) ? "No detectado" : _snap.CpuName.Trim()));
            stack.Children.Add(DiagnosticsUi.DataRow("Nucleos / hilos", _snap.CpuCores.ToString() + " nucleos / " + _snap.CpuThreads.ToString() + " hilos"));
            // MHz is divided by 1000 and printed with two decimals in invariant culture. For
            // example, 3600 gives "3.60 GHz", and 0 or below gives "No disponible".
            stack.Children.Add(DiagnosticsUi.DataRow("Frecuencia maxima", _snap.CpuMhz > 0 ? (_snap.CpuMhz / 1000.0).ToString("0.00", CultureInfo.InvariantCulture) + " GHz" : "No disponible"));
            var virt = _hw != null && _hw.CpuVirtualization;
            stack.Children.Add(DiagnosticsUi.DataRow("Virtualizacion", virt ? "Activada (BIOS/UEFI)" : "No detectada en el firmware"));
            if (_hw != null && !string.IsNullOrEmpty(_hw.Chassis))
                stack.Children.Add(DiagnosticsUi.DataRow("Formato", _hw.Chassis));
            return CardShell("cpu", DiagnosticsUi.Br("AccentBrush", Color.FromRgb(124, 92, 255)), "Procesador", "CPU y configuracion", stack);
        }

        /// <summary>
        /// Builds the GPU rows. The vendor and driver version prefer the probe's values and fall
        /// back to the snapshot when the probe field is null or empty.
        /// </summary>
        private UIElement BuildGpuCard()
        {
            var stack = new StackPanel();
            stack.Children.Add(DiagnosticsUi.DataRow("Modelo", string.IsNullOrWhiteSpace(_snap.GpuName) ? "No detectada" : _snap.GpuName.Trim()));
            var vendor = _hw != null && !string.IsNullOrEmpty(_hw.GpuVendor) ? _hw.GpuVendor : _snap.GpuVendor;
            stack.Children.Add(DiagnosticsUi.DataRow("Fabricante", VendorLabel(vendor)));
            stack.Children.Add(DiagnosticsUi.DataRow("VRAM", string.IsNullOrWhiteSpace(_snap.GpuVram) ? "N/D" : _snap.GpuVram));
            var driver = _hw != null && !string.IsNullOrEmpty(_hw.GpuDriverVersion) ? _hw.GpuDriverVersion : _snap.GpuDriver;
            stack.Children.Add(DiagnosticsUi.DataRow("Driver", string.IsNullOrWhiteSpace(driver) ? "N/D" : driver, "Body", true));
            // The "/" in the custom format is the current culture's date separator.
            stack.Children.Add(DiagnosticsUi.DataRow("Fecha del driver", _hw != null && _hw.GpuDriverDate.HasValue ? _hw.GpuDriverDate.Value.ToString("dd/MM/yyyy") : "N/D"));

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            // The click lambda captures this local, so the button uses the vendor resolved when
            // the card was built.
            var dVendor = vendor;
            actions.Children.Add(DiagnosticsUi.Btn("Buscar driver", "PrimaryButton",
                () => PowerShellRunner.OpenUrl(DriverUrl(dVendor)), "download"));
            actions.Children.Add(DiagnosticsUi.Btn("Administrador de dispositivos", "SecondaryButton",
                () =>
                {
                    // A failure to launch the device manager is logged and swallowed, so the click
                    // handler never throws.
                    try { PowerShellRunner.RunAndForget("mmc.exe", new List<string> { "devmgmt.msc" }); }
                    catch (Exception ex) { Log.Warn("devmgmt: " + ex.Message); }
                }, "wrench"));
            stack.Children.Add(actions);
            return CardShell("gpu", DiagnosticsUi.Br("WarningBrush", Color.FromRgb(251, 191, 36)), "Tarjeta grafica", "GPU, VRAM y drivers", stack);
        }

        /// <summary>
        /// Matches the whole vendor string after lowercasing, with null treated as empty. For
        /// example, "Intel" maps to "Intel", but a longer string that only contains a vendor name
        /// falls to "No detectado".
        /// </summary>
        private static string VendorLabel(string vendor)
        {
            switch ((vendor ?? "").ToLowerInvariant())
            {
                case "nvidia": return "NVIDIA";
                case "amd": return "AMD";
                case "intel": return "Intel";
                default: return "No detectado";
            }
        }

        /// <summary>
        /// Uses the same keys as VendorLabel. An unknown or empty vendor gets the same page as the
        /// first case.
        /// </summary>
        private static string DriverUrl(string vendor)
        {
            switch ((vendor ?? "").ToLowerInvariant())
            {
                case "nvidia": return "https://www.nvidia.com/es-la/drivers/";
                case "amd": return "https://www.amd.com/es/support";
                case "intel": return "https://www.intel.com/content/www/us/en/download-center/home.html";
                default: return "https://www.nvidia.com/es-la/drivers/";
            }
        }

        /// <summary>
        /// The module count covers every module, but only the first four get their own rows. The
        /// closing note switches at 16 GB, so 15.9 shows the recommendation and 16 shows the
        /// adequate message.
        /// </summary>
        private UIElement BuildRamCard()
        {
            var stack = new StackPanel();
            stack.Children.Add(DiagnosticsUi.DataRow("Total", Ui.FormatGb(_snap.RamTotalGb)));
            stack.Children.Add(DiagnosticsUi.DataRow("Tipo", string.IsNullOrEmpty(_snap.RamType) ? "No detectado" : HardwareFormat.RamTypeName(_snap.RamType)));
            stack.Children.Add(DiagnosticsUi.DataRow("Velocidad", _snap.RamSpeed > 0 ? _snap.RamSpeed.ToString() + " MHz" : "No disponible"));
            if (_hw != null && _hw.RamModules.Count > 0)
            {
                stack.Children.Add(DiagnosticsUi.DataRow("Modulos", _hw.RamModules.Count.ToString() + " instalados"));
                foreach (var m in _hw.RamModules.Take(4))
                {
                    // A blank slot name becomes "Modulo", and the speed part is left out when the
                    // speed is 0 or below.
                    var row = DiagnosticModuleRow(
                        (string.IsNullOrWhiteSpace(m.Slot) ? "Modulo" : m.Slot.Trim()) + "  ·  " +
                        HardwareFormat.Gb(m.CapacityGb, 1) +
                        (m.Speed > 0 ? "  ·  " + m.Speed.ToString() + " MHz" : ""));
                    row.Margin = new Thickness(0, 4, 0, 0);
                    stack.Children.Add(row);
                }
            }
            var note = DiagnosticsUi.Text(_snap.RamTotalGb < 16 ? "Para juegos modernos y multitarea se recomiendan 16 GB o mas." : "Cantidad de memoria adecuada para gaming y multitarea.", "Muted");
            note.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(note);
            return CardShell("memory-stick", DiagnosticsUi.Br("Accent2Brush", Color.FromRgb(34, 211, 238)), "Memoria RAM", "Capacidad, tipo y modulos", stack);
        }

        /// <summary>
        /// A compact monospace row on a faint white background, used for each RAM module line.
        /// </summary>
        private static Border DiagnosticModuleRow(string text)
        {
            var row = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Child = new TextBlock { Text = text, Style = DiagnosticsUi.Res("Mono"), FontSize = 11, Foreground = DiagnosticsUi.Br("TextSecondaryBrush", Color.FromRgb(183, 191, 208)) }
            };
            return row;
        }

        /// <summary>
        /// Lists up to four disks, each in a three-column grid of badge, model name and size. When
        /// there is no disk data, a single muted message is shown instead.
        /// </summary>
        private UIElement BuildStorageCard()
        {
            var stack = new StackPanel();
            if (_hw != null && _hw.Disks.Count > 0)
            {
                foreach (var d in _hw.Disks.Take(4))
                {
                    var r = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                    r.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    r.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    r.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    // SSD detection is a case-sensitive substring check on MediaType. Any other
                    // type is shown as its own text, or "N/D" when null, with warning colors.
                    var ssd = d.MediaType != null && d.MediaType.Contains("SSD");
                    var badge = DiagnosticsUi.Badge(ssd ? "SSD" : (d.MediaType ?? "N/D"),
                        ssd ? DiagnosticsUi.Br("SuccessBrush", Color.FromRgb(52, 211, 153)) : DiagnosticsUi.Br("WarningBrush", Color.FromRgb(251, 191, 36)),
                        ssd ? DiagnosticsUi.Br("SuccessSoftBrush", Color.FromArgb(31, 52, 211, 153)) : DiagnosticsUi.Br("WarningSoftBrush", Color.FromArgb(31, 251, 191, 36)));
                    Grid.SetColumn(badge, 0);
                    r.Children.Add(badge);
                    var name = new TextBlock { Text = string.IsNullOrWhiteSpace(d.Model) ? "Disco" : d.Model.Trim(), Style = DiagnosticsUi.Res("Body"), Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
                    Grid.SetColumn(name, 1);
                    r.Children.Add(name);
                    var size = new TextBlock { Text = HardwareFormat.Gb(d.SizeGb, 0), Style = DiagnosticsUi.Res("Mono"), VerticalAlignment = VerticalAlignment.Center, Foreground = DiagnosticsUi.Br("TextSecondaryBrush", Color.FromRgb(183, 191, 208)) };
                    Grid.SetColumn(size, 2);
                    r.Children.Add(size);
                    stack.Children.Add(r);
                }
            }
            else
                stack.Children.Add(DiagnosticsUi.Text("No se detectaron discos fisicos.", "Muted"));

            // The total-size guard keeps the used-percent division below from dividing by zero.
            if (_hw != null && _hw.SystemTotalGb > 0)
            {
                var sep = DiagnosticsUi.Divider(); sep.Margin = new Thickness(0, 10, 0, 8);
                stack.Children.Add(sep);
                // Used percent is 100 minus the free share. For example, 50 GB free of 200 GB
                // gives 75, and the bar switches to the warning color only above 88.
                var pct = 100 - (_hw.SystemFreeGb / _hw.SystemTotalGb * 100);
                var line = new Grid();
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var l1 = new TextBlock { Text = "Disco del sistema " + _hw.SystemDrive, Style = DiagnosticsUi.Res("Muted") };
                Grid.SetColumn(l1, 0);
                line.Children.Add(l1);
                var l2 = new TextBlock { Text = HardwareFormat.Gb(_hw.SystemFreeGb, 1) + " libres de " + HardwareFormat.Gb(_hw.SystemTotalGb, 0), Style = DiagnosticsUi.Res("Secondary"), FontSize = 12 };
                Grid.SetColumn(l2, 1);
                line.Children.Add(l2);
                stack.Children.Add(line);
                stack.Children.Add(DiagnosticsUi.Bar(pct, new SolidColorBrush(pct > 88 ? Color.FromRgb(251, 191, 36) : Color.FromRgb(124, 92, 255))));
            }

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            actions.Children.Add(DiagnosticsUi.Btn("Administrar discos", "SecondaryButton",
                () => PowerShellRunner.RunAndForget("mmc.exe", new List<string> { "diskmgmt.msc" }), "hard-drive"));
            actions.Children.Add(DiagnosticsUi.Btn("Limpiar disco", "GhostButton",
                () => Navigate("cleaner"), "sparkles"));
            stack.Children.Add(actions);
            return CardShell("hard-drive", DiagnosticsUi.Br("DangerBrush", Color.FromRgb(248, 113, 113)), "Almacenamiento", "Discos, tipo y espacio libre", stack);
        }

        /// <summary>
        /// Shows one row per monitor with its own refresh-rate badge. The general note uses the
        /// snapshot's single refresh rate, which is 0 when there is no snapshot.
        /// </summary>
        private UIElement BuildDisplayCard()
        {
            var stack = new StackPanel();
            int hz = _snap != null ? _snap.RefreshRate : 0;
            if (_hw != null && _hw.Monitors.Count > 0)
            {
                foreach (var m in _hw.Monitors)
                {
                    var row = new Grid { Margin = new Thickness(0, 5, 0, 5) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var tile = DiagnosticsUi.IconTile("monitor",
                        DiagnosticsUi.Br("TextSecondaryBrush", Color.FromRgb(183, 191, 208)),
                        new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)), 34, 9);
                    tile.Margin = new Thickness(0, 0, 10, 0);
                    Grid.SetColumn(tile, 0);
                    row.Children.Add(tile);
                    var col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    col.Children.Add(new TextBlock { Text = m.Name, Style = DiagnosticsUi.Res("Body"), TextTrimming = TextTrimming.CharacterEllipsis });
                    col.Children.Add(new TextBlock { Text = m.Width.ToString() + "x" + m.Height.ToString() + (m.Primary ? "  ·  Principal" : "  ·  Secundario"), Style = DiagnosticsUi.Res("Muted"), Margin = new Thickness(0, 2, 0, 0) });
                    Grid.SetColumn(col, 1);
                    row.Children.Add(col);
                    // Rates of 120 Hz or more get success colors. A rate of 1 or below is shown as
                    // "N/D" and, being below 120, gets warning colors.
                    var ok = m.RefreshRate >= 120;
                    var hzBadge = DiagnosticsUi.Badge(m.RefreshRate > 1 ? (m.RefreshRate.ToString() + " Hz") : "N/D",
                        ok ? DiagnosticsUi.Br("SuccessBrush", Color.FromRgb(52, 211, 153)) : DiagnosticsUi.Br("WarningBrush", Color.FromRgb(251, 191, 36)),
                        ok ? DiagnosticsUi.Br("SuccessSoftBrush", Color.FromArgb(31, 52, 211, 153)) : DiagnosticsUi.Br("WarningSoftBrush", Color.FromArgb(31, 251, 191, 36)));
                    Grid.SetColumn(hzBadge, 2);
                    row.Children.Add(hzBadge);
                    stack.Children.Add(row);
                }
            }
            else
                stack.Children.Add(DiagnosticsUi.Text("No se pudieron leer las pantallas.", "Muted"));

            stack.Children.Add(DiagnosticsUi.DataRow("Resolucion", string.IsNullOrEmpty(_snap.Resolution) ? "N/D" : _snap.Resolution));
            // The specific suggestion is shown only for rates from 2 to 99. For example, 60 gives
            // the message naming 60 Hz, while 144 or 0 gives the generic reminder.
            var note = DiagnosticsUi.Text(hz > 1 && hz < 100
                ? "Si tu monitor soporta mas de " + hz.ToString() + " Hz, activalo en Configuracion de pantalla avanzada."
                : "Revisa que la frecuencia este en el maximo soportado por el monitor.", "Muted");
            note.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(note);

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            actions.Children.Add(DiagnosticsUi.Btn("Configuracion de pantalla", "SecondaryButton",
                () =>
                {
                    // Opens the display settings URI through the shell. If that throws for any
                    // reason, it falls back to the classic display control-panel applet.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:display") { UseShellExecute = true }); }
                    catch { PowerShellRunner.RunAndForget("control.exe", new List<string> { "desk.cpl" }); }
                }, "monitor"));
            actions.Children.Add(DiagnosticsUi.Btn("Test de pixeles", "GhostButton",
                () => Navigate("tests", "monitor"), "target"));
            stack.Children.Add(actions);
            return CardShell("monitor", DiagnosticsUi.Br("AccentBrush", Color.FromRgb(124, 92, 255)), "Pantalla y monitor", "Resolucion y frecuencia real", stack);
        }

        /// <summary>
        /// Windows edition and version prefer the probe's values, then the snapshot's, then a fixed
        /// default text. The name and user rows fall back to the environment's values when blank.
        /// </summary>
        private UIElement BuildSystemCard()
        {
            var stack = new StackPanel();
            stack.Children.Add(DiagnosticsUi.DataRow("Windows", _hw != null && !string.IsNullOrEmpty(_hw.WindowsEdition) ? _hw.WindowsEdition : (_snap.OsName ?? "Windows")));
            stack.Children.Add(DiagnosticsUi.DataRow("Version", _hw != null && !string.IsNullOrEmpty(_hw.WindowsVersion) ? _hw.WindowsVersion : (_snap.OsBuild ?? "N/D")));
            stack.Children.Add(DiagnosticsUi.DataRow("Placa madre", string.IsNullOrWhiteSpace(_snap.Motherboard) ? "No detectada" : _snap.Motherboard.Trim()));
            stack.Children.Add(DiagnosticsUi.DataRow("BIOS", string.IsNullOrWhiteSpace(_snap.Bios) ? "No detectada" : _snap.Bios.Trim()));
            stack.Children.Add(DiagnosticsUi.DataRow("Equipo", _snap.IsLaptop ? "Notebook / portatil" : "Escritorio"));
            stack.Children.Add(DiagnosticsUi.DataRow("Nombre del equipo", string.IsNullOrWhiteSpace(_snap.PcName) ? Environment.MachineName : _snap.PcName));
            stack.Children.Add(DiagnosticsUi.DataRow("Usuario", string.IsNullOrWhiteSpace(_snap.UserName) ? Environment.UserName : _snap.UserName));

            var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            actions.Children.Add(DiagnosticsUi.Btn("Informacion del sistema", "SecondaryButton",
                () => PowerShellRunner.RunAndForget("msinfo32.exe", null), "info"));
            actions.Children.Add(DiagnosticsUi.Btn("Copiar informe", "GhostButton",
                CopyReportToClipboard, "copy"));
            stack.Children.Add(actions);
            return CardShell("pc-case", DiagnosticsUi.Br("SuccessBrush", Color.FromRgb(52, 211, 153)), "Sistema y placa", "Windows, placa madre y BIOS", stack);
        }

        /// <summary>
        /// Handler for the XAML copy button. It shares the same logic as the button on the system
        /// card.
        /// </summary>
        private void CopyReport_Click(object sender, RoutedEventArgs e)
        {
            CopyReportToClipboard();
        }

        /// <summary>
        /// Refuses with a warning toast before any data has been read. Any exception while building
        /// or copying the text is logged and shown as an error toast.
        /// </summary>
        private void CopyReportToClipboard()
        {
            try
            {
                if (_snap == null) { Toast("Todavia no se leyo el hardware.", "warning"); return; }
                Ui.CopyText(BuildReportText());
            }
            catch (Exception ex)
            {
                Log.Error("SystemPage copiar", ex);
                ToastError("No se pudo copiar el informe.");
            }
        }

        /// <summary>
        /// Unlike the cards, the report writes raw field values without "No detectado" fallbacks,
        /// so blank fields appear empty. It also lists every module, disk and monitor, not just the
        /// first four. The sections that depend on the probe are written only when _hw is non-null.
        /// </summary>
        private string BuildReportText()
        {
            var sb = new StringBuilder();
            sb.AppendLine("DALLATO - MI SISTEMA");
            sb.AppendLine("Fecha: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm"));
            sb.AppendLine("Equipo: " + _snap.PcName + " (" + (_snap.IsLaptop ? "Notebook" : "Escritorio") + ")");
            sb.AppendLine();
            sb.AppendLine("[CPU] " + _snap.CpuName);
            sb.AppendLine("  " + _snap.CpuCores.ToString() + " nucleos / " + _snap.CpuThreads.ToString() + " hilos @ " + _snap.CpuMhz.ToString() + " MHz");
            sb.AppendLine("[GPU] " + _snap.GpuName + "  VRAM " + _snap.GpuVram + "  Vendor " + _snap.GpuVendor);
            // The driver line follows the same preference as the GPU card: the probe's version
            // first, then the snapshot's. The date is added only when the probe has one.
            sb.AppendLine("  Driver: " + (_hw != null && !string.IsNullOrEmpty(_hw.GpuDriverVersion) ? _hw.GpuDriverVersion : _snap.GpuDriver) + (_hw != null && _hw.GpuDriverDate.HasValue ? " (" + _hw.GpuDriverDate.Value.ToString("dd/MM/yyyy") + ")" : ""));
            sb.AppendLine("[RAM] " + Ui.FormatGb(_snap.RamTotalGb) + " " + HardwareFormat.RamTypeName(_snap.RamType) + " @ " + _snap.RamSpeed.ToString() + " MHz");
            if (_hw != null)
            {
                foreach (var m in _hw.RamModules)
                    sb.AppendLine("  - " + m.Slot + ": " + HardwareFormat.Gb(m.CapacityGb, 1) + " @ " + m.Speed.ToString() + " MHz");
                sb.AppendLine("[Discos]");
                foreach (var d in _hw.Disks)
                    sb.AppendLine("  - " + d.MediaType + " " + d.Model + " (" + HardwareFormat.Gb(d.SizeGb, 0) + ")");
                sb.AppendLine("[Sistema] " + _hw.WindowsVersion + "  Placa: " + _snap.Motherboard + "  BIOS: " + _snap.Bios);
                sb.AppendLine("[Pantallas]");
                foreach (var mi in _hw.Monitors)
                    sb.AppendLine("  - " + mi.Name + " " + mi.Width.ToString() + "x" + mi.Height.ToString() + " @ " + mi.RefreshRate.ToString() + " Hz" + (mi.Primary ? " (principal)" : ""));
                // Uptime is written as the hour count with one decimal in the current culture's
                // number format, not through FormatUptime.
                sb.AppendLine("[Uptime] " + _hw.UptimeHours.ToString("0.0") + " horas");
            }
            return sb.ToString();
        }
    }
}
