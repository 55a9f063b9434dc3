using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services.Games;

namespace DallaTo.Views.Games
{
    /// <summary>
    /// Referencia rapida de comandos de consola de CS2 (GamesData.Cs2Commands), filtrable por
    /// grupo y texto, con un clic para copiar cada comando.
    /// </summary>
    public class Cs2CommandsControl : UserControl
    {
        private readonly StackPanel _list = new StackPanel();
        private string _group = "Todos";
        private string _search = "";

        public Cs2CommandsControl()
        {
            var root = new StackPanel();
            root.Children.Add(GamesUi.SectionHeader("Comandos de consola", "Abri la consola con la tecla ` (activala en Juego > Consola para desarrolladores) y pega el comando."));

            var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            foreach (var group in new[] { "Todos" }.Concat(GamesData.Cs2Commands.Select(c => c.Group).Distinct()))
            {
                string captured = group;
                var chip = GamesUi.Chip(group, "cs2groups", group == _group, (s, e) => { _group = captured; Refresh(); });
                chip.Margin = new Thickness(0, 0, 6, 6);
                chips.Children.Add(chip);
            }
            root.Children.Add(chips);
            var search = GamesUi.Input("Buscar comando", v => { _search = v ?? ""; Refresh(); });
            search.Width = 280;
            search.HorizontalAlignment = HorizontalAlignment.Left;
            search.Margin = new Thickness(0, 0, 0, 12);
            root.Children.Add(search);
            root.Children.Add(_list);

            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = GamesUi.Card(root, 18) };
            Refresh();
        }

        private void Refresh()
        {
            _list.Children.Clear();
            var items = GamesData.Cs2Commands.Where(c => (_group == "Todos" || c.Group == _group)
                && (_search.Length == 0 || c.Cmd.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0 || c.Description.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0));
            foreach (var group in items.GroupBy(c => c.Group))
            {
                var title = GamesUi.Text(group.Key, "H4");
                title.Margin = new Thickness(0, 8, 0, 6);
                _list.Children.Add(title);
                foreach (var cmd in group) _list.Children.Add(Row(cmd));
            }
            if (_list.Children.Count == 0) _list.Children.Add(GamesUi.EmptyState("terminal", "Sin resultados", "Ningun comando coincide con la busqueda."));
        }

        private Border Row(Cs2Command cmd)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = cmd.Cmd, FontSize = 13, FontWeight = FontWeights.SemiBold, FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                Foreground = GamesUi.ThemeBrush("AccentBrush", Color.FromRgb(124, 92, 255)), TextWrapping = TextWrapping.Wrap
            });
            var desc = GamesUi.Muted(cmd.Description);
            desc.Margin = new Thickness(0, 3, 0, 0);
            text.Children.Add(desc);
            grid.Children.Add(text);
            var copy = GamesUi.IconButton("copy", "Copiar", (s, e) => Ui.CopyText(cmd.Cmd));
            copy.VerticalAlignment = VerticalAlignment.Center;
            copy.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(copy, 1);
            grid.Children.Add(copy);
            return GamesUi.Panel(grid, 12, new Thickness(0, 0, 0, 8));
        }
    }
}
