/*
 * Runs a 60-second typing test. The target text is drawn as one Run per character so each
 * character can be recoloured as it is typed, and counters of typed, correct and wrong characters
 * feed both the live and final scores. Start arms the test, but the clock and the DispatcherTimer
 * only begin on the first accepted character in OnTextInput. OnTick then refreshes the metrics
 * every 120 ms and calls Finish when time runs out. Finish computes words per minute and accuracy,
 * saves them through TypingRecords and refreshes the record display, which ResetRecord can clear
 * after confirmation.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DallaTo.Core;
using DallaTo.Services.Games;
using MediaColor = System.Windows.Media.Color;

namespace DallaTo.Views.Games
{
    /// <summary>
    /// Mini test de escritura: cronómetro, PPM y precisión con record guardado.
    /// </summary>
    public class TypingTestControl : UserControl
    {
        const int DurationSeconds = 60;
        readonly TextBlock _textBlock;
        readonly TextBlock _wpmValue;
        readonly TextBlock _accuracyValue;
        readonly TextBlock _timeValue;
        readonly TextBlock _errorsValue;
        readonly TextBlock _recordValue;
        readonly TextBlock _resultText;
        readonly Button _startButton;
        readonly DispatcherTimer _timer;

        /// <summary>
        /// _typed is both the keystroke count and the index of the next character to match in
        /// _target. During a run, _correct plus _errors equals _typed, since every keystroke
        /// increments exactly one of them.
        /// </summary>
        int _typed;
        int _correct;
        int _errors;
        bool _running;
        DateTime _startedAt;
        int _textIndex;
        /// <summary>
        /// Holds one Run per character of _target in order, so _runs[i] is the visual for
        /// _target[i]; BuildRuns keeps the two in step.
        /// </summary>
        readonly List<Run> _runs = new List<Run>();
        string _target = "";

        public TypingTestControl()
        {
            // The timer refreshes the countdown and live metrics several times a second, but only
            // runs once typing has begun.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _timer.Tick += OnTick;
            // The control itself takes keyboard focus and reads input through its preview events,
            // so no text box is needed; the focus rectangle is hidden.
            Focusable = true;
            FocusVisualStyle = null;

            var root = new StackPanel();

            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titleStack = new StackPanel();
            titleStack.Children.Add(GamesUi.Text("Test de escritura", "H3"));
            titleStack.Children.Add(GamesUi.Muted("Escribi el texto lo mas rapido y preciso posible. Tenes 60 segundos."));
            header.Children.Add(titleStack);

            var headerActions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            _startButton = GamesUi.Button("Empezar", "PrimaryButton", delegate
            {
                if (_running) Finish(false); else Start();
            });
            headerActions.Children.Add(_startButton);
            headerActions.Children.Add(GamesUi.Spacer(8));
            headerActions.Children.Add(GamesUi.Button("Otro texto", "GhostButton", delegate { NewText(); }));
            Grid.SetColumn(headerActions, 1);
            header.Children.Add(headerActions);
            root.Children.Add(header);

            var metrics = new System.Windows.Controls.Primitives.UniformGrid { Columns = 5, Margin = new Thickness(0, 14, 0, 12) };
            metrics.Children.Add(GamesUi.Metric("Palabras por minuto", "activity", "0", out _wpmValue, 12));
            metrics.Children.Add(GamesUi.Metric("Precision", "target", "100%", out _accuracyValue, 12));
            metrics.Children.Add(GamesUi.Metric("Tiempo", "timer", "1:00", out _timeValue, 12));
            metrics.Children.Add(GamesUi.Metric("Errores", "triangle-alert", "0", out _errorsValue, 12));
            metrics.Children.Add(GamesUi.Metric("Record", "star", "0", out _recordValue, 12));
            root.Children.Add(metrics);

            _textBlock = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                FontSize = 16.5,
                LineHeight = 28,
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight
            };
            TextOptions.SetTextFormattingMode(_textBlock, TextFormattingMode.Ideal);
            var textCard = new Border
            {
                Style = GamesUi.StyleOf("CardFlat"),
                Padding = new Thickness(24, 20, 24, 22),
                MinHeight = 196,
                Child = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _textBlock }
            };
            root.Children.Add(textCard);

            _resultText = GamesUi.Muted("");
            _resultText.Margin = new Thickness(2, 10, 0, 0);
            root.Children.Add(_resultText);

            var footer = GamesUi.H(
                GamesUi.Muted("Los acentos y signos cuentan igual que cualquier letra."),
                GamesUi.Spacer(14),
                GamesUi.Button("Reiniciar record", "GhostButton", delegate { ResetRecord(); }));
            footer.Margin = new Thickness(2, 8, 0, 0);
            root.Children.Add(footer);

            Content = root;

            // On reload the record is refreshed and focus is reclaimed. A run that was paused by
            // Unloaded after keystrokes were counted resumes its timer. A run with no keystrokes
            // yet needs no timer, because OnTextInput starts it on the first character.
            Loaded += delegate { UpdateRecord(); Focus(); if (_running && _typed > 0 && !_timer.IsEnabled) _timer.Start(); };
            Unloaded += delegate { if (_timer.IsEnabled) _timer.Stop(); };
            PreviewTextInput += OnTextInput;
            PreviewKeyDown += OnKeyDown;
            MouseLeftButtonDown += delegate { if (_running) Keyboard.Focus(this); };

            NewText();
        }

        /// <summary>
        /// Cycles to the next text; with 3 texts, index 2 wraps to 0. If the new text equals the
        /// one shown and more than one exists, it advances once more. The constructor calls this
        /// with _textIndex at 0, so the first text shown is index 1 when several exist. A running
        /// test is finished first so its result is saved.
        /// </summary>
        void NewText()
        {
            if (_running) Finish(false);
            _textIndex = (_textIndex + 1) % GamesData.TypingTexts.Length;
            var candidate = GamesData.TypingTexts[_textIndex];
            if (GamesData.TypingTexts.Length > 1 && candidate == _target)
                _textIndex = (_textIndex + 1) % GamesData.TypingTexts.Length;
            _target = GamesData.TypingTexts[_textIndex];
            BuildRuns();
            ResetStats();
            _resultText.Text = "Toca Empezar y escribi. El cronometro arranca con tu primera tecla.";
        }

        /// <summary>
        /// Rebuilds the display as one grey Run per character and highlights the first as the
        /// cursor. An empty target leaves no runs and no cursor.
        /// </summary>
        void BuildRuns()
        {
            _textBlock.Inlines.Clear();
            _runs.Clear();
            var target = _target;
            for (int i = 0; i < target.Length; i++)
            {
                var ch = target[i];
                var run = new Run(ch.ToString())
                {
                    Foreground = GamesUi.ThemeBrush("TextSecondaryBrush", MediaColor.FromRgb(183, 191, 208))
                };
                _runs.Add(run);
                _textBlock.Inlines.Add(run);
            }
            if (_runs.Count > 0)
            {
                _runs[0].Background = GamesUi.ThemeBrush("AccentSoftBrush", MediaColor.FromArgb(36, 124, 92, 255));
                _runs[0].Foreground = GamesUi.ThemeBrush("TextBrush", System.Windows.Media.Colors.White);
            }
        }

        /// <summary>
        /// Stops the timer and zeroes counters and displays, leaving the test idle; the record
        /// display is left as is.
        /// </summary>
        void ResetStats()
        {
            _typed = _correct = _errors = 0;
            _running = false;
            _timer.Stop();
            _startButton.Content = "Empezar";
            _timeValue.Text = "1:00";
            _wpmValue.Text = "0";
            _accuracyValue.Text = "100%";
            _errorsValue.Text = "0";
        }

        /// <summary>
        /// Rebuilds the runs so a repeat attempt on the same text starts uncoloured. _startedAt set
        /// here is provisional: OnTextInput overwrites it on the first character, so time before
        /// the first key does not count.
        /// </summary>
        void Start()
        {
            if (_running) return;
            ResetStats();
            BuildRuns();
            _target = GamesData.TypingTexts[_textIndex];
            _running = true;
            _startedAt = DateTime.Now;
            _startButton.Content = "Terminar";
            _resultText.Text = "Escribiendo... el cronometro corre.";
            Keyboard.Focus(this);
        }

        /// <summary>
        /// The _running guard makes sure only the first of the timer, Escape, the button or the
        /// last character records a result. Minutes are floored at 0.01 to avoid dividing by zero.
        /// Five correct characters count as one word: 150 correct characters in 0.5 minutes gives
        /// 30 / 0.5 = 60 wpm. 90 correct out of 100 typed gives 90% accuracy, and with nothing
        /// typed accuracy is 100.
        /// </summary>
        void Finish(bool completed)
        {
            if (!_running) return;
            _running = false;
            _timer.Stop();
            _startButton.Content = "Empezar";
            var minutes = Math.Max(0.01, (DateTime.Now - _startedAt).TotalMinutes);
            double wpm = (_correct / 5.0) / minutes;
            double accuracy = _typed == 0 ? 100 : (_correct * 100.0 / _typed);
            TypingRecords.Save(wpm, accuracy);
            UpdateRecord();
            _wpmValue.Text = wpm.ToString("0");
            _accuracyValue.Text = accuracy.ToString("0") + "%";
            _resultText.Text = (completed ? "Tiempo terminado. " : "Test cortado. ") + "Hiciste " + wpm.ToString("0") + " ppm con " + accuracy.ToString("0") + "% de precision en " + (DateTime.Now - _startedAt).TotalSeconds.ToString("0") + " segundos.";
            Ui.Toast("Test de escritura: " + wpm.ToString("0") + " ppm, " + accuracy.ToString("0") + "% de precision.", "success");
        }

        /// <summary>
        /// The countdown uses whole elapsed seconds: at 12.7 s, 60 - 12 = 48 and the display shows
        /// 0:48. Live WPM and accuracy use the same formulas as Finish. Once 60 seconds have
        /// passed, the test finishes as completed.
        /// </summary>
        void OnTick(object sender, EventArgs e)
        {
            if (!_running) return;
            double elapsed = (DateTime.Now - _startedAt).TotalSeconds;
            int remaining = Math.Max(0, DurationSeconds - (int)elapsed);
            _timeValue.Text = (remaining / 60) + ":" + (remaining % 60).ToString("00");
            double minutes = Math.Max(0.01, elapsed / 60.0);
            _wpmValue.Text = ((_correct / 5.0) / minutes).ToString("0");
            _accuracyValue.Text = (_typed == 0 ? 100 : (_correct * 100.0 / _typed)).ToString("0") + "%";
            _errorsValue.Text = _errors.ToString();
            if (elapsed >= DurationSeconds) Finish(true);
        }

        /// <summary>
        /// Input only counts during a run, and marking it handled keeps it from reaching other
        /// elements. The first accepted character resets the clock and starts the timer. One event
        /// may carry several characters, and each is matched in turn at position _typed.
        /// </summary>
        void OnTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!_running) return;
            var text = e.Text;
            if (string.IsNullOrEmpty(text)) return;
            e.Handled = true;
            if (_typed == 0) { _startedAt = DateTime.Now; _timer.Start(); }
            foreach (char ch in text)
            {
                if (_typed >= _target.Length) { Finish(true); return; }
                bool correct = ch == _target[_typed];
                var run = _runs[_typed];
                // The typed character turns green or red and loses the cursor highlight, which
                // then moves to the next run if one exists.
                run.Foreground = correct
                    ? GamesUi.ThemeBrush("SuccessBrush", MediaColor.FromRgb(52, 211, 153))
                    : GamesUi.ThemeBrush("DangerBrush", MediaColor.FromRgb(248, 113, 113));
                run.Background = null;
                _typed++;
                if (correct) _correct++; else _errors++;
                if (_typed < _runs.Count)
                {
                    _runs[_typed].Background = GamesUi.ThemeBrush("AccentSoftBrush", MediaColor.FromArgb(36, 124, 92, 255));
                    _runs[_typed].Foreground = GamesUi.ThemeBrush("TextBrush", System.Windows.Media.Colors.White);
                }
                // Typing the last character ends the test as completed right away, even if less
                // than 60 seconds have passed.
                if (_typed >= _target.Length) { Finish(true); return; }
            }
        }

        /// <summary>
        /// Escape cancels a running test just like the stop button, saving the partial result.
        /// </summary>
        void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _running)
            {
                Finish(false);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Shows the best WPM, with a tooltip giving best accuracy and the number of tests, or
        /// placeholders when no positive record exists.
        /// </summary>
        void UpdateRecord()
        {
            var record = TypingRecords.Data;
            _recordValue.Text = record.BestWpm > 0 ? record.BestWpm.ToString("0") : "0";
            _recordValue.ToolTip = record.BestWpm > 0
                ? "Record: " + record.BestWpm.ToString("0") + " ppm, " + record.BestAccuracy.ToString("0") + "% en " + record.Rounds + " tests."
                : "Todavia no hay record.";
        }

        /// <summary>
        /// Does nothing but show a notice when no rounds are stored. Only after the user confirms
        /// does the Ui.RunOnUi callback zero the record object, clear its history, write it to
        /// typing.json and refresh the display.
        /// </summary>
        void ResetRecord()
        {
            var record = TypingRecords.Data;
            if (record.Rounds == 0)
            {
                Ui.Toast("No hay record para reiniciar.", "info");
                return;
            }
            Ui.ConfirmAsync("Reiniciar record", "Se va a borrar el record del test de escritura.", "Borrar", "Cancelar", true).ContinueWith(t =>
            {
                if (!t.Result) return;
                Ui.RunOnUi(delegate
                {
                    record.BestWpm = 0;
                    record.BestAccuracy = 0;
                    record.Rounds = 0;
                    record.History.Clear();
                    GamesStorage.Save("typing.json", record);
                    UpdateRecord();
                    Ui.Toast("Record del test de escritura borrado.", "info");
                });
            });
        }
    }
}
