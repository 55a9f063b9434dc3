/*
 * Draws an on-screen keyboard of keycaps and lights each one while its key is held, counting how
 * many distinct keys have been pressed and the largest number held down together. OnTestLoaded
 * builds the keycap map and attaches key-down and key-up handlers. Those handlers share the
 * _pressed set, which feeds _seen and _maxSimultaneous, and the rollover label is refreshed
 * whenever a new maximum is reached. Losing keyboard focus releases every held key, Reset_Click
 * clears all counters, Save_Click reports the totals, and StopAll detaches the key handlers.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DallaTo.Core;

namespace DallaTo.Views.Diagnostics.Tests
{
    /// <summary>
    /// Mapa de teclado por debajo: qué teclas responden y cuántas pueden estar apretadas a la vez (rollover),
    /// para detectar teclas sin respuesta o falta de anti-ghosting.
    /// </summary>
    public partial class KeyboardTest : TestControlBase
    {
        /// <summary>
        /// Highest _pressed.Count observed so far; it only grows until Reset_Click sets it back to
        /// 0.
        /// </summary>
        private int _maxSimultaneous;
        /// <summary>
        /// Kept so StopAll can remove the same delegate instances that OnTestLoaded added.
        /// </summary>
        private KeyEventHandler? _downHandler;
        private KeyEventHandler? _upHandler;
        /// <summary>
        /// Maps each parsed Key to its drawn keycap; keys without an entry are still counted but
        /// have nothing to light.
        /// </summary>
        private readonly Dictionary<Key, Border> _keycaps = new Dictionary<Key, Border>();
        /// <summary>
        /// Keys currently held. An auto-repeat KeyDown for a key already in the set makes
        /// HashSet.Add return false, so it is ignored.
        /// </summary>
        private readonly HashSet<Key> _pressed = new HashSet<Key>();
        /// <summary>
        /// Every distinct key pressed since the last reset; releasing a key does not remove it.
        /// </summary>
        private readonly HashSet<Key> _seen = new HashSet<Key>();

        public KeyboardTest()
        {
            InitializeComponent();
            IsKeyboardFocusWithinChanged += HandleFocusWithinChanged;
        }

        protected override void OnTestLoaded()
        {
            ShowInstructions(InstructionsHost);
            BuildKeyboard();
            _downHandler = HandleKeyDown;
            _upHandler = HandleKeyUp;
            // The final true makes WPF invoke the handlers even for key events a child control has
            // already marked handled, so keys consumed by focused controls are still counted.
            AddHandler(Keyboard.KeyDownEvent, _downHandler, true);
            AddHandler(Keyboard.KeyUpEvent, _upHandler, true);
            // Focus() does nothing on a non-focusable element, so Focusable must be set before
            // calling it.
            Focusable = true;
            Focus();
            if (AutoStart) KeyPad.Focus();
        }

        private void BuildKeyboard()
        {
            // Clearing both the panel and the map lets the keyboard be rebuilt without duplicate
            // rows or stale keycap references.
            KeyHost.Children.Clear();
            _keycaps.Clear();

            // Each KeySpec holds a label, a Key enum name that AddRow parses, and a keycap width
            // in device-independent units.
            AddRow(new[] { KeySpec("esc", "Escape", 52), KeySpec("F1", "F1", 42), KeySpec("F2", "F2", 42), KeySpec("F3", "F3", 42),
                   KeySpec("F4", "F4", 42), KeySpec("F5", "F5", 42), KeySpec("F6", "F6", 42), KeySpec("F7", "F7", 42),
                   KeySpec("F8", "F8", 42), KeySpec("F9", "F9", 42), KeySpec("F10", "F10", 42), KeySpec("F11", "F11", 42),
                   KeySpec("F12", "F12", 42) });
            AddRow(new[] { KeySpec("`", "OemTilde", 40), KeySpec("1", "D1", 40), KeySpec("2", "D2", 40), KeySpec("3", "D3", 40),
                   KeySpec("4", "D4", 40), KeySpec("5", "D5", 40), KeySpec("6", "D6", 40), KeySpec("7", "D7", 40), KeySpec("8", "D8", 40),
                   KeySpec("9", "D9", 40), KeySpec("0", "D0", 40), KeySpec("-", "OemMinus", 40), KeySpec("=", "OemPlus", 40), KeySpec("back", "Back", 76) });
            AddRow(new[] { KeySpec("tab", "Tab", 60), KeySpec("Q", "Q", 42), KeySpec("W", "W", 42), KeySpec("E", "E", 42),
                   KeySpec("R", "R", 42), KeySpec("T", "T", 42), KeySpec("Y", "Y", 42), KeySpec("U", "U", 42), KeySpec("I", "I", 42),
                   KeySpec("O", "O", 42), KeySpec("P", "P", 42), KeySpec("[", "OemOpenBrackets", 40), KeySpec("]", "OemCloseBrackets", 40), KeySpec("\\", "OemPipe", 62) });
            AddRow(new[] { KeySpec("caps", "CapsLock", 70), KeySpec("A", "A", 42), KeySpec("S", "S", 42), KeySpec("D", "D", 42),
                   KeySpec("F", "F", 42), KeySpec("G", "G", 42), KeySpec("H", "H", 42), KeySpec("J", "J", 42), KeySpec("K", "K", 42),
                   KeySpec("L", "L", 42), KeySpec(";", "OemSemicolon", 40), KeySpec("'", "OemQuotes", 40), KeySpec("enter", "Enter", 84) });
            AddRow(new[] { KeySpec("shift", "LeftShift", 92), KeySpec("Z", "Z", 42), KeySpec("X", "X", 42), KeySpec("C", "C", 42),
                   KeySpec("V", "V", 42), KeySpec("B", "B", 42), KeySpec("N", "N", 42), KeySpec("M", "M", 42), KeySpec(",", "OemComma", 40),
                   KeySpec(".", "OemPeriod", 40), KeySpec("/", "OemQuestion", 40), KeySpec("shift", "RightShift", 92) });
            AddRow(new[] { KeySpec("ctrl", "LeftCtrl", 64), KeySpec("win", "LWin", 48), KeySpec("alt", "LeftAlt", 48),
                   KeySpec("espacio", "Space", 236), KeySpec("alt", "RightAlt", 48), KeySpec("ctrl", "RightCtrl", 64) });
        }

        private static Tuple<string, string, double> KeySpec(string label, string keyName, double width) => Tuple.Create(label, keyName, width);

        private void AddRow(IEnumerable<Tuple<string, string, double>> keys)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 5) };
            foreach (var kv in keys)
            {
                Key key;
                // Parsing ignores case, and an entry whose name is not a Key member is dropped
                // from the row. If two entries parse to the same Key, the later keycap replaces
                // the earlier one in the map while both stay drawn.
                if (!Enum.TryParse<Key>(kv.Item2, true, out key)) continue;
                Border cap = MakeKeycap(kv.Item1, kv.Item3);
                _keycaps[key] = cap;
                row.Children.Add(cap);
            }
            KeyHost.Children.Add(row);
        }

        private Border MakeKeycap(string label, double width)
        {
            // Every keycap is 38 high with a right margin of 4, so a row's width is the sum of its
            // widths plus 4 per key. These idle colours are the ones SetActive restores on
            // release.
            var cap = new Border
            {
                Width = width,
                Height = 38,
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 4, 0),
                Child = new TextBlock
                {
                    Text = label,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                    FontSize = 10.5,
                    Foreground = Ui.ThemeBrush("TextMutedBrush", Color.FromRgb(0x77, 0x80, 0x9A)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            return cap;
        }

        private void HandleKeyDown(object sender, KeyEventArgs e)
        {
            // Alt combinations and F10 arrive as Key.System with the real key in SystemKey.
            // Without this swap they would all collapse into one entry and never light their own
            // keycap.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            SetActive(key, true);
            // Only a new press counts. Pressing A, releasing it and pressing it again succeeds in
            // _pressed both times, while _seen stays at 1.
            if (_pressed.Add(key)) { _seen.Add(key); DistinctValue.Text = _seen.Count.ToString(); }
            // For example, holding A, S and D raises the count to 3, sets the maximum and moves
            // the rollover label to its middle tier. Releasing one key and pressing F keeps the
            // count at 3, so nothing changes.
            if (_pressed.Count > _maxSimultaneous)
            {
                _maxSimultaneous = _pressed.Count;
                SimultaneousValue.Text = _maxSimultaneous.ToString();
                UpdateRollover();
            }
        }

        private void HandleKeyUp(object sender, KeyEventArgs e)
        {
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            SetActive(key, false);
            // A key whose KeyUp never arrives, for example because focus left the window, is
            // released by HandleFocusWithinChanged when focus leaves the test.
            _pressed.Remove(key);
        }

        private void HandleFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the loss of focus is handled; gaining focus needs no action.
            if ((bool)e.NewValue) return;
            // Without this, keys held while focus moves away would stay in _pressed and inflate
            // later simultaneous counts. _seen and the maximum are kept.
            foreach (Key key in _pressed) SetActive(key, false);
            _pressed.Clear();
        }

        private void SetActive(Key key, bool active)
        {
            Border cap;
            // Keys outside the drawn layout are counted by the handlers but have no keycap to
            // repaint.
            if (!_keycaps.TryGetValue(key, out cap)) return;
            if (active)
            {
                cap.Background = Ui.ThemeBrush("AccentBrush", Color.FromRgb(0x7C, 0x5C, 0xFF));
                cap.BorderBrush = new SolidColorBrush(Colors.White);
                var t = cap.Child as TextBlock;
                if (t != null) t.Foreground = new SolidColorBrush(Colors.White);
            }
            else
            {
                // These values match MakeKeycap, so a released key looks the same as when it was
                // built.
                cap.Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255));
                cap.BorderBrush = new SolidColorBrush(Color.FromArgb(30, 255, 255, 255));
                var t = cap.Child as TextBlock;
                if (t != null) t.Foreground = Ui.ThemeBrush("TextMutedBrush", Color.FromRgb(0x77, 0x80, 0x9A));
            }
        }

        private void UpdateRollover()
        {
            // Six or more held keys gives the top tier, 3 to 5 the middle tier, and fewer than 3
            // the insufficient-data tier. It is called only when the maximum rises, so the label
            // never drops until a reset.
            if (_maxSimultaneous >= 6)
            {
                RolloverValue.Text = "Anti-ghosting alto";
                RolloverValue.Foreground = Ui.ThemeBrush("SuccessBrush", Color.FromRgb(0x34, 0xD3, 0x99));
            }
            else if (_maxSimultaneous >= 3)
            {
                RolloverValue.Text = "Rollover basico OK";
                RolloverValue.Foreground = Ui.ThemeBrush("Accent2Brush", Color.FromRgb(0x22, 0xD3, 0xEE));
            }
            else
            {
                RolloverValue.Text = "Sin datos suficientes";
                RolloverValue.Foreground = Ui.ThemeBrush("WarningBrush", Color.FromRgb(0xFB, 0xBF, 0x24));
            }
        }

        /// <summary>
        /// Clicking the pad gives it keyboard focus again, so key events reach the control after
        /// focus was lost.
        /// </summary>
        private void KeyPad_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Focus();
            KeyPad.Focus();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is reported until at least one key has been pressed.
            if (_seen.Count == 0) { StatusText.Text = "Proba algunas teclas antes de guardar el resultado."; return; }
            // Three simultaneous keys is the same cut-off as the middle rollover tier; below it,
            // the detail asks the user to hold more keys.
            string detail = _maxSimultaneous >= 3
                ? "Sin ghosting aparente: registro " + _maxSimultaneous + " teclas a la vez."
                : "Solo " + _maxSimultaneous + " tecla(s) simultanea(s) detectada(s). Proba mantener 3-4 teclas para evaluar ghosting.";
            StatusText.Text = "Resultado guardado: " + _seen.Count + " teclas probadas, maximo " + _maxSimultaneous + " simultaneas.";
            // Reports the maximum as the numeric value, with the distinct-key count in the detail
            // text.
            ReportResult(_maxSimultaneous + " teclas simultaneas", _maxSimultaneous, _seen.Count + " teclas distintas probadas. " + detail);
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            _pressed.Clear();
            _seen.Clear();
            _maxSimultaneous = 0;
            // Repaints every keycap, not just those in _pressed, so nothing stays lit.
            foreach (KeyValuePair<Key, Border> kv in _keycaps) SetActive(kv.Key, false);
            SimultaneousValue.Text = "0";
            DistinctValue.Text = "0";
            RolloverValue.Text = "Sin datos";
            RolloverValue.Foreground = Ui.ThemeBrush("WarningBrush", Color.FromRgb(0xFB, 0xBF, 0x24));
            StatusText.Text = "Prueba reiniciada. Presiona teclas para verlas iluminarse.";
        }

        public override void StopAll()
        {
            try
            {
                // Exceptions are swallowed so that teardown always finishes.
                if (_downHandler != null) RemoveHandler(Keyboard.KeyDownEvent, _downHandler);
                if (_upHandler != null) RemoveHandler(Keyboard.KeyUpEvent, _upHandler);
            }
            catch { }
        }
    }
}
