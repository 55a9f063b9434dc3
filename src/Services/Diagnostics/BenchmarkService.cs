/*
 * Runs a disk test and a CPU/memory test on a pool thread and returns the figures in result
 * objects. Each result's Ok is true only when Error is empty and its main figure is positive. The
 * disk test writes a temporary file under Storage.TempDir, reads it back, and then tries to delete
 * it. The CPU test times a fixed integer hash loop, first on one thread and then on every logical
 * processor, and adds a strided memory pass. Exceptions are caught into Error and logged, so
 * callers get a result instead of an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using DallaTo.Core;

namespace DallaTo.Services.Diagnostics
{
    public class DiskBenchResult
    {
        public double WriteMbps { get; set; }
        public double ReadMbps { get; set; }
        public double WriteSeconds { get; set; }
        public double ReadSeconds { get; set; }
        public double SizeMb { get; set; }
        public string Drive { get; set; }
        public string Error { get; set; }
        /// <summary>
        /// A sizeMb of 0 gives a write speed of 0, so Ok is false even with no error.
        /// </summary>
        public bool Ok { get { return string.IsNullOrEmpty(Error) && WriteMbps > 0; } }
    }

    public class CpuBenchResult
    {
        public double SinglePoints { get; set; }
        public double MultiPoints { get; set; }
        public double MemoryMbps { get; set; }
        public double SingleMs { get; set; }
        public double MultiMs { get; set; }
        public double TotalPoints { get; set; }
        public int Threads { get; set; }
        public string Error { get; set; }
        public bool Ok { get { return string.IsNullOrEmpty(Error) && TotalPoints > 0; } }
    }

    public static class BenchmarkService
    {
        public static async Task<DiskBenchResult> RunDiskBenchmarkAsync(int sizeMb = 48, IProgress<string> progress = null)
        {
            return await Task.Run(delegate
            {
                var result = new DiskBenchResult { SizeMb = sizeMb };
                // A new GUID in the name keeps concurrent or leftover runs from sharing a file.
                var testPath = Path.Combine(Storage.TempDir, "obroren-diskbench-" + Guid.NewGuid().ToString("N") + ".bin");
                try
                {
                    result.Drive = Path.GetPathRoot(Storage.TempDir);
                    var buffer = new byte[1024 * 1024];
                    // The fixed seed makes every run write the same 1 MiB pattern. sizeMb copies
                    // of it make a file of sizeMb MiB.
                    new Random(1234).NextBytes(buffer);

                    if (progress != null) progress.Report("Escribiendo " + sizeMb + " MB de prueba...");
                    var sw = Stopwatch.StartNew();
                    using (var fs = new FileStream(testPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024, FileOptions.SequentialScan))
                    {
                        for (int i = 0; i < sizeMb; i++) fs.Write(buffer, 0, buffer.Length);
                        // Flush(true) also flushes operating-system file buffers, so the write
                        // time covers pushing the data toward the drive and not only into memory.
                        fs.Flush(true);
                    }
                    sw.Stop();
                    // Speed comes from the measured time; the seconds are rounded only for display.
                    // Example: 48 MB in 0.40 s gives 120 MB/s.
                    result.WriteSeconds = Math.Round(sw.Elapsed.TotalSeconds, 2);
                    result.WriteMbps = sw.Elapsed.TotalSeconds > 0 ? Math.Round(sizeMb / sw.Elapsed.TotalSeconds, 1) : 0;

                    if (progress != null) progress.Report("Leyendo " + sizeMb + " MB de prueba...");
                    var readBuffer = new byte[1024 * 1024];
                    long total = 0;
                    sw = Stopwatch.StartNew();
                    using (var fs = new FileStream(testPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan))
                    {
                        int read;
                        while ((read = fs.Read(readBuffer, 0, readBuffer.Length)) > 0) total += read;
                    }
                    sw.Stop();
                    result.ReadSeconds = Math.Round(sw.Elapsed.TotalSeconds, 2);
                    result.ReadMbps = sw.Elapsed.TotalSeconds > 0 ? Math.Round((total / 1048576.0) / sw.Elapsed.TotalSeconds, 1) : 0;
                }
                catch (Exception ex)
                {
                    result.Error = ex.Message;
                    Log.Warn("Benchmark de disco: " + ex.Message);
                }
                finally
                {
                    // The file is deleted whether or not the test failed, and errors from the
                    // delete are ignored.
                    try { if (File.Exists(testPath)) File.Delete(testPath); } catch { }
                }
                return result;
            });
        }

        public static async Task<CpuBenchResult> RunCpuBenchmarkAsync(IProgress<string> progress = null)
        {
            return await Task.Run(delegate
            {
                var result = new CpuBenchResult { Threads = Environment.ProcessorCount };
                try
                {
                    if (progress != null) progress.Report("Midiendo un nucleo...");
                    double singleMs = MeasureSingleCore(1200000);
                    result.SingleMs = Math.Round(singleMs, 0);
                    // Points are thousands of iterations per second of the measured time; the ms
                    // are rounded only for display. Example: 1,200,000 in 40 ms gives 30000.
                    result.SinglePoints = singleMs > 0 ? Math.Round((1200000.0 / (singleMs / 1000.0)) / 1000.0, 0) : 0;

                    if (progress != null) progress.Report("Midiendo todos los nucleos (" + result.Threads + ")...");
                    double multiMs = MeasureMultiCore(1200000);
                    result.MultiMs = Math.Round(multiMs, 0);
                    // The multi-core figure credits every thread with the full iteration count.
                    // For example, 8 threads finishing in 80 ms give 9,600,000 / 0.08 s / 1000 =
                    // 120000 points.
                    result.MultiPoints = multiMs > 0 ? Math.Round((1200000.0 * result.Threads / (multiMs / 1000.0)) / 1000.0, 0) : 0;

                    if (progress != null) progress.Report("Midiendo memoria...");
                    result.MemoryMbps = MemoryBandwidth();
                    // Memory MB/s is weighted by 4 in the total. For example, 30000 single, 120000
                    // multi and 2560 MB/s give 160240.
                    result.TotalPoints = Math.Round(result.SinglePoints + result.MultiPoints + result.MemoryMbps * 4, 0);
                }
                catch (Exception ex)
                {
                    result.Error = ex.Message;
                    Log.Warn("ObrorenBench: " + ex.Message);
                }
                return result;
            });
        }

        private static long Work(long i)
        {
            // A multiply and xor-shift mix whose result is cut to its low 16 bits, so each call
            // adds 0 to 65535 to the caller's sum.
            long a = (i * 2654435761L) ^ (i * 2654435761L >> 13);
            a = a * 1000003L;
            return (a ^ (a >> 7)) & 0xFFFF;
        }

        private static double MeasureSingleCore(int iterations)
        {
            var sw = Stopwatch.StartNew();
            long acc = 0;
            for (int i = 0; i < iterations; i++) acc += Work(i);
            sw.Stop();
            // acc is read after timing, so the loop's result is consumed. The exception is raised
            // only if the sum happens to equal 42.
            if (acc == 42) throw new InvalidOperationException("resultado inesperado");
            return sw.Elapsed.TotalMilliseconds;
        }

        private static double MeasureMultiCore(int perThread)
        {
            int threads = Math.Max(1, Environment.ProcessorCount);
            var sw = Stopwatch.StartNew();
            // Runs one task per logical processor, each hashing perThread inputs from its own
            // offset t * 1000003. The timer stops only after all tasks finish.
            System.Threading.Tasks.Parallel.For(0, threads, delegate(int t)
            {
                long acc = 0;
                for (int i = 0; i < perThread; i++) acc += Work(t * 1000003L + i);
                if (acc == 42) throw new InvalidOperationException("resultado inesperado");
            });
            sw.Stop();
            return sw.Elapsed.TotalMilliseconds;
        }

        private static double MemoryBandwidth()
        {
            // A 64 MiB buffer is touched at every 64th byte, once writing and once reading. The
            // two passes are counted as 128 MB of traffic, however few bytes were touched.
            var data = new byte[1 << 26];
            var sw = Stopwatch.StartNew();
            for (int i = 0; i < data.Length; i += 64) data[i] = (byte)(i & 0xFF);
            long acc = 0;
            for (int i = 0; i < data.Length; i += 64) acc += data[i];
            sw.Stop();
            if (acc < 0) throw new InvalidOperationException("resultado inesperado");
            // Seconds are floored at 0.1 ms, so the result never divides by zero and is at most
            // 1,280,000. For example, 0.05 s gives 2560.
            double seconds = Math.Max(0.0001, sw.Elapsed.TotalSeconds);
            double mb = 128.0;
            return Math.Round(mb / seconds, 0);
        }

        /// <summary>
        /// Thresholds are tested from high to low, so they must ascend. With 100, 200 and 300, a
        /// value of 250 gives "Nivel medio", 50 gives "Por debajo del promedio", and 0 or less
        /// gives "Sin datos".
        /// </summary>
        public static string Compare(double value, double gamaBaja, double gamaMedia, double gamaAlta)
        {
            if (value <= 0) return "Sin datos";
            if (value >= gamaAlta) return "Nivel alto";
            if (value >= gamaMedia) return "Nivel medio";
            if (value >= gamaBaja) return "Nivel basico";
            return "Por debajo del promedio";
        }
    }
}
