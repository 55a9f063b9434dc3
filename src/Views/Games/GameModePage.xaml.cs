/*
 * Code-behind for a WPF page that manages per-game profiles for an automatic game mode. It mirrors
 * the state of the shared GameModeService singleton into the status panel, KPI counters, game
 * list, profile editor, tweak picker and session history, and writes user edits back through that
 * service. Navigation drives its lifecycle: OnNavigatedTo starts the service, subscribes to its
 * Changed event, builds the fixed UI once and starts a one-second clock, and OnNavigatedFrom
 * removes the subscription and the clock. The _updating flag makes control handlers ignore changes
 * that the code itself makes while filling controls. Tweak ticks stay in _selectedTweaks until
 * Save copies them into the profile, and library scan results stay in _scan for RefreshLibrary to
 * redraw.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using DallaTo.Core;
using DallaTo.Services.Games;

namespace DallaTo.Views.Games
{
    public partial class GameModePage : PageBase
    {
        /// <summary>
        /// Shared singleton. All profile reads and writes go through it, and its Changed event
        /// triggers a full redraw of the page.
        /// </summary>
        private readonly GameModeService _service = GameModeService.Instance;
        /// <summary>
        /// Rebuilt from the service's game list on every RefreshGames and bound to GamesList. Each
        /// row wraps the live profile object, so toggling Enabled in a row edits the stored profile
        /// directly.
        /// </summary>
        private readonly List<GameRow> _rows = new List<GameRow>();
        /// <summary>
        /// Holds only the tweaks that pass the current category and search filter. RefreshTweaks
        /// rebuilds it.
        /// </summary>
        private readonly List<TweakChoice> _choices = new List<TweakChoice>();
        /// <summary>
        /// Tweak ids ticked for the selected profile, compared case-insensitively. The set outlives
        /// filter changes, so tweaks hidden by a filter stay selected. It is copied into the
        /// profile only on Save.
        /// </summary>
        private readonly HashSet<string> _selectedTweaks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The selection is tracked by game id rather than by row object because rows are recreated
        /// on every refresh. Null means no profile is selected.
        /// </summary>
        private string _selectedGameId;
        private LibraryScanResult _scan;
        /// <summary>
        /// Set while code fills controls, so that their change handlers return early instead of
        /// treating programmatic updates as user edits. RefreshAll also uses it to skip nested
        /// refreshes.
        /// </summary>
        private bool _updating;
        private bool _subscribed;
        /// <summary>
        /// Makes SetupUi run only once per page instance. It also keeps TweakFilter_Changed from
        /// filtering before SetupUi has started.
        /// </summary>
        private bool _uiReady;
        /// <summary>
        /// Created on navigation and discarded on leaving, so each visit gets a fresh timer with a
        /// single Tick handler.
        /// </summary>
        private DispatcherTimer _clock;

        public GameModePage()
        {
            InitializeComponent();
        }

        public override void OnNavigatedTo()
        {
            // Start is called on every navigation, not only the first.
            _service.Start();
            // _subscribed prevents attaching OnServiceChanged a second time when the page is
            // navigated to again without having been left. A second handler would run every
            // refresh twice.
            if (!_subscribed)
            {
                _service.Changed += OnServiceChanged;
                _subscribed = true;
            }
            if (!_uiReady)
            {
                SetupUi();
            }
            if (_clock == null)
            {
                _clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _clock.Tick += (s, e) => UpdateClock();
            }
            _clock.Start();
            // Runs a full refresh on every visit so the page shows changes made while it was
            // hidden and not receiving Changed events.
            RefreshAll();
        }

        public override void OnNavigatedFrom()
        {
            // Detaching the handler stops the page from reacting while hidden. Otherwise the
            // singleton's event would keep a reference to this page.
            if (_subscribed)
            {
                _service.Changed -= OnServiceChanged;
                _subscribed = false;
            }
            if (_clock != null)
            {
                _clock.Stop();
                _clock = null;
            }
        }

        private void OnServiceChanged()
        {
            // The code does not assume Changed fires on the UI thread. RunOnUi moves the refresh
            // there before any control is touched.
            Ui.RunOnUi(RefreshAll);
        }

        // ------------------------------------------------------------------
        // Configuracion inicial de la interfaz
        // ------------------------------------------------------------------
        private void SetupUi()
        {
            _uiReady = true;
            // Raising _updating stops the ItemsSource, SelectedIndex, Text and IsChecked
            // assignments below from running the selection, filter or toggle handlers. The finally
            // block clears the flag even if a step throws.
            _updating = true;
            try
            {
                // Key is the value stored in profile.Priority, and Label is only what the combo
                // shows.
                PriorityCombo.ItemsSource = new List<PriorityItem>
                {
                    new PriorityItem { Key = "aboveNormal", Label = "Alta" },
                    new PriorityItem { Key = "high", Label = "Muy alta" },
                    new PriorityItem { Key = "normal", Label = "Normal" }
                };
                PriorityCombo.DisplayMemberPath = "Label";
                PriorityCombo.SelectedValuePath = "Key";

                // Index 0 is the all-categories entry. RefreshTweaks treats SelectedIndex 0 as no
                // category filter, so this entry must stay first.
                var categories = new List<string> { "Todas las categorias" };
                // If the catalog throws here, the list keeps only the all-categories entry and
                // setup carries on.
                try
                {
                    // Distinct uses the default case-sensitive string comparer, and the result is
                    // then sorted case-insensitively for display.
                    categories.AddRange(Catalog.Instance.Tweaks
                        .Select(t => t.Category)
                        .Where(c => !string.IsNullOrWhiteSpace(c))
                        .Distinct()
                        .OrderBy(c => c, StringComparer.CurrentCultureIgnoreCase));
                }
                catch { }
                TweakCategory.ItemsSource = categories;
                TweakCategory.SelectedIndex = 0;

                TweakSearch.Text = "";
                EnabledToggle.IsChecked = _service.Enabled;
                CatalogText.Text = "Catalogo: " + Catalog.Instance.Tweaks.Count + " ajustes";
            }
            finally
            {
                _updating = false;
            }
        }

        // ------------------------------------------------------------------
        // Refresco del estado de la pagina
        // ------------------------------------------------------------------
        private void RefreshAll()
        {
            // Skips re-entrant refreshes. While this flag is set, any Changed event or handler
            // that calls RefreshAll does nothing.
            if (_updating) return;
            _updating = true;
            try
            {
                EnabledToggle.IsChecked = _service.Enabled;
                // Sections are redrawn in a fixed order: status panel, KPIs, game list, profile
                // editor, history.
                RefreshHero();
                RefreshKpis();
                RefreshGames();
                // Setting GamesList.SelectedItem in RefreshGames fires SelectionChanged, which
                // returns early under _updating. RefreshProfile is therefore called explicitly
                // here to load the editor.
                RefreshProfile();
                RefreshHistory();
            }
            catch (Exception ex)
            {
                // An exception only logs a warning. Sections after the failing one keep their
                // previous contents.
                Log.Warn("Modo Juego: refrescando UI: " + ex.Message);
            }
            finally
            {
                _updating = false;
            }
        }

        private void RefreshHero()
        {
            // Counts profiles that are enabled and have an executable name. Example: three
            // profiles, one disabled and one without an exe, gives a count of 1 and the singular
            // text "Vigilando 1 juego".
            int watching = _service.Data.Games.Count(g => g.Enabled && !string.IsNullOrWhiteSpace(g.ExeName));
            WatchText.Text = "Vigilando " + watching + (watching == 1 ? " juego" : " juegos");
            CatalogText.Text = Catalog.Instance.Tweaks.Count > 0
                ? "Catalogo: " + Catalog.Instance.Tweaks.Count + " ajustes"
                : "Catalogo no disponible";

            if (_service.ActiveGame != null)
            {
                // Each ThemeBrush call passes a fallback color along with the theme key.
                StatusPill.Background = Ui.ThemeBrush("SuccessSoftBrush", Color.FromArgb(31, 52, 211, 153));
                StatusDot.Fill = Ui.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153));
                StatusText.Foreground = Ui.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153));
                // IsTestSession switches the label between a profile test and a normal active
                // session.
                StatusText.Text = _service.IsTestSession ? "Prueba de perfil" : "Sesion activa";
                SessionText.Text = _service.ActiveGame.Name + "  -  " + _service.ActiveSinceText;
                AppliedText.Text = _service.AppliedCount + " ajustes aplicados";
            }
            else
            {
                StatusPill.Background = Ui.ThemeBrush("BgSoftBrush", Color.FromRgb(18, 20, 29));
                // With no active game, the dot color alone shows whether watching is on (accent
                // color) or off (muted color).
                StatusDot.Fill = _service.Enabled
                    ? Ui.ThemeBrush("Accent2Brush", Color.FromRgb(34, 211, 238))
                    : Ui.ThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154));
                StatusText.Foreground = Ui.ThemeBrush("TextSecondaryBrush", Color.FromRgb(183, 191, 208));
                StatusText.Text = _service.Enabled ? "Vigilando procesos" : "Inactivo";
                SessionText.Text = "";
                AppliedText.Text = _service.Enabled ? "Cada 2 segundos" : "Activalo para empezar";
            }
        }

        private void RefreshKpis()
        {
            KpiGames.Text = _service.Data.Games.Count.ToString();
            KpiSessions.Text = _service.Sessions.Count.ToString();
            KpiHours.Text = FormatHours(_service.TotalMinutes);
            KpiApplied.Text = _service.AppliedCount.ToString();
        }

        /// <summary>
        /// Under an hour shows whole minutes, otherwise hours with one decimal. Examples: 45 gives
        /// "45 min", 90 gives "1.5 h" with the current culture's decimal separator, and zero or a
        /// negative value gives "0 h".
        /// </summary>
        private static string FormatHours(int minutes)
        {
            if (minutes <= 0) return "0 h";
            if (minutes < 60) return minutes + " min";
            return (minutes / 60.0).ToString("0.0") + " h";
        }

        /// <summary>
        /// Runs every second. During a session it only rewrites the two session texts so the
        /// elapsed-time text advances. Without a session it redraws the whole status panel, which
        /// also catches a session that has just ended.
        /// </summary>
        private void UpdateClock()
        {
            if (_service.ActiveGame == null)
            {
                RefreshHero();
                return;
            }
            SessionText.Text = _service.ActiveGame.Name + "  -  " + _service.ActiveSinceText;
            AppliedText.Text = _service.AppliedCount + " ajustes aplicados";
        }

        private void RefreshGames()
        {
            // Rows are rebuilt from scratch, and the previous selection is found again by game id,
            // ignoring case.
            _rows.Clear();
            foreach (var g in _service.Data.Games)
            {
                _rows.Add(new GameRow(g, _service));
            }
            var selected = _rows.FirstOrDefault(r => string.Equals(r.Profile.GameId, _selectedGameId, StringComparison.OrdinalIgnoreCase));
            // Nulling ItemsSource first forces a rebind. The same List instance is assigned again,
            // and without the null it would not be seen as a new source.
            GamesList.ItemsSource = null;
            GamesList.ItemsSource = _rows;
            GamesEmpty.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            GamesCountText.Text = _rows.Count + (_rows.Count == 1 ? " juego" : " juegos");
            // If the selected game is gone, the list selection is cleared but _selectedGameId
            // keeps its value. SelectedProfile then returns null for it.
            if (selected != null)
            {
                GamesList.SelectedItem = selected;
            }
            else
            {
                GamesList.SelectedItem = null;
            }
        }

        /// <summary>
        /// Looks up the live profile object on each access instead of caching it. It returns null
        /// once the id is empty or no longer in the service data.
        /// </summary>
        private GameProfileConfig SelectedProfile
        {
            get
            {
                if (string.IsNullOrEmpty(_selectedGameId)) return null;
                return _service.Data.Games.FirstOrDefault(g => string.Equals(g.GameId, _selectedGameId, StringComparison.OrdinalIgnoreCase));
            }
        }

        private void RefreshProfile()
        {
            var profile = SelectedProfile;
            bool has = profile != null;
            // Without a selected profile, the editor body and the Save and Test buttons are
            // disabled and all tweak state is cleared.
            ProfileBody.IsEnabled = has;
            SaveButton.IsEnabled = has;
            TestButton.IsEnabled = has;

            if (!has)
            {
                ProfileTitle.Text = "Ningun juego seleccionado";
                ProfileSub.Text = "Elegi un juego de la lista para editar su perfil.";
                _selectedTweaks.Clear();
                _choices.Clear();
                TweakList.ItemsSource = null;
                TweakCountText.Text = "0 seleccionados";
                return;
            }

            ProfileTitle.Text = profile.Name;
            ProfileSub.Text = (string.IsNullOrEmpty(profile.ExeName) ? "Sin ejecutable detectado" : profile.ExeName)
                + (string.IsNullOrEmpty(profile.Path) ? "" : "  -  " + Ui.Truncate(profile.Path, 78));

            ProfileEnabledToggle.IsChecked = profile.Enabled;
            // An empty stored priority is treated as "high". Combo items are matched by Key,
            // ignoring case.
            string wantedPriority = string.IsNullOrEmpty(profile.Priority) ? "high" : profile.Priority;
            foreach (PriorityItem item in PriorityCombo.ItemsSource)
            {
                if (string.Equals(item.Key, wantedPriority, StringComparison.OrdinalIgnoreCase))
                {
                    PriorityCombo.SelectedItem = item;
                    break;
                }
            }
            // Index 0 is chosen only when the combo has no selection at all.
            if (PriorityCombo.SelectedItem == null && PriorityCombo.Items.Count > 0)
            {
                PriorityCombo.SelectedIndex = 0;
            }
            NotesBox.Text = profile.Notes ?? "";
            // The close-apps flag is read from the service by game id rather than from the profile
            // object.
            CloseAppsToggle.IsChecked = _service.GetCloseApps(profile.GameId);

            // Loading a profile discards unsaved ticks from the previous one and seeds the set
            // from the stored ids. A null id list counts as empty.
            _selectedTweaks.Clear();
            foreach (string id in profile.TweakIds ?? new List<string>())
            {
                _selectedTweaks.Add(id);
            }
            RefreshTweaks();
        }

        private void RefreshTweaks()
        {
            string query = (TweakSearch.Text ?? "").Trim();
            // SelectedIndex 0 is the all-categories entry, so only a later index produces a
            // category filter.
            string category = TweakCategory.SelectedIndex > 0 ? Convert.ToString(TweakCategory.SelectedItem) : null;
            var all = new List<TweakDef>();
            // If the catalog throws, the list stays empty and only a warning is logged.
            try
            {
                all = Catalog.Instance.Tweaks
                    .Where(t => string.IsNullOrEmpty(category) || string.Equals(t.Category, category, StringComparison.OrdinalIgnoreCase))
                    .Where(t => Matches(t, query))
                    .ToList();
            }
            catch (Exception ex)
            {
                Log.Warn("Modo Juego: filtrando tweaks: " + ex.Message);
            }
            _choices.Clear();
            foreach (var t in all)
            {
                // Selected comes from _selectedTweaks, not from the profile, so ticks made before
                // a filter change reappear. Subtitle uses Subcategory, or Category when
                // Subcategory is null, and is cut to 120 characters.
                _choices.Add(new TweakChoice
                {
                    Id = t.Id,
                    Name = t.Name,
                    Subtitle = Ui.Truncate((t.Subcategory ?? t.Category) + " - " + t.Description, 120),
                    RiskText = t.RiskLabel,
                    RiskBrush = Ui.RiskBrush(t.Risk),
                    RiskSoftBrush = Ui.RiskSoftBrush(t.Risk),
                    Selected = _selectedTweaks.Contains(t.Id)
                });
            }
            // Null first so that reassigning the same _choices list rebinds.
            TweakList.ItemsSource = null;
            TweakList.ItemsSource = _choices;
            // The count covers every selected id, including tweaks hidden by the current filter.
            TweakCountText.Text = _selectedTweaks.Count + " seleccionados";
        }

        /// <summary>
        /// Case-insensitive substring search over name, description, category, subcategory and
        /// tags, all joined with spaces. A blank query matches everything. Example: " GPU " becomes
        /// "gpu" and matches a tweak tagged "GPU". Because the fields are joined, a query spanning
        /// two adjacent fields can also match.
        /// </summary>
        private static bool Matches(TweakDef tweak, string query)
        {
            if (string.IsNullOrWhiteSpace(query)) return true;
            string q = query.Trim().ToLowerInvariant();
            string hay = (tweak.Name + " " + tweak.Description + " " + tweak.Category + " " + tweak.Subcategory + " " + (tweak.Tags == null ? "" : string.Join(" ", tweak.Tags))).ToLowerInvariant();
            return hay.Contains(q);
        }

        private void RefreshHistory()
        {
            // History entries are built as elements in code, not through binding, so they are
            // cleared and recreated on every refresh.
            HistoryList.Children.Clear();
            var sessions = _service.Sessions;
            HistoryTotal.Text = sessions.Count == 0
                ? "Sin sesiones registradas."
                : sessions.Count + " sesiones  -  " + FormatHours(_service.TotalMinutes) + " en total";

            if (sessions.Count == 0)
            {
                var empty = new TextBlock
                {
                    Text = "Cuando juegues con Modo Juego activo, las sesiones aparecen aca con su duracion.",
                    Style = Resource<Style>("Muted"),
                    Margin = new Thickness(0, 6, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                };
                HistoryList.Children.Add(empty);
                return;
            }

            // Only the first eight sessions are shown, in the order the service returns them,
            // while the header total counts all of them.
            foreach (var session in sessions.Take(8))
            {
                // Three columns: the name fills the remaining width and trims with an ellipsis,
                // while the date and the minutes pill size to their content.
                var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var name = new TextBlock
                {
                    Text = session.GameName ?? "Juego",
                    FontSize = 12.5,
                    Foreground = SolidThemeBrush("TextBrush", Colors.White),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                grid.Children.Add(name);

                var date = new TextBlock
                {
                    Text = FormatDate(session.StartedAt),
                    FontSize = 11,
                    Foreground = SolidThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154)),
                    Margin = new Thickness(10, 0, 14, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(date, 1);
                grid.Children.Add(date);

                var pill = new Border
                {
                    Background = SolidThemeBrush("AccentSoftBrush", Color.FromArgb(36, 124, 92, 255)),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 3, 8, 3),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock
                    {
                        Text = session.Minutes + " min",
                        FontSize = 10.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = SolidThemeBrush("AccentBrush", Color.FromRgb(124, 92, 255))
                    }
                };
                Grid.SetColumn(pill, 2);
                grid.Children.Add(pill);

                HistoryList.Children.Add(grid);
            }
        }

        /// <summary>
        /// Parses with the current culture and reformats as day/month/year with 24-hour time. A
        /// null or unparsable value shows as an empty string.
        /// </summary>
        private static string FormatDate(string iso)
        {
            DateTime dt;
            if (DateTime.TryParse(iso, out dt))
            {
                return dt.ToString("dd/MM/yyyy HH:mm");
            }
            return "";
        }

        // ------------------------------------------------------------------
        // Eventos de la interfaz
        // ------------------------------------------------------------------
        private void EnabledToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Ignores the toggle while code sets IsChecked during a refresh, so only user clicks
            // change the service and show a toast.
            if (_updating) return;
            bool enabled = EnabledToggle.IsChecked == true;
            _service.Enabled = enabled;
            ToastSuccess(enabled ? "Modo Juego automatico activado." : "Modo Juego automatico desactivado.");
            RefreshAll();
        }

        private void GamesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selection changes made by RefreshGames are ignored here. A null selection, such as a
            // cleared list, keeps the current _selectedGameId.
            if (_updating) return;
            var row = GamesList.SelectedItem as GameRow;
            if (row == null) return;
            _selectedGameId = row.Profile.GameId;
            // _updating is raised while the editor loads, so that filling its toggles and text
            // does not fire the reminder toast in ProfileField_Changed.
            _updating = true;
            try
            {
                RefreshProfile();
            }
            finally
            {
                _updating = false;
            }
            // Afterwards only the status panel is redrawn, not the whole page.
            RefreshHero();
        }

        private void AddManual_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Elegi el ejecutable del juego",
                Filter = "Ejecutables (*.exe)|*.exe|Todos los archivos (*.*)|*.*",
                CheckFileExists = true
            };
            if (dialog.ShowDialog() != true) return;

            // The display name comes from the exe's ProductName, then its FileDescription, then
            // the file name without extension. Example: "game.exe" with no version info becomes
            // "game". Errors reading version info are swallowed and fall through to the file name.
            string name = null;
            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(dialog.FileName);
                if (!string.IsNullOrWhiteSpace(info.ProductName))
                {
                    name = info.ProductName.Trim();
                }
                else if (!string.IsNullOrWhiteSpace(info.FileDescription))
                {
                    name = info.FileDescription.Trim();
                }
            }
            catch { }
            if (string.IsNullOrWhiteSpace(name))
            {
                name = Path.GetFileNameWithoutExtension(dialog.FileName);
            }

            // The new profile's id becomes the selection, so RefreshAll opens it in the editor.
            GameProfileConfig profile = _service.AddManual(dialog.FileName, name);
            _selectedGameId = profile.GameId;
            RefreshAll();
            ToastSuccess("Juego agregado: " + profile.Name + ".");
        }

        private async void RemoveGame_Click(object sender, RoutedEventArgs e)
        {
            GameProfileConfig profile = SelectedProfile;
            if (profile == null)
            {
                Toast("Elegi un juego de la lista primero.", "warning");
                return;
            }
            bool yes = await Ui.ConfirmAsync("Quitar juego",
                "Se va a quitar el perfil de " + profile.Name + ". Los tweaks activos del modo automatico se revierten si estaban en sesion.",
                "Quitar",
                "Cancelar",
                true);
            if (!yes) return;

            // After removal the selection is cleared and the library list is redrawn, so a
            // detected row for the removed game can show "Agregar" again.
            _service.RemoveProfile(profile.GameId);
            _selectedGameId = null;
            RefreshAll();
            RefreshLibrary();
            Toast("Perfil de " + profile.Name + " eliminado.", "info");
        }

        private async void Test_Click(object sender, RoutedEventArgs e)
        {
            GameProfileConfig profile = SelectedProfile;
            if (profile == null)
            {
                Toast("Elegi un juego de la lista primero.", "warning");
                return;
            }
            // Only one session at a time: a test is refused while any game is active.
            if (_service.ActiveGame != null)
            {
                Toast("Ya hay una sesion activa. Detenela antes de probar otro perfil.", "warning");
                return;
            }
            // An empty tweak list needs an extra confirmation before the test proceeds.
            if (profile.TweakIds == null || profile.TweakIds.Count == 0)
            {
                bool go = await Ui.ConfirmAsync("Perfil sin ajustes",
                    "Este perfil no tiene ajustes seleccionados. Se van a probar igual la prioridad del proceso y el cierre de apps de fondo. Continuar?",
                    "Probar",
                    "Cancelar",
                    false);
                if (!go) return;
            }

            // The Test button is disabled during the await to block double starts. The finally
            // block re-enables it and refreshes whatever the outcome.
            TestButton.IsEnabled = false;
            try
            {
                bool started = await _service.TestProfileAsync(profile);
                if (started)
                {
                    ToastSuccess("Prueba iniciada: " + profile.Name + ".");
                }
                else
                {
                    ToastError("No se pudo iniciar la prueba.");
                }
            }
            catch (Exception ex)
            {
                ToastError("Error al probar el perfil: " + ex.Message);
            }
            finally
            {
                TestButton.IsEnabled = true;
                RefreshAll();
            }
        }

        private async void StopTest_Click(object sender, RoutedEventArgs e)
        {
            if (_service.ActiveGame == null)
            {
                Toast("No hay ninguna sesion activa.", "info");
                return;
            }
            // StopTestAsync is called for whatever session is active, and the page refreshes after
            // it completes.
            await _service.StopTestAsync();
            RefreshAll();
        }

        private void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            GameProfileConfig profile = SelectedProfile;
            if (profile == null) return;

            // Copies the editor state into the live profile object before SaveProfile persists it.
            // A missing combo selection saves "high", and the close-apps flag is stored separately
            // through SetCloseApps.
            profile.Enabled = ProfileEnabledToggle.IsChecked == true;
            var priority = PriorityCombo.SelectedItem as PriorityItem;
            profile.Priority = priority != null ? priority.Key : "high";
            profile.Notes = NotesBox.Text ?? "";
            // ToList takes a snapshot of the set, so later ticks do not change the saved profile
            // until the next Save.
            profile.TweakIds = _selectedTweaks.ToList();
            _service.SetCloseApps(profile.GameId, CloseAppsToggle.IsChecked == true);
            _service.SaveProfile(profile);

            RefreshAll();
            ToastSuccess("Perfil de " + profile.Name + " guardado (" + profile.TweakIds.Count + " ajustes).");
        }

        private void ProfileField_Changed(object sender, RoutedEventArgs e)
        {
            // Edits are not saved automatically. A user change only produces a reminder, and
            // changes made by RefreshProfile are skipped through _updating.
            if (_updating) return;
            if (SelectedProfile != null)
            {
                Toast("Recorda guardar los cambios del perfil.", "info");
            }
        }

        private void TweakFilter_Changed(object sender, EventArgs e)
        {
            // Filter events raised before SetupUi has run, or while code is setting the filter
            // controls, are ignored.
            if (_updating || !_uiReady) return;
            RefreshTweaks();
        }

        private void TweakChoice_Changed(object sender, RoutedEventArgs e)
        {
            // The checkbox's DataContext is the bound TweakChoice. The set is updated directly,
            // without rebuilding the tweak list.
            var chk = sender as CheckBox;
            if (chk == null) return;
            var choice = chk.DataContext as TweakChoice;
            if (choice == null) return;
            choice.Selected = (chk.IsChecked == true);
            if (choice.Selected)
            {
                _selectedTweaks.Add(choice.Id);
            }
            else
            {
                _selectedTweaks.Remove(choice.Id);
            }
            TweakCountText.Text = _selectedTweaks.Count + " seleccionados";
        }

        private async void Detect_Click(object sender, RoutedEventArgs e)
        {
            // The button is disabled while the scan runs, and the finally block re-enables it even
            // after an error.
            DetectButton.IsEnabled = false;
            LibraryStatus.Text = "Detectando bibliotecas...";
            try
            {
                _scan = await GameLibraryDetector.ScanAsync();
                RefreshLibrary();
                // A null scan result counts as zero games.
                int count = _scan != null ? _scan.Games.Count : 0;
                if (count > 0)
                {
                    ToastSuccess("Bibliotecas detectadas: " + count + " juegos encontrados.");
                }
                else
                {
                    Toast("No se encontraron bibliotecas de Steam, Epic ni Battle.net.", "warning");
                }
            }
            catch (Exception ex)
            {
                LibraryStatus.Text = "No se pudieron detectar las bibliotecas.";
                Log.Error("Modo Juego: deteccion", ex);
                ToastError("Error al detectar bibliotecas: " + ex.Message);
            }
            finally
            {
                DetectButton.IsEnabled = true;
            }
        }

        private void RefreshLibrary()
        {
            // Both lists are cleared first, so the no-scan and no-library cases leave them empty.
            LibrariesList.ItemsSource = null;
            DetectedList.ItemsSource = null;

            if (_scan == null)
            {
                LibraryStatus.Text = "Todavia no se detectaron bibliotecas en esta sesion.";
                return;
            }
            if (_scan.Libraries.Count == 0)
            {
                LibraryStatus.Text = "No se encontro ninguna biblioteca instalada (Steam, Epic o Battle.net).";
                return;
            }

            var libs = new List<Border>();
            // Each library becomes a rounded pill showing its name, its path and, when positive,
            // its game count.
            foreach (var lib in _scan.Libraries)
            {
                var b = new Border
                {
                    Background = SolidThemeBrush("AccentSoftBrush", Color.FromArgb(36, 124, 92, 255)),
                    CornerRadius = new CornerRadius(99),
                    Padding = new Thickness(12, 5, 12, 5),
                    Margin = new Thickness(0, 0, 8, 8),
                    Child = new TextBlock
                    {
                        Text = lib.Name + "  -  " + lib.Path + (lib.Count > 0 ? "  (" + lib.Count + ")" : ""),
                        FontSize = 11,
                        Foreground = SolidThemeBrush("TextSecondaryBrush", Color.FromRgb(183, 191, 208))
                    }
                };
                libs.Add(b);
            }
            LibrariesList.ItemsSource = libs;
            LibraryStatus.Text = _scan.Games.Count + " juegos detectados. Agrega los que quieras seguir con un perfil propio.";

            var rows = new List<DetectedRow>();
            foreach (var d in _scan.Games)
            {
                // Games the service already has as a profile, checked by exe name and path, get
                // CanAdd false and the "Ya agregado" label.
                bool dup = _service.IsInProfiles(d.ExeName, d.Path);
                rows.Add(new DetectedRow
                {
                    Game = d,
                    Name = d.Name,
                    Source = d.Source,
                    SourceBrush = SourceColor(d.Source),
                    SourceSoftBrush = SourceSoftColor(d.Source),
                    Subtitle = (string.IsNullOrEmpty(d.ExeName) ? "ejecutable no Detectado" : d.ExeName) + "  -  " + d.Path,
                    CanAdd = !dup,
                    ActionText = dup ? "Ya agregado" : "Agregar"
                });
            }
            DetectedList.ItemsSource = rows;
        }

        private void AddDetected_Click(object sender, RoutedEventArgs e)
        {
            // The detected row travels in the button's Tag, and a click without one is ignored.
            var btn = sender as Button;
            if (btn == null) return;
            var row = btn.Tag as DetectedRow;
            if (row == null || row.Game == null) return;
            // The new profile becomes the selection, and the library is redrawn so this row now
            // reads "Ya agregado".
            GameProfileConfig profile = _service.AddFromDetection(row.Game);
            _selectedGameId = profile.GameId;
            RefreshAll();
            RefreshLibrary();
            ToastSuccess(profile.Name + " agregado a tus juegos.");
        }

        private void ClearHistory_Click(object sender, RoutedEventArgs e)
        {
            if (_service.Sessions.Count == 0)
            {
                Toast("No hay historial para limpiar.", "info");
                return;
            }
            // The confirmation is handled with ContinueWith instead of await. The continuation may
            // run off the UI thread, so the clear and the refresh are posted through RunOnUi. If
            // the confirmation task faulted, reading t.Result rethrows.
            Ui.ConfirmAsync("Limpiar historial",
                "Se va a borrar el historial de sesiones y los minutos acumulados. Los perfiles no se tocan.",
                "Limpiar",
                "Cancelar",
                true).ContinueWith(t =>
                {
                    if (!t.Result) return;
                    Ui.RunOnUi(() =>
                    {
                        _service.ClearHistory();
                        RefreshAll();
                        Toast("Historial de sesiones borrado.", "info");
                    });
                });
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            Ui.OpenFolder(GamesStorage.Dir);
        }

        // ------------------------------------------------------------------
        // Helpers de apariencia
        // ------------------------------------------------------------------
        private static T Resource<T>(string key) where T : class
        {
            // Looks the key up in the application resources. It returns null when there is no
            // Application, the key is missing, the resource is not a T, or the lookup throws, so
            // callers receive null instead of an exception.
            try
            {
                var app = Application.Current;
                if (app == null) return null;
                return app.TryFindResource(key) as T;
            }
            catch
            {
                return null;
            }
        }

        private static SolidColorBrush SolidThemeBrush(string key, Color fallback)
        {
            try
            {
                // Uses the theme resource only when it is a SolidColorBrush. Any other brush, a
                // null result or an exception yields a new brush of the fallback color.
                return Ui.ThemeBrush(key, fallback) as SolidColorBrush ?? new SolidColorBrush(fallback);
            }
            catch
            {
                return new SolidColorBrush(fallback);
            }
        }

        private static Brush SourceBrushFor(string source)
        {
            switch (source)
            {
                // Matches the labels GameRow.Source returns. The switch is case-sensitive, and any
                // other value gets the secondary text color.
                case "Steam": return SolidThemeBrush("Accent2Brush", Color.FromRgb(34, 211, 238));
                case "Epic": return SolidThemeBrush("AccentBrush", Color.FromRgb(124, 92, 255));
                case "Battle.net": return SolidThemeBrush("WarningBrush", Color.FromRgb(251, 191, 36));
                default: return SolidThemeBrush("TextSecondaryBrush", Color.FromRgb(183, 191, 208));
            }
        }

        private static Brush SourceColor(string source) { return SourceBrushFor(source); }

        private static Brush SourceSoftColor(string source)
        {
            switch (source)
            {
                // The soft variants are translucent brushes built here directly, not looked up in
                // the theme.
                case "Steam": return new SolidColorBrush(Color.FromArgb(36, 34, 211, 238));
                case "Epic": return new SolidColorBrush(Color.FromArgb(36, 124, 92, 255));
                case "Battle.net": return new SolidColorBrush(Color.FromArgb(36, 251, 191, 36));
                default: return new SolidColorBrush(Color.FromArgb(30, 183, 191, 208));
            }
        }

        // ------------------------------------------------------------------
        // Filas y elecciones
        // ------------------------------------------------------------------
        private class GameRow : INotifyPropertyChanged
        {
            /// <summary>
            /// GameRow wraps a live profile, so bindings read its current values. Source, Subtitle
            /// and RunningText are computed on each read and raise no change notification, so they
            /// update only when RefreshGames rebuilds the rows.
            /// </summary>
            private readonly GameModeService _service;

            public GameRow(GameProfileConfig profile, GameModeService service)
            {
                Profile = profile;
                _service = service;
            }

            public GameProfileConfig Profile { get; private set; }

            public string Name { get { return Profile.Name; } }

            public string Source
            {
                get
                {
                    // Source is inferred from the id prefix, ignoring case. Example: "Epic-xyz"
                    // gives "Epic", while a null id or an unknown prefix gives "Manual".
                    string id = Profile.GameId ?? "";
                    if (id.StartsWith("steam-", StringComparison.OrdinalIgnoreCase)) return "Steam";
                    if (id.StartsWith("epic-", StringComparison.OrdinalIgnoreCase)) return "Epic";
                    if (id.StartsWith("bnet-", StringComparison.OrdinalIgnoreCase)) return "Battle.net";
                    return "Manual";
                }
            }

            public Brush SourceBrush { get { return SourceColor(Source); } }
            public Brush SourceSoftBrush { get { return SourceSoftColor(Source); } }

            public string Subtitle
            {
                get
                {
                    return (string.IsNullOrEmpty(Profile.ExeName) ? "sin ejecutable" : Profile.ExeName)
                        + "  -  " + FormatHours(Profile.TotalMinutes);
                }
            }

            public string RunningText
            {
                get
                {
                    // Asks the service every time the binding reads the value.
                    return _service.IsRunning(Profile.GameId) ? "EN JUEGO" : "";
                }
            }

            public bool Enabled
            {
                get { return Profile.Enabled; }
                set
                {
                    // A toggle in the list writes straight to the profile and saves the service
                    // data at once, unlike the editor fields, which wait for Save. Setting the
                    // same value does nothing.
                    if (Profile.Enabled == value) return;
                    Profile.Enabled = value;
                    _service.SaveData();
                    Raise("Enabled");
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;

            private void Raise(string name)
            {
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private class DetectedRow
        {
            /// <summary>
            /// Display record for one detected game, filled once in RefreshLibrary. Game is handed
            /// back to AddFromDetection when its button is clicked.
            /// </summary>
            public DetectedGame Game { get; set; }
            public string Name { get; set; }
            public string Source { get; set; }
            public Brush SourceBrush { get; set; }
            public Brush SourceSoftBrush { get; set; }
            public string Subtitle { get; set; }
            public bool CanAdd { get; set; }
            public string ActionText { get; set; }
        }

        private class TweakChoice : INotifyPropertyChanged
        {
            private bool _selected;

            public string Id { get; set; }
            public string Name { get; set; }
            public string Subtitle { get; set; }
            public string RiskText { get; set; }
            public Brush RiskBrush { get; set; }
            public Brush RiskSoftBrush { get; set; }

            public bool Selected
            {
                get { return _selected; }
                set
                {
                    // Raises PropertyChanged only on a real change, so writing back the checkbox's
                    // current value does not notify again.
                    if (_selected == value) return;
                    _selected = value;
                    var handler = PropertyChanged;
                    if (handler != null) handler(this, new PropertyChangedEventArgs("Selected"));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        private class PriorityItem
        {
            /// <summary>
            /// Key is stored in the profile's Priority, and Label is what the combo displays
            /// through DisplayMemberPath.
            /// </summary>
            public string Key { get; set; }
            public string Label { get; set; }
        }
    }
}
