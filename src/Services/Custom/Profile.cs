using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DallaTo.Core;

namespace DallaTo.Services.Custom
{
    /// <summary>
    /// Estadísticas de uso usadas para subir nivel y desbloquear logros.
    /// </summary>
    public class ProfileStats
    {
        public int Level = 1;
        /// <summary>
        /// Default values for a first-level profile, with Level 1 and rank "Novato".
        /// </summary>
        public int LevelNext = 120;
        public string Rank = "Novato";

        public int Applied;            // tweaks aplicados
        public int Backups;            // copias guardadas
        public int Categories;         // categorías distintas tocadas
        public int TestRecords;        // mejores valores guardados en pruebas
        public int GameSessions;       // sesiones de juego
        public int Xp;                 // experiencia total acumulada
        public int LevelBase;          // XP en que empieza el nivel actual
        /// <summary>
        /// Kept in 0..100 for the progress bar, not 0..1.
        /// </summary>
        public double LevelProgress;   // 0..100 para la barra
        public int UnlockedAchievements;
        public int TotalAchievements;
    }

    /// <summary>Un logro con su progreso actual.</summary>
    public class Achievement
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string Icon { get; set; }
        public int Progress { get; set; }
        public int Target { get; set; }
        /// <summary>
        /// A target of zero or less never unlocks, although Percent reports 100 for it.
        /// </summary>
        public bool Unlocked => Progress >= Target && Target > 0;
        public int Percent
        {
            get
            {
                if (Target <= 0) return 100;
                // The ratio is rounded and then clamped. For example, 2 of 3 gives 67, and 5 of 3
                // gives 100 instead of 167.
                int p = (int)Math.Round(Progress * 100.0 / Target);
                return Math.Max(0, Math.Min(100, p));
            }
        }
    }

    /// <summary>Datos de la vista de Perfil.</summary>
    public class ProfileSnapshot
    {
        public ProfileStats Stats = new ProfileStats();
        public List<Achievement> Achievements = new List<Achievement>();
    }

    /// <summary>
    /// Configuración guardada por el usuario que se puede exportar a un
    /// archivo o código y compartir con otra persona.
    /// </summary>
    public class ProfileConfig
    {
        public string App { get; set; } = "DallaTo";
        /// <summary>
        /// Format version of the exported configuration.
        /// </summary>
        public int Version { get; set; } = 1;
        public string ExportedAt { get; set; }

        public string UserName { get; set; }
        public string Theme { get; set; }
        public string Accent { get; set; }
        public string Background { get; set; }

        public int Level { get; set; }
        public string Rank { get; set; }

        /// <summary>Ids de los tweaks aplicados al momento de exportar.</summary>
        public List<string> Tweaks { get; set; } = new List<string>();
    }

    /// <summary>Resultado de aplicar una configuración importada.</summary>
    public class ImportReport
    {
        public int Applied;
        public int AlreadyApplied;
        public int Missing;
        public int Failed;
        /// <summary>Mensaje de error general, o vacío si procesó algo.</summary>
        public string Error;
        /// <summary>Ids que no existen en este catálogo.</summary>
        public List<string> MissingIds = new List<string>();

        public string Summary
        {
            get
            {
                // When Error is set it replaces the counts entirely.
                if (!string.IsNullOrEmpty(Error)) return Error;
                var sb = new StringBuilder();
                // The applied count is always shown, even when it is zero. The other counts only
                // appear when they are above zero, joined with " - ".
                sb.Append(Applied + " tweaks aplicados");
                if (AlreadyApplied > 0) sb.Append(" - " + AlreadyApplied + " ya estaban activos");
                if (Missing > 0)        sb.Append(" - " + Missing + " no existen en este catalogo");
                if (Failed > 0)         sb.Append(" - " + Failed + " fallaron");
                return sb.ToString();
            }
        }
    }
}
