/*
 * A WPF control converts a mouse sensitivity from one game to another so that a full 360-degree
 * turn covers the same physical mouse distance, and shows the equivalent value for every entry in
 * GamesData.SensGames. All settings live in one SensConfig that is loaded from storage at
 * construction. Every input handler writes into that config and calls Recalculate, which redraws
 * the result, the cm/inch/eDPI readouts and the comparison table, then saves the config. Swap
 * exchanges source and target and carries the converted value over. While it writes into the text
 * boxes it sets _updating, so their change handlers do not recalculate mid-update.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services.Games;

namespace DallaTo.Views.Games
{
    public class SensConverterControl : UserControl
    {
        /// <summary>
        /// The same file name is used both for loading in the constructor and for writing in Save.
        /// </summary>
        private const string ConfigFile = "sens.json";

        /// <summary>
        /// These are the persisted settings. The constructor defaults apply only when
        /// GamesStorage.Load returns null; blank ids in a loaded config are patched separately
        /// right after loading.
        /// </summary>
        private class SensConfig
        {
            public string FromId { get; set; }
            public string ToId { get; set; }
            public double Sens { get; set; }
            public int Dpi { get; set; }
            /// <summary>
            /// When true, Dpi is also used as the target DPI and DpiTo is ignored in every
            /// calculation, though it is still stored and shown.
            /// </summary>
            public bool SameDpi { get; set; }
            public int DpiTo { get; set; }

            public SensConfig()
            {
                FromId = "cs2";
                ToId = "valorant";
                Sens = 1.5;
                Dpi = 800;
                SameDpi = true;
                DpiTo = 800;
            }
        }

        private readonly SensConfig _config;
        private readonly ComboBox _fromCombo;
        private readonly ComboBox _toCombo;
        private readonly TextBox _sensBox;
        private readonly TextBox _dpiBox;
        private readonly TextBox _dpiToBox;
        private readonly CheckBox _sameDpiCheck;
        private readonly TextBlock _resultText;
        private readonly TextBlock _resultGame;
        private readonly TextBlock _cmText;
        private readonly TextBlock _inText;
        private readonly TextBlock _edpiText;
        private readonly StackPanel _table;
        /// <summary>
        /// Swap raises this flag while assigning text boxes programmatically. The NumberInput
        /// handlers return early while it is set, so those writes do not re-enter the config or
        /// Recalculate.
        /// </summary>
        private bool _updating;

        public SensConverterControl()
        {
            _config = GamesStorage.Load<SensConfig>(ConfigFile) ?? new SensConfig();
            if (string.IsNullOrEmpty(_config.FromId)) _config.FromId = "cs2";
            if (string.IsNullOrEmpty(_config.ToId)) _config.ToId = "valorant";

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // ---- columna de entradas ----
            var input = new StackPanel();
            input.Children.Add(GamesUi.SectionHeader("Conversion", "Pasa tu sensibilidad de un juego a otro manteniendo el mismo giro de 360 grados."));

            var names = GamesData.SensGames.Select(g => g.Name).ToList();
            // The combos display game names, so each selection callback maps the chosen name back
            // to an id with GameId before recalculating.
            _fromCombo = GamesUi.Combo(names, GameName(_config.FromId), v => { _config.FromId = GameId(v); Recalculate(); });
            _toCombo = GamesUi.Combo(names, GameName(_config.ToId), v => { _config.ToId = GameId(v); Recalculate(); });

            input.Children.Add(GamesUi.LabelRow("Juego de origen", _fromCombo));
            input.Children.Add(GamesUi.LabelRow("Sensibilidad", _sensBox = NumberInput(_config.Sens.ToString("0.###"), v => { _config.Sens = v; Recalculate(); })));
            // The cast truncates, so a typed "800.7" is stored as 800.
            input.Children.Add(GamesUi.LabelRow("DPI", _dpiBox = NumberInput(_config.Dpi.ToString(), v => { _config.Dpi = (int)v; Recalculate(); })));

            var swap = GamesUi.Button("Invertir juegos", "GhostButton", delegate { Swap(); });
            swap.Margin = new Thickness(0, 10, 0, 10);
            swap.HorizontalAlignment = HorizontalAlignment.Left;
            input.Children.Add(swap);

            input.Children.Add(GamesUi.Divider(2, 10));
            input.Children.Add(GamesUi.LabelRow("Juego de destino", _toCombo));
            _sameDpiCheck = new CheckBox { Content = "Usar el mismo DPI", IsChecked = _config.SameDpi };
            // IsChecked was set in the initializer before these handlers were attached, so they do
            // not fire during construction, when _dpiToBox is not yet assigned. They only keep the
            // target box's enabled state and SameDpi in step on later user toggles.
            _sameDpiCheck.Checked += (s, e) => { _config.SameDpi = true; _dpiToBox.IsEnabled = false; Recalculate(); };
            _sameDpiCheck.Unchecked += (s, e) => { _config.SameDpi = false; _dpiToBox.IsEnabled = true; Recalculate(); };
            input.Children.Add(_sameDpiCheck);
            input.Children.Add(GamesUi.LabelRow("DPI de destino", _dpiToBox = NumberInput(_config.DpiTo.ToString(), v => { _config.DpiTo = (int)v; Recalculate(); })));
            // The handlers did not run for the initial value, so the target box's enabled state is
            // set here to match the loaded SameDpi.
            _dpiToBox.IsEnabled = !_config.SameDpi;

            var note = GamesUi.Note(
                "Cada juego gira una cantidad fija de grados por cuenta de mouse. Con tu sensibilidad y DPI calculamos el giro real: si lo mantenes igual, cambiar de juego no altera tu memoria muscular.",
                "info");
            note.Margin = new Thickness(0, 12, 0, 0);
            input.Children.Add(note);

            var aprox = GamesUi.Muted("* Juegos marcados con asterisco usan valores aproximados: pueden variar entre parches o modos de apuntado.");
            aprox.Margin = new Thickness(2, 10, 0, 0);
            input.Children.Add(aprox);

            var inputCard = GamesUi.Card(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 530, Content = input });
            grid.Children.Add(inputCard);

            // ---- columna de resultados ----
            var output = new StackPanel();
            output.Children.Add(GamesUi.SectionHeader("Resultado", null));
            _resultGame = GamesUi.Text("", "Muted");
            output.Children.Add(_resultGame);

            _resultText = new TextBlock
            {
                Text = "--", FontSize = 44, FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                Foreground = GamesUi.ThemeBrush("Accent2Brush", Color.FromRgb(34, 211, 238)),
                Margin = new Thickness(0, 2, 0, 0)
            };
            output.Children.Add(_resultText);

            // Copies only the number: "%" and the " *" marker added by Format are stripped and the
            // value is trimmed.
            var copy = GamesUi.Button("Copiar sensibilidad", "SecondaryButton", delegate { Ui.CopyText(_resultText.Text.Replace("%", "").Replace("*", "").Trim()); });
            copy.HorizontalAlignment = HorizontalAlignment.Left;
            copy.Margin = new Thickness(0, 10, 0, 0);
            output.Children.Add(copy);

            var dataGrid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 16, 0, 0) };
            dataGrid.Children.Add(DataCell("cm / 360", out _cmText));
            dataGrid.Children.Add(DataCell("pulgadas / 360", out _inText));
            dataGrid.Children.Add(DataCell("eDPI origen", out _edpiText));
            output.Children.Add(dataGrid);

            output.Children.Add(GamesUi.Divider(16, 10));
            output.Children.Add(GamesUi.SectionHeader("Tabla comparativa", "La misma sensibilidad expresada en cada juego soportado."));

            _table = new StackPanel();
            output.Children.Add(_table);

            var outputCard = GamesUi.Card(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 530, Content = output });
            Grid.SetColumn(outputCard, 2);
            grid.Children.Add(outputCard);

            Content = grid;
            // This first pass fills every readout and the table from the loaded config, and also
            // writes the config back through Save.
            Recalculate();
        }

        /// <summary>
        /// Commas are turned into dots and parsed with the invariant culture, so "1,25" and "1.25"
        /// both give 1.25. Text that fails to parse, such as an empty box, is ignored and the
        /// config keeps its last valid value.
        /// </summary>
        private TextBox NumberInput(string text, Action<double> onChanged)
        {
            var box = new TextBox { Style = GamesUi.StyleOf("InputBox"), Text = text, Width = 130, Height = 32, HorizontalAlignment = HorizontalAlignment.Left };
            box.TextChanged += (s, e) =>
            {
                if (_updating) return;
                double val;
                if (double.TryParse(box.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out val))
                    onChanged(val);
            };
            return box;
        }

        /// <summary>
        /// An unknown id falls back to the first listed game's name, while GameId below falls back
        /// to "cs2" for an unknown name.
        /// </summary>
        private static string GameName(string id)
        {
            var g = GamesData.SensGames.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            return g == null ? GamesData.SensGames[0].Name : g.Name;
        }

        private static string GameId(string name)
        {
            var g = GamesData.SensGames.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            return g == null ? "cs2" : g.Id;
        }

        /// <summary>
        /// An unknown or empty id resolves to the first listed game rather than null, so callers
        /// can use Name, Yaw and Id directly.
        /// </summary>
        private static SensGame FindGame(string id)
        {
            return GamesData.SensGames.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))
                   ?? GamesData.SensGames[0];
        }

        // sens_destino = sens_origen * yaw_origen * dpi_origen / (yaw_destino * dpi_destino)
        private double Convert(double sens, double dpi, SensGame from, SensGame to, double dpiTo)
        {
            // Any non-positive input yields NaN, which Format shows as "--". Example: sens 1.5 in
            // a game with yaw 0.022 at 800 DPI, converted to yaw 0.066 at 800 DPI, gives 1.5 *
            // 0.022 * 800 / (0.066 * 800) = 0.5. At 1600 target DPI the result halves to 0.25.
            if (from == null || to == null || sens <= 0 || dpi <= 0 || dpiTo <= 0) return double.NaN;
            return sens * from.Yaw * dpi / (to.Yaw * dpiTo);
        }

        private static string Format(double value, SensGame game)
        {
            // An infinite value, such as from a target yaw of zero, is also shown as "--".
            if (double.IsNaN(value) || double.IsInfinity(value)) return "--";
            // The game's Decimals sets the digit count, with negative values clamped to zero and a
            // null game defaulting to 2. Example: 0.5 with Decimals 3 and Suffix "%" becomes
            // "0.500 %", and an approximate game appends " *".
            var num = value.ToString("0." + new string('0', Math.Max(0, game != null ? game.Decimals : 2)), CultureInfo.InvariantCulture);
            if (game != null && !string.IsNullOrEmpty(game.Suffix)) num += " " + game.Suffix;
            if (game != null && game.Aprox) num += " *";
            return num;
        }

        /// <summary>
        /// Failures are logged and swallowed, so a bad value never escapes into a UI event handler.
        /// Save runs only when the whole redraw succeeds.
        /// </summary>
        private void Recalculate()
        {
            try
            {
                var from = FindGame(_config.FromId);
                var to = FindGame(_config.ToId);
                // With SameDpi set, the source DPI is reused so only the two game yaws affect the
                // ratio.
                var dpiTo = _config.SameDpi ? _config.Dpi : _config.DpiTo;
                var result = Convert(_config.Sens, _config.Dpi, from, to, dpiTo);

                _resultGame.Text = "Sensibilidad equivalente en " + to.Name;
                _resultText.Text = Format(result, to);

                // cm/360 base del juego de origen
                var cm360 = (_config.Sens > 0 && _config.Dpi > 0) ? (914.4 / (_config.Dpi * _config.Sens * from.Yaw)) : double.NaN;
                // 914.4 is 360 * 2.54. 360 / (sens * yaw) is the counts per full turn, dividing by
                // DPI gives inches, and multiplying by 2.54 gives cm. Example: DPI 800, sens 1.5,
                // yaw 0.022 gives 914.4 / 26.4 ≈ 34.6 cm, and dividing by 2.54 gives about 13.6
                // in.
                _cmText.Text = double.IsNaN(cm360) ? "--" : cm360.ToString("0.0", CultureInfo.InvariantCulture) + " cm";
                _inText.Text = double.IsNaN(cm360) ? "--" : (cm360 / 2.54).ToString("0.0", CultureInfo.InvariantCulture) + " in";
                // eDPI has no NaN guard: it is simply sens * DPI rounded to a whole number, for
                // example 1.5 * 800 = 1200.
                _edpiText.Text = (_config.Sens * _config.Dpi).ToString("0");

                // The table is rebuilt from scratch on each recalculation, one row per game.
                _table.Children.Clear();
                foreach (var g in GamesData.SensGames)
                {
                    // Every row uses the same target DPI as the main result, so the source game's
                    // own row reproduces the entered sensitivity only when that DPI equals the
                    // source DPI.
                    var val = Convert(_config.Sens, _config.Dpi, from, g, dpiTo);
                    var isFrom = string.Equals(g.Id, from.Id, StringComparison.OrdinalIgnoreCase);
                    var isTo = string.Equals(g.Id, to.Id, StringComparison.OrdinalIgnoreCase);

                    var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var name = new TextBlock
                    {
                        Text = g.Name, FontSize = 12,
                        Foreground = isFrom ? GamesUi.ThemeBrush("Accent2Brush", Color.FromRgb(34, 211, 238))
                                   : isTo ? GamesUi.ThemeBrush("AccentBrush", Color.FromRgb(124, 92, 255))
                                   : GamesUi.ThemeBrush("TextSecondaryBrush", Color.FromRgb(183, 191, 208)),
                        FontWeight = (isFrom || isTo) ? FontWeights.SemiBold : FontWeights.Normal
                    };
                    row.Children.Add(name);
                    var valueText = new TextBlock
                    {
                        Text = Format(val, g), FontSize = 12,
                        FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                        Foreground = GamesUi.ThemeBrush("TextBrush", Colors.White),
                        TextAlignment = TextAlignment.Right
                    };
                    Grid.SetColumn(valueText, 1);
                    row.Children.Add(valueText);
                    _table.Children.Add(row);
                }

                Save();
            }
            catch (Exception ex) { Log.Warn("Sensibilidad: " + ex.Message); }
        }

        /// <summary>
        /// The conversion is computed before anything changes. If it is NaN, Swap returns with
        /// config and inputs untouched, so an invalid entry cannot be swapped into place.
        /// </summary>
        private void Swap()
        {
            try
            {
                var from = FindGame(_config.FromId);
                var to = FindGame(_config.ToId);
                var dpiTo = _config.SameDpi ? _config.Dpi : _config.DpiTo;
                var result = Convert(_config.Sens, _config.Dpi, from, to, dpiTo);
                if (double.IsNaN(result)) return;

                _config.FromId = to.Id;
                _config.ToId = from.Id;
                // The carried value is rounded to the target game's Decimals, with a floor of one
                // digit, for example 0.4714 with Decimals 3 becomes 0.471.
                _config.Sens = Math.Round(result, Math.Max(1, to.Decimals));
                // DPIs are exchanged only when they are separate; with SameDpi set, the single Dpi
                // already serves both sides.
                if (!_config.SameDpi)
                {
                    var tmp = _config.Dpi; _config.Dpi = _config.DpiTo; _config.DpiTo = tmp;
                }

                // The flag blocks the text boxes' change handlers so the programmatic writes below
                // are not parsed back into the config one by one. A single Recalculate then
                // follows, and the finally block makes sure the flag is cleared even if a write
                // throws.
                _updating = true;
                try
                {
                    _fromCombo.SelectedItem = GameName(_config.FromId);
                    _toCombo.SelectedItem = GameName(_config.ToId);
                    // The invariant culture keeps "." as the separator, which NumberInput parses
                    // back unchanged.
                    _sensBox.Text = _config.Sens.ToString("0.###", CultureInfo.InvariantCulture);
                    _dpiBox.Text = _config.Dpi.ToString();
                    _dpiToBox.Text = _config.DpiTo.ToString();
                }
                finally { _updating = false; }
                Recalculate();
            }
            catch (Exception ex) { Log.Warn("Sensibilidad: invertir: " + ex.Message); }
        }

        private void Save()
        {
            // Storage errors are ignored here so a failed write never interrupts recalculation.
            try { GamesStorage.Save(ConfigFile, _config); } catch { }
        }

        /// <summary>
        /// The readout TextBlock is returned through the out parameter so the constructor can
        /// assign its readonly fields while adding the cell to the grid.
        /// </summary>
        private static Border DataCell(string label, out TextBlock value)
        {
            var sp = new StackPanel();
            value = new TextBlock
            {
                Text = "--", FontSize = 18, FontWeight = FontWeights.SemiBold,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                Foreground = GamesUi.ThemeBrush("TextBrush", Colors.White)
            };
            sp.Children.Add(value);
            sp.Children.Add(new TextBlock { Text = label, FontSize = 10.5, Foreground = GamesUi.ThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154)), Margin = new Thickness(0, 2, 0, 0) });
            var border = GamesUi.Panel(sp, 11);
            border.Margin = new Thickness(0, 0, 8, 0);
            return border;
        }
    }
}
