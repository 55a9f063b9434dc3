/*
 * Builds a panel that generates transparent-background HTML overlay templates through
 * StreamResourcesService, lists the generated files and explains how to load them in streaming
 * software. The constructor lays out a header with the generate button, a left card for the file
 * list and a right card with numbered setup steps and launcher buttons. It then calls RefreshFiles
 * once, so files already on disk show immediately. Generate has the service write the files,
 * rebuilds the list from disk and opens the folder. RefreshFiles is the only code that fills
 * _filesHost and _statusText, so both reflect the service's latest listing.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DallaTo.Core;
using DallaTo.Services.Games;
using MediaColor = System.Windows.Media.Color;

namespace DallaTo.Views.Games
{
    /// <summary>
    /// Overlays HTML transparentes para usar en OBS / Streamlabs / TikTok LIVE Studio.
    /// </summary>
    public class StreamResourcesControl : UserControl
    {
        /// <summary>
        /// _statusText shows either the folder path or a hint when no files exist yet. _filesHost
        /// holds one row per file and is emptied and refilled on every RefreshFiles call.
        /// </summary>
        readonly TextBlock _statusText;
        readonly StackPanel _filesHost = new StackPanel();

        public StreamResourcesControl()
        {
            var root = new StackPanel();

            // The text takes the star column and the button the auto column, so the button keeps
            // its natural width at the right and the description wraps in the remaining space.
            var intro = new Grid();
            intro.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            intro.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var introText = new StackPanel();
            introText.Children.Add(GamesUi.Text("Recursos para streams", "H3"));
            introText.Children.Add(GamesUi.Muted("Genera overlays HTML con fondo transparente para OBS, Streamlabs o TikTok LIVE Studio: marco de camara, chat y alertas."));
            intro.Children.Add(introText);
            var generate = GamesUi.Button("Generar y abrir carpeta", "PrimaryButton", delegate { Generate(); });
            generate.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(generate, 1);
            intro.Children.Add(generate);
            root.Children.Add(intro);

            // Three columns: the file card stretches, column 1 is a fixed 16-pixel gap, and the
            // instructions card sits in column 2 at a fixed 420 pixels.
            var body = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(420) });

            var filesPanel = new StackPanel();
            filesPanel.Children.Add(GamesUi.SectionHeader("Archivos generados", "Se guardan en la carpeta de datos de Obroren. Podes editarlos con cualquier editor de texto."));
            _statusText = GamesUi.Muted("");
            filesPanel.Children.Add(_statusText);
            filesPanel.Children.Add(_filesHost);
            // Both cards cap their scroll viewers at 500 pixels, so a long file or step list
            // scrolls inside its card instead of growing the page.
            var filesCard = GamesUi.Card(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 500, Content = filesPanel });
            body.Children.Add(filesCard);

            var howPanel = new StackPanel();
            howPanel.Children.Add(GamesUi.SectionHeader("Como usarlos en OBS"));
            howPanel.Children.Add(Step("1", "Agrega una fuente", "En tu escena, toca el boton + de Fuentes y elegi Navegador."));
            howPanel.Children.Add(Step("2", "Archivo local", "Marca la casilla Archivo local y elegi uno de los .html generados."));
            howPanel.Children.Add(Step("3", "Resolucion", "Ancho 1920 y alto 1080. El contenido se ubica solo en la esquina."));
            howPanel.Children.Add(Step("4", "Camara", "Pone tu webcam debajo del marco en la lista de fuentes."));
            howPanel.Children.Add(Step("5", "Editar colores", "Abri el .html y cambia #7C5CFF (violeta) y #22D3EE (celeste)."));

            var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            // ObsInstalled returns the executable path it found through obsExe. When it returns
            // true the button launches that path; otherwise the button opens the download page
            // instead.
            string obsExe;
            if (StreamResourcesService.ObsInstalled(out obsExe))
                actions.Children.Add(GamesUi.Button("Abrir OBS Studio", "SecondaryButton", delegate { PowerShellRunner.RunAndForget(obsExe); }));
            else
                actions.Children.Add(GamesUi.Button("Descargar OBS Studio", "SecondaryButton", delegate { PowerShellRunner.OpenUrl("https://obsproject.com/es/download"); }));
            actions.Children.Add(GamesUi.Spacer(8));
            actions.Children.Add(GamesUi.Button("Abrir carpeta", "GhostButton", delegate { StreamResourcesService.OpenFolder(); }));
            howPanel.Children.Add(actions);

            var note = GamesUi.Note("Los archivos son plantillas: no incluyen imagenes ni fuentes externas. Podes duplicarlos y personalizarlos para cada escena.", "info");
            note.Margin = new Thickness(0, 14, 0, 0);
            howPanel.Children.Add(note);

            var howCard = GamesUi.Card(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 500, Content = howPanel });
            Grid.SetColumn(howCard, 2);
            body.Children.Add(howCard);

            root.Children.Add(body);
            Content = root;
            // Fills the list at construction so files from an earlier generation appear before the
            // user presses the button.
            RefreshFiles();
        }

        /// <summary>
        /// Builds one instruction row: a 30-pixel column with a 22-pixel rounded badge showing the
        /// step number, and a star column with the title above a muted description.
        /// </summary>
        FrameworkElement Step(string number, string title, string description)
        {
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var badge = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(7),
                Background = GamesUi.ThemeBrush("AccentSoftBrush", MediaColor.FromArgb(36, 124, 92, 255)),
                VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = number, FontSize = 11, FontWeight = System.Windows.FontWeights.Bold, Foreground = GamesUi.ThemeBrush("AccentBrush", MediaColor.FromRgb(124, 92, 255)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center }
            };
            grid.Children.Add(badge);
            var textPanel = new StackPanel();
            var titleText = GamesUi.Text(title, "H4");
            textPanel.Children.Add(titleText);
            var descText = GamesUi.Muted(description);
            descText.Margin = new Thickness(0, 1, 0, 0);
            textPanel.Children.Add(descText);
            Grid.SetColumn(textPanel, 1);
            grid.Children.Add(textPanel);
            return grid;
        }

        /// <summary>
        /// Rebuilds the list before opening the folder so the panel matches what the folder shows;
        /// the toast count comes from the collection the service returned. Any exception from
        /// generating, listing or opening the folder lands in the catch, where it is logged and
        /// shown as an error toast, so the control stays usable after a failure.
        /// </summary>
        void Generate()
        {
            try
            {
                var created = StreamResourcesService.Generate();
                RefreshFiles();
                StreamResourcesService.OpenFolder();
                Ui.Toast("Se generaron " + created.Count + " archivos en la carpeta de recursos para stream.", "success");
            }
            catch (Exception ex)
            {
                Log.Error("Stream: generacion", ex);
                Ui.Toast("No se pudieron generar los recursos: " + ex.Message, "error");
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch; clearing first prevents duplicate rows when this runs
        /// again after Generate. With zero files it sets a hint, shows an empty-state placeholder
        /// and returns before the loop.
        /// </summary>
        void RefreshFiles()
        {
            _filesHost.Children.Clear();
            var files = StreamResourcesService.ListFiles();
            _statusText.Text = files.Count == 0 ? "Todavia no hay archivos. Toca Generar y abrir carpeta." : "Carpeta: " + StreamResourcesService.Folder;
            if (files.Count == 0)
            {
                _filesHost.Children.Add(GamesUi.EmptyState("layout-template", "Sin archivos todavia", "Genera los overlays y vas a poder abrirlos desde aca."));
                return;
            }
            foreach (var file in files)
            {
                // Copies the loop variable so each row's open button is bound to its own path.
                var capturedFile = file;
                var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var icon = new Border
                {
                    Width = 30, Height = 30, CornerRadius = new CornerRadius(8),
                    Background = GamesUi.ThemeBrush("AccentSoftBrush", MediaColor.FromArgb(36, 124, 92, 255)),
                    Margin = new Thickness(0, 0, 10, 0),
                    Child = GamesUi.Icon(file.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? "code" : "file-text", 14, "AccentBrush")
                };
                row.Children.Add(icon);
                var textPanel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
                textPanel.Children.Add(GamesUi.Text(Path.GetFileName(file), "H4"));
                string sizeText = "";
                // Reading the length can throw, for example if the file was removed meanwhile. The
                // empty catch leaves sizeText blank so the row still renders, just without a size.
                try { sizeText = "  -  " + Ui.FormatBytes(new FileInfo(file).Length); } catch {}
                var kind = GamesUi.Muted((file.EndsWith(".html", StringComparison.OrdinalIgnoreCase) ? "Overlay HTML" : "Guia") + sizeText);
                textPanel.Children.Add(kind);
                Grid.SetColumn(textPanel, 1);
                row.Children.Add(textPanel);
                var open = GamesUi.Button("Abrir", "ChipButton", delegate { PowerShellRunner.OpenPath(capturedFile); });
                open.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetColumn(open, 2);
                row.Children.Add(open);
                // Each row is wrapped in a flat card border whose bottom margin spaces consecutive
                // rows.
                _filesHost.Children.Add(new Border { Style = GamesUi.StyleOf("CardFlat"), Padding = new Thickness(11, 8, 10, 8), Margin = new Thickness(0, 0, 0, 5), Child = row });
            }
        }
    }
}
