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
        /// <summary>
        /// Fills every collection so a fresh instance, which Load returns when no file exists, has
        /// no null lists. CloseApps keys match case-insensitively, so "Teams" and "teams" are one
        /// entry.
        /// </summary>
        public GameModeData()
        {
            Games = new List<GameProfileConfig>();
            CloseApps = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            Sessions = new List<GameSession>();
            PendingTweaks = new List<string>();
        }
    }
}
