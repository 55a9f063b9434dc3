/*
 * Runs the CPU benchmark through BenchmarkService without blocking the UI. It turns the service's
 * progress messages into bar positions, fills the result tiles and reports the total as soon as a
 * run succeeds. _running stops runs from overlapping. _alive, cleared by StopAll, keeps the
 * progress callback and the code after the await from writing to controls once the test is
 * stopped.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services.Diagnostics;

namespace DallaTo.Views.Diagnostics.Tests
{
    public partial class ObrorenBenchTest : TestControlBase
    {
        /// <summary>
        /// _result keeps the last run for Save_Click.
        /// </summary>
        private bool _alive = true;
        private bool _running;
        private CpuBenchResult _result;

        public ObrorenBenchTest()
        {
            InitializeComponent();
        }

        protected override void OnTestLoaded()
        {
            ShowInstructions(InstructionsHost);
            SetProgress(0);
            // AutoStart comes from the base class. The returned task is not awaited; errors are
            // handled inside StartBenchmark.
            if (AutoStart) StartBenchmark();
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            StartBenchmark();
        }

        /// <summary>
        /// The finally block re-enables Start after success, failure or an early return, but Save
        /// stays disabled.
        /// </summary>
        private async Task StartBenchmark()
        {
            if (_running) return;
            _running = true;
            StartBtn.IsEnabled = false;
            SaveBtn.IsEnabled = false;
            SaveBtn.Content = "Guardar resultado";
            SingleValue.Text = "--";
            MultiValue.Text = "--";
            MemoryValue.Text = "--";
            TotalValue.Text = "--";
            SetProgress(4);
            StatusText.Text = "Calentando y preparando tareas de calculo...";

            try
            {
                // Progress<T> created on the UI thread posts callbacks back to it, so controls can
                // be changed here. Known phrases move the bar to 20, 55 or 82; any other message
                // only updates the status.
                var progress = new Progress<string>(msg =>
                {
                    if (!_alive) return;
                    StatusText.Text = msg;
                    if (msg.IndexOf("nucleo...", StringComparison.OrdinalIgnoreCase) >= 0) SetProgress(20);
                    else if (msg.IndexOf("todos los nucleos", StringComparison.OrdinalIgnoreCase) >= 0) SetProgress(55);
                    else if (msg.IndexOf("memoria", StringComparison.OrdinalIgnoreCase) >= 0) SetProgress(82);
                });

                _result = await BenchmarkService.RunCpuBenchmarkAsync(progress);
                if (!_alive) return;

                SetProgress(100);
                // A null or failed result shows the service's Error text even though the bar reads
                // 100.
                if (_result == null || !_result.Ok)
                {
                    StatusText.Text = "No se pudo completar ObrorenBench: " + (_result != null ? _result.Error : "sin resultado");
                    return;
                }

                SingleValue.Text = _result.SinglePoints.ToString("0");
                SingleCaption.Text = "puntos · " + _result.SingleMs.ToString("0") + " ms";
                MultiValue.Text = _result.MultiPoints.ToString("0");
                MultiCaption.Text = "puntos · " + _result.MultiMs.ToString("0") + " ms";
                MemoryValue.Text = _result.MemoryMbps.ToString("0");
                TotalValue.Text = _result.TotalPoints.ToString("0");

                // Every thread of the multi-core phase runs the single-core count, so the scaling
                // is multi points over single points, that is threads times single time over multi
                // time, e.g. 8 threads, 1600 ms single and 2000 ms multi give 6.4x; zero single
                // points yield 0 and hide the line.
                double speedup = _result.SinglePoints > 0 ? _result.MultiPoints / _result.SinglePoints : 0;
                string speedupText = speedup > 0
                    ? "Escalado multinucleo: " + speedup.ToString("0.0") + "x con " + _result.Threads + " hilos."
                    : "";
                // The total and three reference values are passed to BenchmarkService.Compare, and
                // the phrase it returns is added to the detail.
                DetailText.Text = speedupText + " El puntaje total combina un nucleo, todos los nucleos y memoria. "
                                  + BenchmarkService.Compare(_result.TotalPoints, 8000, 20000, 45000) + " para los valores de referencia.";

                // A successful run reports straight away, so Save is disabled and relabelled as
                // saved.
                SaveBtn.IsEnabled = false;
                SaveBtn.Content = "Guardado";
                StatusText.Text = "ObrorenBench terminado: " + _result.TotalPoints.ToString("0") + " puntos totales. Resultado guardado.";
                ReportResult(_result.TotalPoints.ToString("0") + " puntos", _result.TotalPoints,
                    "Single " + _result.SinglePoints.ToString("0") + " · Multi " + _result.MultiPoints.ToString("0") +
                    " · Memoria " + _result.MemoryMbps.ToString("0") + " MB/s · " + _result.Threads + " hilos");
            }
            catch (Exception ex)
            {
                Log.Error("ObrorenBenchTest", ex);
                StatusText.Text = "Error en ObrorenBench: " + ex.Message;
            }
            finally
            {
                _running = false;
                StartBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// This reports the kept result again with a shorter detail that leaves out memory and
        /// thread count.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_result == null || !_result.Ok)
            {
                StatusText.Text = "Primero completa la prueba para guardar un resultado.";
                return;
            }
            ReportResult(_result.TotalPoints.ToString("0") + " puntos", _result.TotalPoints,
                "Single " + _result.SinglePoints.ToString("0") + " · Multi " + _result.MultiPoints.ToString("0"));
        }

        /// <summary>
        /// Each call replaces the single child with a freshly built bar.
        /// </summary>
        private void SetProgress(double pct)
        {
            ProgressHost.Children.Clear();
            ProgressHost.Children.Add(DiagnosticsUi.Bar(pct, new SolidColorBrush(Color.FromRgb(34, 211, 238))));
        }

        /// <summary>
        /// Only the flag changes here; nothing cancels the awaited benchmark call.
        /// </summary>
        public override void StopAll()
        {
            _alive = false;
        }
    }
}
