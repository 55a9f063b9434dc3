/*
 * Holds the active translation dictionary plus a Spanish fallback, both loaded from embedded JSON
 * resources and keyed without regard to case. Init must run first so that the fallback exists;
 * SetLanguage then swaps the active dictionary and raises LanguageChanged. T resolves a key
 * through the active dictionary, then the Spanish one, then the caller's fallback or the key
 * itself. The tweak helpers build per-tweak keys on top of T.
 */
using System;
using System.Collections.Generic;

namespace DallaTo.Core
{
    /// <summary>
    /// Traducciones. Primero busca en el diccionario del idioma elegido; si falta una clave usa el
    /// espanol y, en ultima instancia, la propia clave. Asi nunca aparece un texto vacio.
    /// </summary>
    public static class I18n
    {
        public static event Action LanguageChanged;

        private static Dictionary<string, string> _dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> _fallback = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Records the requested code even when no dictionary exists for it.
        /// </summary>
        public static string Current { get; private set; } = "es";

        public static readonly List<LanguageInfo> Languages = new List<LanguageInfo>
        {
            new LanguageInfo { Code = "es", Name = "Espanol",      Flag = "ES" },
            new LanguageInfo { Code = "en", Name = "English",      Flag = "EN" },
            new LanguageInfo { Code = "pt", Name = "Portugues",    Flag = "PT" },
            new LanguageInfo { Code = "ru", Name = "Russkiy",      Flag = "RU" },
            new LanguageInfo { Code = "ja", Name = "Nihongo",      Flag = "JA" },
            new LanguageInfo { Code = "ko", Name = "Hangugeo",     Flag = "KO" },
            new LanguageInfo { Code = "zh", Name = "Zhongwen",     Flag = "ZH" }
        };

        public class LanguageInfo
        {
            public string Code { get; set; }
            public string Name { get; set; }
            public string Flag { get; set; }
        }

        public static void Init(string language)
        {
            _fallback = LoadDictionary("es");
            // Init passes false, so LanguageChanged is not raised here.
            SetLanguage(string.IsNullOrWhiteSpace(language) ? "es" : language, false);
        }

        public static void SetLanguage(string language, bool fireEvent = true)
        {
            if (string.IsNullOrWhiteSpace(language)) language = "es";
            var d = LoadDictionary(language);
            // An unknown code or an unreadable resource gives an empty dictionary, so the Spanish
            // one becomes active while Current still reports the request; asking for "fr" shows
            // Spanish text with Current set to "fr".
            _dict = d.Count > 0 ? d : _fallback;
            Current = language;
            if (fireEvent && LanguageChanged != null)
            {
                // A subscriber that throws is swallowed here, and that exception also stops the
                // remaining subscribers from running.
                try { LanguageChanged(); } catch { }
            }
        }

        private static Dictionary<string, string> LoadDictionary(string code)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string text = Storage.ReadEmbeddedText("i18n." + code + ".json");
                if (string.IsNullOrEmpty(text)) return d;
                var loaded = Storage.Deserialize<Dictionary<string, string>>(text);
                // Entries are copied into the case-insensitive dictionary so lookups ignore key
                // case.
                if (loaded != null) foreach (var kv in loaded) d[kv.Key] = kv.Value;
            }
            catch (Exception ex) { Log.Warn("i18n " + code + ": " + ex.Message); }
            return d;
        }

        /// <summary>Traduce una clave. Si no existe la clave en el idioma activo se usa el espanol.</summary>
        public static string T(string key, string fallback = null)
        {
            if (string.IsNullOrEmpty(key)) return fallback ?? "";
            string v;
            // Empty translations count as missing, and a key absent from both dictionaries returns
            // the caller's fallback, or the key itself when that is null; T("menu.x") with no
            // entry gives "menu.x".
            if (_dict.TryGetValue(key, out v) && !string.IsNullOrEmpty(v)) return v;
            if (_fallback.TryGetValue(key, out v) && !string.IsNullOrEmpty(v)) return v;
            return fallback ?? key;
        }

        /// <summary>Nombre del tweak en el idioma activo (del diccionario o del campo embebido del JSON).</summary>
        public static string TweakName(TweakDef tweak)
        {
            if (tweak == null) return "";
            // For Spanish the catalog's own Name is used directly. Otherwise T returns the key
            // itself when no entry exists, so comparing against the key detects a missing
            // translation and falls back to Name; a Spanish dictionary entry can still come back
            // here.
            if (Current != "es")
            {
                string loc = T("tweak." + tweak.Id + ".name", null);
                if (!string.IsNullOrEmpty(loc) && loc != "tweak." + tweak.Id + ".name") return loc;
            }
            return tweak.Name;
        }

        public static string TweakDescription(TweakDef tweak)
        {
            if (tweak == null) return "";
            if (Current != "es")
            {
                string loc = T("tweak." + tweak.Id + ".desc", null);
                if (!string.IsNullOrEmpty(loc) && loc != "tweak." + tweak.Id + ".desc") return loc;
            }
            return tweak.Description;
        }

        public static string Risk(string risk)
        {
            // Any other value, including null or an unknown level, gets the safe label.
            switch (risk)
            {
                case "riesgoso": return T("risk.risky", "Riesgoso");
                case "moderado": return T("risk.caution", "Precaucion");
                default: return T("risk.safe", "Seguro");
            }
        }
    }
}
