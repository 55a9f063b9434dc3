/*
 * Runs latency probes through PingTestService in three ways: one probe against the server picked
 * in ServerCombo, a sweep over every listed server, or a probe of the local gateway. Each finished
 * result goes through AddResult, which keeps one entry per name and host with the newest first and
 * redraws the whole list. UpdateMetrics fills the large value fields from a single result. The
 * three actions share the _running flag and disable both buttons, so only one of them runs at a
 * time. StopAll clears _alive, and any probe still being awaited then drops its result when it
 * returns.
 */
using DallaTo.Core;
using DallaTo.Services;
using DallaTo.Services.Diagnostics;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DallaTo.Views.Diagnostics.Tests
{
    public partial class PingTest : TestControlBase
    {
        /// <summary>
        /// Starts true and is only cleared by StopAll. It is never set back, so any probe that
        /// finishes after that on this instance leaves the view untouched.
        /// </summary>
        private bool _alive = true;
        /// <summary>
        /// Checked and set on the UI thread before the first await. A second click while a probe is
        /// pending therefore returns at once instead of starting another probe.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Holds at most one result per Name and Host pair, with the newest at index 0. Rows are
        /// drawn in this order.
        /// </summary>
        private readonly List<PingResult> _results = new List<PingResult>();
        public PingTest() { InitializeComponent(); }

        /// <summary>
        /// Fills the combo with one item per server and tags each item with its Id, so
        /// SelectedServer can look the server up again. If no server has the id checked below, sel
        /// stays 0 and the first server is chosen.
        /// </summary>
        protected override void OnTestLoaded()
        {
            ShowInstructions(InstructionsHost);
            ServerCombo.Items.Clear();
            int sel = 0;
            for (int i = 0; i < PingTestService.Servers.Count; i++)
            {
                var server = PingTestService.Servers[i];
                ServerCombo.Items.Add(new ComboBoxItem { Content = server.Name + "  ·  " + server.Region, Tag = server.Id });
                if (server.Id == "cloudflare") sel = i; // por defecto un servidor cercano
            }
            if (ServerCombo.Items.Count > 0) ServerCombo.SelectedIndex = sel;
            SetProgress(0);
            // The returned task is discarded. ProbeSelectedAsync catches its own exceptions, so
            // nothing is lost by not awaiting it.
            if (AutoStart) _ = ProbeSelectedAsync();
        }

        /// <summary>
        /// Falls back to the first listed server when nothing is selected. Otherwise it looks the
        /// server up by the Tag id, and a null lookup result makes ProbeSelectedAsync do nothing.
        /// </summary>
        private PingServer SelectedServer()
        {
            var item = ServerCombo.SelectedItem as ComboBoxItem;
            if (item == null) return PingTestService.Servers[0];
            return PingTestService.Get(Convert.ToString(item.Tag));
        }

        private async void Probe_Click(object sender, RoutedEventArgs e) { await ProbeSelectedAsync(); }

        /// <summary>
        /// Measures the selected server and adds the result to the list and the large fields. It
        /// reports the result only when the probe succeeded, passing AvgMs as the numeric value.
        /// </summary>
        private async Task ProbeSelectedAsync()
        {
            if (_running) return;
            var server = SelectedServer();
            if (server == null) return;
            _running = true;
            ProbeBtn.IsEnabled = false;
            AllBtn.IsEnabled = false;
            SetProgress(12);
            StatusText.Text = "Midiendo " + server.Name + " (" + server.Host + ")...";
            try
            {
                var result = await PingTestService.ProbeAsync(server, 8);
                // Returning here skips all UI updates, but the finally block still clears _running
                // and re-enables the buttons.
                if (!_alive) return;
                SetProgress(100);
                AddResult(result);
                UpdateMetrics(result);
                // A failed probe shows its Error text, or a fixed no-response message when Error
                // is null.
                StatusText.Text = result.Ok
                    ? server.Name + ": " + result.AvgMs.ToString("0") + " ms promedio, " + result.JitterMs.ToString("0.0") + " ms de jitter, " + result.LossPercent + "% de perdida."
                    : server.Name + ": " + (result.Error ?? "sin respuesta");
                if (result.Ok)
                {
                    // The details string adds the TCP note only when the result says it was
                    // measured by TCP.
                    ReportResult(result.AvgMs.ToString("0") + " ms", result.AvgMs,
                        server.Name + " · " + result.Region + " · jitter " + result.JitterMs.ToString("0.0") + " ms · perdida " + result.LossPercent + "%" + (result.TcpFallback ? " · medido por TCP" : ""));
                }
            }
            catch (Exception ex) { Log.Error("PingTest", ex); StatusText.Text = "Error al medir: " + ex.Message; }
            finally { _running = false; ProbeBtn.IsEnabled = true; AllBtn.IsEnabled = true; }
        }

        /// <summary>
        /// Clears earlier results first, so the list shows only this sweep. It then probes each
        /// server in turn, awaiting one before starting the next. Nothing from the sweep is passed
        /// to ReportResult.
        /// </summary>
        private async void ProbeAll_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            _running = true;
            ProbeBtn.IsEnabled = false;
            AllBtn.IsEnabled = false;
            ResultsHost.Children.Clear();
            _results.Clear();
            EmptyText.Visibility = Visibility.Collapsed;
            try
            {
                int index = 0;
                bool metricsFilled = false;
                foreach (var server in PingTestService.Servers)
                {
                    index++;
                    StatusText.Text = "Probando " + index + " de " + PingTestService.Servers.Count + ": " + server.Name + "...";
                    // Progress is set before each probe to the share of servers finished, e.g.
                    // with 4 servers it shows 0, 25, 50, 75 as servers 1 to 4 start, and 100 at
                    // the end.
                    SetProgress((index - 1) * 100.0 / PingTestService.Servers.Count);
                    // Passes 4 here, where a single probe of the selected server passes 8.
                    var result = await PingTestService.ProbeAsync(server, 4);
                    if (!_alive) return;
                    AddResult(result);
                    // The big metrics show the first server that responded in this run; later
                    // successes leave them as they are.
                    if (result.Ok && !metricsFilled) { UpdateMetrics(result); metricsFilled = true; }
                }
                // This counts stored results, so servers that did not respond are included.
                StatusText.Text = "Listo: " + _results.Count + " servidores medidos.";
                SetProgress(100);
            }
            catch (Exception ex) { Log.Error("PingTest todos", ex); StatusText.Text = "Error al probar servidores: " + ex.Message; }
            finally { _running = false; ProbeBtn.IsEnabled = true; AllBtn.IsEnabled = true; }
        }

        /// <summary>
        /// Probes the local gateway under the same _running guard but leaves the progress bar and
        /// earlier results alone. Its result joins the list like any server's result. A failure
        /// here is only logged as a warning, and the status text is not changed.
        /// </summary>
        private async void Gateway_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            _running = true;
            ProbeBtn.IsEnabled = false;
            AllBtn.IsEnabled = false;
            try
            {
                StatusText.Text = "Midiendo la red local (puerta de enlace)...";
                var result = await PingTestService.ProbeGatewayAsync();
                if (!_alive) return;
                AddResult(result);
                UpdateMetrics(result);
                StatusText.Text = result.Ok
                    ? "Red local: " + result.AvgMs.ToString("0") + " ms hasta el router. Si es alto, el problema esta en tu WiFi/cable."
                    : result.Error;
            }
            catch (Exception ex) { Log.Warn("PingTest gateway: " + ex.Message); }
            finally { _running = false; ProbeBtn.IsEnabled = true; AllBtn.IsEnabled = true; }
        }

        /// <summary>
        /// Average and jitter are shown only for successful results, while loss is shown whenever
        /// any packets were sent, so a failed probe can still show its loss. The quality color is
        /// chosen by exact string match: each of the three named bands gets its own theme brush,
        /// and any other value, null included, gets the danger brush.
        /// </summary>
        private void UpdateMetrics(PingResult result)
        {
            AvgValue.Text = result.Ok ? result.AvgMs.ToString("0") : "--";
            JitterValue.Text = result.Ok ? result.JitterMs.ToString("0.0") : "--";
            LossValue.Text = result.Sent > 0 ? result.LossPercent + "%" : "--";
            QualityValue.Text = result.Quality;
            QualityValue.Foreground = result.Quality == "Excelente" ? Ui.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153))
                : result.Quality == "Buena" ? Ui.ThemeBrush("Accent2Brush", Color.FromRgb(34, 211, 238))
                : result.Quality == "Aceptable" ? Ui.ThemeBrush("WarningBrush", Color.FromRgb(251, 191, 36))
                : Ui.ThemeBrush("DangerBrush", Color.FromRgb(248, 113, 113));
        }

        /// <summary>
        /// Removes the first earlier entry with the same Name and Host, inserts the new result at
        /// the front and rebuilds every row. For example, with [B, A] stored, a new A gives [A, B].
        /// </summary>
        private void AddResult(PingResult result)
        {
            // A null result is ignored, and the list and rows stay as they were.
            if (result == null) return;
            // Reemplaza si ya existia ese servidor
            for (int i = 0; i < _results.Count; i++)
                if (_results[i].Name == result.Name && _results[i].Host == result.Host) { _results.RemoveAt(i); break; }
            _results.Insert(0, result);
            EmptyText.Visibility = Visibility.Collapsed;
            ResultsHost.Children.Clear();
            foreach (var item in _results) ResultsHost.Children.Add(BuildResultRow(item));
        }

        /// <summary>
        /// Builds one four-column row: quality badge, name with host and IP, average, then min,
        /// max, jitter and loss. Only the second column is star-sized, so it takes the width left
        /// over and trims long names with an ellipsis.
        /// </summary>
        private UIElement BuildResultRow(PingResult result)
        {
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            string q = result.Quality;
            // Excelente and Buena both map to the ok status, Aceptable maps to warn, and anything
            // else maps to bad.
            var badge = DiagnosticsUi.Badge(q, DiagnosticsUi.StatusBrush(q == "Excelente" ? "ok" : q == "Buena" ? "ok" : q == "Aceptable" ? "warn" : "bad"),
                DiagnosticsUi.StatusSoftBrush(q == "Excelente" ? "ok" : q == "Buena" ? "ok" : q == "Aceptable" ? "warn" : "bad"));
            badge.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            var stack = new StackPanel { Margin = new Thickness(11, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = result.Name + "  ·  " + result.Region, Style = DiagnosticsUi.Res("Body"), TextTrimming = TextTrimming.CharacterEllipsis });
            // The IP part is left out when Ip is null or empty. A TCP note is added when the probe
            // fell back to TCP.
            string sub = result.Host + (string.IsNullOrEmpty(result.Ip) ? "" : " (" + result.Ip + ")") + (result.TcpFallback ? "  ·  por TCP" : "");
            stack.Children.Add(new TextBlock { Text = sub, Style = DiagnosticsUi.Res("Muted"), Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(stack, 1);
            grid.Children.Add(stack);

            // Only Excelente and Mala get a distinct color for the average; the other qualities
            // use the normal text brush.
            var avgText = new TextBlock
            {
                Text = result.Ok ? result.AvgMs.ToString("0") + " ms" : "sin respuesta",
                FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 15, FontWeight = FontWeights.SemiBold,
                Foreground = result.Quality == "Excelente" ? Ui.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153)) : result.Quality == "Mala" ? Ui.ThemeBrush("DangerBrush", Color.FromRgb(248, 113, 113)) : Ui.ThemeBrush("TextBrush", Colors.White),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            Grid.SetColumn(avgText, 2);
            grid.Children.Add(avgText);

            // Failed results show their Error here, or nothing when Error is null.
            var detText = new TextBlock
            {
                Text = result.Ok ? "min " + result.MinMs.ToString("0") + " · max " + result.MaxMs.ToString("0") + " · jitter " + result.JitterMs.ToString("0.0") + " · perdida " + result.LossPercent + "%" : (result.Error ?? ""),
                Style = DiagnosticsUi.Res("Mono"), FontSize = 10.5,
                Foreground = Ui.ThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154)),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(detText, 3);
            grid.Children.Add(detText);

            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(14, 255, 255, 255)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Child = grid
            };
        }

        /// <summary>
        /// Replaces the bar on every call instead of updating it, so after each call ProgressHost
        /// holds one bar.
        /// </summary>
        private void SetProgress(double pct)
        {
            ProgressHost.Children.Clear();
            ProgressHost.Children.Add(DiagnosticsUi.Bar(pct, new SolidColorBrush(Color.FromRgb(34, 211, 238))));
        }

        /// <summary>
        /// Only clears _alive. Probes already running are not cancelled; their results are
        /// discarded when they come back.
        /// </summary>
        public override void StopAll() { _alive = false; }
    }
}
