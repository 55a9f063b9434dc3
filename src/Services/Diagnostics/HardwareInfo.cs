/*
 * Formats hardware figures for display and defines the plain data holders for a snapshot of a
 * machine's hardware and system. HardwareExtra gathers everything, including lists of DiskInfo,
 * RamModuleInfo and MonitorInfo. Its list properties start empty rather than null, so consumers
 * can iterate over them without a null check. The only computed values are DiskInfo.FreePercent
 * and the HardwareFormat helpers, and the helpers format with the invariant culture so decimals
 * always use a dot, whatever the Windows locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DallaTo.Services.Diagnostics
{
    public static class HardwareFormat
    {
        // Traduce el numero SMBIOS del tipo de memoria (DDR4, DDR5...).
        // 0 (desconocido) queda como "Tipo 0"; estos numeros vienen de la
        // especificacion DMTF SMBIOS.
        public static string RamTypeName(string ramType)
        {
            // Null or blank input yields an empty string instead of a label.
            if (string.IsNullOrWhiteSpace(ramType)) return "";
            string t = ramType.Trim();
            // Only text of the form "Tipo <number>" is translated; anything else, such as a value
            // that already reads "DDR4", is returned trimmed.
            if (!t.StartsWith("Tipo ", StringComparison.OrdinalIgnoreCase)) return t;
            int code;
            // The number is read after the five-character prefix. If it does not parse, or the
            // code has no case below, the trimmed text is returned, so "Tipo 26" becomes "DDR4"
            // but "Tipo 99" stays as it is.
            if (!int.TryParse(t.Substring(5).Trim(), out code)) return t;
            switch (code)
            {
                case 18: return "DDR";
                case 19: return "DDR2";
                case 20: return "DDR2 FB-DIMM";
                case 24: return "DDR3";
                case 26: return "DDR4";
                case 27: return "LPDDR";
                case 28: return "LPDDR2";
                case 29: return "LPDDR3";
                case 30: return "LPDDR4";
                case 32: return "HBM";
                case 33: return "HBM2";
                case 34: return "DDR5";
                case 35: return "LPDDR5";
                case 36: return "HBM3";
                default: return t;
            }
        }

        /// <summary>
        /// Math.Round uses banker's rounding by default, so 2.5 gives "2%" and 3.5 gives "4%".
        /// </summary>
        public static string Percent(double value) { return Math.Round(value).ToString("0", CultureInfo.InvariantCulture) + "%"; }
        /// <summary>
        /// Any decimals value other than 0 gives one decimal place, so Gb(15.96) and Gb(15.96, 2)
        /// both give "16.0 GB", while Gb(15.96, 0) gives "16 GB".
        /// </summary>
        public static string Gb(double value, int decimals = 1) { return value.ToString(decimals == 0 ? "0" : "0.0", CultureInfo.InvariantCulture) + " GB"; }
    }

    public class DiskInfo
    {
        public string Model { get; set; }
        public string MediaType { get; set; }
        public double SizeGb { get; set; }
        public string DriveLetter { get; set; }
        public double FreeGb { get; set; }
        public bool IsSystem { get; set; }
        /// <summary>
        /// Returns 0 for a zero or negative size, which avoids dividing by zero. Otherwise it
        /// returns a whole percentage; for example, 120 GB free of 480 GB gives 25.
        /// </summary>
        public double FreePercent { get { return SizeGb <= 0 ? 0 : Math.Round(FreeGb / SizeGb * 100.0, 0); } }
    }

    public class RamModuleInfo
    {
        public string Slot { get; set; }
        public double CapacityGb { get; set; }
        public int Speed { get; set; }
        public string Manufacturer { get; set; }
    }

    public class MonitorInfo
    {
        public string Name { get; set; }
        public string DeviceName { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int RefreshRate { get; set; }
        public bool Primary { get; set; }
    }

    public class HardwareExtra
    {
        public DateTime? GpuDriverDate { get; set; }
        public string GpuDriverVersion { get; set; }
        public string GpuVendor { get; set; }
        public DateTime? LastHotfixDate { get; set; }
        public int HotfixCount { get; set; }
        public string WindowsVersion { get; set; }
        public string WindowsEdition { get; set; }
        public int WindowsBuild { get; set; }
        public string SystemDrive { get; set; }
        public double SystemFreeGb { get; set; }
        public double SystemTotalGb { get; set; }
        public bool HasSsd { get; set; }
        public bool HasHdd { get; set; }
        public int RunningServiceCount { get; set; }
        public List<string> HeavyServices { get; set; } = new List<string>();
        public int StartupCount { get; set; }
        public List<string> StartupNames { get; set; } = new List<string>();
        public List<string> StartupHeavyNames { get; set; } = new List<string>();
        public bool DefensorActivo { get; set; }
        public bool DefensorDetectado { get; set; }
        public string SeguridadDetalle { get; set; }
        public bool CpuVirtualization { get; set; }
        public string Chassis { get; set; }
        public double UptimeHours { get; set; }
        public List<DiskInfo> Disks { get; set; } = new List<DiskInfo>();
        public List<RamModuleInfo> RamModules { get; set; } = new List<RamModuleInfo>();
        public List<MonitorInfo> Monitors { get; set; } = new List<MonitorInfo>();
    }
}
