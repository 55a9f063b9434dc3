/*
 * Captures the default microphone through MicLevelService and shows its live level, the highest
 * peak and the elapsed time until the user stops or a timed auto-stop fires. OnLevel marshals
 * level events to the UI thread, where they update the meter and the running peak. StartCapture
 * and StopCapture flip _capturing and the button states, so each does its work once per capture.
 * In auto-start mode, a delayed timer starts the capture and a second timer stops it and reports
 * the peak. StopAll clears _alive, ends the capture and disposes the service, which StartCapture
 * recreates when needed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DallaTo.Core;
using DallaTo.Services.Diagnostics;

namespace DallaTo.Views.Diagnostics.Tests
{
    /// <summary>
    /// Prueba del microfono: captura el microfono predeterminado y muestra el nivel en vivo.
    /// </summary>
    public partial class MicTest : TestControlBase
    {
        /// <summary>
        /// Created on load, and created again by StartCapture after StopAll has disposed it and set
        /// it to null.
        /// </summary>
        private MicLevelService? _service;
        private DispatcherTimer? _timer;
        private DispatcherTimer? _autoStop;
        private readonly DispatcherTimer _autoStartTimer;
        private DateTime _startedAt;
        /// <summary>
        /// Largest peak reported since the current capture started, on the same percent scale as
        /// the level.
        /// </summary>
        private double _peak;
        private double _lastLevel;
        private bool _capturing;
        /// <summary>
        /// Set to false in StopAll and back to true when a capture starts. Level callbacks already
        /// queued to the UI thread then return without touching the torn-down view.
        /// </summary>
        private bool _alive = true;

        public MicTest()
        {
            InitializeComponent();
            // The tick stops the timer before starting capture, so the automatic start happens
            // only once after the 600 ms delay.
            _autoStartTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _autoStartTimer.Tick += (s, e) => { _autoStartTimer.Stop(); StartCapture(); };
        }

        protected override void OnTestLoaded()
        {
            ShowInstructions(InstructionsHost);
            _service = new MicLevelService();
            _service.LevelChanged += OnLevel;
            if (AutoStart) _autoStartTimer.Start();
        }

        private void OnLevel(double level, double peak)
        {
            // The closure checks _alive on the UI thread because it may run after StopAll has torn
            // the view down.
            Ui.RunOnUi(() =>
            {
                if (!_alive) return;
                _lastLevel = level;
                if (peak > _peak) _peak = peak;
                UpdateMeter(level);
                LevelValue.Text = Math.Round(level) + "%";
                CurrentValue.Text = Math.Round(level).ToString("0");
                PeakValue.Text = Math.Round(_peak).ToString("0");
                // The tiers use strict comparisons on the unrounded peak: 60 reads as correct, 61
                // as strong, and 3 as no signal.
                PeakText.Text = "Pico: " + Math.Round(_peak) + "%" + (_peak > 60 ? "  ·  señal fuerte" : _peak > 20 ? "  ·  señal correcta" : _peak > 3 ? "  ·  señal baja" : "  ·  sin señal");
            });
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            StartCapture();
        }

        private void StartCapture()
        {
            // Guards against a second start, for example a button click while an automatic start
            // is already capturing.
            if (_capturing) return;
            _alive = true;
            // StopAll disposes the service and sets it to null, so a start after that builds and
            // subscribes a new one.
            if (_service == null)
            {
                _service = new MicLevelService();
                _service.LevelChanged += OnLevel;
            }
            // On failure, _capturing stays false and the start button stays enabled, so the user
            // can retry.
            if (!_service.Start())
            {
                DeviceText.Text = "No se pudo iniciar la captura";
                StatusText.Text = _service.ErrorMessage ?? "No se pudo abrir el microfono.";
                StartBtn.IsEnabled = true;
                ShowErrorAdvice();
                return;
            }
            _capturing = true;
            // The peak is reset only after the device has opened, so a failed start keeps the
            // previous result.
            _peak = 0;
            _startedAt = DateTime.Now;
            DeviceText.Text = _service.DeviceName ?? "Microfono predeterminado";
            StartBtn.IsEnabled = false;
            StopBtn.IsEnabled = true;
            ConfirmBtn.IsEnabled = false;
            LevelHint.Visibility = Visibility.Collapsed;
            StatusText.Text = "Capturando audio... habla o sopla cerca del microfono.";

            // The elapsed time is measured from _startedAt rather than by counting ticks, so a
            // late tick still shows the right number of seconds.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += (s, e) =>
            {
                double elapsed = (DateTime.Now - _startedAt).TotalSeconds;
                TimeValue.Text = Math.Round(elapsed) + " s";
            };
            _timer.Start();

            if (AutoStart)
            {
                // After 5.5 s the capture stops and the peak is reported without a confirm click.
                _autoStop = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5.5) };
                _autoStop.Tick += (s, e) => { _autoStop.Stop(); StopCapture(); ReportPeak(); };
                _autoStop.Start();
            }
        }

        private void ShowErrorAdvice()
        {
            StatusText.Text += "\nRevisa Configuracion > Privacidad > Microfono y que haya un dispositivo de entrada conectado.";
        }

        private void StopCapture()
        {
            // Makes repeated calls harmless; StopAll relies on this when the capture has already
            // ended.
            if (!_capturing) return;
            _capturing = false;
            // Each teardown step has its own try, so a failure in one step does not skip the rest
            // or the UI reset.
            try { if (_service != null) _service.Stop(); } catch { }
            try { if (_timer != null) { _timer.Stop(); _timer = null; } } catch { }
            try { if (_autoStop != null) { _autoStop.Stop(); _autoStop = null; } } catch { }
            StartBtn.IsEnabled = true;
            StopBtn.IsEnabled = false;
            ConfirmBtn.IsEnabled = true;
            LevelHint.Visibility = Visibility.Visible;
            TimeValue.Text = Math.Round((DateTime.Now - _startedAt).TotalSeconds) + " s";
            StatusText.Text = "Captura detenida. Pico maximo: " + Math.Round(_peak) + "%. Podes guardar el resultado.";
            // Drawing a zero-level bar empties the meter.
            UpdateMeter(0);
        }

        private void UpdateMeter(double level)
        {
            LevelHost.Children.Clear();
            LevelHost.Children.Add(DiagnosticsUi.Bar(level, new SolidColorBrush(Color.FromRgb(0x22, 0xD3, 0xEE))));
        }

        private void Stop_Click(object sender, RoutedEventArgs e)
        {
            StopCapture();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            ReportPeak();
        }

        private void ReportPeak()
        {
            double peak = Math.Round(_peak);
            string detail = (_service != null && !string.IsNullOrEmpty(_service.DeviceName) ? _service.DeviceName : "Microfono predeterminado")
                + " · pico " + peak + "% · nivel actual " + Math.Round(_lastLevel) + "%";
            // The peak is rounded first, so a peak below 0.5 is reported as no signal with a value
            // of 0.
            ReportResult(peak > 0 ? peak + "% pico" : "Sin señal", peak, detail);
            StatusText.Text = "Resultado guardado: pico " + peak + "% del microfono.";
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            if (MicLevelService.OpenSoundSettings())
            {
                StatusText.Text = "Abriendo configuracion de sonido...";
            }
            else
            {
                StatusText.Text = "No se pudo abrir la configuracion de sonido.";
            }
        }

        public override void StopAll()
        {
            // Cleared first, so any queued OnLevel callbacks return without effect during
            // teardown.
            _alive = false;
            // Stopping a pending auto-start keeps it from reopening the microphone after teardown.
            try { _autoStartTimer.Stop(); } catch { }
            StopCapture();
            try
            {
                if (_service != null)
                {
                    // Unsubscribing before Dispose stops further level events from reaching this
                    // view, and setting the field to null lets StartCapture build a fresh service.
                    _service.LevelChanged -= OnLevel;
                    _service.Dispose();
                    _service = null;
                }
            }
            catch { }
        }
    }
}
