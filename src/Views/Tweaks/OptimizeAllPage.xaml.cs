/*
 * Lists the optimization profiles built by OptimizeProfileService and, in a single run, applies
 * the tweaks of the selected profile that are not yet applied. LoadProfiles fills the list and
 * picks a profile. ShowProfile fills the detail panel and enables the button only when something
 * is pending. OptimizeButton_Click confirms and hands the pending tweaks to RunProfileAsync.
 * During a run, the _running flag locks the page, TweakChanged events advance the counter and
 * progress bar, and progress messages starting with "Fallo " are collected as errors; afterwards
 * profiles are reloaded so pending counts are recomputed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DallaTo.Core;
using DallaTo.Services.Tweaks;

namespace DallaTo.Views.Tweaks
{
    /// <summary>
    /// "Optimizar todo": perfiles armados desde el catálogo de tweaks. Un click
    /// aplica los ajustes del perfil que falten, con progreso en vivo y resumen.
    /// </summary>
    public partial class OptimizeAllPage : PageBase
    {
        /// <summary>
        /// Distinct failure messages captured from progress reports during the current run; cleared
        /// at the start of each run and read by ShowSummary.
        /// </summary>
        private readonly List<string> _errors = new List<string>();
        private List<OptimizeProfile> _profiles;
        /// <summary>
        /// Profile currently shown; its Key is kept across reloads so the same profile stays
        /// selected.
        /// </summary>
        private OptimizeProfile _selected;
        /// <summary>
        /// True while RunProfileAsync is active; ShowProfile, the click handler and OnTweakChanged
        /// all check it.
        /// </summary>
        private bool _running;
        /// <summary>
        /// Number of tweaks handed to the current run, used as the progress denominator; with 8
        /// targets and 2 applied events the bar shows 25.
        /// </summary>
        private int _targetTotal;
        private int _appliedCount;

        public OptimizeAllPage()
        {
            InitializeComponent();
            TweakEngine.TweakChanged += OnTweakChanged;
            // Builds the profiles only if OnNavigatedTo has not already done so, which covers the
            // page being shown without that call.
            Loaded += (s, e) => UpdateLayoutForPage();
        }

        public override void OnNavigatedTo()
        {
            // Reloading on every visit recomputes pending counts from AppState.
            LoadProfiles();
        }

        private void UpdateLayoutForPage()
        {
            if (_profiles == null) LoadProfiles();
        }

        private void LoadProfiles()
        {
            // On the first load the key falls back to "competitivo"; if no profile matches the
            // key, ignoring case, index 0 is used.
            string keep = _selected != null ? _selected.Key : "competitivo";
            // A failing Build is logged and treated as an empty catalog instead of breaking the
            // page.
            try { _profiles = OptimizeProfileService.Build(); }
            catch (Exception ex) { Log.Error("Optimizar todo: calculando perfiles", ex); _profiles = new List<OptimizeProfile>(); }
            // Setting null before reassigning makes the list rebind even when the same list
            // instance is assigned again.
            ProfileList.ItemsSource = null;
            ProfileList.ItemsSource = _profiles;
            // With no profiles, the button is disabled and the header shows a placeholder; nothing
            // is selected.
            if (_profiles.Count == 0)
            {
                OptimizeButton.IsEnabled = false;
                SelectedName.Text = "Sin catálogo";
                SelectedTagline.Text = "No se cargaron tweaks.";
                return;
            }
            int idx = _profiles.FindIndex(p => string.Equals(p.Key, keep, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) idx = 0;
            // Setting SelectedIndex can raise SelectionChanged, which also calls ShowProfile; the
            // explicit call covers the case where the index does not change.
            ProfileList.SelectedIndex = idx;
            ShowProfile(_profiles[idx]);
        }

        private void ProfileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ProfileList.SelectedItem is OptimizeProfile profile) ShowProfile(profile);
        }

        private void ShowProfile(OptimizeProfile profile)
        {
            // While a run is active the panel is frozen, so selection changes cannot swap
            // _selected under the running task.
            if (profile == null || _running) return;
            _selected = profile;

            SelectedName.Text = profile.Name;
            SelectedTagline.Text = profile.Tagline;

            // Pending means tweaks that AppState does not mark as applied; for example, 12 tweaks
            // with 9 applied gives 3, and exactly 1 uses the singular label.
            int pending = profile.Tweaks.Count(t => !AppState.Instance.IsApplied(t.Id));
            PendingCount.Text = pending.ToString();
            PendingLabel.Text = pending == 1 ? " ajuste pendiente" : " ajustes pendientes";

            IncludesTitle.Text = "Qué incluye «" + profile.Name + "»";
            IncludesCount.Text = profile.Count + " ajustes · " + profile.CategoryCount + " categorías";

            var preview = new List<PreviewItem>();
            foreach (var t in profile.Tweaks) preview.Add(new PreviewItem(t));
            TweakPreview.ItemsSource = preview;

            // _running is always false here because of the early return, so the button is
            // relabeled and disabled exactly when pending is 0.
            OptimizeButton.Content = !_running && pending == 0 ? "Ya está todo aplicado" : "Optimizar ahora";
            OptimizeButton.IsEnabled = !_running && pending > 0;

            AskRestoreCheck.IsChecked = AppState.Instance.Settings.AskRestorePoint;
        }

        private void GotoTweaks_Click(object sender, RoutedEventArgs e) => Navigate("tweaks", null);
        private void GotoBackups_Click(object sender, RoutedEventArgs e) => Navigate("backups", null);

        private async void OptimizeButton_Click(object sender, RoutedEventArgs e)
        {
            // Targets are recomputed at click time rather than reused from ShowProfile, so tweaks
            // applied after the panel was drawn are skipped.
            if (_running || _selected == null) return;
            var targets = _selected.Tweaks.Where(t => !AppState.Instance.IsApplied(t.Id)).ToList();
            if (targets.Count == 0)
            {
                Toast("Ya aplicaste todos los ajustes de este perfil.", "info");
                return;
            }
            // Cancelling the dialog returns before any run state is touched.
            if (!await Ui.ConfirmAsync(
                    "Optimizar con el perfil «" + _selected.Name + "»",
                    "Se van a aplicar " + targets.Count + " ajustes seguros.\n\n" +
                    "Los ajustes moderados y riesgosos no se tocan. Podés revertir todo desde Backups y deshacer.",
                    "Optimizar ahora", "Cancelar", false))
                return;
            await RunProfileAsync(targets);
        }

        /// <summary>
        /// Resets the counters and the step log, then locks the list, checkbox and button. It
        /// optionally creates a restore point and applies the targets. Finally it shows a summary
        /// and a toast chosen from the error and applied counts.
        /// </summary>
        private async Task RunProfileAsync(List<TweakDef> targets)
        {
            _running = true;
            _targetTotal = targets.Count;
            _appliedCount = 0;
            _errors.Clear();
            StepsHost.Children.Clear();
            ErrorsHost.Children.Clear();
            SummaryPanel.Visibility = Visibility.Collapsed;

            RunProgress.Visibility = Visibility.Visible;
            RunStatus.Visibility = Visibility.Visible;
            StepsScroll.Visibility = Visibility.Visible;
            RunProgress.Value = 0;
            RunStatus.Text = "Preparando…";
            OptimizeButton.IsEnabled = false;
            ProfileList.IsEnabled = false;
            AskRestoreCheck.IsEnabled = false;

            try
            {
                if (AskRestoreCheck.IsChecked == true)
                {
                    RunStatus.Text = "Creando punto de restauración…";
                    AddStep("Creando un punto de restauración del sistema…");
                    // A null or failed result only adds a warning; the tweaks are applied either
                    // way.
                    var restore = await RestorePointService.CreateAsync("DallaTo - perfil " + (_selected != null ? _selected.Name : ""));
                    if (restore != null && restore.Ok) AddStep("Punto de restauración creado.");
                    else
                    {
                        AddStep("No se pudo crear el punto de restauración; seguimos igual.");
                        Ui.ToastWarning("No se pudo crear el punto de restauración. Los backups de cada tweak igual quedan guardados.");
                    }
                }

                RunStatus.Text = "Aplicando " + targets.Count + " ajustes…";
                AddStep("Aplicando " + targets.Count + " ajustes del perfil…");
                // Progress<string> captures the synchronization context it is created on, so
                // OnRunMessage runs in that context.
                var progress = new Progress<string>(OnRunMessage);
                await TweakEngine.ApplyManyAsync(targets, progress);

                AddStep("Terminado.");
                ShowSummary();
                // Errors take precedence: a run with 5 tweaks applied and 1 failure still shows
                // the error toast.
                if (_errors.Count > 0) ToastError("Terminó con " + _errors.Count + " error(es). Revisá el resumen.");
                else if (_appliedCount > 0) ToastSuccess("Optimización aplicada: " + _appliedCount + " ajustes.");
                else Toast("No quedó nada nuevo para aplicar.", "info");
            }
            catch (Exception ex)
            {
                // On an exception the summary is not shown, but the finally block still unlocks
                // the page and reloads the profiles.
                Log.Error("Optimizar todo: ejecutando perfil", ex);
                AddStep("Error inesperado: " + ex.Message);
                ToastError("No se pudo completar la optimización.");
            }
            finally
            {
                // _running must be cleared before LoadProfiles, because ShowProfile
                // returns early while a run is active and the page would keep its old pending
                // count.
                _running = false;
                OptimizeButton.IsEnabled = true;
                ProfileList.IsEnabled = true;
                AskRestoreCheck.IsEnabled = true;
                RunStatus.Text = "Listo.";
                LoadProfiles();
            }
        }

        private void OnTweakChanged(TweakDef tweak, bool applied)
        {
            // Counts only applications (applied is true) that happen during a run; events outside
            // a run or for reverted tweaks are ignored, and the update goes through Ui.RunOnUi.
            if (!applied || !_running || tweak == null) return;
            Ui.RunOnUi(() =>
            {
                _appliedCount++;
                // The percentage is clamped to 100 in case more applied events arrive than there
                // are targets, and the _targetTotal check avoids division by zero.
                if (_targetTotal > 0) RunProgress.Value = Math.Min(100d, (_appliedCount * 100.0) / _targetTotal);
                AddStep("✓ " + tweak.Name);
            });
        }
        private void OnRunMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return;
            // Messages starting with "Fallo ", ignoring case, are recorded once each as failures;
            // every non-blank message becomes the status text.
            if (message.StartsWith("Fallo ", StringComparison.OrdinalIgnoreCase) && !_errors.Contains(message)) _errors.Add(message);
            RunStatus.Text = message;
        }
        private void AddStep(string text)
        {
            // The oldest line is dropped once the log holds more than 240, so it never exceeds 241
            // entries.
            if (StepsHost.Children.Count > 240) StepsHost.Children.RemoveAt(0);
            StepsHost.Children.Add(new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                Foreground = Ui.ThemeBrush(text.StartsWith("✓", StringComparison.Ordinal) ? "SuccessBrush" : "TextSecondaryBrush",
                    text.StartsWith("✓", StringComparison.Ordinal) ? System.Windows.Media.Color.FromRgb(0x34, 0xD3, 0x99) : System.Windows.Media.Color.FromRgb(0xB7, 0xBF, 0xD0)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 1, 0, 1)
            });
            var scroll = StepsScroll;
            // Scrolling is queued at Background priority so it runs after the new line is laid
            // out; exceptions from ScrollToEnd are swallowed.
            if (scroll != null) Dispatcher.BeginInvoke(new Action(() => { try { scroll.ScrollToEnd(); } catch { } }), System.Windows.Threading.DispatcherPriority.Background);
        }
        private void ShowSummary()
        {
            SummaryPanel.Visibility = Visibility.Visible;
            // There are three cases: nothing changed, clean success, or partial success with an
            // error count, for example 7 of 8 applied with 1 error.
            if (_appliedCount == 0 && _errors.Count == 0)
                SummaryText.Text = "No hubo cambios: ya estaba todo aplicado en este perfil.";
            else if (_errors.Count == 0)
                SummaryText.Text = "Se aplicaron " + _appliedCount + " de " + _targetTotal + " ajustes. Podés deshacerlos desde Backups y deshacer.";
            else
                SummaryText.Text = "Se aplicaron " + _appliedCount + " de " + _targetTotal + " ajustes, con " + _errors.Count + " error(es).";
            ErrorsHost.Children.Clear();
            // At most six errors are listed; with 9 errors, six lines appear plus "y 3 más".
            foreach (string e in _errors.Take(6))
                ErrorsHost.Children.Add(new TextBlock { Text = "· " + e, FontSize = 11, Foreground = Ui.ThemeBrush("DangerBrush", System.Windows.Media.Color.FromRgb(0xF8, 0x71, 0x71)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) });
            if (_errors.Count > 6) ErrorsHost.Children.Add(new TextBlock { Text = "· y " + (_errors.Count - 6) + " más (mirá el log)", FontSize = 11, Foreground = Ui.ThemeBrush("TextMutedBrush", System.Windows.Media.Color.FromRgb(0x77, 0x80, 0x9A)), Margin = new Thickness(0, 1, 0, 1) });
        }
        /// <summary>
        /// Row model for the preview list; IsApplied is captured at construction, so it reflects
        /// AppState at the moment ShowProfile built the rows.
        /// </summary>
        private sealed class PreviewItem
        {
            public TweakDef Def { get; private set; }
            public string Name { get; private set; }
            public string SubText { get; private set; }
            public bool IsApplied { get; private set; }
            public PreviewItem(TweakDef def)
            {
                Def = def;
                // Uses the Id when Name is null; SubText is the Category alone, or "Category ·
                // Subcategory" when the subcategory has text.
                Name = def.Name ?? def.Id;
                SubText = string.IsNullOrWhiteSpace(def.Subcategory) ? (def.Category ?? "") : (def.Category + " · " + def.Subcategory);
                IsApplied = AppState.Instance.IsApplied(def.Id);
            }
        }
    }
}
