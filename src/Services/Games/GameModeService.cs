/*
 * Runs game mode as a lazily created singleton. A two-second dispatcher timer checks whether any
 * enabled profile's executable is running, starts a session for the first running profile in list
 * order, and ends or switches the session when that changes. A session applies the profile's
 * catalog tweaks that were not already applied, raises the game's process priority after a delay,
 * and may kill listed background processes; ending it reverts those tweaks in reverse order and
 * records the session. The ids of applied tweaks are persisted as they are applied, so a session
 * left open by an abrupt exit is reverted at the next Start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using DallaTo.Core;

namespace DallaTo.Services.Games
{
    /// <summary>Servicio singleton del Modo Juego: supervisa procesos de juegos y aplica/revierte tweaks.</summary>
    public sealed class GameModeService
    {
        /// <summary>
        /// Double-checked locking; the private constructor makes Instance the only way to create
        /// the service.
        /// </summary>
        private static GameModeService _instance;
        private static readonly object Gate = new object();
        public static GameModeService Instance {
            get { if (_instance == null) { lock (Gate) { if (_instance == null) _instance = new GameModeService(); } } return _instance; }
        }

        /// <summary>
        /// Starts as an empty object and is replaced by the stored data the first time Load runs.
        /// </summary>
        public GameModeData Data { get; private set; }
        /// <summary>
        /// Raised after profile, session or running-set changes; RaiseChanged swallows handler
        /// exceptions.
        /// </summary>
        public event Action Changed;

        const string DataFile = "gamemode.json";
        DispatcherTimer _timer;
        /// <summary>
        /// _busy stops ticks from overlapping while a tick awaits, _loaded makes Load run once,
        /// _started guards Start, and _ending stops EndSessionAsync from re-entering while it
        /// awaits reverts.
        /// </summary>
        bool _busy, _loaded, _started, _ending;

        // estado de la sesión activa
        readonly List<TweakDef> _appliedTweaks = new List<TweakDef>();   // tweaks que ESTA app aplicó
        /// <summary>
        /// Process names killed during the current session; EndSessionAsync uses it to relaunch one
        /// of them and then clears it.
        /// </summary>
        readonly List<string> _closedApps = new List<string>();          // procesos que cerró
        public GameProfileConfig ActiveGame { get; private set; }
        public DateTime? ActiveSince { get; private set; }
        public bool IsTestSession { get; private set; }
        /// <summary>
        /// Ids of enabled profiles whose executable was seen on the last tick, compared
        /// case-insensitively.
        /// </summary>
        readonly HashSet<string> _running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool Started { get { return _started; } }
        public int AppliedCount { get { return _appliedTweaks.Count; } }
        /// <summary>
        /// Returns a copy, so callers cannot change the service's set.
        /// </summary>
        public IList<string> RunningGameIds { get { return _running.ToList(); } }
        /// <summary>
        /// History is capped at 60 sessions, so this sums only the kept sessions, not all play
        /// time.
        /// </summary>
        public int TotalMinutes { get { return Data.Sessions.Sum(s => s.Minutes); } }
        public List<GameSession> Sessions { get { return Data.Sessions; } }

        private GameModeService() { Data = new GameModeData(); }

        /// <summary>
        /// The settings value is the source of truth and is mirrored into Data so the stored file
        /// agrees with it.
        /// </summary>
        public bool Enabled
        {
            get { return AppState.Instance.Settings.GameModeEnabled; }
            set
            {
                // Setting the same value does nothing, so no save, log or Changed event.
                if (AppState.Instance.Settings.GameModeEnabled == value) return;
                AppState.Instance.Settings.GameModeEnabled = value;
                AppState.Instance.SaveSettings();
                Data.Enabled = value;
                SaveData();
                Log.Info("Modo Juego " + (value ? "activado" : "desactivado") + ".");
                // EndSessionAsync is started here without being awaited, so Changed below is
                // raised before the reverts finish.
                if (!value && ActiveGame != null) EndSessionAsync(false);
                RaiseChanged();
            }
        }

        /// <summary>
        /// Load runs before the _started check, so even a repeated Start makes sure data is loaded.
        /// </summary>
        public void Start()
        {
            Load();
            if (_started) return;
            _started = true;
            // Background dispatcher priority keeps polling behind UI work; the tick's task is
            // discarded, and _busy in TickAsync drops ticks that arrive while one is still
            // running.
            _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
            _timer.Tick += delegate { TickAsync(); };
            _timer.Start();
            // revierte al cerrar la app; además recupera data pendiente de una sesión anterior
            try { var app = System.Windows.Application.Current; if (app != null) app.Exit += delegate { try { RevertOnExit(); } catch { } }; } catch { }
            // Recovery runs after the exit hook is in place and before the first tick, so
            // leftovers from a previous run are reverted before a new session can start.
            RecoverPending();
            Log.Info("Modo Juego: servicio iniciado (catalogo con " + Catalog.Instance.Tweaks.Count + " tweaks).");
            // An immediate tick so a game already running is detected without waiting for the
            // first interval.
            TickAsync();
        }

        /// <summary>
        /// Only stops polling; an active session stays open and its tweaks stay applied.
        /// </summary>
        public void Stop()
        {
            if (_timer != null) { _timer.Stop(); _timer = null; }
            _started = false;
        }

        void Load()
        {
            if (_loaded) return;
            // The flag is set before the try, so a failed load is not retried and the service
            // keeps the empty Data.
            _loaded = true;
            try
            {
                Data = GamesStorage.Load<GameModeData>(DataFile) ?? new GameModeData();
                // Stored JSON may lack any collection, so each is created when null.
                if (Data.Games == null) Data.Games = new List<GameProfileConfig>();
                if (Data.Sessions == null) Data.Sessions = new List<GameSession>();
                if (Data.CloseApps == null) Data.CloseApps = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
                if (Data.PendingTweaks == null) Data.PendingTweaks = new List<string>();
                // The stored Enabled value is ignored in favour of the app settings.
                Data.Enabled = AppState.Instance.Settings.GameModeEnabled;
                Log.Info("Modo Juego: " + Data.Games.Count + " perfiles cargados, " + Data.Sessions.Count + " sesiones.");
            }
            catch (Exception ex) { Log.Error("Modo Juego: cargando estado", ex); }
        }

        public void SaveData()
        {
            // Save failures are only logged; the in-memory state is kept either way.
            try { Data.Enabled = Enabled; GamesStorage.Save(DataFile, Data); }
            catch (Exception ex) { Log.Warn("Modo Juego: guardando estado: " + ex.Message); }
        }

        /// <summary>
        /// Copying the delegate to a local avoids a race with unsubscribing between the null check
        /// and the call.
        /// </summary>
        void RaiseChanged() { var h = Changed; if (h != null) { try { h(); } catch { } } }

        // ====================== GESTIÓN DE PERFILES ======================

        public GameProfileConfig GetGame(string gameId)
        {
            Load();
            // Returns null when no profile has that id.
            return Data.Games.FirstOrDefault(g => string.Equals(g.GameId, gameId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A profile matches on either exe name or path; an empty argument is skipped rather than
        /// matched against empty profile fields.
        /// </summary>
        public bool IsInProfiles(string exeName, string path)
        {
            Load();
            foreach (var g in Data.Games)
            {
                if (!string.IsNullOrEmpty(exeName) && string.Equals(g.ExeName, exeName, StringComparison.OrdinalIgnoreCase)) return true;
                if (!string.IsNullOrEmpty(path) && string.Equals(g.Path, path, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>Crea un perfil a partir de un juego detectado y lo agrega al catálogo del Modo Juego.</summary>
        public GameProfileConfig AddFromDetection(DetectedGame game)
        {
            Load();
            // A profile counts as the same game when the exe name matches, or when both name and
            // path match; the existing profile is returned unchanged, with no save or Changed
            // event.
            var existing = Data.Games.FirstOrDefault(g =>
                (!string.IsNullOrEmpty(game.ExeName) && string.Equals(g.ExeName, game.ExeName, StringComparison.OrdinalIgnoreCase)) ||
                (string.Equals(g.Name, game.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(g.Path, game.Path, StringComparison.OrdinalIgnoreCase)));
            if (existing != null) return existing;

            // Uses the detected id when present, otherwise the first 10 hex characters of a new
            // GUID.
            var profile = new GameProfileConfig
            {
                GameId = string.IsNullOrEmpty(game.Id) ? Guid.NewGuid().ToString("N").Substring(0, 10) : game.Id,
                Name = game.Name,
                ExeName = game.ExeName,
                Path = game.Path,
                Enabled = true,
                Priority = "high",
                Notes = "Perfil creado desde la biblioteca de " + (game.Source ?? "juegos") + "."
            };
            // New profiles get suggested tweaks and default to closing background apps.
            profile.TweakIds = SuggestedTweaks();
            Data.Games.Add(profile);
            Data.CloseApps[profile.GameId] = true;
            SaveData();
            Log.Info("Modo Juego: perfil agregado para " + profile.Name + " (" + profile.ExeName + ").");
            RaiseChanged();
            return profile;
        }

        /// <summary>Agrega un juego manual desde su .exe.</summary>
        public GameProfileConfig AddManual(string exePath, string name)
        {
            Load();
            // Duplicates are checked by file name only, so the same exe in two folders maps to one
            // profile.
            string exeName = Path.GetFileName(exePath);
            var existing = Data.Games.FirstOrDefault(g => string.Equals(g.ExeName, exeName, StringComparison.OrdinalIgnoreCase));
            if (existing != null) return existing;
            // Example: for a path ending in foo.exe with a blank name, exeName is "foo.exe" and
            // the profile name is "foo".
            string pname = string.IsNullOrWhiteSpace(name) ? Path.GetFileNameWithoutExtension(exePath) : name.Trim();
            // The "manual-" prefix keeps these ids apart from detected ids.
            var profile = new GameProfileConfig
            {
                GameId = "manual-" + Guid.NewGuid().ToString("N").Substring(0, 10),
                Name = pname,
                ExeName = exeName,
                Path = exePath,
                Enabled = true,
                Priority = "high",
                Notes = "Agregado manualmente."
            };
            profile.TweakIds = SuggestedTweaks();
            Data.Games.Add(profile);
            Data.CloseApps[profile.GameId] = true;
            SaveData();
            Log.Info("Modo Juego: juego manual agregado " + pname + " (" + exeName + ").");
            RaiseChanged();
            return profile;
        }

        /// <summary>
        /// Removing the profile of the active session ends that session without a toast; the end is
        /// not awaited.
        /// </summary>
        public void RemoveProfile(string gameId)
        {
            Load();
            Data.Games.RemoveAll(g => string.Equals(g.GameId, gameId, StringComparison.OrdinalIgnoreCase));
            Data.CloseApps.Remove(gameId);
            if (ActiveGame != null && string.Equals(ActiveGame.GameId, gameId, StringComparison.OrdinalIgnoreCase))
                EndSessionAsync(false);
            SaveData();
            RaiseChanged();
        }

        /// <summary>
        /// Upsert by GameId: the stored instance is replaced by the given one, or the profile is
        /// appended.
        /// </summary>
        public void SaveProfile(GameProfileConfig profile)
        {
            Load();
            if (profile == null) return;
            int i = Data.Games.FindIndex(g => string.Equals(g.GameId, profile.GameId, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) Data.Games[i] = profile; else Data.Games.Add(profile);
            SaveData();
            RaiseChanged();
        }

        /// <summary>
        /// A missing entry or a null id means true, matching the default that new profiles store.
        /// </summary>
        public bool GetCloseApps(string gameId)
        {
            Load();
            bool v;
            if (gameId != null && Data.CloseApps.TryGetValue(gameId, out v)) return v;
            return true;
        }

        public void SetCloseApps(string gameId, bool value)
        {
            Load();
            if (string.IsNullOrEmpty(gameId)) return;
            Data.CloseApps[gameId] = value;
            SaveData();
        }

        public bool IsRunning(string gameId) { return gameId != null && _running.Contains(gameId); }

        /// <summary>
        /// Picks up to six tweak ids whose name, description, subcategory, warning or category
        /// contain a gaming-related keyword, skipping action-only, "riesgoso" and already-applied
        /// tweaks. On an exception it logs and returns what was collected so far.
        /// </summary>
        static List<string> SuggestedTweaks()
        {
            var list = new List<string>();
            try
            {
                foreach (var t in Catalog.Instance.Tweaks)
                {
                    if (t == null || t.ActionOnly) continue;
                    // Lowercased once so the keyword checks below are effectively
                    // case-insensitive.
                    string hay = (t.Name + " " + t.SubtitleSafe() + " " + t.Category).ToLowerInvariant();
                    if ((hay.Contains("juego") || hay.Contains("game") || hay.Contains("gaming") || hay.Contains("mouse") || hay.Contains("teclado") || hay.Contains("latencia"))
                        && !string.Equals(t.Risk, "riesgoso", StringComparison.OrdinalIgnoreCase)
                        && !AppState.Instance.IsApplied(t.Id))
                        list.Add(t.Id);
                    // Checked after every tweak, so the scan stops as soon as the sixth id is
                    // added.
                    if (list.Count >= 6) break;
                }
            }
            catch (Exception ex) { Log.Warn("Modo Juego: sugerencia de tweaks: " + ex.Message); }
            return list;
        }

        // ====================== SUPERVISIÓN ======================

        async Task TickAsync()
        {
            // Ticks overlap because the timer does not wait for an async tick; a second tick
            // returns here until the first finishes.
            if (_busy) return;
            _busy = true;
            try
            {
                Load();
                // Una prueba manual dura hasta "Detener sesion": el vigilante no la cierra.
                if (IsTestSession) return;
                // When game mode is off, any session is ended silently and the running set is
                // emptied, raising Changed only if it held ids.
                if (!Enabled)
                {
                    // EndSessionAsync raises Changed itself; an idle tick raises nothing.
                    if (ActiveGame != null) await EndSessionAsync(false);
                    if (_running.Count > 0) { _running.Clear(); RaiseChanged(); }
                    return;
                }
                // Only enabled profiles with an exe name are checked.
                var runningNow = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var g in Data.Games)
                {
                    if (g == null || !g.Enabled) continue;
                    if (string.IsNullOrWhiteSpace(g.ExeName)) continue;
                    if (GameLibraryDetector.IsRunning(g.ExeName)) runningNow.Add(g.GameId);
                }
                // Example: old set {a,b} and new set {a,c} have equal counts, but c is missing
                // from the old set, so changed is true.
                bool changed = runningNow.Count != _running.Count || runningNow.Any(id => !_running.Contains(id));
                _running.Clear();
                foreach (var id in runningNow) _running.Add(id);

                // detectar la sesión activa
                var candidate = Data.Games.FirstOrDefault(g => runningNow.Contains(g.GameId));
                // The candidate is the first running profile in Data.Games order, so with two
                // games open the earlier profile wins. The four cases are start, switch (end with
                // toast, then start), end with toast, or only raising Changed when the running set
                // changed.
                if (candidate != null && ActiveGame == null)
                {
                    await StartSessionAsync(candidate, false);
                }
                else if (candidate != null && ActiveGame != null && !string.Equals(candidate.GameId, ActiveGame.GameId, StringComparison.OrdinalIgnoreCase))
                {
                    await EndSessionAsync(true);
                    await StartSessionAsync(candidate, false);
                }
                else if (candidate == null && ActiveGame != null)
                {
                    await EndSessionAsync(true);
                }
                else if (changed)
                {
                    RaiseChanged();
                }
            }
            catch (Exception ex) { Log.Error("Modo Juego: tick", ex); }
            finally { _busy = false; }
        }

        /// <summary>Inicia una sesión: aplica tweaks y cierra apps (Modo Juego o Prueba).</summary>
        public async Task<bool> StartSessionAsync(GameProfileConfig profile, bool test)
        {
            // Returns false for a null profile or when a session is already active; it does not
            // end the current one.
            if (profile == null) return false;
            Load();
            if (ActiveGame != null) return false;

            // Session state is set and saved before any tweak is applied, so an abrupt exit
            // mid-apply still leaves a pending game id for RecoverPending.
            ActiveGame = profile;
            ActiveSince = DateTime.Now;
            IsTestSession = test;
            _appliedTweaks.Clear();
            _closedApps.Clear();
            // estado por si la app se cierra abruptamente durante el juego
            Data.PendingGameId = profile.GameId;
            Data.PendingTweaks = new List<string>();
            SaveData();
            RaiseChanged();
            Log.Info("Modo Juego: inicio de sesion " + profile.Name + (test ? " (prueba)" : "") + ".");

            // aplicar tweaks del perfil (solo los que NO estaban ya aplicados, para poder revertirlos sin dañar al usuario)
            foreach (string id in profile.TweakIds ?? new List<string>())
            {
                try
                {
                    TweakDef tweak = Catalog.Instance.Get(id);
                    if (tweak == null || tweak.ActionOnly) continue;
                    // Tweaks already applied before the session are left alone, so reverting at
                    // session end never undoes a setting the user had chosen.
                    if (AppState.Instance.IsApplied(tweak.Id))
                    {
                        Log.Info("Modo Juego: " + tweak.Name + " ya estaba aplicado, no se toca.");
                        continue;
                    }
                    // ConfigureAwait(true) resumes on the captured context, so the lists and Data
                    // are updated on the same thread as the timer ticks.
                    TweakResult r = await TweakEngine.ApplyAsync(tweak).ConfigureAwait(true);
                    if (r != null && r.Ok)
                    {
                        _appliedTweaks.Add(tweak);
                        // Only successful applies are recorded, so EndSessionAsync and
                        // RecoverPending revert just these.
                        Data.PendingTweaks.Add(tweak.Id);
                    }
                    else Log.Warn("Modo Juego: no se pudo aplicar " + tweak.Id + ": " + (r != null ? r.Message : "sin resultado"));
                }
                catch (Exception ex) { Log.Warn("Modo Juego: aplicando " + id + ": " + ex.Message); }
            }
            // Persists the pending tweak list so a crash during play can still be reverted.
            SaveData();

            // prioridad del proceso del juego, aplicada tras una breve espera
            if (!string.IsNullOrWhiteSpace(profile.ExeName) && !string.Equals(profile.Priority, "normal", StringComparison.OrdinalIgnoreCase))
            {
                // Values are copied to locals so the delayed task uses the priority in effect now,
                // even if the profile is edited later.
                string exe = profile.ExeName, prio = profile.Priority;
                // Runs unawaited on the thread pool; after 2.5 seconds it sets the priority on
                // whatever processes match the exe name at that moment.
                Task.Run(async () =>
                {
                    await Task.Delay(2500).ConfigureAwait(false);
                    ApplyPriority(exe, prio);
                });
            }

            // cerrar apps de fondo si se eligió "Cerrar aplicaciones"
            if (GetCloseApps(profile.GameId))
            {
                // Every process matching each listed name is killed; failures per process and per
                // name are ignored, and each name is recorded once.
                foreach (var app in GamesData.BackgroundApps)
                {
                    try
                    {
                        foreach (var p in Process.GetProcessesByName(app.Process))
                        {
                            try { p.Kill(); if (!_closedApps.Contains(app.Process)) _closedApps.Add(app.Process); } catch { }
                        }
                    }
                    catch { }
                }
            }

            // The count shows only tweaks this session applied, not ones that were already on.
            Ui.ToastSuccess("Modo Juego: perfil de " + profile.Name + " activado (" + _appliedTweaks.Count + " ajustes).");
            RaiseChanged();
            return true;
        }

        /// <summary>Termina la sesión: revierte los tweaks que aplicó la app y reabre lo cerrado.</summary>
        public async Task EndSessionAsync(bool userVisible)
        {
            // No-op without an active session or while another end is in progress.
            if (ActiveGame == null || _ending) return;
            _ending = true;
            GameProfileConfig profile = ActiveGame;
            // ActiveSince is set together with ActiveGame, so the fallback only guards against a
            // missing value.
            DateTime start = ActiveSince ?? DateTime.Now;
            // Captured before the list is cleared so the toast can report it.
            int applied = _appliedTweaks.Count;
            Log.Info("Modo Juego: fin de sesion " + profile.Name + ".");

            // revertir en orden inverso
            for (int i = _appliedTweaks.Count - 1; i >= 0; i--)
            {
                try
                {
                    // Reverts run newest first, undoing the applies in reverse; a failed revert is
                    // logged and the loop continues.
                    TweakResult r = await TweakEngine.RevertAsync(_appliedTweaks[i]).ConfigureAwait(true);
                    if (r != null && !r.Ok) Log.Warn("Modo Juego: no se pudo revertir " + _appliedTweaks[i].Id + ": " + r.Message);
                }
                catch (Exception ex) { Log.Warn("Modo Juego: revirtiendo: " + ex.Message); }
            }
            // The list is cleared even if some reverts failed, so they are not retried.
            _appliedTweaks.Clear();

            // reabrir OneDrive si se cerró
            if (_closedApps.Contains("OneDrive"))
            {
                try
                {
                    // The one closed app that is restarted is launched from its per-user path
                    // under local app data with a background argument, only if the file exists;
                    // other killed apps stay closed.
                    string od = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Microsoft\OneDrive\OneDrive.exe");
                    if (File.Exists(od)) Process.Start(new ProcessStartInfo(od, "/background") { UseShellExecute = false });
                }
                catch { }
            }
            _closedApps.Clear();

            // sesión registrada
            int minutes = Math.Max(1, (int)Math.Round((DateTime.Now - start).TotalMinutes));
            // Round-trip ("o") timestamps keep full precision and offset in the stored JSON.
            var session = new GameSession { GameName = profile.Name, StartedAt = start.ToString("o"), EndedAt = DateTime.Now.ToString("o"), Minutes = minutes };
            // Newest session goes first; the loop below drops the oldest so at most 60 are kept.
            Data.Sessions.Insert(0, session);
            while (Data.Sessions.Count > 60) Data.Sessions.RemoveAt(Data.Sessions.Count - 1);
            profile.LastPlayed = DateTime.Now.ToString("o");
            // A negative stored total is treated as 0 before adding.
            profile.TotalMinutes = (profile.TotalMinutes < 0 ? 0 : profile.TotalMinutes) + minutes;

            // The pending record is cleared only after the reverts above, so an exit during them
            // leaves it for RecoverPending.
            Data.PendingGameId = null;
            Data.PendingTweaks = new List<string>();
            ActiveGame = null;
            ActiveSince = null;
            IsTestSession = false;
            // _ending is reset before saving so a save failure cannot block later sessions from
            // ending.
            _ending = false;
            SaveData();

            // Only the tick path and StopTestAsync show this toast; disabling game mode or
            // removing a profile ends silently.
            if (userVisible) Ui.Toast("Modo Juego: " + profile.Name + " cerrado. " + minutes + " min de sesion, " + applied + " ajustes revertidos.", "info");
            RaiseChanged();
        }

        /// <summary>Inicia una sesión de prueba manual de un perfil.</summary>
        public async Task<bool> TestProfileAsync(GameProfileConfig profile)
        {
            // A test session makes TickAsync return early, so the watcher neither ends nor
            // switches it until StopTestAsync is called.
            if (ActiveGame != null) return false;
            return await StartSessionAsync(profile, true);
        }

        /// <summary>
        /// Ends whatever session is active, test or not, and shows the toast.
        /// </summary>
        public async Task StopTestAsync() { await EndSessionAsync(true); }

        /// <summary>
        /// Clears the history and every profile's total minutes; LastPlayed values are kept.
        /// </summary>
        public void ClearHistory()
        {
            Load();
            Data.Sessions.Clear();
            foreach (var g in Data.Games) g.TotalMinutes = 0;
            SaveData();
            RaiseChanged();
        }

        public string ActiveSinceText
        {
            get
            {
                // Empty without an active session.
                if (!ActiveSince.HasValue) return "";
                TimeSpan ts = DateTime.Now - ActiveSince.Value;
                // Total hours are used, so they can go past 24; example: 25 h 3 min 4 s gives
                // "25:03:04".
                return ((int)ts.TotalHours).ToString("00") + ":" + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00");
            }
        }

        /// <summary>
        /// Any priority string other than "aboveNormal" or "normal" maps to High.
        /// GetProcessesByName needs the name without extension, hence the trim.
        /// </summary>
        static void ApplyPriority(string exeName, string priority)
        {
            try
            {
                string pname = Path.GetFileNameWithoutExtension(exeName);
                ProcessPriorityClass cls = ProcessPriorityClass.High;
                if (string.Equals(priority, "aboveNormal", StringComparison.OrdinalIgnoreCase)) cls = ProcessPriorityClass.AboveNormal;
                else if (string.Equals(priority, "normal", StringComparison.OrdinalIgnoreCase)) cls = ProcessPriorityClass.Normal;
                foreach (var p in Process.GetProcessesByName(pname))
                {
                    try { p.PriorityClass = cls; } catch (Exception ex) { Log.Warn("Modo Juego: prioridad " + pname + ": " + ex.Message); }
                }
                // Logged after the loop even if some processes refused the change.
                Log.Info("Modo Juego: prioridad " + cls + " aplicada a " + pname + ".");
            }
            catch (Exception ex) { Log.Warn("Modo Juego: prioridad: " + ex.Message); }
        }

        /// <summary>
        /// Undoes tweaks recorded by a session that did not end properly, in reverse order of
        /// application.
        /// </summary>
        void RecoverPending()
        {
            try
            {
                // Proceeds when a pending game id is set, or when there is no id but pending tweak
                // ids remain.
                if (string.IsNullOrEmpty(Data.PendingGameId)) { if (Data.PendingTweaks == null || Data.PendingTweaks.Count == 0) return; }
                Log.Warn("Modo Juego: habia una sesion sin cerrar, revirtiendo " + (Data.PendingTweaks != null ? Data.PendingTweaks.Count : 0) + " ajustes.");
                if (Data.PendingTweaks != null)
                {
                    foreach (string id in Data.PendingTweaks.AsEnumerable().Reverse())
                    {
                        TweakDef tweak = Catalog.Instance.Get(id);
                        if (tweak == null) continue;
                        // Each revert is awaited synchronously for up to four seconds, blocking
                        // the caller; timeouts and errors are ignored.
                        try { TweakEngine.RevertAsync(tweak).Wait(4000); } catch { }
                    }
                }
                // The pending record is cleared even if some reverts timed out or failed, so they
                // are not tried again.
                Data.PendingGameId = null;
                Data.PendingTweaks = new List<string>();
                SaveData();
            }
            catch (Exception ex) { Log.Warn("Modo Juego: recuperando sesion: " + ex.Message); }
        }

        /// <summary>
        /// Runs from the Application Exit handler and reverts only this session's tweaks, on the
        /// thread pool, waiting at most four seconds in total.
        /// </summary>
        void RevertOnExit()
        {
            if (ActiveGame == null && _appliedTweaks.Count == 0) return;
            try
            {
                Log.Info("Modo Juego: cerrando app con sesion activa, revirtiendo " + _appliedTweaks.Count + " ajustes.");
                bool done = Task.Run(async () =>
                {
                    for (int i = _appliedTweaks.Count - 1; i >= 0; i--) await TweakEngine.RevertAsync(_appliedTweaks[i]).ConfigureAwait(false);
                }).Wait(4000);
                // On timeout the pending record stays in the file, so RecoverPending reverts the
                // tweaks at the next Start.
                if (!done) return;
                // The session itself is not recorded in the history when the app exits.
                _appliedTweaks.Clear();
                Data.PendingGameId = null;
                Data.PendingTweaks = new List<string>();
                SaveData();
            }
            catch { }
        }
    }

    internal static class TweakHelperExtensions
    {
        /// <summary>
        /// A null tweak gives an empty string; null members concatenate as empty strings.
        /// </summary>
        public static string SubtitleSafe(this TweakDef tweak)
        {
            if (tweak == null) return "";
            return tweak.Description + " " + tweak.Subcategory + " " + tweak.Warning;
        }
    }
}
