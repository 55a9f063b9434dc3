using System;
using System.Collections.Generic;

namespace DallaTo.Core
{
    // OWNER: tweaks issue (#3). Compile-only outline; replace the whole file with the real class.
    public class LiveStats
    {
        public double Cpu { get; set; }
        public double Gpu { get; set; }
        public double RamPercent { get; set; }
        public double RamUsedGb { get; set; }
        public double RamTotalGb { get; set; }
        public double DiskPercent { get; set; }
    }

    public sealed class LiveMonitor
    {
        public static LiveMonitor Instance { get; } = new LiveMonitor();
        public event Action<LiveStats> Updated;
        public LiveStats Current { get; private set; } = new LiveStats();
        public List<double> CpuHistory { get; } = new List<double>();
        public List<double> RamHistory { get; } = new List<double>();
        public List<double> GpuHistory { get; } = new List<double>();
        public void Start() { }
        public void Stop() { }
        public static bool PurgeStandbyList() { return false; }
        public static bool SetTimerResolution(uint microseconds) { return false; }
        public static void ReleaseTimerResolution() { }
    }

    public static class PowerPlanService
    {
        public static System.Threading.Tasks.Task<TweakResult> ImportAndActivateAsync(string resource, string kind, System.Threading.CancellationToken ct)
        {
            return System.Threading.Tasks.Task.FromResult(TweakResult.Fail("TODO"));
        }
    }
}
