using System;
using System.Collections.Generic;
using System.Windows.Documents;
using DallaTo.Core;

namespace DallaTo.Services.Games
{
    /// <summary>
    /// One proposed edit to a game's configuration file, with the key/value pairs it writes; key
    /// lookups ignore case.
    /// </summary>
    public class GameConfigChange
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public Dictionary<string, string> Keys { get; set; }
        public bool Optional { get; set; }
        public bool Ready { get; set; }
        public bool IsSet { get; set; }
        public string Current { get; set; }
        /// <summary>
        /// Keys starts empty and not null, so callers can add to it without checking.
        /// </summary>
        public GameConfigChange() { Keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); }
    }

    /// <summary>
    /// The state of one game's configuration: where the file is, whether it was found, whether the
    /// game is running, whether a backup exists, plus its list of changes.
    /// </summary>
    public class GameConfigState
    {
        public string GameId { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
        public string Guide { get; set; }
        public bool Found { get; set; }
        public bool GameOpen { get; set; }
        public bool HasBackup { get; set; }
        public string Error { get; set; }
        public List<GameConfigChange> Changes { get; set; }
        public GameConfigState() { Changes = new List<GameConfigChange>(); }
    }
}
