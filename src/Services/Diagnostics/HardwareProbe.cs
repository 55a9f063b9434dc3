using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows.Forms;
using DallaTo.Core;

namespace DallaTo.Services.Diagnostics
{
    public static class HardwareProbe
    {
        private static readonly DateTime WmiEpoch = new DateTime(1975, 1, 1);

        private static readonly string[] HeavyServiceNames =
        {
            "diagtrack", "wsearch", "sysmain", "spooler", "fax", "remoteregistry",
            "wmpnetworksvc", "xboxnetapisvc", "xblauthmanager", "xblgamesave",
            "wersvc", "dmwappushservice", "mapsbroker", "edgeupdate", "googleupdate",
            "adobearm", "nmcom",
        };

        private static readonly string[] HeavyStartupNames =
        {
            "steam", "discord", "spotify", "epicgameslauncher", "onedrive", "teams",
            "skype", "adobe", "origin", "uplay", "battlenet", "galaxyclient", "xbox",
            "msedge", "chrome", "firefox", "nvidia", "razer", "corsair", "logitech",
            "icue", "armoury", "wallpaper32",
        };

        /// <summary>
        /// Runs every probe in turn and always returns an object, even a partly filled one. Each
        /// probe catches its own errors, so one failing probe leaves its fields at their defaults
        /// and the rest still run. The outer catch only covers anything that escapes a probe.
        /// </summary>
        public static HardwareExtra Collect()
        {
            var extra = new HardwareExtra();
            try
            {
                WindowsVersionNumber(extra);
                GpuDriver(extra);
                Disks(extra);
                RamModules(extra);
                Monitors(extra);
                Services(extra);
                Startup(extra);
                Security(extra);
                ProcessorVirtualization(extra);
                Hotfixes(extra);
                Chassis(extra);
                try
                {
                    // TickCount is a signed int that turns negative after about 24.9 days. Casting
                    // to uint stretches the usable range to about 49.7 days before it wraps to
                    // zero. Example: 5,400,000 ms / 3,600,000 = 1.5 hours.
                    extra.UptimeHours = (uint)Environment.TickCount / 3600000.0;
                }
                catch { }
            }
            catch (Exception ex)
            {
                Log.Error("HardwareProbe", ex);
            }
            return extra;
        }

        private static void WindowsVersionNumber(HardwareExtra extra)
        {
            try
            {
                var product = Convert.ToString(RegistryUtil.ReadValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName"));
                var display = Convert.ToString(RegistryUtil.ReadValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion"));
                var ubr = RegistryUtil.ReadValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR");
                var currentBuild = Convert.ToString(RegistryUtil.ReadValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber"));

                // Stays 0 when UBR is missing or can't be converted, which drops the ".UBR" suffix
                // below.
                int ubrValue = 0;
                try
                {
                    if (ubr != null)
                    {
                        ubrValue = Convert.ToInt32(ubr, System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
                catch { }

                // Without a supportedOS manifest OSVersion reports build 9200 on Windows 10 and 11,
                // so it is only the fallback for a missing or unreadable CurrentBuildNumber.
                int build;
                if (!int.TryParse(currentBuild, out build)) build = Environment.OSVersion.Version.Build;

                extra.WindowsBuild = build;
                // With no ProductName the edition falls back to "Windows"; otherwise a leading
                // "Microsoft " prefix is removed.
                extra.WindowsEdition = string.IsNullOrWhiteSpace(product) ? "Windows" : product.Replace("Microsoft ", "");
                // Builds 22000 and up are labelled 11, anything lower 10. Example: build 22631,
                // DisplayVersion "23H2" and UBR 3007 give "Windows 11 23H2 (build 22631.3007)". A
                // UBR of 0, or one that is missing or unreadable, is left out.
                extra.WindowsVersion = "Windows "
                    + (build >= 22000 ? "11" : "10")
                    + (string.IsNullOrEmpty(display) ? "" : " " + display)
                    + " (build " + build + (ubrValue > 0 ? "." + ubrValue : "") + ")";
            }
            catch (Exception ex)
            {
                Log.Warn("WindowsVersion: " + ex.Message);
            }
        }

        private static void GpuDriver(HardwareExtra extra)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DriverVersion, DriverDate, PNPDeviceID FROM Win32_VideoController"))
                {
                    // Starts at -1 so the first adapter is always taken, even one with score 0.
                    long bestScore = -1;
                    foreach (var obj in searcher.Get())
                    {
                        var name = Convert.ToString(obj["Name"]);
                        var pnp = Convert.ToString(obj["PNPDeviceID"]);
                        string vendor = (name + " " + pnp).ToLowerInvariant();

                        long score = GpuScore(vendor);

                        // Only a strictly lower score is skipped. On a tie the later adapter
                        // overwrites the earlier one, so the last of the top-scored adapters ends
                        // up as the result.
                        if (score < bestScore)
                        {
                            continue;
                        }

                        bestScore = score;
                        extra.GpuDriverVersion = Convert.ToString(obj["DriverVersion"]);
                        extra.GpuVendor = GpuVendorName(score);

                        var driverDate = Convert.ToString(obj["DriverDate"]);
                        if (!string.IsNullOrEmpty(driverDate))
                        {
                            // A date that can't be parsed leaves GpuDriverDate unset. The version
                            // and vendor are still kept.
                            try { extra.GpuDriverDate = ManagementDateTimeConverter.ToDateTime(driverDate); } catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn("GpuDriver: " + ex.Message);
            }
        }

        /// <summary>
        /// Vendor ranking is nvidia 3, amd/radeon 2, intel 1, other 0. The adapter with the
        /// highest score wins. SystemInfoService picks its GPU with the same ranking.
        /// </summary>
        internal static long GpuScore(string vendor)
        {
            if (vendor.Contains("nvidia")) return 3;
            if (vendor.Contains("amd") || vendor.Contains("radeon")) return 2;
            if (vendor.Contains("intel")) return 1;
            return 0;
        }

        internal static string GpuVendorName(long score)
        {
            return score == 3 ? "nvidia" : score == 2 ? "amd" : score == 1 ? "intel" : "none";
        }

        private static void Disks(HardwareExtra extra)
        {
            try
            {
                var systemRoot = System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                extra.SystemDrive = systemRoot;
                var systemDrive = new System.IO.DriveInfo(systemRoot);
                // A drive that is not ready leaves both sizes at their defaults.
                if (systemDrive.IsReady)
                {
                    // Bytes to GiB, one decimal. Example: 512,110,190,592 bytes gives 476.9.
                    extra.SystemTotalGb = Math.Round(systemDrive.TotalSize / (1024.0 * 1024 * 1024), 1);
                    extra.SystemFreeGb = Math.Round(systemDrive.AvailableFreeSpace / (1024.0 * 1024 * 1024), 1);
                }
            }
            catch (Exception ex) { Log.Warn("SystemDrive: " + ex.Message); }

            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    @"root\Microsoft\Windows\Storage",
                    "SELECT FriendlyName, MediaType, Size, BusType FROM MSFT_PhysicalDisk"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        int media = ToInt(obj["MediaType"]);
                        int bus = ToInt(obj["BusType"]);
                        var model = Convert.ToString(obj["FriendlyName"]).Trim();
                        double sizeGb = Math.Round(ToLong(obj["Size"]) / (1024.0 * 1024 * 1024), 1);

                        // MediaType 4 means SSD, 3 HDD, 5 SSD/SCM; any other value is
                        // "Desconocido".
                        string mediaType = media == 4 ? "SSD" : media == 3 ? "HDD" : media == 5 ? "SSD/SCM" : "Desconocido";
                        // BusType 17 forces "SSD" whatever MediaType says, and the log label
                        // becomes "SSD NVMe".
                        if (bus == 17) mediaType = "SSD"; // bus NVMe = SSD por definicion
                        string label = mediaType + " " + model;
                        if (bus == 17) label = "SSD NVMe " + model;

                        extra.Disks.Add(new DiskInfo { Model = model, MediaType = mediaType, SizeGb = sizeGb, IsSystem = false });
                        // The SSD check is a substring test, so "SSD/SCM" also sets HasSsd. A disk
                        // that reports both SSD and HDD traits counts only as SSD.
                        if (mediaType.Contains("SSD")) extra.HasSsd = true;
                        else if (mediaType == "HDD") extra.HasHdd = true;

                        Log.Info("Disco detectado: " + label + " " + sizeGb + " GB");
                    }
                }
            }
            catch (Exception ex) { Log.Warn("MSFT_PhysicalDisk: " + ex.Message); }

            // The older Win32_DiskDrive query runs only when the storage namespace added no disk,
            // either because it failed or because it returned nothing. This keeps the same disk
            // from being listed twice.
            if (extra.Disks.Count == 0)
            {
                try
                {
                    using (var searcher = new ManagementObjectSearcher(
                        "SELECT Model, Size, MediaType FROM Win32_DiskDrive"))
                    {
                        foreach (var obj in searcher.Get())
                        {
                            var model = Convert.ToString(obj["Model"]).Trim();
                            var mediaType = Convert.ToString(obj["MediaType"]);
                            double sizeGb = Math.Round(ToLong(obj["Size"]) / (1024.0 * 1024 * 1024), 1);

                            string lower = (model + " " + mediaType).ToLowerInvariant();
                            // This class has no reliable SSD/HDD flag, so the type is guessed from
                            // words in the model and media text. SSD keywords are checked first.
                            bool ssd = lower.Contains("ssd") || lower.Contains("solid") || lower.Contains("nvme");
                            bool hdd = lower.Contains("hdd") || lower.Contains("hard disk");
                            var traits = ssd ? "SSD" : hdd ? "HDD" : "Desconocido";
                            extra.Disks.Add(new DiskInfo { Model = model, MediaType = traits, SizeGb = sizeGb });
                            if (ssd) extra.HasSsd = true;
                            else if (hdd) extra.HasHdd = true;
                        }
                    }
                }
                catch (Exception ex) { Log.Warn("Win32_DiskDrive: " + ex.Message); }
            }
        }

        private static void RamModules(HardwareExtra extra)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT DeviceLocator, Capacity, Speed, ConfiguredClockSpeed, Manufacturer FROM Win32_PhysicalMemory"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        // The configured clock is preferred. Speed is used only when the
                        // configured clock is 0 or missing.
                        int speed = ToInt(obj["ConfiguredClockSpeed"]);
                        if (speed <= 0) speed = ToInt(obj["Speed"]);
                        extra.RamModules.Add(new RamModuleInfo
                        {
                            Slot = Convert.ToString(obj["DeviceLocator"]),
                            CapacityGb = Math.Round(ToLong(obj["Capacity"]) / (1024.0 * 1024 * 1024), 1),
                            Speed = speed,
                            Manufacturer = Convert.ToString(obj["Manufacturer"]),
                        });
                    }
                }
            }
            catch (Exception ex) { Log.Warn("RamModules: " + ex.Message); }
        }

        private static void Monitors(HardwareExtra extra)
        {
            var friendly = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"root\wmi", "SELECT UserFriendlyName FROM WmiMonitorID"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        // UserFriendlyName is a zero-padded array of UTF-16 code units. The zeros
                        // are dropped before building the string.
                        if (obj["UserFriendlyName"] is ushort[] values && values.Length > 0)
                        {
                            var chars = values.Where(c => c != 0).Select(c => (char)c);
                            friendly.Add(new string(chars.ToArray()));
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Monitores WMI: " + ex.Message); }

            try
            {
                var screens = Screen.AllScreens;
                for (int i = 0; i < screens.Length; i++)
                {
                    var screen = screens[i];
                    int refresh = 0;
                    // If no refresh rate is read, the value stays 0.
                    SystemInfoService.TryGetRefreshRate(screen.DeviceName, out refresh);
                    extra.Monitors.Add(new MonitorInfo
                    {
                        Name = i < friendly.Count ? friendly[i] : (screen.Primary ? "Monitor principal" : "Monitor " + (i + 1)),
                        DeviceName = screen.DeviceName,
                        Width = screen.Bounds.Width,
                        Height = screen.Bounds.Height,
                        RefreshRate = refresh,
                        Primary = screen.Primary,
                    });
                }
            }
            catch (Exception ex) { Log.Warn("Monitores pantalla: " + ex.Message); }
        }

        private static void Services(HardwareExtra extra)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT Name, DisplayName, State FROM Win32_Service WHERE State='Running'"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        // Every running service is counted. Only those whose lower-cased Name
                        // matches HeavyServiceNames exactly are listed, and they are listed by
                        // DisplayName.
                        extra.RunningServiceCount++;
                        var name = Convert.ToString(obj["Name"]).ToLowerInvariant();
                        if (Array.Exists(HeavyServiceNames, n => n == name))
                        {
                            extra.HeavyServices.Add(Convert.ToString(obj["DisplayName"]));
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Servicios: " + ex.Message); }
        }

        private static void Startup(HardwareExtra extra)
        {
            try
            {
                var entries = new List<string>();
                ReadRunKey(entries, Microsoft.Win32.RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Run");
                ReadRunKey(entries, Microsoft.Win32.RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\RunOnce");
                ReadRunKey(entries, Microsoft.Win32.RegistryHive.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Run");
                ReadRunKey(entries, Microsoft.Win32.RegistryHive.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run");

                var folders = new[]
                {
                    Environment.GetFolderPath(Environment.SpecialFolder.Startup),
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
                };
                foreach (var folder in folders)
                {
                    try
                    {
                        if (!System.IO.Directory.Exists(folder))
                        {
                            continue;
                        }
                        foreach (var path in System.IO.Directory.GetFiles(folder))
                        {
                            var name = System.IO.Path.GetFileNameWithoutExtension(path);
                            if (!name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                            {
                                entries.Add(name);
                            }
                        }
                    }
                    catch { }
                }

                // StartupCount is taken before de-duplication. It can exceed the number of names,
                // because the same entry may come from several keys, views or folders.
                extra.StartupCount = entries.Count;
                // Duplicates are removed case-insensitively and the list is capped at 40 names.
                // The heavy list is built from this capped list, so entries past 40 are never
                // flagged.
                extra.StartupNames = entries
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(40)
                    .ToList();
                extra.StartupHeavyNames = extra.StartupNames
                    .Where(n => HeavyStartupNames.Any(h => n.ToLowerInvariant().Contains(h)))
                    .ToList();
            }
            catch (Exception ex) { Log.Warn("Startup: " + ex.Message); }
        }

        /// <summary>
        /// Adds the value names (not the commands) of one Run key. Missing keys and access errors
        /// add nothing.
        /// </summary>
        private static void ReadRunKey(List<string> entries, Microsoft.Win32.RegistryHive hive, string path)
        {
            try
            {
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry64))
                {
                    using (var key = baseKey.OpenSubKey(path))
                    {
                        if (key == null)
                        {
                            return;
                        }
                        foreach (var name in key.GetValueNames())
                        {
                            if (!string.IsNullOrWhiteSpace(name)) entries.Add(name);
                        }
                    }
                }
            }
            catch { }
            try
            {
                // Only HKLM is read a second time through the 32-bit view. That view can return
                // value names already added from the 64-bit view, and those add to StartupCount.
                if (hive != Microsoft.Win32.RegistryHive.LocalMachine)
                {
                    return;
                }
                using (var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(hive, Microsoft.Win32.RegistryView.Registry32))
                {
                    using (var key = baseKey.OpenSubKey(path))
                    {
                        if (key != null)
                        {
                            foreach (var name in key.GetValueNames())
                            {
                                if (!string.IsNullOrWhiteSpace(name)) entries.Add(name);
                            }
                        }
                    }
                }
            }
            catch { }
        }

        private static void Security(HardwareExtra extra)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    @"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        // Set for any registered product, whether enabled or not. With several
                        // products, SeguridadDetalle ends up describing the last one returned.
                        extra.DefensorDetectado = true;
                        var name = Convert.ToString(obj["displayName"]);
                        int state = ToInt(obj["productState"]);

                        // productState bit 0x1000 = habilitado.
                        bool enabled = (state & 0x1000) != 0;
                        // Takes bits 8 to 15 of productState. A header of 0x10 or 0x11 marks the
                        // product enabled even when bit 0x1000 is clear. A header of 0 leaves the
                        // bit test as it was, and any other header is not changed.
                        int header = (state >> 8) & 0xFF;
                        if (header == 0x10 || header == 0x11 || header == 0) enabled = enabled || header != 0;

                        // DefensorActivo is never cleared, so one enabled product is enough for it
                        // to stay true.
                        if (enabled) extra.DefensorActivo = true;
                        extra.SeguridadDetalle = (string.IsNullOrWhiteSpace(name) ? "Antivirus" : name)
                            + (enabled ? " activo" : " desactivado");
                    }
                }
            }
            catch (Exception ex) { Log.Warn("SecurityCenter2: " + ex.Message); }
        }

        private static void ProcessorVirtualization(HardwareExtra extra)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT VirtualizationFirmwareEnabled, SecondLevelAddressTranslationExtensions FROM Win32_Processor"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        // Only the first processor is read. A missing or non-bool value leaves
                        // CpuVirtualization unchanged.
                        var value = obj["VirtualizationFirmwareEnabled"];
                        if (value != null && value is bool)
                        {
                            extra.CpuVirtualization = (bool)value;
                        }
                        break;
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Virtualizacion: " + ex.Message); }
        }

        private static void Hotfixes(HardwareExtra extra)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT HotFixID, InstalledOn FROM Win32_QuickFixEngineering"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        // Every hotfix is counted, including ones with no install date.
                        extra.HotfixCount++;
                        var installed = Convert.ToString(obj["InstalledOn"]);
                        if (string.IsNullOrWhiteSpace(installed))
                        {
                            continue;
                        }
                        var culture = System.Globalization.CultureInfo.InvariantCulture;
                        DateTime date;
                        // The invariant culture is tried first, then the current culture. The
                        // latest date that parses is kept.
                        if ((DateTime.TryParse(installed, culture, System.Globalization.DateTimeStyles.None, out date)
                                || DateTime.TryParse(installed, out date))
                            && (!extra.LastHotfixDate.HasValue || date > extra.LastHotfixDate.Value))
                        {
                            extra.LastHotfixDate = date;
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Hotfixes: " + ex.Message); }
        }

        private static void Chassis(HardwareExtra extra)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT ChassisTypes FROM Win32_SystemEnclosure"))
                {
                    foreach (var obj in searcher.Get())
                    {
                        // Enclosures with no chassis types are skipped. The first type of the
                        // first enclosure that has types decides the result.
                        if (!(obj["ChassisTypes"] is ushort[] types) || types.Length == 0)
                        {
                            continue;
                        }
                        extra.Chassis = ChassisName(types[0]);
                        break;
                    }
                }
            }
            catch (Exception ex) { Log.Warn("Chassis: " + ex.Message); }
        }

        /// <summary>
        /// Maps SMBIOS chassis type codes to labels. Codes 8 and 9 share one label, and any code
        /// not listed maps to "Computadora".
        /// </summary>
        private static string ChassisName(ushort type)
        {
            switch (type)
            {
                case 3: return "Escritorio";
                case 4: return "Low profile";
                case 5: return "Pizza box";
                case 6: return "Mini torre";
                case 7: return "Torre";
                case 8: return "Portatil";
                case 9: return "Portatil";
                case 10: return "Notebook";
                case 11: return "Handheld";
                case 12: return "Docking station";
                case 13: return "Todo en uno";
                case 14: return "Sub notebook";
                case 30: return "Tablet";
                case 31: return "Convertible";
                case 32: return "Detachable";
                default: return "Computadora";
            }
        }

        /// <summary>
        /// A null or unconvertible value gives 0. A missing Size therefore shows as 0 GB, and a
        /// missing MediaType falls to "Desconocido".
        /// </summary>
        internal static int ToInt(object value)
        {
            try { return value == null ? 0 : Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        internal static long ToLong(object value)
        {
            try { return value == null ? 0 : Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return 0; }
        }
    }
}
