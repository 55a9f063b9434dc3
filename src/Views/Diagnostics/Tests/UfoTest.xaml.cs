/*
 * Animates a shape across a canvas from WPF's per-frame rendering callback and measures frame
 * rate, mean frame interval and interval jitter from Stopwatch timestamps. Start hooks OnRendering
 * to CompositionTarget.Rendering and starts a 400 ms timer. Each frame records an interval, closes
 * a 700 ms counting window when one is due, and moves the shape. Both the timer and each window
 * close refresh the labels from the shared measured fields. Stop unhooks both, and Save_Click
 * reports the last measured rate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DallaTo.Core;
using DallaTo.Services.Diagnostics;

namespace DallaTo.Views.Diagnostics.Tests
{
    /// <summary>
    /// Control UFO: mueve un objeto en el plano usando el reloj de WPF y mide la tasa de
    /// frames y la estabilidad de forma automatica. El conteo se ejecuta en el thread de UI
    /// pero sin tomarlo por mucho tiempo, asi no se afecta la medicion.
    /// </summary>
    public partial class UfoTest : TestControlBase
    {
        /// <summary>
        /// Holds the most recent frame intervals in milliseconds, capped at 240 entries so the
        /// jitter figure follows recent frames; only values between 0.2 and 200 ms enter.
        /// </summary>
        private readonly Queue<double> _frameIntervals = new Queue<double>();
        private readonly DispatcherTimer _uiTimer;
        private bool _running;
        /// <summary>
        /// Timestamp of the previous frame; 0 means there is none yet, so the first frame after
        /// Start adds no interval.
        /// </summary>
        private long _lastTick;
        private long _windowStart;
        private int _windowFrames;
        private double _measuredFps;
        private double _measuredMs;
        private double _stability;
        private string _target = "144";

        public UfoTest()
        {
            InitializeComponent();
            _uiTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(400) };
            _uiTimer.Tick += (s, e) => UpdateLabels();
        }

        protected override void OnTestLoaded()
        {
            ShowInstructions(InstructionsHost);
            SizeChanged += (s, e) => PositionUfo(0);
            Start();
        }

        private void Start_Click(object sender, RoutedEventArgs e) { Start(); }
        private void Stop_Click(object sender, RoutedEventArgs e) { Stop(); }

        private void Start()
        {
            if (_running) return;
            _running = true;
            _frameIntervals.Clear();
            _measuredFps = 0;
            _measuredMs = 0;
            _stability = 0;
            _windowFrames = 0;
            _windowStart = StopwatchTicks();
            _lastTick = 0;

            // Must stay paired with the unsubscribe in Stop; while subscribed, OnRendering runs
            // once per rendered frame.
            CompositionTarget.Rendering += OnRendering;
            _uiTimer.Start();

            var hzItem = HzCombo.SelectedItem as ComboBoxItem;
            // Falls back to "144 Hz" when nothing is selected; for example, "60 Hz" becomes the
            // target text "60".
            string hz = hzItem != null ? Convert.ToString(hzItem.Content) : "144 Hz";
            hz = hz.Replace(" Hz", "");
            _target = hz;
            TargetOverlay.Text = "Objetivo: " + hz + " Hz";
            StatusText.Text = "Animacion en curso. Observa el objeto: deberia moverse sin saltos ni estelas raras.";
            StartBtn.IsEnabled = false;
        }

        private void Stop()
        {
            if (!_running) return;
            _running = false;
            CompositionTarget.Rendering -= OnRendering;
            _uiTimer.Stop();
            StartBtn.IsEnabled = true;
            StatusText.Text = "Animacion detenida. Podes guardar el resultado medido.";
        }

        private static long StopwatchTicks()
        {
            return System.Diagnostics.Stopwatch.GetTimestamp();
        }
        private static double TicksToMs(long ticks)
        {
            // Converts Stopwatch ticks to milliseconds; with a Frequency of 10,000,000, 10,000
            // ticks give 1 ms.
            return ticks * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        }

        private void OnRendering(object sender, EventArgs e)
        {
            if (!_running) return;
            long now = StopwatchTicks();
            if (_lastTick != 0)
            {
                double dt = TicksToMs(now - _lastTick);
                // Drops intervals under 0.2 ms or over 200 ms, such as long stalls, so they do not
                // skew the jitter figure.
                if (dt > 0.2 && dt < 200)
                {
                    _frameIntervals.Enqueue(dt);
                    while (_frameIntervals.Count > 240) _frameIntervals.Dequeue();
                }
            }
            _lastTick = now;
            _windowFrames++;

            // Recalculo cada ~700 ms sobre la ventana acumulada
            double windowMs = TicksToMs(now - _windowStart);
            if (windowMs >= 700)
            {
                // For example, 101 frames in a 701.4 ms window give 144.0 FPS and 6.94 ms per
                // frame.
                _measuredFps = Math.Round(_windowFrames * 1000.0 / windowMs, 1);
                _measuredMs = Math.Round(windowMs / Math.Max(1, _windowFrames), 2);
                _stability = ComputeStability();
                _windowFrames = 0;
                _windowStart = now;
            }

            // Posicion segun el tiempo transcurrido
            double elapsed = TicksToMs(now) / 1000.0;
            // Position comes from the absolute Stopwatch time in seconds, so a late or skipped
            // frame shows as a jump in place rather than as a slowdown.
            PositionUfo(elapsed);
            // Right after a window closes, the labels refresh at once instead of waiting for the
            // timer.
            if (_windowFrames == 0) UpdateLabels();
        }

        private double ComputeStability()
        {
            // Fewer than 5 intervals yields 0, which UpdateLabels shows as the most stable grade.
            if (_frameIntervals.Count < 5) return 0;
            double avg = 0;
            foreach (var v in _frameIntervals) avg += v;
            avg = avg / _frameIntervals.Count;
            double variance = 0;
            foreach (var v in _frameIntervals) variance += (v - avg) * (v - avg);
            // Population standard deviation of the queued intervals in ms; intervals of 6, 7 and 8
            // give about 0.82.
            return Math.Round(Math.Sqrt(variance / _frameIntervals.Count), 2);
        }

        private void PositionUfo(double elapsed)
        {
            if (Stage == null || Ufo == null) return;
            // Sizes of 20 or less fall back to 900 by 270 so the path still has a usable range.
            double w = Stage.ActualWidth > 20 ? Stage.ActualWidth : 900;
            double h = Stage.ActualHeight > 20 ? Stage.ActualHeight : 270;
            double t = elapsed > 0 ? elapsed : 0;

            // Izquierda-derecha rapido y arriba-abajo a menor frecuencia (sube con el objetivo)
            double freq = 0.42 + (TryParseTarget() / 144.0) * 0.32;
            // freq is 0.74 at a 144 Hz target and about 0.553 at 60 Hz. The horizontal sine then
            // has a period of 2 / (1.2 × freq) seconds, about 2.25 s at 144 Hz, and spans 0 to the
            // width minus 40.
            double fastX = (0.5 + 0.5 * Math.Sin(t * freq * Math.PI * 1.2)) * (w - 40);
            // The vertical sine runs at twice the horizontal rate and swings 28% of the height
            // around the middle, offset up by 15.
            double veerY = (h / 2.0 - 15) + Math.Sin(t * freq * Math.PI * 2.4) * (h * 0.28);

            Canvas.SetLeft(Ufo, fastX);
            Canvas.SetTop(Ufo, veerY);
            // La estela aparece detras del objeto para que se noten repeticiones de frames
            Canvas.SetLeft(Trail, fastX - 18);
            Canvas.SetTop(Trail, veerY + 9);
            // Guide lines sit at 50%, 22% and 78% of the height; for a height of 270 they are at
            // 135, 59.4 and 210.6.
            if (MidLine != null) { MidLine.Y1 = MidLine.Y2 = h / 2.0; }
            if (TopLine != null) { TopLine.Y1 = TopLine.Y2 = h * 0.22; }
            if (BottomLine != null) { BottomLine.Y1 = BottomLine.Y2 = h * 0.78; }
            if (MidLine != null) MidLine.X2 = w;
            if (TopLine != null) TopLine.X2 = w;
            if (BottomLine != null) BottomLine.X2 = w;
        }

        private double TryParseTarget()
        {
            double v;
            if (!double.TryParse(_target, out v)) v = 144;
            return v;
        }

        private void UpdateLabels()
        {
            if (_measuredFps > 0)
            {
                FpsValue.Text = _measuredFps.ToString("0");
                FpsOverlay.Text = _measuredFps.ToString("0");
                FrameMsValue.Text = _measuredMs.ToString("0.00");
                // Jitter thresholds: up to 0.8 ms is very stable, up to 2.2 ms is stable, and
                // anything above shows its value in the warning colour.
                if (_stability <= 0.8) { StabilityValue.Text = "Muy estable"; StabilityValue.Foreground = Ui.ThemeBrush("SuccessBrush", System.Windows.Media.Color.FromRgb(52, 211, 153)); }
                else if (_stability <= 2.2) { StabilityValue.Text = "Estable"; StabilityValue.Foreground = Ui.ThemeBrush("Accent2Brush", System.Windows.Media.Color.FromRgb(34, 211, 238)); }
                else { StabilityValue.Text = "Con variaciones (" + _stability.ToString("0.0") + " ms)"; StabilityValue.Foreground = Ui.ThemeBrush("WarningBrush", System.Windows.Media.Color.FromRgb(251, 191, 36)); }
            }
            else
            {
                StabilityValue.Text = "Midiendo...";
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_measuredFps <= 0)
            {
                StatusText.Text = "Primero inicia la animacion y espera un segundo para medir los FPS.";
                return;
            }
            string detail = "Objetivo " + _target + " Hz · intervalo " + _measuredMs.ToString("0.00") + " ms · variacion " + _stability.ToString("0.0") + " ms";
            ReportResult(_measuredFps.ToString("0") + " FPS", _measuredFps, detail);
            StatusText.Text = "Resultado guardado: " + _measuredFps.ToString("0") + " FPS medidos.";
        }

        public override void StopAll()
        {
            Stop();
            // Stop returns early when not running, so the timer is stopped here as well.
            try { _uiTimer.Stop(); } catch { }
        }
    }
}
