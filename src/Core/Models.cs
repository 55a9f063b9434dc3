using System.Collections.Generic;

namespace DallaTo.Core
{
    /// <summary>Configuracion del usuario (settings.json).</summary>
    public class AppSettings
    {
        public string Theme { get; set; } = "dark";
        public string Accent { get; set; } = "#7C5CFF";
        public string Background { get; set; } = "none";
        public bool Compact { get; set; }
        public bool Animations { get; set; } = true;
        public bool WelcomeVoice { get; set; }
        public string Language { get; set; } = "es";
        public string UserName { get; set; }
        public bool AskRestorePoint { get; set; } = true;
        public bool GameModeEnabled { get; set; }
    }

    /// <summary>Un tweak aplicado (state.json).</summary>
    public class AppliedTweak
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public string AppliedAt { get; set; }
        public string BackupId { get; set; }
    }

    /// <summary>Copia de seguridad previa a un tweak (backups/*.json).</summary>
    public class BackupRecord
    {
        public string Id { get; set; }
        public string TweakId { get; set; }
        public string TweakName { get; set; }
        public string CreatedAt { get; set; }
        public List<BackupValue> Values { get; set; } = new List<BackupValue>();
        public List<string> ResourceFiles { get; set; } = new List<string>();
    }

    /// <summary>Valor de registro tal como estaba antes de cambiarlo.</summary>
    public class BackupValue
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public bool Existed { get; set; }
        public string Kind { get; set; }
        public string Value { get; set; }
        public List<string> MultiValue { get; set; }
        /// <summary>Datos binarios en Base64.</summary>
        public string Binary { get; set; }
    }

    public class CategoryInfo
    {
        public string Name { get; set; }
        public string Icon { get; set; }
        public int Count { get; set; }
        public List<string> Subcategories { get; set; } = new List<string>();
    }

    /// <summary>Esquema de data/tweaks.json.</summary>
    public class CatalogFile
    {
        public List<string> CategoryOrder { get; set; }
        public List<CategoryInfo> Categories { get; set; }
        public List<TweakDef> Tweaks { get; set; }
    }

    public class TweakDef
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Category { get; set; }
        public string Subcategory { get; set; }
        public List<string> Tags { get; set; }
        /// <summary>seguro, moderado o riesgoso.</summary>
        public string Risk { get; set; } = "seguro";
        public string RiskLabel { get { return TweakEngine.RiskLabel(Risk); } }
        public string Warning { get; set; }
        public bool Recommended { get; set; }
        public bool RequiresRestart { get; set; }
        public bool LaptopWarning { get; set; }
        public bool Premium { get; set; }
        public bool ActionOnly { get; set; }
        public string ButtonLabel { get; set; }
        public string Special { get; set; }
        public string ApplyScript { get; set; }
        public string RevertScript { get; set; }
        public List<TweakOp> Apply { get; set; }
        public List<TweakOp> Revert { get; set; }
        public List<TweakOp> Backups { get; set; }
    }

    /// <summary>Una operacion de un tweak; T es el tipo (regSet, regDel, script, cmd, raw, ...).</summary>
    public class TweakOp
    {
        public string T { get; set; }
        public string Path { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public string Value { get; set; }
        public bool NoBackup { get; set; }
        public string Script { get; set; }
        public string Cmd { get; set; }
        public string File { get; set; }
        public List<string> Args { get; set; }
        public string Exe { get; set; }
        public string Url { get; set; }
        public string Resource { get; set; }
        public int? TimeoutMs { get; set; }
    }

    public class TweakResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; }
        public string Detail { get; set; }

        public static TweakResult Success(string message = null, string detail = null)
        {
            return new TweakResult { Ok = true, Message = message, Detail = detail };
        }

        public static TweakResult Fail(string message, string detail = null)
        {
            return new TweakResult { Ok = false, Message = message, Detail = detail };
        }
    }

    public class ProcessResult
    {
        public int ExitCode { get; set; }
        public string StdOut { get; set; } = "";
        public string StdErr { get; set; } = "";
        public bool TimedOut { get; set; }
        /// <summary>Termino a tiempo con codigo 0.</summary>
        public bool Ok { get { return ExitCode == 0 && !TimedOut; } }
        /// <summary>Salida y errores juntos, sin espacios sobrantes.</summary>
        public string Output
        {
            get { return ((StdOut ?? "") + (string.IsNullOrWhiteSpace(StdErr) ? "" : "\n" + StdErr)).Trim(); }
        }
    }
}
