/*
 * Keeps a history of diagnostic test results in a JSON file under the app data folder. It answers
 * newest-first listings, per-test history, the best result per test and simple counts. Load reads
 * the file once into a static cache that the other methods work on. Add appends to that cache and
 * rewrites the whole file, trimming it to the 300 newest entries. Which record counts as best
 * depends on the Direction of the test's catalog definition. C# locks are re-entrant for the same
 * thread, so Add and BestInternal can call Load while already holding Gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DallaTo.Core;

namespace DallaTo.Services.Diagnostics
{
    /// <summary>
    /// Registro de cada prueba en data/diagnostics/records.json.
    /// Lectura y escritura van siempre con lock y try/catch.
    /// </summary>
    public static class TestRecordsService
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Null until the first Load. After that, reads and writes go through this one in-memory
        /// store and the file is not read again.
        /// </summary>
        private static TestRecordStore _cache;

        public static string RecordsDir
        {
            get
            {
                // Creating the folder on every access means RecordsFile always points into an
                // existing directory.
                string dir = Path.Combine(Storage.AppDataDir, "diagnostics");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string RecordsFile { get { return Path.Combine(RecordsDir, "records.json"); } }

        public static TestRecordStore Load()
        {
            lock (Gate)
            {
                if (_cache != null) return _cache;
                // A failed read is logged and replaced by an empty store, so a corrupt file shows
                // as an empty history.
                try
                {
                    _cache = Storage.ReadJson<TestRecordStore>(RecordsFile) ?? new TestRecordStore();
                    if (_cache.Records == null) _cache.Records = new List<TestRecord>();
                }
                catch (Exception ex)
                {
                    Log.Warn("Records de diagnostico: " + ex.Message);
                    _cache = new TestRecordStore();
                }
                return _cache;
            }
        }

        public static List<TestRecord> All()
        {
            return Load().Records.OrderByDescending(r => r.CreatedAt).ToList();
        }

        public static bool Add(string testId, string valueText, double numeric, string details = null)
        {
            try
            {
                // A test id unknown to the catalog is still recorded, using the id itself as its
                // name.
                TestDef def = DiagnosticsCatalog.Get(testId);
                var record = new TestRecord
                {
                    TestId = testId,
                    TestName = def?.Name ?? testId,
                    ValueText = valueText,
                    Numeric = numeric,
                    Details = details,
                    CreatedAt = DateTime.Now.ToString("o"),
                };
                lock (Gate)
                {
                    TestRecordStore store = Load();
                    // The previous best is taken before the new record is added, so the return
                    // value says whether this record beats every earlier one of the same test. The
                    // first record of a test always counts as a best.
                    TestRecord best = BestInternal(testId);
                    store.Records.Add(record);
                    // Past 300 entries, the list is cut to the 300 with the latest CreatedAt,
                    // dropping the oldest.
                    if (store.Records.Count > 300)
                        store.Records = store.Records.OrderByDescending(r => r.CreatedAt).Take(300).ToList();
                    Storage.WriteJson(RecordsFile, store);
                    return IsBetter(def, record, best);
                }
            }
            catch (Exception ex)
            {
                Log.Warn("Guardando record de " + testId + ": " + ex.Message);
                // Any failure returns false, the same answer as "not a new best".
                return false;
            }
        }

        public static TestRecord Best(string testId)
        {
            lock (Gate) return BestInternal(testId);
        }

        public static List<TestRecord> History(string testId)
        {
            lock (Gate)
            {
                return Load().Records.Where(r => string.Equals(r.TestId, testId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(r => r.CreatedAt).ToList();
            }
        }

        public static int CompletedTestCount()
        {
            // Counts distinct test ids ignoring case, which gives the number of different tests
            // run at least once.
            return Load().Records.Select(r => r.TestId).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        }

        public static int TotalRecords()
        {
            return Load().Records.Count;
        }

        public static string LastPlayedText()
        {
            TestRecord last = All().FirstOrDefault();
            if (last == null) return "Sin registros todavia";
            DateTime dt;
            // A CreatedAt that does not parse as a date falls back to showing the test name.
            return DateTime.TryParse(last.CreatedAt, out dt)
                ? "Ultima prueba: " + dt.ToString("dd/MM/yyyy HH:mm")
                : "Ultima prueba: " + last.TestName;
        }

        public static void Clear()
        {
            lock (Gate)
            {
                // The cache is replaced by a new store rather than set to null, so Load will not
                // read back a file that the delete below failed to remove.
                _cache = new TestRecordStore();
                try { if (File.Exists(RecordsFile)) File.Delete(RecordsFile); } catch { }
            }
        }

        private static TestRecord BestInternal(string testId)
        {
            TestRecordStore store = Load();
            TestDef def = DiagnosticsCatalog.Get(testId);
            TestRecord best = null;
            foreach (TestRecord r in store.Records)
            {
                if (!string.Equals(r.TestId, testId, StringComparison.OrdinalIgnoreCase)) continue;
                // On ties, the earlier record in store order stays best, because IsBetter is
                // strict.
                if (best == null || IsBetter(def, r, best)) best = r;
            }
            return best;
        }

        private static bool IsBetter(TestDef def, TestRecord candidate, TestRecord current)
        {
            if (candidate == null) return false;
            if (current == null) return true;
            // With no catalog entry or a neutral direction, nothing beats an existing record, so
            // the first stored one stays best.
            if (def == null || def.Direction == "neutral") return false;
            // "low" means smaller values win, so 12 beats 15. Any other direction lets larger
            // values win.
            return def.Direction == "low" ? candidate.Numeric < current.Numeric : candidate.Numeric > current.Numeric;
        }
    }
}
