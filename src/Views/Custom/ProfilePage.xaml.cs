/*
 * Shows and edits the user's display name and avatar color, draws level, stats and achievement
 * cards from ProfileService's snapshot, and exports or imports a configuration as a JSON file or a
 * copyable code. LoadProfile fills the name box and avatar from the saved settings, and the
 * _loading flag blocks swatch clicks while it runs. SaveProfile_Click writes two separate settings
 * stores and then reloads the page. RefreshSnapshot rebuilds the stats, achievements and export
 * summary from scratch, and it runs again after each save, export or import so the counters stay
 * current. Both import buttons go through ImportFromText, which parses, asks for confirmation and
 * then applies the tweaks while reporting progress.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services.Custom;
using Microsoft.Win32;

namespace DallaTo.Views.Custom
{
    /// <summary>
    /// Pagina de perfil y configuracion personalizada: avatar con iniciales, nivel calculado
    /// con tus estadisticas reales, logros con barra de progreso y exportar / importar la
    /// configuracion como archivo o como codigo.
    /// </summary>
    public partial class ProfilePage : PageBase
    {
        #region Fields

        /// <summary>
        /// True only while LoadProfile runs; SelectAvatarColor returns early while it is set, so
        /// swatch clicks in that window are ignored.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Selected avatar color as a hex string, uppercased on each assignment after the
        /// initializer; SaveProfile_Click persists it and UpdateColorSelection compares it against
        /// swatch tags.
        /// </summary>
        private string _avatarColor = "#7C5CFF";
        /// <summary>
        /// Swatch rings created by BuildAvatarColors, kept so UpdateColorSelection can restyle them
        /// without walking the host panel.
        /// </summary>
        private readonly List<Border> _colorSwatches = new List<Border>();

        #endregion

        #region Constructor

        public ProfilePage()
        {
            InitializeComponent();
            // Swatches must exist before LoadProfile runs, because its UpdateColorSelection call
            // only highlights rings already in _colorSwatches.
            BuildAvatarColors();
            LoadProfile();
        }

        /// <summary>
        /// Runs each time the page is shown. It reapplies the appearance settings and page margin,
        /// then reloads the profile and snapshot so changes made elsewhere appear. A failure is
        /// logged and shown as a toast instead of propagating.
        /// </summary>
        public override void OnNavigatedTo()
        {
            try
            {
                AppearanceService.EnsureApplied();
                Root.Margin = AppearanceService.PageMargin;
                LoadProfile();
                RefreshSnapshot();
            }
            catch (Exception ex)
            {
                Log.Error("Perfil: al entrar", ex);
                ToastError("No se pudo cargar el perfil.");
            }
        }
        #endregion

        #region Profile

        private void LoadProfile()
        {
            _loading = true;
            try
            {
                // A blank saved name falls back to the Windows account name, so the box is never
                // left empty on load.
                string saved = AppState.Instance.Settings.UserName;
                if (string.IsNullOrWhiteSpace(saved)) saved = Environment.UserName;
                NameBox.Text = saved;

                // An empty saved color falls back to the default; otherwise it is uppercased so
                // the stored form matches what SelectAvatarColor produces.
                _avatarColor = string.IsNullOrEmpty(CustomPrefsService.Current.AvatarColor)
                    ? "#7C5CFF"
                    : CustomPrefsService.Current.AvatarColor.ToUpperInvariant();

                UpdateAvatarVisual();
                UpdateColorSelection();
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Derives the whole avatar from one base color: the background uses alpha 40 of 255, the
        /// border alpha 110, and the initials are fully opaque. Unparsable hex falls back to the
        /// same RGB as the default color.
        /// </summary>
        private void UpdateAvatarVisual()
        {
            Color c = Ui.ColorFromHex(_avatarColor, Color.FromRgb(124, 92, 255));
            AvatarBorder.Background = new SolidColorBrush(Color.FromArgb(40, c.R, c.G, c.B));
            AvatarBorder.BorderBrush = new SolidColorBrush(Color.FromArgb(110, c.R, c.G, c.B));
            AvatarInitials.Foreground = new SolidColorBrush(c);

            // The initial is the first character of the trimmed name, uppercased: "  ana" gives
            // "A". A blank or null name shows "U".
            string name = NameBox.Text;
            string initial = "U";
            if (!string.IsNullOrWhiteSpace(name))
                initial = name.Trim().Substring(0, 1).ToUpperInvariant();
            AvatarInitials.Text = initial;
        }

        /// <summary>
        /// Builds one ring per accent preset. Clearing both the panel and the list first keeps
        /// repeated calls from duplicating swatches.
        /// </summary>
        private void BuildAvatarColors()
        {
            AvatarColorsHost.Children.Clear();
            _colorSwatches.Clear();

            string[] colors = AppearanceService.AccentPresets;
            for (int i = 0; i < colors.Length; i++)
            {
                string hex = colors[i];
                Color c = Ui.ColorFromHex(hex, Color.FromRgb(124, 92, 255));

                // The outer 26x26 border carries the 2px selection ring, which stays transparent
                // until the swatch is selected; the inner border is the color fill.
                Border ring = new Border
                {
                    Width = 26,
                    Height = 26,
                    Margin = new Thickness(0, 0, 7, 0),
                    CornerRadius = new CornerRadius(13),
                    Padding = new Thickness(2),
                    BorderThickness = new Thickness(2),
                    BorderBrush = Brushes.Transparent,
                    Cursor = Cursors.Hand,
                    ToolTip = hex.ToUpperInvariant()
                };
                ring.Child = new Border
                {
                    CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(c)
                };
                // The Tag keeps the preset's hex for matching in UpdateColorSelection. The lambda
                // captures hex, a fresh local on each iteration, so each swatch selects its own
                // color.
                ring.Tag = hex;
                ring.MouseLeftButtonUp += (s, e) => SelectAvatarColor(hex);
                AvatarColorsHost.Children.Add(ring);
                _colorSwatches.Add(ring);
            }
        }

        /// <summary>
        /// Gives the ring whose tag matches _avatarColor, ignoring case, the theme text brush and
        /// clears the rest. If the saved color is not one of the presets, no ring is highlighted.
        /// </summary>
        private void UpdateColorSelection()
        {
            foreach (Border ring in _colorSwatches)
            {
                bool sel = string.Equals(Convert.ToString(ring.Tag), _avatarColor, StringComparison.OrdinalIgnoreCase);
                ring.BorderBrush = sel
                    ? CustomUi.ThemeBrush("TextBrush", Colors.White)
                    : Brushes.Transparent;
            }
        }

        /// <summary>
        /// Only changes the preview; nothing is stored until SaveProfile_Click. A null hex falls
        /// back to the default color.
        /// </summary>
        private void SelectAvatarColor(string hex)
        {
            if (_loading) return;
            _avatarColor = (hex ?? "#7C5CFF").ToUpperInvariant();
            UpdateAvatarVisual();
            UpdateColorSelection();
        }

        /// <summary>
        /// A blank name is replaced by the Windows account name. The name goes to the app settings,
        /// and the color and the UserNameSet flag go to the custom prefs, and each store is saved
        /// separately. If the second save throws, the first has already been written. The page
        /// reloads afterwards so it shows the stored, normalized values.
        /// </summary>
        private void SaveProfile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string name = (NameBox.Text ?? "").Trim();
                if (name.Length == 0) name = Environment.UserName;

                AppState.Instance.Settings.UserName = name;
                AppState.Instance.SaveSettings();

                CustomPrefs prefs = CustomPrefsService.Current;
                prefs.AvatarColor = _avatarColor;
                prefs.UserNameSet = true;
                CustomPrefsService.Save();

                // Updates the main window's user block only when a main window exists.
                if (MainWindow.Current != null) MainWindow.Current.RefreshUserBlock();

                LoadProfile();
                RefreshSnapshot();
                ToastSuccess("Perfil guardado.");
            }
            catch (Exception ex)
            {
                Log.Error("Guardando perfil", ex);
                ToastError("No se pudo guardar el perfil.");
            }
        }
        #endregion

        #region Progress snapshot

        /// <summary>
        /// Failures here are only logged, not shown as a toast, so callers such as OnNavigatedTo
        /// and the export handlers do not report them as their own errors.
        /// </summary>
        private void RefreshSnapshot()
        {
            try
            {
                ProfileSnapshot snap = ProfileService.GetSnapshot();
                ProfileStats st = snap.Stats;

                LevelText.Text = st.Level.ToString();
                RankText.Text = st.Rank;
                LevelProgressBar.Value = st.LevelProgress;

                // From level 20 upward only the XP total and a max-level label are shown; below it
                // the text is current over next, for example Xp 340 and LevelNext 500 give "340 /
                // 500 XP".
                XpText.Text = st.Level >= 20
                    ? st.Xp + " XP - nivel maximo"
                    : st.Xp + " / " + st.LevelNext + " XP";

                AchSummary.Text = st.UnlockedAchievements + " / " + st.TotalAchievements + " desbloqueados";

                BuildStats(st);
                BuildAchievements(snap.Achievements);
                UpdateExportSummary();
            }
            catch (Exception ex)
            {
                Log.Error("Perfil: calculando progreso", ex);
            }
        }

        /// <summary>
        /// Clears the host and adds four cards in a fixed order, each with its own icon color.
        /// </summary>
        private void BuildStats(ProfileStats stats)
        {
            StatsHost.Children.Clear();
            AddStat("sliders-horizontal", stats.Applied.ToString(), "Tweaks aplicados", Color.FromRgb(124, 92, 255));
            AddStat("trophy", stats.UnlockedAchievements + "/" + stats.TotalAchievements, "Logros", Color.FromRgb(52, 211, 153));
            AddStat("history", stats.Backups.ToString(), "Backups guardados", Color.FromRgb(251, 191, 36));
            AddStat("flask-conical", stats.TestRecords.ToString(), "Pruebas registradas", Color.FromRgb(34, 211, 238));
        }

        /// <summary>
        /// Each card is a two-column grid: an auto-width icon box, then a star column holding the
        /// large semibold value above a muted label.
        /// </summary>
        private void AddStat(string icon, string value, string label, Color color)
        {
            Border card = new Border
            {
                Style = CustomUi.FindStyle("CardFlat"),
                Padding = new Thickness(16),
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            CustomUi.GridAdd(g, CustomUi.IconBox(icon, color, 40, 19, 12), 0, 0);

            StackPanel txt = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(new TextBlock
            {
                Text = value,
                FontFamily = (FontFamily)Application.Current.TryFindResource("AppFont"),
                FontSize = 22,
                FontWeight = FontWeights.SemiBold,
                Foreground = CustomUi.ThemeBrush("TextBrush", Colors.White)
            });
            TextBlock sub = CustomUi.Muted(label);
            sub.Margin = new Thickness(0, 1, 0, 0);
            txt.Children.Add(sub);

            CustomUi.GridAdd(g, txt, 1, 0);

            card.Child = g;
            StatsHost.Children.Add(card);
        }

        /// <summary>
        /// A null list leaves the host empty. Each card's look depends on whether its achievement
        /// is unlocked.
        /// </summary>
        private void BuildAchievements(List<Achievement> achievements)
        {
            AchievementHost.Children.Clear();
            if (achievements == null) return;

            Color[] tints =
            {
                Color.FromRgb(124, 92, 255), Color.FromRgb(52, 211, 153), Color.FromRgb(251, 191, 36),
                Color.FromRgb(34, 211, 238), Color.FromRgb(248, 113, 113), Color.FromRgb(192, 132, 252)
            };

            int t = 0;
            foreach (Achievement a in achievements)
            {
                // Tints cycle by position, so the seventh achievement (t = 6, 6 % 6 = 0) reuses
                // the first tint.
                Color tint = tints[t % tints.Length];
                t++;

                // Unlocked cards get a tinted border at alpha 90, the card background and full
                // opacity. Locked cards get the theme border, the soft background and 0.72
                // opacity.
                Border card = new Border
                {
                    Width = 268,
                    Margin = new Thickness(0, 0, 12, 12),
                    CornerRadius = new CornerRadius(14),
                    Padding = new Thickness(14),
                    BorderThickness = new Thickness(1),
                    BorderBrush = a.Unlocked
                        ? new SolidColorBrush(Color.FromArgb(90, tint.R, tint.G, tint.B))
                        : CustomUi.ThemeBrush("BorderBrush", Color.FromArgb(28, 255, 255, 255)),
                    Background = a.Unlocked
                        ? CustomUi.ThemeBrush("CardBrush", Color.FromRgb(20, 23, 34))
                        : CustomUi.ThemeBrush("BgSoftBrush", Color.FromRgb(18, 20, 29)),
                    Opacity = a.Unlocked ? 1 : 0.72
                };

                Grid g = new Grid();
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Locked achievements show a grey icon instead of their tint.
                Color iconColor = a.Unlocked ? tint : Color.FromRgb(119, 128, 154);
                Border iconBox = CustomUi.IconBox(a.Icon, iconColor, 42, 19, 12);
                iconBox.VerticalAlignment = VerticalAlignment.Top;
                CustomUi.GridAdd(g, iconBox, 0, 0);

                StackPanel body = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };

                Grid head = new Grid();
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                TextBlock title = new TextBlock
                {
                    Text = a.Title,
                    FontSize = 13.5,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = CustomUi.ThemeBrush("TextBrush", Colors.White),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                CustomUi.GridAdd(head, title, 0, 0);

                // Unlocked cards show a "LISTO" success badge, and locked ones show progress over
                // target, such as "3/10".
                Border badge = a.Unlocked
                    ? CustomUi.Badge("LISTO", CustomUi.ThemeBrush("SuccessBrush", Color.FromRgb(52, 211, 153)),
                        CustomUi.ThemeBrush("SuccessSoftBrush", Color.FromArgb(31, 52, 211, 153)), 9.5)
                    : CustomUi.Badge(a.Progress + "/" + a.Target,
                        CustomUi.ThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154)),
                        CustomUi.ThemeBrush("BgSoftBrush", Color.FromRgb(18, 20, 29)), 9.5);
                CustomUi.GridAdd(head, badge, 1, 0);
                body.Children.Add(head);

                TextBlock desc = CustomUi.Muted(a.Description);
                desc.Margin = new Thickness(0, 4, 0, 0);
                body.Children.Add(desc);

                // Maximum is 100, so Percent is drawn on a 0–100 scale.
                ProgressBar bar = new ProgressBar
                {
                    Style = CustomUi.FindStyle("ThinProgress"),
                    Maximum = 100,
                    Value = a.Percent,
                    Margin = new Thickness(0, 9, 0, 0)
                };
                body.Children.Add(bar);

                CustomUi.GridAdd(g, body, 1, 0);
                card.Child = g;
                AchievementHost.Children.Add(card);
            }
        }
        #endregion

        #region Export / Import

        /// <summary>
        /// A failure only logs a warning and leaves the previous summary text.
        /// </summary>
        private void UpdateExportSummary()
        {
            try
            {
                ProfileConfig cfg = ProfileService.GetConfig();
                ExportSummary.Text = ProfileService.Describe(cfg);
            }
            catch (Exception ex)
            {
                Log.Warn("Resumen de configuracion: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves the current configuration as JSON. The suggested file name includes the local date
        /// and time down to the minute. Cancelling the dialog returns before anything is written or
        /// tracked.
        /// </summary>
        private void SaveFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ProfileConfig cfg = ProfileService.GetConfig();
                SaveFileDialog dlg = new SaveFileDialog
                {
                    Title = "Exportar configuracion de Obroren",
                    Filter = "Configuracion Obroren (*.json)|*.json|Todos los archivos (*.*)|*.*",
                    DefaultExt = ".json",
                    FileName = "obroren-perfil-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".json"
                };
                if (dlg.ShowDialog() != true) return;

                // Writes UTF-8 with a byte order mark, because UTF8Encoding(true) emits one.
                System.IO.File.WriteAllText(dlg.FileName, ProfileService.ToJson(cfg), new System.Text.UTF8Encoding(true));
                // Records the export before the refresh so progress tied to exports can show on
                // the redrawn cards.
                CustomPrefsService.Track("export");
                ToastSuccess("Configuracion exportada a " + System.IO.Path.GetFileName(dlg.FileName));
                RefreshSnapshot();
            }
            catch (Exception ex)
            {
                Log.Error("Exportando configuracion", ex);
                ToastError("No se pudo exportar la configuracion: " + ex.Message);
            }
        }

        /// <summary>
        /// Copies the configuration code to the clipboard and counts it as an export, like the file
        /// path; no success toast is shown here.
        /// </summary>
        private void CopyCode_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ProfileConfig cfg = ProfileService.GetConfig();
                Ui.CopyText(ProfileService.ToCode(cfg));
                CustomPrefsService.Track("export");
                RefreshSnapshot();
            }
            catch (Exception ex)
            {
                Log.Error("Copiando codigo", ex);
                ToastError("No se pudo copiar el codigo: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the chosen file and sends its text down the same path as pasted code. This catch
        /// covers the dialog and the file read.
        /// </summary>
        private void ImportFile_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                OpenFileDialog dlg = new OpenFileDialog
                {
                    Title = "Importar configuracion de Obroren",
                    Filter = "Configuracion Obroren (*.json)|*.json|Todos los archivos (*.*)|*.*"
                };
                if (dlg.ShowDialog() != true) return;

                string content = System.IO.File.ReadAllText(dlg.FileName);
                ImportFromText(content);
            }
            catch (Exception ex)
            {
                Log.Error("Leyendo configuracion", ex);
                ToastError("No se pudo leer el archivo: " + ex.Message);
            }
        }

        private void ImportCode_Click(object sender, RoutedEventArgs e)
        {
            ImportFromText(ImportBox.Text);
        }

        /// <summary>
        /// Async void so event handlers can start it without awaiting. Its own try block covers
        /// only the import step after confirmation.
        /// </summary>
        private async void ImportFromText(string text)
        {
            ProfileConfig config;
            string error;
            // A parse failure shows the service's error text in the status line and in a toast.
            if (!ProfileService.TryParse(text, out config, out error))
            {
                ImportStatus.Text = error;
                ToastError(error);
                return;
            }

            // A null or empty tweak list is rejected before the user is asked to confirm.
            int total = config.Tweaks == null ? 0 : config.Tweaks.Count;
            if (total == 0)
            {
                ImportStatus.Text = "La configuracion no contiene tweaks.";
                ToastError("La configuracion no contiene tweaks.");
                return;
            }

            // The message says "up to" total tweaks because only tweaks found in the local catalog
            // can be applied.
            bool go = await Ui.ConfirmAsync(
                "Importar configuracion",
                "Se van a aplicar hasta " + total + " tweaks de esta configuracion que existan en tu catalogo.\n\n"
                + ProfileService.Describe(config) + "\n\n"
                + "Los tweaks que ya estan activos se omiten. Cada cambio guarda su backup. Continuar?",
                "Importar", "Cancelar", false);
            if (!go) return;

            // Both import buttons stay disabled until the finally block, so a second import cannot
            // start while one is running.
            ImportButton.IsEnabled = false;
            ImportFileButton.IsEnabled = false;
            ImportStatus.Text = "Importando...";
            try
            {
                // Progress<T> captures the UI synchronization context when it is created, so each
                // message it reports updates the status text on the UI thread.
                Progress<string> prog = new Progress<string>(delegate (string message)
                {
                    ImportStatus.Text = message;
                });

                ImportReport report = await ProfileService.ImportAsync(config, prog);
                // A report error takes precedence over the summary, both in the status line and in
                // the toast below.
                if (!string.IsNullOrEmpty(report.Error))
                    ImportStatus.Text = report.Error;
                else
                    ImportStatus.Text = report.Summary;

                if (!string.IsNullOrEmpty(report.Error))
                {
                    ToastError(report.Error);
                }
                else if (report.Applied > 0)
                {
                    CustomPrefsService.Track("import");
                    ToastSuccess(report.Summary);
                    ImportBox.Text = "";
                }
                else
                {
                    Toast(report.Summary, "info");
                }

                // Runs after any import that did not throw, including one that reported an error,
                // so the stats show whatever changed.
                RefreshSnapshot();
            }
            catch (Exception ex)
            {
                Log.Error("Importando configuracion", ex);
                ImportStatus.Text = "Error al importar: " + ex.Message;
                ToastError("No se pudo importar la configuracion.");
            }
            finally
            {
                ImportButton.IsEnabled = true;
                ImportFileButton.IsEnabled = true;
            }
        }
        #endregion
    }
}
