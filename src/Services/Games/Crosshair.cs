/*
 * Draws a configurable crosshair in a small transparent, topmost overlay window centred on the
 * primary screen. CrosshairConfig holds the settings, and CrosshairOverlay loads and saves them as
 * JSON, owns the single overlay window and drives showing, hiding and toggling. The window sizes
 * itself from CrosshairView.Reach and hosts a CrosshairView, which moves the origin to its centre
 * and scales before calling CrosshairRenderer.Draw, so every shape is drawn around (0,0). The
 * window attaches a Ctrl+Alt+C hotkey that calls Toggle, and each Apply saves the config and
 * raises Changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using DallaTo.Core;

namespace DallaTo.Services.Games
{
    // Los 24 disenos de mira, en el orden de GamesData.CrosshairPresets.
    public enum CrosshairShape
    {
        Dot, Cross, CrossThick, CrossThin, CrossLong, CrossClassic, TShape, TInverted, Chevron, Circle, CircleDot, DoubleRing,
        Diamond, XShape, XThick, Square, Corners, Triangle, Arrow, CrossDot, RingCross, HLines, VLines, Sniper
    }

    /// <summary>
    /// Serialisable crosshair settings. Shape is kept as text and read through ShapeEnum, so a
    /// blank or unrecognised name draws as Cross. Lengths are in device-independent units before
    /// ViewScale is applied.
    /// </summary>
    public class CrosshairConfig
    {
        public string PresetKey { get; set; } = "cruz";
        public string Shape { get; set; } = "Cross";
        public string Color { get; set; } = "#22D3EE";
        public double Size { get; set; } = 10.0;
        public double Thickness { get; set; } = 2.0;
        public double Gap { get; set; } = 3.0;
        public double Opacity { get; set; } = 0.95;
        public bool Dot { get; set; }
        public bool Outline { get; set; } = true;
        public int OffsetX { get; set; }
        public int OffsetY { get; set; }
        /// <summary>
        /// Written by CrosshairOverlay.Save from the window's real visibility.
        /// </summary>
        public bool Visible { get; set; }

        /// <summary>
        /// Kept out of JavaScriptSerializer output so only the Shape string is stored.
        /// </summary>
        [System.Web.Script.Serialization.ScriptIgnore]
        public CrosshairShape ShapeEnum
        {
            // Parsing ignores case, so "circledot" gives CircleDot.
            get { CrosshairShape s; return Enum.TryParse(Shape, true, out s) ? s : CrosshairShape.Cross; }
        }

        /// <summary>
        /// Every property is a value type or an immutable string, so the copy shares nothing
        /// mutable with the original.
        /// </summary>
        public CrosshairConfig Clone()
        {
            return new CrosshairConfig
            {
                PresetKey = PresetKey,
                Shape = Shape,
                Color = Color,
                Size = Size,
                Thickness = Thickness,
                Gap = Gap,
                Dot = Dot,
                Opacity = Opacity,
                Outline = Outline,
                OffsetX = OffsetX,
                OffsetY = OffsetY,
                Visible = Visible
            };
        }

        /// <summary>
        /// Takes only the geometry from the preset. Colour, opacity, outline, offsets and
        /// visibility keep the CrosshairConfig defaults, and a null preset returns all defaults.
        /// </summary>
        public static CrosshairConfig FromPreset(CrosshairPreset preset)
        {
            var c = new CrosshairConfig();
            if (preset == null) return c;
            c.PresetKey = preset.Key;
            c.Shape = preset.Shape.ToString();
            c.Size = preset.Size;
            c.Thickness = preset.Thickness;
            c.Gap = preset.Gap;
            c.Dot = preset.Dot;
            return c;
        }
    }

    public class CrosshairView : FrameworkElement
    {
        /// <summary>
        /// A null value is replaced by defaults, and each assignment forces a redraw.
        /// </summary>
        public CrosshairConfig Config
        {
            get { return _config; }
            set
            {
                _config = value ?? new CrosshairConfig();
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Multiplier applied around the centre in OnRender. Zero or a negative value is drawn as
        /// 1.
        /// </summary>
        public double ViewScale { get; set; }

        private CrosshairConfig _config = new CrosshairConfig();

        public CrosshairView()
        {
            ViewScale = 1.0;
            // The view never takes mouse input, so clicks pass through it.
            IsHitTestVisible = false;
            SnapsToDevicePixels = false;
        }

        /// <summary>
        /// Half-width the mark needs from the centre, used to size the overlay window. With size
        /// 10, gap 3 and thickness 2 it is 3+10+2+4 = 19. Long and sniper arms count 1.6 times the
        /// size, and diagonal shapes get 6 extra instead of 4.
        /// </summary>
        public static double Reach(CrosshairConfig config)
        {
            // A null config falls back to a fixed half-width of 24.
            if (config == null) return 24.0;
            CrosshairShape shape = config.ShapeEnum;
            // These are the same minimums Draw applies, so Reach measures the clamped values that
            // are actually drawn.
            double size = Math.Max(2.0, config.Size);
            double gap = Math.Max(0.0, config.Gap);
            double thickness = Math.Max(1.0, config.Thickness);
            double reach = gap + size + thickness + 4.0;
            if (shape == CrosshairShape.CrossLong || shape == CrosshairShape.Sniper)
            {
                reach = gap + size * 1.6 + thickness + 4.0;
            }
            if (shape == CrosshairShape.Diamond || shape == CrosshairShape.XShape || shape == CrosshairShape.XThick)
            {
                reach = gap + size + thickness + 6.0;
            }
            return reach;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            try
            {
                double scale = ViewScale > 0 ? ViewScale : 1.0;
                Rect size = new Rect(RenderSize);
                double centerX = size.Width / 2.0;
                double centerY = size.Height / 2.0;
                if (double.IsNaN(centerX) || double.IsNaN(centerY)) return;

                // The translate is pushed first and the scale second, so points are scaled and
                // then moved to the centre. In a 100×100 view at scale 2, the point (10,0) lands
                // at (70,50). Each push is matched by a Pop.
                dc.PushTransform(new TranslateTransform(centerX, centerY));
                dc.PushTransform(new ScaleTransform(scale, scale));
                CrosshairRenderer.Draw(dc, _config);
                dc.Pop();
                dc.Pop();
            }
            catch (Exception ex)
            {
                // A drawing failure is logged and not rethrown, leaving that frame blank.
                Log.Warn("Mira: dibujo: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// Draws each shape around the origin. When the outline is on, every stroke is drawn twice:
    /// first in a wider dark pen, then in the colour pen on top.
    /// </summary>
    public static class CrosshairRenderer
    {
        public static void Draw(DrawingContext dc, CrosshairConfig config)
        {
            if (dc == null || config == null) return;
            // An unreadable colour falls back to the same value as the CrosshairConfig default.
            Color color = Ui.ColorFromHex(config.Color, Color.FromRgb(0x22, 0xD3, 0xEE));
            // Opacity is clamped to 0–1 and the cast truncates. 0.95 gives 242.25, so alpha is
            // 242, and the outline alpha is 242×0.9 = 217.8, truncated to 217.
            byte alpha = (byte)Math.Max(0, Math.Min(255, config.Opacity * 255.0));
            SolidColorBrush brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
            SolidColorBrush outline = new SolidColorBrush(Color.FromArgb((byte)(alpha * 0.9), 0, 0, 0));
            // Frozen brushes cannot change, so the pens built from them stay fixed for this draw.
            brush.Freeze();
            outline.Freeze();

            double thickness = Math.Max(1.0, config.Thickness);
            double size = Math.Max(2.0, config.Size);
            double gap = Math.Max(0.0, config.Gap);
            CrosshairShape shape = config.ShapeEnum;
            // With thickness 2, CrossThick draws 3.6, CrossThin draws 1 (never below 0.8) and
            // XThick draws 3.2.
            if (shape == CrosshairShape.CrossThick) thickness *= 1.8;
            else if (shape == CrosshairShape.CrossThin) thickness = Math.Max(0.8, thickness * 0.5);
            else if (shape == CrosshairShape.XThick) thickness *= 1.6;

            Pen colorPen = new Pen(brush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
            // The outline pen is 2.4 wider, leaving a dark rim of about 1.2 on each side of the
            // colour stroke.
            Pen outlinePen = new Pen(outline, thickness + 2.4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };

            // Runs one drawing action with the outline pen first, when enabled, and then the
            // colour pen, so the colour sits on top.
            Action<Action<Pen>> drawStyled = delegate(Action<Pen> action)
            {
                if (config.Outline) action(outlinePen);
                action(colorPen);
            };

            switch (shape)
            {
                case CrosshairShape.Dot:
                    DrawDot(dc, size, brush, config.Outline, outline);
                    break;
                case CrosshairShape.Cross:
                case CrosshairShape.CrossThick:
                case CrosshairShape.CrossThin:
                case CrosshairShape.CrossLong:
                case CrosshairShape.CrossDot:
                case CrosshairShape.HLines:
                case CrosshairShape.VLines:
                case CrosshairShape.Sniper:
                {
                    // CrossLong and Sniper arms are 1.6 times the size, so size 10 gives 16.
                    double len = shape == CrosshairShape.CrossLong || shape == CrosshairShape.Sniper ? size * 1.6 : size;
                    // HLines drops the vertical arms and VLines drops the horizontal ones. Every
                    // other shape in this group draws both.
                    bool horizontal = shape != CrosshairShape.VLines;
                    bool vertical = shape != CrosshairShape.HLines;
                    drawStyled(delegate(Pen pen)
                    {
                        if (horizontal)
                        {
                            // Each arm runs from gap to gap+len out from the centre, leaving an
                            // empty square 2×gap wide in the middle. With gap 3 and size 10 an arm
                            // spans 3 to 13.
                            dc.DrawLine(pen, new Point(-gap - len, 0), new Point(-gap, 0));
                            dc.DrawLine(pen, new Point(gap, 0), new Point(gap + len, 0));
                        }
                        if (vertical)
                        {
                            dc.DrawLine(pen, new Point(0, -gap - len), new Point(0, -gap));
                            dc.DrawLine(pen, new Point(0, gap), new Point(0, gap + len));
                        }
                    });
                    if (shape == CrosshairShape.CrossDot)
                    {
                        // The CrossDot centre dot follows the line thickness, so thickness 2 gives
                        // radius 2.8.
                        DrawDot(dc, Math.Max(2.0, thickness * 1.4), brush, config.Outline, outline);
                    }
                    break;
                }
                case CrosshairShape.CrossClassic:
                    drawStyled(delegate(Pen pen)
                    {
                        dc.DrawLine(pen, new Point(-(gap + size), 0), new Point(-gap, 0));
                        dc.DrawLine(pen, new Point(gap, 0), new Point(gap + size, 0));
                        dc.DrawLine(pen, new Point(0, -(gap + size)), new Point(0, -gap));
                        dc.DrawLine(pen, new Point(0, gap), new Point(0, gap + size));
                    });
                    // CrossClassic always draws its own centre dot, which is why the Dot option
                    // below skips it.
                    DrawDot(dc, Math.Max(1.8, thickness), brush, config.Outline, outline);
                    break;
                case CrosshairShape.RingCross:
                    // The ring radius equals the outer end of the arms, so the arms just touch it.
                    DrawRing(dc, gap + size, colorPen, outlinePen, config.Outline);
                    drawStyled(delegate(Pen pen)
                    {
                        dc.DrawLine(pen, new Point(-(gap + size), 0), new Point(-gap, 0));
                        dc.DrawLine(pen, new Point(gap, 0), new Point(gap + size, 0));
                        dc.DrawLine(pen, new Point(0, -(gap + size)), new Point(0, -gap));
                        dc.DrawLine(pen, new Point(0, gap), new Point(0, gap + size));
                    });
                    break;
                case CrosshairShape.TShape:
                    drawStyled(delegate(Pen pen)
                    {
                        dc.DrawLine(pen, new Point(-(gap + size), 0), new Point(-gap, 0));
                        dc.DrawLine(pen, new Point(gap, 0), new Point(gap + size, 0));
                        // Only the downward arm is drawn, since positive y points down.
                        dc.DrawLine(pen, new Point(0, gap), new Point(0, gap + size));
                    });
                    break;
                case CrosshairShape.TInverted:
                    drawStyled(delegate(Pen pen)
                    {
                        dc.DrawLine(pen, new Point(-(gap + size), 0), new Point(-gap, 0));
                        dc.DrawLine(pen, new Point(gap, 0), new Point(gap + size, 0));
                        // Only the upward arm is drawn.
                        dc.DrawLine(pen, new Point(0, -gap), new Point(0, -(gap + size)));
                    });
                    break;
                case CrosshairShape.Chevron:
                    drawStyled(delegate(Pen pen)
                    {
                        // Two strokes meet at (0,-gap) just above the centre and open upward. With
                        // gap 3 and size 10 their outer ends sit at (±9, -8.5).
                        dc.DrawLine(pen, new Point(-size * 0.9, -(gap + size * 0.55)), new Point(0, -gap));
                        dc.DrawLine(pen, new Point(0, -gap), new Point(size * 0.9, -(gap + size * 0.55)));
                    });
                    break;
                case CrosshairShape.Circle:
                    DrawRing(dc, gap + size, colorPen, outlinePen, config.Outline);
                    break;
                case CrosshairShape.CircleDot:
                    DrawRing(dc, gap + size, colorPen, outlinePen, config.Outline);
                    DrawDot(dc, Math.Max(1.8, thickness), brush, config.Outline, outline);
                    break;
                case CrosshairShape.DoubleRing:
                    DrawRing(dc, gap + size, colorPen, outlinePen, config.Outline);
                    // The inner ring is 0.6 of the outer one, so defaults give radii 13 and 7.8.
                    DrawRing(dc, (gap + size) * 0.6, colorPen, outlinePen, config.Outline);
                    break;
                case CrosshairShape.Diamond:
                    // The four vertices sit on the axes at distance gap+size.
                    double r = gap + size;
                    drawStyled(delegate(Pen pen)
                    {
                        dc.DrawLine(pen, new Point(0, -r), new Point(r, 0));
                        dc.DrawLine(pen, new Point(r, 0), new Point(0, r));
                        dc.DrawLine(pen, new Point(0, r), new Point(-r, 0));
                        dc.DrawLine(pen, new Point(-r, 0), new Point(0, -r));
                    });
                    break;
                case CrosshairShape.XShape:
                case CrosshairShape.XThick:
                    double d = gap + size;
                    // Diagonal arms run from half the gap out to 0.7×(gap+size) on each axis. For
                    // 13 that is (9.1, 9.1), about 12.9 from the centre along the diagonal.
                    double off = d * 0.7;
                    Action<Pen> xAct = delegate(Pen pen)
                    {
                        dc.DrawLine(pen, new Point(-off, -off), new Point(-gap * 0.5, -gap * 0.5));
                        dc.DrawLine(pen, new Point(gap * 0.5, gap * 0.5), new Point(off, off));
                        dc.DrawLine(pen, new Point(off, -off), new Point(gap * 0.5, -gap * 0.5));
                        dc.DrawLine(pen, new Point(-gap * 0.5, gap * 0.5), new Point(-off, off));
                    };
                    // This does what drawStyled does, written out inline.
                    if (config.Outline) xAct(outlinePen);
                    xAct(colorPen);
                    break;
                case CrosshairShape.Square:
                    double sq = gap + size;
                    drawStyled(delegate(Pen pen)
                    {
                        // An outlined square of side 2×(gap+size), which is 26 for the defaults.
                        dc.DrawRectangle(null, pen, new Rect(-sq, -sq, sq * 2, sq * 2));
                    });
                    break;
                case CrosshairShape.Corners:
                    double co = gap + size;
                    // Each corner bracket has two legs 0.8×size long. With defaults, corners sit
                    // at ±13 and the legs reach back to ±5.
                    double cLen = size * 0.8;
                    drawStyled(delegate(Pen pen)
                    {
                        // The sign pairs visit all four corners.
                        foreach (int sx in new int[] { -1, 1 })
                        {
                            foreach (int sy in new int[] { -1, 1 })
                            {
                                dc.DrawLine(pen, new Point(sx * co, sy * co), new Point(sx * (co - cLen), sy * co));
                                dc.DrawLine(pen, new Point(sx * co, sy * co), new Point(sx * co, sy * (co - cLen)));
                            }
                        }
                    });
                    break;
                case CrosshairShape.Triangle:
                    double tr = gap + size;
                    drawStyled(delegate(Pen pen)
                    {
                        // The vertices lie near a circle of radius tr (0.86 ≈ sin 60°), with the
                        // apex on top and the base at tr/2 below the centre.
                        dc.DrawLine(pen, new Point(0, -tr), new Point(tr * 0.86, tr * 0.5));
                        dc.DrawLine(pen, new Point(tr * 0.86, tr * 0.5), new Point(-tr * 0.86, tr * 0.5));
                        dc.DrawLine(pen, new Point(-tr * 0.86, tr * 0.5), new Point(0, -tr));
                    });
                    break;
                case CrosshairShape.Arrow:
                    double ar = gap + size;
                    drawStyled(delegate(Pen pen)
                    {
                        // The head sits at (0,-ar) with two barbs 0.55×size long, and the shaft
                        // runs down to 0.55×ar below the centre.
                        dc.DrawLine(pen, new Point(0, -ar), new Point(-size * 0.55, -ar + size * 0.55));
                        dc.DrawLine(pen, new Point(0, -ar), new Point(size * 0.55, -ar + size * 0.55));
                        dc.DrawLine(pen, new Point(0, -ar), new Point(0, ar * 0.55));
                    });
                    break;
            }

            // The optional centre dot is skipped for Dot itself and for shapes that already draw
            // their own dot.
            if (config.Dot && shape != CrosshairShape.Dot && shape != CrosshairShape.CrossDot && shape != CrosshairShape.CircleDot && shape != CrosshairShape.CrossClassic)
            {
                DrawDot(dc, Math.Max(1.6, thickness), brush, config.Outline, outline);
            }
        }

        private static void DrawDot(DrawingContext dc, double radius, Brush fill, bool outline, Brush outlineFill)
        {
            if (outline)
            {
                // A dark disc 1.1 larger is drawn behind the fill, giving a 1.1 rim.
                dc.DrawEllipse(outlineFill, null, new Point(0, 0), radius + 1.1, radius + 1.1);
            }
            dc.DrawEllipse(fill, null, new Point(0, 0), radius, radius);
        }

        private static void DrawRing(DrawingContext dc, double radius, Pen colorPen, Pen outlinePen, bool outline)
        {
            // A radius of zero or less draws nothing.
            if (radius <= 0) return;
            if (outline)
            {
                dc.DrawEllipse(null, outlinePen, new Point(0, 0), radius, radius);
            }
            dc.DrawEllipse(null, colorPen, new Point(0, 0), radius, radius);
        }
    }

    /// <summary>
    /// Borderless, transparent, topmost window that hosts one CrosshairView and is never activated.
    /// Its size and position come from ApplyConfig.
    /// </summary>
    public class CrosshairOverlayWindow : Window
    {
        private readonly CrosshairView _view;
        private CrosshairConfig _config;
        private GlobalHotkey _hotkey;
        private DispatcherTimer _topmost;

        public CrosshairOverlayWindow(CrosshairConfig config)
        {
            _config = config ?? new CrosshairConfig();
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            // Showing the window does not take focus from the application in front.
            ShowActivated = false;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Focusable = false;
            IsHitTestVisible = false;
            SnapsToDevicePixels = false;
            Title = "Obroren Mira";

            _view = new CrosshairView
            {
                Config = _config,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            Content = _view;

            // Size and position are set here, before the window is first shown.
            ApplyConfig(_config);

            Loaded += OnLoaded;
            Closed += OnClosed;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                OverlayWindowHelper.MakeClickThrough(this);
                OverlayWindowHelper.KeepTopmost(this);
                // The null checks stop a second Loaded event from starting another timer or
                // attaching another hotkey.
                if (_topmost == null)
                {
                    _topmost = OverlayWindowHelper.StartTopmostTimer(this);
                }
                if (_hotkey == null)
                {
                    // The hotkey goes through CrosshairOverlay.Toggle, which only hides this
                    // window, so the hotkey stays attached while the crosshair is hidden.
                    _hotkey = GlobalHotkey.Attach(this, ModifierKeys.Control | ModifierKeys.Alt, Key.C, delegate { CrosshairOverlay.Toggle(true); }, "Ctrl + Alt + C (mira)");
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Mira overlay: " + ex.Message);
            }
        }

        /// <summary>
        /// Stops the topmost timer and disposes the hotkey when the window closes. Errors during
        /// teardown are ignored.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            try
            {
                if (_topmost != null)
                {
                    _topmost.Stop();
                    _topmost = null;
                }
                if (_hotkey != null)
                {
                    _hotkey.Dispose();
                    _hotkey = null;
                }
            }
            catch { }
        }

        public void ApplyConfig(CrosshairConfig config)
        {
            _config = config ?? new CrosshairConfig();
            _view.Config = _config;
            // The diameter is 6 more than Reach, doubled, at least 96 and rounded up. Defaults
            // give 19+6 = 25, so 50, raised to 96. Size 40 gives 49+6 = 55, so 110.
            double reach = CrosshairView.Reach(_config) + 6.0;
            double diameter = Math.Ceiling(Math.Max(96.0, reach * 2.0));
            Width = diameter;
            Height = diameter;
            double screenW = SystemParameters.PrimaryScreenWidth;
            double screenH = SystemParameters.PrimaryScreenHeight;
            // Centres the window on the primary screen and then shifts it by the offsets. A
            // 1920-wide screen with a 96 window gives Left 912+OffsetX.
            Left = Math.Round((screenW - diameter) / 2.0 + _config.OffsetX);
            Top = Math.Round((screenH - diameter) / 2.0 + _config.OffsetY);
            _view.InvalidateVisual();
        }

        public bool HotkeyRegistered
        {
            get { return _hotkey != null && _hotkey.Registered; }
        }
    }

    /// <summary>
    /// Static owner of the saved config and of at most one overlay window, which it reuses across
    /// show and hide.
    /// </summary>
    public static class CrosshairOverlay
    {
        private const string ConfigFile = "crosshair.json";
        private static CrosshairConfig _config;
        private static CrosshairOverlayWindow _window;
        private static bool _loaded;

        public static event Action Changed;

        public static CrosshairConfig Config
        {
            get { Load(); return _config; }
        }

        public static bool IsVisible
        {
            get { return _window != null && _window.IsVisible; }
        }

        public static void Load()
        {
            if (_loaded) return;
            // The flag is set before reading, so a failed load is not retried and defaults are
            // used instead.
            _loaded = true;
            try
            {
                _config = GamesStorage.Load<CrosshairConfig>(ConfigFile);
                if (_config == null) _config = new CrosshairConfig();
                // A blank shape name is reset to Cross.
                if (string.IsNullOrWhiteSpace(_config.Shape)) _config.Shape = "Cross";
            }
            catch (Exception ex)
            {
                Log.Warn("Mira: cargando config: " + ex.Message);
                _config = new CrosshairConfig();
            }
        }

        public static void Save()
        {
            Load();
            _config.Visible = IsVisible;
            GamesStorage.Save(ConfigFile, _config);
        }

        public static void Apply(CrosshairConfig config, bool show)
        {
            try
            {
                // Uses the given config, otherwise the current one, otherwise defaults. Marking it
                // loaded stops a later Load from overwriting it with the file.
                _config = config ?? _config ?? new CrosshairConfig();
                _loaded = true;
                if (show)
                {
                    // The first show creates the window. Later shows push the new config into the
                    // same window.
                    if (_window == null)
                    {
                        _window = new CrosshairOverlayWindow(_config);
                        _window.Show();
                    }
                    else
                    {
                        _window.ApplyConfig(_config);
                        if (!_window.IsVisible) _window.Show();
                    }
                    OverlayWindowHelper.KeepTopmost(_window);
                }
                else
                {
                    // Hiding keeps the window so it can be shown again.
                    if (_window != null) _window.Hide();
                }
                // Every Apply, including a hide, saves the config with its visibility and notifies
                // listeners.
                Save();
                RaiseChanged();
            }
            catch (Exception ex)
            {
                // Failures are logged and shown to the user, not rethrown.
                Log.Error("Mira: aplicando overlay", ex);
                Ui.ToastError("No se pudo mostrar la mira: " + ex.Message);
            }
        }

        public static void ShowOverlay()
        {
            Load();
            Apply(_config, true);
        }

        public static void HideOverlay()
        {
            Load();
            Apply(_config, false);
        }

        public static void Toggle(bool notify)
        {
            Load();
            // Visibility is read before Apply so the toast describes the change that was made.
            bool wasVisible = IsVisible;
            Apply(_config, !wasVisible);
            if (notify)
            {
                Ui.Toast(wasVisible ? "Mira oculta." : "Mira activada. Ctrl + Alt + C para mostrar u ocultar.", wasVisible ? "info" : "success");
            }
        }

        /// <summary>
        /// Closing runs the window's own cleanup of its timer and hotkey. Forgetting the window
        /// makes the next Apply create a new one.
        /// </summary>
        public static void Shutdown()
        {
            try
            {
                if (_window != null)
                {
                    _window.Close();
                    _window = null;
                }
            }
            catch { }
        }

        private static void RaiseChanged()
        {
            // Listener errors are swallowed so Apply still completes.
            Action handler = Changed;
            if (handler != null)
            {
                try { handler(); } catch { }
            }
        }
    }
}
