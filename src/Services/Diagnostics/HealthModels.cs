/*
 * Defines the result model of the environment health check: the status codes with their labels and
 * sort order, a single check item, and the report that gathers the checks. Statuses are plain
 * strings compared exactly, so any value outside the four constants gets the same label as ok from
 * Label and the same rank as ok from Rank. HealthReport's counters go through Checks again on
 * every read and return zero when the list is null.
 */
using System.Collections.Generic;

namespace DallaTo.Services.Diagnostics
{
    // ---------------------------------------------------------------------
    // Modelos del diagnóstico de entorno.
    // ---------------------------------------------------------------------
    public static class HealthStatus
    {
        public const string Ok = "ok";
        public const string Warn = "warn";
        public const string Bad = "bad";
        public const string Info = "info";

        /// <summary>
        /// Ok has no case of its own: it falls to the default label, along with any unknown or null
        /// status.
        /// </summary>
        public static string Label(string status)
        {
            switch (status)
            {
                case Warn: return "A mejorar";
                case Bad: return "Problema";
                case Info: return "Informativo";
                default: return "Correcto";
            }
        }

        // Menor numero = mas urgente, para ordenar la lista.
        public static int Rank(string status)
        {
            // The resulting order is bad, warn, ok, info. Informative items sort after correct
            // ones, and unknown statuses rank the same as ok.
            switch (status)
            {
                case Bad: return 0;
                case Warn: return 1;
                case Info: return 3;
                default: return 2;
            }
        }
    }

    public class HealthCheck
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// A new check counts as correct until a status is set.
        /// </summary>
        public string Status { get; set; } = HealthStatus.Ok;
        public string ValueText { get; set; }
        public string Advice { get; set; }
        public string FixLabel { get; set; }
        public string FixNavKey { get; set; }
        public string FixUrl { get; set; }
        // Peso del punto, para que no todo valga lo mismo en el puntaje.
        public int Weight { get; set; } = 10;
        // Icono Lucide de la categoria.
        public string Icon { get; set; } = "circle-check";

        public string StatusLabel { get { return HealthStatus.Label(Status); } }
        /// <summary>
        /// Either a navigation key or a URL is enough to make this true; when both are null or
        /// empty it is false.
        /// </summary>
        public bool HasFix { get { return !string.IsNullOrEmpty(FixNavKey) || !string.IsNullOrEmpty(FixUrl); } }
    }

    public class HealthReport
    {
        public int Score { get; set; }
        public string Grade { get; set; }
        public string Summary { get; set; }
        public string GeneratedAt { get; set; }
        public string BottleneckTitle { get; set; }
        public string BottleneckText { get; set; }
        public int CpuTier { get; set; }
        public int GpuTier { get; set; }
        public string CpuTierLabel { get; set; }
        public string GpuTierLabel { get; set; }
        // Detalle del estado del driver de video para mostrar bajo la GPU
        public string GpuDriverDetail { get; set; }
        // Link de descarga del driver segun el fabricante
        public string GpuDownloadUrl { get; set; }
        // Fabricante del GPU (NVIDIA, AMD, Intel)
        public string GpuVendorLabel { get; set; }
        public List<HealthCheck> Checks { get; set; } = new List<HealthCheck>();

        /// <summary>
        /// Each counter compares against literal strings that equal the HealthStatus constants. A
        /// check with any other status is counted by none of the four, so the counts can add up to
        /// less than Checks.Count.
        /// </summary>
        public int OkCount { get { int n = 0; if (Checks != null) foreach (HealthCheck c in Checks) if (c.Status == "ok") n++; return n; } }
        public int WarnCount { get { int n = 0; if (Checks != null) foreach (HealthCheck c in Checks) if (c.Status == "warn") n++; return n; } }
        public int BadCount { get { int n = 0; if (Checks != null) foreach (HealthCheck c in Checks) if (c.Status == "bad") n++; return n; } }
        public int InfoCount { get { int n = 0; if (Checks != null) foreach (HealthCheck c in Checks) if (c.Status == "info") n++; return n; } }
    }
}
