/*
 * Holds a fixed, in-memory catalog of diagnostic test definitions and the lookups over it. The
 * list is built once, when the class is first used, and every accessor reads from it. Each
 * definition has a group key, and those keys drive the rest: Groups gives the order of the
 * sections, GroupTitle and GroupIcon turn a key into a Spanish heading and an icon name, and
 * ByGroup filters the catalog down to one section. Get finds a single definition by its id, for
 * screens that already know which test to open.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DallaTo.Services.Diagnostics
{
    // ---------------------------------------------------------------------
    // Catálogo de pruebas de diagnóstico
    // ---------------------------------------------------------------------
    public static class DiagnosticsCatalog
    {
        /// <summary>
        /// Fourteen entries, each with its own Id for Get and a Group for ByGroup. An entry whose
        /// Group is not one of the five keys in Groups would only be reached through Get, or
        /// through ByGroup called with that exact key. Direction is "high", "low" or "neutral", and
        /// TestDef turns it into the better-is label. Within each section, ByGroup returns entries
        /// in the order they appear here.
        /// </summary>
        private static readonly List<TestDef> _tests = new List<TestDef>
        {
            new TestDef { Id = "mouse-hz",   Name = "Frecuencia del mouse", Group = "input",  Icon = "mouse",
                ShortDesc = "Mide el polling rate real de tu mouse.", Direction = "high",
                Description = "El polling rate es la cantidad de veces por segundo que el mouse le informa la posicion a Windows. Un mouse gamer moderno reporta entre 500 y 1000 Hz (1-2 ms de latencia).",
                Metric = "Hz", Instructions = "Inicia la medicion y mové el mouse en circulos sobre la ventana durante 4 segundos, sin hacer clics." },

            new TestDef { Id = "cps",        Name = "CPS y doble clic", Group = "input",  Icon = "mouse-pointer-click",
                ShortDesc = "Clics por segundo y deteccion de doble clic.", Direction = "high",
                Description = "Cuenta cuantos clics por segundo podes hacer y detecta si el mouse registra dobles clics involuntarios (un fallo tipico de switches desgastados).",
                Metric = "CPS", Instructions = "Hace clic lo mas rapido posible dentro del area durante 5 segundos. Tambien podes hacer dobles clics normales para medir tu mejor marca." },

            new TestDef { Id = "keyboard",   Name = "Tester de teclado", Group = "input",  Icon = "keyboard",
                ShortDesc = "Visualiza teclas y detecta ghosting.", Direction = "neutral",
                Description = "Ilumina cada tecla que presionas y cuenta cuantas teclas simultaneas registra tu teclado. Si al mantener 3 o mas teclas algunas no aparecen, tu teclado tiene ghosting.",
                Metric = "teclas", Instructions = "Presiona las teclas que quieras. Para probar ghosting mantén 3-5 teclas a la vez y observa si todas se iluminan." },

            new TestDef { Id = "gamepad",    Name = "Mando y drift", Group = "input",  Icon = "gamepad-2",
                ShortDesc = "Ejes, botones y drift de los sticks.", Direction = "high",
                Description = "Lee un mando XInput (Xbox o compatible) y muestra ejes, gatillos, botones y detecta drift: movimiento fantasma de los sticks cuando deberian estar quietos.",
                Metric = "drift", Instructions = "Conectá el mando y NO toques los sticks durante la calibracion de 3 segundos; despues move todo para comprobar que responde." },

            new TestDef { Id = "usb",        Name = "Puertos USB", Group = "ports",  Icon = "usb",
                ShortDesc = "Mouse, teclado y dispositivos USB activos.", Direction = "neutral",
                Description = "Lista los dispositivos USB conectados, su controlador y si cuelgan del chipset (Intel/AMD) o de una controladora externa, dato clave para la latencia de entrada.",
                Metric = "dispositivos", Instructions = "Se detecta automaticamente. Revisá que mouse y teclado no compartan un hub saturado y que esten en un puerto directo del chipset." },

            new TestDef { Id = "monitor",    Name = "Monitor y pixeles", Group = "display",  Icon = "monitor",
                ShortDesc = "Hz reales y test de pixeles muertos.", Direction = "high",
                Description = "Comprueba la frecuencia real configurada del monitor y abre un test a pantalla completa para detectar pixeles muertos, atascados o fugas de luz.",
                Metric = "Hz", Instructions = "Revisá los Hz detectados y usa el test a pantalla completa: teclas 1 a 5 cambian de color, ESC cierra." },

            new TestDef { Id = "reaction",   Name = "Reflejos", Group = "display",  Icon = "timer",
                ShortDesc = "Tiempo de reaccion promedio y mejor.", Direction = "low",
                Description = "Mide tu tiempo de reaccion visual en milisegundos: esperá a que el panel se ponga verde y hacé clic lo antes posible. Se promedian 5 intentos.",
                Metric = "ms", Instructions = "Hace clic para empezar, esperá el verde y hace clic lo mas rapido que puedas. Si haces clic antes, el intento se anula." },

            new TestDef { Id = "ufo",        Name = "UFO de fluidez", Group = "display",  Icon = "orbit",
                ShortDesc = "Objeto en movimiento para evaluar fluidez.", Direction = "high",
                Description = "Muestra un objeto en movimiento a 60, 120 o 144 Hz y mide los FPS reales que entrega Windows. Sirve para detectar tirones, stutter o falta de sincronizacion.",
                Metric = "FPS", Instructions = "Elegí la frecuencia objetivo y observá si el objeto se ve fluido o a saltos. Los FPS medidos son los que realmente entrega el compositor." },

            new TestDef { Id = "disk",       Name = "Velocidad de disco", Group = "perf",  Icon = "hard-drive",
                ShortDesc = "Lectura y escritura secuencial real.", Direction = "high",
                Description = "Escribe y lee un archivo temporal de 48 MB para medir la velocidad secuencial real del disco donde esta instalado Windows.",
                Metric = "MB/s", Instructions = "Inicia la prueba y no uses el disco durante la medicion. No se guarda nada: el archivo temporal se borra al finalizar." },

            new TestDef { Id = "forlexbench", Name = "ObrorenBench", Group = "perf",  Icon = "gauge",
                ShortDesc = "CPU mononucleo, multinucleo y memoria.", Direction = "high",
                Description = "Benchmark propio de rendimiento: mide calculo de CPU en un nucleo, en todos los nucleos y el ancho de banda de memoria. Genera un puntaje comparable entre equipos.",
                Metric = "puntos", Instructions = "Inicia y esperá unos segundos. Evitá usar el equipo durante la prueba para que el puntaje sea estable." },

            new TestDef { Id = "ping",       Name = "Ping por region", Group = "media",  Icon = "network",
                ShortDesc = "Latencia, jitter y perdida por servidor.", Direction = "low",
                Description = "Mide latencia minima, promedio y maxima, jitter y perdida de paquetes contra servidores de referencia (Riot LATAM, Steam, Epic, Discord, Google, Cloudflare y mas).",
                Metric = "ms", Instructions = "Elegí un servidor o region y ejecuta la prueba. Lo ideal para gaming es menos de 40 ms con jitter bajo y 0% de perdida." },

            new TestDef { Id = "audio",      Name = "Audio estéreo", Group = "media",  Icon = "volume-2",
                ShortDesc = "Canales izquierdo/derecho y barrido.", Direction = "neutral",
                Description = "Reproduce tonos de prueba en el canal izquierdo, derecho y un barrido de frecuencias para comprobar que el audio suena parejo y sin canales invertidos.",
                Metric = "canales", Instructions = "Usá auriculares y reproduce cada tono. Verificá que el canal izquierdo suene a la izquierda y que el barrido no tenga cortes." },

            new TestDef { Id = "mic",        Name = "Micrófono", Group = "media",  Icon = "mic",
                ShortDesc = "Nivel de entrada en vivo.", Direction = "neutral",
                Description = "Captura el nivel del micrófono predeterminado y lo muestra en tiempo real. Sirve para detectar microfonos mudos, con ganancia muy baja o con ruido de fondo.",
                Metric = "%", Instructions = "Hablá o soplá cerca del micrófono. Si el medidor no se mueve, revisá el permiso de microfono de Windows o el dispositivo predeterminado." },

            new TestDef { Id = "camera",     Name = "Cámara", Group = "media",  Icon = "camera",
                ShortDesc = "Deteccion de camaras y guia de prueba.", Direction = "neutral",
                Description = "Detecta las camaras instaladas y te guia para abrir la app Camara de Windows y comprobar enfoque, exposicion y colores. Ademas resume las recomendaciones para streaming.",
                Metric = "camaras", Instructions = "Revisá que tu camara aparezca en la lista y usa el boton para abrir la app Camara de Windows." }
        };

        /// <summary>
        /// Returns the shared list itself, not a copy, so any change a caller makes to it (adding,
        /// removing or reordering) is seen by Get, ByGroup and every later caller.
        /// </summary>
        public static List<TestDef> Tests { get { return _tests; } }

        /// <summary>
        /// Matches the id ignoring case, so "MOUSE-HZ" finds "mouse-hz". It returns null when
        /// nothing matches, including for a null id, and it returns the first match if two ids ever
        /// repeat.
        /// </summary>
        public static TestDef Get(string id)
        {
            return _tests.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Builds a new list on every read, so callers may change the result without touching the
        /// catalog. This order (input, display, perf, media, ports) is the section order, and it
        /// differs from the catalog's own order, where the usb entry sits right after the input
        /// entries.
        /// </summary>
        public static List<string> Groups
        {
            get { return new List<string> { "input", "display", "perf", "media", "ports" }; }
        }

        /// <summary>
        /// Uses an exact, case-sensitive match. An unknown key such as "Input" comes back
        /// unchanged, so a heading is still shown, and a null key returns null.
        /// </summary>
        public static string GroupTitle(string group)
        {
            switch (group)
            {
                case "input": return "Precision de entrada";
                case "display": return "Pantalla, reflejos y fluidez";
                case "perf": return "Rendimiento del equipo";
                case "media": return "Red, audio y camara";
                case "ports": return "Conectividad";
                default: return group;
            }
        }

        /// <summary>
        /// Uses the same case-sensitive keys as GroupTitle. Unlike GroupTitle, an unknown key or
        /// null falls back to one fixed icon name instead of echoing the input.
        /// </summary>
        public static string GroupIcon(string group)
        {
            switch (group)
            {
                case "input": return "mouse";
                case "display": return "monitor";
                case "perf": return "gauge";
                case "media": return "wifi";
                case "ports": return "usb";
                default: return "flask-conical";
            }
        }

        /// <summary>
        /// The == here is ordinal and case-sensitive, so ByGroup("Input") returns an empty list
        /// even though Get matches ids ignoring case. The result is a new list in catalog order;
        /// for example, "perf" yields disk and then forlexbench.
        /// </summary>
        public static List<TestDef> ByGroup(string group)
        {
            return _tests.Where(t => t.Group == group).ToList();
        }
    }
}
