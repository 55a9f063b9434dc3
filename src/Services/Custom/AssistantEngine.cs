/*
 * Answers a chat message with a canned reply chosen by keyword rules, and suggests catalog tweaks
 * the user has not applied yet. Respond normalizes the input and walks an ordered chain of topic
 * checks; the first match builds an AssistantReply through chained Action, Special and Suggest
 * calls. If no topic matches, the longer words of the message feed a scored free search over the
 * catalog, and if that finds nothing a fixed help reply is returned. The catalog helpers read the
 * Catalog.Instance and AppState.Instance singletons on every call and keep no state here. Both
 * sides of every comparison go through Normalize, so matching ignores case and accents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DallaTo.Core;

namespace DallaTo.Services.Custom
{
    /// <summary>
    /// Motor del asistente Obroren. Lógica determinista y rápida:
    /// interpreta lo que escribe el usuario con reglas por intención y
    /// palabras clave, consulta las respuestas precargadas y utiliza el catálogo
    /// para entregar una recomendación concreta. Todo es local y
    /// offline: no se llama a IA externas ni se envía nada a internet.
    /// </summary>
    public static class AssistantEngine
    {
        /// <summary>Sugerencias rápidas que se muestran como chips sobre la entrada.</summary>
        public static readonly string[] Chips = new[]
        {
            "Mejorar FPS", "Bajar ping", "Limpiar disco", "Deshacer cambios",
            "Modo Juego", "Mi PC va lento", "Configurar teclado y mouse", "Crear punto de restauracion"
        };

        /// <summary>
        /// Every path returns a newly built reply, so callers never get null; the first rule that
        /// matches decides the whole answer.
        /// </summary>
        public static AssistantReply Respond(string input)
        {
            // Null becomes empty, and Normalize lowercases and strips accents, so "Más FPS"
            // reaches the rules as "mas fps".
            string q = Normalize(input ?? "");
            // Only an empty string stops here: whitespace is not trimmed, so an input of spaces
            // matches no rule, yields no search tokens and falls through to the help reply at the
            // end.
            if (q.Length == 0)
                return IntroReply("Escribi lo que necesitas o eleji una sugerencia de arriba.");

            // Cortesías y conversación
            if (Has(q, "gracias", "genial", "perfecto", "buenisimo", "crack"))
                return new AssistantReply
                {
                    Text = "De nada. Si necesitas otra cosa, estoy aca.\nTip: podes pedirme \"mejorar fps\", \"bajar ping\" o \"deshacer cambios\"."
                };
            // Greetings are checked after thanks, so "hola, gracias" gets the thanks reply;
            // "ayuda" and "como funciona" also land on the intro.
            if (Has(q, "hola", "buenas", "buenos dias", "buenas tardes", "buenas noches", "que tal", "hey", "ayuda", "que podes hacer", "que puedes hacer", "como funciona"))
                return IntroReply();

            // Restauración / copias
            if (HasAny(q, "punto de restauracion", "punto de restauración", "restauracion", "restauración", "restaurar sistema", "checkpoint"))
                return new AssistantReply
                {
                    Text = "Crear un punto de restauracion antes de tocar el sistema es la mejor red de seguridad.\nPuedo crearlo ahora mismo en segundo plano; tambien podes verlos en Backups y deshacer."
                }
                .Special("Crear punto de restauracion", "history", "restorepoint")
                .Action("Ir a Backups y deshacer", "rotate-ccw", "backups")
                .Action("Ver tweaks aplicados", "sliders-horizontal", "tweaks");

            // Topic checks are ordered: a query with both "restauracion" and "deshacer" gets the
            // restore-point reply. Put more specific topics before broader ones, since "lag"
            // matches inside many other words.
            if (HasAny(q, "deshacer", "revertir", "volver atras", "volver atrás", "deshacer todo", "revertir todo", "arrepentir"))
                return new AssistantReply
                {
                    Text = "Todos los tweaks se pueden deshacer: cada cambio guarda un backup del registro original.\nEn Backups y deshacer ves la lista de cambios y podes revertir uno o todos."
                }
                .Action("Ir a Backups y deshacer", "history", "backups")
                .Action("Ver mis tweaks aplicados", "rotate-ccw", "tweaks");

            // Rendimiento / FPS
            if (HasAny(q, "fps", "frametime", "tirones", "stutter", "fluidez", "rendimiento en juegos", "mas fps", "más fps", "laguea"))
                return new AssistantReply
                {
                    Text = "Para ganar FPS y estabilidad hay tres frentes: latencia de entrada, prioridad del juego y tareas de fondo.\nTe sugiero estos tweaks seguros del catalogo (ninguno es riesgoso):"
                }
                .Suggest(CategoryTweaks("Rendimiento FPS", 4), 4)
                .Suggest(SearchTweaks(new[] { "fps", "latencia", "juego" }, 2), 4)
                .Action("Optimizar todo (perfil Competitivo)", "zap", "optimizeall")
                .Action("Abrir catalogo de tweaks", "sliders-horizontal", "tweaks")
                .Action("Optimizar grafica", "monitor-cog", "gpu");

            // Red / ping
            if (HasAny(q, "ping", "latencia", "wifi", "wi-fi", "internet", "paquetes", "dns", "lag") || System.Text.RegularExpressions.Regex.IsMatch(q, @"\bred(es)?\b"))
                return new AssistantReply
                {
                    Text = "Un ping alto casi siempre se arregla en red y DNS. Empeza por estos ajustes seguros:\nDesactiva tambien la telemetria de red y revisa el driver del adaptador."
                }
                .Suggest(CategoryTweaks("Red y WiFi", 4), 4)
                .Suggest(SearchTweaks(new[] { "ping", "dns", "tcp" }, 2), 4)
                .Action("Ver tweaks de Red y WiFi", "wifi", "tweaks")
                .Action("Abrir arreglos de red", "wrench", "fixes")
                .Action("Probar mi ping", "activity", "tests");

            // Disco / almacenamiento
            if (HasAny(q, "limpiar", "basura", "disco lleno", "sin espacio", "espacio", "cache", "caché", "temporal", "almacenamiento"))
                return new AssistantReply
                {
                    Text = "Puedo ayudarte a liberar espacio: la pagina de Limpieza analiza temporales, cache de Windows Update, Prefetch, papelera y miniatura.\nAntes de limpiar, conviene crear un punto de restauracion."
                }
                .Suggest(CategoryTweaks("Almacenamiento", 3), 4)
                .Action("Abrir Limpieza y reparar", "sparkles", "cleaner")
                .Special("Crear punto de restauracion", "history", "restorepoint")
                .Action("Ver tweaks de almacenamiento", "hard-drive", "tweaks");

            // Modo juego / perfiles
            if (HasAny(q, "modo juego", "game mode", "perfil de juego", "auto juego", "automatico al jugar"))
                return new AssistantReply
                {
                    Text = "El Modo Juego detecta cuando abris un juego y aplica su perfil de tweaks automaticamente; al cerrar, revierte solo lo que aplico.\nTambien puede cerrar apps de fondo que te roban recursos."
                }
                .Suggest(CategoryTweaks("Priorizar juegos", 3), 4)
                .Action("Abrir Modo Juego", "gamepad-2", "gamemode")
                .Action("Ver catalogo de tweaks", "sliders-horizontal", "tweaks");

            // Diagnóstico / lentitud
            if (HasAny(q, "lento", "lenta", "va mal", "trabado", "rendimiento bajo", "pc vieja", "se tilda") || (HasAny(q, "tarda") && !HasAny(q, "tarda en arrancar")))
                return new AssistantReply
                {
                    Text = "Cuando la PC va lenta lo primero es medir: CPU, RAM, disco y temperatura. Despues aplicar ajustes seguros.\nHace un chequeo completo y te digo que esta frenando el equipo."
                }
                .Action("Hacer chequeo de PC", "stethoscope", "diagnose")
                .Action("Optimizar todo", "zap", "optimizeall")
                .Action("Revisar inicio y apps", "power", "startup")
                .Suggest(RecommendedTweaks(3), 3);

            // Periféricos
            if (HasAny(q, "teclado", "mouse", "raton", "ratón", "sensibilidad", "dpi", "gamepad", "usb", "audio", "microfono", "micrófono") || StartsWord(q, "mando"))
                return new AssistantReply
                {
                    Text = "En Pruebas hay tests reales de teclado, mouse (Hz y CPS), mandos con drift, puertos USB y audio.\nPara mouse y teclado tambien hay tweaks de perifericos que reducen latencia."
                }
                .Suggest(CategoryTweaks("Periféricos", 3), 4)
                .Action("Abrir Pruebas", "flask-conical", "tests")
                .Action("Ver tweaks de perifericos", "mouse", "tweaks")
                .Action("Abrir Obroren Games", "target", "games");

            // Setup de teclado/mouse detectado por palabras sueltas
            if (HasAny(q, "tecla", "keyboard") && !HasAny(q, "teclado"))
                return new AssistantReply { Text = "Puedo mostrarte tests de teclado (ghosting, CPS) y utilidades de juego." }
                    .Action("Abrir Pruebas", "flask-conical", "tests");

            // Personalización visual
            if (HasAny(q, "color", "apariencia", "fondo", "oscuro", "claro", "oled", "personalizar la app") || StartsWord(q, "tema"))
                return new AssistantReply
                {
                    Text = "En Personalizar podes cambiar tema (Oscuro, OLED, Medianoche, Carmesi, Claro), color de acento, fondo y densidad.\nTodo se aplica en vivo y queda guardado."
                }
                .Action("Personalizar la app", "palette", "customize")
                .Action("Ver mi perfil", "user", "profile");

            // Perfil / niveles / compartir
            if (HasAny(q, "perfil", "nivel", "logros", "experiencia", "puntos", "compartir configuracion", "compartir configuración") || StartsWord(q, "xp"))
                return new AssistantReply
                {
                    Text = "El perfil es local: subis de nivel aplicando tweaks y usando la app. Tambien podes exportar tu configuracion como archivo o codigo para compartirla."
                }
                .Action("Abrir mi perfil", "user", "profile")
                .Action("Personalizar la app", "palette", "customize");

            // Ajustes de la app
            if (HasAny(q, "idioma", "iniciar con windows", "bandeja", "actualizacion", "actualización", "update", "retencion", "retención", "borrar datos"))
                return new AssistantReply
                {
                    Text = "En Ajustes estan el idioma, el arranque con Windows, minimizar a bandeja, retencion de backups y el chequeo de actualizaciones."
                }
                .Action("Abrir Ajustes", "settings", "settings")
                .Action("Acerca de Obroren", "info", "about");

            // Acerca de
            if (HasAny(q, "acerca", "creditos", "créditos", "licencia", "quien hizo", "quién hizo", "version", "versión"))
                return new AssistantReply
                {
                    Text = "DallaTo es una app propia de optimizacion para Windows. En Acerca de estan los creditos, la licencia y el changelog."
                }
                .Action("Abrir Acerca de", "info", "about");

            // GPU / drivers
            if (HasAny(q, "gpu", "grafica", "gráfica", "nvidia", "amd", "intel", "driver de video", "vsync", "g-sync", "freesync", "hags", "shader"))
                return new AssistantReply
                {
                    Text = "En Optimizar grafica podes aplicar ajustes reales de NVIDIA y AMD (baja latencia, VSync, HAGS, telemetria y mas) con backup del estado previo."
                }
                .Suggest(CategoryTweaks("Gráfica (GPU)", 3), 4)
                .Action("Optimizar grafica", "monitor-cog", "gpu")
                .Action("Ver tweaks de GPU", "gpu", "tweaks");

            // Privacidad
            if (HasAny(q, "privacidad", "telemetria", "telemetría", "espia", "espía", "rastreo", "datos personales", "cortana", "publicidad"))
                return new AssistantReply
                {
                    Text = "Estos ajustes reducen telemetria y publicidad de Windows sin romper el sistema. Todos son reversibles."
                }
                .Suggest(CategoryTweaks("Privacidad", 4), 4)
                .Action("Ver tweaks de privacidad", "shield-check", "tweaks");

            // Inicio
            if (HasAny(q, "inicio", "arranque", "startup", "programas que arrancan", "tarda en arrancar", "boot"))
                return new AssistantReply
                {
                    Text = "En Inicio y apps ves todo lo que arranca con Windows, su impacto y podes activarlo o desactivarlo; abajo tambien hay un desinstalador con limpieza de restos."
                }
                .Action("Abrir Inicio y apps", "power", "startup")
                .Action("Ver tweaks de segundo plano", "layers", "tweaks");

            // Backups / historial
            if (HasAny(q, "backup", "respaldo", "copia de seguridad", "restaurar valores"))
                return new AssistantReply
                {
                    Text = "Cada tweak aplicado guarda un backup exacto del registro. En Backups podes revertir uno o deshacer todo."
                }
                .Action("Abrir Backups", "history", "backups")
                .Special("Crear punto de restauracion", "history", "restorepoint");

            // Búsqueda libre: palabras largas de la consulta contra nombre/categoría/subcategoría/descripción.
            var tokens = q.Split(new[] { ' ', ',', '.', ';', ':', '!', '?', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                          .Where(w => w.Length >= 4).ToList();
            // The tokens are the words of at least four characters, so "optimizar mi conexion"
            // searches "optimizar" and "conexion" and drops "mi"; SearchTweaks then also removes
            // duplicates.
            var found = SearchTweaks(tokens, 4);
            // This is reached only when no topic rule matched; an empty result falls through to
            // the help reply below.
            if (found.Count > 0)
                return new AssistantReply
                {
                    Text = "Encontre estos ajustes en el catalogo que pueden servirte:"
                }
                .Suggest(found, 4)
                .Action("Abrir catalogo de tweaks", "sliders-horizontal", "tweaks");

            // Each sample phrase listed here, once normalized, is caught by one of the topic rules
            // above, so the user can copy any of them and get a real answer.
            return new AssistantReply
            {
                Text = "No estoy seguro de haber entendido. Proba con algo como:\n"
                     + "• \"mejorar fps\"\n• \"bajar ping\"\n• \"limpiar disco\"\n• \"deshacer cambios\"\n"
                     + "• \"modo juego\"\n• \"mi pc va lento\"\n• \"personalizar la app\"\n• \"crear punto de restauracion\""
            }
            .Action("Ver catalogo de tweaks", "sliders-horizontal", "tweaks")
            .Action("Chequeo de PC", "stethoscope", "diagnose")
            .Action("Abrir Ajustes", "settings", "settings");
        }

        // ---------------------------------------------------------- respuestas base

        private static AssistantReply IntroReply(string extra = null)
        {
            // This is the base intro text; Respond uses it both for greetings and for empty input.
            var text =
                "Hola, soy el asistente de DallaTo. Funciono offline, sin enviar nada a internet.\n" +
                "Puedo recomendarte tweaks del catalogo, aplicarlos por vos y llevarte a la pagina justa.";
            // A non-empty extra line goes before the greeting, so the empty-input hint is the
            // first thing shown.
            if (!string.IsNullOrEmpty(extra)) text = extra + "\n" + text;
            // The "Mejorar FPS" action opens "optimizeall", the same target as the
            // competitive-profile action in the FPS reply.
            return new AssistantReply { Text = text }
                .Action("Mejorar FPS", "zap", "optimizeall")
                .Action("Chequeo de PC", "stethoscope", "diagnose")
                .Action("Personalizar la app", "palette", "customize")
                .Special("Crear punto de restauracion", "history", "restorepoint");
        }

        // ---------------------------------------------------------- coincidencias

        /// <summary>True si el texto ya normalizado contiene alguna de las palabras/frases dadas.</summary>
        private static bool Has(string query, params string[] words)
        {
            // Matching is plain substring search, not whole words, so "ping" also fires inside
            // "shopping"; rules that need word boundaries use StartsWord or a regex instead.
            foreach (var w in words)
            {
                // Keywords are normalized on every call, so an accented keyword and its plain
                // spelling match the same queries.
                string k = Normalize(w);
                // Empty keywords are skipped because Contains("") is always true and would make
                // any rule fire.
                if (k.Length > 0 && query.Contains(k)) return true;
            }
            // This returns false when no words are given or none of them occur in the query.
            return false;
        }

        /// <summary>
        /// HasAny is the same as Has, and Respond uses the two names interchangeably.
        /// </summary>
        private static bool HasAny(string query, params string[] words) => Has(query, words);

        /// <summary>True si la palabra aparece al comienzo de una palabra del texto.</summary>
        private static bool StartsWord(string query, string word)
        {
            // Each occurrence is found with ordinal search, starting one past the previous hit.
            // Only the start of the word is checked, so "mando" matches "mandos" but not
            // "comando", and "tema" does not match "sistema". The word itself is not normalized,
            // so callers pass it already lowercase and without accents.
            for (int i = query.IndexOf(word, StringComparison.Ordinal); i >= 0; i = query.IndexOf(word, i + 1, StringComparison.Ordinal))
                if (i == 0 || !char.IsLetter(query[i - 1])) return true;
            // No occurrence starts a word.
            return false;
        }

        // ---------------------------------------------------------- busqueda en catalogo

        /// <summary>Tweaks recomendados (no riesgosos) de una categoría, sin los ya aplicados.</summary>
        private static List<TweakDef> CategoryTweaks(string category, int max)
        {
            // Any exception from the catalog or the app state is logged and turned into an empty
            // list, so the reply is still shown, just without suggestions.
            try
            {
                // The category filter is a substring test on the normalized name, so "Gráfica
                // (GPU)" is compared as "grafica (gpu)".
                var needle = Normalize(category);
                // Risky and already applied tweaks are dropped. Tweaks whose risk is "seguro" come
                // first, and within each group recommended ones come before the rest (true sorts
                // above false when descending). The first max are kept.
                return Catalog.Instance.Tweaks
                    .Where(t => t.Risk != "riesgoso")
                    .Where(t => Normalize(t.Category).Contains(needle))
                    .Where(t => !AppState.Instance.IsApplied(t.Id))
                    .OrderBy(t => t.Risk == "seguro" ? 0 : 1)
                    .ThenByDescending(t => t.Recommended)
                    .Take(max)
                    .ToList();
            }
            catch (Exception ex)
            {
                // The message is logged as a warning and the reply continues without these
                // suggestions.
                Log.Warn("Asistente catalogo: " + ex.Message);
                // An empty list adds nothing to the reply.
                return new List<TweakDef>();
            }
        }

        /// <summary>Tweaks recomendados seguros, aún no aplicados.</summary>
        private static List<TweakDef> RecommendedTweaks(int max)
        {
            // Unlike the other two helpers, failures here are swallowed without logging.
            try
            {
                // No sorting is done here, so the first max tweaks in catalog order that are
                // recommended, "seguro" and not yet applied are returned.
                return Catalog.Instance.Tweaks
                    .Where(t => t.Recommended && t.Risk == "seguro" && !AppState.Instance.IsApplied(t.Id))
                    .Take(max)
                    .ToList();
            }
            catch { return new List<TweakDef>(); }
        }

        /// <summary>
        /// Búsqueda libre: coincide palabras clave (ya normalizadas) contra nombre,
        /// categoría, subcategoría y descripción. Devuelve hasta <paramref name="max"/>
        /// tweaks no aplicados y no riesgosos, el mejor puntuado primero.
        /// </summary>
        private static List<TweakDef> SearchTweaks(IEnumerable<string> keywords, int max)
        {
            try
            {
                var scored = new List<KeyValuePair<TweakDef, int>>();
                // Keys are normalized, kept only if at least three characters long, and
                // deduplicated, so {"fps","latencia","juego"} passes whole and a repeated word
                // counts once.
                var keys = keywords.Where(k => !string.IsNullOrWhiteSpace(k)).Select(Normalize).Where(k => k.Length >= 3).Distinct().ToList();
                // If no usable key is left, the catalog is not scanned at all.
                if (keys.Count == 0) return new List<TweakDef>();

                // The whole catalog is scanned on every call, and each tweak is scored on its own.
                foreach (var t in Catalog.Instance.Tweaks)
                {
                    // Risky tweaks are never suggested, whatever their score.
                    if (t.Risk == "riesgoso") continue;
                    // Tweaks already applied are left out, so the same tweak is not suggested
                    // again once it is active.
                    if (AppState.Instance.IsApplied(t.Id)) continue;

                    // The fields are normalized the same way as the keys, so substring tests
                    // ignore accents and case.
                    var name = Normalize(t.Name);
                    var desc = Normalize(t.Description);
                    var cat  = Normalize(t.Category);
                    var sub  = Normalize(t.Subcategory);

                    // Each key adds to the score on its own for every field it appears in.
                    int score = 0;
                    foreach (var k in keys)
                    {
                        // The name weighs most: one key found in both the name and the description
                        // adds 6 + 2 = 8.
                        if (name.Contains(k)) score += 6;
                        if (sub.Contains(k))  score += 3;
                        if (cat.Contains(k))  score += 2;
                        if (desc.Contains(k)) score += 2;
                    }
                    // Tweaks with no keyword hit are skipped before the bonus, so being
                    // recommended alone never qualifies a tweak.
                    if (score == 0) continue;
                    // A recommended tweak gets 2 extra points, enough to break a tie against a
                    // single description or category hit.
                    if (t.Recommended) score += 2;
                    scored.Add(new KeyValuePair<TweakDef, int>(t, score));
                }

                // Results are sorted by score, highest first, and then "seguro" before other risk
                // levels. For example, a name hit plus the recommended bonus (8) ranks above a
                // tweak that matches only category and description (4). Ties beyond that keep
                // catalog order, because OrderBy is stable.
                return scored
                    .OrderByDescending(p => p.Value)
                    .ThenBy(p => p.Key.Risk == "seguro" ? 0 : 1)
                    .Select(p => p.Key)
                    .Take(max)
                    .ToList();
            }
            catch (Exception ex)
            {
                // Errors from the catalog or the app state are logged, and the search returns
                // nothing.
                Log.Warn("Asistente busqueda: " + ex.Message);
                // An empty result makes Respond fall back to its help reply, or leaves a topic
                // reply without these extra suggestions.
                return new List<TweakDef>();
            }
        }

        /// <summary>Minúsculas sin tildes ni diéresis, para comparar texto libre.</summary>
        private static string Normalize(string text)
        {
            // Null and empty both become "", which Has then treats as a keyword to skip.
            if (string.IsNullOrEmpty(text)) return "";
            // The text is lowercased with invariant culture before decomposition, so results do
            // not depend on the machine's locale.
            var lower = text.ToLowerInvariant();
            var sb = new System.Text.StringBuilder(lower.Length);
            // FormD splits a letter with an accent into the base letter plus a combining mark, so
            // "á" becomes "a" followed by a separate accent mark.
            string formD = lower.Normalize(System.Text.NormalizationForm.FormD);
            for (int i = 0; i < formD.Length; i++)
            {
                char c = formD[i];
                var uc = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                // Dropping the non-spacing marks turns "ñ" into "n" and "ü" into "u"; the string
                // is not recomposed afterwards.
                if (uc != System.Globalization.UnicodeCategory.NonSpacingMark) sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
