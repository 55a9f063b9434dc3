/*
 * Builds the app's look from the user's saved settings: a theme palette, an accent color and a
 * background style, all drawn with WPF vector brushes. ApplyTheme and ApplyAccent hand the theme
 * to ThemeService and then call ApplyBackground. ApplyBackground reads the palette and accent back
 * from AppState settings, so those settings are what it paints from, whatever the arguments were.
 * It writes the two background brushes into the application resources through SetBrush.
 * CreatePreviewBrush uses the same painting helpers but returns a brush without touching
 * resources. The class also holds one lazily created speech synthesizer for spoken messages.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using DallaTo.Core;

namespace DallaTo.Services.Custom
{
    /// <summary>
    /// Apariencia de ultima generacion: tema + color de acento + fondo (sin ningun recurso
    /// externo — dibujado con brochas vectoriales WPF).
    /// </summary>
    public static class AppearanceService
    {
        public class ThemeOption
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// Theme choices shown to the user; each Id is the key that ThemeName matches against,
        /// ignoring case.
        /// </summary>
        public static readonly List<ThemeOption> Themes = new List<ThemeOption>
        {
            new ThemeOption { Id = "dark",     Name = "Oscuro",     Description = "Equilibrado y comodo" },
            new ThemeOption { Id = "oled",     Name = "OLED",       Description = "Negro puro, cuida la vista" },
            new ThemeOption { Id = "midnight", Name = "Medianoche", Description = "Azul profundo y frio" },
            new ThemeOption { Id = "crimson",  Name = "Carmesi",    Description = "Rojo intenso para gamers" },
            new ThemeOption { Id = "light",    Name = "Claro",      Description = "Luminoso para el dia" }
        };

        /// <summary>
        /// Background kinds that ApplyBackground and CreatePreviewBrush handle by name; any other
        /// value paints a solid color.
        /// </summary>
        public static readonly string[] BackgroundIds = { "none", "gradient", "glow" };

        public static readonly string[] AccentPresets =
        {
            "#7C5CFF", "#22D3EE", "#38BDF8", "#34D399", "#A3E635", "#FBBF24",
            "#FB923C", "#F87171", "#FB4A6B", "#EC4899", "#C084FC", "#94A3B8"
        };

        /// <summary>
        /// Looks up the display name by Id, ignoring case, so "DARK" still finds "Oscuro".
        /// </summary>
        public static string ThemeName(string id)
        {
            foreach (var t in Themes)
                if (string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase)) return t.Name;
            // Null or unknown ids fall back to the name of the "dark" entry.
            return "Oscuro";
        }

        public static string BackgroundLabel(string id)
        {
            // Null becomes "" and text is lower-cased, so matching ignores case and both null and
            // unknown kinds give "Ninguno".
            switch ((id ?? "").ToLowerInvariant())
            {
                case "gradient": return "Degradado sutil";
                case "glow":     return "Glow por acento";
                default:         return "Ninguno";
            }
        }

        public static ThemeService.Palette Palette
        {
            get
            {
                // A null setting is read as "dark".
                string key = AppState.Instance.Settings.Theme ?? "dark";
                ThemeService.Palette p;
                // Unknown theme keys fall back to the "dark" palette, so ThemeService.Palettes
                // must contain "dark" or this indexer throws.
                return ThemeService.Palettes.TryGetValue(key, out p) ? p : ThemeService.Palettes["dark"];
            }
        }

        /// <summary>
        /// The saved hex string is parsed through Ui.ColorFromHex, which is given a fixed fallback
        /// color.
        /// </summary>
        public static Color AccentColor =>
            Ui.ColorFromHex(AppState.Instance.Settings.Accent, Color.FromRgb(124, 92, 255));
        public static bool AnimationsEnabled => AppState.Instance.Settings.Animations;
        public static bool Compact => AppState.Instance.Settings.Compact;
        /// <summary>
        /// Compact mode trims the page margin by 8 on each side, except the top, which loses 8 as
        /// well (24 to 16).
        /// </summary>
        public static Thickness PageMargin => Compact
            ? new Thickness(20, 16, 20, 20)
            : new Thickness(28, 24, 28, 28);

        // --- Tema ---------------------------------------------------------
        public static void ApplyTheme(string theme, string accent)
        {
            // The background is rebuilt after the theme so that its brushes pick up the current
            // palette and accent.
            ThemeService.Apply(theme, accent, true);
            ApplyBackground(AppState.Instance.Settings.Background);
        }

        public static void ApplyAccent(string accentHex)
        {
            // Keeps the saved theme, with null read as "dark", and changes only the accent.
            ThemeService.Apply(AppState.Instance.Settings.Theme ?? "dark", accentHex, true);
            ApplyBackground(AppState.Instance.Settings.Background);
        }

        /// <summary>
        /// Genera <c>BgBrush</c> y <c>BgElevatedBrush</c> según el tipo de fondo, mezclando
        /// el color de fondo del tema con el color de acento elegido por el usuario.
        /// </summary>
        public static void ApplyBackground(string kind)
        {
            try
            {
                // Without a running WPF application there are no resources to write to, so nothing
                // is painted.
                if (Application.Current == null) return;
                ThemeService.Palette p = Palette;
                Color baseColor = Ui.ColorFromHex(p.Bg, Color.FromRgb(8, 9, 13));
                Color baseElev = Ui.ColorFromHex(p.BgElevated, Color.FromRgb(14, 16, 23));
                Color accent = AccentColor;
                // The integer average of the three channels marks a bright background: RGB
                // (200,200,200) averages 200 > 140 and gets the weaker accent tints below, while
                // (8,9,13) averages 10 and gets the stronger ones.
                bool lightText = (baseColor.R + baseColor.G + baseColor.B) / 3 > 140;

                // A null kind behaves as "none"; matching ignores case.
                switch ((kind ?? "none").ToLowerInvariant())
                {
                    case "gradient":
                    {
                        // Degradado sutil desde el fondo del tema hacia el acento (casi invisible para
                        // no perjudicar la lectura).
                        double strength = lightText ? 0.07 : 0.14;
                        // The main background runs from the plain theme color at the top to a 14%
                        // accent tint at the bottom (7% on bright themes).
                        SetBrush("BgBrush", VerticalGradient(baseColor, Blend(baseColor, accent, strength)));
                        // The elevated background runs the other way, tinted at the top and plain
                        // at the bottom.
                        SetBrush("BgElevatedBrush", VerticalGradient(Blend(baseElev, accent, lightText ? 0.05 : 0.11), baseElev));
                        break;
                    }
                    case "glow":
                    {
                        // Mancha luminosa por acento en la parte superior derecha, sobre el fondo del tema.
                        double strength = lightText ? 0.13 : 0.22;
                        // The elevated surface gets a slightly weaker glow than the main
                        // background (0.19 against 0.22 on dark themes).
                        SetBrush("BgBrush", GlowBrush(baseColor, accent, strength));
                        SetBrush("BgElevatedBrush", GlowBrush(baseElev, accent, lightText ? 0.1 : 0.19));
                        break;
                    }
                    // "none" and any unrecognised kind give flat theme colors.
                    default:
                        SetBrush("BgBrush", new SolidColorBrush(baseColor));
                        SetBrush("BgElevatedBrush", new SolidColorBrush(baseElev));
                        break;
                }
            }
            catch (Exception ex) { Log.Warn("Aplicando fondo: " + ex.Message); }
        }

        /// <summary>Se llama al iniciar para que los fondos queden pintados desde el principio.</summary>
        public static void EnsureApplied() => ApplyBackground(AppState.Instance.Settings.Background);

        // --- Brochas de vista previa (sin aplicar nada) ---------------------
        public static Brush CreatePreviewBrush(string kind, Color baseColor)
        {
            // Strengths here are about double the applied ones (0.32 against 0.14 for a dark
            // gradient), so the difference shows in a small preview swatch.
            Color accent = AccentColor;
            try
            {
                bool lightText = (baseColor.R + baseColor.G + baseColor.B) / 3 > 140;
                switch ((kind ?? "none").ToLowerInvariant())
                {
                    case "gradient":
                        return VerticalGradient(baseColor, Blend(baseColor, accent, lightText ? 0.16 : 0.32));
                    case "glow":
                        return GlowBrush(baseColor, accent, lightText ? 0.28 : 0.45);
                    default:
                        return new SolidColorBrush(baseColor);
                }
            }
            catch { return new SolidColorBrush(baseColor); }
        }

        // --- Pintura --------------------------------------------------------
        private static Color Blend(Color baseColor, Color accent, double amount)
        {
            // Clamping to 0..1 keeps each mixed channel between the two input channels, so the
            // byte casts cannot overflow.
            amount = Math.Min(Math.Max(amount, 0), 1);
            // Linear mix per channel: base R 10, accent R 210 at 0.5 gives 10 + 200 × 0.5 = 110;
            // Math.Round rounds exact halves to the even value.
            return Color.FromRgb(
                (byte)Math.Round(baseColor.R + (accent.R - baseColor.R) * amount),
                (byte)Math.Round(baseColor.G + (accent.G - baseColor.G) * amount),
                (byte)Math.Round(baseColor.B + (accent.B - baseColor.B) * amount));
        }

        private static LinearGradientBrush VerticalGradient(Color top, Color bottom)
        {
            return new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                GradientStops =
                {
                    new GradientStop(top, 0.0),
                    new GradientStop(bottom, 1.0)
                }
            };
        }

        /// <summary>
        /// With the default relative mapping, the glow centers near the top-right corner (82%
        /// across, 2% down). The radii just above 1 let it fade over nearly the whole area: full
        /// strength at the center, 35% of it at 0.55 of the radius (0.22 becomes 0.077), and the
        /// plain base color at the edge.
        /// </summary>
        private static RadialGradientBrush GlowBrush(Color baseColor, Color accent, double strength)
        {
            return new RadialGradientBrush
            {
                Center = new Point(0.82, 0.02),
                GradientOrigin = new Point(0.82, 0.02),
                RadiusX = 1.05,
                RadiusY = 1.15,
                GradientStops =
                {
                    new GradientStop(Blend(baseColor, accent, strength), 0.0),
                    new GradientStop(Blend(baseColor, accent, strength * 0.35), 0.55),
                    new GradientStop(baseColor, 1.0)
                }
            };
        }

        private static void SetBrush(string key, Brush brush)
        {
            try
            {
                if (Application.Current == null) return;
                // Freezing makes the brush read-only, so it can be shared by every element that
                // uses the resource.
                if (brush != null && brush.CanFreeze) brush.Freeze();
                // Replaces the resource entry, so elements bound to this key with DynamicResource
                // switch to the new brush.
                Application.Current.Resources[key] = brush;
            }
            catch (Exception ex) { Log.Warn("Fondo " + key + ": " + ex.Message); }
        }

        // --- Texto a voz ---------------------------------------------------
        private static System.Speech.Synthesis.SpeechSynthesizer _synth;

        /// <summary>
        /// Lectura en voz alta con System.Speech (ya disponible en .NET Framework, sin depender
        /// de ninguna voz de red). Es best-effort: si no hay ninguna voz instalada en Windows,
        /// avisa sin romper nada.
        /// </summary>
        public static void Speak(string text)
        {
            // Blank or null text does nothing and does not create the synthesizer.
            if (string.IsNullOrWhiteSpace(text)) return;
            try
            {
                // The synthesizer is created once, on first use, and kept for later calls.
                if (_synth == null)
                {
                    _synth = new System.Speech.Synthesis.SpeechSynthesizer
                    {
                        Rate = 0,
                        Volume = 95
                    };
                }
                // Cancels any queued speech first so a new message does not wait behind an old
                // one; a failure here is ignored.
                try { _synth.SpeakAsyncCancelAll(); } catch { }
                _synth.SpeakAsync(text);
            }
            catch (Exception ex)
            {
                Log.Warn("Voz de bienvenida: " + ex.Message);
                // Any failure, including one creating the synthesizer, is logged and shown as a
                // warning toast instead of being thrown.
                Ui.ToastWarning("Windows no tiene voces instaladas para reproducir el aviso.");
            }
        }

        public static void SpeakWelcome(string userName)
        {
            // A blank name leaves out both the comma and the name.
            string who = string.IsNullOrWhiteSpace(userName) ? "" : ", " + userName;
            Speak("Hola" + who + ". Bienvenido a DallaTo.");
        }

        public static void StopVoice()
        {
            // Does nothing if Speak has never created a synthesizer; errors are ignored.
            try { if (_synth != null) _synth.SpeakAsyncCancelAll(); } catch { }
        }
    }
}
