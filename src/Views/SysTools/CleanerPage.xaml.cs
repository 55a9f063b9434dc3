/*
 * Code-behind for a page that measures junk-file categories, deletes the ones the user picks, runs
 * a DISM plus SFC repair with live output and cancellation, creates a restore point, and saves or
 * removes an automatic cleaning schedule. The first navigation starts LoadAsync once, which reads
 * the drives, then the schedule state, then runs the first scan. Long operations go through
 * SetBusy, which sets the shared _busy flag and toggles the buttons; each click handler returns
 * early while _busy is set, so they do not overlap. Scan and clean results are written into the
 * category view models, and UpdateSelectionSummary rebuilds the clean button and select-all box
 * from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DallaTo.Core;
using DallaTo.Services.SystemTools;

namespace DallaTo.Views.SysTools
{
    public partial class CleanerPage : PageBase
    {
        /// <summary>
        /// One view model per category in CleanerService.Categories, in the same order. The list
        /// shows these objects and the ids sent to the service are read from them.
        /// </summary>
        private readonly List<CleanCategoryVm> _categories = new List<CleanCategoryVm>();
        /// <summary>
        /// True while SetBusy(true) is in effect. Only SetBusy changes it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Makes OnNavigatedTo start the initial load only once per page instance.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// While set, CategoryCheck_Click returns without recomputing the summary. SelectAll_Click
        /// and UpdateSelectionSummary set it around their own bulk changes.
        /// </summary>
        private bool _updatingSelectAll;
        /// <summary>
        /// Stays at MinValue until a scan succeeds. It is only used for the "HH:mm" stamp in the
        /// summary.
        /// </summary>
        private DateTime _lastScan = DateTime.MinValue;

        // Reparación del sistema (DISM + SFC)
        private CancellationTokenSource _repairCts;
        /// <summary>
        /// Holds the repair output shown in RepairLog. AppendRepairLine keeps it bounded.
        /// </summary>
        private readonly StringBuilder _repairBuffer = new StringBuilder();

        public CleanerPage()
        {
            InitializeComponent();

            foreach (CleanCategoryDef c in CleanerService.Categories)
                _categories.Add(new CleanCategoryVm(c));
            CategoriesList.ItemsSource = _categories;

            // Runs before any scan, so the button and select-all box reflect only the categories'
            // starting state.
            UpdateSelectionSummary();
        }

        public override void OnNavigatedTo()
        {
            if (_loaded) return;
            _loaded = true;
            // Fire-and-forget: LoadAsync catches its own exceptions, so nothing escapes this
            // discarded task.
            _ = LoadAsync();
        }

        // -------------------------------------------------------- carga y escaneo
        private async Task LoadAsync()
        {
            try
            {
                SetBusy(true, "Leyendo los discos del equipo...");
                // This inner finally clears busy before the scan. ScanAsync returns immediately
                // while _busy is true, so without this step the first scan would never run.
                try
                {
                    List<DriveUsage> drives = await CleanerService.ListDrivesAsync();
                    DrivesList.ItemsSource = drives;
                }
                finally { SetBusy(false); }

                // RefreshScheduleAsync handles its own errors, so a schedule read failure does not
                // stop the scan that follows.
                await RefreshScheduleAsync();
                await ScanAsync();
            }
            catch (Exception ex)
            {
                Log.Error("Limpiador: carga inicial", ex);
                ToastError("No se pudo preparar la limpieza: " + ex.Message);
                // Clears busy whichever step threw, so the page does not stay locked.
                SetBusy(false);
            }
        }

        private async Task ScanAsync()
        {
            // Skips the scan if another operation holds the page. This covers clicks during a
            // clean or a repair.
            if (_busy) return;
            SetBusy(true, "Analizando archivos basura. Puede tardar unos segundos...");
            try
            {
                Dictionary<string, long> scan = await CleanerService.ScanAsync();

                long total = 0;
                int withData = 0;
                foreach (CleanCategoryVm c in _categories)
                {
                    long size;
                    // A category missing from the scan result keeps size 0. For example, three
                    // categories and a result holding only one id with 5 MB give total 5 MB and
                    // the text "1 de 3".
                    scan.TryGetValue(c.Id, out size);
                    c.SizeBytes = size;
                    total += size;
                    if (size > 0) withData++;
                }

                _lastScan = DateTime.Now;
                TotalText.Text = Ui.FormatBytes(total);
                SummaryText.Text = "Análisis: " + withData + " de " + _categories.Count
                                   + " categorías con archivos · actualizado a las "
                                   + _lastScan.ToString("HH:mm") + ".";
                StatusText.Text = "Análisis completo. Elegí qué limpiar y presioná «Limpiar seleccionados».";

                Log.Info("Analisis de limpieza: " + Ui.FormatBytes(total) + " recuperables.");
                // Refreshes the clean button with the new sizes. The finally block's
                // SetBusy(false) refreshes it again once _busy is cleared.
                UpdateSelectionSummary();
            }
            catch (Exception ex)
            {
                Log.Error("Analizando archivos basura", ex);
                StatusText.Text = "✖ No se pudo completar el análisis: " + ex.Message;
                ToastError("No se pudo analizar el disco.");
            }
            finally { SetBusy(false); }
        }

        private async void Scan_Click(object sender, RoutedEventArgs e)
        {
            await ScanAsync();
        }

        // -------------------------------------------------------------- limpiar
        private async void Clean_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;

            // Selected categories with zero bytes are left out, so the service only receives ids
            // that the last scan found data for.
            List<CleanCategoryVm> selected = _categories.Where(c => c.Selected && c.SizeBytes > 0).ToList();
            if (selected.Count == 0)
            {
                Toast("Seleccioná al menos una categoría con archivos para limpiar.", "info");
                return;
            }

            // Approximate total from the last scan, not from the disk right now.
            long total = selected.Sum(c => c.SizeBytes);
            var names = new StringBuilder();
            int shown = 0;
            foreach (CleanCategoryVm c in selected)
            {
                // At most four names are listed. With six selected the text is "A, B, C, D, …" and
                // the loop stops at the fifth.
                if (shown >= 4) { names.Append(", …"); break; }
                if (shown > 0) names.Append(", ");
                names.Append(c.Name);
                shown++;
            }

            bool go = await Ui.ConfirmAsync(
                "Limpiar archivos basura",
                "Se van a borrar aproximadamente " + Ui.FormatBytes(total) + " de: "
                + names.ToString() + "." + Environment.NewLine + Environment.NewLine
                + "Si incluís la papelera de reciclaje, ese contenido no se puede recuperar."
                + " ¿Continuar?",
                "Limpiar", "Cancelar", true);
            if (!go) return;

            SetBusy(true, "Limpiando archivos seleccionados...");
            try
            {
                // Created on the UI thread, so each progress message comes back there and can set
                // StatusText directly.
                var progress = new Progress<string>(msg => StatusText.Text = msg);
                List<string> ids = selected.Select(c => c.Id).ToList();
                CleanResult r = await CleanerService.CleanAsync(ids, progress);

                // Actualiza en pantalla lo que realmente queda en cada categoría.
                if (r.SizesAfter != null)
                {
                    // Only ids present in SizesAfter are updated. Other categories keep their
                    // scanned size, and all of this is skipped when SizesAfter is null.
                    foreach (CleanCategoryVm c in _categories)
                    {
                        long after;
                        if (r.SizesAfter.TryGetValue(c.Id, out after)) c.SizeBytes = after;
                    }
                }
                // Sums every category, selected or not. The clean button itself is refreshed by
                // SetBusy(false) in the finally block.
                RecalcTotal();

                if (r.Ok)
                {
                    StatusText.Text = "✔ " + r.Message;
                    SummaryText.Text = "Última limpieza: " + r.Message + " (" + DateTime.Now.ToString("HH:mm") + ").";
                    ToastSuccess(r.Message);
                    Log.Info("Limpieza completada: " + r.Message);
                }
                else
                {
                    // Falls back to a fixed text when the service gives no message.
                    StatusText.Text = "✖ " + (r.Message ?? "No se pudo limpiar.");
                    ToastError(r.Message ?? "No se pudo limpiar.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Limpiando archivos basura", ex);
                ToastError("Error al limpiar: " + ex.Message);
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Totals all categories regardless of selection. It matches what ScanAsync shows in
        /// TotalText.
        /// </summary>
        private void RecalcTotal()
        {
            long total = _categories.Sum(c => c.SizeBytes);
            TotalText.Text = Ui.FormatBytes(total);
        }

        // -------------------------------------------------------------- reparar
        private async void Repair_Click(object sender, RoutedEventArgs e)
        {
            // The repair is refused while any other operation is running.
            if (_busy) return;

            bool go = await Ui.ConfirmAsync(
                "Reparar archivos del sistema",
                "Se van a ejecutar DISM /RestoreHealth y SFC /scannow, las herramientas oficiales de Windows."
                + Environment.NewLine + Environment.NewLine
                + "Puede tardar entre 10 y 30 minutos y necesita conexión a internet. Podés seguir usando la PC,"
                + " pero no cierres DallaTo. ¿Empezar ahora?",
                "Reparar", "Cancelar", false);
            if (!go) return;

            // A fresh token source for each run. CancelRepair_Click cancels it, and the finally
            // block disposes it and sets it to null, so a cancel click after the run does nothing.
            _repairCts = new CancellationTokenSource();
            // Clears the output left from a previous run before new lines arrive.
            _repairBuffer.Clear();
            RepairLog.Text = "";
            RepairLog.Visibility = Visibility.Visible;
            CancelRepairButton.Visibility = Visibility.Visible;
            RepairStatus.Text = "Preparando la reparación...";
            SetBusy(true, "Reparando archivos del sistema (DISM + SFC)...");

            try
            {
                // Each progress line is delivered on the UI thread to AppendRepairLine, which
                // updates both the log and RepairStatus.
                var progress = new Progress<string>(AppendRepairLine);
                RepairResult r = await CleanerService.RunRepairAsync(progress, _repairCts.Token);

                // Cancelled is checked before Ok, so a cancelled run never shows the success or
                // error toast.
                if (r.Cancelled)
                {
                    RepairStatus.Text = "Reparación cancelada.";
                    StatusText.Text = "Reparación cancelada.";
                }
                else if (r.Ok)
                {
                    RepairStatus.Text = "✔ " + r.Message;
                    StatusText.Text = "Reparación terminada en " + r.ElapsedSeconds + " s.";
                    // Toast text is shortened with Ui.Truncate. RepairStatus keeps the full
                    // message.
                    ToastSuccess("Reparación terminada. " + Ui.Truncate(r.Message, 150));
                }
                else
                {
                    RepairStatus.Text = "✖ " + r.Message;
                    StatusText.Text = "La reparación terminó con errores.";
                    ToastError(Ui.Truncate(r.Message, 160));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Reparando archivos del sistema", ex);
                RepairStatus.Text = "✖ Error: " + ex.Message;
                ToastError("Error durante la reparación.");
            }
            finally
            {
                // Dispose and null happen together, which is what CancelRepair_Click's null check
                // relies on.
                if (_repairCts != null) { _repairCts.Dispose(); _repairCts = null; }
                CancelRepairButton.Visibility = Visibility.Collapsed;
                SetBusy(false);
            }
        }

        private void CancelRepair_Click(object sender, RoutedEventArgs e)
        {
            // Null when no repair is running.
            if (_repairCts == null) return;
            RepairStatus.Text = "Cancelando la reparación...";
            // Only requests cancellation. The running RunRepairAsync call decides when to stop and
            // reports Cancelled.
            try { _repairCts.Cancel(); } catch { /* ya cancelado */ }
        }

        /// <summary>Acumula la línea y la deja como «último estado» sobre la barra.</summary>
        private void AppendRepairLine(string line)
        {
            // Blank lines are dropped from both the log and the status line.
            if (string.IsNullOrWhiteSpace(line)) return;

            _repairBuffer.AppendLine(line);

            // Recorta el buffer si creciera demasiado.
            const int maxChars = 24 * 1000;
            // Once the buffer passes 24,000 chars, only the last 18,000 are kept. For example,
            // 24,050 chars means Substring starts at 6,050. The 6,000-char margin stops it from
            // trimming again on every new line.
            if (_repairBuffer.Length > maxChars)
            {
                string keep = _repairBuffer.ToString();
                keep = keep.Substring(keep.Length - (maxChars - 6000));
                _repairBuffer.Clear();
                _repairBuffer.Append(keep);
            }

            // The whole buffer is reassigned on every line, so the log text is always at most a
            // little over 24,000 chars.
            RepairLog.Text = _repairBuffer.ToString();
            try { RepairLog.ScrollToEnd(); } catch { }

            // Lines over 170 chars become their first 167 chars plus "…", which is 168 chars.
            string status = line.Length > 170 ? line.Substring(0, 167) + "…" : line;
            // Skips the assignment when the text is unchanged.
            if (status != RepairStatus.Text) RepairStatus.Text = status;
        }

        // ------------------------------------------------- punto de restauración
        private async void RestorePoint_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // This handler does not call SetBusy, so _busy stays false and only this button is
            // disabled. The finally block enables it again unless another operation has made the
            // page busy meanwhile.
            RestorePointButton.IsEnabled = false;
            RestoreStatus.Text = "Creando punto de restauración...";
            try
            {
                ProcessResult r = await RestorePointService.CreateAsync("DallaTo - Limpieza");
                string output = r.Output ?? "";
                // Success needs Ok, "OK" somewhere in the output, and no "ERROR" anywhere, all
                // compared case-insensitively. A null Output counts as "" and so fails.
                if (r.Ok && output.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0
                         && output.IndexOf("ERROR", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    RestoreStatus.Text = "✔ Punto de restauración creado.";
                    ToastSuccess("Punto de restauración creado.");
                }
                else
                {
                    RestoreStatus.Text = "✖ " + Ui.Truncate(output, 180);
                    ToastError("No se pudo crear el punto de restauración. Revisá que la "
                               + "Protección del sistema esté activada.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Creando punto de restauracion", ex);
                RestoreStatus.Text = "✖ " + ex.Message;
                ToastError("Error al crear el punto de restauración.");
            }
            finally { RestorePointButton.IsEnabled = !_busy; }
        }

        // ----------------------------------------------------------- programación
        private async void Schedule_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            // Read before SetBusy disables the combo. A value of 0 or -1 removes the schedule, 1
            // means weekly, and 2 or more means monthly.
            int idx = FrequencyCombo.SelectedIndex;
            // Unlike Clean_Click, this keeps selected categories even when their scanned size is
            // 0.
            List<string> ids = _categories.Where(c => c.Selected).Select(c => c.Id).ToList();
            SetBusy(true, "Guardando la limpieza automática...");
            try
            {
                ProcessResult r;
                if (idx <= 0)
                {
                    r = await CleanerService.RemoveScheduleAsync();
                }
                else
                {
                    string freq = idx == 1 ? "semanal" : "mensual";
                    r = await CleanerService.ApplyScheduleAsync(freq, ids);
                }

                if (r.Ok)
                {
                    ToastSuccess(idx <= 0 ? "Limpieza automática desactivada."
                                          : "Limpieza automática programada.");
                    // Re-reads the task state only on success, which also resets the combo to what
                    // is actually scheduled.
                    await RefreshScheduleAsync();
                }
                else
                {
                    // Shows StdErr when it has text, otherwise the standard output.
                    string detail = !string.IsNullOrWhiteSpace(r.StdErr) ? r.StdErr : r.Output;
                    ToastError("No se pudo programar la tarea: " + Ui.Truncate(detail, 170));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Programando limpieza automatica", ex);
                ToastError("Error al programar la limpieza: " + ex.Message);
            }
            finally { SetBusy(false); }
        }

        private async Task RefreshScheduleAsync()
        {
            try
            {
                CleanScheduleStatus st = await CleanerService.GetScheduleStatusAsync();
                if (st.Active)
                {
                    // Any frequency other than "mensual" is shown as weekly and maps the combo to
                    // index 1.
                    ScheduleStatus.Text = "Activa · " + (st.Frequency == "mensual" ? "cada 4 semanas" : "semanal")
                                          + (string.IsNullOrEmpty(st.LastRun) ? " · todavía no corrió."
                                                                              : " · última ejecución: " + st.LastRun + ".");
                    // La frecuencia del combo queda recordada: 1=semanal, 2=mensual.
                    FrequencyCombo.SelectedIndex = st.Frequency == "mensual" ? 2 : 1;
                }
                else
                {
                    ScheduleStatus.Text = "Desactivada. Programala para que Windows limpie solo, sin abrir la app.";
                    // Index 0 is the "off" choice that Schedule_Click treats as remove.
                    FrequencyCombo.SelectedIndex = 0;
                }
            }
            catch (Exception ex)
            {
                // Failure is logged only as a warning, and the combo keeps its current index.
                Log.Warn("Estado de limpieza automatica: " + ex.Message);
                ScheduleStatus.Text = "No se pudo leer el estado de la tarea programada.";
            }
        }

        // ------------------------------------------------------------ seleccionar
        private void CategoryCheck_Click(object sender, RoutedEventArgs e)
        {
            // Ignored while code is changing selections in bulk.
            if (_updatingSelectAll) return;
            UpdateSelectionSummary();
        }

        private void SelectAll_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is nullable, so only an explicit true selects all. Null or false clears
            // every category.
            bool on = SelectAllCheck.IsChecked == true;
            _updatingSelectAll = true;
            try
            {
                // Each view model is changed here, so UpdateSelectionSummary runs once afterward
                // instead of once per item.
                foreach (CleanCategoryVm c in _categories) c.Selected = on;
            }
            finally { _updatingSelectAll = false; }
            UpdateSelectionSummary();
        }

        private void UpdateSelectionSummary()
        {
            List<CleanCategoryVm> checkedItems = _categories.Where(c => c.Selected).ToList();
            long selectedBytes = checkedItems.Sum(c => c.SizeBytes);

            // Counts only checked categories. For example, two checked with 0 and 3 MB show
            // "Limpiar" plus 3 MB formatted by Ui.FormatBytes.
            CleanButton.Content = selectedBytes > 0 ? "Limpiar " + Ui.FormatBytes(selectedBytes) : "Limpiar seleccionados";
            // Disabled while busy, and also when every checked category has zero bytes.
            CleanButton.IsEnabled = !_busy && checkedItems.Count > 0 && selectedBytes > 0;

            _updatingSelectAll = true;
            try
            {
                // An empty category list leaves the box unchecked, because All would be true on an
                // empty set.
                SelectAllCheck.IsChecked = _categories.Count > 0 && _categories.All(c => c.Selected);
            }
            finally { _updatingSelectAll = false; }
        }

        private void SetBusy(bool busy, string message = null)
        {
            _busy = busy;
            if (ScanButton != null) ScanButton.IsEnabled = !busy;
            if (RepairButton != null) RepairButton.IsEnabled = !busy;
            if (RestorePointButton != null) RestorePointButton.IsEnabled = !busy;
            if (ScheduleButton != null) ScheduleButton.IsEnabled = !busy;
            if (FrequencyCombo != null) FrequencyCombo.IsEnabled = !busy;
            if (ProgressBar != null) ProgressBar.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            // A null message leaves the current status text in place, so a finished operation's
            // result stays visible.
            if (message != null && StatusText != null) StatusText.Text = message;

            // The clean button depends on _busy, so it is only recomputed when the page becomes
            // free again.
            if (!busy) UpdateSelectionSummary();
        }
    }
}
