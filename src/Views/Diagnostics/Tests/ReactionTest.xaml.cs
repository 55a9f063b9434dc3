/*
 * Runs a reaction-time test in sets of five attempts. Each attempt moves the pad from Idle to
 * Waiting, and a one-shot timer with a random delay then turns it Green and records the time. The
 * next click on the pad measures the time since the pad turned Green, while a click during Waiting
 * voids the attempt without recording it. After a recorded attempt a short timer starts the next
 * one, and the fifth recorded attempt goes to Finish, which rates the average and reports it.
 * CancelTimers runs before each new timer is created, so a stale timer cannot fire into a later
 * attempt.
 */
using DallaTo.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DallaTo.Views.Diagnostics.Tests
{
    public partial class ReactionTest : TestControlBase
    {
        /// <summary>
        /// In Idle a click starts an attempt, in Waiting a click counts as too early, and in Green
        /// a click is recorded as a reaction.
        /// </summary>
        private enum Phase { Idle, Waiting, Green }
        private Phase _phase = Phase.Idle;
        private DispatcherTimer _waitTimer;
        private DispatcherTimer _nextTimer;
        /// <summary>
        /// Set by GoGreen from the wall clock. A click in Green subtracts it to get the reaction
        /// time.
        /// </summary>
        private DateTime _greenAt;
        private readonly List<double> _times = new List<double>();
        /// <summary>
        /// Starts at double.MaxValue, so the first recorded time always becomes the best.
        /// </summary>
        private double _best = double.MaxValue;

        public ReactionTest() { InitializeComponent(); }

        protected override void OnTestLoaded()
        {
            ShowInstructions(InstructionsHost);
            if (AutoStart) BeginAttempt();
        }

        private void Start_Click(object sender, RoutedEventArgs e) { BeginAttempt(); }

        /// <summary>
        /// Stops both timers and clears the set, returning the pad and every value field to the
        /// idle state.
        /// </summary>
        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            CancelTimers();
            _phase = Phase.Idle;
            _times.Clear();
            _best = double.MaxValue;
            LastValue.Text = "--";
            AverageValue.Text = "--";
            BestValue.Text = "--";
            BigReaction.Text = "--";
            AttemptText.Text = "";
            SetPadColor(Ui.ThemeBrush("BgSoftBrush", Color.FromRgb(18, 20, 29)));
            PadTitle.Text = "TEST DE REFLEJOS";
            PadSub.Text = "Hace clic para empezar: esperá el verde y clic lo mas rapido posible.";
            StatusText.Text = "Test reiniciado. Hace clic en el panel para empezar.";
        }

        /// <summary>
        /// Starting when five times are already stored begins a new set, but the last value is left
        /// showing. The attempt number shown is the stored count plus one.
        /// </summary>
        private void BeginAttempt()
        {
            if (_times.Count >= 5)
            {
                // Si ya terminó, empieza una nueva tanda.
                _times.Clear();
                _best = double.MaxValue;
                AverageValue.Text = "--";
                BestValue.Text = "--";
            }
            _phase = Phase.Waiting;
            SetPadColor(new SolidColorBrush(Color.FromRgb(24, 27, 38)));
            PadTitle.Text = "ESPERA EL VERDE...";
            PadSub.Text = "No te adelantes: si hacés clic ahora, el intento se anula.";
            BigReaction.Text = "...";
            AttemptText.Text = "Intento " + (_times.Count + 1) + " de 5";
            StatusText.Text = "Preparate... el panel se va a poner verde en cualquier momento.";
            CancelTimers();
            var rnd = new Random(Guid.NewGuid().GetHashCode());
            // Next(2200) returns 0 to 2199, so the wait lasts from 1300 to 3499 ms.
            _waitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1300 + rnd.Next(2200)) };
            // Stopping the timer inside Tick makes it fire only once.
            _waitTimer.Tick += (s, e) => { _waitTimer.Stop(); GoGreen(); };
            _waitTimer.Start();
        }

        private void GoGreen()
        {
            _phase = Phase.Green;
            _greenAt = DateTime.Now;
            SetPadColor(new SolidColorBrush(Color.FromRgb(22, 163, 74)));
            PadTitle.Text = "CLIC AHORA!";
            PadSub.Text = "";
            BigReaction.Text = "GO";
        }

        /// <summary>
        /// A click while Idle between attempts starts the next attempt at once, and BeginAttempt
        /// cancels the pending pause timer.
        /// </summary>
        private void Pad_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clic en fase idle: arranca un intento
            if (_phase == Phase.Idle) { BeginAttempt(); return; }
            // Clic en fase esperando: se adelanto
            if (_phase == Phase.Waiting)
            {
                CancelTimers();
                _phase = Phase.Idle;
                SetPadColor(Ui.ThemeBrush("DangerSoftBrush", Color.FromArgb(31, 248, 113, 113)));
                PadTitle.Text = "TE ADELANTASTE";
                PadSub.Text = "Esperá a que el panel se ponga verde. Hacé clic para volver a intentar.";
                BigReaction.Text = "X";
                StatusText.Text = "Intento anulado por adelantarte.";
                return;
            }
            // Clic en fase verde: registra el tiempo
            double ms = (DateTime.Now - _greenAt).TotalMilliseconds;
            // Times below 80 ms are stored as 80; for example, a 45 ms click counts as 80.
            if (ms < 80) ms = 80;
            _times.Add(ms);
            if (ms < _best) _best = ms;
            BigReaction.Text = Math.Round(ms).ToString("0");
            LastValue.Text = Math.Round(ms).ToString("0");
            // The average covers every time in the current set; for example, 200 and 240 give 220.
            double avg = 0;
            foreach (double t in _times) avg += t;
            avg /= _times.Count;
            AverageValue.Text = Math.Round(avg).ToString("0");
            BestValue.Text = Math.Round(_best).ToString("0");
            AttemptText.Text = "Intento " + _times.Count + " de 5";

            if (_times.Count >= 5)
            {
                Finish(avg);
                return;
            }
            // Returning to Idle means a click during the 900 ms pause starts the next attempt
            // without waiting.
            _phase = Phase.Idle;
            SetPadColor(Ui.ThemeBrush("SuccessSoftBrush", Color.FromArgb(31, 52, 211, 153)));
            PadTitle.Text = Math.Round(ms) + " ms";
            PadSub.Text = "Buen intento. Preparando el siguiente...";
            CancelTimers();
            _nextTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
            _nextTimer.Tick += (s, ev) => { _nextTimer.Stop(); BeginAttempt(); };
            _nextTimer.Start();
        }

        /// <summary>
        /// Rates the average in bands: below 180, below 220, below 270, below 340 ms, then anything
        /// slower; an average of 250 falls in Normales. The rounded average is reported as text and
        /// the unrounded average as the numeric value.
        /// </summary>
        private void Finish(double avg)
        {
            _phase = Phase.Idle;
            CancelTimers();
            SetPadColor(new SolidColorBrush(Color.FromArgb(30, 124, 92, 255)));
            PadTitle.Text = "Promedio: " + Math.Round(avg) + " ms";
            string level = avg < 180 ? "Reflejos excepcionales" : avg < 220 ? "Muy rapidos" : avg < 270 ? "Normales" : avg < 340 ? "Un poco lentos" : "Lentos (revisa el monitor o descansa)";
            PadSub.Text = level + ". Mejor marca: " + Math.Round(_best) + " ms. Hacé clic para repetir.";
            StatusText.Text = "Resultado guardado: promedio " + Math.Round(avg) + " ms (" + level + ").";
            ReportResult(Math.Round(avg) + " ms", avg, level + " · mejor " + Math.Round(_best) + " ms en 5 intentos");
        }

        private void SetPadColor(Brush brush) { ReactionPad.Background = brush; }

        /// <summary>
        /// Stops and drops both timers; any exception from stopping is swallowed.
        /// </summary>
        private void CancelTimers()
        {
            try { if (_waitTimer != null) { _waitTimer.Stop(); _waitTimer = null; } } catch { }
            try { if (_nextTimer != null) { _nextTimer.Stop(); _nextTimer = null; } } catch { }
        }

        /// <summary>
        /// Only stops the timers; the phase is left as it is.
        /// </summary>
        public override void StopAll() { CancelTimers(); }
    }
}
