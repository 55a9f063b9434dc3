/*
 * Collects a USB device report asynchronously and shows it as summary counts, one row per device,
 * and a recommendation line. LoadAsync fetches the report into _report, and ApplyReport rebuilds
 * the view from it. Save_Click reads the same _report to report the device count. The _loading
 * flag keeps loads from overlapping. The _alive flag, cleared by StopAll on unload, stops a
 * finished fetch from touching the view.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services.Diagnostics;

namespace DallaTo.Views.Diagnostics.Tests
{
    /// <summary>
    /// Senal USB del mouse: lista los dispositivos USB del sistema y detalla las
    /// controladoras, distinguiendo las externas de las del chipset.
    /// </summary>
    public partial class UsbTest : TestControlBase
    {
        /// <summary>
        /// Null until a fetch succeeds; a failed refresh keeps the previous report.
        /// </summary>
        private UsbReport _report;
        private bool _loading;
        private bool _alive = true;

        public UsbTest()
        {
            InitializeComponent();
        }

        protected override void OnTestLoaded()
        {
            ShowInstructions(InstructionsHost);
            // Not awaited; LoadAsync catches its own exceptions.
            LoadAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e) { await LoadAsync(); }

        private async System.Threading.Tasks.Task LoadAsync()
        {
            // A refresh clicked while a fetch is still running is ignored.
            if (_loading) return;
            _loading = true;
            SaveBtn.IsEnabled = false;
            EmptyText.Visibility = Visibility.Visible;
            EmptyText.Text = "Leyendo dispositivos USB del sistema...";
            StatusText.Text = "Consultando dispositivos PnP y controladoras USB...";
            try
            {
                _report = await UsbDeviceService.CollectAsync();
                // The control may have been unloaded while the fetch ran; the finally block still
                // runs and resets the flag and button.
                if (!_alive) return;
                ApplyReport();
            }
            catch (Exception ex)
            {
                Log.Error("UsbTest", ex);
                StatusText.Text = "No se pudieron leer los dispositivos USB: " + ex.Message;
            }
            finally
            {
                _loading = false;
                // Save is enabled only while some report, new or from an earlier load, is held.
                SaveBtn.IsEnabled = _report != null;
            }
        }

        private void ApplyReport()
        {
            // Rows are cleared first so that a refresh does not duplicate them.
            DeviceHost.Children.Clear();
            if (_report == null)
            {
                EmptyText.Text = "Sin datos de dispositivos USB.";
                return;
            }

            // Counts are taken from the report as given; InputCount is not recomputed from
            // Devices.
            int devCount = _report.Devices.Count;
            int inputs = _report.InputCount;
            int ctrl = _report.Controllers.Count;
            DeviceCountValue.Text = devCount.ToString();
            InputValue.Text = inputs.ToString();
            ControllerValue.Text = ctrl.ToString();
            int chipset = _report.Controllers.Count(c => c.IsChipset);
            // Every controller not flagged as chipset counts as external; for example, 3
            // controllers with 2 chipset ones give "chipset: 2 · externas: 1".
            int ext = ctrl - chipset;
            ControllerCaption.Text = "chipset: " + chipset + " · externas: " + ext;

            if (devCount == 0)
            {
                EmptyText.Visibility = Visibility.Visible;
                EmptyText.Text = "No se detectaron dispositivos USB activos.";
            }
            else
            {
                EmptyText.Visibility = Visibility.Collapsed;
                foreach (var d in _report.Devices) DeviceHost.Children.Add(BuildDeviceRow(d));
            }

            string notes;
            // Notes are chosen in order: any external controller comes first, then fewer than 2
            // input devices, and otherwise the general advice.
            if (ext > 0) notes = "Hay " + ext + " controladora(s) externa(s). Si tu mouse/teclado cuelga de una, probalo en un puerto del chipset (Intel/AMD) para reducir latencia.";
            else if (inputs < 2) notes = "Se detectaron pocos dispositivos de entrada. Revisa que mouse y teclado esten conectados directamente a la PC.";
            else notes = "Mouse y teclado detectados. Para juegos, evita hubs saturados y usa puertos directos del chipset.";
            StatusText.Text = notes + " (" + devCount + " dispositivos USB activos).";
        }

        private UIElement BuildDeviceRow(UsbDeviceInfo device)
        {
            // Four columns: the class badge, the name and detail text taking the remaining width,
            // the chipset or external label, and the status.
            var grid = new Grid { Margin = new Thickness(0, 0, 0, 7) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            string cls = string.IsNullOrEmpty(device.Class) ? "USB" : device.Class;
            // Mouse and keyboard rows are always marked ok; any other device, including one with
            // an empty class, is ok only on a chipset controller.
            string status = (device.Class == "Mouse" || device.Class == "Keyboard") ? "ok" : (device.IsChipset ? "ok" : "warn");
            var badge = DiagnosticsUi.Badge(ClassLabel(cls), DiagnosticsUi.StatusBrush(status), DiagnosticsUi.StatusSoftBrush(status));
            badge.VerticalAlignment = VerticalAlignment.Center;
            badge.MinWidth = 78;
            Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            var nameStack = new StackPanel { Margin = new Thickness(11, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            nameStack.Children.Add(new TextBlock { Text = device.Name, Style = DiagnosticsUi.Res("Body"), TextTrimming = TextTrimming.CharacterEllipsis });
            // The vendor prefix is omitted when blank; the second line ends with "Hub USB" for
            // hubs or the controller type otherwise.
            string inst = string.IsNullOrWhiteSpace(device.Vendor) ? "" : device.Vendor + "  ·  ";
            nameStack.Children.Add(new TextBlock { Text = inst + (device.IsHub ? "Hub USB" : device.ControllerType), Style = DiagnosticsUi.Res("Muted"), Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
            Grid.SetColumn(nameStack, 1);
            grid.Children.Add(nameStack);

            var chip = new TextBlock
            {
                Text = device.IsChipset ? "Chipset" : "Externa",
                Style = DiagnosticsUi.Res("Caption"),
                Foreground = DiagnosticsUi.StatusBrush(device.IsChipset ? "ok" : "warn"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(chip, 2);
            grid.Children.Add(chip);

            // A blank status is shown as "Conectado".
            var status2 = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(device.Status) ? "Conectado" : device.Status,
                Style = DiagnosticsUi.Res("Muted"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(status2, 3);
            grid.Children.Add(status2);

            return new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(14, 255, 255, 255)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Child = grid
            };
        }

        private static string ClassLabel(string cls)
        {
            // Known class names map to Spanish labels; any other non-empty name is shown as is,
            // and an empty one as "USB".
            switch (cls)
            {
                case "Mouse": return "Mouse";
                case "Keyboard": return "Teclado";
                case "HIDClass": return "HID";
                case "AudioEndpoint": return "Audio";
                case "DiskDrive": return "Almacenamiento";
                case "USB": return "USB";
                default: return !string.IsNullOrEmpty(cls) ? cls : "USB";
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Saving before the first fetch completes only updates the status line.
            if (_report == null)
            {
                StatusText.Text = "Primero espera a que termine la deteccion de dispositivos.";
                return;
            }
            int chipset = _report.Controllers.Count(c => c.IsChipset);
            int ext = _report.Controllers.Count - chipset;
            string detail = _report.InputCount + " de entrada · " + _report.Controllers.Count + " controladoras (chipset " + chipset + ", externas " + ext + ")";
            // The device count is both the text value and the numeric value passed to
            // ReportResult; the controller split is recomputed as in ApplyReport for the details.
            ReportResult(_report.Devices.Count + " dispositivos", _report.Devices.Count, detail);
            StatusText.Text = "Resultado guardado: " + _report.Devices.Count + " dispositivos USB detectados.";
        }

        public override void StopAll()
        {
            // Only sets the flag; a running fetch is not cancelled, and its result is simply not
            // applied.
            _alive = false;
        }
    }
}
