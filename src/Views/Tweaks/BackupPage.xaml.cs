/*
 * Shows the tweaks the app has applied and the backups it has saved. From here the user can undo
 * one tweak, undo all of them, restore a single backup's saved values, or create a Windows restore
 * point. RefreshAll rebuilds both lists from AppState and Catalog into private view-model rows and
 * updates the counters. Every action handler calls it in its finally block, so the page matches
 * the stored state after either success or failure. A shared _running flag keeps actions from
 * overlapping and stops change events from refreshing mid-operation, while _visible limits those
 * refreshes to when the page is shown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DallaTo.Core;

namespace DallaTo.Views.Tweaks
{
    public partial class BackupPage : PageBase
    {
        /// <summary>
        /// Set while an action runs; the handlers that start actions return early when it is set,
        /// and each clears it in finally.
        /// </summary>
        private bool _running;
        /// <summary>
        /// True between OnNavigatedTo and OnNavigatedFrom; OnTweakChanged checks it so a hidden
        /// page does not rebuild its lists.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// Counts progress messages starting with "Revirtiendo " during undo-all; with _revertTotal
        /// it gives the bar percentage, e.g. 3 of 8 gives 37.5.
        /// </summary>
        private int _revertDone;
        private int _revertTotal;
        public BackupPage()
        {
            InitializeComponent();
            // Engine changes made from other pages reach OnTweakChanged through this subscription.
            TweakEngine.TweakChanged += OnTweakChanged;
        }
        /// <summary>
        /// Rebuilds on every arrival, since state may have changed while the page was away.
        /// </summary>
        public override void OnNavigatedTo() { _visible = true; RefreshAll(); }
        public override void OnNavigatedFrom() { _visible = false; }

        private void RefreshAll()
        {
            // Returns without work if the named list control is not there yet.
            if (AppliedList == null) return;

            // Cambios aplicados por Obroren.
            var applied = AppState.Instance.Applied.OrderByDescending(a => ParseDate(a.AppliedAt)).ToList();
            // Rows are built newest first; entries whose date cannot be parsed get
            // DateTime.MinValue and fall to the end.
            var appliedRows = new List<AppliedVm>();
            foreach (var a in applied)
            {
                var def = Catalog.Instance.Get(a.Id);
                // The applied entry's own Name and Category win; otherwise the catalog definition
                // is used, then the id, and risk defaults to "seguro" when the tweak is not in the
                // catalog.
                appliedRows.Add(new AppliedVm
                {
                    Id = a.Id,
                    Name = string.IsNullOrWhiteSpace(a.Name) ? (def != null ? def.Name : a.Id) : a.Name,
                    Category = a.Category ?? (def != null ? def.Category : ""),
                    Risk = def != null ? def.Risk : "seguro",
                    RiskLabel = def != null ? def.RiskLabel : "Seguro",
                    SubText = (a.Category ?? (def != null ? def.Category : "")) + " · " + (def != null && def.ActionOnly ? "acción" : "aplicado") + " el " + FormatDate(a.AppliedAt),
                    BackupId = a.BackupId
                });
            }
            AppliedList.ItemsSource = appliedRows;
            AppliedEmpty.Visibility = appliedRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            AppliedStatText.Text = appliedRows.Count.ToString(CultureInfo.InvariantCulture);
            // Disabled when there is nothing to undo or an action is still running.
            UndoAllButton.IsEnabled = appliedRows.Count > 0 && !_running;
            AppliedSubtitle.Text = appliedRows.Count == 0
                ? "Los cambios que Obroren aplicó y puede deshacer."
                : appliedRows.Count + (appliedRows.Count == 1 ? " cambio registrado" : " cambios registrados") + " · podés revertirlos de a uno o todos juntos.";

            // Backups guardados.
            var backups = AppState.Instance.ListBackups();
            var backupRows = new List<BackupVm>();
            foreach (var b in backups)
            {
                // Null records and null values are skipped rather than shown as empty rows.
                if (b == null) continue;
                var values = new List<BackupValueVm>();
                foreach (var v in b.Values ?? new List<BackupValue>())
                {
                    if (v == null) continue;
                    // Each line reads shortened-path\name = description, built by ShortPath and
                    // DescribeValue.
                    var line = ShortPath(v.Path) + "\\" + v.Name + "  =  " + DescribeValue(v);
                    values.Add(new BackupValueVm { Text = line });
                }
                // The total includes resource files, though only registry values are listed, so
                // the label's count can exceed the lines shown.
                int total = values.Count + (b.ResourceFiles != null ? b.ResourceFiles.Count : 0);
                backupRows.Add(new BackupVm
                {
                    Record = b,
                    TweakName = string.IsNullOrWhiteSpace(b.TweakName) ? b.TweakId : b.TweakName,
                    SubText = "Guardado el " + FormatDate(b.CreatedAt) + " · " + total + (total == 1 ? " valor" : " valores"),
                    DetailLabel = "Ver " + (total == 1 ? "el valor guardado" : "los " + total + " valores guardados"),
                    Values = values
                });
            }
            BackupsList.ItemsSource = backupRows;
            BackupsEmpty.Visibility = backupRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            BackupsStatText.Text = backupRows.Count.ToString(CultureInfo.InvariantCulture);

            // Because applied is sorted descending, index 0 is the most recent change.
            LastChangeText.Text = applied.Count == 0 ? "Sin cambios" : FormatDate(applied[0].AppliedAt);
        }

        /// <summary>
        /// With RoundtripKind a UTC or offset marker keeps its kind; with a null provider the
        /// current culture parses. Null or unparseable text yields DateTime.MinValue.
        /// </summary>
        private static DateTime ParseDate(string text)
        {
            DateTime d;
            return DateTime.TryParse(text, null, DateTimeStyles.RoundtripKind, out d) ? d : DateTime.MinValue;
        }
        /// <summary>
        /// Turns the MinValue sentinel from ParseDate into a readable "unknown date" text.
        /// </summary>
        private static string FormatDate(string text)
        {
            var d = ParseDate(text);
            return d == DateTime.MinValue ? "fecha desconocida" : d.ToString("dd/MM/yyyy HH:mm");
        }
        private static string ShortPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";
            var p = path.Replace("HKEY_LOCAL_MACHINE", "HKLM").Replace("HKEY_CURRENT_USER", "HKCU");
            // Longer than 58 characters keeps the ellipsis plus the last 57, so a 70-character
            // path becomes 58 characters ending in the value's own key.
            if (p.Length > 58) p = "…" + p.Substring(p.Length - 57);
            return p;
        }
        private static string DescribeValue(BackupValue value)
        {
            if (value == null) return "";
            // The checks run in order: a value that did not exist comes first, multi-values are
            // joined with " | ", binary shows only its kind, and anything else shows the plain
            // value.
            if (!value.Existed) return "(no existía, se borra al revertir)";
            if (value.MultiValue != null) return string.Join(" | ", value.MultiValue);
            if (!string.IsNullOrEmpty(value.Binary)) return "binario (" + value.Kind + ")";
            return value.Value ?? "";
        }

        private async void RevertOne_Click(object sender, RoutedEventArgs e)
        {
            // The row button's DataContext is the AppliedVm bound to that row.
            var item = (sender as Button)?.DataContext as AppliedVm;
            if (item == null || _running) return;
            _running = true;
            try
            {
                // Catalog tweaks revert through TweakEngine; failure detail is cut to 120
                // characters for the toast.
                var def = Catalog.Instance.Get(item.Id);
                if (def != null)
                {
                    var result = await TweakEngine.RevertAsync(def);
                    if (result.Ok) ToastSuccess("Revertido: " + item.Name);
                    else ToastError("No se pudo revertir «" + item.Name + "»." + (string.IsNullOrWhiteSpace(result.Detail) ? "" : " " + Ui.Truncate(result.Detail, 120)));
                }
                else
                {
                    // Tweak fuera del catálogo: se restaura su backup directamente.
                    RestoreRecordValues(AppState.Instance.GetApplied(item.Id) != null ? AppState.Instance.GetApplied(item.Id).BackupId : item.BackupId);
                    // For tweaks outside the catalog, the BackupId from current state is preferred
                    // over the row's copy, then the tweak is marked reverted.
                    AppState.Instance.MarkReverted(item.Id);
                    ToastSuccess("Revertido: " + item.Name);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Backups: revirtiendo " + item.Id, ex);
                ToastError("No se pudo revertir ese tweak.");
            }
            finally { _running = false; RefreshAll(); }
        }

        private async void UndoAll_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            // Read before confirmation; it becomes the denominator for the progress bar.
            int count = AppState.Instance.AppliedCount;
            if (count == 0) { Toast("No hay tweaks aplicados para deshacer.", "info"); return; }
            bool confirm = await Ui.ConfirmAsync("Deshacer todos los cambios",
                "Se van a revertir " + count + " tweaks aplicados y volver el registro a como estaba antes de cada uno.\n\nLos backups se conservan. Esta acción puede tardar unos segundos.",
                "Deshacer todo", "Cancelar", true);
            if (!confirm) return;
            _running = true;
            _revertDone = 0;
            _revertTotal = count;
            RunPanel.Visibility = Visibility.Visible;
            RunProgress.IsIndeterminate = false;
            RunProgress.Value = 0;
            RunStatus.Text = "Revirtiendo 0 de " + count + " tweaks…";
            UndoAllButton.IsEnabled = false;
            try
            {
                // Progress<T> created on the UI thread posts its callbacks there, so the controls
                // can be updated directly. Only "Revirtiendo " messages advance the bar; other
                // messages just replace the status text.
                var progress = new Progress<string>(message =>
                {
                    if (string.IsNullOrWhiteSpace(message)) return;
                    if (message.StartsWith("Revirtiendo ", StringComparison.OrdinalIgnoreCase))
                    {
                        _revertDone++;
                        // Math.Min keeps the bar at 100 if more step messages arrive than the
                        // count read earlier.
                        RunProgress.Value = _revertTotal > 0 ? Math.Min(100, _revertDone * 100.0 / _revertTotal) : 0;
                    }
                    RunStatus.Text = message;
                });
                int reverted = await TweakEngine.RevertAllAsync(progress);
                // Fills the bar whatever number of step messages actually arrived.
                RunProgress.Value = 100;
                RunStatus.Text = "Listo: se revirtieron " + reverted + " tweaks.";
                ToastSuccess("Deshecho: se revirtieron " + reverted + " tweaks. Los backups quedan guardados.");
            }
            catch (Exception ex)
            {
                Log.Error("Backups: deshaciendo todo", ex);
                RunStatus.Text = "Error al deshacer los cambios: " + ex.Message;
                ToastError("No se pudieron deshacer todos los cambios.");
            }
            finally { _running = false; RefreshAll(); }
        }

        private async void RestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button)?.DataContext as BackupVm;
            // A row without its BackupRecord has nothing to restore, so it is ignored.
            if (item == null || item.Record == null || _running) return;
            bool confirm = await Ui.ConfirmAsync("Restaurar backup",
                "Se van a devolver los valores guardados de «" + item.TweakName + "».\n\nSi el tweak está aplicado, también se marca como desactivado.",
                "Restaurar valores", "Cancelar", false);
            if (!confirm) return;
            _running = true;
            try
            {
                RestoreRecordValues(item.Record.Id);
                // Values are restored even when the tweak is not applied; only an applied tweak is
                // also marked reverted.
                if (AppState.Instance.IsApplied(item.Record.TweakId))
                    AppState.Instance.MarkReverted(item.Record.TweakId);
                ToastSuccess("Backup restaurado: " + item.TweakName);
                Log.Info("Backup restaurado desde la UI: " + item.Record.TweakId);
            }
            catch (Exception ex)
            {
                Log.Error("Backups: restaurando " + item.Record.TweakId, ex);
                ToastError("No se pudo restaurar ese backup.");
            }
            finally { _running = false; RefreshAll(); }
        }

        /// <summary>
        /// A missing id or a record that cannot be loaded is a silent no-op.
        /// </summary>
        private static void RestoreRecordValues(string backupId)
        {
            if (string.IsNullOrEmpty(backupId)) return;
            var record = AppState.Instance.LoadBackup(backupId);
            if (record == null) return;
            var values = record.Values ?? new List<BackupValue>();
            // Values are handled in reverse of saved order, so if one key appears twice, the entry
            // saved first is handled last.
            foreach (var v in values.Reverse<BackupValue>()) RegistryUtil.Restore(v);
        }

        private async void CreateRestorePoint_Click(object sender, RoutedEventArgs e)
        {
            if (_running) return;
            _running = true;
            RunPanel.Visibility = Visibility.Visible;
            // Restore point creation reports no steps, so the bar runs indeterminate.
            RunProgress.IsIndeterminate = true;
            RunStatus.Text = "Creando punto de restauración de Windows… puede tardar unos segundos.";
            // RefreshAll in finally re-enables this button based on the applied count.
            UndoAllButton.IsEnabled = false;
            try
            {
                var result = await RestorePointService.CreateAsync("DallaTo - punto manual");
                // A null result is treated the same as a failed one.
                if (result != null && result.Ok)
                {
                    RunStatus.Text = "Punto de restauración creado.";
                    RunProgress.IsIndeterminate = false;
                    RunProgress.Value = 100;
                    ToastSuccess("Punto de restauración creado.");
                }
                else
                {
                    RunStatus.Text = "No se pudo crear el punto de restauración. Revisá que la Protección del sistema esté activa.";
                    RunProgress.IsIndeterminate = false;
                    RunProgress.Value = 0;
                    ToastError("Windows no pudo crear el punto de restauración.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Backups: punto de restauracion", ex);
                RunStatus.Text = "Error al crear el punto de restauración: " + ex.Message;
                RunProgress.IsIndeterminate = false;
                RunProgress.Value = 0;
                ToastError("No se pudo crear el punto de restauración.");
            }
            finally { _running = false; RefreshAll(); }
        }

        private void OpenBackupsFolder_Click(object sender, RoutedEventArgs e) { Ui.OpenFolder(Storage.BackupsDir); }
        private void OpenLogsFolder_Click(object sender, RoutedEventArgs e) { Ui.OpenFolder(Storage.LogsDir); }
        private void GotoTweaks_Click(object sender, RoutedEventArgs e) { Navigate("tweaks", null); }

        private void OnTweakChanged(TweakDef tweak, bool applied)
        {
            // Any change triggers a full rebuild; the tweak and applied arguments are not used.
            if (!_visible || _running) return;
            // The refresh goes through Ui.RunOnUi, so this handler does not touch controls itself.
            Ui.RunOnUi(RefreshAll);
        }

        /// <summary>
        /// A row of the applied list; BackupId is kept for the revert path used when the tweak is
        /// not in the catalog.
        /// </summary>
        private sealed class AppliedVm
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Category { get; set; }
            public string Risk { get; set; }
            public string RiskLabel { get; set; }
            public string SubText { get; set; }
            public string BackupId { get; set; }
        }
        private sealed class BackupValueVm { public string Text { get; set; } }
        /// <summary>
        /// A row of the backups list; it keeps the whole record so RestoreBackup_Click can use its
        /// Id and TweakId.
        /// </summary>
        private sealed class BackupVm
        {
            public BackupRecord Record { get; set; }
            public string TweakName { get; set; }
            public string SubText { get; set; }
            public string DetailLabel { get; set; }
            public List<BackupValueVm> Values { get; set; }
        }
    }
}
