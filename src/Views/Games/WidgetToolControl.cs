/*
 * Edits the floating game widget's settings and shows a mock of the widget built from those
 * settings. The constructor loads the overlay, keeps a direct reference to
 * GameWidgetOverlay.Config, and every control writes straight into that object. Each change goes
 * through ScheduleApply, a 150 ms debounce that restarts on every edit, so a burst of slider moves
 * ends in a single SaveAndApply. SaveAndApply rebuilds the preview and passes the config and the
 * visibility flag to GameWidgetOverlay.Apply. The show/hide button skips the debounce and applies
 * at once, and unloading the control flushes any apply that is still pending.
 */
using DallaTo.Services.Games;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DallaTo.Views.Games
{
    /// <summary>
    /// Panel de control del widget flotante de juego: metricas, posicion,
    /// opacidad y alternar visibilidad, con una vista previa del widget que
    /// aparece sobre el juego. Los cambios se guardan solos y se aplican al
    /// widget en vivo.
    /// </summary>
    public class WidgetToolControl : UserControl
    {
        /// <summary>
        /// This is the same object as GameWidgetOverlay.Config, and control callbacks write into it
        /// before any apply happens.
        /// </summary>
        private readonly WidgetConfig _config;
        private readonly TextBlock _statusText;
        private readonly Button _toggleButton;
        private readonly System.Windows.Threading.DispatcherTimer _saveTimer;
        /// <summary>
        /// _active is the visibility passed to Apply; _updating makes ScheduleApply do nothing
        /// while controls are being set from code.
        /// </summary>
        private bool _active;
        private bool _updating;
        private ComboBox _cornerCombo;
        private Slider _offsetXSlider;
        private Slider _offsetYSlider;
        private Slider _opacitySlider;
        private Border _previewHost;

        public WidgetToolControl()
        {
            GameWidgetOverlay.Load();
            _config = GameWidgetOverlay.Config;
            _active = GameWidgetOverlay.IsVisible;
            // Debounce timer. Its tick stops the timer first, so each burst of edits produces
            // exactly one apply.
            _saveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            _saveTimer.Tick += (sender, e) => { _saveTimer.Stop(); SaveAndApply(); };

            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });

            var previewPanel = new StackPanel();
            previewPanel.Children.Add(GamesUi.SectionHeader("Vista previa", "Asi se ve el widget. Se dibuja encima del juego, sin recibir clics."));
            _previewHost = new Border
            {
                Height = 264,
                CornerRadius = new CornerRadius(14),
                BorderBrush = GamesUi.ThemeBrush("BorderBrush", Color.FromArgb(28, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Background = BuildPreviewBackground()
            };
            _previewHost.Child = BuildPreviewWidget();
            previewPanel.Children.Add(_previewHost);
            var info = GamesUi.Note("El widget muestra el consumo real de CPU, GPU y RAM (LiveMonitor) y el ping a 1.1.1.1. Los FPS son una estimacion visual basada en los Hz del monitor y la carga de GPU, no una medicion del juego.", "info");
            info.Margin = new Thickness(0, 14, 0, 0);
            previewPanel.Children.Add(info);

            var status = GamesUi.H(
                new TextBlock { Text = "Estado", Style = GamesUi.StyleOf("Secondary"), VerticalAlignment = VerticalAlignment.Center },
                GamesUi.Spacer(10),
                _statusText = new TextBlock
                {
                    Text = _active ? "Widget visible en pantalla" : "Widget oculto",
                    FontSize = 12,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = _active ? GamesUi.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153)) : GamesUi.ThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154)),
                    VerticalAlignment = VerticalAlignment.Center
                });
            status.Margin = new Thickness(2, 12, 0, 0);
            previewPanel.Children.Add(status);

            var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            _toggleButton = GamesUi.Button(_active ? "Ocultar widget" : "Mostrar widget", "PrimaryButton", OnToggle);
            actions.Children.Add(_toggleButton);
            actions.Children.Add(GamesUi.Spacer(8));
            actions.Children.Add(GamesUi.Button("Reiniciar posicion", "GhostButton", (sender, e) =>
            {
                // Sets the config first, then moves the controls while _updating is raised, so any
                // ScheduleApply fired by their callbacks returns early. The finally clears the
                // flag even if a setter throws, and a single ScheduleApply follows. Corner 1 is
                // the top-right entry.
                _config.OffsetX = 0;
                _config.OffsetY = 0;
                _config.Corner = 1;
                _updating = true;
                try
                {
                    if (_cornerCombo != null) _cornerCombo.SelectedIndex = 1;
                    if (_offsetXSlider != null) _offsetXSlider.Value = 0;
                    if (_offsetYSlider != null) _offsetYSlider.Value = 0;
                }
                finally
                {
                    _updating = false;
                }
                ScheduleApply();
            }));
            previewPanel.Children.Add(actions);

            Border left = GamesUi.Card(previewPanel, 18);
            root.Children.Add(left);

            var rightPanel = new StackPanel();
            rightPanel.Children.Add(GamesUi.SectionHeader("Posicion y tamano"));
            // The corner is stored as an index into the four labels; for example, "Abajo
            // izquierda" becomes 2. A label missing from the list would make IndexOf return −1,
            // and CornerName then shows that as index 1.
            _cornerCombo = GamesUi.Combo(new[] { "Arriba izquierda", "Arriba derecha", "Abajo izquierda", "Abajo derecha" }, CornerName(_config.Corner), value =>
            {
                _config.Corner = Array.IndexOf(new[] { "Arriba izquierda", "Arriba derecha", "Abajo izquierda", "Abajo derecha" }, value);
                ScheduleApply();
            }, 180);
            rightPanel.Children.Add(GamesUi.LabelRow("Esquina", _cornerCombo, 118));
            // The offsets range from −600 to 600 in steps of 5 and are truncated to int.
            rightPanel.Children.Add(GamesUi.SliderRow("Desplaz. X", -600, 600, _config.OffsetX, 5, value => { _config.OffsetX = (int)value; ScheduleApply(); }, out _offsetXSlider, " px"));
            rightPanel.Children.Add(GamesUi.SliderRow("Desplaz. Y", -600, 600, _config.OffsetY, 5, value => { _config.OffsetY = (int)value; ScheduleApply(); }, out _offsetYSlider, " px"));
            // Opacity is shown as a percentage from 20 to 100 and stored as a fraction; for
            // example, 75 becomes 0.75.
            rightPanel.Children.Add(GamesUi.SliderRow("Opacidad", 20, 100, _config.Opacity * 100, 5, value => { _config.Opacity = value / 100; ScheduleApply(); }, out _opacitySlider, "%"));

            rightPanel.Children.Add(GamesUi.Divider(12, 12));
            rightPanel.Children.Add(GamesUi.SectionHeader("Metricas", "Elegi que datos mostrar."));
            // These metric toggles only write their flag; CheckRow adds the ScheduleApply call.
            rightPanel.Children.Add(CheckRow("CPU", _config.ShowCpu, value => { _config.ShowCpu = value; }));
            rightPanel.Children.Add(CheckRow("GPU", _config.ShowGpu, value => { _config.ShowGpu = value; }));
            rightPanel.Children.Add(CheckRow("Memoria RAM", _config.ShowRam, value => { _config.ShowRam = value; }));
            rightPanel.Children.Add(CheckRow("FPS estimados", _config.ShowFps, value => { _config.ShowFps = value; }));
            rightPanel.Children.Add(CheckRow("Ping", _config.ShowPing, value => { _config.ShowPing = value; }));

            // Caps the settings column at 526 px tall and scrolls the rest.
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 526, Content = rightPanel };
            Border host = GamesUi.Card(scroller, 18);
            Grid.SetColumn(host, 2);
            root.Children.Add(host);

            Content = root;
            // If a debounced apply is still pending when the control unloads, stop the timer and
            // apply right away so the last edit is not lost.
            Unloaded += (sender, e) => { if (_saveTimer != null && _saveTimer.IsEnabled) { _saveTimer.Stop(); SaveAndApply(); } };
        }

        /// <summary>
        /// Rebuilds the whole mock instead of patching it, so the metric cells and the opacity
        /// always match the current config.
        /// </summary>
        private void RefreshPreview()
        {
            if (_previewHost != null) _previewHost.Child = BuildPreviewWidget();
        }

        /// <summary>
        /// Any index out of range, including −1, falls back to the top-right label.
        /// </summary>
        private static string CornerName(int corner)
        {
            var names = new[] { "Arriba izquierda", "Arriba derecha", "Abajo izquierda", "Abajo derecha" };
            return corner >= 0 && corner < names.Length ? names[corner] : names[1];
        }

        /// <summary>
        /// The config write runs before ScheduleApply, so the later apply sees the new value.
        /// </summary>
        private FrameworkElement CheckRow(string label, bool value, Action<bool> onChanged)
        {
            var check = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 4, 0, 4) };
            check.Checked += (sender, e) => { onChanged(true); ScheduleApply(); };
            check.Unchecked += (sender, e) => { onChanged(false); ScheduleApply(); };
            return check;
        }

        /// <summary>
        /// Mock widget filled with fixed sample numbers. Only enabled metrics get a cell, two per
        /// row in a fixed order, so with all five turned off only the header row is left. Opacity
        /// is floored at 0.2, the same as the slider's 20% minimum.
        /// </summary>
        private Border BuildPreviewWidget()
        {
            var stack = new StackPanel();
            var brand = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            brand.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            brand.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            brand.Children.Add(new TextBlock
            {
                Text = "OBROREN  MONITOR",
                FontSize = 8.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(124, 92, 255))
            });
            // Green dot placed in the header's auto-width column.
            var dot = new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(Color.FromRgb(52, 211, 153)), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(dot, 1);
            brand.Children.Add(dot);
            stack.Children.Add(brand);

            var metrics = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            if (_config.ShowCpu) metrics.Children.Add(PreviewCell("CPU", "34%"));
            if (_config.ShowGpu) metrics.Children.Add(PreviewCell("GPU", "62%"));
            if (_config.ShowRam) metrics.Children.Add(PreviewCell("RAM", "12.4/16 GB"));
            if (_config.ShowFps) metrics.Children.Add(PreviewCell("FPS EST.", "118 est."));
            if (_config.ShowPing) metrics.Children.Add(PreviewCell("PING", "24 ms"));
            stack.Children.Add(metrics);

            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(226, 14, 16, 23)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(13),
                Padding = new Thickness(13, 11, 13, 12),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = stack,
                Opacity = Math.Max(0.2, _config.Opacity)
            };
        }

        /// <summary>
        /// A small bold label above a larger monospaced value, on a faint translucent tile.
        /// </summary>
        private static Border PreviewCell(string label, string value)
        {
            var cell = new StackPanel();
            cell.Children.Add(new TextBlock { Text = label, FontSize = 8f, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(119, 128, 154)) });
            cell.Children.Add(new TextBlock { Text = value, FontSize = 14, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Cascadia Mono, Consolas"), Foreground = new SolidColorBrush(Color.FromRgb(244, 246, 251)) });
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(7, 5, 7, 5),
                Margin = new Thickness(0, 2, 6, 2),
                Child = cell
            };
        }

        /// <summary>
        /// Restarting the timer moves the deadline to 150 ms after this call; for example, edits at
        /// 0, 100 and 200 ms result in one apply at about 350 ms.
        /// </summary>
        private void ScheduleApply()
        {
            if (_updating) return;
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        /// <summary>
        /// Rebuilds the preview and then hands the config and the current visibility to the
        /// overlay; both the debounced tick and the toggle go through this method.
        /// </summary>
        private void SaveAndApply()
        {
            RefreshPreview();
            GameWidgetOverlay.Apply(_config, _active);
        }

        /// <summary>
        /// Applies immediately instead of scheduling, then updates the label and the button. A
        /// debounce that is already pending still fires later and applies again with the same
        /// config.
        /// </summary>
        private void OnToggle(object sender, RoutedEventArgs e)
        {
            _active = !_active;
            SaveAndApply();
            UpdateStatus();
        }

        /// <summary>
        /// Uses the same texts and brushes as the constructor's initial state, so a toggled state
        /// looks the same as a freshly opened one.
        /// </summary>
        private void UpdateStatus()
        {
            _statusText.Text = _active ? "Widget visible en pantalla" : "Widget oculto";
            _statusText.Foreground = _active ? GamesUi.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153)) : GamesUi.ThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154));
            _toggleButton.Content = _active ? "Ocultar widget" : "Mostrar widget";
        }

        /// <summary>
        /// A 32 px checkerboard: a dark base with two lighter 16 px squares on the diagonal, tiled
        /// in absolute units and frozen.
        /// </summary>
        private static DrawingBrush BuildPreviewBackground()
        {
            var group = new DrawingGroup();
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(20, 23, 34)), null, new RectangleGeometry(new Rect(0, 0, 32, 32))));
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(26, 30, 43)), null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
            group.Children.Add(new GeometryDrawing(new SolidColorBrush(Color.FromRgb(26, 30, 43)), null, new RectangleGeometry(new Rect(16, 16, 16, 16))));
            var brush = new DrawingBrush(group) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 32, 32), ViewportUnits = BrushMappingMode.Absolute, Stretch = Stretch.None };
            brush.Freeze();
            return brush;
        }
    }
}
