/*
 * Hosts every app page in one window. Each page is registered under a case-insensitive key with
 * its sidebar label, icon, group and a factory; BuildNav turns those registrations into grouped
 * sidebar buttons. Navigate creates a page on its first visit, keeps that instance for later
 * visits, and swaps it into PageHost, calling OnNavigatedFrom on the outgoing page and
 * OnNavigatedTo on the incoming one. Other code reaches the window through Current, the toast
 * event and the engine's navigate event. Toasts stack in ToastHost, at most four at a time, and
 * each is removed by its own timer or by a click.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DallaTo.Core;

namespace DallaTo
{
    /// <summary>Ventana principal: barra lateral, la pagina abierta y los avisos (toasts).</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set in the constructor, so it refers to the window constructed most recently.
        /// </summary>
        public static MainWindow Current { get; private set; }

        /// <summary>
        /// One registered page. It holds its sidebar data, the factory, an optional hook that hands
        /// a navigation argument to the page, and the instance and button, which are filled in
        /// later.
        /// </summary>
        private sealed class PageEntry
        {
            public string Label, Icon, Group;
            public Func<PageBase> Create;
            public Action<PageBase, string> TakeArgument;
            public PageBase Instance;
            public Button Button;
        }

        /// <summary>
        /// Keys compare ignoring case, so Navigate("Tests") finds "tests". Both the sidebar and the
        /// page opened by default follow the order in which this dictionary enumerates its entries.
        /// </summary>
        private readonly Dictionary<string, PageEntry> _pages = new Dictionary<string, PageEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The entry whose page is shown, or null until the first Navigate that gets past creating
        /// its page.
        /// </summary>
        private PageEntry _current;

        public MainWindow()
        {
            InitializeComponent();
            Current = this;
            RegisterPages();
            BuildNav();
            RefreshUserBlock();

            // Both events are static, so the handlers are removed again on Closed; otherwise the
            // event sources would keep holding this closed window.
            Ui.ToastRequested += OnToast;
            TweakEngine.NavigateRequested += OnEngineNavigate;
            Closed += (s, e) =>
            {
                Ui.ToastRequested -= OnToast;
                TweakEngine.NavigateRequested -= OnEngineNavigate;
                // A page that is still open when the window closes gets the same OnNavigatedFrom
                // call it would get when left by navigation.
                if (_current != null && _current.Instance != null) _current.Instance.OnNavigatedFrom();
            };

            // Con --test <id> se abre el hub de pruebas; la pagina lee el argumento por su cuenta.
            bool testArg = Environment.GetCommandLineArgs().Any(a => string.Equals(a, "--test", StringComparison.OrdinalIgnoreCase));
            // Navigation waits for Loaded. If --test appears anywhere on the command line, the
            // tests page opens; otherwise the first key the dictionary yields opens.
            Loaded += (s, e) => Navigate(testArg && _pages.ContainsKey("tests") ? "tests" : _pages.Keys.FirstOrDefault());
        }

        /// <summary>Cada clave con la que el codigo navega, en el orden de la barra lateral.</summary>
        private void RegisterPages()
        {
            // tweaks
            Register("optimizeall", "Optimizar todo", "zap", "Optimizar", () => new Views.Tweaks.OptimizeAllPage());
            Register("tweaks", "Optimizaciones", "sliders-horizontal", "Optimizar", () => new Views.Tweaks.TweaksPage(),
                (page, query) => ((Views.Tweaks.TweaksPage)page).ApplyExternalSearch(query));
            Register("backups", "Backups y deshacer", "rotate-ccw", "Optimizar", () => new Views.Tweaks.BackupPage());

            // gpu
            Register("gpu", "Grafica (GPU)", "monitor-cog", "Optimizar", () => new DallaTo.Views.Tweaks.GpuPage());

            // system tools
            Register("startup", "Inicio y apps", "power", "Sistema", () => new DallaTo.Views.SysTools.StartupPage());
            Register("programs", "Programas", "download", "Sistema", () => new DallaTo.Views.SysTools.ProgramsPage());
            Register("fixes", "Arreglos", "wrench", "Sistema", () => new DallaTo.Views.SysTools.FixesPage());
            Register("cleaner", "Limpieza y reparar", "sparkles", "Sistema", () => new DallaTo.Views.SysTools.CleanerPage());

            // diagnostics
            Register("diagnose", "Sistema", "stethoscope", "Diagnostico", () => new Views.Diagnostics.SystemPage());
            // The test id does not go to the page instance but to the static OpenOnNextNavigate.
            // Navigate runs this hook before it calls OnNavigatedTo.
            Register("tests", "Pruebas", "flask-conical", "Diagnostico", () => new Views.Diagnostics.TestsPage(),
                (page, testId) => Views.Diagnostics.TestsPage.OpenOnNextNavigate(testId));

            // games
            Register("games", "Juegos", "crosshair", "Juegos", () => new DallaTo.Views.Games.GamesPage());

            // game mode
            Register("gamemode", "Modo Juego", "gamepad-2", "Juegos", () => new DallaTo.Views.Games.GameModePage());

            // personal
            Register("assistant", "Asistente", "bot", "Personal", () => new DallaTo.Views.Custom.AssistantPage());
            Register("customize", "Personalizar", "palette", "Personal", () => new DallaTo.Views.Custom.CustomizePage());
            Register("profile", "Perfil", "user", "Personal", () => new DallaTo.Views.Custom.ProfilePage());
            Register("settings", "Ajustes", "settings", "Personal", () => new DallaTo.Views.Custom.SettingsPage());
            Register("about", "Acerca de", "info", "Personal", () => new DallaTo.Views.Custom.AboutPage());
        }

        private void Register(string key, string label, string icon, string group, Func<PageBase> create, Action<PageBase, string> takeArgument = null)
        {
            // Assigning through the indexer means a repeated key replaces the earlier entry
            // instead of throwing, so that key gets only one button.
            _pages[key] = new PageEntry { Label = label, Icon = icon, Group = group, Create = create, TakeArgument = takeArgument };
        }

        private void BuildNav()
        {
            NavPanel.Children.Clear();
            string group = null;
            foreach (var kv in _pages)
            {
                var entry = kv.Value;
                // A header is added whenever the group differs from the previous entry's group, so
                // one group's entries must be registered together. The sequence "Optimizar",
                // "Sistema", "Optimizar" would show the Optimizar header twice.
                if (entry.Group != group)
                {
                    group = entry.Group;
                    var header = new TextBlock
                    {
                        Text = group.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                        Margin = new Thickness(10, 14, 0, 6)
                    };
                    header.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                    NavPanel.Children.Add(header);
                }
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                var geometry = IconHelper.Get(entry.Icon);
                if (geometry != null)
                {
                    var icon = new Path { Data = geometry, Stretch = Stretch.Uniform, Width = 16, Height = 16, Margin = new Thickness(0, 0, 10, 0), StrokeThickness = 1.8 };
                    icon.SetResourceReference(Shape.StrokeProperty, "TextSecondaryBrush");
                    row.Children.Add(icon);
                }
                row.Children.Add(new TextBlock { Text = entry.Label, VerticalAlignment = VerticalAlignment.Center });
                // Copied into a local so each button's click handler navigates to its own key.
                string key = kv.Key;
                var b = new Button
                {
                    Content = row, Style = TryFindResource("GhostButton") as Style,
                    HorizontalContentAlignment = HorizontalAlignment.Left, HorizontalAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(0, 1, 0, 1), Padding = new Thickness(12, 9, 12, 9)
                };
                b.Click += (s, e) => Navigate(key);
                entry.Button = b;
                NavPanel.Children.Add(b);
            }
        }

        /// <summary>Abre la pagina de la clave; argument va a la pagina que lo admite (el id de la prueba en "tests").</summary>
        public void Navigate(string key, string argument = null)
        {
            // A null or empty key does nothing; this covers FirstOrDefault on an empty registry.
            if (string.IsNullOrEmpty(key)) return;
            PageEntry entry;
            if (!_pages.TryGetValue(key, out entry))
            {
                Log.Warn("Pagina desconocida: " + key);
                return;
            }
            try
            {
                // The outgoing page is told before the new one is created. Navigating to the page
                // already open calls OnNavigatedFrom and then OnNavigatedTo on the same instance.
                if (_current != null && _current.Instance != null) _current.Instance.OnNavigatedFrom();
                // Each page is created on its first visit only, so state held in a page survives
                // leaving it and coming back.
                if (entry.Instance == null) entry.Instance = entry.Create();
                // The argument is handed over only when one is given and the entry registered a
                // hook; for any other page it is dropped.
                if (argument != null && entry.TakeArgument != null) entry.TakeArgument(entry.Instance, argument);
                // Only the target's button gets the accent background; every other button is reset
                // to transparent.
                foreach (var e in _pages.Values)
                {
                    if (e.Button == null) continue;
                    // A resource reference, so a new accent also reaches the highlighted button.
                    if (e == entry) e.Button.SetResourceReference(BackgroundProperty, "AccentSoftBrush");
                    else e.Button.Background = Brushes.Transparent;
                }
                // The current entry changes only after creation and the argument hook succeed, so
                // an exception above leaves _current on the previous entry.
                _current = entry;
                PageHost.Content = entry.Instance;
                entry.Instance.OnNavigatedTo();
            }
            catch (Exception ex)
            {
                Log.Error("Abriendo pagina " + key, ex);
                Ui.ToastError("No se pudo abrir la pagina: " + ex.Message);
            }
        }

        /// <summary>
        /// Goes through Ui.RunOnUi so that Navigate, which changes controls, does not run directly
        /// on whatever thread raised the event.
        /// </summary>
        private void OnEngineNavigate(string key) { Ui.RunOnUi(() => Navigate(key)); }

        /// <summary>Nombre del usuario (de la configuracion) y color del avatar en el bloque inferior de la barra lateral.</summary>
        public void RefreshUserBlock()
        {
            // An empty or whitespace setting falls back to the Windows account name, which gives
            // Substring(0, 1) a first letter to take.
            string name = AppState.Instance.Settings.UserName;
            if (string.IsNullOrWhiteSpace(name)) name = Environment.UserName;
            UserNameText.Text = name;
            UserInitial.Text = name.Substring(0, 1).ToUpperInvariant();
            // A new brush is built on each call, so calling this again after a profile change
            // picks up the new name and colour.
            UserAvatar.Background = new SolidColorBrush(Ui.ColorFromHex(Services.Custom.CustomPrefsService.Current.AvatarColor, Color.FromRgb(124, 92, 255)));
        }

        private void UserBlock_Click(object sender, MouseButtonEventArgs e) { Navigate("profile"); }

        private void OnToast(string message, string kind)
        {
            Ui.RunOnUi(() =>
            {
                string brushKey;
                // Unknown kinds, including null, fall back to the accent brush for the thick left
                // border.
                switch (kind)
                {
                    case "success": brushKey = "SuccessBrush"; break;
                    case "error": brushKey = "DangerBrush"; break;
                    case "warning": brushKey = "WarningBrush"; break;
                    default: brushKey = "AccentBrush"; break;
                }
                var toast = new Border
                {
                    Background = Ui.ThemeBrush("BgElevatedBrush", Color.FromRgb(0x14, 0x16, 0x21)),
                    BorderBrush = Ui.ThemeBrush(brushKey, Colors.SlateBlue),
                    BorderThickness = new Thickness(4, 1, 1, 1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 8, 0, 0),
                    Child = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Ui.ThemeBrush("TextBrush", Colors.White) }
                };
                toast.MouseLeftButtonUp += (s, e) => ToastHost.Children.Remove(toast);
                // New toasts are appended, and the loop that follows trims from the front. When a
                // fifth toast arrives, the oldest is dropped and four stay.
                ToastHost.Children.Add(toast);
                while (ToastHost.Children.Count > 4) ToastHost.Children.RemoveAt(0);
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == "error" ? 6 : 3.5) };
                // The timer stops on its first tick, so each toast gets one removal after 6 s for
                // errors or 3.5 s for any other kind.
                timer.Tick += (s, e) => { timer.Stop(); ToastHost.Children.Remove(toast); };
                timer.Start();
            });
        }
    }
}
