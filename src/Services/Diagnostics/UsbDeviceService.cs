/*
 * Builds a USB inventory from two WMI queries. The Win32_PnPEntity query fills a lookup of every
 * device by DeviceID, and the Win32_USBControllerDevice query returns rows that link each device
 * to its controller. Collect joins the two, labels each controller as chipset or add-in from the
 * vendor code in its PnP id, groups devices under their controller and counts mice and keyboards.
 * CollectAsync runs Collect off the calling thread. UsbDeviceInfo, UsbControllerInfo and UsbReport
 * are plain result types, and errors go into UsbReport.Error rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Threading.Tasks;
using DallaTo.Core;

namespace DallaTo.Services.Diagnostics
{
    public class UsbDeviceInfo
    {
        public string Name { get; set; }
        public string Class { get; set; }
        public string Vendor { get; set; }
        public string DeviceId { get; set; }
        public string Controller { get; set; }
        public string ControllerType { get; set; }
        public bool IsChipset { get; set; }
        public bool IsHub { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// True for the Mouse, Keyboard and HIDClass PnP classes. Collect uses it to list input
        /// devices first.
        /// </summary>
        public bool IsInput { get { return Class == "Mouse" || Class == "Keyboard" || Class == "HIDClass"; } }
    }

    public class UsbControllerInfo
    {
        public string Name { get; set; }
        public string Vendor { get; set; }
        public bool IsChipset { get; set; }
        /// <summary>
        /// Counts every device linked to this controller, including devices later cut from the
        /// report's 30-entry list.
        /// </summary>
        public int DeviceCount { get; set; }
    }

    public class UsbReport
    {
        public List<UsbDeviceInfo> Devices { get; set; } = new List<UsbDeviceInfo>();
        public List<UsbControllerInfo> Controllers { get; set; } = new List<UsbControllerInfo>();
        public int MouseCount { get; set; }
        public int KeyboardCount { get; set; }
        public string Error { get; set; }

        public int InputCount { get { return MouseCount + KeyboardCount; } }

        /// <summary>
        /// True when at least one controller was not classed as chipset by Collect.
        /// </summary>
        public bool HasExternalController
        {
            get { return Controllers.Any(c => !c.IsChipset); }
        }
    }

    /// <summary>
    /// USB con mapeo correcto: Dependent (dispositivo) -> Antecedent (controladora).
    /// </summary>
    public static class UsbDeviceService
    {
        private class PnpInfo
        {
            public string Name;
            public string PnpClass;
            public string Manufacturer;
            public string Status;
            public string PnpDeviceId;
        }

        public static async Task<UsbReport> CollectAsync()
        {
            return await Task.Run(() => Collect()).ConfigureAwait(false);
        }

        private static UsbReport Collect()
        {
            var report = new UsbReport();
            var pnp = new Dictionary<string, PnpInfo>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT DeviceID, Name, PNPClass, Manufacturer, Status, PNPDeviceID FROM Win32_PnPEntity"))
                foreach (ManagementObject mo in s.Get())
                {
                    // For a repeated DeviceID, the first row seen wins; empty ids are skipped.
                    string id = Convert.ToString(mo["DeviceID"]);
                    if (string.IsNullOrEmpty(id) || pnp.ContainsKey(id)) continue;
                    pnp[id] = new PnpInfo
                    {
                        Name = Convert.ToString(mo["Name"]),
                        PnpClass = Convert.ToString(mo["PNPClass"]),
                        Manufacturer = Convert.ToString(mo["Manufacturer"]),
                        Status = Convert.ToString(mo["Status"]),
                        PnpDeviceId = Convert.ToString(mo["PNPDeviceID"]),
                    };
                }
            }
            catch (Exception ex)
            {
                // Without the device lookup the links below cannot be resolved, so the report
                // comes back with only Error set.
                report.Error = ex.Message;
                Log.Warn("USB PnP: " + ex.Message);
                return report;
            }

            var controllers = new Dictionary<string, UsbControllerInfo>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT Antecedent, Dependent FROM Win32_USBControllerDevice"))
                foreach (ManagementObject mo in s.Get())
                {
                    // Antecedent and Dependent are object paths. ExtractId pulls out the quoted
                    // DeviceID, and Normalize undoes WMI's doubled backslashes so the text matches
                    // the keys from the first query.
                    string ant = Normalize(ExtractId(Convert.ToString(mo["Antecedent"])));
                    string dep = Normalize(ExtractId(Convert.ToString(mo["Dependent"])));
                    PnpInfo controllerPnp;
                    PnpInfo devicePnp;
                    // Links to devices missing from the first query are dropped.
                    if (string.IsNullOrEmpty(dep) || !pnp.TryGetValue(dep, out devicePnp)) continue;
                    // Filtra root hub: no es el dispositivo real.
                    if (string.Equals(devicePnp.PnpClass, "USB", StringComparison.OrdinalIgnoreCase)
                        && devicePnp.Name != null
                        && devicePnp.Name.ToLowerInvariant().Contains("root hub"))
                        continue;
                    // The controller itself may be missing from the lookup. Its name then falls
                    // back to a generic label, and the vendor checks run on the raw Antecedent id.
                    pnp.TryGetValue(ant, out controllerPnp);
                    string cName = controllerPnp != null && !string.IsNullOrWhiteSpace(controllerPnp.Name) ? controllerPnp.Name : "Controladora USB";
                    string ctrlPnp = controllerPnp != null ? controllerPnp.PnpDeviceId : ant;
                    // Only VEN_8086 and VEN_1022 count as chipset. VEN_10DE and VEN_1B21 get a
                    // vendor label but are treated as add-in, and anything else is labelled
                    // Externa.
                    bool chipset = ctrlPnp != null && (ctrlPnp.IndexOf("VEN_8086", StringComparison.OrdinalIgnoreCase) >= 0
                        || ctrlPnp.IndexOf("VEN_1022", StringComparison.OrdinalIgnoreCase) >= 0);
                    string vendor = ctrlPnp != null && ctrlPnp.IndexOf("VEN_8086", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "Intel" : ctrlPnp != null && ctrlPnp.IndexOf("VEN_1022", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "AMD" : ctrlPnp != null && ctrlPnp.IndexOf("VEN_10DE", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "NVIDIA" : ctrlPnp != null && ctrlPnp.IndexOf("VEN_1B21", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "ASMedia" : "Externa";
                    string type = chipset ? "Chipset " + vendor : "Controladora " + vendor;

                    UsbControllerInfo ctrl;
                    // Controllers are keyed by the Antecedent id, and the first link seen fixes
                    // their name, vendor and chipset flag.
                    if (!controllers.TryGetValue(ant, out ctrl))
                    {
                        ctrl = new UsbControllerInfo { Name = cName, Vendor = vendor, IsChipset = chipset };
                        controllers[ant] = ctrl;
                    }
                    // A name containing "hub" marks a hub, and hubs sort last below.
                    bool isHub = devicePnp.Name != null && (devicePnp.Name.ToLowerInvariant().Contains("hub")
                        || (devicePnp.PnpClass == "USB" && devicePnp.Name.ToLowerInvariant().Contains("root")));
                    var item = new UsbDeviceInfo
                    {
                        Name = string.IsNullOrWhiteSpace(devicePnp.Name) ? "Dispositivo USB" : devicePnp.Name,
                        Class = devicePnp.PnpClass,
                        Vendor = devicePnp.Manufacturer,
                        DeviceId = dep,
                        Controller = cName,
                        ControllerType = type,
                        IsChipset = chipset,
                        IsHub = isHub,
                        Status = devicePnp.Status,
                    };
                    report.Devices.Add(item);
                    ctrl.DeviceCount++;
                }
            }
            catch (Exception ex)
            {
                // A failure here keeps the devices already added, which are still sorted and
                // counted below.
                report.Error = ex.Message;
                Log.Warn("Win32_USBControllerDevice: " + ex.Message);
            }

            // Chipset controllers come first, then the rest, each group ordered by name.
            report.Controllers = controllers.Values
                .OrderByDescending(c => c.IsChipset).ThenBy(c => c.Name).ToList();
            // Orders input devices first, then other devices, then hubs, each group by name, and
            // keeps only the first 30. The mouse and keyboard counts below see just those 30.
            report.Devices = report.Devices
                .OrderBy(d => d.IsInput ? 0 : (d.IsHub ? 2 : 1)).ThenBy(d => d.Name).Take(30).ToList();
            report.MouseCount = report.Devices.Count(d => d.Class == "Mouse");
            report.KeyboardCount = report.Devices.Count(d => d.Class == "Keyboard");

            // Respaldo por nombre si Windows no clasifica bien los HID del gaming.
            if (report.MouseCount == 0)
                report.MouseCount = report.Devices.Count(d => d.Name != null && d.Name.ToLowerInvariant().Contains("mouse"));
            // A name-based count replaces only a class count of zero, so one keyboard found by
            // class skips the name search entirely.
            if (report.KeyboardCount == 0)
                report.KeyboardCount = report.Devices.Count(d => d.Name != null
                    && (d.Name.ToLowerInvariant().Contains("keyboard") || d.Name.ToLowerInvariant().Contains("teclado")));
            return report;
        }

        /// <summary>
        /// Returns the text between DeviceID=" and the next quote, or null when either mark is
        /// missing. For a path ending DeviceID="ABC\\1" it returns ABC\\1, which Normalize turns
        /// into ABC\1.
        /// </summary>
        private static string ExtractId(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int i = path.IndexOf("DeviceID=\"", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return null;
            i += "DeviceID=\"".Length;
            int j = path.IndexOf('"', i);
            if (j < 0) return null;
            return path.Substring(i, j - i);
        }

        private static string Normalize(string id)
        {
            if (string.IsNullOrEmpty(id)) return id;
            // WMI entrega el ID con backslash doble en la ruta del ManagementObject.
            return id.Replace("\\\\", "\\");
        }
    }
}
