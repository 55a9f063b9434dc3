/*
 * Plain data classes for game mode: overall settings, per-game profiles, finished sessions, and
 * the games and libraries a scan returns. They hold only properties and defaults, with no
 * behavior. The constructor and the property initializers fill every collection, so a freshly
 * built object never starts with a null list or dictionary.
 */
using System;
using System.Collections.Generic;
using DallaTo.Core;

namespace DallaTo.Services.Games
{
    /// <summary>Configuracion y sesiones del Modo juego.</summary>
    public class GameModeData
    {
        public bool Enabled { get; set; }
        public List<GameProfileConfig> Games { get; set; }
        public Dictionary<string, bool> CloseApps { get; set; }
        public List<GameSession> Sessions { get; set; }
        public string PendingGameId { get; set; }
        public List<string> PendingTweaks { get; set; }
        public GameModeData()
        {
            Games = new List<GameProfileConfig>();
            // The dictionary built here matches keys ordinally and ignoring case, so "OneDrive"
            // and "onedrive" name the same entry.
            CloseApps = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            Sessions = new List<GameSession>();
            PendingTweaks = new List<string>();
        }
    }
}

namespace DallaTo.Services.Games
{
    /// <summary>Perfil de un juego: prioridad y tweaks que se aplican mientras corre.</summary>
    public class GameProfileConfig
    {
        public string GameId { get; set; }
        public string Name { get; set; }
        public string ExeName { get; set; }
        public string Path { get; set; }
        /// <summary>Prioridad del proceso (high, abovenormal, normal...).</summary>
        public string Priority { get; set; }
        /// <summary>
        /// Starts empty rather than null, so callers can add tweak ids without checking first.
        /// </summary>
        public List<string> TweakIds { get; set; } = new List<string>();
        public string Notes { get; set; }
        /// <summary>
        /// A new profile starts enabled unless something sets this to false.
        /// </summary>
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Stored as a string, not a DateTime, so any parsing of it happens elsewhere.
        /// </summary>
        public string LastPlayed { get; set; }
        public int TotalMinutes { get; set; }
    }

    /// <summary>Una partida terminada, para el historial.</summary>
    public class GameSession
    {
        public string GameName { get; set; }
        public string StartedAt { get; set; }
        public string EndedAt { get; set; }
        public int Minutes { get; set; }
    }

    /// <summary>Juego encontrado en una biblioteca (Steam, Epic, Battle.net).</summary>
    public class DetectedGame
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ExeName { get; set; }
        public string Path { get; set; }
        public string Source { get; set; }
        public string Extra { get; set; }
    }

    public class DetectedLibrary
    {
        public string Name { get; set; }
        public string Kind { get; set; }
        public string Path { get; set; }
        public int Count { get; set; }
    }

    public class LibraryScanResult
    {
        /// <summary>
        /// Both lists start empty, so an empty scan yields empty lists, not nulls.
        /// </summary>
        public List<DetectedGame> Games { get; set; } = new List<DetectedGame>();
        public List<DetectedLibrary> Libraries { get; set; } = new List<DetectedLibrary>();
    }
}
