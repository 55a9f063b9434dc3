/*
 * Shows a catalog of installable programs, filtered by category and search text, and marks which
 * ones are already installed. On first navigation it reads the installed-program list once and
 * matches each definition against it; a refresh button and a delayed re-check after a successful
 * install reuse the same routine. Each install gets its own cancellation source, stored by program
 * id so the cancel button can find it and a second click on the same program is ignored. Progress
 * reports update that program's view model, and the finally block always clears the busy state and
 * removes and disposes the source.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DallaTo.Core;
using DallaTo.Services.SystemTools;

namespace DallaTo.Views.SysTools
{
    /// <summary>Instalador: descarga los programas de base por su instalador
    /// oficial.</summary>
    public partial class ProgramsPage : PageBase
    {
        private bool _ready;
        /// <summary>
        /// Makes OnNavigatedTo start detection only on the first visit, not on every return to the
        /// page.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Stops overlapping detections: a refresh click or delayed re-check that arrives
        /// mid-detection simply returns.
        /// </summary>
        private bool _detecting;
        private readonly List<ProgramVm> _items = new List<ProgramVm>();
        /// <summary>
        /// Holds one entry per active install, added in Install_Click and removed in its finally
        /// block; Cancel_Click looks entries up here.
        /// </summary>
        private readonly Dictionary<string, CancellationTokenSource> _downloads = new Dictionary<string, CancellationTokenSource>();
        private string _category = "";

        public ProgramsPage()
        {
            InitializeComponent();
            BuildFilters();
            foreach (ProgramDef p in ProgramsService.Programs)
                _items.Add(new ProgramVm(p));

            _ready = true;
            ApplyFilter();
            // -1 means nothing has been detected yet, so only the total is shown, e.g. "12
            // programas".
            UpdateInstalledSummary(-1);
        }

        public override void OnNavigatedTo()
        {
            if (_loaded) return;   // solo la primera vez que se abre
            _loaded = true;
            // Started without awaiting, so navigation returns at once while detection runs and
            // updates the page when it finishes.
            RefreshDetectionsAsync(false);
        }

        // ------------------------------------------------------------ filtros

        private void BuildFilters()
        {
            var categories = new List<string> { "" };
            // Categories appear in the order each is first met among the programs; List.Contains
            // compares them with case-sensitive default string equality.
            foreach (ProgramDef p in ProgramsService.Programs)
                if (!categories.Contains(p.Category)) categories.Add(p.Category);

            foreach (string cat in categories)
            {
                var rb = new RadioButton
                {
                    Content = string.IsNullOrEmpty(cat) ? "Todos" : cat,
                    Style = (Style)FindResource("FilterChip"),
                    GroupName = "program-cat",
                    Tag = cat
                };
                rb.Checked += Filter_Checked;
                // The Checked event raised here is ignored because _ready is still false; the
                // constructor filters once afterward.
                if (string.IsNullOrEmpty(cat)) rb.IsChecked = true;
                FilterPanel.Children.Add(rb);
            }
        }

        private void Filter_Checked(object sender, RoutedEventArgs e)
        {
            // The chip's Tag holds the category, and the empty string means all categories.
            if (!(sender is RadioButton rb) || !_ready) return;
            _category = rb.Tag as string ?? "";
            ApplyFilter();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            bool empty = string.IsNullOrEmpty(SearchBox.Text);
            if (SearchPlaceholder != null) SearchPlaceholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            if (ClearSearchButton != null) ClearSearchButton.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            if (_ready) ApplyFilter();
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = "";
            SearchBox.Focus();
        }

        private void ApplyFilter()
        {
            string search = (SearchBox.Text ?? "").Trim().ToLowerInvariant();
            var visible = new List<ProgramVm>();

            foreach (ProgramVm it in _items)
            {
                if (!string.IsNullOrEmpty(_category) &&
                    !string.Equals(it.Category, _category, StringComparison.OrdinalIgnoreCase)) continue;

                if (search.Length > 0)
                {
                    string hay = (it.Name + " " + it.Description + " " + it.Category).ToLowerInvariant();
                    if (hay.IndexOf(search, StringComparison.Ordinal) < 0) continue;
                }

                visible.Add(it);
            }

            // A new list is assigned each time; filtering never changes the installed count, which
            // comes from detection.
            ProgramsList.ItemsSource = visible;
            ResultText.Text = visible.Count + " de " + _items.Count + " programas";
            EmptyState.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ----------------------------------------------------------- detección

        private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            await RefreshDetectionsAsync(true);
        }

        /// <summary>Lee la lista de programas instalados y marca los que ya están instalados.</summary>
        private async Task RefreshDetectionsAsync(bool showToast)
        {
            // The guard is checked and set synchronously, before the first await, so two calls
            // from the UI thread cannot both pass.
            if (_detecting) return;
            _detecting = true;
            if (RefreshButton != null) RefreshButton.IsEnabled = false;
            if (InstalledCountText != null) InstalledCountText.Text = "detectando...";

            try
            {
                // The installed list is read once and shared by every Detect call below, instead
                // of being read again per program.
                List<InstalledProgram> installed = await ProgramsService.ListInstalledAsync();
                int count = 0;
                foreach (ProgramVm vm in _items)
                {
                    ProgramDetection d = ProgramsService.Detect(vm.Def, installed);
                    vm.Installed = d.Installed;
                    // A version appears only when the program is found and reports one, e.g.
                    // "v1.2"; otherwise the text is cleared.
                    vm.DetectedText = d.Installed && !string.IsNullOrEmpty(d.Version) ? "v" + d.Version : "";
                    if (d.Installed) count++;
                }

                UpdateInstalledSummary(count);
                if (showToast)
                    Toast("Detección actualizada: " + count + " de " + _items.Count + " programas ya instalados.", "info");
            }
            catch (Exception ex)
            {
                Log.Error("Detectando programas instalados", ex);
                // On failure the summary shows "0 de N instalados" rather than keeping
                // "detectando...".
                UpdateInstalledSummary(0);
                if (showToast) ToastError("No se pudo leer la lista de programas instalados.");
            }
            finally
            {
                _detecting = false;
                if (RefreshButton != null) RefreshButton.IsEnabled = true;
            }
        }

        /// <summary>count negativo = aún no se detectó nada (solo conteo total).</summary>
        private void UpdateInstalledSummary(int count)
        {
            if (InstalledCountText == null) return;
            if (count < 0)
                InstalledCountText.Text = _items.Count + " programas";
            else
                InstalledCountText.Text = count + " de " + _items.Count + " instalados";
        }

        // ----------------------------------------------------------- descargas

        private async void Install_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            var vm = btn.Tag as ProgramVm;
            // A program that is already installing, or still has an entry in _downloads, ignores
            // further clicks.
            if (vm == null || vm.IsBusy || _downloads.ContainsKey(vm.Id)) return;

            var cts = new CancellationTokenSource();
            // Registered before any await so Cancel_Click can reach it as soon as the install
            // starts.
            _downloads[vm.Id] = cts;

            vm.IsBusy = true;
            vm.Percent = 0;
            vm.StatusKind = "running";
            vm.StatusText = vm.MustOpenWeb ? "Abriendo el sitio oficial..." : "Preparando la descarga...";

            // Progress<T> is created on the UI thread, so its callback runs there and can set view
            // model properties directly.
            var progress = new Progress<ProgramProgress>(p =>
            {
                vm.Percent = p.Percent;
                vm.StatusKind = "running";
                if (!string.IsNullOrEmpty(p.Message)) vm.StatusText = p.Message;
            });

            try
            {
                ProgramActionResult r = await ProgramsService.InstallAsync(vm.Def, progress, cts.Token);

                vm.StatusKind = r.Ok ? "ok" : "error";
                vm.StatusText = r.Message;
                if (r.Ok) ToastSuccess(Ui.Truncate(r.Message, 150));
                else ToastError(Ui.Truncate(r.Message ?? "No se pudo instalar.", 160));

                if (r.Ok) DelayedDetectionAsync();   // actualizar la etiqueta "instalado"
            }
            catch (OperationCanceledException)
            {
                // A user cancel is not treated as an error: no toast, and the status returns to
                // idle.
                vm.StatusKind = "idle";
                vm.StatusText = "Descarga cancelada.";
            }
            catch (Exception ex)
            {
                Log.Error("Instalando " + vm.Id, ex);
                vm.StatusKind = "error";
                vm.StatusText = "Error inesperado: " + ex.Message;
                ToastError("Error al instalar " + vm.Name + ".");
            }
            finally
            {
                vm.IsBusy = false;
                vm.Percent = 0;
                // Removing the entry before disposal means Cancel_Click can no longer find this
                // source once the install has ended.
                _downloads.Remove(vm.Id);
                cts.Dispose();
            }
        }

        /// <summary>Vuelve a detectar los programas instalados unos segundos después
        /// de instalar.</summary>
        private async Task DelayedDetectionAsync()
        {
            try
            {
                // Waits 7000 ms after a successful install before reading the installed list
                // again, without a toast.
                await Task.Delay(7000);
                await RefreshDetectionsAsync(false);
            }
            catch { }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            var vm = btn.Tag as ProgramVm;
            if (vm == null) return;

            CancellationTokenSource cts;
            // Only a program with an active install has a source; for any other program this does
            // nothing.
            if (_downloads.TryGetValue(vm.Id, out cts))
            {
                vm.StatusText = "Cancelando...";
                // Any exception from Cancel is ignored; the install itself sets the final status
                // in its catch and finally blocks.
                try { cts.Cancel(); } catch { }
            }
        }

        private void OpenSite_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            var vm = btn.Tag as ProgramVm;
            if (vm == null || vm.Def == null) return;
            // Opens the definition's page address directly, without going through the install flow
            // or touching the busy state.
            PowerShellRunner.OpenUrl(vm.Def.PageUrl);
            Toast("Se abrió el sitio oficial de " + vm.Name + ".", "info");
        }
    }
}
