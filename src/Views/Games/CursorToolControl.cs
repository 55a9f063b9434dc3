/*
 * Builds a two-column cursor customizer: a preview card on the left shows an arrow over a
 * checkerboard, and a settings card on the right holds a size slider, fill color swatches, an
 * outline checkbox and apply/restore buttons. Every control edits one CursorConfig, loaded from
 * CursorService when the control is created. Each edit calls UpdatePreview, so the arrow and the
 * size caption mirror the config. Nothing reaches Windows until Apply passes the config to
 * CursorService. Restore hands the same config back to CursorService, and both update the status
 * line only when the service reports success.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DallaTo.Core;
using DallaTo.Services.Games;

namespace DallaTo.Views.Games
{
    /// <summary>
    /// Personalizador de cursor: flecha con color, tamano y contorno.
    /// </summary>
    public class CursorToolControl : UserControl
    {
        /// <summary>
        /// Shared mutable settings object. The slider, swatches and checkbox write to it,
        /// UpdatePreview reads it, and Apply and Restore pass it to CursorService.
        /// </summary>
        private readonly CursorConfig _config;
        /// <summary>
        /// Preview arrow whose colors and stroke UpdatePreview refreshes from _config. Its drawn
        /// box stays 92 by 112, and only the caption reports the chosen size.
        /// </summary>
        private readonly Path _previewArrow;
        private readonly TextBlock _statusText;
        /// <summary>
        /// Caption in the stage's bottom-right corner that shows the configured size in pixels.
        /// </summary>
        private readonly TextBlock _sizeCaption;
        private Slider _sizeSlider;

        public CursorToolControl()
        {
            // Loaded before any control is built, because the arrow colors, the checkbox state and
            // the status text are all read from it.
            _config = CursorService.LoadConfig();
            var root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            // Columns are a flexible preview column, a 16 px gap and a fixed 404 px settings
            // column. The preview card stays in column 0 by default.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(404) });

            var left = new StackPanel();
            left.Children.Add(GamesUi.SectionHeader("Vista previa", "Mira como queda la flecha antes de aplicarla."));

            // Vista previa sobre fondo tipo tablero.
            var stage = new Border
            {
                Height = 296,
                CornerRadius = new CornerRadius(14),
                BorderBrush = GamesUi.ThemeBrush("BorderBrush", Color.FromArgb(28, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Background = BuildChecker()
            };
            var stageGrid = new Grid();

            // Initial colors come straight from the config, without the empty-string fallbacks.
            // The UpdatePreview call that ends the constructor reapplies them with the fallbacks.
            _previewArrow = new Path
            {
                Data = ArrowGeometry(),
                Fill = GamesUi.Hex(_config.Fill),
                Stroke = _config.OutlineEnabled ? GamesUi.Hex(_config.Outline) : null,
                StrokeThickness = _config.OutlineEnabled ? 3d : 0d,
                StrokeLineJoin = PenLineJoin.Round,
                Stretch = Stretch.Fill,
                Width = 92, Height = 112,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black, BlurRadius = 18, ShadowDepth = 5, Opacity = 0.5
                }
            };
            stageGrid.Children.Add(_previewArrow);

            // This placeholder is replaced with the configured size when the constructor's final
            // UpdatePreview runs.
            _sizeCaption = new TextBlock
            {
                Text = "32 px",
                FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 11,
                Foreground = GamesUi.ThemeBrush("TextMutedBrush", Color.FromRgb(0x77, 0x80, 0x9A)),
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 14, 12)
            };
            stageGrid.Children.Add(_sizeCaption);
            stage.Child = stageGrid;
            left.Children.Add(stage);

            var previewNote = GamesUi.Note("El cursor se aplica al instante en Windows. El tamano tambien afecta a los demas cursores del sistema. Si algo sale mal, usa Restaurar original: guardamos los valores previos del registro.", "info");
            previewNote.Margin = new Thickness(0, 14, 0, 0);
            left.Children.Add(previewNote);

            // Initial status follows the saved Active flag. After that, only a successful Apply or
            // Restore changes it.
            _statusText = new TextBlock
            {
                Text = _config.Active ? "Puntero personalizado activo" : "Puntero original de Windows",
                FontSize = 12, FontWeight = FontWeights.SemiBold,
                Foreground = _config.Active ? GamesUi.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153)) : GamesUi.ThemeBrush("TextMutedBrush", Color.FromRgb(0x77, 0x80, 0x9A)),
                VerticalAlignment = VerticalAlignment.Center
            };
            var stateRow = GamesUi.H(new TextBlock { Text = "Estado", Style = GamesUi.StyleOf("Secondary"), VerticalAlignment = VerticalAlignment.Center }, GamesUi.Spacer(10, 0), _statusText);
            stateRow.Margin = new Thickness(2, 12, 0, 0);
            left.Children.Add(stateRow);

            // Each card scrolls on its own once its content grows past 540 px.
            var leftScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 540, Content = left };
            root.Children.Add(GamesUi.Card(leftScroll, 18));

            var right = new StackPanel();
            right.Children.Add(GamesUi.SectionHeader("Ajustes", null));

            // The slider is given 16 and 128 with the saved size as its start. The callback
            // truncates the value to an int (40.7 stores 40) and then refreshes the preview.
            right.Children.Add(GamesUi.SliderRow("Tamano", 16, 128, _config.Size, 8, value =>
            {
                _config.Size = (int)value;
                UpdatePreview();
            }, out _sizeSlider, " px"));

            right.Children.Add(GamesUi.Text("Color de la flecha", "Secondary", 12));
            var palette = new WrapPanel { Margin = new Thickness(0, 6, 0, 4) };
            // Fixed palette. Each swatch sets the fill color, because every one is built with
            // isFill true.
            string[] swatches = { "#FFFFFF", "#141722", "#7C5CFF", "#22D3EE", "#34D399", "#FBBF24", "#F87171", "#F472B6" };
            foreach (string hex in swatches)
            {
                palette.Children.Add(ColorSwatch(hex, true));
            }
            right.Children.Add(palette);

            // IsChecked is set before the handlers are attached, so building the box fires neither
            // of them. Afterwards, toggling either way writes OutlineEnabled and refreshes the
            // stroke.
            var outlineToggle = new CheckBox
            {
                Content = "Contorno (recomendado para fondos claros)",
                IsChecked = _config.OutlineEnabled,
                Margin = new Thickness(0, 8, 0, 4)
            };
            outlineToggle.Checked += (s, e) => { _config.OutlineEnabled = true; UpdatePreview(); };
            outlineToggle.Unchecked += (s, e) => { _config.OutlineEnabled = false; UpdatePreview(); };
            right.Children.Add(outlineToggle);

            var actions = new WrapPanel { Margin = new Thickness(0, 14, 0, 0) };
            actions.Children.Add(GamesUi.Button("Aplicar cursor", "PrimaryButton", (s, e) => Apply()));
            actions.Children.Add(GamesUi.Spacer(8, 0));
            actions.Children.Add(GamesUi.Button("Restaurar original", "GhostButton", (s, e) => Restore()));
            right.Children.Add(actions);

            var warnNote = GamesUi.Note("Si usas Windows con HDR o alto contraste, Windows puede ignorar el cursor personalizado. En ese caso restaura y usa el tamano estandar.", "warn");
            warnNote.Margin = new Thickness(0, 14, 0, 0);
            right.Children.Add(warnNote);

            var rightScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 540, Content = right };
            var rightCard = GamesUi.Card(rightScroll, 18);
            // Column 2 skips the 16 px spacer column.
            Grid.SetColumn(rightCard, 2);
            root.Children.Add(rightCard);

            Content = root;
            // Runs once after every field is assigned, which applies the fallback colors and
            // replaces the placeholder caption.
            UpdatePreview();
        }

        /// <summary>
        /// Builds a small ghost button showing the color as an 18 px square, with the hex code as
        /// its tooltip. Clicking it stores the hex into Fill or Outline depending on isFill, then
        /// refreshes the preview.
        /// </summary>
        private Button ColorSwatch(string hex, bool isFill)
        {
            var button = new Button
            {
                Style = GamesUi.StyleOf("GhostButton"), Padding = new Thickness(4),
                Margin = new Thickness(0, 0, 6, 6), Width = 34, Height = 30,
                ToolTip = hex
            };
            button.Content = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(4),
                Background = GamesUi.Hex(hex),
                BorderBrush = GamesUi.ThemeBrush("BorderStrongBrush", Color.FromArgb(51, 255, 255, 255)), BorderThickness = new Thickness(1)
            };
            // The click lambda stores this local, so each button keeps its own hex value.
            string captured = hex;
            button.Click += (s, e) =>
            {
                if (isFill)
                {
                    _config.Fill = captured;
                }
                else
                {
                    _config.Outline = captured;
                }
                UpdatePreview();
            };
            return button;
        }

        /// <summary>
        /// Pushes the current config onto the preview and never writes to it. An empty Fill shows
        /// as white (#FFFFFF), and with outlines on an empty Outline shows as black (#000000). With
        /// outlines off, the stroke brush is removed and the thickness set to 0.
        /// </summary>
        private void UpdatePreview()
        {
            // Returns without effect while the preview path is unset.
            if (_previewArrow == null)
            {
                return;
            }
            _previewArrow.Fill = GamesUi.Hex(string.IsNullOrEmpty(_config.Fill) ? "#FFFFFF" : _config.Fill);
            _previewArrow.Stroke = _config.OutlineEnabled ? GamesUi.Hex(string.IsNullOrEmpty(_config.Outline) ? "#000000" : _config.Outline) : null;
            _previewArrow.StrokeThickness = _config.OutlineEnabled ? 3 : 0;
            if (_sizeCaption != null)
            {
                _sizeCaption.Text = _config.Size + " px";
            }
        }

        /// <summary>
        /// Sends the config to CursorService. On true, the status line switches to the active text
        /// and success color and a toast reports the size. On false, only an error toast appears
        /// and the status stays as it was.
        /// </summary>
        private void Apply()
        {
            bool ok = CursorService.Apply(_config);
            if (ok)
            {
                _statusText.Text = "Puntero personalizado activo";
                _statusText.Foreground = GamesUi.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153));
                Ui.Toast("Puntero aplicado (" + _config.Size + " px). Si no te gusta, restaura el original.", "success");
            }
            else
            {
                Ui.ToastError("No se pudo aplicar el puntero. Proba con otro tamano o restaura el original.");
            }
        }

        /// <summary>
        /// Mirrors Apply: passes the same config to CursorService.Restore. Only when that reports
        /// success is the status line reset to the original-pointer text and the muted color.
        /// </summary>
        private void Restore()
        {
            bool ok = CursorService.Restore(_config);
            if (ok)
            {
                _statusText.Text = "Puntero original de Windows";
                _statusText.Foreground = GamesUi.ThemeBrush("TextMutedBrush", Color.FromRgb(0x77, 0x80, 0x9A));
                Ui.Toast("Puntero original restaurado.", "info");
            }
            else
            {
                Ui.ToastError("No se pudo restaurar el puntero.");
            }
        }

        /// <summary>
        /// Draws the arrow as one closed, filled figure of seven points starting at the tip (2,2).
        /// Closing the figure draws the last edge from (21,17.5) back to the tip. Freezing makes
        /// the geometry read-only so WPF can skip change tracking.
        /// </summary>
        private static Geometry ArrowGeometry()
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(new Point(2, 2), true, true);
                ctx.LineTo(new Point(2, 24), true, false);
                ctx.LineTo(new Point(8.5, 18.5), true, false);
                ctx.LineTo(new Point(12.5, 29), true, false);
                ctx.LineTo(new Point(16, 27.5), true, false);
                ctx.LineTo(new Point(12, 17.5), true, false);
                ctx.LineTo(new Point(21, 17.5), true, false);
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Builds the stage background from one 28 px tile. The tile is filled dark, with lighter
        /// 14 px squares at its top-left and bottom-right, which forms a checkerboard.
        /// </summary>
        private static DrawingBrush BuildChecker()
        {
            var tile = new DrawingBrush(new DrawingGroup
            {
                Children =
                {
                    new GeometryDrawing(new SolidColorBrush(Color.FromRgb(20, 23, 34)), null, new RectangleGeometry(new Rect(0, 0, 28, 28))),
                    new GeometryDrawing(new SolidColorBrush(Color.FromRgb(26, 30, 43)), null, new RectangleGeometry(new Rect(0, 0, 14, 14))),
                    new GeometryDrawing(new SolidColorBrush(Color.FromRgb(26, 30, 43)), null, new RectangleGeometry(new Rect(14, 14, 14, 14)))
                }
            });
            tile.TileMode = TileMode.Tile;
            tile.Viewport = new Rect(0, 0, 28, 28);
            // Absolute viewport units keep each tile at 28 px whatever the stage size, so the
            // squares never stretch. TileMode repeats the tile across the whole border.
            tile.ViewportUnits = BrushMappingMode.Absolute;
            tile.Stretch = Stretch.None;
            tile.Freeze();
            return tile;
        }
    }
}
