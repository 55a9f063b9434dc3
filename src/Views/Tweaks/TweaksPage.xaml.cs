/*
 * Builds a filterable, grouped list of tweaks from the catalog and lets the user switch each one
 * on or off, or run it as a one-off action. On first navigation EnsureLoaded wraps each catalog
 * definition in a TweakItem, indexes it by id and builds the category sidebar. Each visit then
 * re-reads applied states from AppState and calls RefreshList, which applies the category, risk,
 * toggle and accent-insensitive search filters and rebinds a grouped view. Search typing is
 * debounced by a timer, while the other filter controls refresh at once. Clicks go through
 * RunTweakAsync or Action_Click, which confirm risky tweaks, call TweakEngine and resync the row
 * and counters; TweakChanged events update rows the same way on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using DallaTo.Core;

namespace DallaTo.Views.Tweaks
{
    public partial class TweaksPage : PageBase
    {
        /// <summary>
        /// Every loaded tweak in catalog order; RefreshList filters this list on each refresh.
        /// </summary>
        private readonly List<TweakItem> _items = new List<TweakItem>();
        /// <summary>
        /// Same TweakItem instances keyed by id, ignoring case, so engine events can find the row
        /// for a changed tweak.
        /// </summary>
        private readonly Dictionary<string, TweakItem> _byId = new Dictionary<string, TweakItem>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Debounce for the search box: each keystroke restarts it, and RefreshList runs only after
        /// 220 ms without typing.
        /// </summary>
        private readonly DispatcherTimer _searchTimer;
        /// <summary>
        /// Sidebar entries; index 0 is the "Todas" pseudo-category, which SelectedCategory maps to
        /// "all".
        /// </summary>
        private List<CategoryVm> _categories;
        /// <summary>
        /// Handlers that fire during XAML initialization or before the first load check this flag
        /// and do nothing.
        /// </summary>
        private bool _built;
        /// <summary>
        /// Last filtered count passed to UpdateCounters, reused by calls that pass none so the "X
        /// de Y" text survives a tweak finishing. Null until RefreshList has run.
        /// </summary>
        private int? _shownCount;

        public TweaksPage()
        {
            InitializeComponent();
            _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            // The timer is stopped first so it fires once per pause instead of every 220 ms.
            _searchTimer.Tick += (s, e) => { _searchTimer.Stop(); RefreshList(); };
            // The handler marshals to the UI thread itself, so the event may be raised from any
            // thread.
            TweakEngine.TweakChanged += OnTweakChanged;
        }

        public override void OnNavigatedTo()
        {
            EnsureLoaded();
            // Items read their applied state only when built, so it is re-read on every visit to
            // pick up changes made while the page was not shown.
            foreach (TweakItem item in _items) item.IsApplied = AppState.Instance.IsApplied(item.Def.Id);
            UpdateCounters();
            RefreshList();
        }

        public override void OnNavigatedFrom()
        {
            // Drops a pending debounced refresh so it does not run while the page is hidden.
            _searchTimer.Stop();
        }

        /// <summary>Shows the page pre-filtered by a search term.</summary>
        public void ApplyExternalSearch(string query)
        {
            // Called possibly before the named XAML elements exist; then it does nothing.
            if (SearchBox == null) return;
            SearchBox.Text = query ?? "";
            // Puts the caret after the query so further typing extends it.
            SearchBox.CaretIndex = SearchBox.Text.Length;
            // Refreshes immediately; setting Text also raises TextChanged, which restarts the
            // timer, so a second refresh follows about 220 ms later.
            RefreshList();
            // A failed focus attempt is ignored; the filter is already applied.
            try { SearchBox.Focus(); } catch { }
        }

        // ------------------------------------------------------------------
        // Data
        // ------------------------------------------------------------------
        private void EnsureLoaded()
        {
            // The page is built once per instance. Later navigations reuse the items and
            // categories and only re-read the applied states and refresh the list and counters.
            if (_built) return;
            // Set before any work so a re-entrant call, or a failure part-way through, never
            // builds the items twice.
            _built = true;

            // Resolve category icons (the catalog only stores names); keep a map name -> geometry.
            var iconMap = new Dictionary<string, Geometry>(StringComparer.OrdinalIgnoreCase);
            // A missing category list is treated as empty.
            foreach (CategoryInfo info in Catalog.Instance.Categories ?? new List<CategoryInfo>())
            {
                // Entries without a name are skipped; a blank icon falls back to
                // "sliders-horizontal", and a later entry with the same name overwrites an earlier
                // one.
                if (info != null && !string.IsNullOrEmpty(info.Name))
                    iconMap[info.Name] = IconHelper.Get(string.IsNullOrWhiteSpace(info.Icon) ? "sliders-horizontal" : info.Icon);
            }

            foreach (TweakDef def in Catalog.Instance.Tweaks ?? new List<TweakDef>())
            {
                // Definitions without an id are skipped because rows are indexed and tracked by
                // id.
                if (def == null || string.IsNullOrEmpty(def.Id)) continue;
                Geometry icon;
                // A tweak whose category is missing or not in the map gets the default icon.
                if (!iconMap.TryGetValue(def.Category ?? "", out icon) || icon == null)
                    icon = IconHelper.Get("sliders-horizontal");
                var item = new TweakItem(def, icon);
                _items.Add(item);
                // On a duplicate id both items are listed, but the map keeps the last one, so
                // engine events update only that row.
                _byId[def.Id] = item;
            }

            // Category sidebar: start with the "Todas" pseudo-category.
            _categories = new List<CategoryVm>
            {
                new CategoryVm { Name = "Todas", Count = Catalog.Instance.TotalCount, Icon = IconHelper.Get("layers") }
            };

            // The sidebar follows the catalog's categories when it has any; otherwise they are
            // derived by grouping the loaded tweaks, with no category becoming "Otros". For
            // example, three tweaks in "Red" and one without a category give "Red" (3) and "Otros"
            // (1).
            List<CategoryInfo> catalogCategories = (Catalog.Instance.Categories != null && Catalog.Instance.Categories.Count > 0)
                ? Catalog.Instance.Categories.Where(c => c != null && !string.IsNullOrEmpty(c.Name)).ToList()
                : _items.Select(i => i.Def).GroupBy(d => d.Category ?? "Otros")
                        .Select(g => new CategoryInfo { Name = g.Key, Count = g.Count(), Icon = "sliders-horizontal" }).ToList();

            foreach (CategoryInfo info in catalogCategories)
            {
                // A positive catalog count is used as is; otherwise the count is how many loaded
                // tweaks have this category name, ignoring case.
                _categories.Add(new CategoryVm
                {
                    Name = info.Name,
                    Count = info.Count > 0 ? info.Count : _items.Count(i => string.Equals(i.Def.Category, info.Name, StringComparison.OrdinalIgnoreCase)),
                    Icon = IconHelper.Get(string.IsNullOrWhiteSpace(info.Icon) ? "sliders-horizontal" : info.Icon)
                });
            }

            CategoryList.ItemsSource = _categories;
            // Selecting index 0 raises SelectionChanged, and since _built is already true that
            // handler runs RefreshList here, before OnNavigatedTo refreshes again.
            if (_categories.Count > 0) CategoryList.SelectedIndex = 0;

            // These texts stay when the catalog is empty, because RefreshList only replaces them
            // when the catalog has tweaks.
            if (Catalog.Instance.TotalCount == 0)
            {
                EmptyTitle.Text = "El catálogo está vacío";
                EmptyText.Text = "No se encontraron tweaks cargados. Revisá data/tweaks.json o volvé a abrir la aplicación.";
            }

            // No filtered count exists yet, so the counter shows the plain total.
            UpdateCounters();
        }

        private void RefreshList()
        {
            // Filter controls can raise events before the first build; nothing is shown until
            // then.
            if (!_built || TweaksList == null) return;

            string category = SelectedCategory();
            string risk = SelectedRisk();
            bool onlyApplied = OnlyAppliedToggle.IsChecked == true;
            bool onlyRecommended = RecommendedToggle.IsChecked == true;
            // The query is normalized once; Contains normalizes each field the same way, so an
            // ordinal comparison is enough.
            string query = SearchBox.Text == null ? "" : Normalize(SearchBox.Text.Trim());

            List<TweakItem> filtered = new List<TweakItem>();
            foreach (TweakItem item in _items)
            {
                TweakDef def = item.Def;
                // Action-only tweaks never pass the "only applied" filter, matching how
                // UpdateCounters counts active tweaks.
                if (onlyApplied && (!item.IsApplied || def.ActionOnly)) continue;
                if (onlyRecommended && !def.Recommended) continue;
                // Risk and category use the "all" sentinel from the selectors and are compared
                // ignoring case.
                if (risk != "all" && !string.Equals(def.Risk, risk, StringComparison.OrdinalIgnoreCase)) continue;
                if (category != "all" && !string.Equals(def.Category, category, StringComparison.OrdinalIgnoreCase)) continue;
                if (query.Length > 0 && !Matches(def, query)) continue;

                // Group key drives the ListBox group header.
                item.GroupKey = category == "all" ? (string.IsNullOrWhiteSpace(def.Category) ? "Otros" : def.Category)
                                                  : (string.IsNullOrWhiteSpace(def.Subcategory) ? "General" : def.Subcategory);
                // GroupKey is stored on the shared item, so it only reflects the latest refresh.
                filtered.Add(item);
            }

            // A new grouped view is built and bound each refresh; the header text comes from
            // GroupKey.
            ListCollectionView view = new ListCollectionView(filtered);
            view.GroupDescriptions.Add(new PropertyGroupDescription("GroupKey"));
            TweaksList.ItemsSource = view;

            // Passing the count lets the counter show "X de Y" while filters hide some tweaks.
            UpdateCounters(filtered.Count);

            bool empty = filtered.Count == 0;
            EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            // With an empty catalog the catalog-empty message from EnsureLoaded is kept instead.
            if (empty && Catalog.Instance.TotalCount > 0)
            {
                EmptyTitle.Text = "No hay ajustes con esos filtros";
                EmptyText.Text = "Probá con otra búsqueda, categoría o nivel de riesgo.";
            }
        }

        /// <summary>
        /// Fields are checked in order and the first hit returns true; null tags are skipped. For
        /// example, the needle "camara" matches a description containing "Cámara".
        /// </summary>
        private static bool Matches(TweakDef def, string needle)
        {
            if (Contains(def.Name, needle)) return true;
            if (Contains(def.Description, needle)) return true;
            if (Contains(def.Subcategory, needle)) return true;
            if (Contains(def.Category, needle)) return true;
            if (Contains(def.Id, needle)) return true;
            if (def.Tags != null)
            {
                foreach (string tag in def.Tags)
                    if (Contains(tag, needle)) return true;
            }
            return false;
        }

        private static bool Contains(string text, string needle)
        {
            // Empty or null fields never match; each field is normalized on every call.
            return !string.IsNullOrEmpty(text) && Normalize(text).IndexOf(needle, StringComparison.Ordinal) >= 0;
        }

        /// <summary>Lower-cases and strips accents so "camara" finds "cámara", etc.</summary>
        private static string Normalize(string text)
        {
            // Lower-cases first so upper-case accented letters are folded too: "CÁMARA" becomes
            // "cámara", then "camara". Only the listed letters are replaced, one for one, so the
            // output has the same length as the input.
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new System.Text.StringBuilder(text.Length);
            string lower = text.ToLowerInvariant();
            foreach (char ch in lower)
            {
                switch (ch)
                {
                    case 'à': case 'á': case 'â': case 'ã': case 'ä': sb.Append('a'); break;
                    case 'è': case 'é': case 'ê': case 'ë': sb.Append('e'); break;
                    case 'ì': case 'í': case 'î': case 'ï': sb.Append('i'); break;
                    case 'ò': case 'ó': case 'ô': case 'õ': case 'ö': sb.Append('o'); break;
                    case 'ù': case 'ú': case 'û': case 'ü': sb.Append('u'); break;
                    case 'ñ': sb.Append('n'); break;
                    case 'ç': sb.Append('c'); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        private string SelectedCategory()
        {
            // No selection or the "Todas" entry means no category filter.
            CategoryVm vm = CategoryList == null ? null : CategoryList.SelectedItem as CategoryVm;
            if (vm == null || string.Equals(vm.Name, "Todas", StringComparison.OrdinalIgnoreCase)) return "all";
            return vm.Name;
        }

        private string SelectedRisk()
        {
            // The first checked button wins; when none of the three is checked, including when
            // RiskAll is, the result is "all". The values are compared to Def.Risk ignoring case.
            if (RiskSafe.IsChecked == true) return "seguro";
            if (RiskModerate.IsChecked == true) return "moderado";
            if (RiskRisky.IsChecked == true) return "riesgoso";
            return "all";
        }

        private void UpdateCounters(int? filtered = null)
        {
            if (CounterText == null) return;
            int total = Catalog.Instance.TotalCount;
            // Action-only tweaks are not counted as active even when AppState reports them
            // applied.
            int active = _items.Count(i => i.IsApplied && !i.Def.ActionOnly);
            // The "X de Y" form appears only when a filtered count differs from the total. Calls
            // without an argument keep the count last passed by RefreshList.
            if (filtered.HasValue) _shownCount = filtered; else filtered = _shownCount;
            // With 120 tweaks and 35 shown the text is "35 de 120 ajustes"; with 120 shown, or
            // before any refresh, it is "120 ajustes".
            if (filtered.HasValue && filtered.Value != total)
                CounterText.Text = filtered.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " de " +
                                   total.ToString() + " ajustes";
            else
                CounterText.Text = total.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ajustes";
            // Singular for exactly one: "1 activo", otherwise e.g. "3 activos".
            ActiveText.Text = active.ToString(System.Globalization.CultureInfo.InvariantCulture) + " activo" + (active == 1 ? "" : "s");
        }

        // ------------------------------------------------------------------
        // Events
        // ------------------------------------------------------------------
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TextChanged can fire during InitializeComponent before the hint element exists.
            if (SearchHint == null) return;
            bool empty = string.IsNullOrEmpty(SearchBox.Text);
            SearchHint.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            ClearSearchButton.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            // Stop then Start restarts the full interval on each keystroke.
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private void ClearSearchButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing raises TextChanged, so the list refreshes through the debounce timer.
            SearchBox.Text = "";
            SearchBox.Focus();
        }

        private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skipped during initialization and before the first build.
            if (!_built || TweaksList == null) return;
            RefreshList();
        }

        private void Risk_Checked(object sender, RoutedEventArgs e)
        {
            if (!_built || TweaksList == null) return;
            RefreshList();
        }

        private void FilterToggle_Changed(object sender, RoutedEventArgs e)
        {
            if (!_built || TweaksList == null) return;
            RefreshList();
        }

        private void ClearFilters_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Text = "";
            // Each assignment here may refresh through its own handler; the final RefreshList also
            // covers the cleared search, whose refresh would otherwise wait for the timer.
            RiskAll.IsChecked = true;
            OnlyAppliedToggle.IsChecked = false;
            RecommendedToggle.IsChecked = false;
            if (CategoryList != null) CategoryList.SelectedIndex = 0;
            RefreshList();
        }

        // ------------------------------------------------------------------
        // Toggle / button handling. Both live on DataTemplate checkboxes/buttons.
        // ------------------------------------------------------------------
        private async void Toggle_Click(object sender, RoutedEventArgs e)
        {
            // Rows are DataTemplate checkboxes whose DataContext is the TweakItem.
            CheckBox cb = sender as CheckBox;
            if (cb == null) return;
            TweakItem item = cb.DataContext as TweakItem;
            // Clicks on a row with an operation in progress are ignored.
            if (item == null || item.IsWorking) return;

            e.Handled = true;
            // The request is derived from the model state, not from the checkbox's new IsChecked.
            bool requestedApply = !item.IsApplied;
            // Revert visual state: we drive it from model flags only. SetCurrentValue keeps the
            // IsApplied binding, which a plain assignment would replace.
            cb.SetCurrentValue(CheckBox.IsCheckedProperty, item.IsApplied);
            // The checkbox only shows the new state once IsApplied changes after the engine call.
            await RunTweakAsync(item, requestedApply);
        }

        private async void Action_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null) return;
            TweakItem item = button.DataContext as TweakItem;
            if (item == null || item.IsWorking) return;

            e.Handled = true;

            // GPU-page entries open the GPU page instead of running anything through the engine.
            if (item.IsGpuPage)
            {
                Navigate("gpu", null);
                Toast("Te llevamos a Optimizar gráfica para cambiar los ajustes del panel de tu placa.", "info");
                return;
            }

            // Cancelling the risky-tweak dialog leaves the row untouched.
            if (!await ConfirmIfRiskyAsync(item)) return;

            item.IsWorking = true;
            try
            {
                TweakResult result = await TweakEngine.ApplyAsync(item.Def);
                if (result.Ok)
                {
                    // Applied state is read back from AppState rather than assumed from success.
                    item.IsApplied = AppState.Instance.IsApplied(item.Def.Id);
                    ToastSuccess(string.IsNullOrWhiteSpace(result.Message) ? "Acción completada." : result.Message);
                }
                else
                {
                    ToastError(DescribeError(result));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Tweaks: accion " + item.Def.Id, ex);
                ToastError("No se pudo ejecutar la acción.");
            }
            finally
            {
                item.IsWorking = false;
                // No count is passed, so the counter keeps the last filtered count.
                UpdateCounters();
            }
        }

        private async Task RunTweakAsync(TweakItem item, bool apply)
        {
            // Only applying asks for confirmation; reverting never does.
            if (apply && !await ConfirmIfRiskyAsync(item)) return;

            item.IsWorking = true;
            try
            {
                TweakResult result = apply
                    ? await TweakEngine.ApplyAsync(item.Def)
                    : await TweakEngine.RevertAsync(item.Def);

                // Read back from AppState even on failure, so the checkbox shows what was actually
                // recorded.
                item.IsApplied = AppState.Instance.IsApplied(item.Def.Id);
                if (result.Ok)
                {
                    string text = string.IsNullOrWhiteSpace(result.Message)
                        ? (apply ? "Ajuste aplicado." : "Ajuste desactivado.")
                        : result.Message;
                    // The restart reminder is added only when applying a tweak flagged as needing
                    // a restart.
                    if (apply && item.Def.RequiresRestart)
                        Ui.Toast(text + " Reiniciá la PC para terminar de aplicarlo.", "success");
                    else
                        ToastSuccess(text);
                }
                else
                {
                    ToastError(DescribeError(result));
                }
            }
            catch (Exception ex)
            {
                Log.Error("Tweaks: aplicando " + item.Def.Id, ex);
                ToastError("No se pudo cambiar el ajuste.");
            }
            finally
            {
                // Runs even after an exception, so the row's toggle is enabled again through
                // CanToggle.
                item.IsWorking = false;
                UpdateCounters();
            }
        }

        /// <summary>Asks for confirmation on risky (red) tweaks before making the change.</summary>
        private async Task<bool> ConfirmIfRiskyAsync(TweakItem item)
        {
            // Only risk "riesgoso", ignoring case, asks; any other or null risk returns true
            // without a dialog.
            if (!string.Equals(item.Def.Risk, "riesgoso", StringComparison.OrdinalIgnoreCase)) return true;
            // The tweak's own warning replaces the generic text when it has one.
            string extra = string.IsNullOrWhiteSpace(item.Def.Warning)
                ? "Este ajuste está marcado como riesgoso. Si algo anda mal, podés revertirlo desde Backups."
                : item.Def.Warning;
            return await Ui.ConfirmAsync(
                "Aplicar ajuste riesgoso",
                "«" + item.Name + "»\n\n" + extra + "\n\n¿Querés aplicarlo igual?",
                "Aplicar igual", "Cancelar", true);
        }

        private static string DescribeError(TweakResult result)
        {
            // A null result or blank message falls back to the generic failure text.
            if (result == null) return "No se pudo cambiar el ajuste.";
            string text = string.IsNullOrWhiteSpace(result.Message) ? "No se pudo cambiar el ajuste." : result.Message;
            // Non-blank detail is appended, cut to 160 characters by Ui.Truncate.
            if (!string.IsNullOrWhiteSpace(result.Detail))
                text += " " + Ui.Truncate(result.Detail, 160);
            return text;
        }

        private void OnTweakChanged(TweakDef tweak, bool applied)
        {
            if (tweak == null) return;
            // Item properties are bound to the UI, so updates run through Ui.RunOnUi.
            Ui.RunOnUi(delegate
            {
                TweakItem item;
                // Ids not on this page are ignored, but the counters are still updated.
                if (_byId.TryGetValue(tweak.Id, out item))
                {
                    // A change reported by the engine ends any operation shown as pending on that
                    // row.
                    item.IsWorking = false;
                    item.IsApplied = applied;
                }
                UpdateCounters();
            });
        }

        // ------------------------------------------------------------------
        // Display models. Keep all the per-row logic here so the XAML stays dumb.
        // ------------------------------------------------------------------
        private sealed class CategoryVm
        {
            /// <summary>
            /// Name is both the sidebar label and the value matched against each tweak's category.
            /// </summary>
            public string Name { get; set; }
            public int Count { get; set; }
            public Geometry Icon { get; set; }
        }

        /// <summary>
        /// Row model wrapping one TweakDef; only IsApplied, IsWorking and their dependent flags
        /// raise PropertyChanged, while the other properties read Def each time without notifying.
        /// </summary>
        private sealed class TweakItem : System.ComponentModel.INotifyPropertyChanged
        {
            private bool _applied;
            private bool _working;

            public TweakItem(TweakDef def, Geometry icon)
            {
                Def = def;
                CategoryIcon = icon;
                // The initial applied state comes from AppState when the item is built.
                _applied = AppState.Instance.IsApplied(def.Id);
            }

            public TweakDef Def { get; private set; }
            public Geometry CategoryIcon { get; private set; }
            /// <summary>
            /// Set by RefreshList before the view groups rows; it raises no change notification.
            /// </summary>
            public string GroupKey { get; set; }

            /// <summary>
            /// Falls back to the id when the definition has no name.
            /// </summary>
            public string Name { get { return Def.Name ?? Def.Id; } }
            /// <summary>
            /// Display fallback only; filtering and confirmation read Def.Risk directly.
            /// </summary>
            public string Risk { get { return Def.Risk ?? "seguro"; } }
            public string RiskLabel { get { return Def.RiskLabel; } }
            /// <summary>
            /// Description cut to 260 characters for the row.
            /// </summary>
            public string DescriptionShort { get { return Ui.Truncate(Def.Description ?? "", 260); } }
            public string Warning { get { return Def.Warning ?? ""; } }
            public bool HasWarning { get { return !string.IsNullOrWhiteSpace(Def.Warning); } }
            public string SubcategoryText
            {
                get
                {
                    // With both set the text is "Red · DNS"; otherwise whichever one exists, or
                    // empty.
                    if (!string.IsNullOrWhiteSpace(Def.Subcategory) && !string.IsNullOrWhiteSpace(Def.Category))
                        return Def.Category + " · " + Def.Subcategory;
                    return Def.Category ?? Def.Subcategory ?? "";
                }
            }

            public bool Premium { get { return Def.Premium; } }
            public bool RequiresRestart { get { return Def.RequiresRestart; } }
            public bool ShowLaptop { get { return Def.LaptopWarning; } }

            public bool IsGpuPage
            {
                get { return string.Equals(Def.Special, "gpu-page", StringComparison.OrdinalIgnoreCase); }
            }

            /// <summary>
            /// A GPU-page entry shows a button like action-only tweaks but is not action-only, so
            /// it gets no action chip.
            /// </summary>
            public bool IsAction { get { return Def.ActionOnly || IsGpuPage; } }
            public bool IsActionOnly { get { return Def.ActionOnly && !IsGpuPage; } }

            public string ActionLabel
            {
                get
                {
                    // The GPU-page label wins over any custom button label.
                    if (IsGpuPage) return "Abrir Optimizar gráfica";
                    if (!string.IsNullOrWhiteSpace(Def.ButtonLabel)) return Def.ButtonLabel;
                    return "Ejecutar";
                }
            }

            /// <summary>
            /// Switch and button are mutually exclusive for each row.
            /// </summary>
            public bool ShowToggle { get { return !IsAction; } }
            public bool ShowButton { get { return IsAction; } }
            public bool ShowActionChip { get { return IsActionOnly; } }
            public bool ShowPremium { get { return Def.Premium; } }

            // "Activo" badge: only for real switches that are currently on, and only when idle.
            public bool ShowActiveLabel { get { return !IsAction && IsApplied && !IsWorking; } }

            public bool IsApplied
            {
                get { return _applied; }
                set
                {
                    // Unchanged values raise nothing, which avoids redundant binding updates.
                    if (_applied == value) return;
                    _applied = value;
                    Raise("IsApplied");
                    Raise("ShowActiveLabel");
                }
            }

            public bool IsWorking
            {
                get { return _working; }
                set
                {
                    if (_working == value) return;
                    _working = value;
                    Raise("IsWorking");
                    // CanToggle and ShowActiveLabel derive from _working, so they are raised with
                    // it.
                    Raise("CanToggle");
                    Raise("ShowActiveLabel");
                }
            }

            /// <summary>
            /// The toggle is disabled while an apply or revert is in progress.
            /// </summary>
            public bool CanToggle { get { return !_working; } }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            private void Raise(string name)
            {
                // The handler is copied to a local before the null check, so it cannot become null
                // between the check and the call.
                var handler = PropertyChanged;
                if (handler != null) handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }
    }
}
