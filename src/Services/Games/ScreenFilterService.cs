using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DallaTo.Core;

namespace DallaTo.Services.Games
{
    // Filtro de pantalla por HARDWARE: ajusta la rampa gamma del driver de video (igual que el brillo de
    // NVIDIA/AMD). NO inyecta nada en el juego: es un ajuste estandar de monitor.
    //
    // Tecnica: SetDeviceGammaRamp modifica la LUT del display entero (afecta a cada pixel de cualquier juego),
    // incluso en borderless y overlays, que es lo que buscamos.
    // Usamos una ventana-tinte transparente + click-through solo cuando el preset tambien es un tinte de color.
    public static class ScreenFilterService
    {
        // ---------------------------------------------------- Gamma Ramp (gdi32 via P/Invoke)

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        /// <summary>
        /// Every DC obtained from GetDC or CreateDC is released in CloseDisplayDcs after each
        /// operation, so no device handle outlives a single call.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        private static extern bool SetDeviceGammaRamp(IntPtr hdc, ushort[] lpRamp);

        [DllImport("gdi32.dll")]
        private static extern bool GetDeviceGammaRamp(IntPtr hdc, ushort[] lpRamp);

        // ---------------------------------------------------- Estado

        private static readonly List<FilterPreset> _presets = new List<FilterPreset>
        {
            new FilterPreset { Name = "Predeterminado", Description = "Sin cambios: restaura los colores originales del monitor.",
                Brightness = 0, Contrast = 1, Gamma = 1 },
            new FilterPreset { Name = "Brillo alto", Description = "Sube el brillo sin lavar los colores.",
                Brightness = 0.10, Contrast = 1.02, Gamma = 1.00 },
            new FilterPreset { Name = "Noche calido", Description = "Baja el azul para jugar de noche sin cansar la vista.",
                Brightness = -0.02, Contrast = 0.99, Gamma = 0.95, Tint = "#FFB46B", TintOpacity = 0.14 },
            new FilterPreset { Name = "FPS claro", Description = "Mas brillo y gamma para ver enemigos en sombras.",
                Brightness = 0.06, Contrast = 1.12, Gamma = 1.18 },
            new FilterPreset { Name = "FPS oscuro", Description = "Mas contraste y negro profundo para escenas oscuras.",
                Brightness = -0.05, Contrast = 1.18, Gamma = 0.88 },
            new FilterPreset { Name = "Contraste alto", Description = "Separa mejor los bordes y los enemigos a distancia.",
                Brightness = 0, Contrast = 1.34, Gamma = 1.04 },
            new FilterPreset { Name = "Cine", Description = "Tono frio suave con contraste equilibrado.",
                Brightness = -0.01, Contrast = 1.08, Gamma = 1.00, Tint = "#6B8BFF", TintOpacity = 0.07 },
            new FilterPreset { Name = "Rojo suave", Description = "Capa rojiza tenue para reducir la luz azul.",
                Brightness = 0.01, Contrast = 1.00, Gamma = 1.00, Tint = "#FF6B6B", TintOpacity = 0.10 },
            new FilterPreset { Name = "Menos contraste", Description = "Baja el contraste para escenas con mucho detalle.",
                Brightness = 0.02, Contrast = 0.90, Gamma = 1.00 },
        };
        /// <summary>
        /// Index into _presets. Zero means "Predeterminado", which restores the captured ramps
        /// instead of building a new one.
        /// </summary>
        private static int _index;
        private static bool _active;
        /// <summary>
        /// Makes Load run only once per process, so a later Apply never rereads the file and
        /// overwrites _index.
        /// </summary>
        private static bool _loaded;
        private static bool _restoreHooked;
        /// <summary>
        /// Set only by ApplyCustom and cleared by every Apply. While it is set, CurrentName reports
        /// its name instead of the preset at _index.
        /// </summary>
        private static FilterPreset _custom;

        // Rampas ORIGINALES por monitor, para que "Predeterminado" restaure todas.
        private class MonitorRamp { public string Device; public ushort[] Original; }
        /// <summary>
        /// Filled once by EnsureRampsCaptured and emptied by RestoreRamps, so the next filter after
        /// a restore captures the current ramps again.
        /// </summary>
        private static readonly List<MonitorRamp> _ramps = new List<MonitorRamp>();

        private const string ConfigFile = "filter.json";

        private class Persisted
        {
            public int Index { get; set; }
            public bool Active { get; set; }

            public Persisted()
            {
                // Without a saved file the starting preset is index 1, not "Predeterminado".
                // Toggle therefore turns on a real filter.
                Index = 1;
            }
        }

        // Ventana-tinte transparente (se crea perezosa, click-through).
        private static TintOverlayWindow _tint;
        private static GlobalHotkey _hotkey;
        private static System.Windows.Threading.DispatcherTimer _topmostTimer;

        // Notifica cuando cambia el estado, para refrescar la hero card al instante aunque se aplique con el atajo global.
        public static event Action Changed;
        public static IList<FilterPreset> Presets { get { return _presets; } }
        public static int ActiveIndex { get { return _index; } }
        public static bool IsFiltering { get { return _active; } }
        public static string HotkeyText() { return "Ctrl + Alt + F"; }

        public static string CurrentName
        {
            get
            {
                // A custom filter keeps _index unchanged, so it has to take priority here.
                // Otherwise the name of the last preset would be shown.
                if (_active && _custom != null) return _custom.Name;
                if (_index < 0 || _index >= _presets.Count) return "Predeterminado";
                return _presets[_index].Name;
            }
        }

        public static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            try
            {
                // The saved index is clamped to the current preset count. A file written when the
                // list was longer still loads, for example 12 becomes 8.
                var p = GamesStorage.Load<Persisted>(ConfigFile);
                // NO restauramos si estaba activo: la rampa gamma vive en el driver y se pierde al reiniciar.
                if (p != null) _index = Math.Max(0, Math.Min(_presets.Count - 1, p.Index));
            }
            catch { _index = 1; }
        }

        // --------------------------------------------------------- Aplicar

        public static void Next()
        {
            Load();
            // The modulo wraps the last preset back to 0. Cycling with the hotkey therefore passes
            // through "Predeterminado" and restores the monitor.
            Apply((_index + 1) % _presets.Count, true);
        }

        public static void Apply(int index, bool showToast)
        {
            Load();
            // Out-of-range indexes fall back to restoring rather than throwing.
            if (index < 0 || index >= _presets.Count) index = 0;
            try
            {
                bool wasActive = _active;
                int oldIdx = _index;
                _index = index;

                // Restoring needs no captured ramps. If none were captured, RestoreRamps returns
                // without touching the display.
                if (index == 0)
                {
                    RestoreRamps();
                    HideTint();
                    _active = false;
                    _custom = null;
                }
                else
                {
                    FilterPreset p = _presets[index];
                    _custom = null;
                    // Capturar TODAS las rampas antes de tocarlas; si no se pueden leer, abortar.
                    if (!EnsureRampsCaptured())
                    {
                        if (showToast) Ui.ToastError("Windows no permitio ajustar el gamma de la pantalla en este equipo.");
                        return;
                    }
                    BuildAndSetRamp(p);
                    ApplyTint(p);
                    _active = true;
                }

                EnsureHotkey();
                HookExit();
                Save();
                // The toast is skipped when the same active preset is applied again. The ramp is
                // still rewritten.
                if (showToast && (index != oldIdx || !wasActive))
                    Ui.Toast(index == 0 ? "Filtro de pantalla restaurado." : "Filtro de pantalla: " + _presets[index].Name + ". " + HotkeyText() + " para cambiar.",
                        index == 0 ? "info" : "success");
                RaiseChanged();
            }
            catch (Exception ex)
            {
                Log.Error("Filtro de pantalla", ex);
                if (showToast) Ui.ToastError("No se pudo aplicar el filtro: " + ex.Message);
            }
        }

        public static void Toggle()
        {
            Load();
            // While a filter is active, Toggle switches it off and keeps _index, so the next
            // Toggle applies the same preset again. When inactive, index 0 is promoted to 1 so
            // something visible is applied.
            if (_active) Reset(); else Apply(_index <= 0 ? 1 : _index, true);
        }

        // --- Personalizado: aplica un preset armado por el usuario.
        public static void ApplyCustom(FilterPreset preset, bool showToast)
        {
            Load();
            if (preset == null) return;
            try
            {
                // This fills in the caller's own object, since the preset is stored by reference
                // in _custom.
                if (preset.Name == null) preset.Name = "Personalizado";
                // Capturar TODAS las rampas antes de tocarlas; si no se pueden leer, abortar.
                if (!EnsureRampsCaptured())
                {
                    if (showToast) Ui.ToastError("Windows no permitio ajustar el gamma de la pantalla en este equipo.");
                    return;
                }
                BuildAndSetRamp(preset);
                ApplyTint(preset);
                _custom = preset;
                _active = true;
                EnsureHotkey();
                HookExit();
                Save();
                if (showToast) Ui.Toast("Filtro personalizado aplicado. " + HotkeyText() + " cambia de preset.", "success");
                RaiseChanged();
            }
            catch (Exception ex)
            {
                Log.Error("Filtro personalizado", ex);
                if (showToast) Ui.ToastError("No se pudo aplicar el filtro: " + ex.Message);
            }
        }

        /// <summary>
        /// Also runs from the exit hooks. It must not throw and does not save, so the persisted
        /// index survives the shutdown.
        /// </summary>
        public static void Reset()
        {
            try
            {
                // _custom is left as is, but CurrentName ignores it once _active is false.
                RestoreRamps();
                HideTint();
                _active = false;
                RaiseChanged();
            }
            catch { /* best-effort */ }
        }

        public static void Save()
        {
            // Active is written, but Load reads only Index, because a ramp does not survive a
            // reboot.
            try { GamesStorage.Save(ConfigFile, new Persisted { Index = _index, Active = _active }); }
            catch { /* ignorar */ }
        }

        // Abre un DC por cada monitor: GetDC(NULL) (primario) + "\\.\DISPLAY1..4".
        private static List<IntPtr> OpenDisplayDcs(out List<string> names)
        {
            var dcs = new List<IntPtr>();
            names = new List<string>();
            try
            {
                IntPtr screen = GetDC(IntPtr.Zero);
                if (screen != IntPtr.Zero)
                {
                    dcs.Add(screen);
                    names.Add("PRIMARY");
                }
                // Only DISPLAY1 to DISPLAY4 are tried. With the primary handle added, the list
                // holds at most five DCs, and the primary screen may appear twice.
                for (int i = 0; i < 4; i++)
                {
                    string alias = "\\\\.\\DISPLAY" + (i + 1);
                    IntPtr d = CreateDC(null, alias, null, IntPtr.Zero);
                    if (d != IntPtr.Zero) { dcs.Add(d); names.Add(alias); }
                }
            }
            catch { /* best-effort */ }
            return dcs;
        }

        private static void CloseDisplayDcs(List<IntPtr> dcs)
        {
            foreach (IntPtr d in dcs)
            {
                // The screen DC from GetDC is released; ReleaseDC returns 0 for DCs from CreateDC,
                // which are deleted instead.
                try { if (d != IntPtr.Zero && ReleaseDC(IntPtr.Zero, d) == 0) DeleteDC(d); } catch { }
            }
        }

        // Captura la rampa ORIGINAL de TODOS los monitores la primera vez. False si no se pudo leer en ninguno.
        private static bool EnsureRampsCaptured()
        {
            // Capture happens only the first time. Reapplying presets must not overwrite the true
            // originals with a filtered ramp.
            if (_ramps.Count > 0) return true;
            List<string> names;
            var dcs = OpenDisplayDcs(out names);
            try
            {
                for (int i = 0; i < dcs.Count; i++)
                {
                    // 768 = 3 channels × 256 entries, laid out as red, green, blue, the size
                    // SetDeviceGammaRamp expects.
                    var ramp = new ushort[768];
                    if (GetDeviceGammaRamp(dcs[i], ramp))
                        _ramps.Add(new MonitorRamp { Device = names[i], Original = ramp });
                }
                // Returns false only when no device could be read. Partial success counts as
                // captured.
                return _ramps.Count > 0;
            }
            finally { CloseDisplayDcs(dcs); }
        }

        private static void BuildAndSetRamp(FilterPreset preset)
        {
            List<string> names;
            var dcs = OpenDisplayDcs(out names);
            try
            {
                for (int i = 0; i < dcs.Count; i++)
                {
                    // The ramp is rebuilt for each device, but it is the same for all of them
                    // because it depends only on the preset.
                    ushort[] ramp = BuildRamp(preset);
                    // A refused write is only logged, and the filter stays marked active for the
                    // devices that did accept it.
                    if (!SetDeviceGammaRamp(dcs[i], ramp))
                        Log.Warn("Filtro: no se pudo escribir el gamma en " + names[i] + ".");
                }
            }
            finally { CloseDisplayDcs(dcs); }
        }

        private static void RestoreRamps()
        {
            if (_ramps.Count == 0) return;
            List<string> names;
            var dcs = OpenDisplayDcs(out names);
            try
            {
                // Saved ramps are matched to reopened DCs by device name. A device without a saved
                // ramp is left as it is.
                for (int i = 0; i < dcs.Count; i++)
                {
                    MonitorRamp saved = _ramps.Find(r => r.Device == names[i]);
                    if (saved == null) continue;
                    try { SetDeviceGammaRamp(dcs[i], saved.Original); } catch { /* best-effort */ }
                }
            }
            finally { CloseDisplayDcs(dcs); }
            // Cleared even when some writes failed, so the next Apply takes a fresh capture.
            _ramps.Clear();
        }

        // Rampa gamma (256 entradas por canal): tone = ((v-.5)*c+.5+b)^(1/g) por canal,
        // escalada al final por el color del tinte.
        private static ushort[] BuildRamp(FilterPreset preset)
        {
            // Example for "Contraste alto" (b=0, c=1.34, g=1.04) at i=255:
            // t=(1−0.5)×1.34+0.5=1.17, clamped to 1, so v=1. At i=0, t=−0.17, clamped to 0.
            var ramp = new ushort[768];
            double b = preset.Brightness;
            double c = preset.Contrast;
            // A floor of 0.2 avoids dividing by zero or a negative gamma. It caps the exponent 1/g
            // at 5.
            double g = Math.Max(0.2, preset.Gamma);

            // Escala por canal segun el color del tinte.
            double rs = 1.0, gs = 1.0, bs = 1.0;
            // The tint is applied both as this ramp scale and as the overlay window.
            if (!string.IsNullOrEmpty(preset.Tint) && preset.TintOpacity > 0)
            {
                Color tc = Ui.ColorFromHex(preset.Tint, Colors.White);
                // Example for #FFB46B at 0.14: rs=1, gs=1+(180/255−1)×0.14≈0.959,
                // bs=1+(107/255−1)×0.14≈0.919. Opacity is capped at 0.5, so a channel never falls
                // below half.
                double o = Math.Min(0.5, preset.TintOpacity);
                rs = 1.0 + (tc.R / 255.0 - 1.0) * o;
                gs = 1.0 + (tc.G / 255.0 - 1.0) * o;
                bs = 1.0 + (tc.B / 255.0 - 1.0) * o;
            }

            for (int i = 0; i < 256; i++)
            {
                double v0 = i / 255.0;
                double t = (v0 - 0.5) * c + 0.5 + b;
                if (t < 0) t = 0;
                if (t > 1) t = 1;
                // g>1 lifts the midtones and g<1 darkens them. For example, t=0.5 with g=1.18
                // gives about 0.556.
                double v = Math.Pow(t, 1.0 / g);   // ^(1/gamma)
                ramp[i]       = ToRamp(v * rs);
                ramp[256 + i] = ToRamp(v * gs);
                ramp[512 + i] = ToRamp(v * bs);
            }
            return ramp;
        }

        private static ushort ToRamp(double value)
        {
            if (value < 0) value = 0;
            if (value > 1) value = 1;
            // Maps 0..1 onto the full 16-bit range. For example, 0.5 gives 32767.5, which
            // Math.Round rounds to 32768.
            return (ushort)Math.Round(value * 65535.0);
        }

        // Capa-tinte: ventana transparente, topmost, sin foco y click-through.
        private static void ApplyTint(FilterPreset preset)
        {
            // An opacity of 0.001 or less counts as no tint, so the overlay is hidden rather than
            // drawn almost invisible.
            if (string.IsNullOrEmpty(preset.Tint) || preset.TintOpacity <= 0.001)
            {
                HideTint();
                return;
            }
            try
            {
                // The window is created once and reused. HideTint only hides it, so later tints
                // reuse the same window.
                if (_tint == null)
                {
                    _tint = new TintOverlayWindow();
                    _tint.Show();
                    // Reasegurar el topmost periodicamente.
                    _topmostTimer = OverlayWindowHelper.StartTopmostTimer(_tint);
                }
                // Orange is the fallback when the hex cannot be read, whereas BuildRamp falls back
                // to White, which means no channel scaling.
                _tint.SetTint(Ui.ColorFromHex(preset.Tint, Colors.Orange), preset.TintOpacity);
                // Needed after HideTint, which hides the window but keeps _tint and drops the
                // topmost timer, so the timer is started again here.
                if (!_tint.IsVisible) _tint.Show();
                if (_topmostTimer == null) _topmostTimer = OverlayWindowHelper.StartTopmostTimer(_tint);
            }
            catch (Exception ex)
            {
                Log.Warn("Filtro: capa de color: " + ex.Message);
            }
        }

        private static void HideTint()
        {
            try
            {
                // The timer is stopped and dropped here. ApplyTint starts a new one when it shows
                // the window again.
                if (_topmostTimer != null) { _topmostTimer.Stop(); _topmostTimer = null; }
                if (_tint != null) _tint.Hide();
            }
            catch { /* ignorar */ }
        }

        // Atajo global Ctrl+Alt+F.
        private static void EnsureHotkey()
        {
            // Registered at most once. If the main window does not exist yet, _hotkey stays null
            // and a later Apply retries.
            if (_hotkey != null) return;
            try
            {
                Window wnd = MainWindow.Current;
                // No window means no hotkey for now. This is not an error.
                if (wnd == null) return;
                _hotkey = GlobalHotkey.Attach(wnd, ModifierKeys.Control | ModifierKeys.Alt, Key.F,
                    delegate { Next(); }, "Ctrl + Alt + F (filtro de pantalla)");
            }
            catch (Exception ex)
            {
                Log.Warn("Filtro: atajo: " + ex.Message);
            }
        }

        private static void HookExit()
        {
            // The flag is set before subscribing, so a failure here is never retried and handlers
            // are never added twice.
            if (_restoreHooked) return;
            _restoreHooked = true;
            try
            {
                Application app = Application.Current;
                // Two hooks are added because Application.Exit may not fire on every shutdown.
                // Reset can therefore run twice, and the second call finds no ramps.
                if (app != null) app.Exit += delegate { Reset(); };
                AppDomain.CurrentDomain.ProcessExit += delegate { try { Reset(); } catch { } };
            }
            catch { /* best-effort */ }
        }

        private static void RaiseChanged()
        {
            Action a = Changed;
            // Subscriber exceptions are swallowed so a failing UI refresh cannot undo or report
            // failure for a filter that was already applied.
            if (a != null) { try { a(); } catch { /* best-effort */ } }
        }
    }

    // Un ajuste de pantalla: brillo (-1..1, 0 sin cambio), contraste y gamma (1 sin cambio) y un tinte opcional.
    public class FilterPreset
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public double Gamma { get; set; }
        public double Brightness { get; set; }
        public double Contrast { get; set; }
        public string Tint { get; set; }
        public double TintOpacity { get; set; }
    }

    // Ventana de overlay para el tinte del filtro de pantalla: transparente, topmost, click-through.
    public class TintOverlayWindow : Window
    {
        private readonly Border _border;

        public TintOverlayWindow()
        {
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Focusable = false;
            // IsHitTestVisible only stops WPF hit testing. The window style set by
            // MakeClickThrough is what lets mouse input reach the game.
            IsHitTestVisible = false;
            Title = "Obroren Filtro";

            _border = new Border { Background = Brushes.Transparent };
            Content = _border;

            // Any move snaps the window back to cover the whole virtual screen.
            LocationChanged += delegate { Reposition(); };
            SourceInitialized += delegate { OverlayWindowHelper.MakeClickThrough(this); Reposition(); };
            Reposition();
        }

        // Cubre todos los monitores (virtual screen).
        private void Reposition()
        {
            try
            {
                Left = SystemParameters.VirtualScreenLeft;
                Top = SystemParameters.VirtualScreenTop;
                Width = SystemParameters.VirtualScreenWidth;
                Height = SystemParameters.VirtualScreenHeight;
            }
            catch { /* best-effort */ }
        }

        // Color con opacidad (0..1) como alpha del brush.
        public void SetTint(Color color, double opacity)
        {
            // Opacity is clamped to 0..1 by way of the byte range. For example, 0.14 gives alpha
            // 35 (35.7 truncated).
            byte a = (byte)Math.Max(0, Math.Min(255, opacity * 255));
            _border.Background = new SolidColorBrush(Color.FromArgb(a, color.R, color.G, color.B));
        }
    }
}
