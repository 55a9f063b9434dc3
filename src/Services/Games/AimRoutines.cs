/*
 * Data shapes for stored aim-trainer results: AimRecordsFile maps each mode key to an AimRecord
 * holding best score, best accuracy, best reaction time, round count and last-played text.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace DallaTo.Services.Games
{
    // ================= Aim routines / Trainer =============================

    public class AimRecord
    {
        public int BestScore { get; set; }
        public double BestAccuracy { get; set; }
        public double BestReactionMs { get; set; }
        public int Rounds { get; set; }
        public string LastPlayed { get; set; }
    }

    public class AimRecordsFile
    {
        public Dictionary<string, AimRecord> Modes { get; set; }

        public AimRecordsFile()
        {
            // Keys are compared ignoring case, so "Flick" and "flick" name one mode; if Modes is
            // later replaced through its setter, the new dictionary's own comparer applies
            // instead.
            Modes = new Dictionary<string, AimRecord>(StringComparer.OrdinalIgnoreCase);
        }
    }
}
