/*
 * Lists the built-in Windows repair commands, filters them by category chip and free-text search,
 * and runs one at a time on demand. The constructor builds the category chips, wraps each fix
 * definition in an item view model and then shows the full list. The filter chips and the search
 * box both route through ApplyFilter, which rebuilds the visible list from the private item list.
 * ExecuteFix_Click asks for confirmation when needed, sets the item to a running state, awaits the
 * fix service and writes the result back onto the same item. The _busy flag is shared across all
 * items, so only one fix runs at a time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DallaTo.Core;
using DallaTo.Services.SystemTools;

namespace DallaTo.Views.SysTools
{
    /// <summary>Arreglos de Windows: ejecuta los comandos que suelen resolver los
    /// problemas comunes (red, impresora, Windows Update, errores del sistema).</summary>
    public partial class FixesPage : PageBase
    {
        /// <summary>
        /// Set for the whole of one ExecuteFix_Click run and cleared in its finally block, so a
        /// second click on any fix only shows a toast.
        /// </summary>
        private bool _busy;
        private bool _ready;
        private readonly List<FixItemVm> _items = new List<FixItemVm>();
        private string _category = "";

        public FixesPage()
        {
            InitializeComponent();
            BuildFilters();
            foreach (FixDef fix in FixService.All)
                _items.Add(new FixItemVm(fix));

            // Set only after the items are loaded, then followed by one explicit filter pass,
            // since the earlier chip Checked event was ignored.
            _ready = true;
            ApplyFilter();
        }

        public override void OnNavigatedTo()
        {
            // Al volver a la pantalla mostramos el resultado de la última ejecución.
            ApplyFilter();
        }

        // ------------------------------------------------------------ filtros

        private void BuildFilters()
        {
            var categories = new List<string> { "" };
            categories.AddRange(FixService.Categories);

            foreach (string cat in categories)
            {
                var rb = new RadioButton
                {
                    Content = string.IsNullOrEmpty(cat) ? "Todos" : cat,
                    Style = (Style)FindResource("FilterChip"),
                    GroupName = "fix-cat",
                    Tag = cat
                };
                rb.Checked += Filter_Checked;
                // Checking this chip raises Checked right away; Filter_Checked drops that event
                // because _ready is still false.
                if (string.IsNullOrEmpty(cat)) rb.IsChecked = true;
                FilterPanel.Children.Add(rb);
            }
        }

        private void Filter_Checked(object sender, RoutedEventArgs e)
        {
            if (!(sender is RadioButton rb) || !_ready) return;
            _category = rb.Tag as string ?? "";
            ApplyFilter();
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            bool empty = string.IsNullOrEmpty(SearchBox.Text);
            // The null checks cover TextChanged firing while InitializeComponent has not yet
            // created these elements.
            if (SearchPlaceholder != null) SearchPlaceholder.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            if (ClearSearchButton != null) ClearSearchButton.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            if (_ready) ApplyFilter();
        }

        private void ClearSearch_Click(object sender, RoutedEventArgs e)
        {
            // This raises SearchBox_TextChanged, which resets the placeholder, hides the clear
            // button and refilters.
            SearchBox.Text = "";
            SearchBox.Focus();
        }

        private void ApplyFilter()
        {
            // Lowercased and trimmed once here; each item's text is lowercased the same way, so
            // the match ignores case, e.g. " RED " finds the category "Red".
            string search = (SearchBox.Text ?? "").Trim().ToLowerInvariant();
            var visible = new List<FixItemVm>();

            foreach (FixItemVm it in _items)
            {
                if (!string.IsNullOrEmpty(_category) &&
                    !string.Equals(it.Category, _category, StringComparison.OrdinalIgnoreCase)) continue;

                if (search.Length > 0)
                {
                    // Name, description and category are joined with spaces so one substring test
                    // covers all three fields.
                    string hay = (it.Name + " " + it.Description + " " + it.Category).ToLowerInvariant();
                    if (hay.IndexOf(search, StringComparison.Ordinal) < 0) continue;
                }

                visible.Add(it);
            }

            // A new list is assigned on every pass, so the list always shows the items' current
            // state.
            FixesList.ItemsSource = visible;
            // The total count ignores the filters, while ResultText shows the filtered count, e.g.
            // "3 de 20 arreglos".
            CountText.Text = _items.Count + " soluciones";
            ResultText.Text = visible.Count + " de " + _items.Count + " arreglos";
            EmptyState.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ----------------------------------------------------------- ejecución

        private async void ExecuteFix_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button btn)) return;
            var item = btn.Tag as FixItemVm;
            if (item == null) return;

            if (_busy)
            {
                Toast("Esperá a que termine el arreglo actual.", "info");
                return;
            }

            // Solo los arreglos que no son seguros piden confirmación.
            if (item.Def.Risk != "seguro")
            {
                var preMsg = item.Def.Description;
                if (item.Def.RequiresRestart)
                    preMsg += Environment.NewLine + Environment.NewLine +
                              "Después de aplicarlo vas a tener que reiniciar la PC.";
                if (item.Def.LongRunning)
                    preMsg += Environment.NewLine + Environment.NewLine +
                              "Este arreglo puede tardar varios minutos.";
                preMsg += Environment.NewLine + Environment.NewLine + "¿Ejecutarlo ahora?";

                // The last argument is true only for the "riesgoso" risk level; returning false
                // leaves the item untouched.
                bool goAhead = await Ui.ConfirmAsync("Ejecutar: " + item.Def.Name, preMsg,
                    "Ejecutar", "Cancelar", item.Def.Risk == "riesgoso");
                if (!goAhead) return;
            }

            // The busy flag and running state are set only after confirmation, so cancelling the
            // dialog never locks the page.
            _busy = true;
            item.IsRunning = true;
            item.StatusKind = "running";
            item.StatusText = item.Def.LongRunning
                ? "Ejecutando... esto puede tardar varios minutos."
                : "Ejecutando...";
            // The previous run's detail is cleared so old output is not shown next to the new
            // running status.
            item.Detail = null;

            try
            {
                FixRunResult r = await FixService.RunAsync(item.Def);

                item.StatusKind = r.Ok ? "ok" : "error";
                // The short status is capped at 240 characters; the full summary plus detail goes
                // into Detail instead.
                string shortMsg = Ui.Truncate(r.Summary ?? "", 240);
                if (r.Ok && item.Def.RequiresRestart)
                    shortMsg += " — Reiniciá la PC para que termine de aplicarse.";
                item.StatusText = (r.Ok ? "✔ " : "✖ ") + shortMsg;
                item.Detail = string.IsNullOrEmpty(r.Detail)
                    ? r.Summary
                    : r.Summary + Environment.NewLine + Environment.NewLine + r.Detail;
                // ElapsedMs is shown in seconds with one decimal, e.g. 2350 ms becomes "2.4 s",
                // next to the local HH:mm time.
                item.LastRunText = "Última ejecución: " + DateTime.Now.ToString("HH:mm") +
                                   " · " + (r.ElapsedMs / 1000.0).ToString("0.0") + " s";

                if (r.Ok) ToastSuccess(item.Name + ": " + Ui.Truncate(r.Summary ?? "", 130));
                else ToastError(item.Name + ": " + Ui.Truncate(r.Summary ?? "no se pudo aplicar", 150));
            }
            catch (Exception ex)
            {
                // An exception is reported on the item itself with its message, and the full stack
                // trace goes into Detail.
                Log.Error("Arreglo " + item.Id, ex);
                item.StatusKind = "error";
                item.StatusText = "✖ " + ex.Message;
                item.Detail = ex.ToString();
                ToastError("Error al ejecutar " + item.Name);
            }
            finally
            {
                // Runs after success, failure or exception, so the item and the page are always
                // released for the next run.
                item.IsRunning = false;
                _busy = false;
            }
        }
    }
}
