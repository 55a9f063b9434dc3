/*
 * Shows live CPU, GPU, RAM, estimated FPS and ping values in a small card, in a borderless,
 * transparent, always-on-top window placed in a corner of the work area. The constructor builds
 * the card from the config and positions it. Once loaded, the window becomes click-through,
 * registers the Ctrl+Alt+W hotkey that toggles it through GameWidgetOverlay, subscribes to
 * LiveMonitor updates and starts a three-second ping timer; OnClosed undoes these. Values reach
 * the screen through _values, which BuildUi refills with only the enabled cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using DallaTo.Core;
using DallaTo.Services;

namespace DallaTo.Services.Games
{
    public class WidgetOverlayWindow : Window
    {
        private readonly WidgetConfig _config;
        private GlobalHotkey _hotkey;
        private System.Windows.Threading.DispatcherTimer _topmost;
        private System.Windows.Threading.DispatcherTimer _pingTimer;
        /// <summary>
        /// Maps a metric key to the value text of its cell. Keys of disabled metrics are absent, so
        /// SetValue skips them.
        /// </summary>
        private readonly Dictionary<string, TextBlock> _values = new Dictionary<string, TextBlock>();
        /// <summary>
        /// The last ping round trip in ms, or -1 when none has succeeded; -1 is shown as "-- ms".
        /// </summary>
        private int _pingMs = -1;
        /// <summary>
        /// Set while a ping is in flight, so timer ticks do not start a second one.
        /// </summary>
        private bool _pinging;
        private int _refreshHz = 60;

        public WidgetOverlayWindow(WidgetConfig config)
        {
            _config = config ?? new WidgetConfig();
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            // The window is never activated, takes no focus and ignores hit testing, so it does
            // not take input away from the application underneath.
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Focusable = false;
            IsHitTestVisible = false;
            Title = "Obroren Widget";
            _refreshHz = GetRefreshRate();
            // A rate of 1 or less falls back to 60 Hz, the base of the FPS estimate.
            if (_refreshHz <= 1) _refreshHz = 60;

            Content = BuildUi();
            PositionWindow();
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        /// <summary>
        /// Rebuilds the cells and placement from _config, the object given to the constructor. The
        /// argument is not read, so only changes made to that same object take effect.
        /// </summary>
        public void UpdateConfig(WidgetConfig config)
        {
            try
            {
                Content = BuildUi();
                PositionWindow();
            }
            catch (Exception ex)
            {
                Log.Warn("Widget: actualizando config: " + ex.Message);
            }
        }

        private Border BuildUi()
        {
            _values.Clear();
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(226, 14, 16, 23)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(13, 11, 13, 12)
            };
            var stack = new StackPanel();

            var headerGrid = new Grid { Margin = new Thickness(0, 0, 0, 9) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var title = new TextBlock { Text = "OBROREN  MONITOR", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(124, 92, 255)) };
            headerGrid.Children.Add(title);
            var dot = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = new SolidColorBrush(Color.FromRgb(52, 211, 153)), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(dot, 1);
            headerGrid.Children.Add(dot);
            stack.Children.Add(headerGrid);

            // A two-column grid holding only the enabled metrics, in the fixed order CPU, GPU,
            // RAM, FPS, Ping.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            TextBlock v;
            if (_config.ShowCpu) grid.Children.Add(MetricCell("CPU", "cpu", out v));
            if (_config.ShowGpu) grid.Children.Add(MetricCell("GPU", "gpu", out v));
            if (_config.ShowRam) grid.Children.Add(MetricCell("RAM", "ram", out v));
            if (_config.ShowFps) grid.Children.Add(MetricCell("FPS est.", "fps", out v));
            if (_config.ShowPing) grid.Children.Add(MetricCell("Ping", "ping", out v));
            stack.Children.Add(grid);

            card.Child = stack;
            return card;
        }

        private Border MetricCell(string label, string key, out TextBlock valueBlock)
        {
            var cell = new Border
            {
                Margin = new Thickness(0, 2, 6, 2),
                Padding = new Thickness(7, 5, 7, 5),
                CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255))
            };
            var stack = new StackPanel();
            var name = new TextBlock { Text = label.ToUpperInvariant(), FontSize = 8.5, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(119, 128, 154)) };
            var value = new TextBlock { Text = "--", FontSize = 14, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Cascadia Mono, Consolas"), Foreground = new SolidColorBrush(Color.FromRgb(244, 246, 251)), Margin = new Thickness(0, 1, 0, 0) };
            stack.Children.Add(name);
            stack.Children.Add(value);
            cell.Child = stack;
            _values[key] = value;
            valueBlock = value;
            return cell;
        }

        private static int GetRefreshRate()
        {
            var hz = 0;
            if (SystemInfoService.TryGetRefreshRate(null, out hz)) return hz;
            return 60;
        }

        private void PositionWindow()
        {
            try
            {
                var area = SystemParameters.WorkArea;
                const double margin = 18;
                var size = MeasureSize();
                double x, y;
                // Corner 0 is top left, 2 is bottom left, 3 is bottom right, and any other value
                // is top right, each 18 px inside the work area before the offsets are added. For
                // example, a 1920 x 1040 work area with corner 3 and five cells puts the 232 x 180
                // card at 1670, 842.
                switch (_config.Corner)
                {
                    case 0: x = area.Left + margin; y = area.Top + margin; break;
                    case 2: x = area.Left + margin; y = area.Bottom - size.Height - margin; break;
                    case 3: x = area.Right - size.Width - margin; y = area.Bottom - size.Height - margin; break;
                    default: x = area.Right - size.Width - margin; y = area.Top + margin; break;
                }
                Left = Math.Round(x + _config.OffsetX);
                Top = Math.Round(y + _config.OffsetY);
                Width = size.Width;
                Height = size.Height;
                Opacity = Math.Max(0.15, Math.Min(1.0, _config.Opacity));
            }
            catch { }
        }

        private Size MeasureSize()
        {
            int cells = 0;
            if (_config.ShowCpu) cells++;
            if (_config.ShowGpu) cells++;
            if (_config.ShowRam) cells++;
            if (_config.ShowFps) cells++;
            if (_config.ShowPing) cells++;
            // Rows are the cell count halved and rounded up, with a minimum of one. Height is 36
            // plus 48 per row, so five cells give 3 rows and 180, and zero cells still give 84.
            var rows = Math.Max(1, (cells + 1) / 2);
            var height = 26 + rows * 48 + 10;
            return new Size(232, height);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // These steps run at Loaded, once the window has been created: click-through,
                // topmost upkeep, and the hotkey bound to this window.
                OverlayWindowHelper.MakeClickThrough(this);
                OverlayWindowHelper.KeepTopmost(this);
                _topmost = OverlayWindowHelper.StartTopmostTimer(this);
                _hotkey = GlobalHotkey.Attach(this, ModifierKeys.Control | ModifierKeys.Alt, Key.W, delegate { GameWidgetOverlay.Toggle(true); }, "Ctrl + Alt + W (widget)");
                LiveMonitor.Instance.Updated += OnStats;
                LiveMonitor.Instance.Start();
                // Paints the current snapshot at once rather than waiting for the next update.
                OnStats(LiveMonitor.Instance.Current);
                _pingTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _pingTimer.Tick += (s, args) => PingAsync();
                _pingTimer.Start();
                // One ping starts immediately, so a value appears before the first 3 s tick.
                PingAsync();
            }
            catch (Exception ex)
            {
                Log.Warn("Widget: " + ex.Message);
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            try
            {
                // Unsubscribing stops updates reaching a closed window. The monitor itself is left
                // running.
                LiveMonitor.Instance.Updated -= OnStats;
                if (_topmost != null) { _topmost.Stop(); _topmost = null; }
                if (_pingTimer != null) { _pingTimer.Stop(); _pingTimer = null; }
                if (_hotkey != null) { _hotkey.Dispose(); _hotkey = null; }
            }
            catch { }
        }

        private void OnStats(LiveStats stats)
        {
            if (stats == null) return;
            // Updates may arrive on another thread, so the text is set on the UI thread. A GPU
            // value of 0 or less shows "--".
            DallaTo.Core.Ui.RunOnUi(delegate
            {
                try
                {
                    SetValue("cpu", stats.Cpu.ToString("0") + "%");
                    SetValue("gpu", stats.Gpu > 0 ? stats.Gpu.ToString("0") + "%" : "--");
                    SetValue("ram", stats.RamUsedGb.ToString("0.0") + "/" + stats.RamTotalGb.ToString("0") + " GB");
                    var fpsValue = EstimateFps(stats);
                    SetValue("fps", fpsValue.ToString("0") + " est.");
                    SetValue("ping", _pingMs >= 0 ? _pingMs.ToString() + " ms" : "-- ms");
                }
                catch { }
            });
        }

        private int EstimateFps(LiveStats stats)
        {
            // This is not a measurement: the refresh rate is scaled down by up to 45% as GPU load
            // rises, so the result stays between 55% and 100% of the rate. For example, at 144 Hz
            // and 60% GPU, 1 - 0.27 = 0.73 gives 105.
            var usageFactor = Math.Max(0, Math.Min(100, stats.Gpu));
            var calc = 1.0 - (usageFactor / 100.0) * 0.45;
            return (int)Math.Round(_refreshHz * Math.Max(0.25, calc));
        }

        private void SetValue(string key, string text)
        {
            TextBlock block;
            if (_values.TryGetValue(key, out block)) block.Text = text;
        }

        private async Task PingAsync()
        {
            if (_pinging) return;
            _pinging = true;
            try
            {
                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    // The timeout is 1.4 s. Resuming on the captured context brings the
                    // continuation back to the UI thread before the fields and the text are
                    // touched.
                    var reply = await ping.SendPingAsync("1.1.1.1", 1400).ConfigureAwait(true);
                    // Any non-success status, a timeout or an exception leaves -1.
                    _pingMs = (reply != null && reply.Status == System.Net.NetworkInformation.IPStatus.Success) ? (int)reply.RoundtripTime : -1;
                }
            }
            catch { _pingMs = -1; }
            finally { _pinging = false; }
            SetValue("ping", _pingMs >= 0 ? _pingMs.ToString() + " ms" : "-- ms");
        }
    }
}
