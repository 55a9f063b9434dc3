/*
 * Runs a disk write-and-read benchmark and rates the read speed against reference figures chosen
 * by the detected disk type. On load it starts disk-type detection as a stored task, and starts
 * the benchmark too when AutoStart is set. The benchmark awaits that task before rating, so
 * _diskType is settled by then. Progress messages drive a bar and the status line, and a
 * successful run reports its result at once. StopAll only clears _alive, so work in flight
 * finishes but stops updating the view.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DallaTo.Core;
using DallaTo.Services.Diagnostics;

namespace DallaTo.Views.Diagnostics.Tests
{
    /// <summary>
    /// Benchmark real de disco: escribe y lee un archivo temporal y mide MB/s.
    /// NO se finge un resultado: si falla, se informa el error real.
    /// </summary>
    public partial class DiskTest : TestControlBase
    {
        /// <summary>
        /// Guards against a second benchmark while one is running, including a click during an
        /// auto-started run.
        /// </summary>
        private bool _running;
        private DiskBenchResult _result;
        private bool _alive = true;
        private string _diskType = "Desconocido";
        /// <summary>
        /// Kept so StartBenchmark can wait for detection to finish, even when started by auto-start
        /// in the same load.
        /// </summary>
        private Task _diskTypeDetection;

        public DiskTest()
        {
            InitializeComponent();
        }

        protected override void OnTestLoaded()
        {
            ShowInstructions(InstructionsHost);
            SetProgress(0);
            // Runs alongside a possible auto-started benchmark, which awaits it before its verdict
            // so the comparison uses the references of the detected disk type.
            _diskTypeDetection = DetectDiskAsync();
            if (AutoStart) _ = StartBenchmark();
        }

        private async Task DetectDiskAsync()
        {
            try
            {
                // Hardware collection runs on a worker thread. Only the first disk in the list
                // then supplies the type and size.
                HardwareExtra extra = await Task.Run(() => HardwareProbe.Collect());
                if (!_alive) return;
                if (extra.Disks.Count > 0)
                {
                    DiskInfo d = extra.Disks[0];
                    // A missing media type falls back to the same "Desconocido" default as the
                    // field.
                    _diskType = d.MediaType ?? "Desconocido";
                    DiskTypeValue.Text = _diskType + "  " + HardwareFormat.Gb(d.SizeGb, 0);
                }
                else
                {
                    DiskTypeValue.Text = "No detectado";
                }
            }
            catch (Exception ex)
            {
                Log.Warn("DiskTest detectar: " + ex.Message);
                DiskTypeValue.Text = "No detectado";
            }
        }

        private void Start_Click(object sender, RoutedEventArgs e)
        {
            _ = StartBenchmark();
        }
        private async Task StartBenchmark()
        {
            if (_running) return;
            _running = true;
            StartBtn.IsEnabled = false;
            SaveBtn.IsEnabled = false;
            SaveBtn.Content = "Guardar resultado";
            WriteValue.Text = "--";
            ReadValue.Text = "--";
            SetProgress(5);
            StatusText.Text = "Iniciando benchmark: preparando archivo temporal de 48 MB...";

            try
            {
                // Progress captures the UI context when created here, so its callback can update
                // controls directly.
                var progress = new Progress<string>(msg =>
                {
                    if (!_alive) return;
                    StatusText.Text = msg;
                    // The bar is derived from the message text. A message starting with
                    // "Escribiendo" in any case sets 15% and any other sets 62%, so the bar goes
                    // 5, 15, 62 and finally 100.
                    SetProgress(msg.StartsWith("Escribiendo", StringComparison.OrdinalIgnoreCase) ? 15 : 62);
                });
                _result = await BenchmarkService.RunDiskBenchmarkAsync(48, progress);
                // Awaited after the benchmark, so a slow detection delays only the rating, not the
                // measurement.
                await _diskTypeDetection;
                if (!_alive) return;

                // Set to 100 even when the run failed, so the bar marks the end either way.
                SetProgress(100);
                if (_result == null || !_result.Ok)
                {
                    StatusText.Text = "No se pudo completar el benchmark: " + (_result != null ? _result.Error : "sin resultado");
                    return;
                }

                WriteValue.Text = _result.WriteMbps.ToString("0.0");
                WriteCaption.Text = "MB/s · " + _result.WriteSeconds.ToString("0.0") + " s";
                ReadValue.Text = _result.ReadMbps.ToString("0.0");
                ReadCaption.Text = "MB/s · " + _result.ReadSeconds.ToString("0.0") + " s";

                // Case-sensitive substring check; any other or unknown type uses the lower set of
                // references.
                bool isSsd = _diskType != null && _diskType.Contains("SSD");
                // Referencias aproximadas de lectura en MB/s según el tipo de disco.
                double[] refs = isSsd ? new[] { 250.0, 500.0, 900.0 } : new[] { 60.0, 120.0, 220.0 };
                // Only the read speed is rated; for example, 600 MB/s on an SSD is compared
                // against 250, 500 and 900.
                string compare = BenchmarkService.Compare(_result.ReadMbps, refs[0], refs[1], refs[2]);

                ComparisonText.Text = compare + " para " + (isSsd ? "un SSD" : "un disco");
                // The result is reported just below, so saving is disabled to avoid a second
                // report of the same run.
                SaveBtn.IsEnabled = false;
                SaveBtn.Content = "Guardado";
                StatusText.Text = "Benchmark terminado: " + _result.WriteMbps.ToString("0.0") + " MB/s escritura y "
                    + _result.ReadMbps.ToString("0.0") + " MB/s lectura. Resultado guardado.";
                ReportResult(_result.ReadMbps.ToString("0.0") + " MB/s lectura",
                    _result.ReadMbps,
                    "Escritura " + _result.WriteMbps.ToString("0.0") + " MB/s · " + _diskType + " · " + compare);
            }
            catch (Exception ex)
            {
                Log.Error("DiskTest", ex);
                StatusText.Text = "Error en el benchmark: " + ex.Message;
            }
            finally
            {
                // Runs on every exit, including the early returns when stopped or failed, so the
                // test can be started again.
                _running = false;
                StartBtn.IsEnabled = true;
            }
        }
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (_result == null || !_result.Ok)
            {
                StatusText.Text = "Primero completa el benchmark para guardar un resultado.";
                return;
            }
            // Sends the same report as after a run but without the comparison text. A failed
            // latest run is refused because _result holds it.
            ReportResult(_result.ReadMbps.ToString("0.0") + " MB/s lectura", _result.ReadMbps,
                "Escritura " + _result.WriteMbps.ToString("0.0") + " MB/s · " + _diskType);
        }

        private void SetProgress(double pct)
        {
            // The bar element is replaced on each call rather than updated.
            ProgressHost.Children.Clear();
            ProgressHost.Children.Add(DiagnosticsUi.Bar(pct, new SolidColorBrush(Color.FromRgb(124, 92, 255))));
        }
        public override void StopAll()
        {
            // The benchmark is not cancelled; its progress callback and the check after the await
            // skip the view.
            _alive = false;
        }
    }
}
