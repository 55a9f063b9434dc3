/*
 * Runs an offline chat page: typed text or a preset chip goes through SendCurrent, which shows the
 * user bubble, asks AssistantEngine for a reply and renders it as a bubble with action buttons and
 * tweak cards. Action buttons either create a restore point or navigate to another page. Tweak
 * cards apply a catalog tweak through TweakEngine, asking for confirmation first unless its risk
 * is "seguro". Every message helper appends to MessagesHost, then trims it to 70 children and
 * scrolls to the end. Two flags hold page state: one marks that the welcome was shown, the other
 * blocks overlapping sends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DallaTo.Core;
using DallaTo.Services.Custom;

namespace DallaTo.Views.Custom
{
    /// <summary>Asistente conversacional offline: recomienda tweaks reales y los aplica.</summary>
    public partial class AssistantPage : PageBase
    {
        /// <summary>
        /// Set on the first navigation so the welcome is added once per page instance;
        /// ClearChat_Click re-adds it directly without checking this flag.
        /// </summary>
        private bool _welcomed;
        /// <summary>
        /// True while a send is in progress, including the 180 ms await, so a second Enter or chip
        /// click in that window is dropped rather than queued.
        /// </summary>
        private bool _busy;

        public AssistantPage()
        {
            InitializeComponent();
            BuildChips();
        }

        public override void OnNavigatedTo()
        {
            try
            {
                AppearanceService.EnsureApplied();
                Root.Margin = AppearanceService.PageMargin;
                if (!_welcomed)
                {
                    _welcomed = true;
                    AddWelcome();
                }
            }
            catch (Exception ex) { Log.Error("Asistente: al entrar", ex); }
        }

        // ---- Chips predeterminados ----------------------------------------------------------
        private void BuildChips()
        {
            // Clearing first means a repeated call rebuilds the chip row instead of duplicating
            // it.
            ChipsHost.Children.Clear();
            foreach (string chip in AssistantEngine.Chips)
            {
                // The handler captures this per-chip copy, so each chip sends its own text.
                string prompt = chip;
                Button b = CustomUi.Btn(chip, "ChipButton");
                b.Margin = new Thickness(0, 0, 8, 8);
                // A chip replaces whatever is in the input box with its own text and sends it, so
                // a typed draft is lost.
                b.Click += (s, e) => SendPrompt(prompt);
                ChipsHost.Children.Add(b);
            }
        }

        // ---- Mensaje de bienvenida con tweaks seguros recomendados --------------------------
        private void AddWelcome()
        {
            AssistantReply reply = new AssistantReply();
            reply.Text = "Hola, soy el asistente de DallaTo. Funciono 100% offline: nada de lo que escribis sale de " +
                         "tu equipo.\n" +
                         "Contame que necesitas y te recomiendo tweaks reales del catalogo, los puedo aplicar por vos o llevarte a " +
                         "la pagina correcta.";
            reply.Action("Mejorar FPS", "zap", "optimizeall");
            reply.Action("Chequeo de PC", "stethoscope", "diagnose");
            reply.Action("Personalizar la app", "palette", "customize");
            reply.Special("Crear punto de restauracion", "history", "restorepoint");

            // Tres tweaks seguros recomendados (no aplicados) como sugerencia inicial.
            List<TweakDef> suggestions = new List<TweakDef>();
            try
            {
                // Walks the catalog in order and keeps the first three tweaks that are
                // recommended, have risk "seguro" and are not yet applied. For example, if only
                // the 2nd, 4th, 7th and 9th qualify, the 2nd, 4th and 7th are kept and the loop
                // stops.
                foreach (TweakDef t in Catalog.Instance.Tweaks)
                {
                    if (suggestions.Count >= 3) break;
                    if (t.Recommended && t.Risk == "seguro" && !AppState.Instance.IsApplied(t.Id))
                        suggestions.Add(t);
                }
            }
            catch (Exception ex) { Log.Warn("Asistente: sugerencias iniciales: " + ex.Message); }

            // The lead-in sentence is appended only when something qualified, so a catalog error
            // or a fully applied catalog gives the welcome without an empty suggestion section.
            if (suggestions.Count > 0)
            {
                reply.Text += "\nEstos ajustes seguros y recomendados son un buen punto de partida:";
                reply.Suggest(suggestions, 3);
            }
            AddAssistantMessage(reply);
        }

        // ---- Envio --------------------------------------------------------------------------
        private void SendPrompt(string prompt)
        {
            InputBox.Text = prompt;
            SendCurrent();
        }

        private void Send_Click(object sender, RoutedEventArgs e)
        {
            SendCurrent();
        }

        private void InputBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                // Marking the key handled keeps the Return press from reaching any other handler
                // after the message is sent.
                e.Handled = true;
                SendCurrent();
            }
        }

        private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // This handler can fire during XAML loading, before the placeholder element is
            // assigned, hence the null check.
            if (InputPlaceholder != null)
                InputPlaceholder.Visibility = string.IsNullOrEmpty(InputBox.Text) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ClearChat_Click(object sender, RoutedEventArgs e)
        {
            // Removes every bubble, including the previous welcome, before a fresh welcome is
            // added.
            MessagesHost.Children.Clear();
            AddWelcome();
            ScrollToEnd();
        }

        /// <summary>
        /// This is async void because it is reached from event handlers. Every exception is caught
        /// here, so none escapes to the dispatcher.
        /// </summary>
        private async void SendCurrent()
        {
            if (_busy) return;
            string text = (InputBox.Text ?? "").Trim();
            // Whitespace-only input is ignored. The busy flag is not set, so nothing needs to be
            // reset.
            if (text.Length == 0) return;
            _busy = true;
            SendButton.IsEnabled = false;
            try
            {
                AddUserMessage(text);
                // The input is cleared before the delay, so the user sees the box empty while the
                // reply is pending.
                InputBox.Clear();
                CustomPrefsService.Track("assistant");
                // Pequeno delay para que se perciba la respuesta como "pensando".
                await Task.Delay(180);
                // The continuation after the await resumes on the UI thread, so the engine call
                // and the UI updates below run there.
                AssistantReply reply = AssistantEngine.Respond(text);
                AddAssistantMessage(reply);
            }
            catch (Exception ex)
            {
                Log.Error("Asistente: respondiendo", ex);
                AddSystemMessage("Ocurrio un error al procesar el mensaje. Proba de nuevo.");
            }
            finally
            {
                // The finally block resets the busy flag and re-enables sending on both the
                // success and the error path. Without it, one failure would lock the input for
                // good.
                _busy = false;
                SendButton.IsEnabled = true;
                InputBox.Focus();
                ScrollToEnd();
            }
        }

        // ---- Burbujas de chat ---------------------------------------------------------------
        private void AddUserMessage(string text)
        {
            // Right alignment and a 60-unit left margin keep user bubbles offset from assistant
            // bubbles, which sit on the left.
            Border bubble = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                MaxWidth = 620,
                Background = CustomUi.ThemeBrush("AccentSoftBrush", Color.FromArgb(36, 124, 92, 255)),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14),
                Margin = new Thickness(60, 6, 0, 6)
            };
            bubble.Child = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 20,
                Foreground = CustomUi.ThemeBrush("TextBrush", Colors.White)
            };
            MessagesHost.Children.Add(bubble);
            TrimMessages();
            ScrollToEnd();
        }

        private void AddAssistantMessage(AssistantReply reply)
        {
            // A null reply still produces a visible bubble with a fallback text instead of
            // failing.
            if (reply == null) reply = new AssistantReply { Text = "No pude generar una respuesta." };

            Border bubble = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxWidth = 840,
                Background = CustomUi.ThemeBrush("CardBrush", Color.FromRgb(20, 23, 34)),
                BorderBrush = CustomUi.ThemeBrush("BorderBrush", Color.FromArgb(28, 255, 255, 255)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(14),
                Margin = new Thickness(0, 6, 48, 6)
            };
            // The first column is sized to the bot icon and the second takes the remaining width,
            // so the wrapped text fills the bubble beside the icon.
            Grid outer = new Grid();
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            outer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Icono "bot" a la izquierda de la respuesta.
            Border iconBox = CustomUi.IconBox("bot", Ui.ColorFromHex(AppState.Instance.Settings.Accent, Color.FromRgb(124, 92, 255)), 32, 17, 10);
            iconBox.VerticalAlignment = VerticalAlignment.Top;
            CustomUi.GridAdd(outer, iconBox, 0, 0);

            StackPanel content = new StackPanel { Margin = new Thickness(11, 0, 0, 0) };
            // The content stacks in a fixed order: reply text, then the action button row, then
            // the tweak cards.
            content.Children.Add(new TextBlock
            {
                Text = reply.Text ?? "",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 13,
                LineHeight = 20,
                Foreground = CustomUi.ThemeBrush("TextBrush", Colors.White)
            });

            // Botones de acciones rapidas.
            if (reply.Actions != null && reply.Actions.Count > 0)
            {
                WrapPanel wrap = new WrapPanel { Margin = new Thickness(0, 11, 0, 0) };
                foreach (AssistantAction act in reply.Actions)
                    wrap.Children.Add(BuildActionButton(act));
                content.Children.Add(wrap);
            }

            // Tarjetas de tweak recomendado (al final de la respuesta).
            if (reply.Tweaks != null)
            {
                foreach (TweakDef tw in reply.Tweaks)
                    AddTweakCard(content, tw);
            }

            CustomUi.GridAdd(outer, content, 1, 0);
            bubble.Child = outer;

            MessagesHost.Children.Add(bubble);
            TrimMessages();
            ScrollToEnd();
        }

        /// <summary>
        /// System notes are plain muted text without a bubble. They still count toward the 70-child
        /// limit.
        /// </summary>
        private void AddSystemMessage(string text)
        {
            TextBlock note = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 11.5,
                Foreground = CustomUi.ThemeBrush("TextMutedBrush", Color.FromRgb(119, 128, 154)),
                Margin = new Thickness(4, 4, 0, 8),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            MessagesHost.Children.Add(note);
            TrimMessages();
            ScrollToEnd();
        }

        private Button BuildActionButton(AssistantAction action)
        {
            // Only the "restorepoint" kind, in any letter case, gets the secondary style and an
            // accent icon; every other kind is drawn as a chip.
            bool special = string.Equals(action.Kind, "restorepoint", StringComparison.OrdinalIgnoreCase);
            Button b = CustomUi.Btn(action.Label, special ? "SecondaryButton" : "ChipButton");
            b.Margin = new Thickness(0, 0, 8, 8);

            StackPanel content = new StackPanel { Orientation = Orientation.Horizontal };
            content.Children.Add(CustomUi.Icon(action.Icon ?? "arrow-right", 14,
                special ? CustomUi.ThemeBrush("AccentBrush", Color.FromRgb(124, 92, 255))
                        : CustomUi.ThemeBrush("TextSecondaryBrush", Color.FromRgb(183, 191, 208)), 1.8));
            content.Children.Add(new TextBlock
            {
                Text = action.Label,
                Margin = new Thickness(7, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold
            });
            // The icon-and-label panel replaces the content set by CustomUi.Btn. The label passed
            // there only matters until this assignment.
            b.Content = content;

            AssistantAction captured = action;
            b.Click += async (s, e) => await HandleAction(captured, b);
            return b;
        }

        private async Task HandleAction(AssistantAction action, Button button)
        {
            if (action == null) return;
            // Restore-point actions are handled here and return early; they never navigate, even
            // if a PageKey is set.
            if (string.Equals(action.Kind, "restorepoint", StringComparison.OrdinalIgnoreCase))
            {
                button.IsEnabled = false;
                object oldContent = button.Content;
                button.Content = "Creando punto...";
                try
                {
                    ProcessResult res = await RestorePointService.CreateAsync("DallaTo - Asistente", default(CancellationToken));
                    if (res.Ok)
                    {
                        ToastSuccess("Punto de restauracion creado.");
                        AddSystemMessage("Punto de restauracion creado correctamente.");
                        // On success the button stays disabled with new text, so that bubble
                        // cannot start a second restore point.
                        button.Content = "Punto creado";
                    }
                    else
                    {
                        ToastError("No se pudo crear el punto: " + Ui.Truncate(res.Output, 140));
                        // On failure or an exception, the original content and enabled state are
                        // restored so the user can retry.
                        button.Content = oldContent;
                        button.IsEnabled = true;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Asistente: punto de restauracion", ex);
                    ToastError("No se pudo crear el punto de restauracion.");
                    button.Content = oldContent;
                    button.IsEnabled = true;
                }
                return;
            }
            // Actions that are not restore points and have no PageKey do nothing when clicked.
            if (!string.IsNullOrEmpty(action.PageKey))
                Navigate(action.PageKey, null);
        }

        private void AddTweakCard(StackPanel host, TweakDef tweak)
        {
            if (host == null || tweak == null) return;

            Border card = new Border
            {
                Style = CustomUi.FindStyle("CardFlat"),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 10, 0, 0)
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            StackPanel info = new StackPanel();
            StackPanel nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(CustomUi.RiskBadge(tweak));
            TextBlock nm = new TextBlock
            {
                Text = I18n.TweakName(tweak),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = CustomUi.ThemeBrush("TextBrush", Colors.White),
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nameRow.Children.Add(nm);
            info.Children.Add(nameRow);

            TextBlock desc = CustomUi.Muted(Ui.Truncate(I18n.TweakDescription(tweak), 190));
            desc.Margin = new Thickness(0, 6, 0, 0);
            info.Children.Add(desc);
            CustomUi.GridAdd(g, info, 0, 0);

            // The applied state is read once, when the card is built. A card shown before a tweak
            // is applied elsewhere keeps its old button.
            bool applied = AppState.Instance.IsApplied(tweak.Id);
            bool actionOnly = tweak.ActionOnly;
            // Picks the button label: applied gives "Aplicado"; an action-only tweak uses its
            // ButtonLabel, or "Ejecutar" when that is empty; anything else gives "Aplicar". The
            // style is ghost when applied, success for "seguro" and secondary for every other
            // risk.
            Button apply = CustomUi.Btn(applied ? "Aplicado" : (actionOnly ? (string.IsNullOrEmpty(tweak.ButtonLabel) ? "Ejecutar" : tweak.ButtonLabel) : "Aplicar"),
                                        applied ? "GhostButton" : (tweak.Risk == "seguro" ? "SuccessButton" : "SecondaryButton"));
            apply.Padding = new Thickness(13, 6, 13, 6);
            apply.FontSize = 11.5;
            apply.VerticalAlignment = VerticalAlignment.Center;
            apply.Margin = new Thickness(12, 0, 0, 0);
            apply.IsEnabled = !applied;
            // Applied tweaks get a disabled button with no click handler.
            if (!applied)
            {
                TweakDef captured = tweak;
                Button capturedButton = apply;
                apply.Click += async (s, e) => await ApplyTweak(captured, capturedButton);
            }
            CustomUi.GridAdd(g, apply, 1, 0);

            card.Child = g;
            host.Children.Add(card);
        }

        private async Task ApplyTweak(TweakDef tweak, Button button)
        {
            if (tweak == null || button == null) return;
            // Only risk "seguro" skips confirmation. "riesgoso" gets its own dialog title, and
            // every other value, including null, uses the precaution wording.
            if (tweak.Risk != "seguro")
            {
                bool ok = await Ui.ConfirmAsync(
                    "Aplicar tweak " + (tweak.Risk == "riesgoso" ? "riesgoso" : "de precaucion"),
                    tweak.Name + "\n\n" + I18n.TweakDescription(tweak) + "\n\n" +
                    "Obroren guarda un backup exacto antes de aplicar, asi que podes revertirlo desde Backups. Continuar?",
                    "Aplicar", "Cancelar", tweak.Risk == "riesgoso");
                if (!ok) return;
            }

            // The button is disabled before the apply call so a double click cannot start a second
            // apply.
            button.IsEnabled = false;
            object old = button.Content;
            button.Content = "Aplicando...";
            try
            {
                TweakResult res = await TweakEngine.ApplyAsync(tweak, default(CancellationToken));
                // A null result is treated as a failure: the button is restored and a generic
                // error toast is shown.
                if (res != null && res.Ok)
                {
                    // A successful apply leaves the button disabled with "Aplicado", matching what
                    // a card built later would show.
                    button.Content = "Aplicado";
                    ToastSuccess(res.Message ?? "Tweak aplicado.");
                    AddSystemMessage("Aplicado: " + I18n.TweakName(tweak));
                }
                else
                {
                    button.Content = old;
                    button.IsEnabled = true;
                    ToastError(res != null ? res.Message : "No se pudo aplicar el tweak.");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Asistente: aplicando tweak", ex);
                button.Content = old;
                button.IsEnabled = true;
                ToastError("No se pudo aplicar el tweak.");
            }
        }

        // ---- Helpers de scroll y limpieza ---------------------------------------------------
        /// <summary>Evita que el panel de mensajes crezca sin limite en sesiones muy largas.</summary>
        private void TrimMessages()
        {
            // Removes the oldest children from the top until 70 remain. For example, 72 children
            // lose the first two. The welcome bubble is therefore eventually dropped in long
            // sessions.
            while (MessagesHost.Children.Count > 70)
                MessagesHost.Children.RemoveAt(0);
        }

        private void ScrollToEnd()
        {
            try
            {
                // The scroll is queued on the dispatcher rather than run right away. Exceptions
                // from queuing or scrolling are swallowed, so scrolling can never break message
                // handling.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { ChatScroll.ScrollToEnd(); } catch { }
                }));
            }
            catch { }
        }
    }
}
