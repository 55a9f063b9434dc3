using System;
using System.Runtime.InteropServices;

namespace DallaTo.Core
{
    /// <summary>
    /// La app pide "DpiAware" (render nitido a cualquier escala). Pero cuando abrimos dialogos modales de
    /// Win32 (confirmaciones, mensajes), recien en ese momento se crean los handles con la conciencia DPI
    /// y aparecen mas chicos que la ventana. Esto marca al proceso como per-monitor DPI desde el primer
    /// segundo para que todas las ventanas que cree (XAML o Win32) usen el DPI correcto.
    /// </summary>
    public static class DpiAwareness
    {
        private static bool _done;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr dpiContext);

        [DllImport("shcore.dll")]
        private static extern int SetProcessDpiAwareness(int value); // 2 = PROCESS_PER_MONITOR_DPI_AWARE

        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        public static void Ensure()
        {
            // Runs only on the first call; the flag is not thread-safe, so this should be called
            // at startup before any window is created.
            if (_done) return;
            _done = true;
            try
            {
                // -4 = PER_MONITOR_AWARE_V2
                if (SetProcessDpiAwarenessContext(new IntPtr(-4))) return;
            }
            catch { }
            try
            {
                // Fallback for systems without the context API; it returns 0 on success.
                if (SetProcessDpiAwareness(2) == 0) return;
            }
            catch { }
            // Last resort is system-wide DPI awareness only. Missing entry points throw and are
            // caught.
            try { SetProcessDPIAware(); } catch { }
        }
    }
}
