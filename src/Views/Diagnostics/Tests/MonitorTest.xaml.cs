/*
 * Reads the display's refresh rate and monitor list, shows them, offers a full-screen colour cycle
 * for checking pixels, and reports the rate as the test result. LoadAsync runs on load or from the
 * refresh button and fills _snap and _hw. ApplyData and Save_Click both read these two fields to
 * pick the rate: the snapshot value first, then the first probed monitor when the snapshot gives 1
 * or less. Fullscreen_Click opens a modal window kept in _pixelWindow so StopAll can close it.
 * StopAll also clears _alive, so a load completing afterwards does not apply its data.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services.Diagnostics;

namespace DallaTo.Views.Diagnostics.Tests
{
    /// <summary>
    /// Test de **monitor**: razón de refresco (Hz) real del panel + test de píxeles a
    /// pantalla completa (rojo / verde / azul / blanco / negro). Reporta el Hz al resultado.
    /// </summary>
    public partial class MonitorTest : TestControlBase
    {
        /// <summary>
        /// Snapshot from the latest load; its RefreshRate is the preferred source of the Hz value.
        /// </summary>
        private SystemSnapshot _snap;
        /// <summary>
        /// Probed hardware details; its Monitors list supplies the fallback rate, the monitor count
        /// and the per-monitor rows.
        /// </summary>
        private HardwareExtra _hw;
        /// <summary>
        /// Cleared by StopAll and checked by LoadAsync after both awaits.
        /// </summary>
        private bool _alive = true;
        /// <summary>
        /// The open pixel-test window, or null once it has closed.
        /// </summary>
        private Window _pixelWindow;

        public MonitorTest() { InitializeComponent(); }

        protected override void OnTestLoaded()
        {
            ShowInstructions(InstructionsHost);
            // The task is discarded; LoadAsync handles its errors inside its own try.
            _ = LoadAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();

        private async System.Threading.Tasks.Task LoadAsync()
        {
            StatusText.Text = "Leyendo la configuracion de pantalla...";
            try
            {
                _snap = await SystemInfoService.CollectAsync();
                // The probe runs on a thread-pool thread so its blocking work does not freeze the
                // UI, and the await resumes on the UI thread before ApplyData touches controls.
                _hw = await System.Threading.Tasks.Task.Run(() => HardwareProbe.Collect());
                if (!_alive) return;
                ApplyData();
            }
            catch (Exception ex)
            {
                Log.Error("MonitorTest", ex);
                StatusText.Text = "No se pudo leer la pantalla: " + ex.Message;
            }
        }

        private void ApplyData()
        {
            int hz = _snap != null ? _snap.RefreshRate : 0;
            // Example: the snapshot reports 1 Hz, which is treated as unknown, and the first
            // probed monitor reports 144 Hz, so hz becomes 144. With no snapshot and no monitors,
            // hz stays 0 and N/D is shown.
            if (hz <= 1 && _hw != null && _hw.Monitors.Count > 0) hz = _hw.Monitors[0].RefreshRate;
            int count = _hw != null ? _hw.Monitors.Count : 0;

            HzBig.Text = hz > 1 ? hz.ToString() : "N/D";
            // Captions by band: 120 Hz and up, 75 to 119, 2 to 74, and 1 or less as unknown. For
            // example, 100 Hz gets the above-60 caption.
            HzCaption.Text = hz >= 120 ? "Alta frecuencia: ideal para gaming competitivo."
                            : hz >= 75 ? "Frecuencia superior al estandar de 60 Hz."
                            : hz > 1 ? "Frecuencia estandar. Si tu monitor soporta mas, activala en Windows."
                            : "No se pudo leer la frecuencia real.";
            HzValue.Text = hz > 1 ? hz + " Hz" : "N/D";
            ResolutionValue.Text = string.IsNullOrEmpty(_snap.Resolution) ? "N/D" : _snap.Resolution;
            // With no probed monitors, a non-empty resolution counts as one display; otherwise N/D
            // is shown.
            CountValue.Text = count > 0 ? count.ToString() : (string.IsNullOrEmpty(_snap.Resolution) ? "N/D" : "1");

            // Lista de monitores detectados.
            MonitorListHost.Children.Clear();
            // Each probed monitor gets a two-column row: a star-width name trimmed with an
            // ellipsis, and an auto-width size and rate text.
            if (_hw != null && _hw.Monitors.Count > 0)
            {
                foreach (var m in _hw.Monitors)
                {
                    var row = new Grid { Margin = new Thickness(0, 4, 0, 0) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var name = new TextBlock { Text = m.Name + (m.Primary ? "  ·  principal" : ""), Style = DiagnosticsUi.Res("Body"),
                        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(name, 0);
                    row.Children.Add(name);
                    // Rates of 120 Hz or more use the ok brush, and anything lower uses the warn
                    // brush.
                    var t = new TextBlock { Text = m.Width + "x" + m.Height + " @ " + m.RefreshRate + " Hz", Style = DiagnosticsUi.Res("Mono"),
                        FontSize = 11, Foreground = DiagnosticsUi.StatusBrush(m.RefreshRate >= 120 ? "ok" : "warn"), VerticalAlignment = VerticalAlignment.Center };
                    Grid.SetColumn(t, 1);
                    row.Children.Add(t);
                    MonitorListHost.Children.Add(row);
                }
            }
            StatusText.Text = "Monitor detectado: " + (hz > 1 ? hz + " Hz" : "frecuencia desconocida") + ". Usa el test a pantalla completa para revisar pixeles.";
        }

        private void Fullscreen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Ciclo de colores a pantalla completa; clic o espacio cambia, ESC sale. Aparece encima de todo.
                var colors = new Color[] { Color.FromRgb(229, 57, 53), Color.FromRgb(67, 160, 71), Color.FromRgb(30, 136, 229), Colors.White, Colors.Black };
                // Both handlers below capture idx, so keys and clicks share one position in the
                // colour cycle.
                int idx = 0;
                // Borderless, maximized and topmost, so the colour covers the whole screen above
                // other windows.
                var w = new Window
                {
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    WindowState = WindowState.Maximized,
                    Topmost = true,
                    ShowInTaskbar = false,
                    Background = new SolidColorBrush(colors[0]),
                    Title = "Obroren - Test de pixeles"
                };
                var hint = new TextBlock { Text = "1 rojo · 2 verde · 3 azul · 4 blanco · 5 negro · clic/espacio cambia · ESC sale",
                    Foreground = new SolidColorBrush(Color.FromArgb(150, 255, 255, 255)), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 26) };
                var host = new Grid();
                host.Children.Add(hint);
                w.Content = host;
                w.KeyDown += (s, ev) =>
                {
                    // Escape is handled before the switch, so it closes the window without
                    // changing the colour.
                    if (ev.Key == System.Windows.Input.Key.Escape) { w.Close(); return; }
                    int chosen = -1;
                    switch (ev.Key)
                    {
                        case System.Windows.Input.Key.D1: case System.Windows.Input.Key.NumPad1: chosen = 0; break;
                        case System.Windows.Input.Key.D2: case System.Windows.Input.Key.NumPad2: chosen = 1; break;
                        case System.Windows.Input.Key.D3: case System.Windows.Input.Key.NumPad3: chosen = 2; break;
                        case System.Windows.Input.Key.D4: case System.Windows.Input.Key.NumPad4: chosen = 3; break;
                        case System.Windows.Input.Key.D5: case System.Windows.Input.Key.NumPad5: chosen = 4; break;
                        // Space advances from the colour shown; a digit key also moves idx to
                        // the colour it shows.
                        case System.Windows.Input.Key.Space: idx = (idx + 1) % colors.Length; chosen = idx; break;
                    }
                    // Example: Space moves idx from 0 to 1, then pressing 5 sets idx to 4, so the
                    // next Space wraps to (4+1)%5 = 0.
                    if (chosen >= 0) { idx = chosen; w.Background = new SolidColorBrush(colors[chosen]); }
                };
                w.MouseLeftButtonDown += (s, ev) =>
                {
                    // A click always advances one step and wraps from the last colour back to
                    // index 0.
                    idx = (idx + 1) % colors.Length;
                    w.Background = new SolidColorBrush(colors[idx]);
                };
                // Clears the field whichever way the window closes, so StopAll only closes a
                // window that is still open.
                w.Closed += (s, ev) => _pixelWindow = null;
                _pixelWindow = w;
                StatusText.Text = "Test a pantalla completa abierto. Revisa cada color y sali con ESC.";
                // ShowDialog blocks until the window closes, so the next status text appears only
                // afterwards.
                w.ShowDialog();
                StatusText.Text = "Test de pixeles cerrado. Si viste puntos de otro color, revisa la garantia del monitor.";
            }
            catch (Exception ex)
            {
                Log.Error("MonitorTest fullscreen", ex);
                StatusText.Text = "No se pudo abrir el test a pantalla completa: " + ex.Message;
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            int hz = _snap != null ? _snap.RefreshRate : 0;
            if (hz <= 1 && _hw != null && _hw.Monitors.Count > 0) hz = _hw.Monitors[0].RefreshRate;
            // Uses the same rate choice as ApplyData; nothing is reported while the rate is still
            // 1 or less.
            if (hz <= 1) { StatusText.Text = "No se pudo detectar la frecuencia del monitor para guardar un resultado."; return; }
            // Without probe data, the count defaults to 1 here.
            int count = _hw != null ? _hw.Monitors.Count : 1;
            ReportResult(hz + " Hz", hz, "Resolucion " + (_snap != null ? _snap.Resolution : "N/D") + " · " + count + " monitor(es)");
            StatusText.Text = "Resultado guardado: " + hz + " Hz.";
        }

        public override void StopAll()
        {
            _alive = false;
            // Errors while closing are swallowed so StopAll finishes.
            try { if (_pixelWindow != null) { _pixelWindow.Close(); _pixelWindow = null; } } catch { }
        }
    }
}
