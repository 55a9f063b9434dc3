/*
 * Measures peak clicks per second over a five-second run and flags suspiciously short gaps between
 * clicks. Clicks are timestamped in _clicks, and UpdateCps counts those within the last second. It
 * runs on every click and on a 50 ms tick, so the shown number falls as clicks age. StartTest arms
 * a five-second timer that calls FinishTest, which grades the best one-second count and reports
 * it. ResetState runs before each start so the previous run's timers and figures do not carry
 * over.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DallaTo.Core;

namespace DallaTo.Views.Diagnostics.Tests
{
    /// <summary>Test de CPS (clics por segundo). El cliente hace clic en una zona durante 5 s.</summary>
    public partial class CpsTest : TestControlBase
    {
        /// <summary>
        /// Uses Background priority so display refreshes yield to input and clicks are handled
        /// first.
        /// </summary>
        private readonly DispatcherTimer _tick;
        private DispatcherTimer _endTimer;
        private bool _running;
        private DateTime _start;
        private DateTime? _lastClick;
        /// <summary>
        /// Click times, pruned to the last three seconds on every update so the list stays short.
        /// </summary>
        private readonly List<DateTime> _clicks = new List<DateTime>();
        private double _bestCps;
        /// <summary>
        /// double.MaxValue means no double click has been seen yet; the display prints "--" while
        /// it holds.
        /// </summary>
        private double _bestDoubleMs = double.MaxValue;
        private int _doubleCount;
        private double _lastCps;

        public CpsTest()
        {
            InitializeComponent();
            _tick = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(50) };
            _tick.Tick += (s, e) => Tick();
        }

        protected override void OnTestLoaded()
        {
            ShowInstructions(InstructionsHost);
            if (AutoStart) StartTest();
        }

        private void Start_Click(object sender, RoutedEventArgs e) { StartTest(); }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            ResetState();
            StatusText.Text = "Prueba reiniciada. Hace clic en la zona para empezar.";
            PadTitle.Text = "HACE CLIC ACA LO MAS RAPIDO POSIBLE";
            PadSub.Text = "Inicia la prueba de 5 segundos y clic aqui sin parar.";
        }

        private void StartTest()
        {
            ResetState();
            _running = true;
            _start = DateTime.Now;
            _tick.Start();
            // A new end timer is created for each run. ResetState above stopped and dropped any
            // earlier one, so only one can fire FinishTest.
            _endTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _endTimer.Tick += (s, e) => FinishTest();
            _endTimer.Start();
            StartBtn.IsEnabled = false;
            PadTitle.Text = "CLIC, CLIC, CLIC...";
            PadSub.Text = "Segui clicando lo mas rapido que puedas.";
            StatusText.Text = "Prueba en curso: conta los clics durante 5 segundos.";
        }

        private void ClickPad_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The first click on the pad starts the run itself and is then counted, so a run begun
            // this way has at least one click.
            if (!_running) StartTest();
            if (!_running) return;
            DateTime now = DateTime.Now;
            _clicks.Add(now);
            if (_lastClick.HasValue)
            {
                double ms = (now - _lastClick.Value).TotalMilliseconds;
                // Gaps under 80 ms count as doubles. Clicks at 0, 60 and 200 ms give one double
                // with a best of 60 ms; the 140 ms gap does not count.
                if (ms < 80) // clic probablemente doble
                {
                    _doubleCount++;
                    if (ms < _bestDoubleMs) _bestDoubleMs = ms;
                }
            }
            _lastClick = now;
            DoubleCountValue.Text = _doubleCount.ToString();
            DoubleMsValue.Text = _bestDoubleMs < double.MaxValue ? Math.Round(_bestDoubleMs).ToString("0") : "--";
            UpdateCps(now);
        }

        private void Tick()
        {
            // The tick stops itself once the run has ended, covering any path that cleared
            // _running without stopping it.
            if (!_running) { _tick.Stop(); return; }
            UpdateCps(DateTime.Now);
            // Can go slightly negative before the end timer fires; the text is then blanked.
            double remaining = 5.0 - (DateTime.Now - _start).TotalSeconds;
            CountdownText.Text = remaining > 0 ? remaining.ToString("0.0") + " s" : "";
        }

        private void UpdateCps(DateTime now)
        {
            // Descartar clics de más de 3 s; el CPS cuenta los clics del último segundo
            _clicks.RemoveAll(c => (now - c).TotalSeconds > 3.0);
            // Sliding window: with clicks 1200, 900, 400 and 100 ms ago the count is 3, since the
            // oldest is past one second.
            int countLastSecond = 0;
            foreach (DateTime c in _clicks)
            {
                if ((now - c).TotalMilliseconds <= 1000) countLastSecond++;
            }
            _lastCps = countLastSecond;
            // The best value can only rise while a run is active, and it is what FinishTest
            // grades.
            if (_running && countLastSecond > _bestCps) _bestCps = countLastSecond;

            BigCps.Text = countLastSecond.ToString();
            BestCpsValue.Text = _bestCps > 0 ? Math.Round(_bestCps).ToString("0") : "--";
        }

        private void FinishTest()
        {
            _running = false;
            _tick.Stop();
            if (_endTimer != null) { _endTimer.Stop(); _endTimer = null; }
            StartBtn.IsEnabled = true;
            CountdownText.Text = "";

            // Stays zero only when the run was started from the button and no click arrived within
            // the five seconds.
            if (_bestCps <= 0)
            {
                StatusText.Text = "No se registraron clics suficientes. Volve a intentarlo.";
                return;
            }

            double rounded = Math.Round(_bestCps);
            // The rounded peak is graded as 12 or more, 8 to 11, 5 to 7, or below 5; a peak of 9
            // gives "Muy bueno".
            string rating = rounded >= 12 ? "Excelente" : rounded >= 8 ? "Muy bueno" : rounded >= 5 ? "Promedio" : "Por debajo del promedio";

            PadTitle.Text = "Resultado: " + rounded + " CPS";
            string dblMsg = _bestDoubleMs < double.MaxValue
                ? "Mejor doble clic: " + Math.Round(_bestDoubleMs) + " ms."
                : "No se detectaron dobles clics.";
            string dblWarn = _doubleCount > 0
                ? " Se detectaron " + _doubleCount + " intervalos muy cortos: si fueron clics simples, revisa el mouse."
                : "";
            PadSub.Text = rating + ". " + dblMsg + dblWarn;
            StatusText.Text = "Resultado guardado: " + rounded + " CPS (" + rating + "). " + dblMsg;
            ReportResult(rounded + " CPS", rounded, rating + " · " + dblMsg + " · dobles detectados: " + _doubleCount);
        }

        private void ResetState()
        {
            _running = false;
            // Each stop is wrapped, so a reset from Reset or StopAll swallows any exception and
            // still clears the rest of the state.
            try { _tick.Stop(); } catch { }
            try { if (_endTimer != null) { _endTimer.Stop(); _endTimer = null; } } catch { }
            _clicks.Clear();
            _lastClick = null;
            _bestCps = 0;
            _lastCps = 0;
            _bestDoubleMs = double.MaxValue;
            _doubleCount = 0;
            BigCps.Text = "0";
            BestCpsValue.Text = "--";
            DoubleMsValue.Text = "--";
            DoubleCountValue.Text = "0";
            CountdownText.Text = "";
            StartBtn.IsEnabled = true;
        }

        public override void StopAll() { ResetState(); }
    }
}
