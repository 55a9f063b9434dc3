using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services.Diagnostics;

namespace DallaTo.Views.Diagnostics.Tests
{
    /// <summary>
    /// Base comun de los controles de prueba interactivos. Cada control es un UserControl
    /// que al cargarse ejecuta <see cref="OnTestLoaded"/>. Reporta el
    /// resultado via el evento <see cref="Completed"/>.
    /// </summary>
    public class TestControlBase : UserControl
    {
        /// <summary>Identificador del test (mismo que el del catalogo).</summary>
        public string TestId { get; set; }

        /// <summary>Si es true, la prueba arranca al cargar el control (modo prueba). Si es false es vista previa.</summary>
        public bool AutoStart { get; set; }

        /// <summary>Definicion del test de catalogo (instrucciones, etc.).</summary>
        public TestDef Definition { get; private set; }

        /// <summary>Se dispara cuando el usuario termina y guarda el resultado.</summary>
        public event Action<TestOutcome> Completed;

        /// <summary>Detiene cualquier loop/video pendiente. Llamado al cancelar o cerrar.</summary>
        public virtual void StopAll() { }

        /// <summary>Configura el control: identificador, definicion y arranque automatico en modo prueba.</summary>
        public void Attach(TestDef def, bool autoStart)
        {
            Definition = def;
            // A null definition keeps whatever TestId was already set, so a control attached
            // without a catalog entry still logs and saves under its own id.
            TestId = def != null ? def.Id : TestId;
            AutoStart = autoStart;

            // Each Attach call adds another pair of handlers, so calling it twice on one control
            // runs OnTestLoaded and StopAll twice per load and unload.
            Loaded += (s, e) =>
            {
                // Exceptions from a derived test are logged here because an exception escaping a
                // Loaded handler would reach the dispatcher and could bring down the host window.
                try { OnTestLoaded(); }
                catch (Exception ex) { Log.Error("Prueba " + TestId + " al cargar", ex); }
            };
            Unloaded += (s, e) =>
            {
                // Unloading stops loops and timers so a test that leaves the visual tree does not
                // keep running in the background.
                try { StopAll(); }
                catch (Exception ex) { Log.Warn("Prueba " + TestId + " al descargar: " + ex.Message); }
            };
        }

        /// <summary>Implementado por cada control: se llama cuando el control se carga.</summary>
        protected virtual void OnTestLoaded() { }

        /// <summary>Muestra el panel de instrucciones de la prueba en el control host indicado.</summary>
        protected void ShowInstructions(ContentControl host)
        {
            if (host == null) return;
            // Falls back to a generic hint when no definition was attached.
            host.Content = InstructionsPanel(Definition != null ? Definition.Instructions : "Sigue las instrucciones en pantalla.");
        }

        /// <summary>Registra el resultado final: lo persiste y lo notifica a quien abrio la prueba.</summary>
        protected void ReportResult(string valueText, double numeric, string details = null)
        {
            var outcome = new TestOutcome
            {
                TestId = TestId,
                TestName = DiagnosticsCatalog.Get(TestId) != null ? DiagnosticsCatalog.Get(TestId).Name : TestId,
                ValueText = valueText,
                Numeric = numeric,
                Details = details
            };
            // A failure to persist the record is only logged; the outcome is still raised with
            // IsBest left false, so the caller always learns the result.
            try { outcome.IsBest = TestRecordsService.Add(TestId, valueText, numeric, details); }
            catch (Exception ex) { Log.Warn("Guardando record " + TestId + ": " + ex.Message); }

            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot make it null.
            var handler = Completed;
            if (handler != null) handler(outcome);
        }

        // -------- Helpers de dibujo / UI compartidos --------

        protected static SolidColorBrush Frozen(System.Windows.Media.Color color)
        {
            var brush = new SolidColorBrush(color);
            // A frozen brush is immutable and can be shared across elements and threads without
            // change notifications.
            brush.Freeze();
            return brush;
        }

        protected static System.Windows.Media.Brush Accent
        {
            // The RGB value is only used as a fallback when the theme resource "AccentBrush" is
            // not found.
            get { return Ui.ThemeBrush("AccentBrush", System.Windows.Media.Color.FromRgb(124, 92, 255)); }
        }
        protected static System.Windows.Media.Brush Accent2
        {
            get { return Ui.ThemeBrush("Accent2Brush", System.Windows.Media.Color.FromRgb(34, 211, 238)); }
        }

        protected Border InstructionsPanel(string text)
        {
            var stack = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            var icon = DiagnosticsUi.Icon("info", Ui.ThemeBrush("Accent2Brush", System.Windows.Media.Color.FromRgb(34, 211, 238)), 14);
            icon.Margin = new Thickness(0, 0, 7, 0);
            head.Children.Add(icon);
            head.Children.Add(new TextBlock
            {
                Text = "Como hacer la prueba",
                Style = DiagnosticsUi.Res("Caption"),
                Foreground = Ui.ThemeBrush("Accent2Brush", System.Windows.Media.Color.FromRgb(34, 211, 238))
            });
            stack.Children.Add(head);

            var body = new TextBlock
            {
                Text = text,
                Style = DiagnosticsUi.Res("Secondary"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                LineHeight = 18
            };
            stack.Children.Add(body);

            // The translucent fill and border reuse the Accent2 RGB with low alpha, so the panel
            // tints rather than covers the background.
            return new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(20, 34, 211, 238)),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(45, 34, 211, 238)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(14, 11, 14, 11),
                Child = stack
            };
        }

        /// <summary>Panel con el valor grande y etiqueta, reutilizable en todas las pruebas interactivas.</summary>
        protected Border BigValuePanel(string caption, out TextBlock valueText)
        {
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            var capTxt = new TextBlock
            {
                Text = caption,
                Style = DiagnosticsUi.Res("Muted"),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            stack.Children.Add(capTxt);
            // The out parameter hands back the big value TextBlock so the caller can update it
            // later; it starts as "--" until a value exists.
            valueText = new TextBlock
            {
                Text = "--",
                FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"),
                FontSize = 46,
                FontWeight = FontWeights.SemiBold,
                Foreground = Ui.ThemeBrush("TextBrush", System.Windows.Media.Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            };
            stack.Children.Add(valueText);
            return new Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(18, 255, 255, 255)),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(18, 14, 18, 14),
                Child = stack
            };
        }

        /// <summary>Texto de estado auxiliar bajo el valor grande.</summary>
        protected TextBlock StatusLine()
        {
            return new TextBlock
            {
                Style = DiagnosticsUi.Res("Secondary"),
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0),
                TextAlignment = TextAlignment.Center
            };
        }

        protected Button ActionButton(string text, string styleKey, Action click, string iconName = null)
        {
            return DiagnosticsUi.Btn(text, styleKey, click, iconName);
        }
    }
}
