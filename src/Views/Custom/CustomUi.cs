/*
 * Builds WPF elements in code: text blocks, stroked icons, icon boxes, cards, dividers, badges,
 * buttons and horizontal or vertical stacks. Each factory makes a new element, then applies the
 * style that FindStyle returns for its key, and keeps its own defaults when no such resource
 * exists. Colours come from Core.Ui theme brushes with fallback colours, or from brushes built
 * here. Row and Column add their gap on top of margins the caller already set, using SumMargin.
 * The class has no fields, so calls share no state and can come in any order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DallaTo.Core;

namespace DallaTo.Views.Custom
{
    internal static class CustomUi
    {
        /// <summary>Estilo de los recursos de la aplicación; null si no se encuentra.</summary>
        public static Style FindStyle(string key)
        {
            // TryFindResource gives null for a missing key, and `as Style` gives null for a
            // resource of another type. Any exception is swallowed, and a null Application.Current
            // also yields null, so callers only need a null check.
            try { return Application.Current != null ? Application.Current.TryFindResource(key) as Style : null; }
            catch { return null; }
        }

        /// <summary>Pincel del recurso del tema o fallback.</summary>
        public static Brush ThemeBrush(string key, Color fallback)
        {
            return Core.Ui.ThemeBrush(key, fallback);
        }

        public static SolidColorBrush Solid(Color color)
        {
            return new SolidColorBrush(color);
        }

        public static SolidColorBrush Soft(Color color, byte alpha = 40)
        {
            // Keeps the colour's RGB and replaces its alpha. The default 40 of 255 is about 16%
            // opacity; IconBox passes 38.
            return new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        }

        // ---------- TEXTO ----------

        public static TextBlock Text(string text, string styleKey = "Body")
        {
            // Text and TextWrapping are local values, so under WPF precedence a TextWrapping
            // setter in the style cannot override Wrap. A null text shows as empty.
            var tb = new TextBlock { Text = text ?? "", TextWrapping = TextWrapping.Wrap };
            var style = FindStyle(styleKey);
            // With an unknown key the block keeps WPF's default font look.
            if (style != null) tb.Style = style;
            return tb;
        }

        /// <summary>
        /// These helpers only map to fixed style keys; their look depends entirely on the
        /// application resources.
        /// </summary>
        public static TextBlock Heading(string text)              { return Text(text, "H3"); }
        public static TextBlock Strong(string text)               { return Text(text, "H4"); }
        public static TextBlock Secondary(string text)            { return Text(text, "Secondary"); }
        public static TextBlock Muted(string text)                { return Text(text, "Muted"); }
        public static TextBlock Caption(string text)
        {
            // Upper-cases with the invariant culture, so the label does not change with the user's
            // culture.
            return Text((text ?? "").ToUpperInvariant(), "Caption");
        }

        public static TextBlock Kicker(string text)
        {
            return Text((text ?? "").ToUpperInvariant(), "Kicker");
        }

        // ---------- ÍCONOS ----------

        public static Path Icon(string name, double size = 18,
                                         Brush stroke = null, double thickness = 1.8)
        {
            // The Path is drawn as an outline only: Fill is null, and caps and joins are rounded.
            // Stretch.Uniform scales the geometry into the size-by-size square and keeps its
            // aspect ratio. Without a stroke brush it uses the theme's TextSecondaryBrush, falling
            // back to RGB 183,191,208.
            return new Path
            {
                Data = IconHelper.Get(name),
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Fill = null,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                SnapsToDevicePixels = true,
                Stroke = stroke ?? ThemeBrush("TextSecondaryBrush", Color.FromRgb(183, 191, 208))
            };
        }

        /// <summary>Cuadrado redondeado con ícono — para identificar módulos.</summary>
        public static Border IconBox(string icon, Color color,
                                              double size = 40, double iconSize = 19,
                                              double radius = 12)
        {
            // With the defaults this is a 40×40 square with radius 12. It has a faint fill of the
            // same colour at alpha 38 and a 19 px icon stroked in the full colour.
            return new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(radius),
                Background = Soft(color, 38),
                Child = Icon(icon, iconSize, Solid(color), 1.8),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        // ---------- CONTENEDORES ----------

        public static Border Card(double padding = 20, string styleKey = "Card")
        {
            // Padding is a local value, so it wins over any Padding setter in the card style.
            var card = new Border { Padding = new Thickness(padding) };
            var style = FindStyle(styleKey);
            if (style != null) card.Style = style;
            return card;
        }

        public static Border Divider(double top = 0, double bottom = 0)
        {
            // Style is assigned even when it is null. Only then does the code fall back to a 1 px
            // line; otherwise height and colour come entirely from the style.
            var border = new Border { Style = FindStyle("Divider"), Margin = new Thickness(0, top, 0, bottom) };
            if (border.Style == null)
            {
                border.Height = 1;
                border.Background = ThemeBrush("BorderBrush", Color.FromArgb(40, 255, 255, 255));
            }
            return border;
        }

        // ---------- ETIQUETAS ----------

        public static Border Badge(string text, Brush foreground, Brush background, double fontSize = 10.5)
        {
            return new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 3, 8, 3),
                Background = background,
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = text ?? "",
                    FontSize = fontSize,
                    FontWeight = FontWeights.Bold,
                    Foreground = foreground
                }
            };
        }

        public static Border RiskBadge(TweakDef tweak)
        {
            // A null tweak counts as "seguro". The label comes from RiskText only for the three
            // known values, and any other value shows "Seguro". The brushes still receive the raw
            // value: for Risk "alto" the label reads "Seguro" but the colours come from
            // RiskBrush("alto").
            var risk = tweak == null ? "seguro" : tweak.Risk;
            return Badge(
                tweak != null && (risk == "seguro" || risk == "moderado" || risk == "riesgoso") ? Core.Ui.RiskText(risk) : "Seguro",
                Core.Ui.RiskBrush(risk),
                Core.Ui.RiskSoftBrush(risk),
                10);
        }

        // ---------- BOTONES ----------

        public static Button Btn(string text, string styleKey = "SecondaryButton")
        {
            // The hand cursor is local, so a Cursor setter in the style does not replace it.
            var button = new Button { Content = text ?? "", Cursor = Cursors.Hand };
            var style = FindStyle(styleKey);
            if (style != null) button.Style = style;
            return button;
        }

        public static Button IconBtn(string icon, string styleKey = "IconButton", double size = 16)
        {
            // The icon uses Icon's default stroke brush, since no brush is passed.
            var button = new Button
            {
                Content = Icon(icon, size),
                Cursor = Cursors.Hand,
                ToolTip = null
            };
            var style = FindStyle(styleKey);
            if (style != null) button.Style = style;
            return button;
        }

        // ---------- CONTENEDOR DE FILA ----------

        /// <summary>
        /// StackPanel horizontal con separación entre hijos.
        /// Agrega el margen indicado a cada hijo salvo el primero.
        /// </summary>
        public static StackPanel Row(double gap = 8, params UIElement[] children)
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            foreach (var child in children)
            {
                // A skipped null does not count as a child, so the first non-null child gets no
                // gap.
                if (child == null) continue;
                // SetValue changes the caller's element itself. With gap 8 and an existing left
                // margin of 4, the result is 12; passing the same element to Row again would add 8
                // more.
                if (panel.Children.Count > 0)
                    child.SetValue(FrameworkElement.MarginProperty, SumMargin(child, new Thickness(gap, 0, 0, 0)));
                panel.Children.Add(child);
            }
            return panel;
        }

        public static StackPanel Column(double gap = 0, params UIElement[] children)
        {
            var panel = new StackPanel { Orientation = Orientation.Vertical };
            foreach (var child in children)
            {
                if (child == null) continue;
                // Unlike Row, a gap of zero or less adds nothing, so margins are left untouched.
                if (panel.Children.Count > 0 && gap > 0)
                    child.SetValue(FrameworkElement.MarginProperty, SumMargin(child, new Thickness(0, gap, 0, 0)));
                panel.Children.Add(child);
            }
            return panel;
        }

        public static FrameworkElement Spacer(double height)
        {
            // A Transparent background, unlike null, lets the spacer receive mouse hits across its
            // area.
            return new Border { Height = height, Background = System.Windows.Media.Brushes.Transparent };
        }

        public static T WithMargin<T>(T element, double left, double top, double right, double bottom)
            where T : FrameworkElement
        {
            // Replaces the whole margin rather than adding to it. It returns the same element so
            // it can be used inline in Row or Column arguments.
            element.Margin = new Thickness(left, top, right, bottom);
            return element;
        }

        public static void GridAdd(Grid grid, UIElement child, int column, int row = 0)
        {
            // Row defaults to 0. WPF clamps an index past the defined columns or rows to the last
            // one.
            Grid.SetColumn(child, column);
            Grid.SetRow(child, row);
            grid.Children.Add(child);
        }

        private static Thickness SumMargin(UIElement child, Thickness extra)
        {
            // A UIElement that is not a FrameworkElement has no Margin, so the sum starts from
            // zero.
            var existing = (child as FrameworkElement)?.Margin ?? new Thickness(0);
            return new Thickness(
                existing.Left + extra.Left,
                existing.Top + extra.Top,
                existing.Right + extra.Right,
                existing.Bottom + extra.Bottom);
        }
    }
}
