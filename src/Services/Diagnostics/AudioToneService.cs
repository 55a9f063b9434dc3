/*
 * Builds short 16-bit stereo PCM WAV clips in memory and plays them through one shared SoundPlayer
 * for left, right, pitch and sweep speaker checks. CreateTone and CreateSweep each write the same
 * 44-byte RIFF header followed by interleaved left/right samples. The Play methods pass those
 * bytes to PlayInternal, which calls Stop first, so the static fields hold only one clip and its
 * backing stream at a time. If playback setup throws, a console beep is tried instead.
 */
using System;
using System.IO;
using System.Media;
using DallaTo.Core;

namespace DallaTo.Services.Diagnostics
{
    public static class AudioToneService
    {
        /// <summary>
        /// The player and the stream it reads from are kept together; Stop disposes and clears both
        /// before a new clip replaces them.
        /// </summary>
        private static SoundPlayer _player;
        private static MemoryStream _stream;
        public const int SampleRate = 44100;

        public static byte[] CreateTone(double frequency, double seconds, double leftGain, double rightGain, double volume = 0.32)
        {
            // At least one frame is written even for a zero or tiny duration. Each frame is two
            // channels of two bytes, so 1.2 s gives 52,920 frames and 211,680 data bytes.
            int samples = Math.Max(1, (int)(SampleRate * seconds));
            int dataSize = samples * 2 * 2;
            using (var ms = new MemoryStream(44 + dataSize))
            using (var bw = new BinaryWriter(ms, System.Text.Encoding.ASCII))
            {
                bw.Write(new char[] { 'R', 'I', 'F', 'F' });
                // The RIFF size counts everything after this field: the remaining 36 header bytes
                // plus the sample data.
                bw.Write(36 + dataSize);
                bw.Write(new char[] { 'W', 'A', 'V', 'E' });
                bw.Write(new char[] { 'f', 'm', 't', ' ' });
                bw.Write(16);
                bw.Write((short)1);
                bw.Write((short)2);
                bw.Write(SampleRate);
                // The byte rate and the 4-byte block align both follow from 2 channels of 16 bits
                // at 44,100 Hz.
                bw.Write(SampleRate * 2 * 2);
                bw.Write((short)4);
                bw.Write((short)16);
                bw.Write(new char[] { 'd', 'a', 't', 'a' });
                bw.Write(dataSize);

                for (int i = 0; i < samples; i++)
                {
                    double t = (double)i / SampleRate;
                    double env = 1.0;
                    // The fade is 10 ms, or a tenth of the clip when that is shorter. It ramps the
                    // level linearly at both ends so the clip does not start or stop with a click.
                    double fade = Math.Min(0.01, seconds * 0.1);
                    if (t < fade) env = t / fade;
                    else if (t > seconds - fade) env = Math.Max(0, (seconds - t) / fade);
                    double sample = Math.Sin(2 * Math.PI * frequency * t) * volume * env;
                    // The peak is volume times gain times 32767. With the default 0.32 and a gain
                    // of 1.0, that is about 10,485.
                    short left = (short)(sample * leftGain * short.MaxValue);
                    short right = (short)(sample * rightGain * short.MaxValue);
                    bw.Write(left);
                    bw.Write(right);
                }
                bw.Flush();
                return ms.ToArray();
            }
        }

        public static byte[] CreateSweep(double seconds = 3)
        {
            double startFreq = 100;
            double endFreq = 15000;
            int samples = Math.Max(1, (int)(SampleRate * seconds));
            int dataSize = samples * 2 * 2;
            using (var ms = new MemoryStream(44 + dataSize))
            using (var bw = new BinaryWriter(ms, System.Text.Encoding.ASCII))
            {
                bw.Write(new char[] { 'R', 'I', 'F', 'F' });
                bw.Write(36 + dataSize);
                bw.Write(new char[] { 'W', 'A', 'V', 'E' });
                bw.Write(new char[] { 'f', 'm', 't', ' ' });
                bw.Write(16);
                bw.Write((short)1);
                bw.Write((short)2);
                bw.Write(SampleRate);
                bw.Write(SampleRate * 2 * 2);
                bw.Write((short)4);
                bw.Write((short)16);
                bw.Write(new char[] { 'd', 'a', 't', 'a' });
                bw.Write(dataSize);

                double phase = 0;
                for (int i = 0; i < samples; i++)
                {
                    double t = (double)i / SampleRate;
                    double progress = t / seconds;
                    // Frequency rises exponentially as 100 * 150^progress. At 1.5 s of a 3 s sweep
                    // it is about 1,225 Hz, and it nears 15,000 Hz at the end.
                    double freq = startFreq * Math.Pow(endFreq / startFreq, progress);
                    // Phase is accumulated per sample rather than computed from t, so the changing
                    // frequency causes no jumps in the waveform.
                    phase += 2 * Math.PI * freq / SampleRate;
                    double env = 1.0;
                    double fade = 0.03;
                    if (t < fade) env = t / fade;
                    else if (t > seconds - fade) env = Math.Max(0, (seconds - t) / fade);
                    double sample = Math.Sin(phase) * 0.28 * env;
                    short left = (short)(sample * short.MaxValue);
                    short right = (short)(sample * short.MaxValue);
                    bw.Write(left);
                    bw.Write(right);
                }
                bw.Flush();
                return ms.ToArray();
            }
        }

        public static void PlayLeft()
        {
            PlayInternal(CreateTone(1000, 1.2, 1.0, 0.0, 0.32));
        }

        public static void PlayRight()
        {
            PlayInternal(CreateTone(1000, 1.2, 0.0, 1.0, 0.32));
        }

        public static void PlayStereo()
        {
            PlayInternal(CreateTone(440, 1.2, 0.7, 0.7, 0.32));
        }

        public static void PlayHighPitch()
        {
            PlayInternal(CreateTone(8000, 1.0, 0.35, 0.35, 0.32));
        }

        public static void PlayLowPitch()
        {
            PlayInternal(CreateTone(80, 1.2, 0.4, 0.4, 0.32));
        }

        public static void PlaySweep()
        {
            PlayInternal(CreateSweep(3));
        }

        private static void PlayInternal(byte[] wav)
        {
            try
            {
                // Stop runs first, so the previous player and stream are released before these
                // fields are overwritten.
                Stop();
                _stream = new MemoryStream(wav);
                _player = new SoundPlayer(_stream);
                // Play is started from LoadCompleted, after Load has read the WAV from the stream.
                // Exceptions from Play are ignored.
                _player.LoadCompleted += delegate
                {
                    try { _player.Play(); } catch { }
                };
                _player.Load();
            }
            catch (Exception ex)
            {
                Log.Warn("AudioTone: " + ex.Message);
                // Any exception during setup is logged and replaced by an 880 Hz, 300 ms console
                // beep; a failure of the beep itself is ignored.
                FallbackBeep();
            }
        }

        private static void FallbackBeep()
        {
            try
            {
                Console.Beep(880, 300);
            }
            catch { }
        }

        public static void Stop()
        {
            // Each step has its own try, so a failing Stop still lets the stream be disposed and
            // both fields be cleared.
            try { if (_player != null) _player.Stop(); } catch { }
            try { if (_stream != null) _stream.Dispose(); } catch { }
            _player = null;
            _stream = null;
        }

        public static bool OpenSoundSettings()
        {
            try
            {
                // Opens the sound settings URI through the shell. If that throws, the classic
                // sound control panel is launched instead. The method returns false only when both
                // attempts throw.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:sound") { UseShellExecute = true });
                return true;
            }
            catch
            {
                try
                {
                    PowerShellRunner.RunAndForget("control.exe", new System.Collections.Generic.List<string> { "mmsys.cpl" });
                    return true;
                }
                catch { return false; }
            }
        }

        public static System.Threading.Tasks.Task PlayDemoAsync()
        {
            return System.Threading.Tasks.Task.Run(delegate
            {
                PlayLeft();
                // Each tone lasts 1.2 s, but the next one starts after 0.9 s, so the Stop inside
                // PlayInternal cuts the previous tone short.
                System.Threading.Thread.Sleep(900);
                PlayRight();
                System.Threading.Thread.Sleep(900);
                PlaySweep();
            });
        }
    }
}
