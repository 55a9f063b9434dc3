using System;
using System.Threading.Tasks;
using System.Windows;
using DallaTo.Core;
using DallaTo.Services.Custom;

namespace DallaTo.Views.Custom
{
    /// <summary>
    /// Custom > Ajustes
    /// - Iniciar con Windows (StartupService).
    /// - Dias que se conservan los backups (CustomPrefs.BackupKeepDays, lo usa App al iniciar).
    /// - Chequeo de actualizaciones contra el repositorio elegido (UpdateService).
    /// </summary>
    public partial class SettingsPage : PageBase
    {
        /// <summary>Set while the toggle is written from the service, so its handler does not act.</summary>
        private bool _loading;
        private string _releaseUrl;

        public SettingsPage()
        {
            InitializeComponent();
        }

        public override void OnNavigatedTo()
        {
            try
            {
                AppearanceService.EnsureApplied();
                Root.Margin = AppearanceService.PageMargin;
                var p = CustomPrefsService.Current;
                KeepDaysBox.Text = p.BackupKeepDays.ToString();
                RepoBox.Text = p.UpdateRepo ?? "";
                UpdateResultText.Text = LastCheckText(p);
                _ = RefreshStartupAsync();
            }
            catch (Exception ex)
            {
                Log.Error("Ajustes: al entrar", ex);
                ToastError("No se pudieron cargar los ajustes.");
            }
        }

        private static string LastCheckText(CustomPrefs p)
        {
            if (string.IsNullOrEmpty(p.LastUpdateResult)) return "Todavia no se buscaron actualizaciones.";
            return p.LastUpdateResult + (string.IsNullOrEmpty(p.LastUpdateCheck) ? "" : " (" + p.LastUpdateCheck + ")");
        }

        // ------------------------------------------------------------------
        // Arranque con Windows
        // ------------------------------------------------------------------

        /// <summary>
        /// Reads the state off the UI thread, since IsEnabled and StatusDescription query
        /// schtasks synchronously.
        /// </summary>
        private async Task RefreshStartupAsync()
        {
            StartupToggle.IsEnabled = false;
            var state = await Task.Run(() => Tuple.Create(StartupService.IsEnabled, StartupService.StatusDescription));
            _loading = true;
            try { StartupToggle.IsChecked = state.Item1; }
            finally { _loading = false; }
            StartupStatusText.Text = state.Item2;
            StartupToggle.IsEnabled = true;
        }

        private async void StartupToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (_loading) return;
            bool enable = StartupToggle.IsChecked == true;
            StartupToggle.IsEnabled = false;
            try
            {
                if (!await StartupService.SetEnabledAsync(enable))
                    ToastError("No se pudo activar el arranque con Windows.");
                else
                    ToastSuccess(enable ? "DallaTo se iniciara con Windows." : "Arranque con Windows desactivado.");
            }
            catch (Exception ex)
            {
                Log.Error("Ajustes: arranque con Windows", ex);
                ToastError("No se pudo cambiar el arranque con Windows: " + ex.Message);
            }
            await RefreshStartupAsync();
        }

        // ------------------------------------------------------------------
        // Backups
        // ------------------------------------------------------------------

        private void SaveKeepDays_Click(object sender, RoutedEventArgs e)
        {
            int days;
            if (!int.TryParse(KeepDaysBox.Text.Trim(), out days) || days < 1)
            {
                ToastWarning("Escribi una cantidad de dias mayor a 0.");
                return;
            }
            CustomPrefsService.Current.BackupKeepDays = days;
            CustomPrefsService.Save();
            ToastSuccess("Los backups se conservan " + days + " dias.");
        }

        // ------------------------------------------------------------------
        // Actualizaciones
        // ------------------------------------------------------------------

        private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
        {
            var p = CustomPrefsService.Current;
            p.UpdateRepo = RepoBox.Text.Trim();
            CheckUpdatesButton.IsEnabled = false;
            OpenReleaseButton.Visibility = Visibility.Collapsed;
            UpdateResultText.Text = "Buscando actualizaciones...";
            try
            {
                UpdateInfo info = await UpdateService.CheckAsync(p.UpdateRepo);
                p.LastUpdateResult = info.Message;
                p.LastUpdateCheck = DateTime.Now.ToString("g");
                CustomPrefsService.Save();
                UpdateResultText.Text = LastCheckText(p);
                _releaseUrl = info.Url;
                if (info.HasUpdate && !string.IsNullOrEmpty(info.Url)) OpenReleaseButton.Visibility = Visibility.Visible;
            }
            finally { CheckUpdatesButton.IsEnabled = true; }
        }

        private void OpenRelease_Click(object sender, RoutedEventArgs e)
        {
            PowerShellRunner.OpenUrl(_releaseUrl);
        }
    }
}
