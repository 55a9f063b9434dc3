/*
 * Two WPF settings panels for a games section, each built entirely in code. KeyOverlayToolControl
 * loads the key overlay's settings, shows a fixed mock-up of the overlay, and writes position,
 * scale, opacity and mouse-button edits into the shared config object. A 150 ms restartable timer
 * then pushes the config and the visible flag to KeyOverlay.Apply, while the show/hide button
 * applies at once. ScreenFilterControl lists ScreenFilterService presets as clickable cards and
 * offers brightness, contrast, gamma and tint controls for a custom filter. It polls the service
 * every 1.5 s to refresh its status line and the highlighted card. Both constructors call the
 * service's Load before reading any of its state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services.Games;

namespace DallaTo.Views.Games
{
    /// <summary>
    /// Two-column settings view for the key overlay: a preview card on the left and a fixed-width
    /// position and size card on the right.
    /// </summary>
    public class KeyOverlayToolControl : UserControl
    {
        /// <summary>
        /// Config object obtained from KeyOverlay after Load. Every control writes straight into
        /// it, and it is handed whole to KeyOverlay.Apply.
        /// </summary>
        private readonly KeyOverlayConfig _config;
        private readonly TextBlock _statusText;
        private readonly Button _toggleButton;
        /// <summary>
        /// Debounce timer. ScheduleApply restarts it on each edit, so a burst of edits leads to a
        /// single save 150 ms after the last one.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _saveTimer;
        /// <summary>
        /// Overlay visibility as this control sees it. It starts from KeyOverlay.IsVisible and is
        /// flipped only by OnToggle.
        /// </summary>
        private bool _active;
        /// <summary>
        /// ScheduleApply returns early while this is true. The shown code never sets it.
        /// </summary>
        private bool _updating;
        private ComboBox _cornerCombo;
        private Slider _scaleSlider;
        private Slider _opacitySlider;

        public KeyOverlayToolControl()
        {
            // Load has to run first, because the next two lines read Config and IsVisible from the
            // service.
            DallaTo.Services.Games.KeyOverlay.Load();
            _config = DallaTo.Services.Games.KeyOverlay.Config;
            _active = DallaTo.Services.Games.KeyOverlay.IsVisible;

            _saveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            // The tick stops the timer before saving, so each run of edits produces one save and
            // the timer does not keep firing.
            _saveTimer.Tick += (s, e) =>
            {
                _saveTimer.Stop();
                SaveAndApply();
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            // The left column takes the remaining width, a 16 px gutter separates the columns, and
            // the settings card is fixed at 396 px.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(396) });

            var columnA = new StackPanel();
            columnA.Children.Add(GamesUi.SectionHeader("Vista previa", "Se ve asi encima del juego: teclas iluminadas, mapa de calor y APM."));
            var previewFrame = new Border { Height = 300, CornerRadius = new CornerRadius(14), BorderBrush = GamesUi.ThemeBrush("BorderBrush", Color.FromArgb(28, 255, 255, 255)), BorderThickness = new Thickness(1), Background = new SolidColorBrush(Color.FromRgb(18, 20, 29)) };
            previewFrame.Child = BuildPreview();
            columnA.Children.Add(previewFrame);

            var infoNote = GamesUi.Note("El overlay lee el estado de las teclas con la API de Windows: no instala drivers ni bloquea el teclado. Ideal para streams o para ver tu APM. Se activa y oculta con Ctrl + Alt + K.", "info");
            infoNote.Margin = new Thickness(0, 14, 0, 0);
            columnA.Children.Add(infoNote);

            // Label text and colour are worked out the same way as in UpdateStatus, so the first
            // render matches later updates.
            _statusText = new TextBlock { Text = _active ? "Overlay visible en pantalla" : "Overlay oculto", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = _active ? GamesUi.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153)) : GamesUi.ThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154)), VerticalAlignment = VerticalAlignment.Center };
            var statusRow = GamesUi.H(new TextBlock { Text = "Estado", Style = GamesUi.StyleOf("Secondary"), VerticalAlignment = VerticalAlignment.Center }, GamesUi.Spacer(10, 0), _statusText);
            statusRow.Margin = new Thickness(2, 12, 0, 0);
            columnA.Children.Add(statusRow);

            var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            // The toggle goes through OnToggle, which applies immediately rather than waiting for
            // the debounce timer.
            _toggleButton = GamesUi.Button(_active ? "Ocultar overlay" : "Mostrar overlay", "PrimaryButton", OnToggle);
            buttons.Children.Add(_toggleButton);
            columnA.Children.Add(buttons);

            // No Grid.SetColumn is called here, so this card sits in column 0.
            grid.Children.Add(GamesUi.Card(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 540, Content = columnA }, 18));

            var columnB = new StackPanel();
            columnB.Children.Add(GamesUi.SectionHeader("Posicion y tamano"));
            // The chosen label is mapped back to its position in the same four-item list that
            // CornerName uses. For example, "Abajo izquierda" is stored as 2.
            _cornerCombo = GamesUi.Combo(new[] { "Arriba izquierda", "Arriba derecha", "Abajo izquierda", "Abajo derecha" }, CornerName(_config.Corner), v => { _config.Corner = Array.IndexOf(new[] { "Arriba izquierda", "Arriba derecha", "Abajo izquierda", "Abajo derecha" }, v); ScheduleApply(); }, 180);
            columnB.Children.Add(GamesUi.LabelRow("Esquina", _cornerCombo, 118));
            // The slider works in percent from 60 to 180 in steps of 5, and the config stores a
            // factor. For example, 125 on the slider becomes Scale 1.25, and a Scale of 0.8 shows
            // as 80.
            columnB.Children.Add(GamesUi.SliderRow("Escala", 60, 180, _config.Scale * 100, 5, v => { _config.Scale = v / 100.0; ScheduleApply(); }, out _scaleSlider, "%"));
            // Same percent-to-fraction mapping as the scale slider: 20 to 100 on the slider
            // becomes Opacity 0.2 to 1.0.
            columnB.Children.Add(GamesUi.SliderRow("Opacidad", 20, 100, _config.Opacity * 100, 5, v => { _config.Opacity = v / 100.0; ScheduleApply(); }, out _opacitySlider, "%"));
            var mouseCheck = new CheckBox { Content = "Mostrar botones del mouse", IsChecked = _config.ShowMouse, Margin = new Thickness(0, 8, 0, 4) };
            // Checking and unchecking each set the flag explicitly and then go through the same
            // debounced save as the other settings.
            mouseCheck.Checked += (s, e) => { _config.ShowMouse = true; ScheduleApply(); };
            mouseCheck.Unchecked += (s, e) => { _config.ShowMouse = false; ScheduleApply(); };
            columnB.Children.Add(mouseCheck);
            var hotkeyNote = GamesUi.Note("Atajo global: Ctrl + Alt + K para mostrar u ocultar el overlay en cualquier momento.", "info");
            hotkeyNote.Margin = new Thickness(0, 14, 0, 0);
            columnB.Children.Add(hotkeyNote);

            var columnCard = GamesUi.Card(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 540, Content = columnB }, 18);
            Grid.SetColumn(columnCard, 2);
            grid.Children.Add(columnCard);

            Content = grid;

            // When the view unloads while a save is still pending, that save runs now. Otherwise
            // the last edit made within 150 ms of leaving would never reach the overlay.
            Unloaded += (s, e) =>
            {
                if (_saveTimer != null && _saveTimer.IsEnabled)
                {
                    _saveTimer.Stop();
                    SaveAndApply();
                }
            };
        }

        /// <summary>
        /// Builds a static mock-up of the overlay. The key states and the "APM 84" reading are
        /// fixed and do not reflect real input.
        /// </summary>
        private Border BuildPreview()
        {
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var title = new Grid { Margin = new Thickness(0, 0, 0, 8), Width = 250 };
            title.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            title.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            title.Children.Add(new TextBlock { Text = "TECLAS", FontSize = 8.5, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(124, 92, 255)) });
            var kpmText = new TextBlock { Text = "APM 84", FontSize = 11, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Cascadia Mono, Consolas"), Foreground = new SolidColorBrush(Color.FromRgb(34, 211, 238)) };
            Grid.SetColumn(kpmText, 1);
            title.Children.Add(kpmText);
            stack.Children.Add(title);

            // index counts keys across all rows, not per row. TAB through R are 0 to 4, CTRL
            // through F are 5 to 9, SHIFT through "4" are 10 to 14, and SPACE is 15.
            string[][] rows = PreviewRows;
            int pressedIndex = 7;
            int index = 0;
            foreach (var row in rows)
            {
                var wrap = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
                foreach (var label in row)
                {
                    // Counting that way, index 7 is S and index 15 is SPACE, so those two keys are
                    // drawn as pressed, with a solid fill and white text.
                    bool pressed = index == pressedIndex || index == 15;
                    // Index 3 (E) and index 9 (F) get the half-strength tint. All other keys use
                    // the faint default background.
                    bool modifier = index == 3 || index == 9;
                    // SPACE is the only label given the wide 196 px key. Every other key is 38 px.
                    double width = label == "SPACE" ? 196 : 38;
                    wrap.Children.Add(new Border
                    {
                        Width = width,
                        Height = 29,
                        CornerRadius = new CornerRadius(7),
                        Margin = new Thickness(0, 0, 4, 0),
                        Background = pressed ? new SolidColorBrush(Color.FromArgb(245, 124, 92, 255)) : (modifier ? new SolidColorBrush(Color.FromArgb(90, 124, 92, 255)) : new SolidColorBrush(Color.FromArgb(20, 255, 255, 255))),
                        Child = new TextBlock
                        {
                            Text = label,
                            FontSize = 9.5,
                            FontWeight = FontWeights.Bold,
                            Foreground = pressed ? Brushes.White : new SolidColorBrush(Color.FromRgb(154, 164, 184)),
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment = VerticalAlignment.Center
                        }
                    });
                    index++;
                }
                stack.Children.Add(wrap);
            }

            var mouseRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            // Only LMB is drawn as pressed. The other mouse buttons keep the idle look.
            foreach (var label in new[] { "LMB", "RMB", "MMB", "M4", "M5" })
            {
                mouseRow.Children.Add(new Border
                {
                    Width = 38,
                    Height = 29,
                    CornerRadius = new CornerRadius(7),
                    Margin = new Thickness(0, 0, 4, 0),
                    Background = label == "LMB" ? new SolidColorBrush(Color.FromArgb(245, 124, 92, 255)) : new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)),
                    Child = new TextBlock
                    {
                        Text = label,
                        FontSize = 9.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = label == "LMB" ? Brushes.White : new SolidColorBrush(Color.FromRgb(154, 164, 184)),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                });
            }
            stack.Children.Add(mouseRow);
            return new Border { Child = stack };
        }

        /// <summary>
        /// Key labels for the preview, one inner array per row. The highlighted keys in
        /// BuildPreview are picked by their running position in this table.
        /// </summary>
        private static readonly string[][] PreviewRows = new[]
        {
            new[] { "TAB", "Q", "W", "E", "R" },
            new[] { "CTRL", "A", "S", "D", "F" },
            new[] { "SHIFT", "1", "2", "3", "4" },
            new[] { "SPACE" }
        };

        /// <summary>
        /// Turns a stored corner index into its combo label, in the same order the combo's callback
        /// uses to store it.
        /// </summary>
        private static string CornerName(int corner)
        {
            var c = new[] { "Arriba izquierda", "Arriba derecha", "Abajo izquierda", "Abajo derecha" };
            // Any index outside 0 to 3, including the -1 that IndexOf returns for an unknown
            // label, is shown as "Arriba derecha".
            if (corner < 0 || corner >= c.Length) return c[1];
            return c[corner];
        }

        private void ScheduleApply()
        {
            if (_updating) return;
            // Stop and then Start restarts the interval, so the 150 ms count begins again from
            // this edit.
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        /// <summary>
        /// Sends the current config together with the visibility flag. Both edits and the toggle
        /// end up here.
        /// </summary>
        private void SaveAndApply()
        {
            DallaTo.Services.Games.KeyOverlay.Apply(_config, _active);
        }

        /// <summary>
        /// The flag flips first, then the overlay is updated and the labels are refreshed to match
        /// the new state.
        /// </summary>
        private void OnToggle(object sender, RoutedEventArgs e)
        {
            _active = !_active;
            SaveAndApply();
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            _statusText.Text = _active ? "Overlay visible en pantalla" : "Overlay oculto";
            _statusText.Foreground = _active ? GamesUi.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153)) : GamesUi.ThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154));
            _toggleButton.Content = _active ? "Ocultar overlay" : "Mostrar overlay";
        }
    }

    /// <summary>
    /// Screen filter panel: preset cards on the left, and on the right custom sliders and tint
    /// swatches that are applied only when the button is pressed.
    /// </summary>
    public class ScreenFilterControl : UserControl
    {
        /// <summary>
        /// One entry per preset card, in the same order as ScreenFilterService.Presets.
        /// RefreshStatus walks this list to highlight the card that is active.
        /// </summary>
        private readonly System.Collections.Generic.List<PresetCard> _cards = new System.Collections.Generic.List<PresetCard>();
        private readonly TextBlock _statusText;
        private readonly TextBlock _hotkeyText;
        private readonly WrapPanel _presetHost = new WrapPanel();
        private readonly System.Windows.Threading.DispatcherTimer _statusTimer;
        private Slider _brightnessSlider, _contrastSlider, _gammaSlider, _tintOpacitySlider;
        private TextBlock _brightnessValue, _contrastValue, _gammaValue, _tintValue;
        /// <summary>
        /// Hex colour of the chosen tint swatch, or null when there is none. It starts as null, so
        /// a custom apply carries no tint until a swatch is clicked.
        /// </summary>
        private string _tint;
        /// <summary>
        /// Tint strength as a fraction. It starts at 0.10, matching the Intensidad slider's initial
        /// value of 10.
        /// </summary>
        private double _tintOpacity = 0.10;

        public ScreenFilterControl()
        {
            // Load runs before Presets, IsFiltering and the other service state are read below.
            DallaTo.Services.Games.ScreenFilterService.Load();

            var columnA = new StackPanel();
            var headerRow = new Grid();
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var intro = new StackPanel();
            intro.Children.Add(GamesUi.Text("Filtro de pantalla", "H3", null));
            intro.Children.Add(GamesUi.Muted("Ajusta brillo, contraste y gamma del monitor por software. La capa de color suma un tinte suave. Se restaura al desactivar o al cerrar la app."));
            headerRow.Children.Add(intro);
            // Reset applies preset 0. RefreshStatus never shows the ACTIVO label on card 0.
            var resetPresetsButton = GamesUi.Button("Restaurar original", "GhostButton", (s, e) => { DallaTo.Services.Games.ScreenFilterService.Apply(0, true); RefreshStatus(); });
            resetPresetsButton.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(resetPresetsButton, 1);
            headerRow.Children.Add(resetPresetsButton);
            columnA.Children.Add(headerRow);

            var gridRows = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            gridRows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            gridRows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            gridRows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(410) });

            var columnC = new StackPanel();
            columnC.Children.Add(GamesUi.SectionHeader("Presets", "Toca uno para aplicarlo al instante. Ctrl + Alt + F pasa al siguiente."));
            foreach (var preset in DallaTo.Services.Games.ScreenFilterService.Presets)
            {
                // _cards.Count is read before BuildPresetCard adds its entry, so the cards get
                // indices 0, 1, 2 and so on, matching the order of the presets.
                int captured = _cards.Count;
                _presetHost.Children.Add(BuildPresetCard(preset, captured));
            }
            columnC.Children.Add(_presetHost);

            _statusText = new TextBlock { Text = "", FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            var statusRow = GamesUi.H(new TextBlock { Text = "Estado", Style = GamesUi.StyleOf("Secondary"), VerticalAlignment = VerticalAlignment.Center }, GamesUi.Spacer(10, 0), _statusText);
            statusRow.Margin = new Thickness(2, 10, 0, 0);
            columnC.Children.Add(statusRow);
            _hotkeyText = GamesUi.Muted("Atajo global: Ctrl + Alt + F para recorrer los presets.");
            _hotkeyText.Margin = new Thickness(2, 3, 0, 0);
            columnC.Children.Add(_hotkeyText);

            gridRows.Children.Add(GamesUi.Card(columnC, 18));

            var columnD = new StackPanel();
            columnD.Children.Add(GamesUi.SectionHeader("Ajuste personalizado", "Mueve las barras y aplica para ver el cambio."));
            columnD.Children.Add(GamesUi.SliderRow("Brillo", -20, 20, 6, 1, v => { if (_brightnessValue != null) _brightnessValue.Text = v.ToString("0"); }, out _brightnessSlider, ""));
            var contrastRow = GamesUi.SliderRow("Contraste", 60, 160, 112, 1, v => { if (_contrastValue != null) _contrastValue.Text = (v / 100.0).ToString("0.00"); }, out _contrastSlider, "");
            // This relies on SliderRow putting its value label as the third child of the returned
            // row. The label is then set once so it shows the starting value before the slider
            // moves.
            _contrastValue = (TextBlock)contrastRow.Children[2];
            _contrastValue.Text = (_contrastSlider.Value / 100.0).ToString("0.00");
            columnD.Children.Add(contrastRow);
            var gammaRow = GamesUi.SliderRow("Gamma", 60, 200, 118, 1, v => { if (_gammaValue != null) _gammaValue.Text = (v / 100.0).ToString("0.00"); }, out _gammaSlider, "");
            _gammaValue = (TextBlock)gammaRow.Children[2];
            _gammaValue.Text = (_gammaSlider.Value / 100.0).ToString("0.00");
            columnD.Children.Add(gammaRow);
            columnD.Children.Add(GamesUi.Divider(10, 10));
            columnD.Children.Add(GamesUi.Text("Capa de color", "Secondary", 12));
            var swatches = new WrapPanel { Margin = new Thickness(0, 5, 0, 6) };
            swatches.Children.Add(TintSwatch("Ninguno", null));
            swatches.Children.Add(TintSwatch("Calido", "#FFB46B"));
            swatches.Children.Add(TintSwatch("Rojo", "#FF6B6B"));
            swatches.Children.Add(TintSwatch("Frio", "#6B8BFF"));
            swatches.Children.Add(TintSwatch("Verde", "#34D399"));
            swatches.Children.Add(TintSwatch("Ambar", "#FBBF24"));
            columnD.Children.Add(swatches);
            // Only _tintOpacity is updated here, as a fraction. For example, 15 becomes 0.15. The
            // screen changes only on the next ApplyCustom.
            columnD.Children.Add(GamesUi.SliderRow("Intensidad", 0, 30, 10, 1, v => _tintOpacity = v / 100.0, out _tintOpacitySlider, "%"));
            var applyCustomButton = GamesUi.Button("Aplicar personalizado", "PrimaryButton", (s, e) => ApplyCustom());
            applyCustomButton.Margin = new Thickness(0, 10, 0, 0);
            applyCustomButton.HorizontalAlignment = HorizontalAlignment.Left;
            columnD.Children.Add(applyCustomButton);
            var gammaNote = GamesUi.Note("Windows puede rechazar el ajuste de gamma en algunos equipos o con HDR activo. Si el boton no hace nada, proba desactivar HDR o usa la capa de color.", "warn");
            gammaNote.Margin = new Thickness(0, 14, 0, 0);
            columnD.Children.Add(gammaNote);
            var columnDCard = GamesUi.Card(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 520, Content = columnD }, 18);
            Grid.SetColumn(columnDCard, 2);
            gridRows.Children.Add(columnDCard);
            columnA.Children.Add(gridRows);

            Content = columnA;

            // Polling picks up filter changes that were not made through this control, so the
            // status line and the card highlight stay current.
            _statusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
            _statusTimer.Tick += (s, e) => RefreshStatus();
            _statusTimer.Start();

            // The poll timer stops when the view unloads. Nothing in the shown code starts it
            // again.
            Unloaded += (s, e) => { if (_statusTimer != null) _statusTimer.Stop(); };

            // The first refresh runs straight away, so the status is filled in before the first
            // 1.5 s tick.
            RefreshStatus();
        }

        /// <summary>
        /// Builds one clickable preset card. Clicking it applies the preset at index right away and
        /// refreshes the status.
        /// </summary>
        private Border BuildPresetCard(FilterPreset preset, int index)
        {
            var stack = new StackPanel();
            var topLine = new Grid();
            topLine.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            topLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = GamesUi.Text(preset.Name, "H4", null);
            topLine.Children.Add(name);
            // Starts empty. RefreshStatus writes "ACTIVO" here when this card's preset is the
            // active one.
            var status = new TextBlock { Text = "", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = GamesUi.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153)), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(status, 1);
            topLine.Children.Add(status);
            stack.Children.Add(topLine);
            var desc = GamesUi.Muted(preset.Description);
            desc.Margin = new Thickness(0, 4, 0, 0);
            desc.FontSize = 10.5;
            stack.Children.Add(desc);
            var card = new Border { Style = GamesUi.StyleOf("CardClickable"), Padding = new Thickness(13, 11, 13, 11), Margin = new Thickness(0, 0, 10, 10), Width = 226, Child = stack };
            card.MouseLeftButtonUp += (s, e) => { DallaTo.Services.Games.ScreenFilterService.Apply(index, true); RefreshStatus(); };
            _cards.Add(new PresetCard { Index = index, Border = card, Status = status });
            return card;
        }

        /// <summary>
        /// Builds a swatch button. Clicking it only records the colour for the next custom apply
        /// and shows a toast. A null hex draws no colour dot and clears the tint.
        /// </summary>
        private Button TintSwatch(string name, string hex)
        {
            Button b = new Button { Style = GamesUi.StyleOf("GhostButton"), Padding = new Thickness(8, 4, 8, 4), Margin = new Thickness(0, 0, 6, 6), Height = 30 };
            var content = new StackPanel { Orientation = Orientation.Horizontal };
            if (hex != null)
            {
                var dot = new Border { Width = 14, Height = 14, CornerRadius = new CornerRadius(4), Background = GamesUi.Hex(hex, 255), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
                content.Children.Add(dot);
            }
            content.Children.Add(new TextBlock { Text = name, FontSize = 10.5, Foreground = GamesUi.ThemeBrush("TextSecondaryBrush", Color.FromRgb(183, 191, 208)), VerticalAlignment = VerticalAlignment.Center });
            b.Content = content;
            // Keeps this swatch's hex in a local, so the click handler stores the right colour for
            // each button.
            string captured = hex;
            b.Click += (s, e) => { _tint = captured; Ui.Toast(captured == null ? "Capa de color desactivada. Toca Aplicar personalizado." : "Color elegido. Toca Aplicar personalizado para verlo.", "info"); };
            return b;
        }

        /// <summary>
        /// Builds a filter from the sliders, which all hold percent values. The defaults 6, 112 and
        /// 118 become Brightness 0.06, Contrast 1.12 and Gamma 1.18.
        /// </summary>
        private void ApplyCustom()
        {
            FilterPreset c = new FilterPreset
            {
                Name = "Personalizado",
                Brightness = _brightnessSlider.Value / 100.0,
                Contrast = _contrastSlider.Value / 100.0,
                Gamma = _gammaSlider.Value / 100.0,
                Tint = _tint,
                TintOpacity = _tintOpacity
            };
            DallaTo.Services.Games.ScreenFilterService.ApplyCustom(c, true);
            RefreshStatus();
        }

        /// <summary>
        /// Reads the service state and repaints the status text and every card border. Any
        /// exception is swallowed, leaving the display as it was.
        /// </summary>
        private void RefreshStatus()
        {
            try
            {
                bool filtering = DallaTo.Services.Games.ScreenFilterService.IsFiltering;
                _statusText.Text = filtering ? "Filtro activo: " + DallaTo.Services.Games.ScreenFilterService.CurrentName : "Sin filtro (imagen original)";
                _statusText.Foreground = filtering ? GamesUi.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153)) : GamesUi.ThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154));
                foreach (var card in _cards)
                {
                    // A card counts as active only when a filter is on, the service's ActiveIndex
                    // equals the card's index, and the current filter is not the custom one.
                    bool active = filtering && DallaTo.Services.Games.ScreenFilterService.ActiveIndex == card.Index && DallaTo.Services.Games.ScreenFilterService.CurrentName != "Personalizado";
                    card.Border.BorderBrush = active ? GamesUi.ThemeBrush("AccentBrush", Color.FromRgb(124, 92, 255)) : GamesUi.ThemeBrush("BorderBrush", Color.FromArgb(28, 255, 255, 255));
                    card.Border.BorderThickness = new Thickness(1);
                    card.Status.Text = active ? "ACTIVO" : "";
                    // Card 0 never shows ACTIVO, even when preset 0 is the active one.
                    if (card.Index == 0) card.Status.Text = "";
                }
            }
            catch { }
        }

        /// <summary>
        /// Links a preset's index to its card border and its status label, so RefreshStatus can
        /// restyle them without searching the visual tree.
        /// </summary>
        private class PresetCard
        {
            public int Index;
            public Border Border;
            public TextBlock Status;
        }
    }
}
