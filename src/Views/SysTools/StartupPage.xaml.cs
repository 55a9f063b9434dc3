/*
 * Code-behind for a page with two tabs, startup entries and installed programs, that share one
 * search box, one refresh button and one count label. Each tab's list is loaded from
 * StartupService on demand, on first navigation or the first switch to that tab, and kept in a
 * private list. ApplySearch rebuilds the visible list from that private list, so filtering never
 * calls the service. Boolean flags record what has loaded and what is in flight. The async
 * handlers check these flags and clear them in finally blocks, so a repeated click does not start
 * a duplicate call. In the uninstall tab, selecting a program fills a detail panel, and a leftover
 * scan fills an observable collection whose checkboxes drive the delete button and the select-all
 * box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DallaTo.Core;
using DallaTo.Services.SystemTools;

namespace DallaTo.Views.SysTools
{
    /// <summary>
    /// «Inicio» — dos pesta\u00f1as: los elementos que arrancan con Windows (activar,
    /// desactivar o quitar con respaldo) y «Desinstalar programas», que abre el
    /// desinstalador oficial y busca los restos que quedan.
    /// </summary>
    public partial class StartupPage : PageBase
    {
        /// <summary>
        /// Bound once in the constructor as LeftoversList's ItemsSource, so it is cleared and
        /// refilled in place and never replaced; a new collection would not be shown by the list.
        /// </summary>
        readonly System.Collections.ObjectModel.ObservableCollection<LeftoverItemVm> _leftovers =
            new System.Collections.ObjectModel.ObservableCollection<LeftoverItemVm>();

        /// <summary>
        /// Full, unfiltered result of the last successful load. The filters copy matches into a new
        /// list for the UI, and the delete handler removes from this one, so a later filter does
        /// not bring a removed entry back.
        /// </summary>
        List<StartupItemVm> _startupItems = new List<StartupItemVm>();
        List<InstalledProgram> _programs = new List<InstalledProgram>();
        /// <summary>
        /// The program shown in the detail panel. The uninstall, open-folder and scan handlers act
        /// on it, and ApplyProgramsFilter uses it to restore the selection after ItemsSource is
        /// replaced.
        /// </summary>
        InstalledProgram _selectedProgram;

        /// <summary>
        /// Stays false until InitializeComponent has finished, because XAML can raise Checked and
        /// TextChanged while the tree is still being built and other named elements are still
        /// missing.
        /// </summary>
        bool _ready;
        /// <summary>
        /// Marks the first navigation, after which OnNavigatedTo only retries a startup list that
        /// never loaded.
        /// </summary>
        bool _loaded;
        /// <summary>
        /// Set only when a load succeeds and cleared before a forced reload, so a failed load
        /// leaves them false and the next visit or tab switch tries again.
        /// </summary>
        bool _startupLoaded;
        bool _programsLoaded;
        /// <summary>
        /// In-flight guards: each is set at the start of its async operation and cleared in that
        /// operation's finally block.
        /// </summary>
        bool _loadingStartup;
        bool _loadingPrograms;
        bool _scanningLeftovers;
        bool _toggling;

        public StartupPage()
        {
            InitializeComponent();
            LeftoversList.ItemsSource = _leftovers;
            _ready = true;
            // Run once so the delete button starts disabled and the select-all box unchecked while
            // the collection is empty.
            UpdateLeftoversFooter();
        }

        // ---------------------------------------------------------------
        // Carga y navegaci\u00f3n
        // ---------------------------------------------------------------

        public override void OnNavigatedTo()
        {
            // On the first visit only the startup list is loaded, and only if its tab is checked;
            // the programs list waits until its tab is opened in Tab_Checked.
            if (!_loaded)
            {
                _loaded = true;
                if (StartupTab.IsChecked == true) LoadStartupAsync();
                return;
            }

            // Si la carga fall\u00f3, reintentamos la lista al volver.
            if (StartupTab.IsChecked == true && !_startupLoaded && !_loadingStartup)
                LoadStartupAsync();
        }

        private void Tab_Checked(object sender, RoutedEventArgs e)
        {
            // Same guard as in the search handler: a tab's checked state can change during
            // InitializeComponent, before the views and texts exist.
            if (!_ready) return;
            // Both tabs share this handler, and only the startup tab's state is read, so any other
            // checked tab means the uninstall view.
            bool startup = StartupTab.IsChecked == true;

            if (StartupView != null) StartupView.Visibility = startup ? Visibility.Visible : Visibility.Collapsed;
            if (UninstallView != null) UninstallView.Visibility = startup ? Visibility.Collapsed : Visibility.Visible;
            if (SearchPlaceholder != null)
                SearchPlaceholder.Text = startup ? "Buscar elemento de inicio..." : "Buscar programa instalado...";

            // The search text is kept across tabs and reapplied to the newly visible list, and the
            // shared count label switches to that tab's count.
            ApplySearch();
            UpdateTabCounts();

            if (startup)
            {
                // Lazy and one-time: a tab that already loaded, or is loading, keeps its data;
                // Refresh_Click is the way to force a reload.
                if (!_startupLoaded && !_loadingStartup) LoadStartupAsync();
            }
            else if (!_programsLoaded && !_loadingPrograms) LoadProgramsAsync();
        }

        private void UpdateTabCounts()
        {
            if (TabCountText == null) return;
            // Shows "cargando..." until a load succeeds, which also covers a failed load, since
            // only success sets the loaded flag.
            if (StartupTab.IsChecked == true)
                TabCountText.Text = _startupLoaded ? _startupItems.Count + " elementos" : "cargando...";
            else
                TabCountText.Text = _programsLoaded ? _programs.Count + " programas" : "cargando...";
        }

        // ---------------------------------------------------------------
        // B\u00fasqueda y filtros
        // ---------------------------------------------------------------

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            bool empty = string.IsNullOrEmpty(SearchBox.Text);
            // The placeholder and clear button follow the text even before _ready; only the
            // filtering waits until the page is built.
            if (SearchPlaceholder != null) SearchPlaceholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            if (ClearSearchButton != null) ClearSearchButton.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            if (_ready) ApplySearch();
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // Clearing Text raises TextChanged, which restores the placeholder and reapplies the
            // filter, so no explicit filter call is needed here.
            SearchBox.Text = "";
            SearchBox.Focus();
        }

        /// <summary>Aplica el texto buscado a la lista de la pesta\u00f1a activa.</summary>
        private void ApplySearch()
        {
            if (StartupTab.IsChecked == true) ApplyStartupFilter();
            else ApplyProgramsFilter();
        }

        private string Query
        {
            // Trimmed and lowercased so the filters can use an ordinal IndexOf; for example "
            // Chrome " becomes "chrome". With no search box yet it is empty, which the filters
            // treat as no filter.
            get { return (SearchBox != null ? SearchBox.Text : "").Trim().ToLowerInvariant(); }
        }

        private void ApplyStartupFilter()
        {
            if (StartupList == null) return;
            string q = Query;
            var filtered = new List<StartupItemVm>();
            foreach (var item in _startupItems)
            {
                // An empty query keeps every item. Otherwise name, command and source label are
                // joined with spaces and lowercased, so a query can match any of the three, for
                // example text that appears only in the command.
                if (q.Length == 0 ||
                    (item.Name + " " + item.Command + " " + item.SourceLabel).ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0)
                {
                    filtered.Add(item);
                }
            }
            // A new list is assigned on each pass, but it holds the same objects as _startupItems,
            // so changes to Enabled or Busy on an item show in both.
            StartupList.ItemsSource = filtered;
            if (StartupEmpty != null)
                StartupEmpty.Visibility = (_startupLoaded && filtered.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
            UpdateStartupSummary();
        }

        private void ApplyProgramsFilter()
        {
            if (ProgramsList == null) return;
            string q = Query;
            var filtered = new List<InstalledProgram>();
            foreach (var program in _programs)
                if (q.Length == 0 || program.SearchText.IndexOf(q, StringComparison.Ordinal) >= 0)
                    filtered.Add(program);

            // Saved first because the selection handler rewrites _selectedProgram whenever the
            // ListBox selection changes, which can happen when ItemsSource is replaced.
            var previousSelection = _selectedProgram;
            ProgramsList.ItemsSource = filtered;
            // Reads as shown out of total, for example "3 de 120" when three of 120 programs
            // match.
            if (ProgramsCount != null) ProgramsCount.Text = filtered.Count + " de " + _programs.Count;

            // Si el programa seleccionado sigue en la lista filtrada, lo re-seleccionamos.
            if (previousSelection != null)
            {
                // Matched by name, ignoring case, rather than by reference, so after a reload the
                // new object for the same program is selected; with two equal names the first in
                // the filtered list wins.
                var again = filtered.FirstOrDefault(p =>
                    string.Equals(p.Name, previousSelection.Name, StringComparison.OrdinalIgnoreCase));
                if (again != null) ProgramsList.SelectedItem = again;
            }
        }

        // ---------------------------------------------------------------
        // «Inicio del sistema»
        // ---------------------------------------------------------------

        private async Task LoadStartupAsync()
        {
            // A second call while one is running returns at once; the flag is cleared in finally,
            // so a failure does not block later loads.
            if (_loadingStartup) return;
            _loadingStartup = true;
            if (RefreshButton != null) RefreshButton.IsEnabled = false;
            if (StartupSummary != null) StartupSummary.Text = "Cargando elementos de inicio...";

            try
            {
                // On failure _startupItems keeps its old contents and _startupLoaded is not set,
                // so the tab label stays on "cargando..." and OnNavigatedTo retries on the next
                // visit.
                var items = await StartupService.ListStartupAsync();
                _startupItems = items;
                _startupLoaded = true;
                ApplyStartupFilter();
                Log.Info("Inicio del sistema: " + _startupItems.Count + " elementos.");
            }
            catch (Exception ex)
            {
                Log.Error("Cargando inicio del sistema", ex);
                if (StartupSummary != null) StartupSummary.Text = "No se pudieron cargar los elementos de inicio.";
                ToastError("No se pudieron cargar los elementos de inicio.");
            }
            finally
            {
                _loadingStartup = false;
                if (RefreshButton != null) RefreshButton.IsEnabled = true;
                // Runs on both outcomes; the label shows the count only when this load succeeded,
                // since every reload path clears the flag first.
                UpdateTabCounts();
            }
        }

        /// <summary>Actualiza la l\u00ednea «estado» seg\u00fan los elementos de inicio cargados.</summary>
        private void UpdateStartupSummary()
        {
            if (StartupSummary == null) return;
            if (!_startupLoaded)
            {
                // Before any successful load the text is replaced only when it is empty or already
                // the loading text, so the failure message from LoadStartupAsync survives a filter
                // pass.
                if (string.IsNullOrEmpty(StartupSummary.Text) ||
                    StartupSummary.Text == "Cargando elementos de inicio...")
                    StartupSummary.Text = "Cargando elementos de inicio...";
                return;
            }
            // Counted over the full list, not the filtered one, so searching does not change the
            // summary; only an exact "Alto" counts as high impact.
            int active = _startupItems.Count(i => i.Enabled);
            int high = _startupItems.Count(i => i.Impact == "Alto");
            int busy = _startupItems.Count(i => i.Running);
            // Example: 12 items, 8 enabled, 3 "Alto" and none running give "12 elementos de inicio
            // · 8 activos · 3 de impacto alto." followed by the note; the running part appears
            // only when at least one item is running.
            StartupSummary.Text =
                _startupItems.Count + " elementos de inicio · " +
                active + " activos · " + high + " de impacto alto" +
                (busy > 0 ? " · " + busy + " en ejecución" : "") +
                ". Desactivar no borra la app: se puede volver a activar.";
        }

        // ---------------------------------------------------------------
        // «Desinstalar programas» — Programas y caracter\u00edsticas
        // ---------------------------------------------------------------

        private async Task LoadProgramsAsync()
        {
            // Same in-flight guard and finally cleanup as LoadStartupAsync; on failure the old
            // list stays and ProgramsCount keeps "cargando..." until a later load succeeds.
            if (_loadingPrograms) return;
            _loadingPrograms = true;
            if (RefreshButton != null) RefreshButton.IsEnabled = false;
            if (ProgramsCount != null) ProgramsCount.Text = "cargando...";

            try
            {
                var list = await StartupService.ListInstalledProgramsAsync();
                _programs = list;
                _programsLoaded = true;
                ApplyProgramsFilter();
                Log.Info("Programas instalados: " + _programs.Count + " detectados.");
            }
            catch (Exception ex)
            {
                Log.Error("Leyendo programas instalados", ex);
                ToastError("No se pudieron leer los programas instalados.");
            }
            finally
            {
                _loadingPrograms = false;
                if (RefreshButton != null) RefreshButton.IsEnabled = true;
                UpdateTabCounts();
            }
        }

        /// <summary>El bot\u00f3n circular recarga la pesta\u00f1a que est\u00e9 activa.</summary>
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the loaded flag first makes the label show "cargando..." during the reload.
            // If the reload fails, a later tab switch retries it. If a load is already running,
            // the call returns at once.
            if (StartupTab.IsChecked == true)
            {
                _startupLoaded = false;
                await LoadStartupAsync();
            }
            else
            {
                _programsLoaded = false;
                await LoadProgramsAsync();
            }
        }

        private async void ToggleStartup_Click(object sender, RoutedEventArgs e)
        {
            // The checkbox carries its StartupItemVm in Tag; a click from anything else is
            // ignored.
            var check = sender as CheckBox;
            if (check == null) return;
            var item = check.Tag as StartupItemVm;
            if (item == null) return;
            // Only one toggle runs at a time. A second click while one is pending puts the
            // model and the checkbox back to their previous value instead of starting another
            // service call.
            if (_toggling) { item.Enabled = !item.Enabled; check.IsChecked = item.Enabled; return; }

            // item.Enabled already holds the requested state when Click runs, so it is read as the
            // target; each failure path flips it back and resets the checkbox explicitly.
            bool desired = item.Enabled;
            _toggling = true;
            // Busy marks the row while the service call runs; it and _toggling are cleared in
            // finally on every path.
            item.Busy = true;
            try
            {
                var r = await StartupService.SetEnabledAsync(item, desired);
                if (r.Ok)
                {
                    ToastSuccess(item.Name + (desired ? " se activó al iniciar Windows." : " se desactivó del inicio."));
                    // item.Enabled ya cambi\u00f3 y el binding concuerda: no hace falta recargar.
                }
                else
                {
                    item.Enabled = !desired;          // se revierte: no se pudo aplicar
                    check.IsChecked = item.Enabled;
                    ToastError("No se pudo cambiar " + item.Name + ": " + Ui.Truncate(r.Output, 130));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Cambiando estado de inicio", ex);
                item.Enabled = !desired;
                check.IsChecked = item.Enabled;
                ToastError("Error al cambiar el estado de inicio.");
            }
            finally
            {
                item.Busy = false;
                _toggling = false;
                // Refreshes the active count after either the change or the revert.
                UpdateStartupSummary();
            }
        }

        private async void DeleteStartup_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;
            var item = button.Tag as StartupItemVm;
            if (item == null) return;

            // The removal runs only after the user confirms in the danger-styled dialog;
            // cancelling leaves everything untouched.
            if (!await Ui.ConfirmAsync("Quitar del inicio",
                "Se va a quitar «" + item.Name + "» de los programas que arrancan con Windows." + Environment.NewLine + Environment.NewLine +
                "Antes de quitarlo se guarda un respaldo en la carpeta de backups de DallaTo. La app sigue instalada; solo deja de abrirse sola. ¿Continuar?",
                "Quitar", "Cancelar", danger: true))
                return;

            item.Busy = true;
            try
            {
                var r = await StartupService.RemoveAsync(item);
                if (r.Ok)
                {
                    // Removed from the full list only on success, then the filter rebuilds the
                    // visible list so the row disappears even while a search is active; on failure
                    // the entry stays as it was.
                    _startupItems.Remove(item);
                    ApplyStartupFilter();
                    UpdateTabCounts();
                    ToastSuccess(item.Name + " se quitó del inicio. Respaldo guardado.");
                }
                else ToastError("No se pudo quitar " + item.Name + ": " + Ui.Truncate(r.Output, 130));
            }
            catch (Exception ex)
            {
                Log.Error("Quitando elemento de inicio", ex);
                ToastError("Error al quitar el elemento de inicio.");
            }
            finally
            {
                item.Busy = false;
                UpdateStartupSummary();
            }
        }

        private void OpenTaskManager_Click(object sender, RoutedEventArgs e)
        {
            PowerShellRunner.RunAndForget("taskmgr.exe", null);
            Toast("Se abrió el Administrador de tareas. La pestaña «Inicio» tiene la misma información.", "info");
        }

        /// <summary>
        /// Opens the backup folder that the removal dialog tells the user about.
        /// </summary>
        private void OpenBackups_Click(object sender, RoutedEventArgs e)
        {
            Ui.OpenFolder(StartupService.BackupDir);
        }

        // ---------------------------------------------------------------
        // «Desinstalar programas» — caza de restos de la app
        // ---------------------------------------------------------------

        private void ProgramsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null SelectedItem is passed on as is, and ShowProgram then hides the detail panel
            // and shows the empty message.
            ShowProgram(ProgramsList.SelectedItem as InstalledProgram);
        }

        /// <summary>Muestra el detalle de un programa; resetea la caza de restos del anterior.</summary>
        private void ShowProgram(InstalledProgram program)
        {
            // Switching programs clears the leftover list, the select-all box and the status
            // texts, so items from the last program's scan do not stay listed under the new one.
            _selectedProgram = program;
            _leftovers.Clear();
            if (LeftoversSelectAll != null) LeftoversSelectAll.IsChecked = false;
            if (LeftoversCount != null) LeftoversCount.Text = "";
            if (LeftoversStatus != null) LeftoversStatus.Text = "";

            if (program == null)
            {
                if (ProgramDetail != null) ProgramDetail.Visibility = Visibility.Collapsed;
                if (DetailEmpty != null) DetailEmpty.Visibility = Visibility.Visible;
                if (LeftoversArea != null) LeftoversArea.Visibility = Visibility.Collapsed;
                return;
            }

            if (ProgramDetail != null) ProgramDetail.Visibility = Visibility.Visible;
            if (DetailEmpty != null) DetailEmpty.Visibility = Visibility.Collapsed;
            // The leftover area stays hidden until a scan is started for this program.
            if (LeftoversArea != null) LeftoversArea.Visibility = Visibility.Collapsed;

            DetailName.Text = program.Name;
            DetailSummary.Text = program.Summary;
            DetailVersion.Text = string.IsNullOrEmpty(program.Version) ? "—" : "v" + program.Version;
            DetailPublisher.Text = string.IsNullOrEmpty(program.Publisher) ? "—" : program.Publisher;
            // A size of zero or less is shown as "Desconocido" instead of a formatted zero; other
            // missing fields show a dash.
            DetailSize.Text = program.EstimatedSizeBytes > 0
                ? Ui.FormatBytes(program.EstimatedSizeBytes)
                : "Desconocido";
            DetailDate.Text = string.IsNullOrEmpty(program.DateText) ? "—" : program.DateText;
            DetailLocation.Text = string.IsNullOrEmpty(program.InstallLocation) ? "—" : program.InstallLocation;
            UninstallHint.Text = "";
            // Enabled only when the program lists an install location; OpenInstallFolder_Click
            // checks again and explains with a toast.
            OpenFolderButton.IsEnabled = !string.IsNullOrEmpty(program.InstallLocation);
        }

        private async void UninstallProgram_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedProgram == null) return;
            // Copied to a local before the await, so the rest of the handler acts on this program
            // even if the selection changes while the dialog is open.
            var program = _selectedProgram;

            if (!await Ui.ConfirmAsync("Desinstalar " + program.Name,
                "Se va a abrir el desinstalador oficial del programa. Seguí los pasos en pantalla: " +
                "DallaTo no borra archivos por su cuenta." + Environment.NewLine + Environment.NewLine +
                "Cuando termine podés escanear los restos que quedaron en el disco y el registro. ¿Continuar?",
                "Desinstalar", "Cancelar", danger: true))
                return;

            UninstallButton.IsEnabled = false;
            UninstallHint.Text = "Abriendo el desinstalador...";
            try
            {
                // Ok means the uninstaller was started, not that the program is gone, which is why
                // a delayed re-list follows.
                var r = await StartupService.UninstallAsync(program);
                if (r.Ok)
                {
                    UninstallHint.Text = r.StdOut;
                    ToastSuccess("Se abrió el desinstalador de " + program.Name + ".");
                    // Not awaited: the re-list waits and reloads in the background while this
                    // handler finishes and re-enables the button.
                    RefreshProgramsAfterUninstall();
                }
                else
                {
                    UninstallHint.Text = "✖ " + r.Output;
                    ToastError("No se pudo iniciar el desinstalador: " + Ui.Truncate(r.Output, 130));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Desinstalando programa", ex);
                UninstallHint.Text = "✖ " + ex.Message;
                ToastError("Error al desinstalar el programa.");
            }
            finally
            {
                UninstallButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Tras el desinstalador oficial: re-lista el registro (en segundo plano) para
        /// mostrar ya el estado nuevo. Si el programa sigue instalado, aparecer\u00e1 igual
        /// y pod\u00e9s volver a abrir el desinstalador.
        /// </summary>
        private async Task RefreshProgramsAfterUninstall()
        {
            try
            {
                await Task.Delay(12000);   // el asistente necesita un rato antes de soltar el registro
                // Skips when the list was never loaded or is already being reloaded, since Refresh
                // clears the flag before loading, so the load already under way stays in charge.
                if (!_programsLoaded || ProgramsList == null) return;
                _programsLoaded = false;
                await LoadProgramsAsync();
            }
            catch { }
        }

        private void OpenInstallFolder_Click(object sender, RoutedEventArgs e)
        {
            if (_selectedProgram == null) return;
            string loc = _selectedProgram.InstallLocation;
            if (string.IsNullOrEmpty(loc))
            {
                Toast("Este programa no declaró una carpeta de instalación.", "info");
                return;
            }
            Ui.OpenFolder(loc);
        }

        private async void ScanLeftovers_Click(object sender, RoutedEventArgs e)
        {
            // Only one scan at a time; the button is also disabled until the scan ends.
            if (_selectedProgram == null || _scanningLeftovers) return;
            var program = _selectedProgram;     // por si el usuario cambia de fila a mitad del barrido

            _scanningLeftovers = true;
            ScanLeftoversButton.IsEnabled = false;
            LeftoversArea.Visibility = Visibility.Visible;
            LeftoversStatus.Text = "Buscando restos de " + program.Name + "...";
            LeftoversCount.Text = "";
            _leftovers.Clear();
            LeftoversSelectAll.IsChecked = false;

            // Created on the UI thread, so each progress report is posted back to it and can set
            // the status text directly.
            var progress = new Progress<string>(msg => { if (LeftoversStatus != null) LeftoversStatus.Text = msg; });

            try
            {
                // The scan cannot be cancelled from this page: CancellationToken.None is passed.
                var found = await StartupService.ScanLeftoversAsync(program, progress, CancellationToken.None);
                // Added one by one to the bound collection so the list updates in place.
                foreach (var item in found) _leftovers.Add(item);

                LeftoversCount.Text = _leftovers.Count + " restos";
                LeftoversStatus.Text = _leftovers.Count == 0
                    ? "No se encontraron restos de " + program.Name + " en las carpetas ni en el registro."
                    : "Revisá la lista antes de borrar: si el programa sigue instalado, algunas carpetas pueden ser sus datos (escenas, configuraciones, partidas). Los elementos tildados se borran de verdad (con confirmación).";
            }
            catch (Exception ex)
            {
                Log.Error("Escaneando restos de programa", ex);
                LeftoversStatus.Text = "✖ Error al escanear: " + ex.Message;
                ToastError("No se pudieron escanear los restos.");
            }
            finally
            {
                // Cleared before the footer runs, because the footer keeps the delete button off
                // while a scan is in progress.
                _scanningLeftovers = false;
                ScanLeftoversButton.IsEnabled = true;
                UpdateLeftoversFooter();
            }
        }

        private void LeftoverCheck_Click(object sender, RoutedEventArgs e)
        {
            UpdateLeftoversFooter();
        }

        private void LeftoversSelectAll_Click(object sender, RoutedEventArgs e)
        {
            // Sets every item to the box's new state; UpdateLeftoversFooter then recomputes the
            // box, so with an empty list it goes back to unchecked.
            bool on = LeftoversSelectAll.IsChecked == true;
            foreach (var item in _leftovers) item.Selected = on;
            UpdateLeftoversFooter();
        }

        /// <summary>Actualiza el bot\u00f3n «Borrar seleccionados» y el estado del check maestro.</summary>
        private void UpdateLeftoversFooter()
        {
            if (DeleteLeftoversButton == null) return;
            int selected = _leftovers.Count(l => l.Selected);
            // The button stays off during a scan even when items are checked.
            DeleteLeftoversButton.IsEnabled = selected > 0 && !_scanningLeftovers;
            // A count already shown follows the list down to "0 restos"; before a scan has
            // finished (or after a failed one) it stays blank.
            if (LeftoversCount != null && (_leftovers.Count > 0 || LeftoversCount.Text.Length > 0))
                LeftoversCount.Text = _leftovers.Count + " restos";
            // Checked only when the list is non-empty and every item is selected; one unchecked
            // item is enough to clear it.
            if (LeftoversSelectAll != null)
                LeftoversSelectAll.IsChecked = _leftovers.Count > 0 && _leftovers.All(l => l.Selected);
        }

        private async void DeleteLeftovers_Click(object sender, RoutedEventArgs e)
        {
            // Copied to a list because the delete loop below removes items from _leftovers, which
            // would break a live query over it.
            var selected = _leftovers.Where(l => l.Selected).ToList();
            if (selected.Count == 0)
            {
                Toast("Tildá al menos un resto para borrar.", "info");
                return;
            }

            var sb = new System.Text.StringBuilder();
            int shown = 0;
            foreach (var item in selected)
            {
                // The preview shows at most four items and then an ellipsis; for example, six
                // selected gives four bullet lines and "…".
                if (shown >= 4) { sb.AppendLine("…"); break; }
                sb.AppendLine("• " + Ui.Truncate(item.Display, 48) + "  —  " + Ui.Truncate(item.Path, 76));
                shown++;
            }

            if (!await Ui.ConfirmAsync("Borrar restos",
                "Se van a borrar " + selected.Count + " elemento(s):" + Environment.NewLine + Environment.NewLine +
                sb + Environment.NewLine +
                "Ojo: si el programa todavía está instalado, alguna carpeta puede contener datos que quieras conservar (escenas, configuraciones, guardados)." + Environment.NewLine +
                "Esta acción no se puede deshacer. ¿Continuar?",
                "Borrar", "Cancelar", danger: true))
                return;

            // Deletions run one at a time in selection order. Each success removes its item, while
            // failures stay listed and checked. UpdateLeftoversFooter at the end turns the button
            // back on only if some of them remain.
            DeleteLeftoversButton.IsEnabled = false;
            int ok = 0, failed = 0;
            foreach (var item in selected)
            {
                if (await StartupService.DeleteLeftoverAsync(item))
                {
                    _leftovers.Remove(item);
                    ok++;
                }
                else failed++;
            }

            // Example: 5 deleted and 2 failed gives "Se borraron 5 resto(s) · 2 no se pudieron
            // borrar (...)" and an error toast; with no failures the text ends in a period and a
            // success toast is shown.
            LeftoversStatus.Text = "Se borraron " + ok + " resto(s)"
                + (failed > 0 ? " · " + failed + " no se pudieron borrar (permisos o archivos en uso)." : ".");
            if (failed == 0) ToastSuccess("Se borraron " + ok + " resto(s).");
            else ToastError("Se borraron " + ok + " resto(s), " + failed + " fallaron.");
            UpdateLeftoversFooter();
        }
    }
}
