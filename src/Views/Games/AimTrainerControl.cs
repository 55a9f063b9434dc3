/*
 * Builds a WPF aim-training game with a row of mode chips, a difficulty combo, a start button, six
 * metric tiles and a canvas arena where round targets appear. StartRound clears the arena, places
 * the first targets for the chosen mode and starts a fast frame timer. OnTick advances the round
 * clock, moves the aim dot, moves the tracking target or spawns a delayed reflex target, and ends
 * the round after 60 seconds. Arena clicks are tested against the target circles: a hit scores by
 * mode and spawns a replacement, a miss costs points, and both show a floating label that a second
 * timer fades out. StopRound stops both timers, saves a per-mode record through AimRecords and
 * shows the result. The _targets list mirrors the target ellipses on the canvas and is shared by
 * every spawn, hit and removal path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using DallaTo.Core;
using DallaTo.Services.Games;
using WpfButton = System.Windows.Controls.Button;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace DallaTo.Views.Games
{
    /// <summary>
    /// Aim trainer con modos de practica (gridshot, flick, seguimiento, micro, reflejos, precision, freestyle),
    /// dificultad, records persistentes y efectos.
    /// </summary>
    public class AimTrainerControl : UserControl
    {
        /// <summary>
        /// Length of a round in seconds, used both to end the round in OnTick and to compute the
        /// countdown label.
        /// </summary>
        private const int RoundSeconds = 60;
        /// <summary>
        /// Normal-difficulty target radius in pixels; TargetRadius scales it per difficulty and the
        /// other modes derive their sizes from that result.
        /// </summary>
        private const double BaseRadius = 26;

        private readonly TextBlock _hint;
        private readonly TextBlock _modeDescription;
        private readonly TextBlock _scoreValue;
        private readonly TextBlock _accuracyValue;
        private readonly TextBlock _streakValue;
        private readonly TextBlock _timeValue;
        private readonly TextBlock _reactionValue;
        private readonly TextBlock _recordValue;
        private readonly WpfButton _startButton;
        private readonly Canvas _arena = new Canvas();
        /// <summary>
        /// Live targets, each paired with its ellipse on _arena; every removal must take the shape
        /// off the canvas as well as the entry out of this list.
        /// </summary>
        private readonly List<Target> _targets = new List<Target>();
        /// <summary>
        /// Floating score labels still on the canvas, oldest first, so ShowFx can drop index 0 when
        /// the cap is exceeded.
        /// </summary>
        private readonly List<TextBlock> _fx = new List<TextBlock>();
        private readonly Ellipse _aimDot;
        private readonly DispatcherTimer _timer;
        private readonly DispatcherTimer _fxTimer;
        private readonly Random _rng = new Random();
        /// <summary>
        /// Measures the real time between frames so tracking movement follows elapsed time rather
        /// than the timer's nominal 16 ms interval.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _tickClock = new System.Diagnostics.Stopwatch();

        private AimMode _mode = AimMode.Gridshot;
        private int _difficulty = 1; // 0 facil, 1 normal, 2 dificil, 3 insano
        private bool _running;
        /// <summary>
        /// Wall-clock start of the round; _elapsed is measured from it on every tick.
        /// </summary>
        private DateTime _startedAt;
        /// <summary>
        /// Seconds since _startedAt, updated only in OnTick; StopRound uses it to skip saving very
        /// short rounds.
        /// </summary>
        private double _elapsed;
        private int _score;
        /// <summary>
        /// Raised only by RegisterMiss, so in CurrentAccuracy it acts as the count of misses that
        /// is added to _hits.
        /// </summary>
        private int _shots;
        private int _hits;
        private int _streak;
        private int _bestStreak;
        /// <summary>
        /// Tracking-mode seconds with the cursor on the target, against _trackTotal seconds tracked
        /// in all.
        /// </summary>
        private double _trackOn;
        private double _trackTotal;
        private double _lastReaction;
        /// <summary>
        /// In Reflex mode, the moment the next target may appear; OnTick checks it only while
        /// _awaitingReflex is set.
        /// </summary>
        private DateTime _nextSpawn = DateTime.MinValue;
        private bool _awaitingReflex;
        /// <summary>
        /// Last cursor position over the arena, written by MouseMove and by each tick, and used to
        /// place the aim dot and to test tracking.
        /// </summary>
        private WpfPoint _lastMouse;
        private bool _disposed;

        public AimTrainerControl()
        {
            // Roughly 60 frames per second at Render priority; this timer drives the game clock,
            // movement and reflex spawns.
            _timer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(16) };
            _timer.Tick += OnTick;
            // Slower timer that only animates the floating labels.
            _fxTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(60) };
            _fxTimer.Tick += OnFxTick;

            var stack = new StackPanel();

            // --- Selector de modo + dificultad + iniciar ---
            var header = new Grid();
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var chips = new WrapPanel { Margin = new Thickness(0, 0, 8, 0) };
            // A random suffix makes the chip group name distinct for each instance, so chips of
            // two controls never share one group.
            var group = "aimMode" + Guid.NewGuid().ToString("N").Substring(0, 6);
            foreach (var info in GamesData.AimModes)
            {
                // Each data key must match an AimMode name, ignoring case; Enum.Parse throws
                // otherwise.
                var modeKey = (AimMode)Enum.Parse(typeof(AimMode), info.Key, true);
                var isSelected = modeKey == _mode;
                var chip = GamesUi.Chip(info.Name, group, isSelected, (s, e) =>
                {
                    // Clicking the chip of the current mode does nothing; any other chip aborts a
                    // running round without a result and clears the counters.
                    if (_mode == modeKey) return;
                    StopRound(false);
                    _mode = modeKey;
                    UpdateModeLabels();
                    ResetStats();
                });
                chip.Margin = new Thickness(0, 0, 7, 7);
                chips.Children.Add(chip);
            }
            header.Children.Add(chips);

            var controls = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
            var difficultyCombo = GamesUi.Combo(new[] { "Facil", "Normal", "Dificil", "Insano" }, "Normal", value =>
            {
                // An unknown value gives index -1, which Math.Max turns into 0 (Facil).
                _difficulty = Math.Max(0, Array.IndexOf(new[] { "Facil", "Normal", "Dificil", "Insano" }, value));
                // A round already running is aborted so its score is never mixed across
                // difficulties.
                if (_running) { StopRound(false); ResetStats(); }
                UpdateModeLabels();
            }, 118);
            controls.Children.Add(difficultyCombo);
            // The same button starts a round or, during one, ends it with the result shown.
            _startButton = GamesUi.Button("Iniciar", "PrimaryButton", (s, e) => { if (_running) StopRound(true); else StartRound(); });
            _startButton.Margin = new Thickness(9, 0, 0, 0);
            controls.Children.Add(_startButton);
            Grid.SetColumn(controls, 1);
            header.Children.Add(controls);
            stack.Children.Add(header);

            // --- Metricas ---
            var metrics = new UniformGrid { Columns = 6, Margin = new Thickness(0, 4, 0, 12) };
            metrics.Children.Add(GamesUi.Metric("Puntaje", "trophy", "0", out _scoreValue));
            metrics.Children.Add(GamesUi.Metric("Precision", "target", "0%", out _accuracyValue));
            metrics.Children.Add(GamesUi.Metric("Racha", "flame", "0", out _streakValue));
            metrics.Children.Add(GamesUi.Metric("Tiempo", "timer", "1:00", out _timeValue));
            metrics.Children.Add(GamesUi.Metric("Reaccion", "zap", "--", out _reactionValue));
            metrics.Children.Add(GamesUi.Metric("Record", "star", "0", out _recordValue));
            stack.Children.Add(metrics);

            // --- Arena ---
            var card = new Border
            {
                Style = GamesUi.StyleOf("Card"),
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(16),
                ClipToBounds = true,
                Height = 344,
                Background = GamesUi.ThemeBrush("BgSoftBrush", WpfColor.FromRgb(18, 20, 29))
            };
            var arenaGrid = new Grid();
            // The grid brush gives the canvas a non-null background, which WPF needs for the
            // canvas to receive clicks and mouse moves over empty areas.
            _arena.Background = BuildGridBrush();
            _arena.ClipToBounds = true;
            _arena.MouseLeftButtonDown += OnArenaMouseDown;
            // The dot, targets, labels and hint are all marked not hit-testable, so every click
            // and move lands on the canvas itself.
            _arena.MouseMove += (s, e) => { _lastMouse = e.GetPosition(_arena); };
            arenaGrid.Children.Add(_arena);

            _aimDot = new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = new SolidColorBrush(WpfColor.FromArgb(230, 255, 255, 255)),
                Stroke = new SolidColorBrush(WpfColor.FromArgb(180, 0, 0, 0)),
                StrokeThickness = 1,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed
            };
            _arena.Children.Add(_aimDot);

            _hint = new TextBlock
            {
                Text = "Elegi un modo y toca Iniciar (o hace clic en la zona).",
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = GamesUi.ThemeBrush("TextSecondaryBrush", WpfColor.FromRgb(183, 191, 208)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                IsHitTestVisible = false
            };
            arenaGrid.Children.Add(_hint);
            card.Child = arenaGrid;
            stack.Children.Add(card);

            _modeDescription = GamesUi.Muted("");
            _modeDescription.Margin = new Thickness(2, 10, 2, 0);
            stack.Children.Add(_modeDescription);
            var footer = GamesUi.H(
                GamesUi.Muted("Click izquierdo para disparar. Esc o el boton Detener corta la ronda."),
                GamesUi.Spacer(14),
                GamesUi.Button("Borrar records", "GhostButton", OnResetRecords));
            footer.Margin = new Thickness(2, 8, 0, 0);
            stack.Children.Add(footer);

            Content = stack;
            // Keyboard focus is taken on load so the Escape key reaches OnKeyDown.
            Loaded += (s, e) => Keyboard.Focus(this);
            // Leaving the visual tree aborts any round, which also stops both timers.
            Unloaded += (s, e) => StopRound(false);
            PreviewKeyDown += OnKeyDown;

            UpdateModeLabels();
            UpdateRecordLabel();
            ResetStats();
        }

        // ---------------- Rondas ----------------

        private void StartRound()
        {
            // A second call during a round is ignored, so a round never restarts halfway.
            if (_running) return;
            _targets.Clear();
            // Clearing the canvas removes old targets and labels at once; the aim dot is then
            // added back because it lives in the same collection.
            _arena.Children.Clear();
            _arena.Children.Add(_aimDot);
            ResetStats();
            _running = true;
            _startedAt = DateTime.Now;
            // Restarting here makes the first frame delta start from the round start instead of
            // from a previous round.
            _tickClock.Restart();
            _elapsed = 0;
            _hint.Visibility = Visibility.Collapsed;
            _aimDot.Visibility = Visibility.Visible;
            _arena.Cursor = Cursors.None;
            _startButton.Content = "Detener";
            SetupTargets();
            UpdateStats();
            _timer.Start();
            _fxTimer.Start();
        }

        private void StopRound(bool showResult)
        {
            if (!_running) return;
            _running = false;
            _timer.Stop();
            _fxTimer.Stop();
            _arena.Cursor = Cursors.Arrow;
            _aimDot.Visibility = Visibility.Collapsed;
            _startButton.Content = "Iniciar";

            var finalAccuracy = CurrentAccuracy();
            // Records are only saved when the round lasted at least 3 seconds, so a start followed
            // by an immediate stop leaves them unchanged.
            AimRecords.Get(ModeKey);
            if (_elapsed >= 3) AimRecords.Save(ModeKey, _score, finalAccuracy, _lastReaction);
            UpdateRecordLabel();

            if (showResult)
            {
                _hint.Text = "Ronda terminada  -  " + _score + " puntos  -  " + finalAccuracy.ToString("0") + "% precision"
                             + (_lastReaction > 0 ? "  -  " + _lastReaction.ToString("0") + " ms de reaccion" : "");
            }
            else
            {
                _hint.Text = "Ronda detenida. Cambia de modo o toca Iniciar para jugar.";
            }
            _hint.Visibility = Visibility.Visible;

            // Only target ellipses are removed here; floating labels stay on the canvas until the
            // next StartRound clears it.
            foreach (var t in _targets)
            {
                if (t.Shape != null) _arena.Children.Remove(t.Shape);
            }
            _targets.Clear();
            UpdateStats();
        }

        private void ResetStats()
        {
            // Clears every per-round counter; it does not touch records or the canvas.
            _score = _shots = _hits = _streak = _bestStreak = 0;
            _trackOn = _trackTotal = 0;
            _lastReaction = 0;
            _awaitingReflex = false;
            _targets.Clear();
            UpdateStats();
        }

        // ---------------- Objetivos ----------------

        private void SetupTargets()
        {
            // Each mode starts with its own set of targets: six in Gridshot, four of mixed kinds
            // in Freestyle, one in the other aiming modes, and none in Reflex, which only
            // schedules its first spawn.
            switch (_mode)
            {
                case AimMode.Gridshot:
                    for (var i = 0; i < 6; i++) SpawnRandomTarget(TargetRadius(), "gridshot");
                    break;
                case AimMode.Flick:
                    SpawnRandomTarget(TargetRadius(), "flick");
                    break;
                case AimMode.Tracking:
                    SpawnTrackingTarget();
                    break;
                case AimMode.Micro:
                    SpawnMicroTarget();
                    break;
                case AimMode.Reflex:
                    _awaitingReflex = true;
                    // The first reflex target appears 700 to 1699 ms after the start, so its
                    // timing cannot be predicted.
                    _nextSpawn = DateTime.Now.AddMilliseconds(_rng.Next(700, 1700));
                    break;
                case AimMode.Precision:
                    SpawnRandomTarget(TargetRadius() * 0.8, "precision");
                    break;
                case AimMode.Freestyle:
                    for (var i = 0; i < 4; i++) SpawnRandomTarget(TargetRadius(), PickFreestyleKind());
                    break;
            }
        }

        private string PickFreestyleKind()
        {
            // The kind chosen here only changes the points a Freestyle hit is worth; all kinds get
            // the same radius.
            var kinds = new[] { "gridshot", "flick", "precision", "micro" };
            return kinds[_rng.Next(kinds.Length)];
        }

        private double TargetRadius()
        {
            // Difficulty 0 to 3 gives factors 1.30, 1.0, 0.76 and 0.58, so radii of 33.8, 26,
            // 19.76 and 15.08 px.
            var factor = _difficulty == 0 ? 1.30 : _difficulty == 1 ? 1.0 : _difficulty == 2 ? 0.76 : 0.58;
            return BaseRadius * factor;
        }

        /// <summary>
        /// Creates the ellipse centered on the point and registers it in _targets; the Target keeps
        /// the center and radius that hit tests use.
        /// </summary>
        private Target SpawnTarget(double radius, WpfPoint center, string kind)
        {
            var accent = GamesUi.AccentColor();
            var brush = new RadialGradientBrush();
            brush.GradientStops.Add(new GradientStop(WpfColor.FromArgb(255, 255, 255, 255), 0));
            brush.GradientStops.Add(new GradientStop(WpfColor.FromArgb(240, accent.R, accent.G, accent.B), 0.5));
            brush.GradientStops.Add(new GradientStop(WpfColor.FromArgb(150, 22, 24, 36), 1));

            // The ellipse is only drawn; clicks are matched by the distance math in
            // OnArenaMouseDown, never by WPF hit testing.
            var shape = new Ellipse
            {
                Width = radius * 2,
                Height = radius * 2,
                Fill = brush,
                Stroke = new SolidColorBrush(WpfColor.FromArgb(220, 255, 255, 255)),
                StrokeThickness = 1.4,
                IsHitTestVisible = false,
                Effect = new DropShadowEffect { Color = accent, BlurRadius = radius * 0.7, ShadowDepth = 0, Opacity = 0.55 }
            };
            // Canvas positions refer to the top-left corner, so the center is shifted by one
            // radius.
            Canvas.SetLeft(shape, center.X - radius);
            Canvas.SetTop(shape, center.Y - radius);
            _arena.Children.Add(shape);

            var target = new Target
            {
                Shape = shape,
                X = center.X,
                Y = center.Y,
                R = radius,
                Kind = kind,
                SpawnedAt = DateTime.Now
            };
            _targets.Add(target);
            return target;
        }

        private WpfPoint RandomPoint(double radius)
        {
            // Before layout the arena has no real size, so a 900 x 340 fallback is used.
            var w = _arena.ActualWidth > 20 ? _arena.ActualWidth : 900;
            var h = _arena.ActualHeight > 20 ? _arena.ActualHeight : 340;
            var pad = radius + 6;
            // Keeps the whole circle plus 6 px inside the arena; with width 900 and radius 26 the
            // pad is 32 and X falls in [32, 868). If the arena is too small, the span is held at
            // 10 px.
            return new WpfPoint(pad + _rng.NextDouble() * Math.Max(10, w - pad * 2), pad + _rng.NextDouble() * Math.Max(10, h - pad * 2));
        }

        private Target SpawnRandomTarget(double radius, string kind)
        {
            var center = RandomPoint(radius);
            // Draws up to 30 more points until one keeps at least 8 px clear of every existing
            // target; if all tries fail, the last point is used and may overlap.
            for (var tries = 0; tries < 30; tries++)
            {
                if (!_targets.Any(t => Distance(t.X, t.Y, center.X, center.Y) < t.R + radius + 8)) break;
                center = RandomPoint(radius);
            }
            return SpawnTarget(radius, center, kind);
        }

        private void SpawnTrackingTarget()
        {
            // The radius is 1.25 times TargetRadius(), so it shrinks with difficulty like the
            // other modes, and the speed rises: 160, 215, 270 or 325 px/s.
            var radius = TargetRadius() * 1.25;
            var t = SpawnTarget(radius, RandomPoint(radius), "tracking");
            var speed = 160 + _difficulty * 55;
            var angle = _rng.NextDouble() * Math.PI * 2;
            t.VX = Math.Cos(angle) * speed;
            t.VY = Math.Sin(angle) * speed;
        }

        private void SpawnMicroTarget()
        {
            // The base is 11.7 px, scaled by the difficulty factor of TargetRadius() and floored
            // at 8 px: 15.21, 11.7, 8.89 or 8. Targets spawn near the arena center within at most
            // 240 x 180 px.
            var radius = Math.Max(8, 13 * 0.9 * TargetRadius() / BaseRadius);
            var w = _arena.ActualWidth > 20 ? _arena.ActualWidth : 900;
            var h = _arena.ActualHeight > 20 ? _arena.ActualHeight : 340;
            // The offset is centered on zero: on a 900 px wide arena, 30 percent is 270, capped at
            // 240, so X lies within 120 px of the center.
            var offsetX = (_rng.NextDouble() - 0.5) * Math.Min(240, w * 0.30);
            var offsetY = (_rng.NextDouble() - 0.5) * Math.Min(180, h * 0.35);
            SpawnTarget(radius, new WpfPoint(w / 2 + offsetX, h / 2 + offsetY), "micro");
        }

        private void RemoveTarget(Target target)
        {
            if (target == null) return;
            // Removes both the ellipse and the list entry; a null target is ignored.
            if (target.Shape != null) _arena.Children.Remove(target.Shape);
            _targets.Remove(target);
        }

        private void RespawnForMode(Target hit)
        {
            // Places the replacement after a hit; Tracking has no case here because its single
            // target is never removed by a click.
            switch (_mode)
            {
                case AimMode.Gridshot:
                    SpawnRandomTarget(TargetRadius(), "gridshot");
                    break;
                case AimMode.Flick:
                    SpawnRandomTarget(TargetRadius(), "flick");
                    break;
                case AimMode.Micro:
                    SpawnMicroTarget();
                    break;
                case AimMode.Precision:
                    SpawnRandomTarget(TargetRadius() * 0.8, "precision");
                    break;
                case AimMode.Reflex:
                    _awaitingReflex = true;
                    // Later reflex targets come a little faster than the first, after 500 to 1399
                    // ms.
                    _nextSpawn = DateTime.Now.AddMilliseconds(_rng.Next(500, 1400));
                    break;
                case AimMode.Freestyle:
                    SpawnRandomTarget(TargetRadius(), PickFreestyleKind());
                    break;
            }
        }

        // ---------------- Reloj / fisica ----------------

        private void OnTick(object sender, EventArgs e)
        {
            if (!_running) return;
            try
            {
                // The round clock follows wall time, so a delayed tick still ends the round on
                // time.
                _elapsed = (DateTime.Now - _startedAt).TotalSeconds;
                if (_elapsed >= RoundSeconds)
                {
                    StopRound(true);
                    return;
                }

                // The position is read each frame as well, so the aim dot follows even when no
                // MouseMove event arrives; NaN results are ignored and the last known point is
                // kept.
                var pos = Mouse.GetPosition(_arena);
                if (!double.IsNaN(pos.X) && !double.IsNaN(pos.Y)) _lastMouse = pos;
                Canvas.SetLeft(_aimDot, _lastMouse.X - 3);
                Canvas.SetTop(_aimDot, _lastMouse.Y - 3);

                // Seconds since the previous frame; at 60 fps this is about 0.0167.
                var dt = _tickClock.Elapsed.TotalSeconds;
                _tickClock.Restart();
                if (_mode == AimMode.Tracking) UpdateTracking(dt);
                // A reflex target appears on the first frame at or after _nextSpawn, so the real
                // delay is rounded up to frame timing.
                if (_mode == AimMode.Reflex && _awaitingReflex && DateTime.Now >= _nextSpawn) SpawnReflexTarget();

                UpdateStats();
            }
            catch (Exception ex) { Log.Warn("Aim trainer: " + ex.Message); }
        }

        private void UpdateTracking(double dt)
        {
            var w = _arena.ActualWidth > 20 ? _arena.ActualWidth : 900;
            var h = _arena.ActualHeight > 20 ? _arena.ActualHeight : 340;
            // Tracking mode keeps a single target, so the first entry is the moving one.
            var t = _targets.FirstOrDefault();
            if (t == null) return;

            t.X += t.VX * dt;
            t.Y += t.VY * dt;
            // Each wall bounce clamps the center back inside and forces the velocity away from
            // that wall, so the target cannot stick outside the arena after a long frame.
            if (t.X < t.R) { t.X = t.R; t.VX = Math.Abs(t.VX); }
            if (t.X > w - t.R) { t.X = w - t.R; t.VX = -Math.Abs(t.VX); }
            if (t.Y < t.R) { t.Y = t.R; t.VY = Math.Abs(t.VY); }
            if (t.Y > h - t.R) { t.Y = h - t.R; t.VY = -Math.Abs(t.VY); }
            Canvas.SetLeft(t.Shape, t.X - t.R);
            Canvas.SetTop(t.Shape, t.Y - t.R);

            _trackTotal += dt;
            // Time counts as on target only while the last cursor point is inside the circle.
            if (Distance(_lastMouse.X, _lastMouse.Y, t.X, t.Y) <= t.R) _trackOn += dt;
            // The score is recomputed from time on target at 45 points per second, so 10 seconds
            // on target gives 450; click penalties in this mode are overwritten on the next tick.
            _score = (int)Math.Round(_trackOn * 45.0);
        }

        private void SpawnReflexTarget()
        {
            _awaitingReflex = false;
            // Reflex targets are 0.9 times the difficulty radius.
            SpawnRandomTarget(TargetRadius() * 0.9, "reflex");
        }

        // ---------------- Interaccion ----------------

        private void OnArenaMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A click on the idle arena starts a round instead of counting as a shot.
            if (!_running)
            {
                StartRound();
                return;
            }

            var pos = e.GetPosition(_arena);
            // When circles overlap, the first target in the list, the oldest, takes the hit.
            var hit = _targets.FirstOrDefault(t => Distance(pos.X, pos.Y, t.X, t.Y) <= t.R);
            if (hit != null)
            {
                RegisterHit(hit, pos);
            }
            else
            {
                RegisterMiss(pos);
            }
        }

        private void RegisterHit(Target target, WpfPoint pos)
        {
            // Hits are not added to _shots; accuracy adds hits and misses itself.
            _hits++;
            _streak++;
            if (_streak > _bestStreak) _bestStreak = _streak;

            // Five points per streak step, capped at 50 from a streak of 10 on.
            var streakBonus = Math.Min(_streak * 5, 50);
            int points;
            var label = string.Empty;

            switch (_mode)
            {
                case AimMode.Reflex:
                    // Reaction time runs from the target's spawn to this click.
                    var reaction = (DateTime.Now - target.SpawnedAt).TotalMilliseconds;
                    _lastReaction = reaction;
                    // 420 minus 0.55 points per ms, at least 40, plus 60 under 220 ms: 300 ms
                    // gives 255, 200 ms gives 310 + 60 = 370, and 700 ms gives the floor of 40.
                    points = Math.Max(40, (int)Math.Round(420 - reaction * 0.55));
                    if (reaction < 220) points += 60;
                    label = "+" + points;
                    break;
                case AimMode.Tracking:
                    // Se suma por mantener el cursor encima, no por click.
                    return;
                case AimMode.Precision:
                    // Centerness goes from 1 at the center to 0 at the rim, so points range from
                    // 250 down to 90; a click at half the radius scores 170.
                    var centerness = 1.0 - Math.Min(1.0, Distance(pos.X, pos.Y, target.X, target.Y) / target.R);
                    points = (int)Math.Round(90 + 160 * centerness);
                    label = "+" + points;
                    break;
                case AimMode.Micro:
                    points = 130 + streakBonus;
                    label = "+" + points;
                    break;
                case AimMode.Freestyle:
                    // The gridshot and flick kinds fall through to 100 points; unlike Reflex and
                    // Precision, this mode adds the streak bonus.
                    var bonus = target.Kind == "precision" ? 120 : target.Kind == "micro" ? 140 : 100;
                    points = bonus + streakBonus;
                    label = "+" + points;
                    break;
                default:
                    points = 100 + streakBonus;
                    label = "+" + points;
                    break;
            }

            // Removal happens before the respawn so the new target's overlap check ignores the hit
            // one.
            _score += points;
            ShowFx(label, pos, GamesUi.ThemeBrush("SuccessBrush", WpfColor.FromRgb(52, 211, 153)));
            RemoveTarget(target);
            RespawnForMode(target);
            UpdateStats();
        }

        private void RegisterMiss(WpfPoint pos)
        {
            // Misses reset the streak and take 15 points, never dropping the score below zero.
            _shots++;
            _streak = 0;
            _score = Math.Max(0, _score - 15);
            ShowFx("FALLO", pos, GamesUi.ThemeBrush("DangerBrush", WpfColor.FromRgb(248, 113, 113)));
            UpdateStats();
        }

        private void ShowFx(string text, WpfPoint pos, Brush color)
        {
            var fx = new TextBlock
            {
                Text = text,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Foreground = color,
                Opacity = 1,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(fx, pos.X + 6);
            Canvas.SetTop(fx, pos.Y - 18);
            _arena.Children.Add(fx);
            _fx.Add(fx);
            // At most 18 labels are kept; the oldest is removed from the canvas at once when a new
            // one would exceed that.
            if (_fx.Count > 18)
            {
                var old = _fx[0];
                _fx.RemoveAt(0);
                _arena.Children.Remove(old);
            }
        }

        private void OnFxTick(object sender, EventArgs e)
        {
            // Loops backward so entries can be removed during the loop.
            for (var i = _fx.Count - 1; i >= 0; i--)
            {
                var f = _fx[i];
                // Each 60 ms tick lowers opacity by 0.08 and raises the label 1.2 px, so a label
                // is gone after 12 ticks, about 720 ms and 14.4 px.
                f.Opacity -= 0.08;
                var top = Canvas.GetTop(f) - 1.2;
                Canvas.SetTop(f, top);
                if (f.Opacity <= 0.05)
                {
                    _fx.RemoveAt(i);
                    _arena.Children.Remove(f);
                }
            }
        }

        // ---------------- Estadisticas ----------------

        private double CurrentAccuracy()
        {
            // Tracking accuracy is the share of tracked time on target, shown only after 0.2 s has
            // been tracked.
            if (_mode == AimMode.Tracking) return _trackTotal > 0.2 ? Math.Min(100, (_trackOn / _trackTotal) * 100) : 0;
            // Hits plus misses gives the total number of shots; with none, accuracy is 0.
            var total = _shots + _hits;
            return total == 0 ? 0 : Math.Min(100, ((double)_hits / total) * 100);
        }

        private void UpdateStats()
        {
            // Returns without effect while the metric text blocks are not yet created during
            // construction.
            if (_scoreValue == null) return;
            _scoreValue.Text = _score.ToString();
            _accuracyValue.Text = CurrentAccuracy().ToString("0") + "%";
            _streakValue.Text = _bestStreak.ToString();
            // Whole seconds left: after 5.7 s, (int) gives 5 and the label reads 0:55.
            var remaining = Math.Max(0, RoundSeconds - (int)_elapsed);
            _timeValue.Text = (remaining / 60) + ":" + (remaining % 60).ToString("00");
            _reactionValue.Text = _lastReaction > 0 ? _lastReaction.ToString("0") + " ms" : "--";
        }

        private void UpdateRecordLabel()
        {
            // Reads the record for the current mode; the label update is skipped if the tile is
            // not yet built.
            var record = AimRecords.Get(ModeKey);
            if (_recordValue == null) return;
            _recordValue.Text = record.BestScore > 0 ? record.BestScore.ToString() : "0";
            _recordValue.ToolTip = record.BestScore > 0
                ? "Record: " + record.BestScore + " puntos, " + record.BestAccuracy.ToString("0") + "% precision en " + record.Rounds + " rondas."
                : "Todavia no hay record en este modo.";
        }

        private void UpdateModeLabels()
        {
            // Mode text is found by matching ModeKey against the data keys, ignoring case; with no
            // match only the difficulty and round length are shown.
            var info = GamesData.AimModes.FirstOrDefault(m => string.Equals(m.Key, ModeKey, StringComparison.OrdinalIgnoreCase));
            _modeDescription.Text = (info != null ? info.Description : "")
                + "  -  Dificultad: " + new[] { "Facil", "Normal", "Dificil", "Insano" }[_difficulty]
                + ".  Ronda de " + RoundSeconds + " segundos.";
            UpdateRecordLabel();
        }

        /// <summary>
        /// Lowercase key of the current mode, used to look up its description and as the AimRecords
        /// key.
        /// </summary>
        private string ModeKey
        {
            get
            {
                switch (_mode)
                {
                    case AimMode.Gridshot: return "gridshot";
                    case AimMode.Flick: return "flick";
                    case AimMode.Tracking: return "tracking";
                    case AimMode.Micro: return "micro";
                    case AimMode.Reflex: return "reflex";
                    case AimMode.Precision: return "precision";
                    default: return "freestyle";
                }
            }
        }

        private void OnResetRecords(object sender, RoutedEventArgs e)
        {
            // With no rounds recorded, a toast is shown and no confirmation is asked.
            if (AimRecords.TotalRounds() == 0)
            {
                Ui.Toast("No hay records para borrar.", "info");
                return;
            }
            // ContinueWith is given no scheduler, so the reset and toast are handed to Ui.RunOnUi
            // to run on the UI thread.
            Ui.ConfirmAsync("Borrar records", "Se van a borrar los records del aim trainer de todos los modos.", "Borrar", "Cancelar", true).ContinueWith(t =>
            {
                if (!t.Result) return;
                Ui.RunOnUi(() =>
                {
                    AimRecords.Reset();
                    UpdateRecordLabel();
                    Ui.Toast("Records del aim trainer borrados.", "info");
                });
            });
        }

        /// <summary>
        /// Handled at preview stage so Escape ends the round with a result before child controls
        /// see the key.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _running)
            {
                StopRound(true);
                e.Handled = true;
            }
        }

        private static double Distance(double x1, double y1, double x2, double y2)
        {
            var dx = x1 - x2;
            var dy = y1 - y2;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Tiles one 38 px outlined square across the arena to draw a faint grid.
        /// </summary>
        private static DrawingBrush BuildGridBrush()
        {
            var pen = new Pen(new SolidColorBrush(WpfColor.FromArgb(16, 255, 255, 255)), 1);
            var brush = new DrawingBrush(new GeometryDrawing(null, pen, new RectangleGeometry(new WpfRect(0, 0, 38, 38))))
            {
                TileMode = TileMode.Tile,
                Viewport = new WpfRect(0, 0, 38, 38),
                ViewportUnits = BrushMappingMode.Absolute,
                Stretch = Stretch.None
            };
            // Freezing makes the brush read-only, so WPF need not watch it for changes.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Center, radius, velocity in px per second (set only for tracking), kind and spawn time
        /// of one target.
        /// </summary>
        private class Target
        {
            public Ellipse Shape;
            public double X;
            public double Y;
            public double R;
            public double VX;
            public double VY;
            public string Kind;
            public DateTime SpawnedAt;
        }

        /// <summary>
        /// Game modes; ModeKey maps each one to its data and record key.
        /// </summary>
        private enum AimMode
        {
            Gridshot,
            Flick,
            Tracking,
            Micro,
            Reflex,
            Precision,
            Freestyle
        }
    }
}
