/*
 * Keeps the app's files in per-user folders, reads and writes JSON, pulls embedded resources out
 * of the assembly, and applies colour themes to WPF application resources. Storage wraps one
 * shared JavaScriptSerializer, and its Serialize passes the output through JsonBeautifier when
 * pretty output is requested, which WriteJson always uses. Its folder properties create their
 * directory on every read, so callers can use the path at once. ThemeService picks a Palette,
 * writes each colour into Application.Current.Resources and then rebuilds the brushes from those
 * colours, so colours must be set before brushes. ReadJson, WriteJson, ExtractEmbeddedToTemp and
 * the theme setters log failures and return null or false instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;

namespace DallaTo.Core
{
    /// <summary>
    /// Rutas y persistencia JSON de la aplicación.
    /// </summary>
    public static class Storage
    {
        /// <summary>
        /// Every Storage method shares this one serializer, and the raised limits let very long
        /// JSON and objects nested up to 200 levels through.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer
        {
            MaxJsonLength = int.MaxValue,
            RecursionLimit = 200
        };

        /// <summary>Carpeta principal: %LOCALAPPDATA%\DallaTo</summary>
        public static string AppDataDir
        {
            get
            {
                // The path is the user's local application data folder plus DallaTo.
                // CreateDirectory does nothing when the folder already exists, so reading this
                // repeatedly only costs a file system check.
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "DallaTo");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string BackupsDir
        {
            get
            {
                // The path is built from AppDataDir, so reading it also creates the parent folder
                // first.
                string dir = Path.Combine(AppDataDir, "backups");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string LogsDir
        {
            get
            {
                string dir = Path.Combine(AppDataDir, "logs");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string TempDir
        {
            get
            {
                // This folder sits under the system temp path rather than under AppDataDir, so
                // extracted files stay apart from saved data.
                string dir = Path.Combine(Path.GetTempPath(), "DallaTo");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>Serializa a JSON; con pretty, lo devuelve con líneas y sangría.</summary>
        public static string Serialize(object value, bool pretty = true)
        {
            string raw = Json.Serialize(value);
            if (!pretty) return raw;
            // Beautify only changes line breaks and spacing, so parsing the pretty text gives the
            // same values as the compact text.
            return JsonBeautifier.Beautify(raw);
        }

        public static T Deserialize<T>(string json)
        {
            // Null, empty or whitespace-only text yields default(T), which is null for classes and
            // zero for numbers, instead of a serializer error.
            if (string.IsNullOrWhiteSpace(json)) return default(T);
            return Json.Deserialize<T>(json);
        }

        public static T ReadJson<T>(string file) where T : class
        {
            try
            {
                // A missing file gives null without logging, while an unreadable or malformed one
                // is logged and also gives null, so callers cannot tell the two apart.
                if (!File.Exists(file)) return null;
                // An empty file also ends as null, through the whitespace check in Deserialize.
                return Deserialize<T>(File.ReadAllText(file, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                Log.Warn("No se pudo leer " + file + ": " + ex.Message);
                return null;
            }
        }

        public static bool WriteJson(string file, object value)
        {
            try
            {
                string dir = Path.GetDirectoryName(file);
                // GetDirectoryName is empty for a bare file name, and in that case no folder is
                // created and the file is written relative to the current directory.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The new content goes to a side file first, so an error while serializing or
                // writing leaves the existing file untouched, and the old file is removed only
                // after the new one is written.
                string tmp = file + ".tmp";
                // new UTF8Encoding(true) writes a byte-order mark, and File.ReadAllText in
                // ReadJson skips it when reading back.
                File.WriteAllText(tmp, Serialize(value), new UTF8Encoding(true));
                // File.Move throws if the target exists, hence the delete first.
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("No se pudo guardar " + file + ": " + ex.Message);
                return false;
            }
        }

        public static string SafeFileName(string name)
        {
            // A null or empty name gets a fixed fallback name.
            if (string.IsNullOrEmpty(name)) return "archivo";
            // Example: "Nota: a/b" becomes "Nota_ a_b" because ':' and '/' are invalid in Windows
            // file names. A result longer than 80 characters is then cut to its first 80.
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Length > 80 ? name.Substring(0, 80) : name;
        }

        /// <summary>Lee como texto un recurso embebido del ensamblado.</summary>
        public static string ReadEmbeddedText(string logicalName)
        {
            var asm = typeof(Storage).Assembly;
            foreach (string res in asm.GetManifestResourceNames())
            {
                // A resource matches by its full name or by the part after a dot, ignoring case,
                // so "logo.png" finds "Some.Folder.logo.png". The first match in the assembly's
                // list wins, and no match gives null.
                if (res.Equals(logicalName, StringComparison.OrdinalIgnoreCase) ||
                    res.EndsWith("." + logicalName, StringComparison.OrdinalIgnoreCase))
                {
                    using (var stream = asm.GetManifestResourceStream(res))
                    {
                        if (stream == null) return null;
                        using (var reader = new StreamReader(stream, Encoding.UTF8))
                            return reader.ReadToEnd();
                    }
                }
            }
            return null;
        }

        public static byte[] ReadEmbeddedBytes(string logicalName)
        {
            var asm = typeof(Storage).Assembly;
            foreach (string res in asm.GetManifestResourceNames())
            {
                // Name matching works the same way as in ReadEmbeddedText, and the whole stream is
                // copied into memory and returned as a new array.
                if (res.Equals(logicalName, StringComparison.OrdinalIgnoreCase) ||
                    res.EndsWith("." + logicalName, StringComparison.OrdinalIgnoreCase))
                {
                    using (var stream = asm.GetManifestResourceStream(res))
                    {
                        if (stream == null) return null;
                        using (var ms = new MemoryStream())
                        {
                            stream.CopyTo(ms);
                            return ms.ToArray();
                        }
                    }
                }
            }
            return null;
        }

        public static string ExtractEmbeddedToTemp(string logicalName, string targetFileName)
        {
            try
            {
                byte[] data = ReadEmbeddedBytes(logicalName);
                // A missing resource returns null without logging, unlike a failure while writing.
                if (data == null) return null;
                string path = Path.Combine(TempDir, targetFileName);
                // An existing file with the same name in TempDir is overwritten.
                File.WriteAllBytes(path, data);
                return path;
            }
            catch (Exception ex)
            {
                Log.Warn("No se pudo extraer recurso " + logicalName + ": " + ex.Message);
                return null;
            }
        }
    }

    /// <summary>Formatea JSON con líneas y sangría visibles.</summary>
    internal static class JsonBeautifier
    {
        /// <summary>
        /// Re-lays JSON character by character, putting a newline and two spaces per nesting level
        /// after each opening bracket and each comma, and before each closing bracket. Colons
        /// become ": ", and text inside strings is copied untouched. Example: {"a":[1,2]} becomes
        /// "{", then "a": [ at two spaces, 1, and 2 at four spaces, then ] at two spaces and } at
        /// none. An empty container gets a blank indented line between its brackets.
        /// </summary>
        public static string Beautify(string json)
        {
            if (string.IsNullOrEmpty(json)) return json;

            var sb = new StringBuilder(json.Length + 512);
            int indent = 0;
            bool inString = false;
            bool escape = false;

            foreach (char c in json)
            {
                // Inside a string, escape records that the previous character was a backslash, so
                // an escaped quote does not end the string and brackets or commas inside strings
                // never affect the layout.
                if (inString)
                {
                    sb.Append(c);
                    if (escape)
                        escape = false;
                    else if (c == '\\')
                        escape = true;
                    else if (c == '"')
                        inString = false;
                    continue;
                }

                switch (c)
                {
                    case '"':
                        inString = true;
                        sb.Append(c);
                        break;
                    case '{':
                    case '[':
                        sb.Append(c);
                        sb.AppendLine();
                        indent++;
                        sb.Append(new string(' ', indent * 2));
                        break;
                    case '}':
                    case ']':
                        sb.AppendLine();
                        // Math.Max keeps indent at zero when closing brackets outnumber opening
                        // ones, so the space string never gets a negative length.
                        indent = Math.Max(0, indent - 1);
                        sb.Append(new string(' ', indent * 2));
                        sb.Append(c);
                        break;
                    case ',':
                        sb.Append(c);
                        sb.AppendLine();
                        sb.Append(new string(' ', indent * 2));
                        break;
                    case ':':
                        sb.Append(": ");
                        break;
                    default:
                        // Any other character, including whitespace already in the input, is
                        // copied as it is.
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }
    }
}

namespace DallaTo.Core
{
    /// <summary>Aplica tema oscuro/claro y color de acento en Resources.</summary>
    public static class ThemeService
    {
        /// <summary>
        /// Holds one theme as "#AARRGGBB" strings, which Apply turns into colour resources. Name is
        /// the display name.
        /// </summary>
        public class Palette
        {
            public string Name;
            public string Bg, BgElevated, BgSoft, Card, CardHover;
            public string Border, BorderStrong;
            public string Text, TextSecondary, TextMuted;
            public string Accent, AccentDeep;
        }

        /// <summary>
        /// Keys are compared ignoring case, so "Dark" and "dark" select the same palette. Apply
        /// also falls back to "dark" when the name is not found.
        /// </summary>
        public static readonly Dictionary<string, Palette> Palettes = new Dictionary<string, Palette>(StringComparer.OrdinalIgnoreCase)
        {
            { "dark", new Palette {
                Name = "Oscuro",
                Bg = "#FF08090D", BgElevated = "#FF0E1017", BgSoft = "#FF12141D",
                Card = "#FF141722", CardHover = "#FF1A1E2B",
                Border = "#1CFFFFFF", BorderStrong = "#33FFFFFF",
                Text = "#FFF4F6FB", TextSecondary = "#FFB7BFD0", TextMuted = "#FF77809A",
                Accent = "#FF7C5CFF", AccentDeep = "#FF5B3DF5"
            } },
            { "oled", new Palette {
                Name = "OLED",
                Bg = "#FF000000", BgElevated = "#FF060709", BgSoft = "#FF0B0D12",
                Card = "#FF0E1016", CardHover = "#FF161922",
                Border = "#1FFFFFFF", BorderStrong = "#33FFFFFF",
                Text = "#FFF7F8FC", TextSecondary = "#FFB9C0D0", TextMuted = "#FF7A8298",
                Accent = "#FF7C5CFF", AccentDeep = "#FF5B3DF5"
            } },
            { "midnight", new Palette {
                Name = "Medianoche",
                Bg = "#FF050A16", BgElevated = "#FF0A1222", BgSoft = "#FF0E172A",
                Card = "#FF101C33", CardHover = "#FF16233D",
                Border = "#1F7EA8FF", BorderStrong = "#337EA8FF",
                Text = "#FFF2F6FF", TextSecondary = "#FFB4C4E2", TextMuted = "#FF7487A8",
                Accent = "#FF38BDF8", AccentDeep = "#FF2563EB"
            } },
            { "crimson", new Palette {
                Name = "Carmesi",
                Bg = "#FF0C0508", BgElevated = "#FF14080D", BgSoft = "#FF1A0B12",
                Card = "#FF1F0D16", CardHover = "#FF2A1220",
                Border = "#1FFF5C7A", BorderStrong = "#33FF5C7A",
                Text = "#FFFDF5F7", TextSecondary = "#FFE3BFC9", TextMuted = "#FFA57E8A",
                Accent = "#FFFB4A6B", AccentDeep = "#FFE11D48"
            } },
            { "light", new Palette {
                Name = "Claro",
                Bg = "#FFF3F4FA", BgElevated = "#FFFFFFFF", BgSoft = "#FFEDEFF8",
                Card = "#FFFFFFFF", CardHover = "#FFF7F8FE",
                Border = "#22000000", BorderStrong = "#33000000",
                Text = "#FF111827", TextSecondary = "#FF4B5563", TextMuted = "#FF8792A6",
                Accent = "#FF6D4AFF", AccentDeep = "#FF5B3DF5"
            } }
        };

        public static void Init()
        {
            // Passes save as false, so applying the stored theme at startup does not write the
            // settings back.
            Apply(AppState.Instance.Settings.Theme, AppState.Instance.Settings.Accent, false);
        }

        public static void Apply(string themeName, string accentHex, bool save = true)
        {
            Palette p;
            // A null, empty or unknown theme name falls back to the dark palette.
            if (string.IsNullOrEmpty(themeName) || !Palettes.TryGetValue(themeName, out p))
                p = Palettes["dark"];

            // The user's accent hex gets the palette accent as its second argument, and the
            // palette accent in turn gets a fixed RGB colour as its own second argument. The
            // resulting colour feeds every accent key.
            Color accent = Ui.ColorFromHex(accentHex, Ui.ColorFromHex(p.Accent, Color.FromRgb(0x7C, 0x5C, 0xFF)));
            // Worked example with accent 7C,5C,FF: Darken by 0.18 turns the red channel 124 into
            // 101, and Lighten by 0.35 on the Accent2 line turns it into 169.
            Color accentDeep = Darken(accent, 0.18f);

            SetColor("BgColor", p.Bg);
            SetColor("BgElevatedColor", p.BgElevated);
            SetColor("BgSoftColor", p.BgSoft);
            SetColor("CardColor", p.Card);
            SetColor("CardHoverColor", p.CardHover);
            SetColor("BorderColor", p.Border);
            SetColor("BorderStrongColor", p.BorderStrong);
            SetColor("TextColor", p.Text);
            SetColor("TextSecondaryColor", p.TextSecondary);
            SetColor("TextMutedColor", p.TextMuted);
            SetColor("AccentColor", Ui.ToHex(accent));
            SetColor("Accent2Color", Ui.ToHex(Lighten(accent, 0.35f)));
            SetColor("AccentDeepColor", Ui.ToHex(accentDeep));
            // A shared brush in the application resources does not re-read a DynamicResource
            // colour when it changes, so each theme brush is replaced with one of the new colour.
            foreach (string name in new[] { "Bg", "BgElevated", "BgSoft", "Card", "CardHover", "Border", "BorderStrong", "Text", "TextSecondary", "TextMuted", "Accent", "Accent2", "AccentDeep" })
                SetBrush(name + "Brush", name + "Color", 1);
            // Brushes are built only after all the colours, because SetBrush reads the colour
            // resource named by colorKey. TextPrimaryBrush repeats the text colour under a second
            // key, and AccentSoftBrush is the accent at 0.14 opacity.
            SetBrush("TextPrimaryBrush", "TextColor", 1);
            SetBrush("AccentSoftBrush", "AccentColor", 0.14);

            if (save)
            {
                // The theme name is stored exactly as passed, even when Apply fell back to dark,
                // while the accent is stored as the hex of the parsed colour.
                AppState.Instance.Settings.Theme = themeName;
                AppState.Instance.Settings.Accent = Ui.ToHex(accent);
                AppState.Instance.SaveSettings();
            }
        }

        private static void SetColor(string key, string hex)
        {
            try
            {
                // Magenta is passed as the second argument of ColorFromHex, and any exception is
                // logged under the resource key, leaving the previous value in place.
                Color c = Ui.ColorFromHex(hex, Colors.Magenta);
                Application.Current.Resources[key] = c;
            }
            catch (Exception ex)
            {
                Log.Warn("Tema: " + key + " " + ex.Message);
            }
        }

        private static void SetBrush(string key, string colorKey, double opacity)
        {
            try
            {
                // The cast throws if colorKey is missing or does not hold a Color, and the catch
                // then logs the error and keeps the old brush. Freezing makes the brush
                // unmodifiable, which lets WPF share it without tracking changes.
                var brush = new SolidColorBrush((Color)Application.Current.Resources[colorKey]) { Opacity = opacity };
                brush.Freeze();
                Application.Current.Resources[key] = brush;
            }
            catch (Exception ex)
            {
                Log.Warn("Tema: " + key + " " + ex.Message);
            }
        }

        public static Color Darken(Color c, float amount)
        {
            // Scales each channel toward zero by amount and truncates the result. An amount of 0
            // keeps the colour and 1 gives black. The result is always opaque, because FromRgb
            // ignores the source alpha.
            return Color.FromRgb(
                (byte)(c.R * (1 - amount)),
                (byte)(c.G * (1 - amount)),
                (byte)(c.B * (1 - amount)));
        }

        public static Color Lighten(Color c, float amount)
        {
            // Moves each channel toward 255 by amount times the remaining distance, then
            // truncates. An amount of 0 keeps the colour, 1 gives white, and the result is opaque.
            return Color.FromRgb(
                (byte)(c.R + (255 - c.R) * amount),
                (byte)(c.G + (255 - c.G) * amount),
                (byte)(c.B + (255 - c.B) * amount));
        }

        public static List<string> ThemeNames
        {
            // Each read returns a new list of the dictionary keys, so a caller can change it
            // without touching Palettes.
            get { return new List<string>(Palettes.Keys); }
        }
    }
}
