/*
 * Provides UI helpers callable from non-UI code: toasts, a confirm/alert dialog built in code,
 * theme brush lookup, hex color parsing and small formatting functions. Toasts go to the
 * ToastRequested subscriber or, without one, to the log. ConfirmAsync and Alert marshal ShowDialog
 * onto the application dispatcher when there is one, and ConfirmAsync completes its task with the
 * user's choice. Brush lookups fall back to fixed colors, so the helpers work even when a theme
 * resource is missing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Controls.Primitives;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using TextBox = System.Windows.Controls.TextBox;
using Application = System.Windows.Application;
using Stopwatch = System.Diagnostics.Stopwatch;
using Orientation = System.Windows.Controls.Orientation;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using Window = System.Windows.Window;

namespace DallaTo.Core
{
    /// <summary>Helpers de UI: notificaciones, diálogos, toasts, colores.</summary>
    public static class Ui
    {
        /// <summary>
        /// Receives the message and its kind ("info", "success", "error" or "warning"); when nobody
        /// subscribes, Toast logs instead.
        /// </summary>
        public static event Action<string, string> ToastRequested;
        public static event Action<string, string> ConfirmRequested;

        public static void Toast(string message, string kind = "info")
        {
            // Blank messages are dropped before either route.
            if (string.IsNullOrWhiteSpace(message)) return;
            var h = ToastRequested;
            if (h != null) { h(message, kind); return; }
            Log.Info("[" + kind + "] " + message);
        }

        public static void ToastSuccess(string message) { Toast(message, "success"); }
        public static void ToastError(string message) { Toast(message, "error"); }
        public static void ToastWarning(string message) { Toast(message, "warning"); }

        /// <summary>Confirmación Sí/No (renderizada en UI).</summary>
        public static Task<bool> ConfirmAsync(string title, string message, string okText = "Aceptar", string cancelText = "Cancelar", bool danger = false)
        {
            // The task is completed from inside the dispatched action, so callers can await it
            // from any thread. A dialog exception resolves to false instead of faulting the task.
            var tcs = new TaskCompletionSource<bool>();
            var dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
            Action show = () =>
            {
                try
                {
                    tcs.TrySetResult(ShowDialog(title, message, okText, cancelText, danger));
                }
                catch (Exception ex)
                {
                    Log.Warn("Dialogo: " + ex.Message);
                    tcs.TrySetResult(false);
                }
            };
            // BeginInvoke queues the dialog even when called on the UI thread, so the pending task
            // returns before the dialog opens. Without an Application the dialog runs
            // synchronously on the calling thread.
            if (dispatcher != null) dispatcher.BeginInvoke(show); else show();
            return tcs.Task;
        }

        /// <summary>
        /// Fire-and-forget: a null cancelText leaves only the OK button, and the dialog result is
        /// discarded.
        /// </summary>
        public static void Alert(string title, string message, string okText = "Entendido")
        {
            Action show = () => { ShowDialog(title, message, okText, null, false); };
            if (Application.Current != null) Application.Current.Dispatcher.BeginInvoke(show); else show();
        }

        /// <summary>
        /// Builds a borderless, transparent modal window in code and blocks in ShowDialog until it
        /// closes. The result stays false unless OK was clicked, so Escape, cancel or any other
        /// close returns false. WPF requires this to run on the UI thread, which is why the public
        /// callers marshal it.
        /// </summary>
        private static bool ShowDialog(string title, string message, string okText, string cancelText, bool danger)
        {
            var main = MainWindow.Current;
            var win = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = main != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                MaxWidth = 520,
                ShowInTaskbar = false,
                ResizeMode = ResizeMode.NoResize,
                Owner = main
            };
            bool result = false;
            var border = new Border
            {
                Background = ThemeBrush("BgElevatedBrush", Color.FromRgb(0x14, 0x16, 0x21)),
                BorderBrush = ThemeBrush("BorderStrongBrush", Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(26),
                Margin = new Thickness(24),
                Effect = new DropShadowEffect { BlurRadius = 32, ShadowDepth = 8, Opacity = 0.6, Color = Colors.Black }
            };
            var sp = new StackPanel { Width = 420 };
            sp.Children.Add(new TextBlock
            {
                Text = title, FontSize = 19, FontWeight = FontWeights.SemiBold,
                Foreground = ThemeBrush("TextBrush", Colors.White), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            });
            sp.Children.Add(new TextBlock
            {
                Text = message, FontSize = 13, Foreground = ThemeBrush("TextSecondaryBrush", Color.FromRgb(0xB4, 0xBC, 0xCC)),
                TextWrapping = TextWrapping.Wrap, LineHeight = 20, Margin = new Thickness(0, 0, 0, 22)
            });
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            // A null cancelText omits the cancel button. OK is added last, so it sits rightmost in
            // the right-aligned row.
            if (cancelText != null)
            {
                var bCancel = MakeDialogButton(cancelText, false, false);
                bCancel.Click += (s, e) => { result = false; win.Close(); };
                row.Children.Add(bCancel);
            }
            var bOk = MakeDialogButton(okText, true, danger);
            bOk.Click += (s, e) => { result = true; win.Close(); };
            row.Children.Add(bOk);
            sp.Children.Add(row);
            border.Child = sp;
            win.Content = border;
            win.KeyDown += (s, e) => { if (e.Key == Key.Escape) { result = false; win.Close(); } };
            win.ShowDialog();
            return result;
        }

        private static Button MakeDialogButton(string text, bool primary, bool danger)
        {
            var b = new Button
            {
                Content = text,
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(20, 10, 20, 10),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0)
            };
            // The accent falls back to a fixed color when the setting is empty or not valid hex;
            // danger takes precedence over primary for the background.
            var accent = ColorFromHex(AppState.Instance.Settings.Accent, Color.FromRgb(0x7C, 0x5C, 0xFF));
            var bg = new SolidColorBrush(danger ? Color.FromRgb(248, 113, 113)
                                    : primary ? accent
                                    : Color.FromRgb(0x1E, 0x21, 0x2E));
            b.Background = bg;
            b.Foreground = new SolidColorBrush(primary || danger ? Colors.White : Color.FromRgb(0xDC, 0xE2, 0xF0));
            b.Template = BuildRoundedButtonTemplate();
            return b;
        }

        /// <summary>
        /// Replaces the default button chrome with a rounded Border that template-binds Background
        /// and Padding, so the values set in MakeDialogButton show through.
        /// </summary>
        private static ControlTemplate BuildRoundedButtonTemplate()
        {
            var template = new ControlTemplate(typeof(Button));
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(content);
            template.VisualTree = border;
            return template;
        }

        /// <summary>
        /// A missing key, a non-Brush resource, no Application or a lookup exception all yield a
        /// new SolidColorBrush of the fallback color.
        /// </summary>
        public static Brush ThemeBrush(string key, Color fallback)
        {
            try
            {
                var found = Application.Current != null ? Application.Current.TryFindResource(key) as Brush : null;
                return found ?? new SolidColorBrush(fallback);
            }
            catch { return new SolidColorBrush(fallback); }
        }

        /// <summary>Convierte "#RRGGBB" o "#AARRGGBB" en un Color.</summary>
        public static Color ColorFromHex(string hex, Color fallback = default(Color))
        {
            try
            {
                if (string.IsNullOrWhiteSpace(hex)) return fallback;
                // Surrounding spaces and leading '#' are removed, then only lengths 6 and 8 parse.
                // "#FF8000" gives R=255, G=128, B=0, fully opaque; "80FF8000" puts alpha 128 in
                // front. Other lengths or non-hex digits return fallback.
                hex = hex.Trim().TrimStart('#');
                if (hex.Length == 6)
                {
                    byte r = Convert.ToByte(hex.Substring(0, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(2, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(4, 2), 16);
                    return Color.FromRgb(r, g, b);
                }
                if (hex.Length == 8)
                {
                    byte a = Convert.ToByte(hex.Substring(0, 2), 16);
                    byte r = Convert.ToByte(hex.Substring(2, 2), 16);
                    byte g = Convert.ToByte(hex.Substring(4, 2), 16);
                    byte b = Convert.ToByte(hex.Substring(6, 2), 16);
                    return Color.FromArgb(a, r, g, b);
                }
            }
            catch { }
            return fallback;
        }

        /// <summary>
        /// Alpha is dropped, so ToHex(ColorFromHex("80FF8000")) gives "#FF8000".
        /// </summary>
        public static string ToHex(Color c) { return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }

        /// <summary>Ejecuta una acción en el hilo de UI con seguridad.</summary>
        public static void RunOnUi(Action action)
        {
            // Runs inline when there is no Application or the caller is already on the UI thread.
            // Otherwise the action is queued and this returns at once, possibly before it has run.
            if (action == null) return;
            var app = Application.Current;
            if (app == null) { action(); return; }
            if (app.Dispatcher.CheckAccess()) action();
            else app.Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Completes only after the action has actually run on the UI thread, and carries its
        /// exception in the task.
        /// </summary>
        public static Task RunOnUiAsync(Action action)
        {
            var tcs = new TaskCompletionSource<bool>();
            RunOnUi(() => { try { action(); tcs.TrySetResult(true); } catch (Exception ex) { tcs.TrySetException(ex); } });
            return tcs.Task;
        }

        public static string FormatBytes(double bytes)
        {
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            // Divides by 1024 until below 1024 or TB is reached. 1536 gives "1.5 KB" and 157286400
            // gives "150 MB", since values of 100 or more drop the decimal.
            while (bytes >= 1024d && i < u.Length - 1) { bytes /= 1024d; i++; }
            return bytes.ToString(bytes >= 100 ? "0" : "0.0", CultureInfo.InvariantCulture) + " " + u[i];
        }

        public static string FormatGb(double gb) { return gb.ToString("0.0", CultureInfo.InvariantCulture) + " GB"; }

        public static string Truncate(string text, int max)
        {
            // Null, empty or short text is returned unchanged. Otherwise, for max of 1 or more,
            // the result with its ellipsis fits max: "Hello world" with max 6 gives "Hello…".
            if (string.IsNullOrEmpty(text) || text.Length <= max) return text;
            return text.Substring(0, Math.Max(0, max - 1)).TrimEnd() + "…";
        }

        public static void CopyText(string text)
        {
            try
            {
                // Null copies an empty string; a clipboard failure is only logged and shows no
                // toast.
                Clipboard.SetText(text ?? "");
                Toast("Copiado al portapapeles.", "success");
            }
            catch (Exception ex) { Log.Warn("Clipboard: " + ex.Message); }
        }

        public static void OpenFolder(string path)
        {
            try
            {
                // Existing directories open in Explorer with the path quoted so spaces survive;
                // anything else, including files, goes to PowerShellRunner.OpenPath.
                if (Directory.Exists(path)) Process.Start("explorer.exe", "\"" + path + "\"");
                else PowerShellRunner.OpenPath(path);
            }
            catch (Exception ex) { Log.Warn("Abrir carpeta: " + ex.Message); }
        }

        /// <summary>
        /// Same mapping as TweakEngine.RiskLabel: any unrecognised or null risk reads as the safe
        /// label.
        /// </summary>
        public static string RiskText(string risk)
        {
            switch (risk)
            {
                case "riesgoso": return "Riesgoso";
                case "moderado": return "Precaucion";
                default: return "Seguro";
            }
        }

        /// <summary>
        /// An unrecognised or null risk uses the success brush, matching RiskText's default.
        /// </summary>
        public static Brush RiskBrush(string risk)
        {
            switch (risk)
            {
                case "riesgoso": return ThemeBrush("DangerBrush", Color.FromRgb(248, 113, 113));
                case "moderado": return ThemeBrush("WarningBrush", Color.FromRgb(251, 191, 36));
                default: return ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153));
            }
        }

        /// <summary>
        /// Same keys with a Soft suffix; the fallbacks reuse the RiskBrush colors at alpha 0x1F.
        /// </summary>
        public static Brush RiskSoftBrush(string risk)
        {
            switch (risk)
            {
                case "riesgoso": return ThemeBrush("DangerSoftBrush", Color.FromArgb(0x1F, 248, 113, 113));
                case "moderado": return ThemeBrush("WarningSoftBrush", Color.FromArgb(0x1F, 251, 191, 36));
                default: return ThemeBrush("SuccessSoftBrush", Color.FromArgb(0x1F, 52, 211, 153));
            }
        }
    }
}
