using System.Collections.Generic;

namespace DallaTo.Services.Games
{
    /// <summary>Catalogos estaticos de Entretenimiento / Juegos: presets de mira,
    /// modos de entrenamiento, sensibilidades, listas de ayuda y textos de practica.</summary>
    public static class GamesData
    {
        // —— Miras: presets disponibles ——
        public static readonly List<CrosshairPreset> CrosshairPresets = new List<CrosshairPreset>
        {
            new CrosshairPreset { Key = "punto", Name = "Punto", Shape = CrosshairShape.Dot, Size = 2, Thickness = 2, Gap = 0, Dot = true },
            new CrosshairPreset { Key = "cruz", Name = "Cruz", Shape = CrosshairShape.Cross, Size = 10, Thickness = 2, Gap = 3, Dot = false },
            new CrosshairPreset { Key = "cruz-gruesa", Name = "Cruz gruesa", Shape = CrosshairShape.CrossThick, Size = 10, Thickness = 4, Gap = 2, Dot = false },
            new CrosshairPreset { Key = "cruz-fina", Name = "Cruz fina", Shape = CrosshairShape.CrossThin, Size = 12, Thickness = 1, Gap = 2, Dot = false },
            new CrosshairPreset { Key = "cruz-larga", Name = "Cruz larga", Shape = CrosshairShape.CrossLong, Size = 18, Thickness = 2, Gap = 3, Dot = false },
            new CrosshairPreset { Key = "cruz-clasica", Name = "Cruz clasica", Shape = CrosshairShape.CrossClassic, Size = 11, Thickness = 2, Gap = 4, Dot = true },
            new CrosshairPreset { Key = "t", Name = "T", Shape = CrosshairShape.TShape, Size = 12, Thickness = 2, Gap = 2, Dot = false },
            new CrosshairPreset { Key = "t-invertida", Name = "T invertida", Shape = CrosshairShape.TInverted, Size = 12, Thickness = 2, Gap = 2, Dot = false },
            new CrosshairPreset { Key = "chevron", Name = "Chevron", Shape = CrosshairShape.Chevron, Size = 10, Thickness = 2, Gap = 2, Dot = false },
            new CrosshairPreset { Key = "circulo", Name = "Circulo", Shape = CrosshairShape.Circle, Size = 9, Thickness = 2, Gap = 0, Dot = false },
            new CrosshairPreset { Key = "circulo-punto", Name = "Circulo + punto", Shape = CrosshairShape.CircleDot, Size = 10, Thickness = 2, Gap = 0, Dot = true },
            new CrosshairPreset { Key = "aro-doble", Name = "Aro doble", Shape = CrosshairShape.DoubleRing, Size = 11, Thickness = 2, Gap = 0, Dot = false },
            new CrosshairPreset { Key = "rombo", Name = "Rombo", Shape = CrosshairShape.Diamond, Size = 9, Thickness = 2, Gap = 0, Dot = false },
            new CrosshairPreset { Key = "x", Name = "X", Shape = CrosshairShape.XShape, Size = 9, Thickness = 2, Gap = 2, Dot = false },
            new CrosshairPreset { Key = "x-gruesa", Name = "X gruesa", Shape = CrosshairShape.XThick, Size = 10, Thickness = 4, Gap = 2, Dot = false },
            new CrosshairPreset { Key = "cuadrado", Name = "Cuadrado", Shape = CrosshairShape.Square, Size = 9, Thickness = 2, Gap = 0, Dot = false },
            new CrosshairPreset { Key = "esquinas", Name = "Esquinas", Shape = CrosshairShape.Corners, Size = 12, Thickness = 2, Gap = 5, Dot = false },
            new CrosshairPreset { Key = "triangulo", Name = "Triangulo", Shape = CrosshairShape.Triangle, Size = 10, Thickness = 2, Gap = 1, Dot = false },
            new CrosshairPreset { Key = "flecha", Name = "Flecha", Shape = CrosshairShape.Arrow, Size = 10, Thickness = 2, Gap = 0, Dot = false },
            new CrosshairPreset { Key = "cruz-punto", Name = "Cruz + punto", Shape = CrosshairShape.CrossDot, Size = 11, Thickness = 2, Gap = 4, Dot = true },
            new CrosshairPreset { Key = "aro-cruz", Name = "Aro + cruz", Shape = CrosshairShape.RingCross, Size = 12, Thickness = 2, Gap = 5, Dot = false },
            new CrosshairPreset { Key = "lineas-h", Name = "Lineas H", Shape = CrosshairShape.HLines, Size = 12, Thickness = 2, Gap = 3, Dot = false },
            new CrosshairPreset { Key = "lineas-v", Name = "Lineas V", Shape = CrosshairShape.VLines, Size = 12, Thickness = 2, Gap = 3, Dot = false },
            new CrosshairPreset { Key = "sniper", Name = "Sniper", Shape = CrosshairShape.Sniper, Size = 16, Thickness = 1, Gap = 6, Dot = true }
        };

        // —— Aim trainer: modos disponibles ——
        public static readonly List<AimModeInfo> AimModes = new List<AimModeInfo>
        {
            new AimModeInfo { Key = "gridshot", Name = "Gridshot", Icon = "grid-3x3", Description = "Varios blancos fijos: reacciona rapido y encadena clics." },
            new AimModeInfo { Key = "flick", Name = "Flick", Icon = "move", Description = "Un blanco lejos a la vez: mide tu velocidad de flick." },
            new AimModeInfo { Key = "tracking", Name = "Tracking", Icon = "activity", Description = "Sigue con la mira un blanco en movimiento." },
            new AimModeInfo { Key = "micro", Name = "Micro-ajustes", Icon = "crosshair", Description = "Blancos chicos cerca del centro: control fino." },
            new AimModeInfo { Key = "reflex", Name = "Reflex", Icon = "zap", Description = "El blanco aparece de golpe: mide tu tiempo de reaccion." },
            new AimModeInfo { Key = "precision", Name = "Precision", Icon = "target", Description = "Cuenta la distancia al centro de cada blanco." },
            new AimModeInfo { Key = "freestyle", Name = "Freestyle", Icon = "sparkles", Description = "Mezcla de todos los modos, sin pausa." }
        };

        // —— Conversor de sensibilidad: yaw de cada juego y precision de salida ——
        public static readonly List<SensGame> SensGames = new List<SensGame>
        {
            new SensGame { Id = "cs2", Name = "Counter-Strike 2", Yaw = 0.022, Decimals = 2 },
            new SensGame { Id = "valorant", Name = "Valorant", Yaw = 0.07, Decimals = 3 },
            new SensGame { Id = "apex", Name = "Apex Legends", Yaw = 0.022, Decimals = 2 },
            new SensGame { Id = "ow2", Name = "Overwatch 2", Yaw = 0.0066, Decimals = 2 },
            new SensGame { Id = "fortnite", Name = "Fortnite", Yaw = 0.005555, Decimals = 1, Suffix = "%" },
            new SensGame { Id = "cod", Name = "Call of Duty", Yaw = 0.0066, Decimals = 2 },
            new SensGame { Id = "tf2", Name = "TF2 / Source", Yaw = 0.022, Decimals = 2 },
            new SensGame { Id = "quake", Name = "Quake Champions", Yaw = 0.022, Decimals = 3 },
            new SensGame { Id = "r6", Name = "Rainbow Six Siege", Yaw = 0.00573, Decimals = 2, Aprox = true },
            new SensGame { Id = "pubg", Name = "PUBG: Battlegrounds", Yaw = 0.0025, Decimals = 2, Aprox = true }
        };

        // —— Modo juego: apps de fondo que se pueden cerrar ——
        public static readonly List<BackgroundApp> BackgroundApps = new List<BackgroundApp>
        {
            new BackgroundApp { Process = "OneDrive", Name = "OneDrive" },
            new BackgroundApp { Process = "ms-teams", Name = "Microsoft Teams" },
            new BackgroundApp { Process = "Teams", Name = "Microsoft Teams (personal)" },
            new BackgroundApp { Process = "PhoneExperienceHost", Name = "Tu telefono" },
            new BackgroundApp { Process = "YourPhone", Name = "Tu telefono (viejo)" },
            new BackgroundApp { Process = "Widgets", Name = "Widgets de Windows" },
            new BackgroundApp { Process = "WidgetService", Name = "Servicio de widgets" },
            new BackgroundApp { Process = "SearchApp", Name = "Busqueda de Windows" },
            new BackgroundApp { Process = "Cortana", Name = "Cortana" },
            new BackgroundApp { Process = "GameBar", Name = "Xbox Game Bar" }
        };

        // —— Comandos de consola: referencia CS2 ——
        public static readonly List<Cs2Command> Cs2Commands = new List<Cs2Command>
        {
            // HUD y estadisticas
            new Cs2Command { Group = "HUD y estadisticas", Cmd = "cl_showfps 1", Description = "Muestra un contador de FPS. Usa 2 para ver tambien CPU/GPU frame time, o 0 para ocultarlo." },
            new Cs2Command { Group = "HUD y estadisticas", Cmd = "net_graph 1", Description = "Muestra el grafico de red: ping, choke, loss y tickrate en tiempo real." },
            new Cs2Command { Group = "HUD y estadisticas", Cmd = "r_show_build_info 0", Description = "Oculta el numero de version/build que aparece en una esquina." },
            new Cs2Command { Group = "HUD y estadisticas", Cmd = "cl_disablefreezecam 1", Description = "Desactiva la camara de congelado que aparece al morir." },

            // Rendimiento
            new Cs2Command { Group = "Rendimiento", Cmd = "fps_max 0", Description = "Saca el limite de FPS propio del juego (0 = sin limite)." },
            new Cs2Command { Group = "Rendimiento", Cmd = "fps_max 240", Description = "Limita los FPS a 240 para estabilizar el frametime." },
            new Cs2Command { Group = "Rendimiento", Cmd = "mat_monitorgamma 1.8", Description = "Ajusta el brillo/gamma dentro del juego sin tocar Windows." },
            new Cs2Command { Group = "Rendimiento", Cmd = "r_drawparticles 0", Description = "Oculta las particulas (humo decorativo, chispas) para ganar FPS." },
            new Cs2Command { Group = "Rendimiento", Cmd = "cl_disable_ragdolls 1", Description = "Desactiva los ragdolls de los cadaveres." },

            // Mira
            new Cs2Command { Group = "Mira", Cmd = "cl_crosshairsize 3", Description = "Cambia el tamano de la mira. Numeros mas chicos = mira mas chica." },
            new Cs2Command { Group = "Mira", Cmd = "cl_crosshairthickness 1", Description = "Grosor de las lineas de la mira." },
            new Cs2Command { Group = "Mira", Cmd = "cl_crosshairgap -2", Description = "Separacion entre las lineas de la mira (acepta negativos)." },
            new Cs2Command { Group = "Mira", Cmd = "cl_crosshairdot 1", Description = "Muestra un punto en el centro de la mira." },
            new Cs2Command { Group = "Mira", Cmd = "cl_crosshaircolor 5", Description = "Color de la mira: 0 rojo, 1 verde, 2 amarillo, 3 azul, 4 celeste, 5 personalizado." },
            new Cs2Command { Group = "Mira", Cmd = "cl_crosshaircolor_r 0; cl_crosshaircolor_g 255; cl_crosshaircolor_b 255", Description = "Mira celeste personalizada (0-255 por canal)." },
            new Cs2Command { Group = "Mira", Cmd = "cl_crosshair_drawoutline 1", Description = "Contorno negro en la mira para verla sobre fondos claros." },
            new Cs2Command { Group = "Mira", Cmd = "cl_crosshairstyle 4", Description = "Estilo de mira clasica estatica (0 por defecto, 2 clasica dinamica, 3 dinamica)." },

            // Vista y viewmodel
            new Cs2Command { Group = "Vista y viewmodel", Cmd = "viewmodel_fov 68", Description = "Campo de vision del arma en tus manos (no afecta el FOV real)." },
            new Cs2Command { Group = "Vista y viewmodel", Cmd = "cl_bob_lower_amt 5", Description = "Reduce el movimiento del arma al caminar. 0 lo elimina casi por completo." },
            new Cs2Command { Group = "Vista y viewmodel", Cmd = "cl_bobamt_lat 0.1", Description = "Reduce el balanceo lateral del arma." },
            new Cs2Command { Group = "Vista y viewmodel", Cmd = "cl_bobamt_vert 0.1", Description = "Reduce el balanceo vertical del arma." },
            new Cs2Command { Group = "Vista y viewmodel", Cmd = "cl_righthand 0", Description = "Pone el arma en la mano izquierda (1 = derecha)." },

            // Sensibilidad
            new Cs2Command { Group = "Sensibilidad y mouse", Cmd = "sensitivity 1.5", Description = "Sensibilidad del mouse. Combinala con tu DPI para el cm/360." },
            new Cs2Command { Group = "Sensibilidad y mouse", Cmd = "zoom_sensitivity_ratio 1", Description = "Sensibilidad multiplicada cuando apuntas con la mira." },
            new Cs2Command { Group = "Sensibilidad y mouse", Cmd = "m_yaw 0.022", Description = "Grados por cuenta horizontal (0.022 = standard Source)." },
            new Cs2Command { Group = "Sensibilidad y mouse", Cmd = "m_rawinput 1", Description = "Usa el input crudo del mouse (recomendado)." },

            // Red
            new Cs2Command { Group = "Red", Cmd = "rate 786432", Description = "Ancho de banda de red que usa el juego (maximo)." },
            new Cs2Command { Group = "Red", Cmd = "cl_interp_ratio 1", Description = "Ratio de interpolacion de red (1 = recomendado para internet estable)." },
            new Cs2Command { Group = "Red", Cmd = "cl_updaterate 128", Description = "Actualizaciones de red por segundo." },

            // Practica
            new Cs2Command { Group = "Practica", Cmd = "sv_cheats 1", Description = "Activa trucos (solo en servidores locales con sv_cheats permitido)." },
            new Cs2Command { Group = "Practica", Cmd = "sv_infinite_ammo 1", Description = "Municion infinita para entrenar (requiere sv_cheats)." },
            new Cs2Command { Group = "Practica", Cmd = "sv_showimpacts 1", Description = "Muestra donde pego cada bala, ideal para calibrar." },
            new Cs2Command { Group = "Practica", Cmd = "bot_kick", Description = "Saca a todos los bots del mapa." },
            new Cs2Command { Group = "Practica", Cmd = "mp_limitteams 0; mp_autoteambalance 0", Description = "Desactiva el balanceo de equipos." }
        };

        // Textos para la practica de tipeo
        public static readonly string[] TypingTexts =
        {
            "La optimizacion del sistema no es magia, es orden. Antes de tocar cualquier ajuste, conviene saber que tenes instalado, que se ejecuta al iniciar y cuanto consume cada proceso en reposo. Con esa foto clara, cualquier cambio que hagas se puede medir y, si no sirve, se revierte.",
            "Un mouse liviano y una sensibilidad comoda valen mas que cualquier truco. La constancia gana. Practica diez minutos cada dia con el mismo brazo, la misma empunadura y la misma silla. La memoria muscular se construye con repeticion tranquila, no con sesiones maratonicas una vez al mes.",
            "El mejor tweak es el que resuelve tu problema sin romper otra cosa. Antes de desactivar un servicio del sistema, pensa si lo necesitas para imprimir, para actualizar o para conectarte a la red de tu trabajo. Si tenes dudas, guarda un punto de restauracion y prueba un cambio a la vez.",
            "El modo juego automatico de Obroren vigila los procesos: cuando detecta un juego de tu lista aplica el perfil que preparaste y, al cerrarlo, revierte solo lo que activo. La clave es no adivinar: vos elegis los juegos y los ajustes, la app se ocupa de aplicarlos y devolverlos a su estado original.",
            "Una buena tarde de juego empieza por actualizar el driver de la placa de video y terminar con las aplicaciones de fondo. Despues revisa el plan de energia, desactiva el escalado de GPU si no lo usas y evita tener veinte pestanas abiertas mientras jugas. Lo simple suele rendir mas.",
            "La mira perfecta no existe: existe la que ves comoda bajo presion. Empieza con una cruz chica sin contorno y un punto central, proba durante una semana y recien entonces cambia el color o el tamano. Cambiar de configuracion todos los dias es la forma mas rapida de no mejorar.",
            "El ping bajo no siempre depende de tu proveedor. Cambiar el DNS, cerrar descargas en segundo plano y usar cable en lugar de wifi hace una diferencia enorme. Antes de culpar al servidor del juego, revisa que no tengas otra aplicacion consumiendo la red o un antivirus escaneando archivos.",
            "Las cifras no mentir: si el procesador esta a cien por ciento mientras jugas, el cuello de botella es ese. Si la placa de video esta a cien y el procesador descansa, el limite es la grafica. Medir antes y despues de cada cambio te ahorra tiempo y te ensena como funciona tu equipo."
        };
    }
}
