/*
 * Draws a glowing disc that bounces around a tiled canvas at a fixed speed in pixels per second,
 * so the user can judge how smoothly it moves against a chosen refresh-rate reference. The
 * constructor builds the header, the rate chips, the speed slider and the stage, and wires a
 * render-priority DispatcherTimer to OnTick. StartRun resets the position, picks a random heading
 * and sets the timer interval from the selected rate. Each tick then moves the disc by the real
 * time elapsed on a Stopwatch and counts frames over one-second windows. StopRun halts both the
 * timer and the stopwatch, and it also runs on Unloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DallaTo.Views.Games
{
    /// <summary>
    /// Prueba de fluidez y de tasa de refresco: un objeto se desplaza a
    /// velocidad constante. Si el trazado es fluido lo sigues sin saltos; si
    /// hay un techo de 60 Hz o recorte de cables y configuracion se nota.
    /// </summary>
    public class UfoTestControl : UserControl
    {
        private readonly Canvas _canvas = new Canvas();
        private readonly Ellipse _ufo;
        private readonly TextBlock _fpsText;
        private readonly TextBlock _statusText;
        private readonly System.Windows.Threading.DispatcherTimer _timer;
        private readonly System.Diagnostics.Stopwatch _clock = new System.Diagnostics.Stopwatch();
        private readonly Random _rng = new Random();
        /// <summary>
        /// Reference rates offered as chips; _selectedRate starts at 144, which is in this list, so
        /// exactly one chip starts checked.
        /// </summary>
        private readonly int[] _rates = { 60, 90, 120, 144, 165, 240 };
        private readonly WrapPanel _rateHost = new WrapPanel();
        private int _selectedRate = 144;

        /// <summary>
        /// Disc centre position and heading; the heading is a unit vector, and OnTick multiplies it
        /// by _speed so the movement is in pixels per second.
        /// </summary>
        private double _x, _y, _vx, _vy;
        private bool _running;
        /// <summary>
        /// _frames and _fpsWindow form the one-second counting window used in OnTick; StartRun
        /// resets both.
        /// </summary>
        private int _frames;
        private double _measuredFps;
        private DateTime _fpsWindow = DateTime.Now;
        private Button _startButton;
        private Slider _speedSlider;
        /// <summary>
        /// OnTick reads this on every tick, so a change on the speed slider takes effect mid-run
        /// without a restart.
        /// </summary>
        private double _speed = 900;

        public UfoTestControl()
        {
            var panel = new StackPanel();

            var head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titles = new StackPanel();
            titles.Children.Add(GamesUi.Text("Prueba UFO", "H3"));
            titles.Children.Add(GamesUi.Muted("Un objeto se mueve a velocidad constante. Si lo ves con saltos, tu monitor, el cable o la GPU no estan sosteniendo la fluidez."));
            head.Children.Add(titles);
            // A single button both starts and stops; StartRun and StopRun switch its Content
            // between the two labels.
            var start = GamesUi.Button("Iniciar", "PrimaryButton", (sender, e) => { if (_running) StopRun(); else StartRun(); });
            start.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(start, 1);
            head.Children.Add(start);
            _startButton = start;
            panel.Children.Add(head);

            // Rates and measurement.
            var controls = new Grid { Margin = new Thickness(0, 14, 0, 12) };
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });

            var left = new StackPanel();
            left.Children.Add(GamesUi.Text("Hz a comparar", "Secondary", 12));
            foreach (int rate in _rates)
            {
                // Each chip's handler keeps its own rate value. Checking a chip only updates
                // _selectedRate and the idle label, so a running timer keeps its old interval
                // until the next StartRun.
                int captured = rate;
                var radio = new RadioButton
                {
                    Style = GamesUi.StyleOf("FilterChip"),
                    Content = rate + " Hz",
                    GroupName = "ufoRate",
                    IsChecked = rate == _selectedRate,
                    Margin = new Thickness(0, 6, 7, 0)
                };
                radio.Checked += (sender, e) => { _selectedRate = captured; UpdateRateLabel(); };
                _rateHost.Children.Add(radio);
            }
            left.Children.Add(_rateHost);
            controls.Children.Add(left);

            var right = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            _statusText = GamesUi.Text("Detenido", "Secondary", 12);
            right.Children.Add(_statusText);
            _fpsText = new TextBlock
            {
                Text = "FPS medidos: --",
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 13,
                Foreground = GamesUi.ThemeBrush("Accent2Brush", Color.FromRgb(34, 211, 238)),
                Margin = new Thickness(0, 6, 0, 0)
            };
            right.Children.Add(_fpsText);
            Grid.SetColumn(right, 1);
            controls.Children.Add(right);
            panel.Children.Add(controls);

            // The setter writes _speed directly, over a range of 300 to 1800 px/s in steps of 50.
            var speedRow = GamesUi.SliderRow("Velocidad", 300, 1800, _speed, 50, value => _speed = value, out _speedSlider, " px/s");
            panel.Children.Add(speedRow);

            var stage = new Border
            {
                Style = GamesUi.StyleOf("Card"),
                Padding = new Thickness(0),
                Height = 344,
                CornerRadius = new CornerRadius(16),
                ClipToBounds = true,
                Background = GamesUi.ThemeBrush("BgSoftBrush", Color.FromRgb(18, 20, 29)),
                Margin = new Thickness(0, 10, 0, 0)
            };
            // Clipping stops the disc and its 28 px shadow blur from drawing outside the stage
            // when the disc reaches an edge.
            _canvas.ClipToBounds = true;
            _canvas.Background = BuildGrid();
            _ufo = new Ellipse
            {
                Width = 46,
                Height = 46,
                Fill = BuildUfoBrush(),
                Stroke = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
                StrokeThickness = 1.6,
                Effect = new DropShadowEffect { Color = GamesUi.AccentColor(), BlurRadius = 28, ShadowDepth = 0, Opacity = 0.8 }
            };
            _canvas.Children.Add(_ufo);
            stage.Child = _canvas;
            panel.Children.Add(stage);

            var note = GamesUi.Note("La prueba no cambia la configuracion del juego: es una referencia visual. Compare 60 Hz contra los Hz reales de tu monitor para notar la diferencia. Para juegos cerra overlays y usa el modo de pantalla completa que prefieras.", "info");
            note.Margin = new Thickness(0, 12, 0, 0);
            panel.Children.Add(note);

            Content = panel;

            // Render priority, with an interval of one refresh period. The 240 Hz value here is
            // only the starting value, because StartRun replaces it with 1000/_selectedRate; for
            // example, 144 Hz gives about 6.94 ms. DispatcherTimer ticks do not arrive exactly on
            // that period, so OnTick moves the disc by measured time instead.
            _timer = new System.Windows.Threading.DispatcherTimer(DispatcherPriority.Render)
            {
                Interval = TimeSpan.FromMilliseconds(1000.0 / 240.0)
            };
            _timer.Tick += OnTick;
            // Stops the timer when the control leaves the visual tree, so ticks do not continue.
            Unloaded += (sender, e) => StopRun();
            // Any resize places the disc at a new random point inside the new bounds, even while a
            // run is active.
            SizeChanged += (sender, e) => PlaceUfo(true);
            UpdateRateLabel();
        }

        /// <summary>
        /// Changes the label only while the test is stopped, so the running label set by StartRun
        /// is not overwritten. The null check covers calls made before _statusText has been
        /// assigned.
        /// </summary>
        private void UpdateRateLabel()
        {
            if (_statusText != null && !_running)
            {
                _statusText.Text = "Detenido  -  referencia " + _selectedRate + " Hz";
            }
        }

        private void StartRun()
        {
            _running = true;
            _startButton.Content = "Detener";
            _frames = 0;
            _fpsWindow = DateTime.Now;
            // Restarting the stopwatch here makes the first tick measure from the start of this
            // run rather than from the previous run.
            _clock.Restart();
            _x = 60;
            _y = 100;
            // The angle falls between 0.2π and 0.8π (36° to 144°). Its sine is always positive, so
            // the disc always starts moving down the canvas, while the cosine gives it a left or
            // right drift; for example, a draw of 0.5 gives 0.5π, which is straight down.
            double angle = (_rng.NextDouble() * 0.6 + 0.2) * Math.PI;
            _vx = Math.Cos(angle);
            _vy = Math.Sin(angle);
            _statusText.Text = "Corriendo  -  referencia " + _selectedRate + " Hz";
            _timer.Interval = TimeSpan.FromMilliseconds(1000.0 / _selectedRate);
            _timer.Start();
        }

        private void StopRun()
        {
            _running = false;
            _timer.Stop();
            _clock.Stop();
            if (_startButton != null) _startButton.Content = "Iniciar";
            if (_statusText != null) _statusText.Text = "Detenido  -  referencia " + _selectedRate + " Hz";
        }

        /// <summary>
        /// Canvas sizes of 20 or less, as before layout, fall back to 900 x 344. With randomize
        /// set, the centre is drawn from the range [46, 46 + max(10, size − 92)] and then clamped
        /// to 26 px from each edge. The disc is 46 px wide, so subtracting 23 from the centre gives
        /// its top-left corner.
        /// </summary>
        private void PlaceUfo(bool randomize)
        {
            double width = _canvas.ActualWidth > 20 ? _canvas.ActualWidth : 900;
            double height = _canvas.ActualHeight > 20 ? _canvas.ActualHeight : 344;
            if (randomize || _x <= 0 || _y <= 0)
            {
                _x = 46 + _rng.NextDouble() * Math.Max(10, width - 92);
                _y = 46 + _rng.NextDouble() * Math.Max(10, height - 92);
            }
            _x = Math.Max(26, Math.Min(width - 26, _x));
            _y = Math.Max(26, Math.Min(height - 26, _y));
            Canvas.SetLeft(_ufo, _x - 23);
            Canvas.SetTop(_ufo, _y - 23);
        }

        private void OnTick(object sender, EventArgs e)
        {
            if (!_running) return;
            // The elapsed time is clamped to between 1 and 50 ms. After a 200 ms stall at 900 px/s
            // the disc moves 45 px instead of 180, so a hiccup does not make it jump across the
            // stage, and a near-zero delta still moves it slightly.
            double deltaSeconds = Math.Min(0.05, Math.Max(0.001, _clock.Elapsed.TotalSeconds));
            _clock.Restart();
            double width = _canvas.ActualWidth > 20 ? _canvas.ActualWidth : 900;
            double height = _canvas.ActualHeight > 20 ? _canvas.ActualHeight : 344;
            _x += _vx * _speed * deltaSeconds;
            _y += _vy * _speed * deltaSeconds;
            // Bounce: clamp the disc to 28 px inside each wall and force the velocity sign to
            // point away from that wall. Using Abs rather than a plain negation keeps the disc
            // from flipping direction back and forth while it sits at the edge.
            if (_x < 28) { _x = 28; _vx = Math.Abs(_vx); }
            if (_x > width - 28) { _x = width - 28; _vx = -Math.Abs(_vx); }
            if (_y < 28) { _y = 28; _vy = Math.Abs(_vy); }
            if (_y > height - 28) { _y = height - 28; _vy = -Math.Abs(_vy); }
            Canvas.SetLeft(_ufo, _x - 23);
            Canvas.SetTop(_ufo, _y - 23);

            // This counts timer ticks that were handled, not frames the monitor actually shows.
            // Once a second or more has passed, the count is divided by the window length; for
            // example, 143 ticks over 1.002 s give 142.7, which is displayed as 143.
            _frames++;
            double elapsed = (DateTime.Now - _fpsWindow).TotalSeconds;
            if (elapsed >= 1.0)
            {
                _measuredFps = _frames / elapsed;
                _fpsText.Text = "FPS medidos: " + _measuredFps.ToString("0") + "  (ref. " + _selectedRate + " Hz)";
                _frames = 0;
                _fpsWindow = DateTime.Now;
            }
        }

        /// <summary>
        /// Tiled outlines of 46 px squares, the same size as the disc, drawn in faint white. The
        /// brush is frozen because it never changes after it is built.
        /// </summary>
        private static DrawingBrush BuildGrid()
        {
            var line = new Pen(new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)), 1);
            var drawing = new GeometryDrawing(null, line, new RectangleGeometry(new Rect(0, 0, 46, 46)));
            var brush = new DrawingBrush(drawing)
            {
                TileMode = TileMode.Tile,
                Viewport = new Rect(0, 0, 46, 46),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None
            };
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Radial fill that goes from an opaque white centre to the theme accent at 55% and ends in
        /// a translucent dark rim.
        /// </summary>
        private static RadialGradientBrush BuildUfoBrush()
        {
            Color accent = GamesUi.AccentColor();
            return new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(255, 255, 255, 255), 0),
                    new GradientStop(Color.FromArgb(240, accent.R, accent.G, accent.B), 0.55),
                    new GradientStop(Color.FromArgb(150, 20, 22, 34), 1)
                }
            };
        }
    }
}
