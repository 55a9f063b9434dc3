/*
 * Fills an about page with the version and catalog counts, a changelog and a credits list built in
 * code, and buttons that open links or copy a version string. The constructor and OnNavigatedTo
 * both run BuildChangelog, BuildCredits and RefreshData. Each builder clears its host panel first,
 * so repeated calls replace rows instead of stacking them. OnNavigatedTo applies appearance and
 * the page margin before rebuilding, and catches any exception so a failure is logged rather than
 * escaping navigation. Link buttons all go through OpenLink, which reports success or failure with
 * a toast.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DallaTo.Core;
using DallaTo.Services.Custom;

namespace DallaTo.Views.Custom
{
    public partial class AboutPage : PageBase
    {
        /// <summary>
        /// The three URLs are read only by the click handlers below, each passing one to OpenLink.
        /// </summary>
        private const string DiscordUrl = "https://chat.example/invite/optimizer";
        private const string GithubUrl = "https://code.example/optimizer/optimizer";
        private const string WebsiteUrl = "https://optimizer.example";

        public AboutPage()
        {
            InitializeComponent();
            // If the logo image fails to load, it is collapsed and the fallback element is shown
            // in its place.
            LogoImage.ImageFailed += delegate
            {
                LogoImage.Visibility = Visibility.Collapsed;
                LogoFallback.Visibility = Visibility.Visible;
            };
            BuildChangelog();
            BuildCredits();
            RefreshData();
        }

        public override void OnNavigatedTo()
        {
            try
            {
                // Appearance is ensured before PageMargin is read and before the lists are
                // rebuilt.
                AppearanceService.EnsureApplied();
                Root.Margin = AppearanceService.PageMargin;
                // Rebuilt on every visit so their brushes come from the current theme.
                BuildChangelog();
                BuildCredits();
                RefreshData();
            }
            catch (Exception ex)
            {
                // Any exception from appearance or rebuilding is logged as an error and swallowed,
                // so the page keeps whatever content it already had.
                Log.Error("Acerca de: al entrar", ex);
            }
        }

        private void RefreshData()
        {
            try
            {
                // The version is read once and used in both the pill and the build text, so the
                // two always agree; for example "1.0.0" shows as "v1.0.0" in the pill.
                string version = SystemStatusService.DisplayVersion;
                VersionPill.Text = "v" + version;
                int total = 0;
                int cats = 0;
                // Catalog failures are swallowed without logging and leave total and cats at 0, so
                // the pill shows the generic label while the version text still updates.
                try
                {
                    total = Catalog.Instance.TotalCount;
                    cats = Catalog.Instance.Categories == null ? 0 : Catalog.Instance.Categories.Count;
                }
                catch { }
                // With total 120 and cats 8 this shows "120 tweaks en 8 categorias". A total of 0
                // shows the generic label even when categories exist, and null Categories counts
                // as 0.
                CatalogPill.Text = total > 0 ? total + " tweaks en " + cats + " categorias" : "Catalogo de tweaks";
                BuildDateText.Text = "Version " + version + " - 2026";
            }
            catch (Exception ex)
            {
                // Failures outside the catalog block, such as reading the version, are only logged
                // as a warning with the exception message.
                Log.Warn("Acerca de: datos: " + ex.Message);
            }
        }

        private void BuildChangelog()
        {
            // Clearing first keeps the rebuild idempotent; without it every visit would append
            // another copy of the changelog.
            ChangelogHost.Children.Clear();
            // Entries are added newest first, and each one renders as a header, its bullets, then
            // a divider.
            AddChangelogEntry("v1.0.0", "Lanzamiento", new string[]
            {
                "Catalogo de tweaks de rendimiento, red, privacidad y Windows.",
                "Perfiles de optimizacion automaticos y Modo Juego por titulo.",
                "Diagnostico de PC con pruebas reales y monitoreo en vivo.",
                "Limpieza, arreglos de un clic y desinstalador con restos.",
                "Temas con color de acento, fondos y perfil con logros.",
                "Asistente offline que sugiere y aplica tweaks."
            });
            AddChangelogEntry("v0.9.0", "Beta cerrada", new string[]
            {
                "Motor de tweaks con backup exacto del registro y reversion.",
                "Planes de energia Obroren y puntos de restauracion.",
                "Base del sistema de diseno oscuro y navegacion."
            });
        }

        private void AddChangelogEntry(string version, string title, string[] bullets)
        {
            // The header row holds a version badge drawn with the accent brushes, followed by the
            // title in semibold with an 8-unit left gap.
            StackPanel head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            head.Children.Add(CustomUi.Badge(version,
                CustomUi.ThemeBrush("AccentBrush", System.Windows.Media.Color.FromRgb(124, 92, 255)),
                CustomUi.ThemeBrush("AccentSoftBrush", System.Windows.Media.Color.FromArgb(36, 124, 92, 255)), 10));
            TextBlock t = CustomUi.Text(title, "Secondary");
            t.Margin = new Thickness(8, 0, 0, 0);
            t.FontWeight = FontWeights.SemiBold;
            head.Children.Add(t);
            ChangelogHost.Children.Add(head);

            foreach (string bullet in bullets)
            {
                // Each bullet is a two-column grid. A fixed 14-unit column holds a 5x5 rounded
                // dot, and a star column holds the text, so the text lines up to the right of the
                // dot.
                Grid row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Border dot = new Border
                {
                    Width = 5, Height = 5, CornerRadius = new CornerRadius(3),
                    Background = CustomUi.ThemeBrush("AccentBrush", System.Windows.Media.Color.FromRgb(124, 92, 255)),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(3, 0, 0, 0)
                };
                CustomUi.GridAdd(row, dot, 0, 0);
                TextBlock txt = CustomUi.Muted(bullet);
                // The muted text's foreground is overridden with the secondary text brush.
                txt.Foreground = CustomUi.ThemeBrush("TextSecondaryBrush", System.Windows.Media.Color.FromRgb(183, 191, 208));
                CustomUi.GridAdd(row, txt, 1, 0);
                ChangelogHost.Children.Add(row);
            }

            // A divider follows every entry, including the last one.
            ChangelogHost.Children.Add(CustomUi.Divider(12, 8));
        }

        private void BuildCredits()
        {
            // Cleared for the same reason as the changelog host, so repeated builds do not
            // duplicate credits.
            CreditsHost.Children.Clear();
            AddCredit("palette", System.Windows.Media.Color.FromRgb(124, 92, 255), "Iconos", "Lucide", "ISC");
            AddCredit("code", System.Windows.Media.Color.FromRgb(34, 211, 238), "Framework", ".NET Framework 4.8", "MIT");
            AddCredit("monitor", System.Windows.Media.Color.FromRgb(52, 211, 153), "Interfaz", "Windows Presentation Foundation (WPF)", "MIT");
            AddCredit("users", System.Windows.Media.Color.FromRgb(251, 191, 36), "Inspiracion", "Comunidad open source de optimizacion para Windows", "Comunidad");
            AddCredit("shield-check", System.Windows.Media.Color.FromRgb(248, 113, 113), "Marca y app", "DallaTo", "Proyecto propio");
        }

        private void AddCredit(string icon, System.Windows.Media.Color color, string title, string name, string license)
        {
            // Three columns: an auto-width icon box, a star column for the title and name, and an
            // auto-width license badge. The badge sits at the right edge and the text takes the
            // remaining width.
            Grid row = new Grid { Margin = new Thickness(0, 5, 0, 5) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            CustomUi.GridAdd(row, CustomUi.IconBox(icon, color, 32, 16, 9), 0, 0);
            StackPanel texto = new StackPanel { Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            texto.Children.Add(new TextBlock
            {
                Text = title, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = CustomUi.ThemeBrush("TextBrush", System.Windows.Media.Colors.White)
            });
            TextBlock sub = CustomUi.Muted(name);
            texto.Children.Add(sub);
            CustomUi.GridAdd(row, texto, 1, 0);
            Border lic = CustomUi.Badge(license,
                CustomUi.ThemeBrush("TextSecondaryBrush", System.Windows.Media.Color.FromRgb(183, 191, 208)),
                CustomUi.ThemeBrush("BgSoftBrush", System.Windows.Media.Color.FromRgb(18, 20, 29)), 9.5);
            lic.VerticalAlignment = VerticalAlignment.Center;
            CustomUi.GridAdd(row, lic, 2, 0);
            CreditsHost.Children.Add(row);
        }

        /// <summary>
        /// Each handler passes a display name that OpenLink uses only in its toast text.
        /// </summary>
        private void OpenDiscord_Click(object sender, RoutedEventArgs e) { OpenLink(DiscordUrl, "Discord"); }
        private void OpenGithub_Click(object sender, RoutedEventArgs e) { OpenLink(GithubUrl, "GitHub"); }
        private void OpenWebsite_Click(object sender, RoutedEventArgs e) { OpenLink(WebsiteUrl, "el sitio web"); }

        /// <summary>
        /// The info toast is shown only after OpenUrl returns without throwing. If it throws, the
        /// message is logged as a warning and an error toast is shown instead.
        /// </summary>
        private void OpenLink(string url, string name)
        {
            try
            {
                PowerShellRunner.OpenUrl(url);
                Toast("Abriendo " + name + " en el navegador.", "info");
            }
            catch (Exception ex)
            {
                Log.Warn("Abriendo enlace: " + ex.Message);
                ToastError("No se pudo abrir el enlace.");
            }
        }

        private void CopyVersion_Click(object sender, RoutedEventArgs e)
        {
            // The copied text joins a fixed prefix, "v" plus the display version, and a fixed
            // framework suffix. For example, version "1.0.0" gives "... v1.0.0 (.NET Framework 4.8
            // + WPF)".
            Ui.CopyText("DallaTo v" + SystemStatusService.DisplayVersion + " (.NET Framework 4.8 + WPF)");
        }
    }
}
