using System;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DallaTo.Services.Diagnostics;
using Microsoft.Win32;

namespace DallaTo.Core
{
    /// <summary>Ficha del equipo: CPU, GPU, RAM, placa, BIOS y pantalla principal.</summary>
    public class SystemSnapshot
    {
        public string PcName { get; set; }
        public string UserName { get; set; }
        public string OsName { get; set; }
        public string OsBuild { get; set; }
        public string CpuName { get; set; }
        public int CpuCores { get; set; }
        public int CpuThreads { get; set; }
        public int CpuMhz { get; set; }
        public string GpuName { get; set; }
        public string GpuVendor { get; set; }
        public string GpuDriver { get; set; }
        public string GpuVram { get; set; }
        public double RamTotalGb { get; set; }
        public string RamType { get; set; }
        public int RamSpeed { get; set; }
        public string Motherboard { get; set; }
        public string Bios { get; set; }
        public string Resolution { get; set; }
        public int RefreshRate { get; set; }
        public bool IsLaptop { get; set; }
    }

    /// <summary>
    /// Lee la ficha del equipo con WMI y el registro. Cada consulta atrapa sus propios errores:
    /// la que falla deja sus campos vacios y las demas siguen.
    /// </summary>
    public static class SystemInfoService
    {
        private const string CurrentVersionKey = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private const string VideoClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";
        // Tipos de chasis SMBIOS de equipos portatiles (notebook, handheld, tablet, convertible...).
        private static readonly ushort[] LaptopChassis = { 8, 9, 10, 11, 14, 30, 31, 32 };
        private const int EnumCurrentSettings = -1;

        /// <summary>La ultima ficha leida; null hasta la primera lectura.</summary>
        public static SystemSnapshot Current { get; private set; }

        public static Task<SystemSnapshot> CollectAsync()
        {
            return Task.Run(() => Current = Collect());
        }

        private static SystemSnapshot Collect()
        {
            var s = new SystemSnapshot { PcName = Environment.MachineName, UserName = Environment.UserName };

            Query("SELECT Caption, BuildNumber FROM Win32_OperatingSystem", o =>
            {
                s.OsName = Convert.ToString(o["Caption"]).Replace("Microsoft ", "").Trim();
                s.OsBuild = Convert.ToString(o["BuildNumber"]);
                return false;
            });
            if (string.IsNullOrWhiteSpace(s.OsName))
                s.OsName = Convert.ToString(RegistryUtil.ReadValue(CurrentVersionKey, "ProductName"));
            if (string.IsNullOrWhiteSpace(s.OsBuild))
                s.OsBuild = Convert.ToString(RegistryUtil.ReadValue(CurrentVersionKey, "CurrentBuild"));
            // Como en HardwareProbe: el UBR se suma al build solo cuando es mayor que 0.
            int ubr = HardwareProbe.ToInt(RegistryUtil.ReadValue(CurrentVersionKey, "UBR"));
            if (!string.IsNullOrWhiteSpace(s.OsBuild) && ubr > 0) s.OsBuild += "." + ubr;

            // Solo el primer procesador; MaxClockSpeed es la frecuencia maxima en MHz.
            Query("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor", o =>
            {
                s.CpuName = Convert.ToString(o["Name"]).Trim();
                s.CpuCores = HardwareProbe.ToInt(o["NumberOfCores"]);
                s.CpuThreads = HardwareProbe.ToInt(o["NumberOfLogicalProcessors"]);
                s.CpuMhz = HardwareProbe.ToInt(o["MaxClockSpeed"]);
                return false;
            });

            // La misma eleccion de adaptador que HardwareProbe: gana el de mayor puntaje y, en
            // empate, el ultimo.
            long best = -1;
            long adapterRam = 0;
            Query("SELECT Name, DriverVersion, AdapterRAM, PNPDeviceID FROM Win32_VideoController", o =>
            {
                var name = Convert.ToString(o["Name"]);
                long score = HardwareProbe.GpuScore((name + " " + Convert.ToString(o["PNPDeviceID"])).ToLowerInvariant());
                if (score < best) return true;
                best = score;
                s.GpuName = name;
                s.GpuVendor = HardwareProbe.GpuVendorName(score);
                s.GpuDriver = Convert.ToString(o["DriverVersion"]);
                adapterRam = HardwareProbe.ToLong(o["AdapterRAM"]);
                return true;
            });
            // AdapterRAM es de 32 bits y se queda en 4 GB; el registro del driver tiene el valor real.
            long vram = VramFromRegistry(s.GpuName);
            if (vram <= 0) vram = adapterRam;
            if (vram > 0) s.GpuVram = FormatVram(vram);

            Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem", o =>
            {
                s.RamTotalGb = Math.Round(HardwareProbe.ToLong(o["TotalPhysicalMemory"]) / (1024.0 * 1024 * 1024), 1);
                return false;
            });
            // Tipo y velocidad del primer modulo. El tipo queda como "Tipo <codigo SMBIOS>", que
            // HardwareFormat.RamTypeName traduce; la velocidad sigue la regla de HardwareProbe.
            // El total es la suma de Capacity de los modulos: TotalPhysicalMemory descuenta lo
            // reservado por el firmware y la grafica integrada, y queda solo si la suma es 0.
            long ramBytes = 0;
            Query("SELECT SMBIOSMemoryType, Speed, ConfiguredClockSpeed, Capacity FROM Win32_PhysicalMemory", o =>
            {
                ramBytes += HardwareProbe.ToLong(o["Capacity"]);
                if (s.RamType != null) return true;
                s.RamType = "Tipo " + HardwareProbe.ToInt(o["SMBIOSMemoryType"]);
                int speed = HardwareProbe.ToInt(o["ConfiguredClockSpeed"]);
                s.RamSpeed = speed > 0 ? speed : HardwareProbe.ToInt(o["Speed"]);
                return true;
            });
            if (ramBytes > 0) s.RamTotalGb = Math.Round(ramBytes / (1024.0 * 1024 * 1024), 1);

            Query("SELECT Manufacturer, Product FROM Win32_BaseBoard", o =>
            {
                s.Motherboard = (Convert.ToString(o["Manufacturer"]) + " " + Convert.ToString(o["Product"])).Trim();
                return false;
            });
            Query("SELECT Manufacturer, SMBIOSBIOSVersion FROM Win32_BIOS", o =>
            {
                s.Bios = (Convert.ToString(o["Manufacturer"]) + " " + Convert.ToString(o["SMBIOSBIOSVersion"])).Trim();
                return false;
            });
            Query("SELECT ChassisTypes FROM Win32_SystemEnclosure", o =>
            {
                if (!(o["ChassisTypes"] is ushort[] types) || types.Length == 0) return true;
                s.IsLaptop = Array.IndexOf(LaptopChassis, types[0]) >= 0;
                return false;
            });

            DEVMODE mode;
            if (TryGetMode(null, out mode))
            {
                s.Resolution = mode.dmPelsWidth + "x" + mode.dmPelsHeight;
                s.RefreshRate = mode.dmDisplayFrequency;
            }
            return s;
        }

        /// <summary>
        /// Recorre las filas de la consulta mientras <paramref name="row"/> devuelva true. Un fallo
        /// de WMI solo se registra.
        /// </summary>
        private static void Query(string wql, Func<ManagementBaseObject, bool> row)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(wql))
                {
                    foreach (var obj in searcher.Get())
                    {
                        using (obj)
                        {
                            if (!row(obj)) break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("SystemInfo (" + wql + "): " + ex.Message);
            }
        }

        /// <summary>
        /// HardwareInformation.qwMemorySize de la entrada del driver cuyo DriverDesc coincide con
        /// el nombre de la GPU; 0 si no se encuentra.
        /// </summary>
        private static long VramFromRegistry(string gpuName)
        {
            if (string.IsNullOrWhiteSpace(gpuName)) return 0;
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var root = baseKey.OpenSubKey(VideoClassKey))
                {
                    if (root == null) return 0;
                    foreach (var sub in root.GetSubKeyNames())
                    {
                        if (!Regex.IsMatch(sub, @"^\d{4}$")) continue;
                        try
                        {
                            using (var key = root.OpenSubKey(sub))
                            {
                                if (key == null || !string.Equals(Convert.ToString(key.GetValue("DriverDesc")), gpuName, StringComparison.OrdinalIgnoreCase)) continue;
                                long size = HardwareProbe.ToLong(key.GetValue("HardwareInformation.qwMemorySize"));
                                if (size > 0) return size;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("VRAM registro: " + ex.Message);
            }
            return 0;
        }

        /// <summary>8589934592 bytes da "8 GB"; menos de 1 GB se muestra en MB ("512 MB").</summary>
        private static string FormatVram(long bytes)
        {
            double gb = bytes / (1024.0 * 1024 * 1024);
            if (gb >= 1) return HardwareFormat.Gb(Math.Round(gb), 0);
            return Math.Round(bytes / (1024.0 * 1024)).ToString("0", CultureInfo.InvariantCulture) + " MB";
        }

        /// <summary>
        /// Frecuencia actual de la pantalla indicada (nombre tipo "\\.\DISPLAY1"); null es la
        /// pantalla principal. Windows usa 0 y 1 para "la del hardware", asi que solo un valor
        /// mayor que 1 cuenta como leido.
        /// </summary>
        public static bool TryGetRefreshRate(string deviceName, out int hz)
        {
            hz = 0;
            DEVMODE mode;
            if (!TryGetMode(deviceName, out mode)) return false;
            hz = mode.dmDisplayFrequency;
            return hz > 1;
        }

        private static bool TryGetMode(string deviceName, out DEVMODE mode)
        {
            mode = new DEVMODE();
            mode.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
            try
            {
                return EnumDisplaySettings(deviceName, EnumCurrentSettings, ref mode);
            }
            catch (Exception ex)
            {
                Log.Warn("EnumDisplaySettings: " + ex.Message);
                return false;
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion;
            public short dmDriverVersion;
            public short dmSize;
            public short dmDriverExtra;
            public int dmFields;
            public int dmPositionX;
            public int dmPositionY;
            public int dmDisplayOrientation;
            public int dmDisplayFixedOutput;
            public short dmColor;
            public short dmDuplex;
            public short dmYResolution;
            public short dmTTOption;
            public short dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel;
            public int dmPelsWidth;
            public int dmPelsHeight;
            public int dmDisplayFlags;
            public int dmDisplayFrequency;
            public int dmICMMethod;
            public int dmICMIntent;
            public int dmMediaType;
            public int dmDitherType;
            public int dmReserved1;
            public int dmReserved2;
            public int dmPanningWidth;
            public int dmPanningHeight;
        }
    }
}
