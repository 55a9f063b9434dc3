using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using DallaTo.Core;

namespace DallaTo.Services
{
    /// <summary>
    /// Atajo global de teclado (RegisterHotKey de user32) atado a una ventana: el WM_HOTKEY llega
    /// por el hook de su HwndSource y llama a la accion. Dispose lo libera.
    /// </summary>
    public sealed class GlobalHotkey : IDisposable
    {
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_NOREPEAT = 0x4000;
        private static int _nextId = 0x5100;

        private readonly int _id;
        private readonly Action _callback;
        private HwndSource _source;

        public bool Registered { get; private set; }

        private GlobalHotkey(int id, Action callback) { _id = id; _callback = callback; }

        /// <summary>
        /// ModifierKeys usa los mismos bits que MOD_ALT/MOD_CONTROL/MOD_SHIFT/MOD_WIN. Si otra app
        /// ya tiene el atajo, Registered queda en false y solo se registra en el log.
        /// </summary>
        public static GlobalHotkey Attach(Window window, ModifierKeys modifiers, Key key, Action callback, string description)
        {
            var hk = new GlobalHotkey(++_nextId, callback);
            IntPtr hwnd = new WindowInteropHelper(window).EnsureHandle();
            hk._source = HwndSource.FromHwnd(hwnd);
            if (hk._source != null) hk._source.AddHook(hk.WndProc);
            hk.Registered = RegisterHotKey(hwnd, hk._id, (uint)modifiers | MOD_NOREPEAT, (uint)KeyInterop.VirtualKeyFromKey(key));
            if (!hk.Registered) Log.Warn("Atajo no disponible (lo usa otra aplicacion): " + description);
            return hk;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_HOTKEY && wParam.ToInt32() == _id)
            {
                handled = true;
                try { _callback?.Invoke(); }
                catch (Exception ex) { Log.Warn("Atajo: " + ex.Message); }
            }
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            if (_source == null) return;
            if (Registered) UnregisterHotKey(_source.Handle, _id);
            _source.RemoveHook(WndProc);
            _source = null;
            Registered = false;
        }
    }
}
