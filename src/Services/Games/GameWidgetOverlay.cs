/*
 * Holds the game widget's settings and its single overlay window as static state shared by the
 * hotkey handler and other callers. Settings are read lazily from widget.json the first time they
 * are needed. Every show or hide goes through Apply, which creates or reuses the window, saves the
 * config with the current visibility, and raises Changed.
 */
using System;
using DallaTo.Core;

namespace DallaTo.Services.Games
{
    public static class GameWidgetOverlay
    {
        private const string ConfigFile = "widget.json";
        private static WidgetConfig _config;
        private static WidgetOverlayWindow _window;
        private static bool _loaded;

        public static event Action Changed;

        public static WidgetConfig Config
        {
            get { Load(); return _config; }
        }

        public static bool IsVisible
        {
            get { return _window != null && _window.IsVisible; }
        }

        public static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            _config = GamesStorage.Load<WidgetConfig>(ConfigFile) ?? new WidgetConfig();
        }

        public static void Save()
        {
            Load();
            // Visible is read from the window itself, so the saved flag follows what is on screen
            // rather than what was requested.
            _config.Visible = IsVisible;
            GamesStorage.Save(ConfigFile, _config);
        }

        public static void Apply(WidgetConfig config, bool show)
        {
            try
            {
                // A null argument keeps the current config, or starts from defaults when there is
                // none. Setting _loaded stops a later Load from replacing this config with the
                // file contents.
                _config = config ?? _config ?? new WidgetConfig();
                _loaded = true;

                if (show)
                {
                    if (_window == null)
                    {
                        // The window is created only once; after that it is updated and shown
                        // again. Hiding keeps the instance, and only Shutdown closes it.
                        _window = new WidgetOverlayWindow(_config);
                        _window.Show();
                    }
                    else
                    {
                        _window.UpdateConfig(_config);
                        if (!_window.IsVisible) _window.Show();
                        OverlayWindowHelper.KeepTopmost(_window);
                    }
                    Core.Ui.Toast("Widget activado. Ctrl + Alt + W para mostrar u ocultar.", "success");
                }
                else if (_window != null)
                {
                    _window.Hide();
                }

                // Saving after the show or hide makes the stored Visible match the new state.
                Save();
                RaiseChanged();
            }
            catch (Exception ex)
            {
                Log.Error("Widget: aplicando", ex);
                Core.Ui.ToastError("No se pudo mostrar el widget: " + ex.Message);
            }
        }

        public static void ShowOverlay()
        {
            Load();
            Apply(_config, true);
        }

        public static void HideOverlay()
        {
            Load();
            Apply(_config, false);
        }

        public static void Toggle(bool notify)
        {
            Load();
            if (IsVisible)
            {
                Apply(_config, false);
                if (notify) Core.Ui.Toast("Widget oculto.", "info");
            }
            else
            {
                Apply(_config, true);
            }
        }

        public static void Shutdown()
        {
            try
            {
                if (_window != null) { _window.Close(); _window = null; }
            }
            catch { }
        }

        private static void RaiseChanged()
        {
            // The handler is copied to a local first, so an unsubscribe between the null check and
            // the call cannot null it. Exceptions from handlers are ignored.
            var h = Changed;
            if (h != null) { try { h(); } catch { } }
        }
    }
}
