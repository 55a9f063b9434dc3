/*
 * Gathers read-only facts about the machine and the program for display: assembly version,
 * administrator membership, the Windows name from the registry, machine and user names, OS bitness
 * and the size of the app data folder. Each value is computed again on every access, and several
 * return a fixed value instead of throwing.
 */
using System;
using DallaTo.Core;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace DallaTo.Services.Custom
{
    /// <summary>
    /// Detalles del equipo (version de Windows, admin...) que se muestran en la barra y el paneles de sistema.
    /// </summary>
    public static class SystemStatusService
    {
        public static string DisplayVersion
        {
            get
            {
                try
                {
                    Version v = Assembly.GetExecutingAssembly().GetName().Version;
                    if (v == null) return "1.0.0";
                    if (v.Major == 0) return "1.0.0";
                    return v.Build > 0
                        ? v.Major + "." + v.Minor + "." + v.Build
                        : v.Major + "." + v.Minor;
                }
                catch { return "1.0.0"; }
            }
        }

        public static bool IsAdmin
        {
            get
            {
                try
                {
                    // Checks whether the current Windows identity belongs to the built-in
                    // Administrators role; any error reports false.
                    using (WindowsIdentity id = WindowsIdentity.GetCurrent())
                        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                }
                catch { return false; }
            }
        }

        public static string WindowsName
        {
            get
            {
                string product = Convert.ToString(RegistryUtil.ReadValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName"));
                string ver = Convert.ToString(RegistryUtil.ReadValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion"));
                string build = Convert.ToString(RegistryUtil.ReadValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild"));
                string ubr = Convert.ToString(RegistryUtil.ReadValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR"));
                // Missing registry values become empty strings through Convert.ToString, and an
                // empty product name falls back to the runtime's OS version string.
                if (string.IsNullOrWhiteSpace(product)) product = Environment.OSVersion.VersionString;

                // Builds "ProductName DisplayVersion (build CurrentBuild.UBR)" and leaves out each
                // missing part; the UBR suffix appears only together with a build number.
                string name = product.Trim();
                if (!string.IsNullOrWhiteSpace(ver)) name += " " + ver.Trim();
                if (!string.IsNullOrWhiteSpace(build))
                {
                    name += " (build " + build.Trim();
                    if (!string.IsNullOrWhiteSpace(ubr)) name += "." + ubr.Trim();
                    name += ")";
                }
                return name;
            }
        }

        public static string PcName { get { return Environment.MachineName; } }
        public static string CurrentUser { get { return Environment.UserName; } }

        public static string Architecture
        {
            get
            {
                return Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits";
            }
        }

        public static string DataFolderSize()
        {
            try
            {
                long bytes = 0;
                string root = Storage.AppDataDir;
                foreach (var f in Directory.GetFiles(root, "*.*", SearchOption.AllDirectories))
                {
                    // Files that vanish or can't be read are skipped; if enumerating the folder
                    // itself fails, the whole result is "0 B".
                    try { bytes += new FileInfo(f).Length; } catch { }
                }
                return Ui.FormatBytes(bytes);
            }
            catch { return "0 B"; }
        }
    }
}
