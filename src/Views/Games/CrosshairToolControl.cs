/*
 * Builds the crosshair editor: a scaled live preview, a show/hide toggle, a grid of preset cards
 * and a column of color, size and position controls. Every edit writes into the private working
 * copy `_config`, repoints the preview at it right away and restarts a 150 ms timer. Only when
 * that timer fires is a clone sent to CrosshairOverlay.Apply together with the visibility flag, so
 * a burst of changes becomes one apply once input pauses for 150 ms. Picking a preset swaps
 * `_config` for a new object, which is why the settings column is rebuilt. Unloading sends any
 * apply that is still pending, so the last edit is not lost.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaTo.Services.Games;

namespace DallaTo.Views.Games
{
    /// <summary>
    /// Panel de la mira propia: diseno (24 presets), color, geometria y posicion, con vista previa.
    /// Los cambios se guardan solos y se aplican a la mira en vivo (Ctrl + Alt + C la alterna).
    /// </summary>
    public class CrosshairToolControl : UserControl
    {
        /// <summary>
        /// Working copy that every handler reads through the field, never through a captured
        /// object. A preset click replaces it with a new instance.
        /// </summary>
        private CrosshairConfig _config;
        /// <summary>
        /// Holds the same reference as `_config`. ScheduleApply repoints it after a preset swap.
        /// </summary>
        private readonly CrosshairView _preview;
        private readonly TextBlock _statusText;
        private readonly Button _toggleButton;
        /// <summary>
        /// Debounce timer: each edit restarts it, and its tick performs the apply.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _saveTimer;
        /// <summary>
        /// Right-hand column content. It is emptied and refilled by BuildSettings.
        /// </summary>
        private readonly StackPanel _settings = new StackPanel();
        /// <summary>
        /// Requested visibility. It starts from the overlay's current state, flips with the toggle
        /// button and travels with every apply.
        /// </summary>
        private bool _active;

        public CrosshairToolControl()
        {
            CrosshairOverlay.Load();
            // Se edita una copia; la mira en pantalla cambia recien al aplicar.
            _config = CrosshairOverlay.Config.Clone();
            _active = CrosshairOverlay.IsVisible;
            _saveTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            // The timer stops before applying, so it fires once per burst. A clone is passed, so
            // the object handed over is separate from the one the controls keep changing.
            _saveTimer.Tick += (s, e) => { _saveTimer.Stop(); CrosshairOverlay.Apply(_config.Clone(), _active); };

            var root = new Grid();
            // Columns: the preview takes the remaining width, 16 px is a gutter, and 400 px is
            // fixed for settings.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(400) });

            var left = new StackPanel();
            left.Children.Add(GamesUi.SectionHeader("Vista previa", "Asi se ve la mira en el centro de la pantalla, sin recibir clics."));
            // Drawn at 3x so thin lines are visible in the 220 px frame.
            _preview = new CrosshairView { Config = _config, ViewScale = 3.0 };
            left.Children.Add(new Border
            {
                Height = 220, CornerRadius = new CornerRadius(14),
                BorderBrush = GamesUi.ThemeBrush("BorderBrush", Color.FromArgb(28, 255, 255, 255)), BorderThickness = new Thickness(1),
                Background = new SolidColorBrush(Color.FromRgb(20, 23, 34)),
                Child = _preview
            });

            _statusText = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            var status = GamesUi.H(new TextBlock { Text = "Estado", Style = GamesUi.StyleOf("Secondary"), VerticalAlignment = VerticalAlignment.Center }, GamesUi.Spacer(10), _statusText);
            status.Margin = new Thickness(2, 12, 0, 0);
            left.Children.Add(status);
            var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 10) };
            // The button starts with no text; UpdateStatus fills it in. A toggle goes through the
            // same debounce as the other edits, so visibility changes are applied together with
            // the config.
            _toggleButton = GamesUi.Button("", "PrimaryButton", (s, e) => { _active = !_active; ScheduleApply(); UpdateStatus(); });
            actions.Children.Add(_toggleButton);
            left.Children.Add(actions);

            left.Children.Add(GamesUi.SectionHeader("Disenos", "Toca uno para usar su forma y medidas."));
            var shapes = new WrapPanel();
            // One clickable thumbnail per entry in GamesData.CrosshairPresets.
            foreach (var preset in GamesData.CrosshairPresets) shapes.Children.Add(PresetCard(preset));
            left.Children.Add(shapes);
            root.Children.Add(GamesUi.Card(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 540, Content = left }, 18));

            var rightCard = GamesUi.Card(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 540, Content = _settings }, 18);
            Grid.SetColumn(rightCard, 2);
            root.Children.Add(rightCard);
            // Must run after `_settings` exists. It only fills that panel, which is already placed
            // in the right card.
            BuildSettings();

            var note = GamesUi.Note("La mira es una ventana transparente encima del juego: no toca archivos ni memoria del juego. Funciona en ventana y en pantalla completa sin bordes. Ctrl + Alt + C la muestra u oculta.", "info");
            note.Margin = new Thickness(0, 14, 0, 0);
            Content = GamesUi.V(root, note);
            // First call sets the status text, its color and the toggle's label.
            UpdateStatus();
            // If nothing is pending, nothing is sent. Otherwise the wait is skipped and the
            // current copy is applied at once.
            Unloaded += (s, e) => { if (_saveTimer.IsEnabled) { _saveTimer.Stop(); CrosshairOverlay.Apply(_config.Clone(), _active); } };
        }

        /// <summary>Se rearma al elegir un diseno, para que los controles muestren sus medidas.</summary>
        private void BuildSettings()
        {
            // Clearing is required because this runs again after each preset pick. Without it the
            // controls would stack up twice.
            _settings.Children.Clear();
            _settings.Children.Add(GamesUi.SectionHeader("Color"));
            var palette = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            // Fixed palette. A click stores the hex string as-is in `_config.Color`.
            foreach (string hex in new[] { "#22D3EE", "#34D399", "#FBBF24", "#F87171", "#F472B6", "#7C5CFF", "#FFFFFF" })
            {
                string captured = hex;
                var swatch = new Button
                {
                    Style = GamesUi.StyleOf("GhostButton"), Padding = new Thickness(4), Margin = new Thickness(0, 0, 6, 6), Width = 34, Height = 30, ToolTip = hex,
                    Content = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(4), Background = GamesUi.Hex(hex) }
                };
                swatch.Click += (s, e) => { _config.Color = captured; ScheduleApply(); };
                palette.Children.Add(swatch);
            }
            _settings.Children.Add(palette);

            _settings.Children.Add(GamesUi.SectionHeader("Forma y posicion"));
            Slider slider;
            // Initial slider positions are read from `_config` at build time, so a rebuild is the
            // only way they follow a preset change. The `slider` out value is overwritten by each
            // row.
            _settings.Children.Add(GamesUi.SliderRow("Tamano", 2, 40, _config.Size, 1, v => { _config.Size = v; ScheduleApply(); }, out slider));
            _settings.Children.Add(GamesUi.SliderRow("Grosor", 1, 8, _config.Thickness, 0.5, v => { _config.Thickness = v; ScheduleApply(); }, out slider));
            _settings.Children.Add(GamesUi.SliderRow("Separacion", 0, 20, _config.Gap, 1, v => { _config.Gap = v; ScheduleApply(); }, out slider));
            // Opacity is stored as 0–1 but shown as 10–100 in steps of 5. For example, 0.85 shows
            // as 85, and dragging to 60 stores 0.6.
            _settings.Children.Add(GamesUi.SliderRow("Opacidad", 10, 100, _config.Opacity * 100, 5, v => { _config.Opacity = v / 100.0; ScheduleApply(); }, out slider, "%"));
            // Offsets are truncated to int within ±200 px. The same applies to Y below.
            _settings.Children.Add(GamesUi.SliderRow("Desplaz. X", -200, 200, _config.OffsetX, 1, v => { _config.OffsetX = (int)v; ScheduleApply(); }, out slider, " px"));
            _settings.Children.Add(GamesUi.SliderRow("Desplaz. Y", -200, 200, _config.OffsetY, 1, v => { _config.OffsetY = (int)v; ScheduleApply(); }, out slider, " px"));

            // IsChecked is set before the handlers are attached, so building the box does not
            // trigger an apply.
            var dot = new CheckBox { Content = "Punto central", IsChecked = _config.Dot, Margin = new Thickness(0, 8, 0, 4) };
            dot.Checked += (s, e) => { _config.Dot = true; ScheduleApply(); };
            dot.Unchecked += (s, e) => { _config.Dot = false; ScheduleApply(); };
            _settings.Children.Add(dot);
            var outline = new CheckBox { Content = "Contorno negro", IsChecked = _config.Outline, Margin = new Thickness(0, 4, 0, 4) };
            outline.Checked += (s, e) => { _config.Outline = true; ScheduleApply(); };
            outline.Unchecked += (s, e) => { _config.Outline = false; ScheduleApply(); };
            _settings.Children.Add(outline);
        }

        private Border PresetCard(CrosshairPreset preset)
        {
            // The thumbnail renders its own config from the preset alone, so it shows the preset's
            // defaults, not the user's color or offsets.
            var view = new CrosshairView { Config = CrosshairConfig.FromPreset(preset), ViewScale = 0.85, Width = 56, Height = 56 };
            var name = GamesUi.Text(preset.Name, "Muted");
            name.HorizontalAlignment = HorizontalAlignment.Center;
            var card = new Border { Style = GamesUi.StyleOf("CardClickable"), Padding = new Thickness(6), Margin = new Thickness(0, 0, 8, 8), Width = 92, Child = GamesUi.V(view, name) };
            // El diseno cambia forma y medidas; color, opacidad, contorno y posicion se conservan.
            card.MouseLeftButtonUp += (s, e) =>
            {
                // Starts from the preset and then copies the user's keepers onto it. Fields not
                // copied here come from FromPreset.
                var c = CrosshairConfig.FromPreset(preset);
                c.Color = _config.Color;
                c.Opacity = _config.Opacity;
                c.Outline = _config.Outline;
                c.OffsetX = _config.OffsetX;
                c.OffsetY = _config.OffsetY;
                _config = c;
                // Rebuild so the sliders and checkboxes show the new object's values.
                // ScheduleApply then points the preview at it.
                BuildSettings();
                ScheduleApply();
            };
            return card;
        }

        /// <summary>
        /// The preview updates immediately. Stop then Start restarts the 150 ms count, so the apply
        /// happens 150 ms after the last call.
        /// </summary>
        private void ScheduleApply()
        {
            _preview.Config = _config;
            _saveTimer.Stop();
            _saveTimer.Start();
        }

        /// <summary>
        /// Reflects `_active`, the requested state, not a reading taken back from the overlay.
        /// </summary>
        private void UpdateStatus()
        {
            _statusText.Text = _active ? "Mira visible en pantalla" : "Mira oculta";
            _statusText.Foreground = _active ? GamesUi.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153)) : GamesUi.ThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154));
            _toggleButton.Content = _active ? "Ocultar mira" : "Mostrar mira";
        }
    }
}
