/*
 * Presents a hub of game tool cards and swaps it for a single tool's view when a card is clicked,
 * then swaps back on close or when the page is left. The constructor fills the tool definition
 * list before building the cards from it. While the page is shown, a timer re-runs the summary
 * line and the overlay status cards every 1.6 seconds. _currentTool is the shared state: null
 * means the hub is showing, otherwise it holds the key of the open tool. OnNavigatedTo can also
 * open a tool straight away, taking its key from an environment variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DallaTo.Core;
using DallaTo.Services.Games;

namespace DallaTo.Views.Games
{
    public partial class GamesPage : PageBase
    {
        /// <summary>
        /// One hub entry. Key must match a case in CreateTool to open anything. Description is
        /// shown on the card, while Subtitle only appears in the tool header once the tool is open.
        /// </summary>
        private class ToolDef
        {
            public string Key { get; set; }
            public string Title { get; set; }
            public string Subtitle { get; set; }
            public string Description { get; set; }
            public string Icon { get; set; }
        }

        /// <summary>
        /// The order of this list is the order the cards appear in ToolsHost.
        /// </summary>
        private readonly List<ToolDef> _tools = new List<ToolDef>();
        private string _currentTool;
        /// <summary>
        /// Created when the page is shown and set back to null when it is left, so each visit
        /// builds a fresh timer.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _statusTimer;

        public GamesPage()
        {
            InitializeComponent();
            BuildToolDefinitions();
            BuildToolCards();
        }

        public override void OnNavigatedTo()
        {
            // Building the timer only when it is null keeps a second navigation from attaching a
            // duplicate Tick handler.
            if (_statusTimer == null)
            {
                _statusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.6) };
                _statusTimer.Tick += (s, e) => { RefreshHero(); RefreshOverlayStatus(); };
            }
            _statusTimer.Start();
            // Refreshing right away fills the status without waiting for the first 1.6 second
            // tick.
            RefreshHero();
            RefreshOverlayStatus();
            var target = Environment.GetEnvironmentVariable("OBROREN_GAMES_TOOL");
            // The key is trimmed and lower-cased to match the card keys. An unknown key is ignored
            // without any message. OnNavigatedFrom always clears _currentTool, so while the
            // variable is set, the tool opens again on every visit.
            if (!string.IsNullOrWhiteSpace(target) && _currentTool == null) OpenTool(target.Trim().ToLowerInvariant());
        }

        public override void OnNavigatedFrom()
        {
            // Stopping and dropping the timer ends the periodic refreshes while the page is
            // hidden.
            if (_statusTimer != null) { _statusTimer.Stop(); _statusTimer = null; }
            CloseTool();
        }

        private void BuildToolDefinitions()
        {
            // Clearing first means a repeated call rebuilds the list instead of doubling it.
            _tools.Clear();
            _tools.Add(new ToolDef { Key = "aim", Title = "Aim trainer 2D", Subtitle = "7 modos de entrenamiento de punteria", Description = "Gridshot, flick, tracking, micro-ajustes, reflex, precision y freestyle. Records por modo.", Icon = "target" });
            _tools.Add(new ToolDef { Key = "crosshair", Title = "Mira propia", Subtitle = "Overlay click-through con 24 disenos", Description = "Elegi forma, color, tamano y posicion. Se activa con Ctrl + Alt + C.", Icon = "crosshair" });
            _tools.Add(new ToolDef { Key = "widget", Title = "Widget flotante", Subtitle = "CPU, GPU, RAM, FPS estimado y ping", Description = "Monitor siempre visible y click-through. Se activa con Ctrl + Alt + W.", Icon = "gauge" });
            _tools.Add(new ToolDef { Key = "typing", Title = "Test de escritura", Subtitle = "Palabras por minuto y precision", Description = "Textos en espanol de 60 segundos con record guardado.", Icon = "keyboard" });
            _tools.Add(new ToolDef { Key = "sens", Title = "Conversor de sensibilidad", Subtitle = "cm/360 y eDPI entre juegos", Description = "Pasa tu sensibilidad de CS2, Valorant, Apex, Fortnite y mas sin perder memoria muscular.", Icon = "mouse" });
            _tools.Add(new ToolDef { Key = "commands", Title = "Comandos de CS2", Subtitle = "Referencia rapida de consola", Description = "Los comandos mas utiles de HUD, rendimiento, mira y red con un clic para copiar.", Icon = "terminal" });
            _tools.Add(new ToolDef { Key = "filter", Title = "Filtro de pantalla", Subtitle = "Gamma, brillo y presets", Description = "Ajusta la imagen del monitor con 9 presets y atajo global. Se restaura al salir.", Icon = "sun" });
            _tools.Add(new ToolDef { Key = "gameconfig", Title = "Configs competitivas", Subtitle = "CS2 y Fortnite con backup", Description = "Aplica ajustes de video competitivos tocando solo claves existentes, con copia de seguridad.", Icon = "file-sliders" });
            _tools.Add(new ToolDef { Key = "keys", Title = "Teclas en pantalla", Subtitle = "Overlay de teclas y clics con APM", Description = "Muestra que teclas y botones apretas, con mapa de calor simple para streams.", Icon = "keyboard" });
            _tools.Add(new ToolDef { Key = "cursor", Title = "Puntero del mouse", Subtitle = "Tamano, color y contorno", Description = "Cambia el cursor de Windows con vista previa y opcion de restaurar.", Icon = "mouse-pointer" });
            _tools.Add(new ToolDef { Key = "streams", Title = "Recursos de stream", Subtitle = "Overlays HTML para OBS", Description = "Genera marco de camara, chat y alertas listos para usar como fuente de navegador.", Icon = "layout-template" });
            _tools.Add(new ToolDef { Key = "ufo", Title = "Prueba UFO", Subtitle = "Fluidez de 60 a 240 Hz", Description = "Objeto en movimiento para comparar la fluidez de tu monitor y detectar saltos.", Icon = "activity" });
        }

        private void BuildToolCards()
        {
            // Clearing first means the cards are rebuilt instead of appended a second time.
            ToolsHost.Children.Clear();
            foreach (var def in _tools) ToolsHost.Children.Add(BuildToolCard(def));
        }

        /// <summary>
        /// The Grid has no column definitions, so the icon and the arrow share one cell and are
        /// placed at opposite ends by their alignment. MinHeight 42 on the description keeps short
        /// descriptions from collapsing the card. The key is stored in Tag.
        /// </summary>
        private Border BuildToolCard(ToolDef def)
        {
            var stack = new StackPanel();
            var topRow = new Grid();
            var iconWrap = new Border
            {
                Width = 38, Height = 38, CornerRadius = new CornerRadius(11),
                Background = GamesUi.ThemeBrush("AccentSoftBrush", Color.FromArgb(0x24, 0x7C, 0x5C, 0xFF)),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = GamesUi.Icon(def.Icon, 19, "AccentBrush")
            };
            topRow.Children.Add(iconWrap);
            var arrow = new Path
            {
                Style = GamesUi.StyleOf("IconPathSmall"),
                Data = IconHelper.Get("arrow-up-right"),
                Stroke = GamesUi.ThemeBrush("TextMutedBrush", Color.FromRgb(0x77, 0x80, 0x9A)),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            topRow.Children.Add(arrow);
            stack.Children.Add(topRow);
            var title = GamesUi.Text(def.Title, "H4");
            title.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(title);
            var sub = GamesUi.Muted(def.Description);
            sub.Margin = new Thickness(0, 4, 0, 0);
            sub.MinHeight = 42;
            stack.Children.Add(sub);
            var tag = GamesUi.Pill("Abrir");
            tag.HorizontalAlignment = HorizontalAlignment.Left;
            tag.Margin = new Thickness(0, 10, 0, 0);
            stack.Children.Add(tag);
            var card = new Border
            {
                Style = GamesUi.StyleOf("CardClickable"),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 14, 14),
                Child = stack,
                Tag = def.Key
            };
            // The lambda captures this card's def, so a click anywhere on the card opens that
            // tool.
            card.MouseLeftButtonUp += (s, e) => OpenTool(def.Key);
            return card;
        }

        private void OpenTool(string key)
        {
            // The key must belong to a defined tool, and unknown keys return silently. Only a
            // defined key with no control in CreateTool reaches the toast below.
            var def = _tools.FirstOrDefault(t => string.Equals(t.Key, key, StringComparison.OrdinalIgnoreCase));
            if (def == null) return;
            UserControl content = CreateTool(key);
            // On a null control, the hub stays visible and _currentTool keeps its previous value.
            if (content == null) { Toast("Herramienta en construccion.", "warning"); return; }
            _currentTool = key;
            ToolTitle.Text = def.Title;
            ToolSubtitle.Text = def.Subtitle;
            ToolHost.Content = content;
            // The hub and the tool view are never both visible: opening collapses the hub, and
            // CloseTool reverses it.
            HubScroll.Visibility = Visibility.Collapsed;
            ToolView.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A new control is created on every call, so reopening a tool gives a new instance rather
        /// than the one shown before.
        /// </summary>
        private UserControl CreateTool(string key)
        {
            switch (key)
            {
                case "aim": return new AimTrainerControl();
                case "crosshair": return new CrosshairToolControl();
                case "widget": return new WidgetToolControl();
                case "typing": return new TypingTestControl();
                case "sens": return new SensConverterControl();
                case "filter": return new ScreenFilterControl();
                case "gameconfig": return new GameConfigsControl();
                case "commands": return new Cs2CommandsControl();
                case "keys": return new KeyOverlayToolControl();
                case "cursor": return new CursorToolControl();
                case "streams": return new StreamResourcesControl();
                case "ufo": return new UfoTestControl();
            }
            return null;
        }

        private void CloseTool()
        {
            // The guard makes closing a no-op when no tool is open, which matters because
            // OnNavigatedFrom always calls it.
            if (_currentTool == null) return;
            _currentTool = null;
            // Clearing Content removes the tool control from the page before the hub is shown
            // again.
            ToolHost.Content = null;
            ToolView.Visibility = Visibility.Collapsed;
            HubScroll.Visibility = Visibility.Visible;
            // Refreshing here shows any rounds or records added while the tool was open, instead
            // of waiting for the next tick.
            RefreshHero();
            RefreshOverlayStatus();
        }

        private void Back_Click(object sender, RoutedEventArgs e) { CloseTool(); }
        private void ToolExtra_Click(object sender, RoutedEventArgs e) { }
        private void GoGameMode_Click(object sender, RoutedEventArgs e) { Navigate("gamemode", null); }

        private void RefreshHero()
        {
            // Any exception while reading the records or settings blanks the line rather than
            // escaping from a timer tick. Example: 12 aim rounds, 3 typing tests and game mode on
            // with 2 enabled profiles gives "12 rondas de aim  -  3 tests de escritura  -  Modo
            // Juego: 2 perfiles activos". With game mode off, "apagado" replaces the profile
            // count.
            try
            {
                int aimRounds = AimRecords.TotalRounds();
                int typing = TypingRecords.Data.Rounds;
                bool mode = AppState.Instance.Settings.GameModeEnabled;
                int profiles = GameModeService.Instance.Data.Games.Count(g => g.Enabled);
                HeroStats.Text = aimRounds + " rondas de aim  -  " + typing + " tests de escritura  -  Modo Juego: " + (mode ? profiles + " perfiles activos" : "apagado");
            }
            catch { HeroStats.Text = ""; }
        }

        private void RefreshOverlayStatus()
        {
            // All four cards are rebuilt from current state on every tick. Each toggle lambda also
            // calls this method right after toggling, so the card's label and button update at
            // once.
            OverlayStatusHost.Children.Clear();
            OverlayStatusHost.Children.Add(BuildOverlayCard("Mira", "crosshair", CrosshairOverlay.IsVisible, "Ctrl + Alt + C", () => { CrosshairOverlay.Toggle(true); RefreshOverlayStatus(); }));
            OverlayStatusHost.Children.Add(BuildOverlayCard("Widget", "gauge", GameWidgetOverlay.IsVisible, "Ctrl + Alt + W", () => { GameWidgetOverlay.Toggle(true); RefreshOverlayStatus(); }));
            // The filter's hotkey text comes from the service, while the other three cards use
            // fixed shortcut strings.
            OverlayStatusHost.Children.Add(BuildOverlayCard("Filtro", "sun", ScreenFilterService.IsFiltering, ScreenFilterService.HotkeyText(), () => { ScreenFilterService.Toggle(); RefreshOverlayStatus(); }));
            OverlayStatusHost.Children.Add(BuildOverlayCard("Teclas", "keyboard", KeyOverlay.IsVisible, "Ctrl + Alt + K", () => { KeyOverlay.Toggle(true); RefreshOverlayStatus(); }));
        }

        /// <summary>
        /// Builds a three-column row: an auto-sized icon, the name and status in the star column,
        /// and an auto-sized button. The active flag chooses the colors, the status text and the
        /// button's label and style together.
        /// </summary>
        private Border BuildOverlayCard(string name, string icon, bool active, string hotkey, Action onToggle)
        {
            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var iconWrap = new Border
            {
                Width = 34, Height = 34, CornerRadius = new CornerRadius(10),
                Background = active
                    ? GamesUi.ThemeBrush("SuccessSoftBrush", Color.FromArgb(0x1F, 0x34, 0xD3, 0x99))
                    : GamesUi.ThemeBrush("AccentSoftBrush", Color.FromArgb(0x24, 0x7C, 0x5C, 0xFF)),
                Margin = new Thickness(0, 0, 11, 0),
                Child = GamesUi.Icon(icon, 16, active ? "SuccessBrush" : "AccentBrush")
            };
            g.Children.Add(iconWrap);
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var title = GamesUi.Text(name, "H4");
            info.Children.Add(title);
            var status = GamesUi.Text(active ? "Activo" : "Oculto", "Muted");
            // This overwrites the text passed on the line above. An active overlay shows "Activo
            // en pantalla", and a hidden one appends its hotkey, for example "Oculto  -  Ctrl +
            // Alt + K".
            status.Text = active ? "Activo en pantalla" : "Oculto  -  " + hotkey;
            info.Children.Add(status);
            Grid.SetColumn(info, 1);
            g.Children.Add(info);
            // The click only runs onToggle. Rebuilding the card is left to the caller's lambda.
            var btn = GamesUi.Button(active ? "Ocultar" : "Mostrar", active ? "GhostButton" : "ChipButton", (s, e) => onToggle());
            Grid.SetColumn(btn, 2);
            btn.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(btn);
            // The fixed width of 288 gives every status card the same size, whatever the length of
            // its text.
            return new Border
            {
                Style = GamesUi.StyleOf("CardFlat"),
                Padding = new Thickness(13, 11, 13, 11),
                Margin = new Thickness(0, 0, 12, 12),
                Width = 288,
                Child = g
            };
        }
    }
}
