using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace DallaTo.Core
{
    /// <summary>Una muestra del uso del equipo (porcentajes 0-100).</summary>
    public class LiveStats
    {
        public double Cpu { get; set; }
        public double Gpu { get; set; }
        public double RamPercent { get; set; }
        public double RamUsedGb { get; set; }
        public double RamTotalGb { get; set; }
        public double DiskPercent { get; set; }
    }

    /// <summary>
    /// Monitor en vivo de CPU, GPU, RAM y disco (pagina Sistema y widget). Muestrea una vez por
    /// segundo en segundo plano y avisa por Updated en el hilo de UI. Tambien agrupa los ajustes
    /// de memoria y timer que usan los tweaks.
    /// </summary>
    public sealed class LiveMonitor
    {
        private const int HistoryLength = 60;

        public static LiveMonitor Instance { get; } = new LiveMonitor();
        public event Action<LiveStats> Updated;
        public LiveStats Current { get; private set; } = new LiveStats();
        public List<double> CpuHistory { get; } = new List<double>();
        public List<double> RamHistory { get; } = new List<double>();
        public List<double> GpuHistory { get; } = new List<double>();

        private readonly object _gate = new object();
        private Timer _timer;
        private int _sampling;
        private int _ticks;
        private PerformanceCounter _cpu, _disk;
        private List<PerformanceCounter> _gpu = new List<PerformanceCounter>();

        private LiveMonitor() { }

        /// <summary>Arranca el muestreo; llamarlo de nuevo no hace nada.</summary>
        public void Start()
        {
            lock (_gate)
            {
                if (_timer != null) return;
                _timer = new Timer(_ => Sample(), null, 0, 1000);
            }
        }

        private void Sample()
        {
            // Un muestreo lento (contadores de GPU) no se pisa con el siguiente.
            if (Interlocked.Exchange(ref _sampling, 1) == 1) return;
            try
            {
                var s = new LiveStats
                {
                    Cpu = Clamp(Next(_cpu)),
                    DiskPercent = Clamp(Next(_disk)),
                    Gpu = Clamp(_gpu.Sum(c => Next(c)))
                };
                // Los contadores nuevos se leen desde la muestra siguiente: dos lecturas seguidas dan 0.
                if (_cpu == null) _cpu = TryCounter("Processor", "% Processor Time", "_Total");
                if (_disk == null) _disk = TryCounter("PhysicalDisk", "% Disk Time", "_Total");
                // Las instancias de "GPU Engine" nacen y mueren con los procesos: se releen cada 10 s.
                if (_ticks++ % 10 == 0) RefreshGpuCounters();
                var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
                if (GlobalMemoryStatusEx(ref mem) && mem.ullTotalPhys > 0)
                {
                    s.RamTotalGb = mem.ullTotalPhys / 1073741824.0;
                    s.RamUsedGb = (mem.ullTotalPhys - mem.ullAvailPhys) / 1073741824.0;
                    s.RamPercent = Clamp(s.RamUsedGb * 100.0 / s.RamTotalGb);
                }

                Ui.RunOnUi(() =>
                {
                    Current = s;
                    Push(CpuHistory, s.Cpu);
                    Push(RamHistory, s.RamPercent);
                    Push(GpuHistory, s.Gpu);
                    var handler = Updated;
                    if (handler != null) handler(s);
                });
            }
            catch (Exception ex) { Log.Warn("Monitor en vivo: " + ex.Message); }
            finally { Interlocked.Exchange(ref _sampling, 0); }
        }

        private void RefreshGpuCounters()
        {
            var list = new List<PerformanceCounter>();
            try
            {
                var cat = new PerformanceCounterCategory("GPU Engine");
                foreach (string inst in cat.GetInstanceNames().Where(n => n.EndsWith("engtype_3D", StringComparison.OrdinalIgnoreCase)))
                {
                    var c = TryCounter("GPU Engine", "Utilization Percentage", inst);
                    if (c != null) list.Add(c);
                }
            }
            catch (Exception ex) { Log.Warn("Monitor en vivo (GPU): " + ex.Message); }
            foreach (var old in _gpu) old.Dispose();
            _gpu = list;
        }

        private static PerformanceCounter TryCounter(string category, string counter, string instance)
        {
            try
            {
                var c = new PerformanceCounter(category, counter, instance, true);
                c.NextValue(); // la primera lectura siempre da 0
                return c;
            }
            catch { return null; }
        }

        private static double Next(PerformanceCounter c)
        {
            if (c == null) return 0;
            try { return c.NextValue(); } catch { return 0; }
        }

        private static double Clamp(double v) { return double.IsNaN(v) ? 0 : Math.Max(0, Math.Min(100, v)); }

        private static void Push(List<double> list, double value)
        {
            list.Add(value);
            if (list.Count > HistoryLength) list.RemoveAt(0);
        }

        // ----------------- Memoria y timer (tweaks "purge" y "timer") -----------------

        /// <summary>Vacia la lista de espera (standby) de la memoria, como RAMMap "Empty Standby List".</summary>
        public static bool PurgeStandbyList()
        {
            try
            {
                if (!EnablePrivilege("SeProfileSingleProcessPrivilege")) return false;
                int command = MemoryPurgeStandbyList;
                int status = NtSetSystemInformation(SystemMemoryListInformation, ref command, sizeof(int));
                if (status != 0) Log.Warn("Purgar lista de espera: NTSTATUS 0x" + status.ToString("X8"));
                return status == 0;
            }
            catch (Exception ex)
            {
                Log.Warn("Purgar lista de espera: " + ex.Message);
                return false;
            }
        }

        private static uint _timerRequested;

        /// <summary>Pide la resolucion del timer del sistema en microsegundos (500 = 0,5 ms) mientras la app siga abierta.</summary>
        public static bool SetTimerResolution(uint microseconds)
        {
            try
            {
                uint current;
                // NtSetTimerResolution trabaja en unidades de 100 ns.
                int status = NtSetTimerResolution(microseconds * 10, true, out current);
                if (status != 0) { Log.Warn("Timer: NTSTATUS 0x" + status.ToString("X8")); return false; }
                _timerRequested = microseconds * 10;
                Log.Info("Timer del sistema: " + (current / 10000.0) + " ms");
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("Timer: " + ex.Message);
                return false;
            }
        }

        public static void ReleaseTimerResolution()
        {
            if (_timerRequested == 0) return;
            try
            {
                uint current;
                NtSetTimerResolution(_timerRequested, false, out current);
                _timerRequested = 0;
            }
            catch (Exception ex) { Log.Warn("Timer: " + ex.Message); }
        }

        private static bool EnablePrivilege(string privilege)
        {
            IntPtr token;
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out token)) return false;
            try
            {
                var tp = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Attributes = SE_PRIVILEGE_ENABLED };
                if (!LookupPrivilegeValue(null, privilege, out tp.Luid)) return false;
                // AdjustTokenPrivileges "funciona" aunque no se tenga el privilegio; el error lo dice.
                return AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero) && Marshal.GetLastWin32Error() == 0;
            }
            finally { CloseHandle(token); }
        }

        private const int SystemMemoryListInformation = 80;
        private const int MemoryPurgeStandbyList = 4;
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x20, TOKEN_QUERY = 0x8, SE_PRIVILEGE_ENABLED = 0x2;

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength, dwMemoryLoad;
            public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

        [DllImport("ntdll.dll")]
        private static extern int NtSetSystemInformation(int infoClass, ref int info, int length);

        [DllImport("ntdll.dll")]
        private static extern int NtSetTimerResolution(uint desired, [MarshalAs(UnmanagedType.U1)] bool set, out uint current);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(string system, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES state, uint length, IntPtr previous, IntPtr returnLength);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
