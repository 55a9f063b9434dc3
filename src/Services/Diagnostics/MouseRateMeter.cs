using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace DallaTo.Services.Diagnostics
{
    /// <summary>
    /// Mide el polling rate real del mouse con Raw Input (WM_INPUT): cada reporte de movimiento
    /// llega como un mensaje a una ventana oculta del hilo de UI, que guarda su instante. Cada
    /// 100 ms publica una lectura del ultimo segundo en <see cref="Sample"/>, en el hilo de UI.
    /// </summary>
    public sealed class MouseRateMeter : IDisposable
    {
        private const int WM_INPUT = 0x00FF;
        private const uint RID_INPUT = 0x10000003;
        private const uint RIM_TYPEMOUSE = 0;
        private const uint RIDEV_REMOVE = 0x00000001;
        private const uint RIDEV_INPUTSINK = 0x00000100;
        private const double WindowMs = 1000;
        private const double SampleEveryMs = 100;

        private readonly List<double> _times = new List<double>();
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private HwndSource _window;
        private bool _running;
        private int _injected;
        private double _lastSample;

        public event Action<MouseRateSample> Sample;

        [StructLayout(LayoutKind.Sequential)]
        private struct RAWINPUTDEVICE
        {
            public ushort usUsagePage;
            public ushort usUsage;
            public uint dwFlags;
            public IntPtr hwndTarget;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterRawInputDevices(RAWINPUTDEVICE[] devices, uint count, uint size);

        [DllImport("user32.dll")]
        private static extern uint GetRawInputData(IntPtr hRawInput, uint command, IntPtr data, ref uint size, uint headerSize);

        /// <summary>Registra el mouse (pagina 1, uso 2) para recibir su entrada aunque la ventana no tenga el foco.</summary>
        public void Start()
        {
            if (_running) return;
            if (_window == null)
            {
                // HWND_MESSAGE (-3): ventana solo de mensajes, nunca visible.
                _window = new HwndSource(new HwndSourceParameters("DallaToMouseRate") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
                _window.AddHook(WndProc);
            }
            if (!Register(RIDEV_INPUTSINK, _window.Handle))
                throw new InvalidOperationException("No se pudo leer la entrada del mouse (Raw Input, error " + Marshal.GetLastWin32Error() + ").");
            _running = true;
        }

        public void Stop()
        {
            if (!_running) return;
            _running = false;
            Register(RIDEV_REMOVE, IntPtr.Zero);
        }

        /// <summary>Borra los instantes y el conteo de eventos inyectados.</summary>
        public void Reset()
        {
            _times.Clear();
            _injected = 0;
            _lastSample = 0;
        }

        public void Dispose()
        {
            Stop();
            if (_window != null)
            {
                _window.RemoveHook(WndProc);
                _window.Dispose();
                _window = null;
            }
        }

        private static bool Register(uint flags, IntPtr target)
        {
            var device = new RAWINPUTDEVICE { usUsagePage = 1, usUsage = 2, dwFlags = flags, hwndTarget = target };
            return RegisterRawInputDevices(new[] { device }, 1, (uint)Marshal.SizeOf(typeof(RAWINPUTDEVICE)));
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_INPUT || !_running) return IntPtr.Zero;
            try { OnInput(lParam); }
            catch (Exception ex) { Core.Log.Warn("MouseRateMeter: " + ex.Message); }
            return IntPtr.Zero;
        }

        private void OnInput(IntPtr rawInput)
        {
            // RAWINPUTHEADER: dwType, dwSize, hDevice, wParam; detras va RAWMOUSE con lLastX en +12
            // y lLastY en +16.
            uint headerSize = (uint)(8 + 2 * IntPtr.Size);
            uint size = 0;
            GetRawInputData(rawInput, RID_INPUT, IntPtr.Zero, ref size, headerSize);
            if (size < headerSize + 20) return;
            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (GetRawInputData(rawInput, RID_INPUT, buffer, ref size, headerSize) != size) return;
                if ((uint)Marshal.ReadInt32(buffer, 0) != RIM_TYPEMOUSE) return;
                // Clics y rueda no mueven el puntero: solo cuentan los reportes de movimiento.
                int dx = Marshal.ReadInt32(buffer, (int)headerSize + 12);
                int dy = Marshal.ReadInt32(buffer, (int)headerSize + 16);
                if (dx == 0 && dy == 0) return;
                // Los eventos inyectados (SendInput, escritorio remoto) no traen dispositivo.
                if (Marshal.ReadIntPtr(buffer, 8) == IntPtr.Zero) _injected++;
            }
            finally { Marshal.FreeHGlobal(buffer); }

            double now = _clock.Elapsed.TotalMilliseconds;
            _times.Add(now);
            int old = 0;
            while (old < _times.Count && _times[old] < now - WindowMs) old++;
            if (old > 0) _times.RemoveRange(0, old);

            if (now - _lastSample < SampleEveryMs) return;
            _lastSample = now;
            var handler = Sample;
            if (handler != null) handler(MouseRateSample.From(_times, _injected));
        }
    }
}
