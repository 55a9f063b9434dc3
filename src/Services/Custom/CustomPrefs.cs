using System;
using System.IO;
using DallaTo.Core;

namespace DallaTo.Services.Custom
{
    /// <summary>
    /// Preferencias del módulo Custom que viven en disco, separadas de los
    /// ajustes generales de la app para no tocar sus modelos.
    /// </summary>
    public class CustomPrefs
    {
        // ---------------------------------------------------------- juegos

        /// <summary>Ruta manual al ejecutable del launcher.</summary>
        public string LauncherPath { get; set; } = null;

        // ---------------------------------------------------------- modo juego

        /// <summary>Modo de arranque del Modo Juego.</summary>
        public string StartupMode { get; set; }

        // ---------------------------------------------------------- personalización

        public bool UserNameSet { get; set; } = false;

        // ---------------------------------------------------------- contadores de uso

        /// <summary>Cambios de tema realizados.</summary>
        public int ThemeChanges { get; set; } = 0;

        /// <summary>Cambios de color de acento.</summary>
        public int AccentChanges { get; set; } = 0;

        /// <summary>Exportaciones de configuración.</summary>
        public int Exports { get; set; } = 0;

        /// <summary>Importaciones de configuración.</summary>
        public int Imports { get; set; } = 0;

        /// <summary>Mensajes enviados al asistente.</summary>
        public int AssistantUses { get; set; } = 0;

        /// <summary>Color hexadecimal del avatar del usuario.</summary>
        public string AvatarColor { get; set; } = "#7C5CFF";

        // ---------------------------------------------------------- actualizaciones / backups

        /// <summary>Repositorio contra el que se chequean las actualizaciones.</summary>
        public string UpdateRepo { get; set; } = "dallato/dallato";

        /// <summary>Última vez que se chequearon actualizaciones.</summary>
        public string LastUpdateCheck { get; set; } = null;

        /// <summary>Texto del resultado del último chequeo de actualizaciones.</summary>
        public string LastUpdateResult { get; set; } = null;

        /// <summary>Días que se conservan los backups.</summary>
        public int BackupKeepDays { get; set; } = 30;
    }

    /// <summary>
    /// Carga y guarda <see cref="CustomPrefs"/> en un JSON dentro del directorio de datos.
    /// </summary>
    public static class CustomPrefsService
    {
        /// <summary>
        /// Guards only the first load in Current; Load, Save and Reset do not take this lock.
        /// </summary>
        private static readonly object Gate = new object();
        private static CustomPrefs _current;

        public static string FilePath => Path.Combine(Storage.AppDataDir, "custom-prefs.json");

        /// <summary>Preferencias actuales, las carga de disco la primera vez.</summary>
        public static CustomPrefs Current
        {
            get
            {
                // Double-checked lazy load, so concurrent first reads call Load once.
                if (_current == null) lock (Gate) { if (_current == null) Load(); }
                return _current;
            }
        }

        public static void Load()
        {
            try
            {
                // A missing or empty file gives defaults through the null fallback. A read error
                // is logged and also gives defaults, and the file is not rewritten until the next
                // Save.
                _current = Storage.ReadJson<CustomPrefs>(FilePath) ?? new CustomPrefs();
            }
            catch (Exception ex)
            {
                Log.Warn("Preferencias custom: " + ex.Message);
                _current = new CustomPrefs();
            }
        }

        public static void Save()
        {
            // Reads through Current, so a Save before any Load loads from disk first and writes
            // that back. Write errors are only logged.
            try { Storage.WriteJson(FilePath, Current); }
            catch (Exception ex) { Log.Warn("Guardando preferencias custom: " + ex.Message); }
        }

        public static void Reset()
        {
            // Replaces the prefs with defaults and overwrites the file with them.
            _current = new CustomPrefs();
            Save();
        }

        /// <summary>Suma uno a un contador por nombre y lo persiste.</summary>
        public static void Track(string counter)
        {
            // Unknown or empty names change nothing; unknown names still rewrite the file.
            if (string.IsNullOrEmpty(counter)) return;
            var p = Current;
            switch (counter)
            {
                case "theme":     p.ThemeChanges++;     break;
                case "accent":    p.AccentChanges++;    break;
                case "export":    p.Exports++;          break;
                case "import":    p.Imports++;          break;
                case "assistant": p.AssistantUses++;    break;
            }
            // Every tracked event writes the whole file to disk.
            Save();
        }
    }
}
