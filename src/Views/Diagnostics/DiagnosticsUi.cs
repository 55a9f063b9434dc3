using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using DallaTo.Core;
using DallaTo.Services.Diagnostics;

namespace DallaTo.Views.Diagnostics
{
    /// <summary>Piezas de UI compartidas por la pagina Sistema, el hub de pruebas y cada prueba.</summary>
    internal static class DiagnosticsUi
    {
        /// <summary>Estilo del tema; null si no existe, y el elemento queda con su aspecto por defecto.</summary>
        public static Style Res(string key) { return Custom.CustomUi.FindStyle(key); }

        public static Brush Br(string key, Color fallback)
        {
            return Ui.ThemeBrush(key, fallback);
        }

        /// <summary>Colores de los estados de HealthStatus: ok, warn, bad; cualquier otro (info) va en acento.</summary>
        public static Brush StatusBrush(string status)
        {
            switch (status)
            {
                case HealthStatus.Ok: return Br("SuccessBrush", Color.FromRgb(52, 211, 153));
                case HealthStatus.Warn: return Br("WarningBrush", Color.FromRgb(251, 191, 36));
                case HealthStatus.Bad: return Br("DangerBrush", Color.FromRgb(248, 113, 113));
                default: return Br("Accent2Brush", Color.FromRgb(34, 211, 238));
            }
        }

        public static Brush StatusSoftBrush(string status)
        {
            switch (status)
            {
                case HealthStatus.Ok: return Br("SuccessSoftBrush", Color.FromArgb(31, 52, 211, 153));
                case HealthStatus.Warn: return Br("WarningSoftBrush", Color.FromArgb(31, 251, 191, 36));
                case HealthStatus.Bad: return Br("DangerSoftBrush", Color.FromArgb(31, 248, 113, 113));
                default: return new SolidColorBrush(Color.FromArgb(31, 34, 211, 238));
            }
        }

        public static TextBlock Text(string text, string styleKey = "Body") { return Custom.CustomUi.Text(text, styleKey); }

        /// <summary>Icono de trazo (ver <see cref="IconHelper"/>); un nombre desconocido dibuja "circle".</summary>
        public static Path Icon(string name, Brush stroke, double size = 16)
        {
            return new Path
            {
                Data = IconHelper.Get(name) ?? IconHelper.Get("circle"),
                Width = size,
                Height = size,
                Stretch = Stretch.Uniform,
                StrokeThickness = 1.8,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                Stroke = stroke,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
        }

        /// <summary>Cuadrado redondeado con el icono al centro, a la mitad del tamaño del cuadro.</summary>
        public static Border IconTile(string icon, Brush foreground, Brush background, double size = 36, double radius = 10)
        {
            return new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(radius),
                Background = background,
                VerticalAlignment = VerticalAlignment.Center,
                Child = Icon(icon, foreground, Math.Round(size / 2))
            };
        }

        /// <summary>La etiqueta de CustomUi, con el texto centrado.</summary>
        public static Border Badge(string text, Brush foreground, Brush background)
        {
            var badge = Custom.CustomUi.Badge(text, foreground, background);
            ((TextBlock)badge.Child).HorizontalAlignment = HorizontalAlignment.Center;
            return badge;
        }

        /// <summary>Etiqueta redondeada con icono, para la fila de datos bajo el nombre del equipo.</summary>
        public static Border Pill(string text, Brush foreground, Brush background, string icon = null)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            if (!string.IsNullOrEmpty(icon))
            {
                var path = Icon(icon, foreground, 13);
                path.Margin = new Thickness(0, 0, 6, 0);
                row.Children.Add(path);
            }
            row.Children.Add(new TextBlock { Text = text ?? "", FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center });
            return new Border
            {
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(11, 5, 12, 5),
                Margin = new Thickness(0, 0, 8, 0),
                Background = background,
                Child = row
            };
        }

        /// <summary>Barra de progreso de 0 a 100 (se recorta a ese rango); el ancho sigue al contenedor.</summary>
        public static FrameworkElement Bar(double percent, Brush fill)
        {
            double p = double.IsNaN(percent) ? 0 : Math.Max(0, Math.Min(100, percent));
            var grid = new Grid { Height = 6, VerticalAlignment = VerticalAlignment.Center };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(p, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100 - p, GridUnitType.Star) });
            var track = new Border { CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Color.FromArgb(26, 255, 255, 255)) };
            Grid.SetColumnSpan(track, 2);
            grid.Children.Add(track);
            grid.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = fill });
            return grid;
        }

        /// <summary>Boton con texto y, si se indica, un icono delante.</summary>
        public static Button Btn(string text, string styleKey, Action click, string iconName = null)
        {
            object content = text;
            if (!string.IsNullOrEmpty(iconName))
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var icon = Icon(iconName, Br("TextSecondaryBrush", Color.FromRgb(183, 191, 208)), 14);
                icon.Margin = new Thickness(0, 0, 7, 0);
                row.Children.Add(icon);
                row.Children.Add(new TextBlock { Text = text ?? "", VerticalAlignment = VerticalAlignment.Center });
                content = row;
            }
            var button = new Button { Content = content, Cursor = Cursors.Hand, Margin = new Thickness(0, 0, 8, 0) };
            var style = Res(styleKey);
            if (style != null) button.Style = style;
            if (click != null) button.Click += (s, e) => click();
            return button;
        }

        public static Border Card(UIElement child, double margin = 0, double padding = 20)
        {
            var card = new Border { Child = child, Margin = new Thickness(margin), Padding = new Thickness(padding) };
            var style = Res("Card");
            if (style != null) card.Style = style;
            return card;
        }

        /// <summary>Linea de 1 px; con estilo "Divider" en el tema se usa el suyo.</summary>
        public static Border Divider() { return Custom.CustomUi.Divider(); }

        /// <summary>Fila etiqueta (izquierda, apagada) / valor (derecha); mono usa la fuente monoespaciada.</summary>
        public static Grid DataRow(string label, string value, string valueStyle = "Body", bool mono = false)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var l = Text(label, "Muted");
            l.TextWrapping = TextWrapping.NoWrap;
            l.Margin = new Thickness(0, 0, 12, 0);
            grid.Children.Add(l);
            var v = Text(value, mono ? "Mono" : valueStyle);
            v.TextAlignment = TextAlignment.Right;
            v.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(v, 1);
            grid.Children.Add(v);
            return grid;
        }
    }
}
