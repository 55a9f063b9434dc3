/*
 * Measures the mouse report rate over a 4.5 second window and reports the highest plausible rate
 * as the result. StartMeasurement creates the meter once, subscribes OnSample to it, and starts
 * the meter and a window timer. OnSample keeps the best sample in _best and refreshes the live
 * readouts. When the window timer ticks, FinishMeasurement stops everything, maps the best rate to
 * a polling verdict and reports it. _measuring blocks overlapping runs, and StopAll also disposes
 * the meter so a later start builds a new one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DallaTo.Core;
using DallaTo.Services.Diagnostics;

namespace DallaTo.Views.Diagnostics.Tests
{
    /// <summary>
    /// Test de **mouse**: mide la tasa real de reportes del mouse.
    /// El usuario mueve el mouse por el área; el medidor calcula Hz, intervalo medio e
    /// irregularidad. El resultado se reporta como Hz (mayor = mejor).
    /// </summary>
    public partial class MouseHzTest : TestControlBase
    {
        /// <summary>
        /// Created on the first start and reused across runs; only StopAll disposes it and sets it
        /// to null.
        /// </summary>
        private MouseRateMeter _meter;
        private System.Windows.Threading.DispatcherTimer _measureTimer;
        private readonly System.Windows.Threading.DispatcherTimer _uiTimer;
        /// <summary>
        /// Highest-rate sample inside the accepted range for the current run; null until one
        /// arrives, and cleared at each start and by Reset.
        /// </summary>
        private MouseRateSample _best;
        private bool _measuring;

        public MouseHzTest()
        {
            InitializeComponent();
            _uiTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(120)
            };
            _uiTimer.Tick += (s, e) => UpdateUi();
        }

        protected override void OnTestLoaded()
        {
            ShowInstructions(InstructionsHost);
            // AutoStart begins the measurement without pressing Start.
            if (AutoStart) StartMeasurement();
        }

        private void Start_Click(object sender, RoutedEventArgs e) => StartMeasurement();

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            StopMeasurement(false);
            _best = null;
            LiveRate.Text = "-- Hz";
            RateValue.Text = "--";
            IntervalValue.Text = "--";
            JitterValue.Text = "--";
            StatusText.Text = "Medicion reiniciada. Move el mouse para volver a medir.";
        }

        private void StartMeasurement()
        {
            // A second start while measuring is ignored, so only one window timer runs at a time.
            if (_measuring) return;
            try
            {
                if (_meter == null)
                {
                    _meter = new MouseRateMeter();
                    _meter.Sample += OnSample;
                }
                _best = null;
                _meter.Reset();
                _meter.Start();
                _measuring = true;
                _uiTimer.Start();

                // Cierra la ventana de medición a los 4,5 s.
                _measureTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4.5) };
                // StopMeasurement stops and nulls this timer from FinishMeasurement, so it ticks
                // at most once per run.
                _measureTimer.Tick += (s, e) => FinishMeasurement();
                _measureTimer.Start();

                StartBtn.IsEnabled = false;
                StatusText.Text = "Midiendo... move el mouse en circulos por la zona durante 4 segundos.";
                PadText.Text = "Midiendo el mouse...";
            }
            catch (Exception ex)
            {
                StatusText.Text = "No se pudo iniciar la medicion: " + ex.Message;
            }
        }

        private void OnSample(MouseRateSample sample)
        {
            if (sample == null) return;
            // Only rates strictly between 20 and 12000 Hz can become the best. For example, a 9 Hz
            // sample during a pause still updates the live readouts but is never reported.
            if (sample.HasData && sample.Rate > 20 && sample.Rate < 12000)
            {
                if (_best == null || sample.Rate > _best.Rate) _best = sample;
            }
            // Mientras hay datos, actualiza los valores en vivo.
            if (sample.HasData)
            {
                LiveRate.Text = Math.Round(sample.Rate) + " Hz";
                RateValue.Text = Math.Round(sample.Rate).ToString("0");
                // A zero or negative interval or jitter is shown as --.
                IntervalValue.Text = sample.MedianInterval > 0 ? sample.MedianInterval.ToString("0.00") : "--";
                JitterValue.Text = sample.Jitter > 0 ? sample.Jitter.ToString("0.0") : "--";
                PadSub.Text = sample.InjectedEvents > 0
                    ? "Se detecto movimiento simulado (eventos inyectados)."
                    : "Datos en vivo. Segui moviendo el mouse.";
            }
        }

        /// <summary>
        /// Draws nothing itself; it stops _uiTimer on the first tick after _measuring turns false.
        /// </summary>
        private void UpdateUi()
        {
            if (!_measuring) _uiTimer.Stop();
        }

        private void FinishMeasurement()
        {
            _uiTimer.Stop();
            StopMeasurement(false);

            // Stays null when no sample fell within 20 to 12000 Hz, and then nothing is reported.
            if (_best == null)
            {
                StatusText.Text = "No se detecto movimiento suficiente. Move el mouse y volve a intentar.";
                PadText.Text = "Move el mouse en circulos por esta zona";
                return;
            }

            // Rounding comes before the bands, so 899.6 Hz becomes 900 and is labelled as 1000 Hz
            // polling.
            double hz = Math.Round(_best.Rate);
            string verdict;
            string detail;
            // Thresholds sit below the nominal polling steps: 950 Hz counts as 1000 Hz, 480 Hz as
            // 500 Hz and 120 Hz as 125 Hz, so 110 to 449 Hz is reported as 250/125 Hz.
            if (hz >= 900) { verdict = "Polling de 1000 Hz"; detail = "Excelente: latencia de entrada minima (1 ms)."; }
            else if (hz >= 450) { verdict = "Polling de 500 Hz"; detail = "Muy bueno: 2 ms entre eventos, ideal para shooters."; }
            else if (hz >= 110) { verdict = "Polling de 250/125 Hz"; detail = "Suficiente para uso general. Para competitivo, un mouse de 500/1000 Hz se nota."; }
            else if (hz >= 80) { verdict = "Polling bajo"; detail = "Parece un mouse de oficina o con bateria baja. Considera un mouse gamer."; }
            else { verdict = "Valor atipico"; detail = "Revisa que el mouse este en un puerto USB directo y sin economizador de energia."; }

            PadText.Text = "Medicion terminada";
            PadSub.Text = verdict + " · " + detail;
            StatusText.Text = "Resultado guardado: " + hz + " Hz (" + verdict + ").";
            // The detail records the best sample's median interval and jitter, not the last values
            // shown.
            ReportResult(hz + " Hz", hz, verdict + " · intervalo " + _best.MedianInterval.ToString("0.00") + " ms · jitter " + _best.Jitter.ToString("0.0") + " ms");
        }

        private void StopMeasurement(bool silent)
        {
            // Clearing _measuring first lets the next _uiTimer tick stop that timer after a Reset.
            _measuring = false;
            // Each stop has its own try, so one failure does not keep the rest or the button
            // re-enable from running.
            try { if (_measureTimer != null) { _measureTimer.Stop(); _measureTimer = null; } } catch { }
            try { if (_meter != null) _meter.Stop(); } catch { }
            StartBtn.IsEnabled = true;
        }

        public override void StopAll()
        {
            try { _uiTimer.Stop(); } catch { }
            StopMeasurement(true);
            // The meter is disposed after being stopped and set to null, so a later start creates
            // a fresh meter and subscribes OnSample again.
            try { if (_meter != null) { _meter.Dispose(); _meter = null; } } catch { }
        }
    }
}
