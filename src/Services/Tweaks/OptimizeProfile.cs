/*
 * Groups the safe tweaks of the global catalog into three ready-made profiles for the UI. Build
 * reads Catalog.Instance.Tweaks once and runs Select with each profile's category set and keyword
 * list. Select keeps a tweak when it is recommended, in a listed category or matches a keyword,
 * and then sorts the result. MatchesKeywords compares keywords against text that Normalize has
 * lowered and stripped of accents. Each OptimizeProfile derives its counts and display strings
 * from its tweak list on every property read, and PendingCount also consults AppState.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DallaTo.Core;

namespace DallaTo.Services.Tweaks
{
    // Perfil de optimización — SOLO METADATOS.
    // No guarda rutinas, comandos ni registros: hace referencia a tweaks que YA EXISTEN
    // en el catálogo global (TweakDef).
    public class OptimizeProfile
    {
        public string Key { get; set; }            // clave estable (persistencia / selección), ej. "competitivo"
        public string Name { get; set; }           // ej. "Competitivo"
        public string Tagline { get; set; }        // subtítulo corto
        public string Description { get; set; }    // descripción completa para la cabecera
        public string Icon { get; set; }           // clave del IconHelper
        public string Badge { get; set; }          // chip del perfil
        /// <summary>
        /// Starts as an empty list so the derived properties below work on a fresh profile;
        /// assigning null would make them throw.
        /// </summary>
        public List<TweakDef> Tweaks { get; set; } = new List<TweakDef>();

        public int Count { get { return Tweaks.Count; } }
        /// <summary>
        /// Counts are recomputed by enumerating Tweaks on every read; nothing is cached, so changes
        /// to the list show up immediately.
        /// </summary>
        public int RestartCount { get { return Tweaks.Count(t => t.RequiresRestart); } }
        public int CategoryCount { get { return Tweaks.Select(t => t.Category).Distinct().Count(); } }
        /// <summary>
        /// Asks AppState about each tweak on every read, so the number falls as tweaks get applied
        /// without rebuilding the profile.
        /// </summary>
        public int PendingCount { get { return Tweaks.Count(t => !AppState.Instance.IsApplied(t.Id)); } }

        /// <summary>
        /// A blank or missing Icon falls back to the "zap" key.
        /// </summary>
        public System.Windows.Media.Geometry IconGeometry { get { return IconHelper.Get(string.IsNullOrWhiteSpace(Icon) ? "zap" : Icon); } }
        /// <summary>
        /// Singular only for exactly one: 1 gives "1 ajuste seguro", while 0 and 7 use the plural.
        /// </summary>
        public string CountText { get { return Count + (Count == 1 ? " ajuste seguro" : " ajustes seguros"); } }
        public string FooterText
        {
            get
            {
                // With 3 categories and 2 restart tweaks this yields "3 categorías · 2 con
                // reinicio"; the restart part is dropped when none need it.
                string t = CategoryCount + (CategoryCount == 1 ? " categoría" : " categorías");
                if (RestartCount > 0) t += " · " + RestartCount + " con reinicio";
                return t;
            }
        }
        public string Preview
        {
            get
            {
                if (Tweaks.Count == 0) return "Todavía no hay tweaks en el catálogo.";
                // Shows at most six names: with 9 tweaks the text lists six and ends in " · y 3
                // más", and with 4 tweaks no suffix is added.
                var names = Tweaks.Take(6).Select(t => t.Name).ToList();
                string p = string.Join(" · ", names);
                if (Tweaks.Count > names.Count) p += " · y " + (Tweaks.Count - names.Count) + " más";
                return p;
            }
        }
    }

    // Competitivo / Streaming / Notebook son PROYECCIONES del catálogo existente de tweaks.
    // Clasificación por Recommended, categorías y palabras clave; solo seguros.
    public static class OptimizeProfileService
    {
        /// <summary>
        /// All category sets compare case-insensitively, but accents still have to match the
        /// catalog's Category text exactly.
        /// </summary>
        static readonly HashSet<string> CompetitiveCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Rendimiento FPS", "Gráfica (GPU)", "Red y WiFi", "CPU y memoria", "Energía",
            "Priorizar juegos", "Periféricos", "Segundo plano", "Optimizar Apps", "Privacidad", "Windows"
        };

        static readonly HashSet<string> StreamingCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Red y WiFi", "Rendimiento FPS", "Segundo plano", "Privacidad",
            "Windows", "Almacenamiento", "Optimizar Apps", "CPU y memoria"
        };

        /// <summary>
        /// Keywords must be written lowercase and without accents, because MatchesKeywords compares
        /// them ordinally against Normalize output; "Gráfica" here would never match.
        /// </summary>
        static readonly string[] CompetitiveKeywords =
        {
            "fps", "latencia", "input lag", "juego", "gaming", "gpu", "grafica", "video",
            "red", "ping", "dns", "tcp", "prioridad", "game mode", "gamebar", "game dvr",
            "timer", "mouse", "teclado", "refresco"
        };

        static readonly string[] StreamingKeywords =
        {
            "red", "subida", "upload", "network", "ping", "dns", "tcp", "stream", "captura",
            "gamebar", "dvr", "audio", "sonido", "notificacion", "telemetria", "segundo plano",
            "servicio", "ventana", "animacion"
        };

        // Modo "Notebook": ajustes orientados a portátiles (batería, ventilador, disco, arranque),
        // excluyendo los tweaks marcados con LaptopWarning.
        static readonly HashSet<string> NotebookCategories = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Energía", "CPU y memoria", "Rendimiento FPS", "Almacenamiento",
            "Periféricos", "Segundo plano", "Gráfica (GPU)", "Windows", "Optimizar Apps"
        };

        static readonly string[] NotebookKeywords =
        {
            "energia", "bateria", "consumo", "calor", "termic", "ventilador",
            "suspension", "usb", "ssd", "disco", "arranque", "segundo plano",
            "servicio", "notificacion"
        };

        // Construye los perfiles aplicando sus filtros sobre Catalog.Instance.Tweaks.
        public static List<OptimizeProfile> Build()
        {
            // A null catalog list is treated as empty, so every profile ends up with no tweaks
            // instead of throwing.
            var all = Catalog.Instance.Tweaks ?? new List<TweakDef>();

            var profiles = new List<OptimizeProfile>
            {
                new OptimizeProfile
                {
                    Key = "competitivo", Name = "Competitivo", Icon = "target", Badge = "Para jugar",
                    Tagline = "Máximos FPS y mínima latencia",
                    Description = "Ajustes de rendimiento, red, gráfica y periféricos pensados para shooters y juegos competitivos. No toca nada riesgoso.",
                    Tweaks = Select(all, CompetitiveCategories, CompetitiveKeywords, false),
                },
                new OptimizeProfile
                {
                    Key = "streaming", Name = "Streaming", Icon = "activity", Badge = "Para transmitir",
                    Tagline = "Estabilidad para grabar y transmitir",
                    Description = "Prioriza red, captura, audio y procesos de fondo para que el stream no se corte mientras jugás. No toca nada riesgoso.",
                    Tweaks = Select(all, StreamingCategories, StreamingKeywords, false),
                },
                new OptimizeProfile
                {
                    Key = "notebook", Name = "Notebook", Icon = "battery-charging", Badge = "Portátiles",
                    Tagline = "Rendimiento sin castigar la batería",
                    Description = "Ajustes de energía, disco y arranque que rinden más en portátiles, sin los cambios pensados para PCs de escritorio. No toca nada riesgoso.",
                    Tweaks = Select(all, NotebookCategories, NotebookKeywords, true),
                },
            };

            return profiles;
        }

        // Filtra solo "seguro", ignora ActionOnly, dedupea por Id. Forma parte del perfil si está
        // marcado Recommended O si su Category está en el conjunto O si matchea una palabra clave.
        // notebookProfile=true además descarta los tweaks con LaptopWarning.
        static List<TweakDef> Select(List<TweakDef> all, HashSet<string> categories, string[] keywords, bool notebookProfile)
        {
            // seen tracks Ids across the whole input case-insensitively, so "Foo" and "foo" count
            // as one tweak.
            var list = new List<TweakDef>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var tw in all)
            {
                if (tw == null || string.IsNullOrEmpty(tw.Id)) continue;
                // The Id is recorded before the risk, action and laptop checks, so the first entry
                // with a given Id decides; a later duplicate is skipped even if it would pass.
                if (!seen.Add(tw.Id)) continue;                // dedupe por Id
                if (!string.Equals(tw.Risk, "seguro", StringComparison.OrdinalIgnoreCase)) continue;    // solo seguros
                if (tw.ActionOnly) continue;

                // Modo Notebook: excluye lo marcado como riesgoso para portátiles.
                if (notebookProfile && tw.LaptopWarning) continue;

                // Recommended alone is enough; the category and keyword checks run only when
                // earlier tests missed, which avoids building the keyword text.
                bool hit = tw.Recommended;
                if (!hit && !string.IsNullOrWhiteSpace(tw.Category) && categories.Contains(tw.Category)) hit = true;
                if (!hit && MatchesKeywords(tw, keywords)) hit = true;
                if (!hit) continue;

                list.Add(tw);
            }

            // Recommended primero, después por categoría y nombre: listas definidas y estables.
            return list.OrderByDescending(t => t.Recommended).ThenBy(t => t.Category).ThenBy(t => t.Name).ToList();
        }

        // Coincidencia por PALABRAS CLAVE (sin depender de acentos): normaliza el texto con Normalize()
        // y compara con IndexOf.
        static bool MatchesKeywords(TweakDef tweak, string[] keywords)
        {
            // Null fields concatenate as empty text and null Tags becomes an empty list, so every
            // tweak yields a searchable string.
            string hay = Normalize(tweak.Name + " " + tweak.Description + " " + tweak.Category + " " +
                                   tweak.Subcategory + " " + tweak.Id + " " + string.Join(" ", tweak.Tags ?? new List<string>()));
            // Matches are substrings, not whole words: "red" is also found inside "reducir", and a
            // single hit is enough.
            foreach (var k in keywords)
                if (hay.IndexOf(k, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        // Minúsculas + quita acentos.
        static string Normalize(string text)
        {
            // Null or empty input returns an empty string, so callers never get null.
            if (string.IsNullOrEmpty(text)) return "";
            var sb = new System.Text.StringBuilder(text.Length);
            // Lowering first means the switch only needs lowercase accented letters; "Batería"
            // becomes "bateria".
            string lower = text.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                switch (c)
                {
                    case 'á': case 'à': case 'â': case 'ã': case 'ä': sb.Append('a'); break;
                    case 'é': case 'è': case 'ê': case 'ë': sb.Append('e'); break;
                    case 'í': case 'ì': case 'î': case 'ï': sb.Append('i'); break;
                    case 'ó': case 'ò': case 'ô': case 'õ': case 'ö': sb.Append('o'); break;
                    case 'ú': case 'ù': case 'û': case 'ü': sb.Append('u'); break;
                    case 'ñ': sb.Append('n'); break;
                    case 'ç': sb.Append('c'); break;
                    // Any other character, including accented letters outside this table, is
                    // copied unchanged.
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }
    }
}
