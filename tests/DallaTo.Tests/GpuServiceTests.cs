/*
 * Checks GPU detection, applying vendor options and restoring them against fake adapter entries
 * written under the video adapter class key of the redirected HKLM. Each test wipes that key
 * before it starts and again in its finally block, so boards from one test never reach another.
 * Detection reads the adapters; ApplyAsync writes option values after saving a per-vendor backup;
 * RestoreAsync puts the old values back and uses up that backup. Where a vendor has no board,
 * Apply is expected to fail before it stores anything.
 */
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DallaTo.Core;
using DallaTo.Services.Tweaks;
using Microsoft.Win32;
using Xunit;

namespace DallaTo.Tests
{
    /// <summary>Placas inventadas en la clase de video del registro de Mono (HKLM apunta a una carpeta temporal).</summary>
    [Collection("app")]
    public class GpuServiceTests
    {
        /// <summary>
        /// The path is relative to HKLM. Board opens it through RegistryKey, while the tests pass
        /// it to RegistryUtil with an "HKLM\" prefix in front.
        /// </summary>
        private const string Class = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

        /// <summary>
        /// Writes one adapter subkey with the two values detection reads. CreateSubKey creates any
        /// missing parent keys along the path.
        /// </summary>
        private static void Board(string sub, string provider, string desc)
        {
            // The 64-bit LocalMachine view lands in the Mono registry folder that TestEnv points
            // at a temporary directory.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = hklm.CreateSubKey(Class + @"\" + sub))
            {
                key.SetValue("ProviderName", provider);
                key.SetValue("DriverDesc", desc);
            }
        }

        private static void ClearBoards()
        {
            // Passing false for throwOnMissingSubKey makes the call a no-op when the key is
            // absent, so it can run both before and after a test.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                hklm.DeleteSubKeyTree(Class, false);
        }

        [Fact]
        public async Task DetectFindsEveryVendorFromTheAdapterNames()
        {
            ClearBoards();
            Board("0000", "Advanced Micro Devices, Inc.", "AMD Radeon RX 6600");
            Board("0001", "NVIDIA", "NVIDIA GeForce RTX 3060");
            Board("0002", "Intel Corporation", "Intel(R) UHD Graphics 630");
            Board("0003", "Microsoft", "Microsoft Basic Display Adapter");
            // There are five subkeys but BoardCount is expected to be 3. The non-numbered
            // "Configuration" key and the Microsoft basic adapter must not count as boards.
            Board("Configuration", "NVIDIA", "no es una placa");
            try
            {
                GpuStatus status = await GpuService.DetectAsync();

                Assert.True(status.HasAmd && status.HasNvidia && status.HasIntel);
                Assert.Equal(3, status.BoardCount);
                // All three vendors are present, and "amd" is the vendor the test expects to be
                // reported.
                Assert.Equal("amd", status.Vendor);
                Assert.Equal("AMD Radeon", status.VendorLabel);
            }
            finally { ClearBoards(); }
        }

        [Fact]
        public async Task AmdApplyWritesTheValuesWithABackupAndRestorePutsThemBack()
        {
            ClearBoards();
            Board("0000", "Advanced Micro Devices, Inc.", "AMD Radeon RX 6600");
            string board = @"HKLM\" + Class + @"\0000";
            // Seeding KMD_DeLagEnabled as 0 makes the anti-lag option read as not applied. It also
            // gives restore an old value to return to. TFQ under UMD does not exist yet, so
            // restore has to delete it (see the Null check further down).
            RegistryUtil.SetValue(board, "KMD_DeLagEnabled", "dword", "0");
            try
            {
                Assert.False(GpuService.GetOptions("amd").Single(o => o.Id == "amd_antilag").Applied.Value);

                GpuApplyResult applied = await GpuService.ApplyAsync("amd", new[] { "amd_antilag", "amd_tfq" });

                Assert.True(applied.Ok, applied.Message);
                Assert.Equal(2, applied.Changed);
                Assert.Equal(1, RegistryUtil.ReadValue(board, "KMD_DeLagEnabled"));
                // TFQ is read back as raw bytes holding the UTF-16 text "2".
                Assert.Equal("2", Encoding.Unicode.GetString((byte[])RegistryUtil.ReadValue(board + @"\UMD", "TFQ")));
                Assert.True(GpuService.HasBackup("amd"));
                Assert.Contains("2 cambios", GpuService.BackupDescription("amd"));
                Assert.True(GpuService.GetOptions("amd").Single(o => o.Id == "amd_tfq").Applied.Value);
                Assert.True(GpuService.SaveState("amd").Ok);

                GpuApplyResult restored = await GpuService.RestoreAsync("amd");

                Assert.True(restored.Ok, restored.Message);
                Assert.Equal(0, RegistryUtil.ReadValue(board, "KMD_DeLagEnabled"));
                Assert.Null(RegistryUtil.ReadValue(board + @"\UMD", "TFQ"));
                Assert.False(GpuService.HasBackup("amd"));
                // The backup is used up by the first restore, so a second restore has nothing to
                // put back and fails.
                Assert.False((await GpuService.RestoreAsync("amd")).Ok);
            }
            finally { ClearBoards(); }
        }

        [Fact]
        public async Task ApplyWithoutThatVendorsBoardFailsAndSavesNoBackup()
        {
            ClearBoards();
            // Only an Intel board is present, so both the AMD and the NVIDIA apply must fail
            // without leaving a backup.
            Board("0000", "Intel Corporation", "Intel(R) UHD Graphics 630");
            try
            {
                Assert.False((await GpuService.ApplyAsync("amd", new[] { "amd_antilag" })).Ok);
                Assert.False((await GpuService.ApplyAsync("nvidia", new[] { "nv_energia" })).Ok);
                Assert.False(GpuService.HasBackup("amd") || GpuService.HasBackup("nvidia"));
            }
            finally { ClearBoards(); }
        }
    }
}
