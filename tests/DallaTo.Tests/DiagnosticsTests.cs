/*
 * Tests the diagnostics side: the records store keeps every result, reports a new best only when
 * it beats the old one in the test's direction, and deletes its file on Clear. It also covers
 * catalog lookups ignoring case, system info collection that survives failing WMI and screen
 * queries, mic, ping and benchmark results that report errors instead of throwing, mouse poll-rate
 * math, and the byte layout of generated WAV tones.
 */
using System;
using System.IO;
using System.Linq;
using DallaTo.Core;
using DallaTo.Services.Diagnostics;
using Xunit;

namespace DallaTo.Tests
{
    [Collection("app")]
    public class DiagnosticsTests
    {
        [Fact]
        public void RecordsKeepEachResultAndTheBestByTheTestsDirection()
        {
            TestRecordsService.Clear();

            // Add returns true only for a new best. Higher wins for mouse-hz (800 after 1000 is
            // false) and lower wins for reaction (300 after 250 is false). An equal audio value is
            // not a new best.
            Assert.True(TestRecordsService.Add("mouse-hz", "500 Hz", 500));
            Assert.True(TestRecordsService.Add("mouse-hz", "1000 Hz", 1000));
            Assert.False(TestRecordsService.Add("mouse-hz", "800 Hz", 800));
            Assert.True(TestRecordsService.Add("reaction", "250 ms", 250));
            Assert.False(TestRecordsService.Add("reaction", "300 ms", 300));
            Assert.True(TestRecordsService.Add("audio", "Audio confirmado", 100));
            Assert.False(TestRecordsService.Add("audio", "Audio confirmado", 100));

            // The id lookup ignores case.
            Assert.Equal(1000, TestRecordsService.Best("MOUSE-HZ").Numeric);
            Assert.Equal(250, TestRecordsService.Best("reaction").Numeric);
            Assert.Equal(3, TestRecordsService.CompletedTestCount());
            // All seven Adds are stored, including the ones that returned false. Only three
            // distinct tests were run.
            Assert.Equal(7, TestRecordsService.TotalRecords());
            Assert.True(File.Exists(TestRecordsService.RecordsFile));
        }

        [Fact]
        public void ClearingRecordsEmptiesTheStoreAndItsFile()
        {
            TestRecordsService.Add("cps", "9 CPS", 9);

            TestRecordsService.Clear();

            Assert.Equal(0, TestRecordsService.TotalRecords());
            Assert.Null(TestRecordsService.Best("cps"));
            Assert.False(File.Exists(TestRecordsService.RecordsFile));
            // Text shown when there are no records.
            Assert.Equal("Sin registros todavia", TestRecordsService.LastPlayedText());
        }

        [Fact]
        public void CatalogFindsTestsIgnoringCaseAndPutsEveryOneInAListedGroup()
        {
            Assert.Equal("cps", DiagnosticsCatalog.Get("CPS").Id);
            Assert.Null(DiagnosticsCatalog.Get("no-existe"));
            Assert.Null(DiagnosticsCatalog.Get(null));
            // Per-group counts add up to the full test list.
            Assert.Equal(DiagnosticsCatalog.Tests.Count, DiagnosticsCatalog.Groups.Sum(g => DiagnosticsCatalog.ByGroup(g).Count));
            Assert.Equal(new[] { "usb" }, DiagnosticsCatalog.ByGroup("ports").Select(t => t.Id));
            Assert.True(DiagnosticsCatalog.Get("reaction").LowerIsBetter);
        }

        [Fact]
        public void SystemReadingKeepsGoingWhenWmiAndTheScreenCannotBeRead()
        {
            // Bajo Mono no hay WMI ni user32: cada consulta falla sola y la ficha sale igual.
            var snap = SystemInfoService.CollectAsync().Result;

            Assert.Same(snap, SystemInfoService.Current);
            Assert.Equal(Environment.MachineName, snap.PcName);
            // A null screen gives false instead of throwing.
            Assert.False(SystemInfoService.TryGetRefreshRate(null, out int hz));
        }

        [Fact]
        public void MicrophoneThatCannotOpenReportsWhyInsteadOfThrowing()
        {
            using (var mic = new MicLevelService())
            {
                // Start returns false and sets ErrorMessage instead of throwing. `using` still
                // disposes the service.
                Assert.False(mic.Start());
                Assert.False(string.IsNullOrEmpty(mic.ErrorMessage));
            }
        }

        [Fact]
        public void PingToLoopbackAnswersWithNoLoss()
        {
            var result = PingTestService.ProbeAsync(new PingServer { Id = "local", Name = "Local", Region = "Equipo", Host = "127.0.0.1" }, 3).Result;

            Assert.Null(result.Error);
            Assert.True(result.Ok);
            Assert.Equal("127.0.0.1", result.Ip);
            // All three probes sent and answered.
            Assert.Equal(3, result.Sent);
            Assert.Equal(3, result.Received);
            Assert.Equal(0, result.LossPercent);
            Assert.False(result.TcpFallback);
            // Loopback with zero loss is rated "Excelente".
            Assert.Equal("Excelente", result.Quality);
        }

        [Fact]
        public void PingWithoutServerReportsTheErrorInsteadOfThrowing()
        {
            // A null server returns a result with Ok false, Sent equal to the requested 4 and 100
            // % loss.
            var result = PingTestService.ProbeAsync(null, 4).Result;

            Assert.False(result.Ok);
            Assert.NotNull(result.Error);
            Assert.Equal(4, result.Sent);
            Assert.Equal(100, result.LossPercent);
            Assert.Equal("cloudflare", PingTestService.Get("CLOUDFLARE").Id);
            // Server lookup ignores case, and an unknown id falls back to the first server.
            Assert.Equal(PingTestService.Servers[0], PingTestService.Get("desconocido"));
        }

        [Fact]
        public void MouseRateCountsMovementIntervalsAndSkipsPauses()
        {
            // 40 reportes cada 1 ms, una pausa de 300 ms y otros 40: la pausa no cuenta.
            var times = Enumerable.Range(0, 40).Select(i => (double)i)
                .Concat(Enumerable.Range(0, 40).Select(i => 339.0 + i)).ToList();
            // Timestamps 0–39 and 339–378 give 78 intervals of 1 ms plus one 300 ms gap. Skipping
            // the gap leaves median 1 ms, 1000 Hz and zero jitter. The 2 passed in comes back as
            // InjectedEvents.
            var sample = MouseRateSample.From(times, 2);

            Assert.True(sample.HasData);
            Assert.Equal(1000, sample.Rate, 6);
            Assert.Equal(1, sample.MedianInterval, 6);
            Assert.Equal(0, sample.Jitter, 6);
            Assert.Equal(2, sample.InjectedEvents);

            // Intervalos de 1 y 3 ms alternados: 500 Hz, jitter 1 ms.
            var uneven = Enumerable.Range(0, 41).Select(i => i / 2 * 4.0 + (i % 2)).ToList();
            var second = MouseRateSample.From(uneven, 0);
            Assert.Equal(500, second.Rate, 6);
            Assert.Equal(2, second.MedianInterval, 6);
            Assert.Equal(1, second.Jitter, 6);

            // Four timestamps are too few for a sample.
            Assert.False(MouseRateSample.From(new[] { 0.0, 1, 2, 3 }, 0).HasData);
        }

        [Fact]
        public void ToneIsAStereoWavWithOnlyTheRequestedChannel()
        {
            // Per the checks below: half a second at SampleRate, left channel only, peaking at
            // 0.32 of full scale.
            byte[] wav = AudioToneService.CreateTone(1000, 0.5, 1.0, 0.0, 0.32);

            int samples = AudioToneService.SampleRate / 2;
            // A 44-byte header plus 4 bytes per stereo frame of two 16-bit samples. The standard
            // WAV fields are checked next: RIFF size at offset 4, channel count at 22 and sample
            // rate at 24.
            Assert.Equal(44 + samples * 4, wav.Length);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            Assert.Equal(2, BitConverter.ToInt16(wav, 22));
            Assert.Equal(AudioToneService.SampleRate, BitConverter.ToInt32(wav, 24));
            short maxLeft = 0, maxRight = 0;
            for (int i = 44; i < wav.Length; i += 4)
            {
                maxLeft = Math.Max(maxLeft, Math.Abs(BitConverter.ToInt16(wav, i)));
                maxRight = Math.Max(maxRight, Math.Abs(BitConverter.ToInt16(wav, i + 2)));
            }
            // The left peak must land between 0.31 and 0.32 of short.MaxValue; the right channel
            // stays silent.
            Assert.InRange(maxLeft, (int)(0.31 * short.MaxValue), (int)(0.32 * short.MaxValue));
            Assert.Equal(0, maxRight);

            // A 3-second sweep is stereo 16-bit, giving SampleRate × 3 frames of 4 bytes.
            Assert.Equal(44 + AudioToneService.SampleRate * 3 * 4, AudioToneService.CreateSweep(3).Length);
        }

        [Fact]
        public void DiskBenchmarkMeasuresAndDeletesItsFile()
        {
            // 1 MB se lee en menos de 5 ms: la velocidad sale del tiempo medido, no del redondeado.
            var result = BenchmarkService.RunDiskBenchmarkAsync(1).Result;

            Assert.True(result.Ok, result.Error);
            Assert.True(result.ReadMbps > 0);
            // No diskbench file may remain in TempDir after the run.
            Assert.Empty(Directory.GetFiles(Storage.TempDir, "*diskbench-*"));
        }

        [Fact]
        public void CpuBenchmarkAddsItsScores()
        {
            var result = BenchmarkService.RunCpuBenchmarkAsync().Result;

            Assert.True(result.Ok, result.Error);
            Assert.Equal(Environment.ProcessorCount, result.Threads);
            // The total is single plus multi plus four times memory MB/s.
            Assert.Equal(result.SinglePoints + result.MultiPoints + result.MemoryMbps * 4, result.TotalPoints);
            Assert.Equal("Nivel medio", BenchmarkService.Compare(60, 10, 50, 100));
            Assert.Equal("Sin datos", BenchmarkService.Compare(0, 10, 50, 100));
        }
    }
}
