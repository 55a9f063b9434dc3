/*
 * Lists the cameras Windows knows about and offers buttons to open the Windows Camera app or the
 * camera privacy settings. On load, DetectAsync runs a WMI query on a worker thread. It then
 * rebuilds the camera rows, the empty-state text and the confirm button on the UI thread from the
 * names found. The confirmed result reports the count from the same _cameras list. StopAll clears
 * _alive so a detection still in progress drops its results instead of touching the view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DallaTo.Core;

namespace DallaTo.Views.Diagnostics.Tests
{
    /// <summary>
    /// Guía de cámara: detecta los dispositivos de cámara y abre la app Cámara
    /// de Windows para revisar la imagen.
    /// </summary>
    public partial class CameraTest : TestControlBase
    {
        /// <summary>
        /// Names from the last finished detection, already de-duplicated. Confirm_Click reads this
        /// list, so it must match the rows on screen.
        /// </summary>
        private readonly List<string> _cameras = new List<string>();
        /// <summary>
        /// Cleared by StopAll and checked after the background query, so a stopped test does not
        /// update its controls.
        /// </summary>
        private bool _alive = true;

        public CameraTest()
        {
            InitializeComponent();
        }

        protected override void OnTestLoaded()
        {
            ShowInstructions(InstructionsHost);
            // Started without awaiting so loading is not held up. DetectAsync catches its own
            // errors, so the discarded task does not carry an unobserved fault.
            _ = DetectAsync();
        }

        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Runs the same detection again; the rows are rebuilt from scratch, not appended.
            await DetectAsync();
        }

        private async Task DetectAsync()
        {
            try
            {
                // The WMI query runs off the UI thread because it blocks while WMI answers. After
                // the await the method resumes on the UI context it was called from, where the
                // controls can be touched.
                var items = await Task.Run(() =>
                {
                    var list = new List<string>();
                    try
                    {
                        // A device is selected if any one of the four conditions holds. The same
                        // camera can still appear as several entities, which the name check below
                        // collapses.
                        using (var s = new ManagementObjectSearcher(
                            "SELECT Name, Status, PNPDeviceID FROM Win32_PnPEntity WHERE PNPClass='Camera' OR PNPClass='Image' OR Service='usbvideo' OR Service='uvcvideo'"))
                        {
                            foreach (ManagementObject mo in s.Get())
                            {
                                // Convert.ToString turns a missing Name into an empty string, so
                                // Trim cannot fail and the blank check then skips it.
                                string name = Convert.ToString(mo["Name"]).Trim();
                                // Duplicates are dropped ignoring case and the first spelling seen
                                // is kept, so "USB Camera" and "usb camera" give one entry.
                                if (!string.IsNullOrWhiteSpace(name) && !list.Contains(name, StringComparer.OrdinalIgnoreCase))
                                {
                                    list.Add(name);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { Log.Warn("CameraTest WMI: " + ex.Message); }
                    // A WMI failure is only logged, so this list may be empty or partial. The UI
                    // then shows the no-camera message rather than an error.
                    return list;
                });

                // Stops here if StopAll ran while the query was in flight.
                if (!_alive) return;
                _cameras.Clear();
                _cameras.AddRange(items);

                // Old rows are removed first so repeated refreshes never stack duplicates.
                CameraListHost.Children.Clear();
                if (_cameras.Count == 0)
                {
                    EmptyText.Visibility = Visibility.Visible;
                    EmptyText.Text = "No se detectaron camaras integradas o USB. Si tenes una, revisa que este conectada y que Windows la reconozca en el Administrador de dispositivos.";
                    // There is nothing to confirm without a camera; Confirm_Click also checks the
                    // count in case it is reached anyway.
                    ConfirmBtn.IsEnabled = false;
                    StatusText.Text = "Sin camaras detectadas.";
                    return;
                }

                EmptyText.Visibility = Visibility.Collapsed;
                ConfirmBtn.IsEnabled = true;
                foreach (string cam in _cameras)
                {
                    // Each row has three columns. The icon and badge take their natural width, and
                    // the name takes what is left, trimmed with an ellipsis when too long.
                    var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                    Border tile = DiagnosticsUi.IconTile("camera", Ui.ThemeBrush("Accent2Brush", Color.FromRgb(34, 211, 238)),
                        new SolidColorBrush(Color.FromArgb(24, 34, 211, 238)), 32, 9);
                    tile.Margin = new Thickness(0, 0, 10, 0);
                    Grid.SetColumn(tile, 0);
                    row.Children.Add(tile);

                    var name = new TextBlock
                    {
                        Text = cam,
                        Style = DiagnosticsUi.Res("Body"),
                        VerticalAlignment = VerticalAlignment.Center,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    Grid.SetColumn(name, 1);
                    row.Children.Add(name);

                    Border badge = DiagnosticsUi.Badge("Detectada", Ui.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153)),
                        Ui.ThemeBrush("SuccessSoftBrush", Color.FromArgb(31, 52, 211, 153)));
                    Grid.SetColumn(badge, 2);
                    row.Children.Add(badge);

                    CameraListHost.Children.Add(row);
                }

                StatusText.Text = _cameras.Count + " camara(s) detectada(s). Abri la app Camara para revisar imagen, enfoque y color.";
            }
            catch (Exception ex)
            {
                Log.Error("CameraTest", ex);
                // Reached for errors outside the query, such as while building rows; the previous
                // status text is replaced.
                StatusText.Text = "No se pudieron detectar camaras: " + ex.Message;
            }
        }
        private void OpenCamera_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The app is launched through its URI scheme, and UseShellExecute is set because a
                // URI can only be opened through the shell.
                Process.Start(new ProcessStartInfo("microsoft.windows.camera:") { UseShellExecute = true });
                StatusText.Text = "Abriendo la app Camara de Windows. Proba el enfoque y los colores.";
            }
            catch (Exception ex)
            {
                Log.Warn("CameraTest open: " + ex.Message);
                // fallback: abrir privacidad de cámara / settings
                try
                {
                    // If the app cannot be launched, the privacy page is tried next. A failure
                    // there is swallowed and only reported in the status line.
                    Process.Start(new ProcessStartInfo("ms-settings:privacy-webcam") { UseShellExecute = true });
                    StatusText.Text = "No se encontro la app Camara. Abriendo la configuracion de privacidad de camara.";
                }
                catch
                {
                    StatusText.Text = "No se pudo abrir la app Camara de Windows.";
                }
            }
        }

        private void Privacy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo("ms-settings:privacy-webcam") { UseShellExecute = true });
                StatusText.Text = "Abriendo configuracion de privacidad de camara...";
            }
            catch (Exception ex)
            {
                Log.Warn("CameraTest privacy: " + ex.Message);
                // When the settings page cannot be opened, a help page is opened in its place.
                PowerShellRunner.OpenUrl("https://support.microsoft.com/es-es/windows/configurar-la-camara-y-el-microfono-en-windows");
            }
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            if (_cameras.Count == 0)
            {
                StatusText.Text = "No hay camaras detectadas para guardar un resultado.";
                return;
            }
            // Scores 100 whenever any camera was found. The details carry at most the first three
            // names: cameras A, B, C and D give "A | B | C".
            ReportResult(_cameras.Count + " camara(s)", 100, string.Join(" | ", _cameras.Take(3)));
            StatusText.Text = "Resultado guardado: " + _cameras.Count + " camara(s) detectada(s).";
        }

        public override void StopAll()
        {
            // Only flags the control; the query task keeps running and its result is discarded at
            // the _alive check.
            _alive = false;
        }
    }
}
