/*
 * Lets the user choose a theme, an accent colour, a visual background and a few general options.
 * Each choice is written into AppState.Instance.Settings and applied through AppearanceService.
 * Theme cards, accent swatches and background cards are built in code into their host panels and
 * tracked by id, so the selection can be repainted later without rebuilding. LoadFromSettings
 * pushes the saved values into the controls while _loading is set, which stops the toggle handlers
 * from saving again in response. Each Apply method returns early when the choice equals the
 * current value; otherwise it saves and then refreshes the affected cards, pills and borders.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services.Custom;

namespace DallaTo.Views.Custom
{
    /// <summary>
    /// Custom > Personalizar
    /// - Seccion 1: Tema (tarjetas visuales).
    /// - Seccion 2: Paleta de colores (presets + hex).
    /// - Seccion 3: Fondo visual.
    /// - Seccion 4: Opciones generales (densidad, animaciones, voz, restablecer).
    /// </summary>
    public partial class CustomizePage : PageBase
    {
        /// <summary>
        /// Theme id to its card, filled by BuildThemeCards and cleared on each rebuild;
        /// UpdateThemeSelection walks it to repaint the card borders.
        /// </summary>
        private readonly Dictionary<string, Border> _themeCards = new Dictionary<string, Border>();
        /// <summary>
        /// Theme id to the round check badge on that card, with the same keys as _themeCards.
        /// </summary>
        private readonly Dictionary<string, Border> _themeChecks = new Dictionary<string, Border>();
        /// <summary>
        /// Background id to its card; UpdateBackgroundSelection reads it to move the accent border.
        /// </summary>
        private readonly Dictionary<string, Border> _backgroundCards = new Dictionary<string, Border>();
        /// <summary>
        /// Swatches in preset order; each Tag holds the preset hex exactly as given, and selection
        /// compares it case-insensitively.
        /// </summary>
        private readonly List<Border> _accentSwatches = new List<Border>();
        /// <summary>
        /// True while the page writes values into its own controls; the toggle handlers return at
        /// once, so setting IsChecked here does not save settings or start the voice.
        /// </summary>
        private bool _loading;

        public CustomizePage()
        {
            // The collections are built before LoadFromSettings because the selection updates only
            // paint entries that already exist in the dictionaries and list.
            InitializeComponent();
            BuildThemeCards();
            BuildAccentSwatches();
            BuildBackgroundCards();
            LoadFromSettings();
        }

        /// <summary>
        /// Called on each visit: theme and background cards are rebuilt to pick up the current
        /// look, while the accent swatches from the constructor are reused. Errors are logged and
        /// shown as a toast instead of propagating.
        /// </summary>
        public override void OnNavigatedTo()
        {
            // Aplicar lo que la persona tenga configurado y reflejarlo en la página.
            try
            {
                // Runs before the margin and card rebuilds below, so they read the appearance
                // after it has been applied.
                AppearanceService.EnsureApplied();
                Root.Margin = AppearanceService.PageMargin;
                BuildThemeCards();
                BuildBackgroundCards();
                LoadFromSettings();
            }
            catch (Exception ex)
            {
                Log.Error("Personalizar: al entrar", ex);
                ToastError("No se pudo cargar la personalizacion.");
            }
        }

        private void LoadFromSettings()
        {
            // The finally block clears the flag even if a step throws; otherwise every later
            // toggle change would be ignored.
            _loading = true;
            try
            {
                var s = AppState.Instance.Settings;
                CompactToggle.IsChecked = s.Compact;
                AnimationsToggle.IsChecked = s.Animations;
                VoiceToggle.IsChecked = s.WelcomeVoice;
                // Empty or null accent shows the default; stored values are upper-cased, so
                // "#7c5cff" displays as "#7C5CFF".
                HexBox.Text = string.IsNullOrEmpty(s.Accent) ? "#7C5CFF" : s.Accent.ToUpperInvariant();
                UpdateCurrentPills();
                UpdateThemeSelection();
                UpdateAccentSelection();
                UpdateBackgroundSelection();
            }
            finally { _loading = false; }
        }

        private void UpdateCurrentPills()
        {
            var s = AppState.Instance.Settings;
            // The header pills show the theme's display name and the normalised accent hex with a
            // coloured dot.
            CurrentThemeText.Text = AppearanceService.ThemeName(s.Theme);
            var accent = string.IsNullOrEmpty(s.Accent) ? "#7C5CFF" : s.Accent.ToUpperInvariant();
            CurrentAccentText.Text = accent;
            // The fallback RGB(124, 92, 255) is the same colour as "#7C5CFF", so an unparsable
            // accent still shows the default dot.
            CurrentAccentDot.Fill = new SolidColorBrush(
                Ui.ColorFromHex(accent, Color.FromRgb(124, 92, 255)));
        }

        // ------------------------------------------------------------------
        // Temas - tarjetas con estetica de ventana
        // ------------------------------------------------------------------
        private void BuildThemeCards()
        {
            // Clearing the host and both maps keeps a rebuild from duplicating cards or keeping
            // stale ids.
            ThemeHost.Children.Clear();
            _themeCards.Clear();
            _themeChecks.Clear();

            foreach (var option in AppearanceService.Themes)
            {
                // Themes with no palette entry get no card and no map entry, so they cannot be
                // selected here.
                if (!ThemeService.Palettes.TryGetValue(option.Id, out var palette)) continue;
                // Each palette colour is parsed with its own fallback, so a malformed hex in a
                // palette still draws a thumbnail.
                var bg = Ui.ColorFromHex(palette.Bg, Color.FromRgb(8, 9, 13));
                var panel = Ui.ColorFromHex(palette.BgElevated, Color.FromRgb(14, 16, 23));
                var card = Ui.ColorFromHex(palette.Card, Color.FromRgb(20, 23, 34));
                var border = Ui.ColorFromHex(palette.BorderStrong, Color.FromArgb(45, 255, 255, 255));
                var text = Ui.ColorFromHex(palette.Text, Colors.White);
                var muted = Ui.ColorFromHex(palette.TextMuted, Color.FromRgb(119, 128, 154));
                var accent = Ui.ColorFromHex(palette.Accent, Color.FromRgb(124, 92, 255));

                // The card frame uses the live theme's CardBrush, while the thumbnail inside uses
                // the target palette's colours; this is why the cards are rebuilt after a theme
                // change.
                var cardBox = new Border
                {
                    Width = 178,
                    Height = 146,
                    Margin = new Thickness(0, 0, 12, 12),
                    CornerRadius = new CornerRadius(14),
                    BorderThickness = new Thickness(2),
                    BorderBrush = Brushes.Transparent,
                    Padding = new Thickness(8),
                    Cursor = Cursors.Hand,
                    Background = CustomUi.ThemeBrush("CardBrush", Color.FromRgb(20, 23, 34))
                };

                var stack = new StackPanel();

                // Mini ventana: barra lateral + contenido.
                var thumb = new Border
                {
                    Height = 80,
                    CornerRadius = new CornerRadius(9),
                    Background = new SolidColorBrush(bg),
                    ClipToBounds = true
                };
                // A mini window with a fixed 26-pixel sidebar and a star column for the content.
                var mini = new Grid();
                mini.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
                mini.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var side = new Border { Background = new SolidColorBrush(panel) };
                var side2 = new StackPanel { Margin = new Thickness(5, 7, 5, 0) };
                // Sidebar: one accent bar, then two muted lines at opacity 0.6 and 0.4.
                side2.Children.Add(new Border { Height = 9, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(accent), Margin = new Thickness(0, 0, 0, 7) });
                side2.Children.Add(new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(muted), Opacity = 0.6, Margin = new Thickness(0, 0, 0, 4) });
                side2.Children.Add(new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(muted), Opacity = 0.4, Margin = new Thickness(0, 0, 0, 4) });
                side.Child = side2;
                CustomUi.GridAdd(mini, side, 0, 0);

                // Content: a title line, a primary button with an accent chip, and a smaller
                // secondary button.
                var content = new StackPanel { Margin = new Thickness(8, 8, 8, 0) };
                content.Children.Add(new Border { Height = 6, Width = 46, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(text), Opacity = 0.85, HorizontalAlignment = HorizontalAlignment.Left });
                var btn = new Border { Height = 26, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(card), BorderBrush = new SolidColorBrush(border), BorderThickness = new Thickness(1), Margin = new Thickness(0, 7, 0, 0) };
                btn.Child = new Border { Width = 22, Height = 6, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(accent), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                content.Children.Add(btn);
                var btn2 = new Border { Height = 16, CornerRadius = new CornerRadius(6), Background = new SolidColorBrush(card), BorderBrush = new SolidColorBrush(border), BorderThickness = new Thickness(1), Margin = new Thickness(0, 6, 0, 0) };
                btn2.Child = new Border { Width = 36, Height = 4, CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(muted), Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
                content.Children.Add(btn2);
                CustomUi.GridAdd(mini, content, 1, 0);

                thumb.Child = mini;
                stack.Children.Add(thumb);

                // Names go in the star column and the check in the Auto column, so a long
                // description is trimmed with an ellipsis instead of pushing the check off the
                // card.
                var label = new Grid { Margin = new Thickness(2, 9, 2, 0) };
                label.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                label.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var names = new StackPanel();
                names.Children.Add(new TextBlock
                {
                    Text = option.Name,
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = CustomUi.ThemeBrush("TextBrush", Colors.White)
                });
                names.Children.Add(new TextBlock
                {
                    Text = option.Description,
                    FontSize = 10.5,
                    Foreground = CustomUi.ThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154)),
                    Margin = new Thickness(0, 2, 0, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                CustomUi.GridAdd(label, names, 0, 0);

                // Hidden until UpdateThemeSelection marks this theme as the current one.
                var check = new Border
                {
                    Width = 20,
                    Height = 20,
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(accent),
                    Visibility = Visibility.Collapsed,
                    VerticalAlignment = VerticalAlignment.Center
                };
                check.Child = CustomUi.Icon("check", 12, new SolidColorBrush(Colors.White), 2.4);
                CustomUi.GridAdd(label, check, 1, 0);
                stack.Children.Add(label);

                cardBox.Child = stack;
                cardBox.Tag = option.Id;
                // option is a fresh variable on each foreach pass, so each card applies its own
                // id.
                cardBox.MouseLeftButtonUp += (s, e) => ApplyTheme(option.Id);

                ThemeHost.Children.Add(cardBox);
                // Assignment by indexer means a repeated id replaces the earlier map entry, while
                // both cards stay in the host.
                _themeCards[option.Id] = cardBox;
                _themeChecks[option.Id] = check;
            }
        }

        private void UpdateThemeSelection()
        {
            // A null theme counts as "dark"; ids are matched case-insensitively.
            var selected = AppState.Instance.Settings.Theme ?? "dark";
            var accentBrush = Ui.ColorFromHex(AppState.Instance.Settings.Accent, Color.FromRgb(124, 92, 255));
            foreach (var kv in _themeCards)
            {
                bool on = string.Equals(kv.Key, selected, StringComparison.OrdinalIgnoreCase);
                // The selected card is framed in the accent colour and every other card in the
                // theme's BorderBrush; this repeats on every call, so it also clears the previous
                // selection.
                kv.Value.BorderBrush = on ? new SolidColorBrush(accentBrush)
                    : CustomUi.ThemeBrush("BorderBrush", Color.FromArgb(28, 255, 255, 255));
                if (_themeChecks.TryGetValue(kv.Key, out var chk))
                    chk.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void ApplyTheme(string themeId)
        {
            try
            {
                // Clicking the current theme only repaints the selection: nothing is saved or
                // tracked, and no toast is shown.
                if (string.Equals(AppState.Instance.Settings.Theme ?? "dark", themeId, StringComparison.OrdinalIgnoreCase))
                {
                    UpdateThemeSelection();
                    return;
                }
                var accent = AppState.Instance.Settings.Accent;
                // The current accent is passed along so it stays in place across the theme change.
                AppearanceService.ApplyTheme(themeId, accent);
                CustomPrefsService.Track("theme");
                // Both card sets are rebuilt because their brushes came from the previous theme;
                // LoadFromSettings then repaints the pills, toggles and selections.
                BuildThemeCards();
                BuildBackgroundCards();
                LoadFromSettings();
                ToastSuccess("Tema aplicado: " + AppearanceService.ThemeName(themeId));
            }
            catch (Exception ex)
            {
                Log.Error("Aplicando tema", ex);
                ToastError("No se pudo aplicar el tema.");
            }
        }

        // ------------------------------------------------------------------
        // Acentos
        // ------------------------------------------------------------------
        private void BuildAccentSwatches()
        {
            AccentHost.Children.Clear();
            _accentSwatches.Clear();

            // Each preset hex becomes one clickable swatch, in array order.
            var presets = AppearanceService.AccentPresets;
            for (int i = 0; i < presets.Length; i++)
            {
                // The hex is a per-iteration local, so each click handler applies its own colour.
                var hex = presets[i];
                var color = Ui.ColorFromHex(hex, Color.FromRgb(124, 92, 255));

                // Outer ring 40 px wide with a 2 px border and 3 px padding leaves 40 - 4 - 6 = 30
                // px for the inner disc, which radius 15 makes a full circle.
                var wrap = new Border
                {
                    Width = 40,
                    Height = 40,
                    Margin = new Thickness(0, 0, 10, 10),
                    CornerRadius = new CornerRadius(20),
                    Padding = new Thickness(3),
                    BorderThickness = new Thickness(2),
                    BorderBrush = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    Background = Brushes.Transparent,
                    ToolTip = hex.ToUpperInvariant()
                };

                wrap.Child = new Border
                {
                    CornerRadius = new CornerRadius(15),
                    Background = new SolidColorBrush(color)
                };

                // The preset text is kept unchanged in the Tag; UpdateAccentSelection ignores
                // case, so lower-case presets still match the upper-cased setting.
                wrap.Tag = hex;
                wrap.MouseLeftButtonUp += (s, e) => ApplyAccent(hex);

                AccentHost.Children.Add(wrap);
                _accentSwatches.Add(wrap);
            }
        }

        private void UpdateAccentSelection()
        {
            // Same normalisation as the pills: an empty accent means "#7C5CFF", otherwise
            // upper-case.
            var current = string.IsNullOrEmpty(AppState.Instance.Settings.Accent) ? "#7C5CFF"
                : AppState.Instance.Settings.Accent.ToUpperInvariant();
            foreach (var w in _accentSwatches)
            {
                bool on = string.Equals(Convert.ToString(w.Tag), current, StringComparison.OrdinalIgnoreCase);
                // The selected swatch gets a ring in the theme text colour; all others lose
                // theirs.
                w.BorderBrush = on ? CustomUi.ThemeBrush("TextBrush", Colors.White) : Brushes.Transparent;
            }
        }

        private void ApplyAccent(string hex)
        {
            try
            {
                // Normalised in the same way as UpdateAccentSelection, so a click on the already
                // active colour is caught here.
                var current = string.IsNullOrEmpty(AppState.Instance.Settings.Accent) ? "#7C5CFF"
                    : AppState.Instance.Settings.Accent.ToUpperInvariant();
                // The same colour only repaints the swatches; nothing is saved or tracked, and no
                // toast is shown.
                if (string.Equals(hex, current, StringComparison.OrdinalIgnoreCase))
                {
                    UpdateAccentSelection();
                    return;
                }
                AppearanceService.ApplyAccent(hex);
                CustomPrefsService.Track("accent");
                // The flag is raised around the HexBox write; HexBox_TextChanged does not check
                // it, so the preview and hint still follow the new text.
                _loading = true;
                HexBox.Text = hex.ToUpperInvariant();
                _loading = false;
                // The pills and swatch rings are refreshed first, then the borders that also use
                // the accent colour.
                UpdateCurrentPills();
                UpdateAccentSelection();
                UpdateThemeSelection();   // los bordes de tarjeta de tema usan el acento
                BuildBackgroundCards();   // las vistas previas de fondo y su borde tambien
                UpdateBackgroundSelection();
                ToastSuccess("Color de acento aplicado: " + hex.ToUpperInvariant());
            }
            catch (Exception ex)
            {
                Log.Error("Aplicando acento", ex);
                ToastError("No se pudo aplicar el color de acento.");
            }
        }

        // Color personalizado en HEX.
        private void HexBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Returns early while the preview or hint element is still null, before those elements
            // exist.
            if (HexPreview == null || HexHint == null) return;
            var raw = (HexBox.Text ?? string.Empty).Trim();
            // A missing "#" is added: "7c5cff" becomes "#7c5cff" and is valid, while "#7C5" fails
            // for having three digits.
            var value = raw.StartsWith("#") ? raw : "#" + raw;
            bool valid = System.Text.RegularExpressions.Regex.IsMatch(value, "^#[0-9a-fA-F]{6}$");
            // Valid input shows the parsed colour; invalid input shows a translucent white swatch
            // and an error hint.
            HexPreview.Background = valid
                ? new SolidColorBrush(Ui.ColorFromHex(value, Color.FromRgb(124, 92, 255)))
                : new SolidColorBrush(Color.FromArgb(60, 255, 255, 255));
            HexHint.Text = valid ? "Hex personalizado" : "Hex invalido (#RRGGBB)";
        }

        private void ApplyHex_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same normalisation and pattern as the live preview, so the button accepts
            // exactly what the hint reports as valid.
            var raw = (HexBox.Text ?? string.Empty).Trim();
            var value = raw.StartsWith("#") ? raw : "#" + raw;
            if (!System.Text.RegularExpressions.Regex.IsMatch(value, "^#[0-9a-fA-F]{6}$"))
            {
                // Invalid text shows an error toast and leaves the settings untouched.
                ToastError("Escribi un color hex valido, por ejemplo #7C5CFF.");
                return;
            }
            // Upper-cased before applying, so "#7c5cff" reaches ApplyAccent as "#7C5CFF" and
            // equals a matching current value.
            ApplyAccent(value.ToUpperInvariant());
        }

        // ------------------------------------------------------------------
        // Fondo visual
        // ------------------------------------------------------------------
        private void BuildBackgroundCards()
        {
            // Clears the host and the map for the same reason as the theme cards.
            BackgroundHost.Children.Clear();
            _backgroundCards.Clear();

            // Every preview shares the current palette's elevated background colour as its base,
            // so these cards depend on the active theme.
            var bg = Ui.ColorFromHex(AppearanceService.Palette.BgElevated, Color.FromRgb(14, 16, 23));

            foreach (var kind in AppearanceService.BackgroundIds)
            {
                // Copy kept so each card's click handler applies its own background id.
                var id = kind; // capturar para el closure
                var card = new Border
                {
                    Width = 184,
                    Height = 112,
                    Margin = new Thickness(0, 0, 12, 12),
                    CornerRadius = new CornerRadius(13),
                    BorderThickness = new Thickness(2),
                    BorderBrush = Brushes.Transparent,
                    Padding = new Thickness(8),
                    Cursor = Cursors.Hand,
                    Background = CustomUi.ThemeBrush("CardBrush", Color.FromRgb(20, 23, 34))
                };

                var stack = new StackPanel();

                // Vista previa del fondo.
                var preview = new Border
                {
                    Height = 58,
                    CornerRadius = new CornerRadius(8),
                    Background = AppearanceService.CreatePreviewBrush(id, bg),
                    ClipToBounds = true
                };

                // A mock title line and card drawn over the preview, so the background is seen
                // behind content.
                var mini = new StackPanel { Margin = new Thickness(9, 9, 9, 0) };
                mini.Children.Add(new Border { Height = 7, Width = 58, CornerRadius = new CornerRadius(3), Background = CustomUi.ThemeBrush("TextBrush", Colors.White), Opacity = 0.5, HorizontalAlignment = HorizontalAlignment.Left });
                mini.Children.Add(new Border { Height = 22, CornerRadius = new CornerRadius(6), Background = CustomUi.ThemeBrush("CardBrush", Color.FromRgb(20, 23, 34)), Opacity = 0.92, Margin = new Thickness(0, 7, 0, 0) });
                preview.Child = mini;
                stack.Children.Add(preview);

                var name = new TextBlock
                {
                    Text = AppearanceService.BackgroundLabel(id),
                    FontSize = 12.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = CustomUi.ThemeBrush("TextBrush", Colors.White),
                    Margin = new Thickness(2, 9, 0, 0)
                };
                stack.Children.Add(name);

                card.Child = stack;
                card.Tag = id;
                card.MouseLeftButtonUp += (s, e) => ApplyBackground(id);

                BackgroundHost.Children.Add(card);
                // Keyed by id for UpdateBackgroundSelection; a repeated id replaces the earlier
                // entry.
                _backgroundCards[id] = card;
            }
        }

        private void UpdateBackgroundSelection()
        {
            // A null background counts as "none"; ids are matched case-insensitively.
            var current = AppState.Instance.Settings.Background ?? "none";
            var accentBrush = Ui.ColorFromHex(AppState.Instance.Settings.Accent, Color.FromRgb(124, 92, 255));
            foreach (var kv in _backgroundCards)
            {
                bool on = string.Equals(kv.Key, current, StringComparison.OrdinalIgnoreCase);
                // Same framing rule as the theme cards: the accent colour on the selected card and
                // BorderBrush on the rest.
                kv.Value.BorderBrush = on ? new SolidColorBrush(accentBrush)
                    : CustomUi.ThemeBrush("BorderBrush", Color.FromArgb(28, 255, 255, 255));
            }
        }

        private void ApplyBackground(string kind)
        {
            try
            {
                // Picking the current background only repaints the borders; nothing is saved and
                // no toast is shown.
                if (string.Equals(AppState.Instance.Settings.Background ?? "none", kind, StringComparison.OrdinalIgnoreCase))
                {
                    UpdateBackgroundSelection();
                    return;
                }
                // Unlike theme and accent, this page writes and saves the setting itself, then
                // asks AppearanceService to show it.
                AppState.Instance.Settings.Background = kind;
                AppState.Instance.SaveSettings();
                AppearanceService.ApplyBackground(kind);
                UpdateBackgroundSelection();
                ToastSuccess("Fondo aplicado: " + AppearanceService.BackgroundLabel(kind));
            }
            catch (Exception ex)
            {
                Log.Error("Aplicando fondo", ex);
                ToastError("No se pudo aplicar el fondo.");
            }
        }

        // ------------------------------------------------------------------
        // Opciones generales
        // ------------------------------------------------------------------
        private void CompactToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Ignored while the page is loading values; an IsChecked of null is saved as false.
            if (_loading) return;
            try
            {
                // Saved, then the page margin is recomputed from PageMargin so the density change
                // shows at once; a failure is only logged as a warning.
                AppState.Instance.Settings.Compact = CompactToggle.IsChecked ?? false;
                AppState.Instance.SaveSettings();
                // Afecta directamente los margenes de esta pagina.
                Root.Margin = AppearanceService.PageMargin;
            }
            catch (Exception ex) { Log.Warn("Densidad compacta: " + ex.Message); }
        }

        private void AnimationsToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Same guard and null-to-false rule; only the setting is saved, and nothing is
            // re-applied here.
            if (_loading) return;
            try
            {
                AppState.Instance.Settings.Animations = AnimationsToggle.IsChecked ?? false;
                AppState.Instance.SaveSettings();
            }
            catch (Exception ex) { Log.Warn("Animaciones: " + ex.Message); }
        }

        private void VoiceToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            try
            {
                // Switching on saves and then speaks the welcome at once as confirmation;
                // switching off stops any speech before the info toast.
                var enabled = VoiceToggle.IsChecked ?? false;
                AppState.Instance.Settings.WelcomeVoice = enabled;
                AppState.Instance.SaveSettings();
                if (enabled)
                {
                    AppearanceService.SpeakWelcome(AppState.Instance.Settings.UserName);
                    Toast("Voz de bienvenida activada.", "success");
                }
                else
                {
                    AppearanceService.StopVoice();
                    Toast("Voz de bienvenida desactivada.", "info");
                }
            }
            catch (Exception ex) { Log.Warn("Voz de bienvenida: " + ex.Message); }
        }

        private void TestVoice_Click(object sender, RoutedEventArgs e)
        {
            // Speaks whatever the toggle says, and has no try/catch, so an exception here is not
            // handled in this method.
            AppearanceService.SpeakWelcome(AppState.Instance.Settings.UserName);
        }

        private void ResetAppearance_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // These are the same defaults the rest of the page uses as fallbacks: dark theme,
                // "#7C5CFF", no background, normal density, animations on, voice off.
                var s = AppState.Instance.Settings;
                s.Theme = "dark";
                s.Accent = "#7C5CFF";
                s.Background = "none";
                s.Compact = false;
                s.Animations = true;
                s.WelcomeVoice = false;
                // The defaults are saved before they are applied.
                AppState.Instance.SaveSettings();
                AppearanceService.ApplyTheme("dark", "#7C5CFF");
                AppearanceService.StopVoice();
                // After the rebuilds, LoadFromSettings sets the toggles under _loading, so their
                // handlers skip saving again; that is why the margin is refreshed explicitly just
                // after.
                BuildThemeCards();
                BuildBackgroundCards();
                LoadFromSettings();
                Root.Margin = AppearanceService.PageMargin;
                ToastSuccess("Apariencia restablecida a los valores por defecto.");
            }
            catch (Exception ex)
            {
                Log.Error("Restableciendo apariencia", ex);
                ToastError("No se pudo restablecer la apariencia.");
            }
        }
    }
}
