/*
 * Runs TweakEngine apply and revert on registry operations under one test key. Applying records a
 * backup of prior values in AppState and marks the tweak applied. Reverting writes those values
 * back, deletes values that did not exist, and clears the applied mark. Operations run in order,
 * and a failing one stops the rest. RevertAll goes through every id AppState holds, reverting
 * catalog tweaks and discarding unknown ones.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DallaTo.Core;
using Xunit;

namespace DallaTo.Tests
{
    [Collection("app")]
    public class TweakEngineTests
    {
        /// <summary>
        /// Every value these tests write lives under this one key.
        /// </summary>
        private const string Key = @"HKCU\Software\DallaToTests\Engine";

        /// <summary>
        /// Builds a "regSet" operation, which writes one value of the given kind.
        /// </summary>
        private static TweakOp Set(string path, string name, string kind, string value)
        {
            return new TweakOp { T = "regSet", Path = path, Name = name, Kind = kind, Value = value };
        }

        [Fact]
        public async Task ApplyWritesAndBacksUpThenRevertPutsTheOldValuesBack()
        {
            // Old exists with 5 and New does not. The backup must therefore record 5 for Old and
            // Existed false for New, and revert must delete New.
            RegistryUtil.SetValue(Key, "Old", "dword", "5");
            var tweak = new TweakDef
            {
                Id = "test-apply", Name = "Prueba", Category = "Windows",
                Apply = new List<TweakOp> { Set(Key, "Old", "dword", "1"), Set(Key, "New", "string", "x") }
            };

            var applied = await TweakEngine.ApplyAsync(tweak);

            Assert.True(applied.Ok, applied.Message);
            Assert.Equal(1, RegistryUtil.ReadValue(Key, "Old"));
            Assert.Equal("x", RegistryUtil.ReadValue(Key, "New"));
            // The backup is found through the BackupId stored in the tweak's applied record.
            var backup = AppState.Instance.LoadBackup(AppState.Instance.GetApplied("test-apply").BackupId);
            Assert.Equal("5", backup.Values.Find(v => v.Name == "Old").Value);
            Assert.False(backup.Values.Find(v => v.Name == "New").Existed);
            Assert.Contains(AppState.Instance.ListBackups(), b => b.Id == backup.Id);

            var reverted = await TweakEngine.RevertAsync(tweak);

            Assert.True(reverted.Ok);
            Assert.Equal(5, RegistryUtil.ReadValue(Key, "Old"));
            Assert.Null(RegistryUtil.ReadValue(Key, "New"));
            Assert.False(AppState.Instance.IsApplied("test-apply"));
        }

        [Fact]
        public async Task RevertRestoresEachValueKindItBackedUp()
        {
            // Each value is later overwritten as a string. Revert must restore the original kind:
            // a qword above 32 bits (0x100000000), an expand string kept unexpanded, a two-line
            // multistring, and binary bytes 01 ff.
            RegistryUtil.SetValue(Key, "Q", "qword", "0x100000000");
            RegistryUtil.SetValue(Key, "E", "expandstring", "%TEMP%\\x");
            RegistryUtil.SetValue(Key, "M", "multistring", "a\nb");
            RegistryUtil.SetValue(Key, "B", "binary", "01 ff");
            var tweak = new TweakDef
            {
                Id = "test-kinds", Name = "Tipos",
                Apply = new List<TweakOp> { Set(Key, "Q", "string", "1"), Set(Key, "E", "string", "1"), Set(Key, "M", "string", "1"), Set(Key, "B", "string", "1") }
            };

            Assert.True((await TweakEngine.ApplyAsync(tweak)).Ok);
            Assert.True((await TweakEngine.RevertAsync(tweak)).Ok);

            Assert.Equal(0x100000000L, RegistryUtil.ReadValue(Key, "Q"));
            var e = RegistryUtil.Snapshot(Key, "E");
            // Snapshot exposes the kind together with the raw text, showing that %TEMP% was kept
            // unexpanded.
            Assert.Equal("ExpandString %TEMP%\\x", e.Kind + " " + e.Value);
            Assert.Equal(new[] { "a", "b" }, RegistryUtil.ReadValue(Key, "M"));
            // "01 ff" comes back as the bytes 1 and 255.
            Assert.Equal(new byte[] { 1, 255 }, RegistryUtil.ReadValue(Key, "B"));
            foreach (var name in new[] { "Q", "E", "M", "B" }) RegistryUtil.DeleteValue(Key, name);
        }

        [Fact]
        public async Task AFailingOpStopsTheApplyAndLeavesTheTweakUnapplied()
        {
            var tweak = new TweakDef
            {
                Id = "test-fail", Name = "Falla",
                Apply = new List<TweakOp> { Set(Key, "First", "dword", "1"), new TweakOp { T = "cmd", File = "no-existe.exe" }, Set(Key, "Third", "dword", "1") }
            };

            var result = await TweakEngine.ApplyAsync(tweak);

            Assert.False(result.Ok);
            Assert.Contains("no-existe.exe", result.Detail);
            Assert.Equal(1, RegistryUtil.ReadValue(Key, "First"));
            Assert.Null(RegistryUtil.ReadValue(Key, "Third"));
            Assert.False(AppState.Instance.IsApplied("test-fail"));
            RegistryUtil.DeleteValue(Key, "First");
        }

        [Fact]
        public async Task RevertAllRevertsCatalogTweaksAndDropsUnknownIds()
        {
            // Uses a real catalog tweak. The value before applying is kept so the test can check
            // RevertAll brings it back.
            var gameMode = Catalog.Instance.Get("game-mode-on");
            var op = gameMode.Apply[0];
            object before = RegistryUtil.ReadValue(op.Path, op.Name);
            Assert.True((await TweakEngine.ApplyAsync(gameMode)).Ok);
            // An applied record with an id the catalog lacks and no backup.
            AppState.Instance.MarkApplied(new TweakDef { Id = "test-not-in-catalog" }, null);

            int done = await TweakEngine.RevertAllAsync();

            // Only the catalog tweak counts as reverted. The unknown id is dropped, leaving no
            // applied tweaks.
            Assert.Equal(1, done);
            Assert.Equal(0, AppState.Instance.AppliedCount);
            Assert.Equal(before, RegistryUtil.ReadValue(op.Path, op.Name));
        }
    }
}
