/*
 * Builds the shared WPF pieces for the Games views in code: text blocks, bordered cards, icons,
 * buttons, badges, stat tiles, labelled setting rows, filter chips, combo boxes and notes. Each
 * builder looks up its look by key in the application's resources through StyleOf and ThemeBrush,
 * so a missing style or brush falls back to no local style or to a fixed colour instead of
 * failing. The larger builders are made from the smaller ones: Metric, Note and EmptyState reuse
 * Icon, Text, Muted and Panel. The value, slider and selection builders hand back the controls or
 * take callbacks, so the calling page can read or update values later.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DallaTo.Core;

namespace DallaTo.Views.Games
{
    /// <summary>Shared UI building blocks used by the Games views (kept in one place so every
    /// page looks consistent).</summary>
    internal static class GamesUi
    {
        /// <summary>
        /// Looks the key up in the application-wide resources and returns it only if it is a Style;
        /// a missing application, an unknown key, a resource of another type or any exception all
        /// give null, and callers assign that null straight to Style, which sets no local style.
        /// </summary>
        public static Style StyleOf(string key)
        {
            try { return Application.Current?.TryFindResource(key) as Style; }
            catch { return null; }
        }

        /// <summary>
        /// Any exception from Ui.ThemeBrush is swallowed and replaced by a new solid brush of the
        /// fallback colour, so a theme lookup can never break building a view.
        /// </summary>
        public static Brush ThemeBrush(string key, Color fallback)
        {
            try { return Ui.ThemeBrush(key, fallback); }
            catch { return new SolidColorBrush(fallback); }
        }

        /// <summary>
        /// The parsed colour keeps only its RGB; alpha always comes from the argument, so Hex(h,
        /// 0x80) gives a roughly half-transparent brush of h's colour whatever alpha the hex text
        /// had.
        /// </summary>
        public static SolidColorBrush Hex(string hex, byte alpha = 0xFF)
        {
            var c = Ui.ColorFromHex(hex, Color.FromRgb(0x7C, 0x5C, 0xFF));
            return new SolidColorBrush(Color.FromArgb(alpha, c.R, c.G, c.B));
        }

        /// <summary>
        /// A null text becomes an empty string. The style is applied only when found, and fontSize
        /// is a local value, so it overrides any FontSize setter in that style.
        /// </summary>
        public static TextBlock Text(string text, string styleKey, double? fontSize = null)
        {
            var t = new TextBlock { Text = text ?? "" };
            var s = StyleOf(styleKey);
            if (s != null) t.Style = s;
            if (fontSize != null) t.FontSize = fontSize.Value;
            return t;
        }

        /// <summary>
        /// Same as Text with the "Muted" style, but wrapped, so long descriptions break across
        /// lines instead of being clipped.
        /// </summary>
        public static TextBlock Muted(string text)
        {
            var t = Text(text, "Muted");
            t.TextWrapping = TextWrapping.Wrap;
            return t;
        }

        /// <summary>
        /// The margin is set only when given, so without it any margin from the "Card" style is
        /// left in place; Panel is the same builder with "CardFlat" and a smaller default padding.
        /// </summary>
        public static Border Card(UIElement child, double padding = 18, Thickness? margin = null)
        {
            var b = new Border
            {
                Style = StyleOf("Card"),
                Padding = new Thickness(padding),
                Child = child
            };
            if (margin != null) b.Margin = margin.Value;
            return b;
        }

        public static Border Panel(UIElement child, double padding = 14, Thickness? margin = null)
        {
            var b = new Border
            {
                Style = StyleOf("CardFlat"),
                Padding = new Thickness(padding),
                Child = child
            };
            if (margin != null) b.Margin = margin.Value;
            return b;
        }

        /// <summary>Renders a named icon (see <see cref="IconHelper"/>) as a themed stroke path.</summary>
        public static Path Icon(string name, double size = 18, string strokeKey = "TextSecondaryBrush")
        {
            // When IconHelper has no geometry for the name, the "circle" icon is used instead.
            // Size sets both width and height, so icons are always square.
            return new Path
            {
                Style = StyleOf("IconPath"),
                Data = IconHelper.Get(name) ?? IconHelper.Get("circle"),
                Width = size,
                Height = size,
                Stroke = ThemeBrush(strokeKey, Color.FromRgb(0xB7, 0xBF, 0xD0)),
                VerticalAlignment = VerticalAlignment.Center
            };
        }

        /// <summary>
        /// The click handler is attached only when non-null, so a null handler gives a button that
        /// does nothing when clicked.
        /// </summary>
        public static Button Button(string text, string styleKey, RoutedEventHandler click)
        {
            var b = new Button { Style = StyleOf(styleKey), Content = text };
            if (click != null) b.Click += click;
            return b;
        }

        /// <summary>
        /// Only the tooltip names the action, since the content is just a 15-unit icon stroked with
        /// the secondary text brush.
        /// </summary>
        public static Button IconButton(string icon, string tooltip, RoutedEventHandler click)
        {
            var b = new Button
            {
                Style = StyleOf("GhostButton"),
                Content = Icon(icon, 15, "TextSecondaryBrush"),
                Padding = new Thickness(9, 6, 9, 6),
                ToolTip = tooltip
            };
            if (click != null) b.Click += click;
            return b;
        }

        /// <summary>
        /// Every FrameworkElement child is forced to centre vertically, which overrides any
        /// vertical alignment the caller set before passing it in.
        /// </summary>
        public static StackPanel H(params UIElement[] children)
        {
            var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            foreach (var c in children)
            {
                if (c == null) continue;   // tolerate null children instead of throwing
                if (c is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
                p.Children.Add(c);
            }
            return p;
        }

        /// <summary>
        /// Null children are skipped, so callers can pass an optional element as null inside the
        /// argument list.
        /// </summary>
        public static StackPanel V(params UIElement[] children)
        {
            var p = new StackPanel { Orientation = Orientation.Vertical };
            foreach (var c in children) { if (c != null) p.Children.Add(c); }
            return p;
        }

        /// <summary>
        /// Height defaults to 0, so inside H a spacer only adds horizontal gap; the transparent
        /// background keeps it invisible.
        /// </summary>
        public static Border Spacer(double width, double height = 0)
        {
            return new Border { Width = width, Height = height, Background = Brushes.Transparent };
        }

        /// <summary>A small stat tile ("icon", big value, muted label) used by the metric rows.</summary>
        public static Border Metric(string label, string icon, string initial, out TextBlock valueBlock, double marginRight = 12)
        {
            // Returned through the out parameter so the caller can keep updating the number shown;
            // initial is only the first text.
            valueBlock = new TextBlock
            {
                Text = initial,
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                Foreground = ThemeBrush("TextBrush", Colors.White),
                Margin = new Thickness(0, 2, 0, 0)
            };
            var text = new StackPanel();
            text.Children.Add(valueBlock);
            text.Children.Add(Text(label, "Muted"));
            // Two columns: an auto-sized icon box on the left and the value and label stack
            // filling the rest.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                }
            };
            var iconBox = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(10),
                Background = ThemeBrush("AccentSoftBrush", Color.FromArgb(0x24, 0x7C, 0x5C, 0xFF)),
                Margin = new Thickness(0, 0, 11, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = Icon(icon, 17, "AccentBrush")
            };
            grid.Children.Add(iconBox);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            // Only the right margin is set, so tiles placed side by side in a row are spaced apart
            // while the last one can pass 0.
            var wrap = Panel(grid, 13);
            wrap.Margin = new Thickness(0, 0, marginRight, 0);
            return wrap;
        }

        /// <summary>A labelled badge (e.g. "Risky", "Moderate", "Safe").</summary>
        public static Border Badge(string text, string kind, double marginRight = 0)
        {
            // "risk", "warn" and "safe" pick the matching badge style, and the foreground below
            // uses the same mapping; any other kind, including null, gets the neutral style and
            // secondary text brush.
            var styleKey = kind == "risk" ? "BadgeRisky" : kind == "warn" ? "BadgeModerate" : kind == "safe" ? "BadgeSafe" : "BadgeNeutral";
            return new Border
            {
                Style = StyleOf(styleKey),
                Margin = new Thickness(0, 0, marginRight, 0),
                Child = new TextBlock
                {
                    Text = text,
                    Style = StyleOf("BadgeText"),
                    Foreground = kind == "risk" ? ThemeBrush("DangerBrush", Color.FromRgb(0xF8, 0x71, 0x71))
                              : kind == "warn" ? ThemeBrush("WarningBrush", Color.FromRgb(0xFB, 0xBF, 0x24))
                              : kind == "safe" ? ThemeBrush("SuccessBrush", Color.FromRgb(0x34, 0xD3, 0x99))
                              : ThemeBrush("TextSecondaryBrush", Color.FromRgb(0xB7, 0xBF, 0xD0))
                }
            };
        }

        /// <summary>A compact accent-coloured pill.</summary>
        public static Border Pill(string text)
        {
            // The pill's text colour comes from the accent brush, so it follows the theme's
            // accent.
            return new Border
            {
                Style = StyleOf("PillBorder"),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 10.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = ThemeBrush("AccentBrush", Color.FromRgb(0x7C, 0x5C, 0xFF))
                }
            };
        }

        /// <summary>A settings row with a label on the left and a slider + live value on the right.</summary>
        public static Grid SliderRow(string label, double min, double max, double value, double tick, Action<double> onChanged, out Slider slider, string suffix = "")
        {
            // The fixed 118-unit label width matches LabelRow's default label column, so slider
            // rows and label rows line up in one settings list.
            var labelBlock = Text(label, "Secondary", 12);
            labelBlock.Width = 118;
            // Snapping is on only for a positive tick; with tick 0 the slider moves freely and the
            // arrow-key step falls back to 0.1.
            slider = new Slider
            {
                Minimum = min, Maximum = max, Value = value, TickFrequency = tick,
                IsSnapToTickEnabled = tick > 0, SmallChange = tick > 0 ? tick : 0.1,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A local copy is needed because C# does not allow an out parameter to be captured
            // inside the lambda below.
            var sliderLocal = slider;
            var valueText = new TextBlock
            {
                Text = FormatValue(value, suffix),
                FontSize = 11.5,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                Foreground = ThemeBrush("TextSecondaryBrush", Color.FromRgb(0xB7, 0xBF, 0xD0)),
                Width = 62,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Attached after Value was set in the initializer, so building the row does not call
            // onChanged; afterwards every change, from dragging or from code setting Value,
            // refreshes the text first and then calls onChanged.
            slider.ValueChanged += (s, e) =>
            {
                valueText.Text = FormatValue(sliderLocal.Value, suffix);
                onChanged?.Invoke(sliderLocal.Value);
            };
            // Three columns: fixed-width label, stretching slider, and a 62-unit value text
            // aligned right.
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(labelBlock);
            Grid.SetColumn(slider, 1);
            slider.Margin = new Thickness(8, 0, 10, 0);
            grid.Children.Add(slider);
            Grid.SetColumn(valueText, 2);
            grid.Children.Add(valueText);
            return grid;
        }

        private static string FormatValue(double value, string suffix)
        {
            // Values within 0.001 of a whole number print with no decimals, others with one:
            // 3.0004 gives "3", 2.46 gives "2.5". The suffix is appended as is, so 40 with "%"
            // gives "40%". Formatting uses the current culture's decimal separator.
            var text = Math.Abs(value - Math.Round(value)) < 0.001 ? value.ToString("0") : value.ToString("0.0");
            return text + suffix;
        }

        /// <summary>Label on the left with arbitrary content (combo / input / chips) on the right.</summary>
        public static Grid LabelRow(string label, UIElement content, double labelWidth = 118)
        {
            // The label column has a fixed width, 118 by default like SliderRow, while the content
            // column takes the rest of the row.
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var lbl = Text(label, "Secondary", 12);
            lbl.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(lbl);
            Grid.SetColumn(content, 1);
            // Content that is a FrameworkElement is centred vertically so it lines up with the
            // centred label.
            if (content is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(content);
            return grid;
        }

        public static StackPanel SectionHeader(string title, string subtitle = null)
        {
            // The subtitle is added only when non-empty, so a title-only header has no blank muted
            // line under it.
            var s = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            s.Children.Add(Text(title, "H3"));
            if (!string.IsNullOrEmpty(subtitle))
            {
                var sub = Muted(subtitle);
                sub.Margin = new Thickness(0, 3, 0, 0);
                s.Children.Add(sub);
            }
            return s;
        }

        /// <summary>Pill-style filter chip (radio so there's a mutually-exclusive selection).</summary>
        public static RadioButton Chip(string text, string group, bool selected, RoutedEventHandler onChecked)
        {
            // Radio buttons that share a group name uncheck one another. IsChecked is set before
            // the Checked handler is attached, so the initial selection does not call onChecked.
            var r = new RadioButton
            {
                Style = StyleOf("FilterChip"),
                Content = text,
                GroupName = group,
                IsChecked = selected
            };
            if (onChecked != null) r.Checked += onChecked;
            return r;
        }

        public static ComboBox Combo(IEnumerable<string> items, string selected, Action<string> onChanged, double width = 150)
        {
            var combo = new ComboBox { Style = StyleOf("AppComboBox"), Width = width };
            foreach (var i in items) combo.Items.Add(i);
            // The requested item is selected only if it is among the items; otherwise the first
            // item is, and an empty list leaves nothing selected. This runs before the handler is
            // attached, so onChanged is not called for the initial selection.
            if (selected != null && combo.Items.Contains(selected)) combo.SelectedItem = selected;
            else if (combo.Items.Count > 0) combo.SelectedIndex = 0;
            if (onChanged != null)
                combo.SelectionChanged += (s, e) => onChanged(System.Convert.ToString(combo.SelectedItem));
            return combo;
        }

        public static TextBox Input(string placeholder, Action<string> onChanged, double height = 34)
        {
            // The placeholder only shows as a tooltip, and onChanged gets the whole current text
            // on every change.
            var box = new TextBox { Style = StyleOf("InputBox"), Height = height, ToolTip = placeholder };
            if (onChanged != null) box.TextChanged += (s, e) => onChanged(box.Text);
            return box;
        }

        public static FrameworkElement Divider(double marginTop = 12, double marginBottom = 12)
            => new Border { Style = StyleOf("Divider"), Margin = new Thickness(0, marginTop, 0, marginBottom) };

        public static StackPanel EmptyState(string icon, string title, string description)
        {
            // Everything is centred, and the description is capped at 460 units so long text wraps
            // into a narrow, centred block.
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 22, 0, 22) };
            var bubble = new Border
            {
                Width = 48, Height = 48, CornerRadius = new CornerRadius(14),
                Background = ThemeBrush("AccentSoftBrush", Color.FromArgb(0x24, 0x7C, 0x5C, 0xFF)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = Icon(icon, 22, "AccentBrush")
            };
            stack.Children.Add(bubble);
            var t = Text(title, "H4");
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(t);
            var d = Muted(description);
            d.HorizontalAlignment = HorizontalAlignment.Center;
            d.TextAlignment = TextAlignment.Center;
            d.MaxWidth = 460;
            d.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(d);
            return stack;
        }

        /// <summary>A soft in-card informational / warning note.</summary>
        public static Border Note(string text, string kind = "info")
        {
            // "warn" and "danger" get their own soft background and icon brush; any other kind,
            // including the default "info", uses the accent pair. Both warn and danger use the
            // "triangle-alert" icon.
            var bgKey = kind == "warn" ? "WarningSoftBrush" : kind == "danger" ? "DangerSoftBrush" : "AccentSoftBrush";
            var fgKey = kind == "warn" ? "WarningBrush" : kind == "danger" ? "DangerBrush" : "AccentBrush";
            var iconName = kind == "warn" || kind == "danger" ? "triangle-alert" : "info";
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var ic = Icon(iconName, 15, fgKey);
            // Top alignment and a 1-unit nudge keep the icon beside the first line when the note
            // wraps onto several lines.
            ic.Margin = new Thickness(0, 1, 9, 0);
            ic.VerticalAlignment = VerticalAlignment.Top;
            grid.Children.Add(ic);
            var tb = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Foreground = ThemeBrush("TextSecondaryBrush", Color.FromRgb(0xB7, 0xBF, 0xD0)) };
            Grid.SetColumn(tb, 1);
            grid.Children.Add(tb);
            return new Border
            {
                Background = ThemeBrush(bgKey, Color.FromArgb(0x1F, 0x7C, 0x5C, 0xFF)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(11, 9, 11, 9),
                Child = grid
            };
        }

        /// <summary>
        /// Reads the accent from the current settings on every call, so a changed accent shows up
        /// in the next call. The fallback is the same colour Hex uses.
        /// </summary>
        public static Color AccentColor()
            => Ui.ColorFromHex(AppState.Instance.Settings.Accent, Color.FromRgb(0x7C, 0x5C, 0xFF));
    }
}
