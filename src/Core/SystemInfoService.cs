using System.Threading.Tasks;

namespace DallaTo.Core
{
    // OWNER: diagnostics issue (#4). Compile-only outline; replace the whole file with the real class.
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

    public static class SystemInfoService
    {
        public static SystemSnapshot Current { get; private set; }
        public static Task<SystemSnapshot> CollectAsync() { return Task.FromResult(Current = new SystemSnapshot()); }
        public static bool TryGetRefreshRate(string deviceName, out int hz) { hz = 0; return false; }
    }
}
