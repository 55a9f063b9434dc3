/*
 * Keeps the best typing-test scores and the most recent rounds in typing.json. The file is read
 * lazily once per run and rewritten after every saved round.
 */
using System;
using System.Collections.Generic;
using DallaTo.Core;

namespace DallaTo.Services.Games
{
    // Mejor marca y ultimas sesiones del test de escritura, persistidas localmente (sin red).
    public class TypingRecord
    {
        public double BestWpm { get; set; }
        public double BestAccuracy { get; set; }
        public int Rounds { get; set; }
        public string LastPlayed { get; set; }
        public List<double> History { get; set; }

        public TypingRecord()
        {
            History = new List<double>();
        }
    }

    public static class TypingRecords
    {
        private const string FileName = "typing.json";
        private static TypingRecord _data;
        private static bool _loaded;

        public static TypingRecord Data
        {
            get { Load(); return _data; }
        }

        public static void Load()
        {
            if (_loaded) return;
            _loaded = true;
            // A missing or unreadable file yields null, which falls back to an empty record. The
            // next line also covers a stored null History.
            _data = GamesStorage.Load<TypingRecord>(FileName) ?? new TypingRecord();
            if (_data.History == null) _data.History = new List<double>();
        }

        // Guarda una ronda (WPM y precision). Las marcas se actualizan solo si superan lo anterior.
        public static void Save(double wpm, double accuracy)
        {
            Load();
            // Best WPM and best accuracy are tracked separately, so they may come from different
            // rounds.
            if (wpm > _data.BestWpm) _data.BestWpm = wpm;
            if (accuracy > _data.BestAccuracy) _data.BestAccuracy = accuracy;
            _data.Rounds++;
            // Local time in round-trip "o" format.
            _data.LastPlayed = DateTime.Now.ToString("o");
            _data.History.Insert(0, wpm);
            while (_data.History.Count > 20) _data.History.RemoveAt(_data.History.Count - 1);
            GamesStorage.Save(FileName, _data);
        }
    }
}
