/*
 * Runs the graphics page's code-behind: each visit starts hardware detection through GpuService,
 * selects the detected vendor's chip, and that chip's Checked event fills OptionsList with the
 * vendor's panel options. The apply, save and restore buttons send the current _vendor to
 * GpuService, while _busy locks the controls during the async calls and LoadVendor reloads the
 * list afterwards. A second list holds catalog tweaks of the GPU category, which are toggled
 * through TweakEngine. That list stays in sync with changes made elsewhere through the static
 * TweakChanged event, which is looked up by id in _winById.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DallaTo.Core;
using DallaTo.Services.Tweaks;

namespace DallaTo.Views.Tweaks
{
    /// <summary>
    /// Pestaña «Gráfica (GPU)».
    ///
    /// Detecta la placa de video y muestra las opciones del software de la marca
    /// elegida (NVIDIA, AMD o Intel), con backup y restauración. Intel y el panel
    /// del sistema se abren con un botón.
    ///
    /// Al lado están los ajustes de Windows que también dependen de la placa.
    /// </summary>
    public partial class GpuPage : PageBase
    {
        /// <summary>
        /// Last successful detection result, null until the first one succeeds; LoadVendor treats
        /// null as "every vendor installed", and a failed detection leaves the previous value in
        /// place.
        /// </summary>
        private GpuStatus _status;

        /// <summary>
        /// True while an apply or restore is awaiting; the button handlers return early on it, and
        /// UpdateBackupInfo reads it to decide whether Restore may be enabled.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Makes the Windows tweak list build only on the first visit; later visits just re-read
        /// each tweak's applied flag.
        /// </summary>
        private bool _loaded;
        // La marca de placa que se está configurando: nvidia, amd o intel.
        private string _vendor = "nvidia";

        /// <summary>
        /// Subscribing here lets tweaks changed from other pages update this page's checkboxes
        /// through OnTweakChanged.
        /// </summary>
        public GpuPage()
        {
            InitializeComponent();
            TweakEngine.TweakChanged += OnTweakChanged;
        }

        /// <summary>
        /// Each visit re-runs detection; the task is not awaited, so navigation returns at once,
        /// and DetectAndLoadAsync catches its own exceptions.
        /// </summary>
        public override void OnNavigatedTo()
        {
            if (!_loaded)
            {
                _loaded = true;
                LoadWindowsTweaks();
            }
            else
            {
                RefreshWindowsTweaks();
            }
            DetectAndLoadAsync();
        }

        // ------------------------------------------------------------------
        //  Detección y opciones del panel
        // ------------------------------------------------------------------

        private async Task DetectAndLoadAsync()
        {
            // Fills the header from the detection result, then either selects the vendor chip
            // (first run) or only refreshes the backup text, so a re-detection keeps the vendor
            // the user had chosen.
            try
            {
                GpuNameText.Text = "Detectando placa de video…";
                GpuStatus status = await GpuService.DetectAsync();
                _status = status;

                // An empty or whitespace GpuName shows the "no card detected" text instead of a
                // blank header.
                GpuNameText.Text = string.IsNullOrWhiteSpace(status.GpuName) ? "No se detectó una placa" : status.GpuName;
                VendorBadgeText.Text = status.VendorLabel;
                string info = "Driver " + status.Driver + " · VRAM " + status.Vram;
                // The board count is appended only when positive and singular/plural is picked
                // from it, e.g. BoardCount 2 adds " · 2 placas en el sistema".
                if (status.BoardCount > 0)
                {
                    info += " · " + status.BoardCount + (status.BoardCount == 1 ? " placa en el sistema" : " placas en el sistema");
                }
                if (status.IsLaptop) info += " · Notebook";
                GpuSubText.Text = info;

                string vendor = status.Vendor;
                // A vendor code outside the three handled ones falls back to the first card flag
                // found in the order HasNvidia, HasAmd, HasIntel; with none set it uses the same
                // default as _vendor.
                if (vendor != "nvidia" && vendor != "amd" && vendor != "intel")
                {
                    vendor = status.HasNvidia ? "nvidia" : status.HasAmd ? "amd" : status.HasIntel ? "intel" : "nvidia";
                }

                // ItemsSource is still null only if LoadVendor has never run, which marks this as
                // the first detection on this page instance.
                if (OptionsList.ItemsSource == null)
                {
                    // Primera carga: selecciona la marca detectada.
                    SelectVendorChip(vendor);
                }
                else
                {
                    UpdateBackupInfo();
                }
            }
            catch (Exception ex)
            {
                // On failure the header shows an error, but _status keeps whatever the last
                // successful detection stored.
                Log.Error("GPU: detectando", ex);
                GpuNameText.Text = "No se pudo detectar la placa";
                GpuSubText.Text = "Revisá el log o volvé a intentar.";
                ToastError("No se pudo detectar la placa de video.");
            }
        }

        /// <summary>Marca el chip de la marca indicada (eso dispara LoadVendor).</summary>
        private void SelectVendorChip(string vendor)
        {
            // Any code other than the two checked here maps to the default chip, matching the
            // default used by LoadVendor.
            var chip = vendor == "amd" ? AmdChip : vendor == "intel" ? IntelChip : NvidiaChip;
            // Checked fires only on a false-to-true change, so an already checked chip would never
            // reach LoadVendor without this direct call.
            if (chip.IsChecked == true)
            {
                // Ya estaba elegida: no se dispara el evento, se carga a mano.
                LoadVendor(vendor);
                return;
            }
            chip.IsChecked = true;
        }

        /// <summary>Cambio de chip: carga las opciones de esa marca.</summary>
        private void VendorChip_Checked(object sender, RoutedEventArgs e)
        {
            // The vendor code travels in the RadioButton's Tag; a chip without a string Tag loads
            // the default vendor.
            if (!(sender is System.Windows.Controls.RadioButton rb)) return;
            string vendor = (rb.Tag as string) ?? "nvidia";
            LoadVendor(vendor);
        }

        /// <summary>
        /// Busca los ajustes de la marca elegida y los muestra.
        /// Si esa placa no está en el sistema se indica, pero se pueden ver igual.
        /// </summary>
        private void LoadVendor(string vendor)
        {
            // Unknown codes are forced to the default so that _vendor always holds one of the
            // three codes the rest of the page compares against.
            if (vendor != "nvidia" && vendor != "amd" && vendor != "intel")
            {
                vendor = "nvidia";
            }
            _vendor = vendor;
            string label = VendorLabel(vendor);
            // A null _status counts as installed, so the hint never claims a card is missing
            // before detection has finished.
            bool installed = _status == null
                || (vendor == "nvidia" && _status.HasNvidia)
                || (vendor == "amd" && _status.HasAmd)
                || (vendor == "intel" && _status.HasIntel);

            // The title and the panel button text follow the selected vendor, not the detected
            // one, so switching chips updates both.
            OptionsTitle.Text = "Automático: software de " + label;
            OpenPanelButtonText.Text = "Abrir " + PanelName(vendor);
            if (!installed)
            {
                VendorHint.Text = "No se detectó una placa " + label + " en esta PC. Podés ver las opciones igual, pero no se van a aplicar.";
            }
            else if (_status != null && string.Equals(_status.Vendor, vendor, StringComparison.OrdinalIgnoreCase))
            {
                // Reached only when the card is present and its code matches the detected main
                // vendor, compared ignoring case; any other present card gets the plain "present"
                // hint below.
                VendorHint.Text = label + " detectada: es la placa principal.";
            }
            else
            {
                VendorHint.Text = label + " presente en el sistema.";
            }

            string intro;
            if (vendor == "nvidia")
            {
                intro = "Opciones del panel de NVIDIA: modo de energía, filtrado de texturas, baja latencia, subprocesos y caché de sombreadores. Se aplican con NVIDIA Profile Inspector (la primera vez se descarga la versión oficial y se verifica su firma).";
            }
            else if (vendor == "amd")
            {
                intro = "Valores del registro que escribe AMD Software: Anti-Lag, Chill, Enhanced Sync, sincronización vertical, filtrado de texturas y teselado. Si AMD Software está abierto se cierra para que no pise los cambios.";
            }
            else
            {
                intro = "Intel no expone estos ajustes en el registro: se cambian desde Intel Graphics Software o Intel Arc Control. Usá el botón «Abrir panel» de arriba.";
            }
            OptionsIntro.Text = intro;

            // A fresh OptionVm is built per option on every load, so selections reset to each
            // option's Recommended flag and Applied is re-read from GpuService, including after
            // apply and restore.
            var options = GpuService.GetOptions(vendor).Select(o => new OptionVm(o)).ToList();
            OptionsList.ItemsSource = options;
            // The empty-state panel shows only when the vendor has zero options; its title and
            // text are set either way so they are ready when it appears.
            OptionsEmpty.Visibility = options.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            OptionsEmptyTitle.Text = "No hay ajustes automáticos para " + label;
            OptionsEmptyText.Text = vendor == "intel"
                ? "Intel se configura desde Intel Graphics Software: abrí el panel desde arriba. Los ajustes de Windows de la derecha sí funcionan."
                : "No se encontraron opciones para esta marca.";

            ApplyOptionsButton.IsEnabled = options.Count > 0;
            // Saving state is offered only for two of the three vendor codes; the third gets no
            // Save button at all.
            SaveStateButton.IsEnabled = vendor == "amd" || vendor == "nvidia";

            UpdateBackupInfo();

            // LoadVendor rewrites the header elsewhere, so the badge is reset to the detected
            // vendor's label rather than the selected one.
            if (_status != null)
            {
                VendorBadgeText.Text = _status.VendorLabel;
            }
        }

        /// <summary>
        /// Matching is case-insensitive and null-safe; anything unknown yields a generic wording
        /// that still reads correctly inside the hint sentences.
        /// </summary>
        private static string VendorLabel(string vendor)
        {
            switch ((vendor ?? "").ToLowerInvariant())
            {
                case "nvidia": return "NVIDIA";
                case "amd": return "AMD Radeon";
                case "intel": return "Intel";
                default: return "la placa";
            }
        }

        private static string PanelName(string vendor)
        {
            switch ((vendor ?? "").ToLowerInvariant())
            {
                case "nvidia": return "Panel de NVIDIA";
                case "amd": return "AMD Software";
                case "intel": return "Intel Graphics";
                default: return "el panel de la placa";
            }
        }

        /// <summary>
        /// Shows whether GpuService holds a backup for the current vendor and enables Restore only
        /// when one exists and nothing is running.
        /// </summary>
        private void UpdateBackupInfo()
        {
            // Returns without doing anything when the BackupInfo element is null.
            if (BackupInfo == null)
            {
                return;
            }
            string date = GpuService.BackupDescription(_vendor);
            bool has = GpuService.HasBackup(_vendor);
            BackupInfo.Text = has
                ? "Backup: " + date + ". Podés volver a como estaba cuando quieras."
                : "Todavía no hay un estado guardado de " + VendorLabel(_vendor) + ": se guarda automáticamente antes de aplicar.";
            BackupInfo.Foreground = Ui.ThemeBrush(has ? "TextSecondaryBrush" : "TextMutedBrush", System.Windows.Media.Color.FromRgb(183, 191, 208));
            RestoreOptionsButton.IsEnabled = has && !_busy;
        }

        /// <summary>
        /// Locks or unlocks every control that could start another GpuService call or change the
        /// vendor while one is in progress.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            ApplyOptionsButton.IsEnabled = !busy && OptionsList.ItemsSource != null && GpuService.GetOptions(_vendor).Count > 0;
            SaveStateButton.IsEnabled = !busy && (_vendor == "amd" || _vendor == "nvidia");
            RestoreOptionsButton.IsEnabled = !busy && GpuService.HasBackup(_vendor);
            OpenPanelButton.IsEnabled = !busy;
            NvidiaChip.IsEnabled = !busy;
            AmdChip.IsEnabled = !busy;
            IntelChip.IsEnabled = !busy;
            OptionsList.IsEnabled = !busy;
            // When leaving the busy state, this assignment overrides the count-based value above,
            // so Apply then depends only on whether a list is bound.
            if (!busy)
            {
                bool hasOptions = OptionsList.ItemsSource != null;
                ApplyOptionsButton.IsEnabled = hasOptions;
            }
        }

        /// <summary>
        /// Applies the ticked options: it confirms with the user, runs GpuService.ApplyAsync with
        /// progress text, reports the result, and in every case reloads the vendor's options to
        /// show their new state.
        /// </summary>
        private async void ApplyOptions_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;

            // The list is cast back to OptionVm because ItemsSource is always set by LoadVendor to
            // a List<OptionVm>.
            var all = OptionsList.ItemsSource == null ? new List<OptionVm>() : OptionsList.ItemsSource.Cast<OptionVm>().ToList();
            var selected = all.Where(i => i.Selected).ToList();
            // With nothing ticked, only an info toast is shown, and no dialog or service call
            // happens.
            if (selected.Count == 0)
            {
                Toast("Tildá al menos una opción para aplicar.", "info");
                return;
            }

            string label = VendorLabel(_vendor);
            // The dialog lists each selected option by name, and for the amd code it adds a note
            // that a restart may be needed.
            bool ok = await Ui.ConfirmAsync(
                "Aplicar ajustes de " + label,
                "Se van a cambiar " + selected.Count + " opciones del software de tu placa:\n\n"
                + string.Join("\n", selected.Select(i => "· " + i.Name))
                + "\n\nAntes se guarda cómo estaba, así podés volver atrás con «Restaurar»."
                + (_vendor == "amd" ? "\n\nAMD lee estos valores al arrancar: puede hacer falta reiniciar." : ""),
                "Aplicar ajustes", "Cancelar", false);
            if (!ok) return;

            // _busy is set before the first await so that a second click that arrives during the
            // dialog-free part is rejected.
            _busy = true;
            SetBusy(true);
            OptionsStatus.Visibility = Visibility.Visible;
            OptionsStatus.Text = "Aplicando ajustes…";
            try
            {
                // Progress<T> captures the UI synchronization context at construction, so messages
                // reported from the service update OptionsStatus on the UI thread.
                var progress = new Progress<string>(message => OptionsStatus.Text = message);
                // Only the option Ids are passed; the service works out what to change from the
                // vendor code and those Ids.
                GpuApplyResult result = await GpuService.ApplyAsync(_vendor, selected.Select(i => i.Def.Id).ToList(), progress);
                if (result.Ok)
                {
                    ToastSuccess(result.Message);
                    OptionsStatus.Text = result.Message + (result.RequiresRestart ? " Reiniciá la PC para que el driver lo tome." : "");
                }
                else
                {
                    ToastError(result.Message);
                    // On failure, the optional Detail is appended to the status line, while the
                    // toast shows only the message.
                    OptionsStatus.Text = result.Message + (string.IsNullOrWhiteSpace(result.Detail) ? "" : " " + result.Detail);
                }
            }
            catch (Exception ex)
            {
                Log.Error("GPU: aplicando opciones de panel", ex);
                ToastError("No se pudieron aplicar los ajustes de la placa.");
                OptionsStatus.Text = "Error inesperado: " + ex.Message;
            }
            finally
            {
                // _busy is cleared before LoadVendor and UpdateBackupInfo so that Restore can be
                // re-enabled; LoadVendor rebuilds the options so that their Applied badges reflect
                // the new values.
                _busy = false;
                string current = _vendor;
                LoadVendor(current);
                SetBusy(false);
                UpdateBackupInfo();
            }
        }

        /// <summary>
        /// Stores the vendor's current settings as the backup without changing anything; the call
        /// is synchronous, so no busy lock is used.
        /// </summary>
        private void SaveState_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            try
            {
                GpuApplyResult result = GpuService.SaveState(_vendor);
                if (result.Ok)
                {
                    ToastSuccess(result.Message);
                }
                else
                {
                    ToastError(result.Message);
                }
                // The status line shows the result whether it succeeded or not; an exception
                // leaves it untouched and only logs and toasts.
                OptionsStatus.Visibility = Visibility.Visible;
                OptionsStatus.Text = result.Message;
            }
            catch (Exception ex)
            {
                Log.Error("GPU: guardando estado", ex);
                ToastError("No se pudo guardar el estado de la placa.");
            }
            finally
            {
                // Runs even after an exception, so the backup text and the Restore button pick up
                // a backup that was written before the failure.
                UpdateBackupInfo();
            }
        }

        /// <summary>
        /// Puts back the saved backup for the current vendor; it mirrors ApplyOptions_Click in its
        /// locking, progress and reload steps.
        /// </summary>
        private async void RestoreOptions_Click(object sender, RoutedEventArgs e)
        {
            // Without a backup there is nothing to restore, so the click is ignored silently, even
            // if the button was still enabled.
            if (_busy || !GpuService.HasBackup(_vendor)) return;

            string label = VendorLabel(_vendor);
            // The dialog explains that one vendor is reset to defaults for the options changed
            // here, while the others get the exact saved values.
            bool ok = await Ui.ConfirmAsync(
                "Restaurar ajustes de " + label,
                "Se va a devolver el software de tu placa a como estaba antes de los cambios de Obroren.\n\n"
                + (_vendor == "nvidia"
                    ? "NVIDIA no permite leer el panel: se devuelven a fábrica las opciones que se cambiaron desde acá."
                    : "Se restauran los valores exactos guardados en el backup."),
                "Restaurar", "Cancelar", true);
            if (!ok) return;

            _busy = true;
            SetBusy(true);
            OptionsStatus.Visibility = Visibility.Visible;
            OptionsStatus.Text = "Restaurando…";
            try
            {
                var progress = new Progress<string>(message => OptionsStatus.Text = message);
                GpuApplyResult result = await GpuService.RestoreAsync(_vendor, progress);
                if (result.Ok)
                {
                    ToastSuccess(result.Message);
                }
                else
                {
                    ToastError(result.Message);
                }
                OptionsStatus.Text = result.Message;
            }
            catch (Exception ex)
            {
                Log.Error("GPU: restaurando opciones de panel", ex);
                ToastError("No se pudieron restaurar los ajustes de la placa.");
                OptionsStatus.Text = "Error inesperado: " + ex.Message;
            }
            finally
            {
                _busy = false;
                string current = _vendor;
                LoadVendor(current);
                SetBusy(false);
                UpdateBackupInfo();
            }
        }

        private void OpenPanel_Click(object sender, RoutedEventArgs e)
        {
            // OpenVendorPanel returns false when it can't open the vendor's panel, which is the
            // only case that shows the warning.
            if (GpuService.OpenVendorPanel(_vendor))
            {
                return;
            }
            ToastWarning("No encontramos " + PanelName(_vendor) + " instalado. Viene con el driver de tu placa.");
        }

        private void DisplaySettings_Click(object sender, RoutedEventArgs e)
        {
            GpuService.OpenWindowsDisplaySettings();
        }

        /// <summary>
        /// Re-detection awaits the same routine as navigation; _status changes only on success, so
        /// the toast shows the name from the last successful detection.
        /// </summary>
        private async void Redetect_Click(object sender, RoutedEventArgs e)
        {
            await DetectAndLoadAsync();
            if (_status != null)
            {
                Toast("Placa detectada: " + _status.GpuName, "info");
            }
        }

        // ------------------------------------------------------------------
        //  Ajustes de Windows y gráficos
        // ------------------------------------------------------------------

        private readonly List<WinTweakVm> _winTweaks = new List<WinTweakVm>();
        /// <summary>
        /// Maps a tweak Id to its row, ignoring case, so that TweakChanged events can update the
        /// matching row; _winTweaks keeps catalog order for display.
        /// </summary>
        private readonly Dictionary<string, WinTweakVm> _winById = new Dictionary<string, WinTweakVm>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Builds the rows from the catalog, keeping only tweaks with an Id whose category is the
        /// GPU one and leaving out the one that links to this page.
        /// </summary>
        private void LoadWindowsTweaks()
        {
            _winTweaks.Clear();
            _winById.Clear();

            foreach (TweakDef def in Catalog.Instance.Tweaks ?? new List<TweakDef>())
            {
                // Null entries and entries without an Id are skipped, because the Id is the
                // dictionary key and is passed to AppState lookups.
                if (def == null || string.IsNullOrEmpty(def.Id)) continue;
                if (!string.Equals(def.Category, "Gráfica (GPU)", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(def.Special, "gpu-page", StringComparison.OrdinalIgnoreCase)) continue;

                var vm = new WinTweakVm(def);
                _winTweaks.Add(vm);
                // With a duplicate Id, both rows are listed, but the dictionary keeps only the
                // later one, so events update only that row.
                _winById[def.Id] = vm;
            }

            WindowsTweaksList.ItemsSource = _winTweaks;
        }

        /// <summary>
        /// Re-reads every row's applied flag from AppState, because changes made while the page was
        /// hidden may not have reached it.
        /// </summary>
        private void RefreshWindowsTweaks()
        {
            foreach (WinTweakVm vm in _winTweaks)
            {
                vm.IsApplied = AppState.Instance.IsApplied(vm.Def.Id);
            }
            // Setting the source to null and back forces the list to regenerate its items, since a
            // plain List<T> raises no change notifications.
            WindowsTweaksList.ItemsSource = null;
            WindowsTweaksList.ItemsSource = _winTweaks;
        }

        /// <summary>
        /// Toggle de un ajuste de Windows: el CheckBox está bindeado a IsApplied y
        /// se anula el click al toque para que el tick/destick no entre en conflicto
        /// con el binding. Al tildar un riesgoso se pide confirmación.
        /// </summary>
        private async void WindowsTweakToggle_Click(object sender, RoutedEventArgs e)
        {
            // The sender and DataContext checks make the handler ignore clicks from anything other
            // than a checkbox bound to a WinTweakVm row.
            if (!(sender is System.Windows.Controls.CheckBox cb))
            {
                return;
            }
            if (!(cb.DataContext is WinTweakVm vm))
            {
                return;
            }
            // A row whose tweak is still being applied or reverted ignores further clicks.
            if (vm.IsWorking)
            {
                return;
            }

            e.Handled = true;
            // SetCurrentValue puts the checkbox back to the bound value without replacing the
            // binding, so the box changes only when vm.IsApplied later changes.
            cb.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, vm.IsApplied); // anula el click al toque: el binding manda

            // The direction comes from the model, not from the checkbox, so a stale visual state
            // can't flip the intended action.
            bool apply = !vm.IsApplied;
            // Only applying asks for risk confirmation; reverting a risky tweak goes ahead without
            // a dialog.
            if (apply && !await ConfirmRiskyAsync(vm))
            {
                return;
            }

            vm.IsWorking = true;
            try
            {
                TweakResult result = apply
                    ? await TweakEngine.ApplyAsync(vm.Def)
                    : await TweakEngine.RevertAsync(vm.Def);

                // The flag is re-read from AppState instead of being taken from result.Ok, so a
                // failed call leaves the box showing the real state.
                vm.IsApplied = AppState.Instance.IsApplied(vm.Def.Id); // refleja el estado real
                if (result.Ok)
                {
                    // The restart reminder is added only when applying a tweak that declares
                    // RequiresRestart, never when reverting.
                    if (apply && vm.Def.RequiresRestart)
                    {
                        Ui.Toast(result.Message + " Reiniciá la PC para aplicarlo.", "success");
                    }
                    else
                    {
                        ToastSuccess(result.Message);
                    }
                }
                else
                {
                    ToastError(result.Message);
                }
            }
            catch (Exception ex)
            {
                Log.Error("GPU: tweak de Windows " + vm.Def.Id, ex);
                ToastError("No se pudo cambiar ese ajuste.");
            }
            finally
            {
                vm.IsWorking = false;
            }
        }

        /// <summary>Botón «Ejecutar» de un ajuste de Windows que es una acción.</summary>
        private async void WindowsTweakAction_Click(object sender, RoutedEventArgs e)
        {
            // Runs a one-shot catalog action; rows flagged as the GPU page link navigate instead,
            // although LoadWindowsTweaks leaves such rows out of this list.
            if (!(sender is System.Windows.Controls.Button btn))
            {
                return;
            }
            if (!(btn.DataContext is WinTweakVm vm))
            {
                return;
            }
            if (vm.IsWorking)
            {
                return;
            }

            e.Handled = true;

            if (vm.IsGpuPage)
            {
                Navigate("gpu", null);
                return;
            }

            // Like toggles, actions marked risky need confirmation before TweakEngine runs them.
            if (!await ConfirmRiskyAsync(vm))
            {
                return;
            }

            vm.IsWorking = true;
            try
            {
                TweakResult result = await TweakEngine.ApplyAsync(vm.Def);
                if (result.Ok)
                {
                    // An empty result message is replaced with a generic completion text so the
                    // success toast is never blank.
                    ToastSuccess(string.IsNullOrWhiteSpace(result.Message) ? "Acción completada." : result.Message);
                }
                else
                {
                    ToastError(result.Message);
                }
            }
            catch (Exception ex)
            {
                Log.Error("GPU: accion de Windows " + vm.Def.Id, ex);
                ToastError("No se pudo ejecutar la acción.");
            }
            finally
            {
                vm.IsWorking = false;
            }
        }

        /// <summary>
        /// Returns true immediately for any risk other than "riesgoso" (compared ignoring case),
        /// including a null Risk, so only those tweaks show a dialog.
        /// </summary>
        private async Task<bool> ConfirmRiskyAsync(WinTweakVm vm)
        {
            if (!string.Equals(vm.Def.Risk, "riesgoso", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // The tweak's own Warning text is preferred; the generic text pointing to Backups is
            // used only when it is blank.
            string warning = string.IsNullOrWhiteSpace(vm.Def.Warning)
                ? "Este ajuste está marcado como riesgoso. Si algo anda mal, podés revertirlo desde Backups."
                : vm.Def.Warning;
            return await Ui.ConfirmAsync(
                "Aplicar ajuste riesgoso",
                "«" + vm.Name + "»\n\n" + warning + "\n\n¿Querés aplicarlo igual?",
                "Aplicar igual", "Cancelar", true);
        }

        /// <summary>
        /// May be raised off the UI thread, so the update is marshalled through Ui.RunOnUi; Ids
        /// that aren't on this page are ignored.
        /// </summary>
        private void OnTweakChanged(TweakDef tweak, bool applied)
        {
            if (tweak == null)
            {
                return;
            }
            Ui.RunOnUi(() =>
            {
                if (_winById.TryGetValue(tweak.Id, out WinTweakVm vm))
                {
                    // Clearing IsWorking here also unlocks a row whose change was finished by
                    // another page or by the engine.
                    vm.IsWorking = false;
                    vm.IsApplied = applied;
                }
            });
        }

        // ------------------------------------------------------------------
        //  Opciones de panel de la PLACA (NVIDIA / AMD / Intel)
        // ------------------------------------------------------------------

        /// <summary>Un ajuste del panel con su selección para aplicar.</summary>
        private sealed class OptionVm : INotifyPropertyChanged
        {
            /// <summary>
            /// Row model for one panel option: Selected is what the user ticked, and Applied is the
            /// tri-state status reported by the service.
            /// </summary>
            private bool _selected;
            private bool? _applied;
            private bool _working;

            public OptionVm(GpuOption option)
            {
                Def = option;
                // Options start ticked when they are recommended, so a plain Apply uses the
                // recommended set.
                _selected = option.Recommended;
                // A null Applied means the current value is unknown, shown as "SIN DATO".
                _applied = option.Applied;
            }

            public GpuOption Def { get; }

            public string Name { get { return Def.Name; } }
            public string Description { get { return Def.Description; } }
            public string Warning { get { return Def.Warning ?? ""; } }
            public bool HasWarning { get { return !string.IsNullOrWhiteSpace(Def.Warning); } }
            public bool Recommended { get { return Def.Recommended; } }

            public bool Selected
            {
                get { return _selected; }
                set
                {
                    if (_selected == value) return;
                    _selected = value;
                    Raise(nameof(Selected));
                }
            }

            /// <summary>
            /// StateText and both brushes are computed from _applied, so changing it must raise
            /// their notifications too, or the badge would keep its old look.
            /// </summary>
            public bool? Applied
            {
                get { return _applied; }
                set
                {
                    if (_applied == value) return;
                    _applied = value;
                    Raise(nameof(Applied));
                    Raise(nameof(StateText));
                    Raise(nameof(StateBackground));
                    Raise(nameof(StateForeground));
                }
            }

            /// <summary>
            /// CanToggle is the inverse of this flag, so both are raised together.
            /// </summary>
            public bool IsWorking
            {
                get { return _working; }
                set
                {
                    if (_working == value) return;
                    _working = value;
                    Raise(nameof(IsWorking));
                    Raise(nameof(CanToggle));
                }
            }

            public bool CanToggle { get { return !_working; } }

            /// <summary>
            /// Maps the three Applied states to badge text: true gives "YA ESTÁ ASÍ", false gives
            /// "SIN APLICAR", and null gives "SIN DATO".
            /// </summary>
            public string StateText
            {
                get
                {
                    if (_applied == true) return "YA ESTÁ ASÍ";
                    if (_applied == false) return "SIN APLICAR";
                    return "SIN DATO";
                }
            }

            /// <summary>
            /// Uses the same three-way split as StateText, so the badge colour always matches its
            /// text.
            /// </summary>
            public System.Windows.Media.Brush StateBackground
            {
                get
                {
                    if (_applied == true) return Ui.ThemeBrush("SuccessSoftBrush", System.Windows.Media.Color.FromArgb(31, 52, 211, 153));
                    if (_applied == false) return Ui.ThemeBrush("BgSoftBrush", System.Windows.Media.Color.FromRgb(18, 20, 29));
                    return Ui.ThemeBrush("WarningSoftBrush", System.Windows.Media.Color.FromArgb(31, 251, 191, 36));
                }
            }

            public System.Windows.Media.Brush StateForeground
            {
                get
                {
                    if (_applied == true) return Ui.ThemeBrush("SuccessBrush", System.Windows.Media.Color.FromRgb(52, 211, 153));
                    if (_applied == false) return Ui.ThemeBrush("TextMutedBrush", System.Windows.Media.Color.FromRgb(119, 128, 154));
                    return Ui.ThemeBrush("WarningBrush", System.Windows.Media.Color.FromRgb(251, 191, 36));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void Raise(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>Un ajuste de Windows (catálogo) con su estado.</summary>
        private sealed class WinTweakVm : INotifyPropertyChanged
        {
            /// <summary>
            /// Row model for a catalog tweak; _applied starts from AppState and is then kept
            /// current by the page's handlers and by TweakChanged.
            /// </summary>
            private bool _applied;
            private bool _working;

            public WinTweakVm(TweakDef def)
            {
                Def = def;
                _applied = AppState.Instance.IsApplied(def.Id);
            }

            public TweakDef Def { get; }

            /// <summary>
            /// Falls back to the Id when the catalog entry has no display name.
            /// </summary>
            public string Name { get { return Def.Name ?? Def.Id; } }
            /// <summary>
            /// A missing risk level is shown as the "seguro" level.
            /// </summary>
            public string Risk { get { return Def.Risk ?? "seguro"; } }
            public string RiskLabel { get { return Def.RiskLabel; } }
            public bool RequiresRestart { get { return Def.RequiresRestart; } }
            /// <summary>
            /// The description is capped at 200 characters through Ui.Truncate, and a missing one
            /// becomes an empty string.
            /// </summary>
            public string DescriptionShort { get { return Ui.Truncate(Def.Description ?? "", 200); } }

            /// <summary>El ajuste manda a la página de gráfica en vez de aplicarse solo.</summary>
            public bool IsGpuPage { get { return string.Equals(Def.Special, "gpu-page", StringComparison.OrdinalIgnoreCase); } }

            /// <summary>Es una acción, no un interruptor: tiene botón en vez de checkbox.</summary>
            public bool IsAction { get { return Def.ActionOnly || IsGpuPage; } }

            /// <summary>
            /// Exactly one of the toggle and the button is shown, decided by IsAction.
            /// </summary>
            public bool ShowToggle { get { return !IsAction; } }
            public bool ShowButton { get { return IsAction; } }

            /// <summary>
            /// The page link always reads "Abrir"; other actions use their catalog ButtonLabel when
            /// it isn't blank, or "Ejecutar" otherwise.
            /// </summary>
            public string ActionLabel
            {
                get
                {
                    if (IsGpuPage) return "Abrir";
                    if (!string.IsNullOrWhiteSpace(Def.ButtonLabel)) return Def.ButtonLabel;
                    return "Ejecutar";
                }
            }

            /// <summary>
            /// The setter raises a notification only on a real change, so repeated syncs from
            /// AppState and TweakChanged don't cause extra redraws.
            /// </summary>
            public bool IsApplied
            {
                get { return _applied; }
                set
                {
                    if (_applied == value) return;
                    _applied = value;
                    Raise(nameof(IsApplied));
                }
            }

            /// <summary>
            /// Set around each engine call; CanToggle is raised with it so the bound controls lock
            /// and unlock together.
            /// </summary>
            public bool IsWorking
            {
                get { return _working; }
                set
                {
                    if (_working == value) return;
                    _working = value;
                    Raise(nameof(IsWorking));
                    Raise(nameof(CanToggle));
                }
            }

            public bool CanToggle { get { return !_working; } }

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Raises the event with the property name given, for the bindings on this row to
            /// re-read.
            /// </summary>
            private void Raise(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
    }
}
