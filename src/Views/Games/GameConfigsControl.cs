/*
 * Shows competitive-config cards for games: two cards filled asynchronously from
 * GameConfigService, plus a guide-only Valorant card read synchronously at construction.
 * InspectAll puts a loading placeholder in each registered card border and starts LoadGameAsync.
 * LoadGameAsync awaits the service's inspection and swaps in either a card built by BuildGameCard
 * or an error message. Each game card lists the service's proposed changes as checkboxes and
 * offers apply, restore and open-folder actions. Apply and restore each go through a confirmation,
 * call the service, show its returned message and then reload that same card from a fresh
 * inspection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services.Games;

namespace DallaTo.Views.Games
{
    /// <summary>
    /// Configs competitivas: toggles seguros sobre los archivos reales de CS2, Fortnite y guia de Valorant.
    /// </summary>
    public class GameConfigsControl : UserControl
    {
        /// <summary>
        /// Two equal columns with a 16 px gap, holding the per-game card borders.
        /// </summary>
        private readonly Grid _cardsHost = new Grid();
        /// <summary>
        /// Maps a game id to the border that displays that game's card. InspectAll iterates it, and
        /// ids match case-insensitively.
        /// </summary>
        private readonly Dictionary<string, Border> _hosts = new Dictionary<string, Border>(StringComparer.OrdinalIgnoreCase);

        public GameConfigsControl()
        {
            var rootPanel = new StackPanel();

            // Header con boton de re-analisis.
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var headerText = new StackPanel();
            headerText.Children.Add(GamesUi.Text("Configs competitivas de juegos", "H3"));
            headerText.Children.Add(GamesUi.Muted("Ajusta opciones de video que dan FPS y claridad. Solo se tocan claves que ya existen en el archivo y se guarda una copia del original antes de cambiar nada."));
            header.Children.Add(headerText);
            // Re-runs the inspection for every registered game, replacing each card with a loading
            // state first.
            var analyze = GamesUi.Button("Volver a analizar", "SecondaryButton", (s, e) => InspectAll());
            analyze.VerticalAlignment = VerticalAlignment.Top;
            Grid.SetColumn(analyze, 1);
            header.Children.Add(analyze);
            rootPanel.Children.Add(header);

            // Grilla 2 columnas para CS2 y Fortnite (mientras carga muestran un estado).
            _cardsHost.Margin = new Thickness(0, 16, 0, 0);
            _cardsHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _cardsHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            _cardsHost.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var fortnite = new Border { Style = GamesUi.StyleOf("Card"), Padding = new Thickness(18) };
            var cs2 = new Border { Style = GamesUi.StyleOf("Card"), Padding = new Thickness(18), Margin = new Thickness(0, 0, 0, 0) };
            Grid.SetColumn(cs2, 2);
            _cardsHost.Children.Add(fortnite);
            _cardsHost.Children.Add(cs2);
            // Registering a border here is what makes InspectAll load a game into it. The key is
            // the id passed to GameConfigService.
            _hosts["cs2"] = fortnite;
            _hosts["fortnite"] = cs2;
            rootPanel.Children.Add(_cardsHost);

            // Valorant: solo guia.
            GameConfigState valorant = GameConfigService.Inspect("valorant");
            rootPanel.Children.Add(BuildGuideCard(valorant));

            // Nota dura de seguridad.
            var safetyNote = GamesUi.Note("Con el juego abierto no se toca nada: el juego reescribe su configuracion al cerrarse y pisaria los cambios. Cerralo, aplica y volve a abrirlo. Si algo no te gusta, Restaurar deja el archivo exactamente como estaba.", "warn");
            safetyNote.Margin = new Thickness(0, 14, 0, 0);
            rootPanel.Children.Add(safetyNote);

            Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = rootPanel };
            // Starts the first asynchronous load once the content is in place.
            InspectAll();
        }

        /// <summary>
        /// Each border first gets a heading and an analyzing message. Its load then starts without
        /// being awaited, so all games load concurrently and each card updates on its own.
        /// </summary>
        private void InspectAll()
        {
            foreach (var pair in _hosts)
            {
                var host = pair.Value;
                host.Child = new StackPanel
                {
                    Children =
                    {
                        GamesUi.Text(GameConfigService.GameName(pair.Key), "H3"),
                        GamesUi.Muted("Analizando configuracion...")
                    }
                };
                LoadGameAsync(pair.Key, host);
            }
        }

        /// <summary>
        /// Declared async void so InspectAll and the button handlers can start it without waiting.
        /// Every exception is caught here, because one escaping an async void method would reach no
        /// caller. Both the built card and the error text are posted through Ui.RunOnUi before the
        /// border is touched.
        /// </summary>
        private async void LoadGameAsync(string gameId, Border host)
        {
            try
            {
                GameConfigState state = await GameConfigService.InspectAsync(gameId);
                // The card builder receives the same border so its buttons can reload into it
                // later.
                Ui.RunOnUi(() => host.Child = BuildGameCard(state, host));
            }
            catch (Exception ex)
            {
                // The error card keeps the game's heading and shows the exception message beneath
                // it.
                Log.Error("Configs: analizando " + gameId, ex);
                Ui.RunOnUi(() => host.Child = new StackPanel
                {
                    Children =
                    {
                        GamesUi.Text(GameConfigService.GameName(gameId), "H3"),
                        GamesUi.Muted("No se pudo analizar: " + ex.Message)
                    }
                });
            }
        }

        /// <summary>
        /// Turns one inspection result into card content: a heading with a status badge, then the
        /// file path and backup badge or a not-found hint. It adds a warning when the game is
        /// running, one checkbox per proposed change, and the action buttons. The apply handler
        /// captures the checks list built here and reads the boxes' state at click time.
        /// </summary>
        private UIElement BuildGameCard(GameConfigState state, Border host)
        {
            var panel = new StackPanel();

            // Header de la tarjeta: nombre + badge + ruta del archivo.
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(GamesUi.Text(state.Name, "H3"));
            // An open game takes priority over a found file, so found-and-running shows "Juego
            // abierto" with warn. Found and closed is safe, and not found is neutral.
            string badge = state.GameOpen ? "Juego abierto" : state.Found ? "Encontrado" : "No instalado";
            string tone = state.GameOpen ? "warn" : state.Found ? "safe" : "neutral";
            var badgeControl = GamesUi.Badge(badge, tone);
            Grid.SetColumn(badgeControl, 1);
            header.Children.Add(badgeControl);
            panel.Children.Add(header);

            if (state.Found)
            {
                var path = GamesUi.Muted(state.FilePath);
                path.Margin = new Thickness(0, 3, 0, 0);
                panel.Children.Add(path);
                // The backup badge appears only for a found file whose inspection reports a saved
                // copy.
                if (state.HasBackup)
                {
                    var backupBadge = GamesUi.Badge("Copia de seguridad guardada", "safe");
                    backupBadge.HorizontalAlignment = HorizontalAlignment.Left;
                    backupBadge.Margin = new Thickness(0, 8, 0, 0);
                    panel.Children.Add(backupBadge);
                }
            }
            else
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "No se encontro el archivo de configuracion. Instala el juego o abrilo una vez para que genere su config.",
                    TextWrapping = TextWrapping.Wrap, FontSize = 11.5,
                    Foreground = GamesUi.ThemeBrush("TextMutedBrush", Color.FromRgb(0x77, 0x80, 0x9A)), Margin = new Thickness(0, 6, 0, 0)
                });
            }

            if (state.GameOpen)
            {
                var warn = GamesUi.Note("El juego esta abierto. Cerralo antes de aplicar o restaurar para que no pise los cambios.", "warn");
                warn.Margin = new Thickness(0, 8, 0, 0);
                panel.Children.Add(warn);
            }

            // Toggles de los ajustes.
            var checks = new List<KeyValuePair<string, CheckBox>>();
            if (state.Found && state.Changes.Count > 0)
            {
                panel.Children.Add(GamesUi.Divider(12, 8));
                foreach (GameConfigChange change in state.Changes)
                {
                    var check = new CheckBox
                    {
                        Content = change.Label,
                        IsChecked = change.Ready && !change.IsSet,
                        IsEnabled = change.Ready && !state.GameOpen,
                        Margin = new Thickness(0, 3, 0, 3)
                    };
                    // Only unavailable changes get the tooltip explaining that this game version
                    // lacks the keys.
                    if (!change.Ready)
                    {
                        check.ToolTip = "Esta version del juego no tiene las claves de este ajuste.";
                    }
                    // Ready changes show their current value, with a suffix when already
                    // optimized. Others say they are missing from this file version.
                    var detail = GamesUi.Muted(change.Ready
                        ? "Valor actual: " + change.Current + (change.IsSet ? "  (ya optimizado)" : "")
                        : "No disponible en esta version del archivo.");
                    detail.Margin = new Thickness(24, 0, 0, 4);
                    detail.FontSize = 10;
                    panel.Children.Add(check);
                    panel.Children.Add(detail);
                    checks.Add(new KeyValuePair<string, CheckBox>(change.Id, check));
                }
            }

            var actions = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            var apply = GamesUi.Button("Aplicar seleccionados", "PrimaryButton", async (s, e) =>
            {
                // Collects the ids of the boxes checked at click time, in the order the changes
                // were listed.
                List<string> ids = checks.Where(c => c.Value.IsChecked == true).Select(c => c.Key).ToList();
                if (ids.Count == 0)
                {
                    Ui.Toast("Marca al menos un ajuste para aplicar.", "warning");
                    return;
                }
                // Nothing is written unless the user confirms, and the dialog states how many
                // settings were selected.
                bool confirm = await Ui.ConfirmAsync("Aplicar config competitiva", "Se van a cambiar " + ids.Count + " ajustes en " + state.Name + ". Antes se guarda una copia del archivo original. Continuar?", "Aplicar", "Cancelar", false);
                if (!confirm)
                {
                    return;
                }
                string message = await GameConfigService.ApplyAsync(state.GameId, ids);
                // The service reports in text. A message starting with "Se aplicaron" (any case)
                // counts as success, and anything else is shown as a warning.
                Ui.Toast(message, message.StartsWith("Se aplicaron", StringComparison.OrdinalIgnoreCase) ? "success" : "warning");
                // Reloads into the same border, so this whole card is rebuilt from a fresh
                // inspection and the old checks list is discarded.
                LoadGameAsync(state.GameId, host);
            });
            actions.Children.Add(apply);
            actions.Children.Add(GamesUi.Spacer(8, 0));
            var restore = GamesUi.Button("Restaurar copia", "GhostButton", async (s, e) =>
            {
                bool confirm = await Ui.ConfirmAsync("Restaurar configuracion", "Se va a restaurar el archivo original guardado de " + state.Name + ". Los cambios aplicados se pierden. Continuar?", "Restaurar", "Cancelar", true);
                if (!confirm)
                {
                    return;
                }
                string message = await GameConfigService.RestoreAsync(state.GameId);
                // Same text-based check as Apply, with the "Se restauro" prefix marking success.
                Ui.Toast(message, message.StartsWith("Se restauro", StringComparison.OrdinalIgnoreCase) ? "success" : "warning");
                LoadGameAsync(state.GameId, host);
            });
            // Restore is clickable only when the inspection found a saved backup.
            restore.IsEnabled = state.HasBackup;
            actions.Children.Add(restore);
            // The folder button needs a file path, so it is added only for found files.
            if (state.Found)
            {
                actions.Children.Add(GamesUi.Spacer(8, 0));
                string folder = Path.GetDirectoryName(state.FilePath);
                actions.Children.Add(GamesUi.Button("Abrir carpeta", "GhostButton", (s, e) => Ui.OpenFolder(folder)));
            }
            panel.Children.Add(actions);

            return panel;
        }

        /// <summary>
        /// Valorant gets a static card: a heading, a "Solo guia" badge, the guide text from the
        /// inspection, and a button that launches the Riot client if its executable exists.
        /// </summary>
        private Border BuildGuideCard(GameConfigState valorant)
        {
            var panel = new StackPanel();
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(GamesUi.Text("Valorant", "H3"));
            var badge = GamesUi.Badge("Solo guia", "warn");
            Grid.SetColumn(badge, 1);
            header.Children.Add(badge);
            panel.Children.Add(header);

            panel.Children.Add(new TextBlock
            {
                Text = valorant.Guide, TextWrapping = TextWrapping.Wrap, FontSize = 12,
                Foreground = GamesUi.ThemeBrush("TextSecondaryBrush", Color.FromRgb(0xB7, 0xBF, 0xD0)), LineHeight = 19,
                Margin = new Thickness(0, 8, 0, 0)
            });

            var open = GamesUi.Button("Abrir Valorant", "SecondaryButton", (s, e) =>
            {
                // Looks for RiotClientServices.exe under the common application data folder. If it
                // is absent, only a warning toast is shown.
                string riot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Riot Games\\Riot Client\\RiotClientServices.exe");
                if (File.Exists(riot))
                {
                    // Started without waiting for it to finish and with no arguments.
                    PowerShellRunner.RunAndForget(riot, null);
                }
                else
                {
                    Ui.Toast("No se encontro el Riot Client instalado.", "warning");
                }
            });
            open.Margin = new Thickness(0, 12, 0, 0);
            open.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(open);

            return new Border
            {
                Style = GamesUi.StyleOf("Card"), Padding = new Thickness(18), Margin = new Thickness(0, 16, 0, 0),
                Child = panel
            };
        }
    }
}
