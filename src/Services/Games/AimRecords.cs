/*
 * Keeps the best aim-training results for each mode in one JSON file, read once through
 * GamesStorage on first use. Every public member calls Load first, so the mode map is never null
 * afterwards. Save merges one finished round into its mode's record and rewrites the whole file
 * each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DallaTo.Core;

namespace DallaTo.Services.Games
{
    public static class AimRecords
    {
        private const string FileName = "aim.json";
        private static AimRecordsFile _data;
        private static bool _loaded;

        public static AimRecordsFile Data { get { Load(); return _data; } }

        public static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            _data = GamesStorage.Load<AimRecordsFile>(FileName);
            if (_data == null) _data = new AimRecordsFile();
            // Only a newly created map compares keys without regard to case.
            if (_data.Modes == null) _data.Modes = new Dictionary<string, AimRecord>(StringComparer.OrdinalIgnoreCase);
        }

        public static AimRecord Get(string mode)
        {
            Load();
            AimRecord r;
            // An unknown mode returns a fresh zeroed record that is not added to the map, so
            // changing it changes nothing on disk.
            if (_data.Modes.TryGetValue(mode ?? "", out r)) return r;
            return new AimRecord();
        }

        public static AimRecord Save(string mode, int score, double accuracy, double reactionMs)
        {
            Load();
            // A null mode is recorded under "gridshot".
            string key = mode ?? "gridshot";
            AimRecord r;
            if (!_data.Modes.TryGetValue(key, out r)) { r = new AimRecord(); _data.Modes[key] = r; }
            if (score > r.BestScore) r.BestScore = score;
            if (accuracy > r.BestAccuracy) r.BestAccuracy = accuracy;
            // Reaction time keeps the lowest positive value, and a value of 0 or less counts as
            // not measured. Stored 0 with new 250 gives 250, then 230 replaces it, and 0 leaves it
            // unchanged.
            if (reactionMs > 0 && (r.BestReactionMs <= 0 || reactionMs < r.BestReactionMs)) r.BestReactionMs = reactionMs;
            r.Rounds++;
            r.LastPlayed = DateTime.Now.ToString("o");
            GamesStorage.Save(FileName, _data);
            return r;
        }

        public static void Reset()
        {
            Load();
            _data.Modes.Clear();
            GamesStorage.Save(FileName, _data);
        }

        public static int TotalRounds()
        {
            return Data.Modes.Values.Sum(r => r.Rounds);
        }
    }
}
