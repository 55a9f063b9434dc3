/*
 * Builds a scrollable reference of console commands from GamesData.Cs2Commands, with one heading
 * per Group value followed by that group's rows. Each row shows the command in monospace accent
 * text, its description below, and a copy button that passes the command text to Ui.CopyText.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services.Games;

namespace DallaTo.Views.Games
{
    /// <summary>
    /// Referencia rapida de comandos de consola de CS2 (GamesData.Cs2Commands) por grupo,
    /// con un clic para copiar cada comando.
    /// </summary>
    public class Cs2CommandsControl : UserControl
    {
        public Cs2CommandsControl()
        {
            var root = new StackPanel();
            root.Children.Add(GamesUi.SectionHeader("Comandos de consola", "Abri la consola con la tecla ` (activala en Juego > Consola para desarrolladores) y pega el comando."));
            // LINQ GroupBy keeps groups in order of first appearance and items in source order.
            // Reordering the data therefore reorders the page.
            foreach (var group in GamesData.Cs2Commands.GroupBy(c => c.Group))
            {
                var title = GamesUi.Text(group.Key, "H4");
                title.Margin = new Thickness(0, 8, 0, 6);
                root.Children.Add(title);
                foreach (var cmd in group) root.Children.Add(Row(cmd));
            }
            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = GamesUi.Card(root, 18) };
        }

        private Border Row(Cs2Command cmd)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The Auto column fits the copy button. The star column takes the rest, so long
            // commands wrap instead of pushing the button out.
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
            // Copies only `cmd.Cmd`, not the description.
            var copy = GamesUi.IconButton("copy", "Copiar", (s, e) => Ui.CopyText(cmd.Cmd));
            copy.VerticalAlignment = VerticalAlignment.Center;
            copy.Margin = new Thickness(10, 0, 0, 0);
            Grid.SetColumn(copy, 1);
            grid.Children.Add(copy);
            return GamesUi.Panel(grid, 12, new Thickness(0, 0, 0, 8));
        }
    }
}
