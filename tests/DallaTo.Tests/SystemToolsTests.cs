using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DallaTo.Core;
using DallaTo.Services.SystemTools;
using Xunit;

namespace DallaTo.Tests
{
    [Collection("app")]
    public class SystemToolsTests
    {
        private const string RunKey = @"HKCU:\Software\Microsoft\Windows\CurrentVersion\Run";

        private static string MakeDir(string name, params int[] fileSizes)
        {
            string dir = Path.Combine(TestEnv.Root, "cleaner", name);
            Directory.CreateDirectory(dir);
            for (int i = 0; i < fileSizes.Length; i++)
                File.WriteAllBytes(Path.Combine(dir, "f" + i + ".tmp"), new byte[fileSizes[i]]);
            return dir;
        }

        private static async Task<T> WithCategories<T>(IEnumerable<CleanCategoryDef> defs, System.Func<Task<T>> run)
        {
            var added = defs.ToList();
            CleanerService.Categories.AddRange(added);
            try { return await run(); }
            finally { foreach (var d in added) CleanerService.Categories.Remove(d); }
        }

        [Fact]
        public async Task ScanCountsSizesAndCleanEmptiesOnlySelectedCategories()
        {
            string a = MakeDir("a", 100, 20);
            Directory.CreateDirectory(Path.Combine(a, "sub"));
            File.WriteAllBytes(Path.Combine(a, "sub", "n.bin"), new byte[50]);
            string b = MakeDir("b", 30);
            string thumbs = MakeDir("thumbs", 5);
            File.WriteAllBytes(Path.Combine(thumbs, "thumbcache_1.db"), new byte[40]);
            var defs = new[]
            {
                new CleanCategoryDef { Id = "t-a", Name = "A", Paths = { a } },
                new CleanCategoryDef { Id = "t-b", Name = "B", Paths = { b } },
                new CleanCategoryDef { Id = "t-thumbs", Name = "Miniaturas", Filter = "thumbcache_*.db", Paths = { thumbs } }
            };

            Dictionary<string, long> scan = null;
            CleanResult r = await WithCategories(defs, async () =>
            {
                scan = await CleanerService.ScanAsync();
                return await CleanerService.CleanAsync(new List<string> { "t-a", "t-thumbs" }, null);
            });

            Assert.Equal(170, scan["t-a"]);
            Assert.Equal(30, scan["t-b"]);
            Assert.Equal(40, scan["t-thumbs"]);
            Assert.True(r.Ok, r.Message);
            Assert.Equal(210, r.FreedBytes);
            Assert.Equal(0, r.SizesAfter["t-a"]);
            Assert.False(r.SizesAfter.ContainsKey("t-b"));
            Assert.True(Directory.Exists(a));
            Assert.Empty(Directory.GetFileSystemEntries(a));
            Assert.True(File.Exists(Path.Combine(b, "f0.tmp")));
            Assert.Equal(new[] { "f0.tmp" }, Directory.GetFiles(thumbs).Select(Path.GetFileName));
        }

        [Fact]
        public async Task MissingOrUndeletableFoldersAreReportedNotThrown()
        {
            string missing = Path.Combine(TestEnv.Root, "cleaner", "no-existe");
            // /proc no deja borrar nada, ni siquiera a root: hace de carpeta bloqueada.
            var defs = new[] { new CleanCategoryDef { Id = "t-bad", Name = "Rota", Paths = { missing, "/proc/self/fdinfo" } } };

            CleanResult r = await WithCategories(defs, () => CleanerService.CleanAsync(new List<string> { "t-bad" }, null));

            Assert.False(r.Ok);
            Assert.Contains(missing, r.Detail);
            Assert.Contains("en uso o protegidos", r.Detail);
        }

        [Fact]
        public async Task FixLookupsAndAFixThatCannotRunFails()
        {
            Assert.Equal("fix-audio", FixService.Get("FIX-AUDIO").Id);
            Assert.Null(FixService.Get("no-such-fix"));
            Assert.Equal(FixService.Count, FixService.All.Select(f => f.Id).Distinct().Count());
            Assert.All(FixService.All, f => Assert.Contains(f.Category, FixService.Categories));
            // Sin riesgo declarado, un arreglo es seguro y corre sin pedir confirmación.
            Assert.Equal("seguro", FixService.Get("fix-diagnostics").Risk);

            FixRunResult none = await FixService.RunAsync(null);
            FixRunResult r = await FixService.RunAsync(FixService.Get("fix-diagnostics"));

            Assert.False(none.Ok);
            Assert.False(r.Ok); // no hay powershell.exe bajo Mono
            Assert.Contains("powershell.exe", r.Summary);
        }

        [Fact]
        public void DetectFindsACatalogProgramInTheInstalledList()
        {
            ProgramDef epic = ProgramsService.Programs.First(p => p.Id == "epic-games");
            var installed = new List<InstalledProgram>
            {
                new InstalledProgram { Name = "" },
                new InstalledProgram { Name = "EPIC GAMES Launcher Prerequisites", Version = "1.0" },
                new InstalledProgram { Name = "Epic Games Launcher", Version = "1.3.80" }
            };

            ProgramDetection found = ProgramsService.Detect(epic, installed);
            ProgramDetection absent = ProgramsService.Detect(epic, installed.Take(1).ToList());

            Assert.True(found.Installed);
            Assert.Equal("1.0", found.Version);
            Assert.False(absent.Installed);
        }

        [Fact]
        public void StartupListingJsonBecomesItems()
        {
            string json = "[{\"Name\":\"Zeta\",\"Command\":\"\\\"C:\\\\z.exe\\\"\",\"Source\":\"HKCU\",\"Location\":\"HKCU:\\\\Software\\\\Run\",\"ValueName\":\"Zeta\",\"Kind\":\"reg-value\",\"Enabled\":true,\"Running\":true},"
                        + "{\"Name\":\" \",\"Kind\":\"reg-value\",\"Enabled\":true},"
                        + "{\"Name\":\"Alfa\",\"Command\":\"alfa.exe\",\"Source\":\"Task\",\"Location\":\"\\\\Alfa\",\"ValueName\":\"Alfa\",\"Kind\":\"task\",\"Enabled\":false,\"Running\":false}]";

            List<StartupItemVm> items = StartupService.ParseStartupJson(json);
            List<StartupItemVm> single = StartupService.ParseStartupJson("{\"Name\":\"Uno\",\"Source\":\"CommonStartup\",\"Kind\":\"startup-folder\",\"Enabled\":true}");

            Assert.Equal(new[] { "Zeta", "Alfa" }, items.Select(i => i.Name));
            Assert.Equal(new[] { "startup-0", "startup-1" }, items.Select(i => i.Id));
            Assert.True(items[0].Running);
            Assert.Equal("\"C:\\z.exe\"", items[0].Command);
            Assert.False(items[1].Enabled);
            Assert.Equal("Tarea programada", items[1].SourceLabel);
            Assert.Equal("Inicio (equipo)", single.Single().SourceLabel);
            Assert.Empty(StartupService.ParseStartupJson("no es json"));
        }

        private static StartupItemVm RunEntry(string name)
        {
            return new StartupItemVm(new StartupItemDto { Name = name, Command = "C:\\x.exe", Source = "HKCU", Location = RunKey, ValueName = name, Kind = "reg-value", Enabled = true }) { Id = "startup-0" };
        }

        [Fact]
        public async Task DisablingAndEnablingARunEntryWritesItsApprovalFlag()
        {
            const string approved = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
            StartupItemVm item = RunEntry("DallaToPruebaToggle");

            ProcessResult off = await StartupService.SetEnabledAsync(item, false);
            byte[] offBytes = (byte[])RegistryUtil.ReadValue(approved, "DallaToPruebaToggle");
            ProcessResult on = await StartupService.SetEnabledAsync(item, true);
            byte[] onBytes = (byte[])RegistryUtil.ReadValue(approved, "DallaToPruebaToggle");

            Assert.True(off.Ok, off.Output);
            Assert.Equal(12, offBytes.Length);
            Assert.Equal(3, offBytes[0]);
            Assert.True(on.Ok, on.Output);
            Assert.Equal(2, onBytes[0]);
            RegistryUtil.DeleteValue(approved, "DallaToPruebaToggle");
        }

        [Fact]
        public async Task RemovingARunEntryDeletesItAfterABackup()
        {
            Assert.True(RegistryUtil.SetValue(RunKey, "DallaToPruebaQuitar", "string", "C:\\x.exe"));

            ProcessResult r = await StartupService.RemoveAsync(RunEntry("DallaToPruebaQuitar"));

            Assert.True(r.Ok, r.Output);
            Assert.Null(RegistryUtil.ReadValue(RunKey, "DallaToPruebaQuitar"));
            StartupBackup backup = Directory.GetFiles(StartupService.BackupDir, "*.json")
                .Select(f => Storage.ReadJson<StartupBackup>(f)).FirstOrDefault(b => b.Name == "DallaToPruebaQuitar");
            Assert.Equal("C:\\x.exe", backup.Command);
        }
    }
}
