/*
 * Starts the WPF application and keeps it to a single running instance. The static constructor
 * sets DPI awareness before startup. OnStartup then hooks two unhandled-exception loggers and
 * checks a named mutex. If it is the only instance, it prunes backups and initializes language,
 * theme, appearance, catalog and game mode, in that order. UI-thread errors are logged and shown
 * as a toast, and settings are saved on exit.
 */
using System;
using System.Threading;
using System.Windows;
using DallaTo.Core;

namespace DallaTo
{
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a static field so the owned mutex stays referenced for the whole run.
        /// </summary>
        private static Mutex _singleInstance;

        static App()
        {
            DpiAwareness.Ensure();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                Log.Error("Excepcion no controlada: " + args.ExceptionObject?.ToString());
                if (args.ExceptionObject is Exception ex) Log.Error("Detalle", ex);
            };

            // Solo una instancia.
            _singleInstance = new Mutex(true, @"Global\DallaTo_SingleInstance", out bool created);
            // False means another process already created this name; the Global prefix makes it
            // visible across sessions.
            if (!created)
            {
                MessageBox.Show("DallaTo ya esta abierto.", "DallaTo", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }

            // A failing step skips every later step, but the exception is only logged and startup
            // goes on.
            try
            {
                Log.Info("=== DallaTo iniciando ===");
                // Runs before I18n.Init, so pruning happens before the saved language is applied.
                // The days to keep come from Ajustes.
                AppState.Instance.PruneBackups(DallaTo.Services.Custom.CustomPrefsService.Current.BackupKeepDays);
                DallaTo.Core.I18n.Init(AppState.Instance.Settings.Language);
                DallaTo.Core.ThemeService.Init();
                // El fondo (degradado/glow) y la voz de bienvenida guardados tambien se aplican al iniciar.
                DallaTo.Services.Custom.AppearanceService.EnsureApplied();
                if (AppState.Instance.Settings.WelcomeVoice) DallaTo.Services.Custom.AppearanceService.SpeakWelcome(AppState.Instance.Settings.UserName);

                // Preload catalog.
                _ = Catalog.Instance;
                DallaTo.Services.Games.GameModeService.Instance.Start();

                Log.Info("Version: " + typeof(App).Assembly.GetName().Version);
            }
            catch (Exception ex)
            {
                Log.Error("Inicializando", ex);
            }
        }

        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error("Error de interfaz :: " + e.Exception.ToString());
            // Handled is set only after the toast succeeds, so if the toast throws, the exception
            // stays unhandled.
            try
            {
                Ui.ToastError("Ocurrio un error: " + e.Exception.Message);
                e.Handled = true;
            }
            catch { }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                AppState.Instance.SaveSettings();
                Log.Info("=== DallaTo cerrado ===");
            }
            catch { }
            // Runs even when saving settings fails, because that failure is swallowed.
            base.OnExit(e);
        }
    }
}
