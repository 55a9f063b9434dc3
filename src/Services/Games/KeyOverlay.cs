/*
 * Reads key and mouse-button state by polling on the UI thread, lights keys while held, tints them
 * by use count relative to the most-used key, and shows presses from the last 60 seconds as APM.
 * KeyOverlayWindow keeps the per-key down state, counts and press times across UI rebuilds, so
 * changing settings does not reset the heat map. The static KeyOverlay holds one window and a
 * config that is loaded lazily from keys.json. Apply creates, updates or hides that window and
 * then saves the config. Toggle flips the window, and the Ctrl+Alt+K hotkey registered when the
 * window loads calls Toggle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DallaTo.Core;

namespace DallaTo.Services.Games
{
    /// <summary>
    /// Overlay de teclas: lee el estado de teclas y botones con GetAsyncKeyState (sin hook ni
    /// driver), ilumina las apretadas, tine cada tecla segun cuanto se uso (mapa de calor) y
    /// cuenta las pulsaciones del ultimo minuto (APM).
    /// </summary>
    public class KeyOverlayWindow : Window
    {
        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// Every label here and in MouseRow must have an entry in Vk, or Poll's Vk[name] throws
        /// KeyNotFoundException; labels must also be unique, since _keys is indexed by label.
        /// </summary>
        private static readonly string[][] Rows =
        {
            new[] { "TAB", "Q", "W", "E", "R" },
            new[] { "CTRL", "A", "S", "D", "F" },
            new[] { "SHIFT", "1", "2", "3", "4" },
            new[] { "SPACE" }
        };
        private static readonly string[] MouseRow = { "LMB", "RMB", "MMB", "M4", "M5" };
        /// <summary>
        /// Maps each on-screen label to the virtual-key code passed to GetAsyncKeyState; adding a
        /// key to a row needs an entry here.
        /// </summary>
        private static readonly Dictionary<string, int> Vk = new Dictionary<string, int>
        {
            { "TAB", 0x09 }, { "Q", 0x51 }, { "W", 0x57 }, { "E", 0x45 }, { "R", 0x52 },
            { "CTRL", 0x11 }, { "A", 0x41 }, { "S", 0x53 }, { "D", 0x44 }, { "F", 0x46 },
            { "SHIFT", 0x10 }, { "1", 0x31 }, { "2", 0x32 }, { "3", 0x33 }, { "4", 0x34 }, { "SPACE", 0x20 },
            { "LMB", 0x01 }, { "RMB", 0x02 }, { "MMB", 0x04 }, { "M4", 0x05 }, { "M5", 0x06 }
        };

        private KeyOverlayConfig _config;
        /// <summary>
        /// _keys holds only the Borders of the current UI and is rebuilt by BuildUi, while _down
        /// and _counts survive rebuilds so pressed state and heat carry over.
        /// </summary>
        private readonly Dictionary<string, Border> _keys = new Dictionary<string, Border>();
        private readonly Dictionary<string, bool> _down = new Dictionary<string, bool>();
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>();
        /// <summary>
        /// UTC time of every counted press, oldest at the front; its length is the APM shown.
        /// </summary>
        private readonly Queue<DateTime> _presses = new Queue<DateTime>();
        private TextBlock _apmText;
        private GlobalHotkey _hotkey;
        private DispatcherTimer _topmost;
        private readonly DispatcherTimer _poll;

        public KeyOverlayWindow(KeyOverlayConfig config)
        {
            _config = config ?? new KeyOverlayConfig();
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Focusable = false;
            IsHitTestVisible = false;
            Title = "DallaTo Teclas";
            // Runs before _poll is created; ApplyConfig never touches the timer, so this order is
            // allowed.
            ApplyConfig(_config);

            // ~30 lecturas por segundo alcanzan para ver cada pulsacion; solo corre mientras se ve.
            _poll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
            _poll.Tick += (s, e) => Poll();
            // Polling follows visibility, so presses made while KeyOverlay has the window hidden
            // are not counted.
            IsVisibleChanged += (s, e) => { if (IsVisible) _poll.Start(); else _poll.Stop(); };
            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        public void ApplyConfig(KeyOverlayConfig config)
        {
            _config = config ?? new KeyOverlayConfig();
            var card = BuildUi();
            // Only a lower bound is enforced: Scale 0.2 becomes 0.4, while Scale 3 is used as is.
            double scale = Math.Max(0.4, _config.Scale);
            card.LayoutTransform = new ScaleTransform(scale, scale);
            // Measuring with unbounded space gives the card's natural size, including the scale
            // transform, and the window is sized to it rounded up.
            card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Content = card;
            Width = Math.Ceiling(card.DesiredSize.Width);
            Height = Math.Ceiling(card.DesiredSize.Height);
            Opacity = Math.Max(0.15, Math.Min(1.0, _config.Opacity));
            // Mismas esquinas que el widget: 0 arriba izq., 2 abajo izq., 3 abajo der., otra arriba der.
            var area = SystemParameters.WorkArea;
            const double margin = 18;
            // Example: Corner 3 on a work area whose right edge is 1920, with Width 300, gives
            // Left = 1920 - 300 - 18 = 1602; any value other than 0, 2 or 3 lands top-right.
            bool left = _config.Corner == 0 || _config.Corner == 2;
            bool bottom = _config.Corner == 2 || _config.Corner == 3;
            Left = Math.Round(left ? area.Left + margin : area.Right - Width - margin);
            Top = Math.Round(bottom ? area.Bottom - Height - margin : area.Top + margin);
        }

        private Border BuildUi()
        {
            // Old Borders are discarded here; with ShowMouse off the mouse labels never enter
            // _keys, so Poll skips them.
            _keys.Clear();
            var stack = new StackPanel();
            var title = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            title.Children.Add(new TextBlock { Text = "TECLAS", FontSize = 8.5, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(124, 92, 255)) });
            // Starts from the current queue length so a rebuilt card keeps showing the running
            // APM.
            _apmText = new TextBlock { Text = "APM " + _presses.Count, FontSize = 11, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Cascadia Mono, Consolas"), Foreground = new SolidColorBrush(Color.FromRgb(34, 211, 238)) };
            Grid.SetColumn(_apmText, 1);
            title.Children.Add(_apmText);
            stack.Children.Add(title);
            foreach (var row in Rows) stack.Children.Add(BuildRow(row));
            if (_config.ShowMouse) stack.Children.Add(BuildRow(MouseRow));
            // Repaints every new Border from the kept counts and down states, so the heat map
            // survives a config change.
            foreach (var name in _keys.Keys) Paint(name);
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(226, 14, 16, 23)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(12, 10, 8, 8),
                Child = stack
            };
        }

        private StackPanel BuildRow(string[] labels)
        {
            var wrap = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            foreach (var label in labels)
            {
                var key = new Border
                {
                    Width = label == "SPACE" ? 206 : 38,
                    Height = 29,
                    CornerRadius = new CornerRadius(7),
                    Margin = new Thickness(0, 0, 4, 0),
                    Child = new TextBlock { Text = label, FontSize = 9.5, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                };
                _keys[label] = key;
                wrap.Children.Add(key);
            }
            return wrap;
        }

        private void Poll()
        {
            DateTime now = DateTime.UtcNow;
            // top is the highest count before this tick; a press that raises it repaints every
            // key, because each key's tint is relative to the maximum.
            int top = 0;
            foreach (var n in _counts.Values) top = Math.Max(top, n);
            foreach (var name in _keys.Keys)
            {
                // The high bit of GetAsyncKeyState means the key is down now; only changes between
                // ticks are acted on, so one hold counts once.
                bool down = (GetAsyncKeyState(Vk[name]) & 0x8000) != 0;
                bool was;
                // A label with no entry reads as up, so a key already held at the first tick
                // counts as a press.
                _down.TryGetValue(name, out was);
                if (down == was) continue;
                _down[name] = down;
                if (down)
                {
                    int c;
                    _counts.TryGetValue(name, out c);
                    _counts[name] = c + 1;
                    _presses.Enqueue(now);
                    if (c + 1 > top) { top = c + 1; foreach (var other in _keys.Keys) Paint(other); }
                }
                Paint(name);
            }
            while (_presses.Count > 0 && (now - _presses.Peek()).TotalSeconds > 60) _presses.Dequeue();
            _apmText.Text = "APM " + _presses.Count;
        }

        /// <summary>
        /// Apretada: acento lleno. Suelta: acento con alpha de 20 a 110 segun su parte del total
        /// de pulsaciones de la tecla mas usada.
        /// </summary>
        private void Paint(string name)
        {
            // A key with no presses gets a faint white background instead of the accent color.
            Border key = _keys[name];
            bool down;
            _down.TryGetValue(name, out down);
            int count, max = 1;
            _counts.TryGetValue(name, out count);
            // max starts at 1 to avoid dividing by zero. Example: a key pressed 5 times while the
            // top key has 10 gets alpha 20 + 90 * 5 / 10 = 65; the top key gets 110.
            foreach (var c in _counts.Values) max = Math.Max(max, c);
            byte heat = (byte)(20 + 90.0 * count / max);
            key.Background = down ? new SolidColorBrush(Color.FromArgb(245, 124, 92, 255))
                : count > 0 ? new SolidColorBrush(Color.FromArgb(heat, 124, 92, 255))
                : new SolidColorBrush(Color.FromArgb(20, 255, 255, 255));
            ((TextBlock)key.Child).Foreground = down ? Brushes.White : new SolidColorBrush(Color.FromRgb(154, 164, 184));
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded, when the window handle exists; failures are only logged, and the
            // overlay still shows without click-through or hotkey.
            try
            {
                OverlayWindowHelper.MakeClickThrough(this);
                OverlayWindowHelper.KeepTopmost(this);
                // The null checks keep a second Loaded from starting another timer or registering
                // the hotkey twice.
                if (_topmost == null) _topmost = OverlayWindowHelper.StartTopmostTimer(this);
                if (_hotkey == null)
                    _hotkey = GlobalHotkey.Attach(this, ModifierKeys.Control | ModifierKeys.Alt, Key.K, delegate { KeyOverlay.Toggle(true); }, "Ctrl + Alt + K (teclas)");
            }
            catch (Exception ex)
            {
                Log.Warn("Teclas overlay: " + ex.Message);
            }
        }

        private void OnClosed(object sender, EventArgs e)
        {
            // Stops polling and the topmost timer and releases the hotkey so none of them outlive
            // the window.
            _poll.Stop();
            if (_topmost != null) { _topmost.Stop(); _topmost = null; }
            if (_hotkey != null) { _hotkey.Dispose(); _hotkey = null; }
        }
    }

    /// <summary>
    /// Dueno unico del overlay de teclas y su config guardada, como CrosshairOverlay y
    /// GameWidgetOverlay.
    /// </summary>
    public static class KeyOverlay
    {
        private const string ConfigFile = "keys.json";
        /// <summary>
        /// Null until Load runs; callers go through Config, Apply or Toggle, which call Load first.
        /// </summary>
        private static KeyOverlayConfig _config;
        private static KeyOverlayWindow _window;
        private static bool _loaded;

        public static KeyOverlayConfig Config
        {
            get { Load(); return _config; }
        }

        public static bool IsVisible
        {
            get { return _window != null && _window.IsVisible; }
        }

        public static void Load()
        {
            // The flag is set before reading storage, so the file is read at most once per
            // process.
            if (_loaded) return;
            _loaded = true;
            _config = GamesStorage.Load<KeyOverlayConfig>(ConfigFile);
        }

        public static void Apply(KeyOverlayConfig config, bool show)
        {
            try
            {
                Load();
                // A null argument keeps the current config, as Toggle relies on when it passes
                // _config back.
                _config = config ?? _config;
                if (show)
                {
                    // The first show builds the window; later shows reuse it and only reapply the
                    // config.
                    if (_window == null)
                    {
                        _window = new KeyOverlayWindow(_config);
                        _window.Show();
                    }
                    else
                    {
                        _window.ApplyConfig(_config);
                        if (!_window.IsVisible) _window.Show();
                        OverlayWindowHelper.KeepTopmost(_window);
                    }
                }
                else if (_window != null)
                {
                    _window.Hide();
                }
                // Stores the resulting visibility rather than the requested one, so the saved flag
                // matches the screen.
                _config.Visible = IsVisible;
                GamesStorage.Save(ConfigFile, _config);
            }
            catch (Exception ex)
            {
                // Errors are logged and shown as a toast instead of being thrown to the caller.
                Log.Error("Teclas: aplicando overlay", ex);
                Ui.ToastError("No se pudo mostrar el overlay de teclas: " + ex.Message);
            }
        }

        public static void Toggle(bool notify)
        {
            Load();
            // Visibility is read before Apply so the toast describes the change that was made.
            bool wasVisible = IsVisible;
            Apply(_config, !wasVisible);
            if (notify) Ui.Toast(wasVisible ? "Overlay de teclas oculto." : "Overlay de teclas activado. Ctrl + Alt + K para mostrar u ocultar.", wasVisible ? "info" : "success");
        }
    }
}
