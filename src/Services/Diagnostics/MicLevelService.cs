/*
 * Measures how loud the default microphone is. Start opens the waveIn mapper with an event
 * callback, queues four unmanaged buffers and starts a background thread that waits on that event
 * while the driver fills the buffers in turn. Each filled buffer is scanned for its largest
 * sample, marked not done and queued again, and then LevelChanged reports the block level together
 * with the running maximum. Stop halts the device, wakes and joins the thread, and then unprepares
 * and frees every buffer and closes the handle; Dispose calls it.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using DallaTo.Core;

namespace DallaTo.Services.Diagnostics
{
    /// <summary>
    /// Nivel del microfono predeterminado con waveIn (winmm): PCM de 16 bits mono a 16 kHz en
    /// bloques de 50 ms. <see cref="LevelChanged"/> da el pico del bloque y el pico maximo desde
    /// Start, ambos en % de la escala, desde un hilo de captura (no el de UI).
    /// </summary>
    public sealed class MicLevelService : IDisposable
    {
        /// <summary>
        /// WAVE_MAPPER: the system chooses the default input device.
        /// </summary>
        private const int WaveMapper = -1;
        /// <summary>
        /// CALLBACK_EVENT: the driver signals the event handle passed to waveInOpen instead of
        /// calling back into managed code.
        /// </summary>
        private const int CallbackEvent = 0x00050000;
        /// <summary>
        /// DRVM_MAPPER_PREFERRED_GET asks the mapper which device id it will use.
        /// </summary>
        private const int DrvmMapperPreferredGet = 0x2015;
        private const int WhdrDone = 0x00000001;
        private const int SampleRate = 16000;
        /// <summary>
        /// 16000 samples/s × 2 bytes / 20 = 1600 bytes, which is 800 samples or 50 ms per buffer.
        /// </summary>
        private const int BufferBytes = SampleRate * 2 / 20;
        /// <summary>
        /// Four buffers of 50 ms give about 200 ms of queued capture.
        /// </summary>
        private const int BufferCount = 4;

        private IntPtr _handle = IntPtr.Zero;
        private AutoResetEvent _event;
        private Thread _thread;
        /// <summary>
        /// Addresses of WAVEHDR blocks in unmanaged memory that the driver writes into. They must
        /// not move, and only Stop frees them.
        /// </summary>
        private IntPtr[] _headers;
        /// <summary>
        /// Volatile because Stop clears it on the caller's thread while CaptureLoop reads it.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Highest block level since Start; reset by Start and then written only by the capture
        /// thread.
        /// </summary>
        private double _peak;

        public event Action<double, double> LevelChanged;
        public string DeviceName { get; private set; }
        public string ErrorMessage { get; private set; }

        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEFORMATEX
        {
            public short wFormatTag;
            public short nChannels;
            public int nSamplesPerSec;
            public int nAvgBytesPerSec;
            public short nBlockAlign;
            public short wBitsPerSample;
            public short cbSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WAVEHDR
        {
            public IntPtr lpData;
            public int dwBufferLength;
            public int dwBytesRecorded;
            public IntPtr dwUser;
            public int dwFlags;
            public int dwLoops;
            public IntPtr lpNext;
            public IntPtr reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WAVEINCAPS
        {
            public short wMid;
            public short wPid;
            public int vDriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname;
            public int dwFormats;
            public short wChannels;
            public short wReserved1;
        }

        [DllImport("winmm.dll")] private static extern int waveInGetNumDevs();
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)] private static extern int waveInGetDevCaps(IntPtr deviceId, ref WAVEINCAPS caps, int size);
        [DllImport("winmm.dll")] private static extern int waveInMessage(IntPtr handle, int message, out int deviceId, out int flags);
        [DllImport("winmm.dll")] private static extern int waveInOpen(out IntPtr handle, int deviceId, ref WAVEFORMATEX format, IntPtr callback, IntPtr instance, int flags);
        [DllImport("winmm.dll")] private static extern int waveInPrepareHeader(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveInUnprepareHeader(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveInAddBuffer(IntPtr handle, IntPtr header, int size);
        [DllImport("winmm.dll")] private static extern int waveInStart(IntPtr handle);
        [DllImport("winmm.dll")] private static extern int waveInStop(IntPtr handle);
        [DllImport("winmm.dll")] private static extern int waveInReset(IntPtr handle);
        [DllImport("winmm.dll")] private static extern int waveInClose(IntPtr handle);

        /// <summary>Abre el microfono predeterminado; false con <see cref="ErrorMessage"/> si no se pudo.</summary>
        public bool Start()
        {
            if (_running) return true;
            ErrorMessage = null;
            try
            {
                if (waveInGetNumDevs() == 0)
                {
                    ErrorMessage = "No hay ningun microfono conectado o habilitado.";
                    return false;
                }
                DeviceName = PreferredDeviceName();

                _event = new AutoResetEvent(false);
                // PCM (format tag 1), mono and 16-bit, which gives 2 bytes per frame and 32000
                // bytes per second.
                var format = new WAVEFORMATEX { wFormatTag = 1, nChannels = 1, nSamplesPerSec = SampleRate, nAvgBytesPerSec = SampleRate * 2, nBlockAlign = 2, wBitsPerSample = 16 };
                int result = waveInOpen(out _handle, WaveMapper, ref format, _event.SafeWaitHandle.DangerousGetHandle(), IntPtr.Zero, CallbackEvent);
                if (result != 0)
                {
                    // Reset so that a later Stop sees the device as never opened and returns
                    // early.
                    _handle = IntPtr.Zero;
                    ErrorMessage = "No se pudo abrir el microfono (codigo " + result + "). Puede estar bloqueado por la privacidad de Windows.";
                    return false;
                }

                int headerSize = Marshal.SizeOf(typeof(WAVEHDR));
                _headers = new IntPtr[BufferCount];
                for (int i = 0; i < BufferCount; i++)
                {
                    // Both the header and its data are allocated with AllocHGlobal, so their
                    // addresses stay fixed while the driver owns them.
                    var header = new WAVEHDR { lpData = Marshal.AllocHGlobal(BufferBytes), dwBufferLength = BufferBytes };
                    _headers[i] = Marshal.AllocHGlobal(headerSize);
                    Marshal.StructureToPtr(header, _headers[i], false);
                    // All four buffers are prepared and queued before waveInStart, so recording
                    // begins with every buffer available.
                    waveInPrepareHeader(_handle, _headers[i], headerSize);
                    waveInAddBuffer(_handle, _headers[i], headerSize);
                }

                _peak = 0;
                _running = true;
                _thread = new Thread(CaptureLoop) { IsBackground = true, Name = "MicLevel" };
                _thread.Start();
                result = waveInStart(_handle);
                if (result != 0)
                {
                    // Stop releases the handle, buffers and thread that were already set up.
                    Stop();
                    ErrorMessage = "No se pudo iniciar la captura (codigo " + result + ").";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("MicLevel: " + ex.Message);
                Stop();
                ErrorMessage = "No se pudo abrir el microfono: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Nombre del dispositivo que usa WAVE_MAPPER (el predeterminado); Windows lo corta a 31
        /// caracteres. Null si no se pudo leer.
        /// </summary>
        private static string PreferredDeviceName()
        {
            try
            {
                int device, flags;
                // If the mapper query fails or returns a negative id, the name of device 0 is read
                // instead.
                if (waveInMessage(new IntPtr(WaveMapper), DrvmMapperPreferredGet, out device, out flags) != 0 || device < 0) device = 0;
                var caps = new WAVEINCAPS();
                if (waveInGetDevCaps(new IntPtr(device), ref caps, Marshal.SizeOf(typeof(WAVEINCAPS))) == 0) return caps.szPname;
            }
            catch (Exception ex) { Log.Warn("MicLevel nombre: " + ex.Message); }
            return null;
        }

        private void CaptureLoop()
        {
            int headerSize = Marshal.SizeOf(typeof(WAVEHDR));
            // Byte offset of dwFlags, used to clear the done flag in place instead of writing the
            // whole header back.
            int flagsOffset = Marshal.OffsetOf(typeof(WAVEHDR), "dwFlags").ToInt32();
            while (_running)
            {
                // The 200 ms timeout lets the loop notice _running going false even when no buffer
                // completes. Several completions can collapse into one signal, so every header is
                // checked on each pass.
                _event.WaitOne(200);
                foreach (var ptr in _headers)
                {
                    // Checked for each buffer so the loop leaves as soon as Stop begins, before
                    // the headers are freed.
                    if (!_running) return;
                    // A managed copy; changes made to it do not reach the driver.
                    var header = (WAVEHDR)Marshal.PtrToStructure(ptr, typeof(WAVEHDR));
                    if ((header.dwFlags & WhdrDone) == 0) continue;
                    double level = BlockPeak(header.lpData, header.dwBytesRecorded);
                    if (level > _peak) _peak = level;
                    // Done is cleared in unmanaged memory before requeueing, so a later pass does
                    // not measure this block again.
                    Marshal.WriteInt32(ptr, flagsOffset, header.dwFlags & ~WhdrDone);
                    waveInAddBuffer(_handle, ptr, headerSize);
                    var handler = LevelChanged;
                    // Runs after the buffer is queued again. Blocks peaking at 30, 60 and 20
                    // report (30, 30), (60, 60) and then (20, 60).
                    if (handler != null) handler(level, _peak);
                }
            }
        }

        /// <summary>Pico del bloque en % de la escala de 16 bits: 16384 da 50.</summary>
        private static double BlockPeak(IntPtr data, int bytes)
        {
            int max = 0;
            // Steps over 16-bit samples; an odd trailing byte is ignored.
            for (int i = 0; i + 1 < bytes; i += 2)
            {
                // Abs turns -32768 into 32768, which is 100%; Math.Min keeps the result at 100 or
                // below.
                int v = Math.Abs((int)Marshal.ReadInt16(data, i));
                if (v > max) max = v;
            }
            return Math.Min(100.0, max * 100.0 / 32768.0);
        }

        public void Stop()
        {
            // Cleared first so the capture thread stops requeueing buffers once waveInReset hands
            // them back.
            _running = false;
            if (_handle == IntPtr.Zero) return;
            try
            {
                waveInStop(_handle);
                // waveInReset returns every pending buffer to the application marked done.
                waveInReset(_handle);
                if (_event != null) _event.Set();
                // The thread is woken and given up to one second to exit before the memory it
                // reads is freed.
                if (_thread != null) _thread.Join(1000);
                int headerSize = Marshal.SizeOf(typeof(WAVEHDR));
                if (_headers != null)
                {
                    foreach (var ptr in _headers)
                    {
                        if (ptr == IntPtr.Zero) continue;
                        var header = (WAVEHDR)Marshal.PtrToStructure(ptr, typeof(WAVEHDR));
                        // Each header is unprepared before its data block and the header itself
                        // are freed.
                        waveInUnprepareHeader(_handle, ptr, headerSize);
                        Marshal.FreeHGlobal(header.lpData);
                        Marshal.FreeHGlobal(ptr);
                    }
                }
                waveInClose(_handle);
            }
            catch (Exception ex) { Log.Warn("MicLevel stop: " + ex.Message); }
            // These fields are reset even if a call above threw, so Start can open the device
            // again.
            _handle = IntPtr.Zero;
            _headers = null;
            _thread = null;
            if (_event != null) { _event.Dispose(); _event = null; }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>La misma configuracion de sonido que abre la prueba de audio.</summary>
        public static bool OpenSoundSettings()
        {
            return AudioToneService.OpenSoundSettings();
        }
    }
}
