/*
 * Runs the cleaner, scheduled cleaning, repair, fixes, installed-program detection, leftover
 * scanning and startup-entry handling under Mono. Folders are temporary and the registry is
 * redirected by TestEnv. Windows tools such as schtasks.exe and powershell.exe are not present, so
 * several tests check that a failure comes back as a result rather than an exception. Test cleaner
 * categories are added to the shared static CleanerService.Categories only for the length of a
 * call.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DallaTo.Core;
using DallaTo.Services.SystemTools;
using Xunit;

namespace DallaTo.Tests
{
    [Collection("app")]
    public class SystemToolsTests
    {
        /// <summary>
        /// Uses the PowerShell-style "HKCU:" prefix, unlike the "HKCU\" paths elsewhere. It serves
        /// both as a StartupItemDto Location and as a path RegistryUtil.SetValue accepts.
        /// </summary>
        private const string RunKey = @"HKCU:\Software\Microsoft\Windows\CurrentVersion\Run";

        /// <summary>
        /// Creates TestEnv.Root/cleaner/name holding zero-filled files f0.tmp, f1.tmp and so on.
        /// For example, MakeDir("a", 100, 20) gives f0.tmp of 100 bytes and f1.tmp of 20 bytes.
        /// </summary>
        private static string MakeDir(string name, params int[] fileSizes)
        {
            string dir = Path.Combine(TestEnv.Root, "cleaner", name);
            Directory.CreateDirectory(dir);
            for (int i = 0; i < fileSizes.Length; i++)
                File.WriteAllBytes(Path.Combine(dir, "f" + i + ".tmp"), new byte[fileSizes[i]]);
            return dir;
        }

        /// <summary>
        /// Categories is a static list shared by every test. The definitions are removed in finally
        /// even when run throws, so later scans never see them. ToList fixes the exact instances
        /// that are added and later removed.
        /// </summary>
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
            // Category t-a: 100 + 20 + 50 (in sub) = 170 bytes. The missing "falta" path adds
            // nothing.
            string a = MakeDir("a", 100, 20);
            Directory.CreateDirectory(Path.Combine(a, "sub"));
            File.WriteAllBytes(Path.Combine(a, "sub", "n.bin"), new byte[50]);
            string b = MakeDir("b", 30);
            // The thumbs folder holds f0.tmp (5 bytes) and thumbcache_1.db (40 bytes). Its filter
            // counts only the 40.
            string thumbs = MakeDir("thumbs", 5);
            File.WriteAllBytes(Path.Combine(thumbs, "thumbcache_1.db"), new byte[40]);
            var defs = new[]
            {
                new CleanCategoryDef { Id = "t-a", Name = "A", Paths = { a, Path.Combine(TestEnv.Root, "cleaner", "falta") } },
                new CleanCategoryDef { Id = "t-b", Name = "B", Paths = { b } },
                new CleanCategoryDef { Id = "t-thumbs", Name = "Miniaturas", Filter = "thumbcache_*.db", Paths = { thumbs } }
            };

            // WithCategories returns only the clean result, so the scan is captured from inside
            // the lambda.
            Dictionary<string, long> scan = null;
            CleanResult r = await WithCategories(defs, async () =>
            {
                scan = await CleanerService.ScanAsync();
                // Only t-a and t-thumbs are cleaned. No progress callback is passed.
                return await CleanerService.CleanAsync(new List<string> { "t-a", "t-thumbs" }, null);
            });

            Assert.Equal(170, scan["t-a"]);
            Assert.Equal(30, scan["t-b"]);
            Assert.Equal(40, scan["t-thumbs"]);
            Assert.True(r.Ok, r.Message);
            Assert.DoesNotContain("en uso", r.Message); // una carpeta que falta no es un archivo en uso
            // 170 from t-a plus 40 from t-thumbs gives 210. The 30 bytes in t-b are left alone.
            Assert.Equal(210, r.FreedBytes);
            Assert.Equal(0, r.SizesAfter["t-a"]);
            // SizesAfter holds only the categories that were cleaned.
            Assert.False(r.SizesAfter.ContainsKey("t-b"));
            // The category folder itself stays; its files and its subfolder are removed.
            Assert.True(Directory.Exists(a));
            Assert.Empty(Directory.GetFileSystemEntries(a));
            Assert.True(File.Exists(Path.Combine(b, "f0.tmp")));
            // The filter limits deletion to thumbcache files, so f0.tmp survives.
            Assert.Equal(new[] { "f0.tmp" }, Directory.GetFiles(thumbs).Select(Path.GetFileName));
        }

        [Fact]
        public async Task MissingOrUndeletableFoldersAreReportedNotThrown()
        {
            string missing = Path.Combine(TestEnv.Root, "cleaner", "no-existe");
            // /proc no deja borrar nada, ni siquiera a root: hace de carpeta bloqueada.
            var defs = new[] { new CleanCategoryDef { Id = "t-bad", Name = "Rota", Paths = { missing, "/proc/self/fdinfo" } } };

            CleanResult r = await WithCategories(defs, () => CleanerService.CleanAsync(new List<string> { "t-bad" }, null));

            // Neither path can be emptied, so the result is not Ok. The detail must name the
            // missing folder and give the in-use/protected message for the /proc one.
            Assert.False(r.Ok);
            Assert.Contains(missing, r.Detail);
            Assert.Contains("en uso o protegidos", r.Detail);
        }

        [Fact]
        public async Task RepairAndScheduleWithoutWindowsToolsFailWithoutThrowing()
        {
            // The apostrophe in the folder name tests quoting. Inside a single-quoted PowerShell
            // literal, o'neil must appear as 'o''neil'.
            string keep = MakeDir("o'neil", 1);
            // t-other is not selected, so its path must be absent from the generated script.
            var defs = new[] { new CleanCategoryDef { Id = "t-sched", Name = "S", Paths = { keep } }, new CleanCategoryDef { Id = "t-other", Name = "O", Paths = { "/no-elegida" } } };

            ProcessResult r = await WithCategories(defs, () => CleanerService.ApplyScheduleAsync("semanal", new List<string> { "t-sched" }));
            // The script is read after a failed schedule call. This shows it is written to
            // SystemToolsDir even though registering the task fails.
            string script = File.ReadAllText(Path.Combine(CleanerService.SystemToolsDir, "limpieza-programada.ps1"));
            RepairResult repair = await CleanerService.RunRepairAsync(null, CancellationToken.None);
            // A token that is already cancelled must come back as Cancelled. The uncancelled run
            // must come back as a plain failure, neither Ok nor Cancelled.
            RepairResult cancelled = await CleanerService.RunRepairAsync(null, new CancellationToken(true));

            Assert.False(r.Ok); // no hay schtasks.exe bajo Mono
            Assert.Contains("-LiteralPath '" + keep.Replace("'", "''") + "'", script);
            Assert.DoesNotContain("/no-elegida", script);
            Assert.False((await CleanerService.GetScheduleStatusAsync()).Active);
            Assert.False(repair.Ok || repair.Cancelled);
            Assert.True(cancelled.Cancelled);
        }

        [Fact]
        public async Task FixLookupsAndAFixThatCannotRunFails()
        {
            // The lookup matches the id regardless of case.
            Assert.Equal("fix-audio", FixService.Get("FIX-AUDIO").Id);
            Assert.Null(FixService.Get("no-such-fix"));
            // Count equals the number of distinct ids, so no two fixes share an id.
            Assert.Equal(FixService.Count, FixService.All.Select(f => f.Id).Distinct().Count());
            Assert.All(FixService.All, f => Assert.Contains(f.Category, FixService.Categories));
            // Sin riesgo declarado, un arreglo es seguro y corre sin pedir confirmación.
            Assert.Equal("seguro", FixService.Get("fix-diagnostics").Risk);

            // A null fix is reported as a failed result, not an exception.
            FixRunResult none = await FixService.RunAsync(null);
            FixRunResult r = await FixService.RunAsync(FixService.Get("fix-diagnostics"));

            Assert.False(none.Ok);
            Assert.False(r.Ok); // no hay powershell.exe bajo Mono
            // The summary names the missing executable.
            Assert.Contains("powershell.exe", r.Summary);
        }

        [Fact]
        public async Task InstalledProgramsAreReadFromTheRegistryAndDetected()
        {
            // The trailing backslash lets subkey names be appended directly.
            const string uninstall = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\";
            RegistryUtil.SetValue(uninstall + "DallaToEpic", "DisplayName", "string", "Epic Games Launcher");
            RegistryUtil.SetValue(uninstall + "DallaToEpic", "DisplayVersion", "string", "1.3.80");
            RegistryUtil.SetValue(uninstall + "DallaToEpic", "UninstallString", "string", "C:\\epic\\desinstalar.exe");
            // Un componente del sistema no cuenta, aunque se llame igual y vaya primero.
            RegistryUtil.SetValue(uninstall + "DallaToEpicSys", "DisplayName", "string", "Epic Games Anti-Cheat");
            RegistryUtil.SetValue(uninstall + "DallaToEpicSys", "UninstallString", "string", "x.exe");
            RegistryUtil.SetValue(uninstall + "DallaToEpicSys", "SystemComponent", "dword", "1");

            List<InstalledProgram> installed = await ProgramsService.ListInstalledAsync();
            // Detect matches one catalog entry against the list read from the Uninstall key.
            ProgramDetection epic = ProgramsService.Detect(ProgramsService.Programs.First(p => p.Id == "epic-games"), installed);
            ProgramDetection lasso = ProgramsService.Detect(ProgramsService.Programs.First(p => p.Id == "process-lasso"), installed);

            Assert.True(epic.Installed);
            Assert.Equal("1.3.80", epic.Version);
            // Nothing in the list matches process-lasso, so it is reported as not installed.
            Assert.False(lasso.Installed);
        }

        [Fact]
        public async Task LeftoversOfAProgramAreFoundOutsideItsInstallFolderAndDeleted()
        {
            // LocalApplicationData follows XDG_DATA_HOME, which TestEnv sets to a temporary
            // folder.
            string local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            string install = Path.Combine(local, "Qwzxlftv");
            // A folder outside the install location that starts with the program name is expected
            // to be the one leftover. The install folder itself must not be reported.
            string cache = Path.Combine(local, "Qwzxlftv Cache");
            Directory.CreateDirectory(install);
            Directory.CreateDirectory(cache);
            File.WriteAllBytes(Path.Combine(cache, "c.bin"), new byte[10]);
            // Un programa vivo cuyo desinstalador va sin comillas en una carpeta con espacios no es un resto.
            string helper = Path.Combine(TestEnv.Root, "Otro Sitio", "quitar.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(helper));
            File.WriteAllText(helper, "x");
            // The display name of this entry contains the program name. The scan must still report
            // only the cache folder.
            const string helperKey = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Uninstall\DallaToQwzHelper";
            RegistryUtil.SetValue(helperKey, "DisplayName", "string", "Qwzxlftv Helper");
            RegistryUtil.SetValue(helperKey, "UninstallString", "string", helper + " /S");
            var program = new InstalledProgram { Name = "Qwzxlftv", InstallLocation = install };

            // No progress callback is passed, and the token is never cancelled.
            List<LeftoverItemVm> found = await StartupService.ScanLeftoversAsync(program, null, CancellationToken.None);
            LeftoverItemVm left = found.Single();
            bool deleted = await StartupService.DeleteLeftoverAsync(left);

            Assert.Equal(cache, left.Path);
            Assert.Equal(10, left.SizeBytes);
            Assert.True(deleted);
            Assert.False(Directory.Exists(cache));
            // Deleting the leftover must not touch the install folder.
            Assert.True(Directory.Exists(install));
        }

        [Fact]
        public void StartupListingJsonBecomesItems()
        {
            // Three entries: Zeta, one with a blank name, and a disabled scheduled task named
            // Alfa. The blank-name entry is dropped. Ids are numbered after that filter, so Zeta
            // and Alfa get startup-0 and startup-1, and they keep their input order.
            string json = "[{\"Name\":\"Zeta\",\"Command\":\"\\\"C:\\\\z.exe\\\"\",\"Source\":\"HKCU\",\"Location\":\"HKCU:\\\\Software\\\\Run\",\"ValueName\":\"Zeta\",\"Kind\":\"reg-value\",\"Enabled\":true,\"Running\":true},"
                        + "{\"Name\":\" \",\"Kind\":\"reg-value\",\"Enabled\":true},"
                        + "{\"Name\":\"Alfa\",\"Command\":\"alfa.exe\",\"Source\":\"Task\",\"Location\":\"\\\\Alfa\",\"ValueName\":\"Alfa\",\"Kind\":\"task\",\"Enabled\":false,\"Running\":false}]";

            List<StartupItemVm> items = StartupService.ParseStartupJson(json);
            // A lone object, not wrapped in an array, is also accepted.
            List<StartupItemVm> single = StartupService.ParseStartupJson("{\"Name\":\"Uno\",\"Source\":\"CommonStartup\",\"Kind\":\"startup-folder\",\"Enabled\":true}");

            Assert.Equal(new[] { "Zeta", "Alfa" }, items.Select(i => i.Name));
            Assert.Equal(new[] { "startup-0", "startup-1" }, items.Select(i => i.Id));
            Assert.True(items[0].Running);
            // The JSON escapes decode to the command "C:\z.exe" with its quotes kept.
            Assert.Equal("\"C:\\z.exe\"", items[0].Command);
            Assert.False(items[1].Enabled);
            Assert.Equal("Tarea programada", items[1].SourceLabel);
            Assert.Equal("Inicio (equipo)", single.Single().SourceLabel);
            // Input that is not JSON yields an empty list instead of throwing.
            Assert.Empty(StartupService.ParseStartupJson("no es json"));
        }

        /// <summary>
        /// Builds a view model for a value under RunKey. The Id is assigned by hand because
        /// ParseStartupJson is not used here.
        /// </summary>
        private static StartupItemVm RunEntry(string name)
        {
            return new StartupItemVm(new StartupItemDto { Name = name, Command = "C:\\x.exe", Source = "HKCU", Location = RunKey, ValueName = name, Kind = "reg-value", Enabled = true }) { Id = "startup-0" };
        }

        [Fact]
        public async Task DisablingAndEnablingARunEntryWritesItsApprovalFlag()
        {
            const string approved = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
            StartupItemVm item = RunEntry("DallaToPruebaToggle");

            // Enabled is flipped on the view model before the call. The backup is still expected
            // to record WasEnabled as true.
            item.Enabled = false;
            ProcessResult off = await StartupService.SetEnabledAsync(item, false);
            byte[] offBytes = (byte[])RegistryUtil.ReadValue(approved, "DallaToPruebaToggle");
            StartupBackup offBackup = Directory.GetFiles(StartupService.BackupDir, "*.json")
                .Select(f => Storage.ReadJson<StartupBackup>(f)).Single(b => b.Name == "DallaToPruebaToggle");
            ProcessResult on = await StartupService.SetEnabledAsync(item, true);
            byte[] onBytes = (byte[])RegistryUtil.ReadValue(approved, "DallaToPruebaToggle");

            Assert.True(off.Ok, off.Output);
            // When disabled, the approval value is 12 bytes with a first byte of 3. When enabled
            // again, its first byte is 2.
            Assert.Equal(12, offBytes.Length);
            Assert.Equal(3, offBytes[0]);
            Assert.True(offBackup.WasEnabled);
            Assert.True(on.Ok, on.Output);
            Assert.Equal(2, onBytes[0]);
            // The approval value is not removed by the service, so the test deletes it itself.
            RegistryUtil.DeleteValue(approved, "DallaToPruebaToggle");
        }

        [Fact]
        public async Task RemovingARunEntryDeletesItAfterABackup()
        {
            // SetValue returns whether the write succeeded, so a failed setup stops the test here.
            Assert.True(RegistryUtil.SetValue(RunKey, "DallaToPruebaQuitar", "string", "C:\\x.exe"));

            ProcessResult r = await StartupService.RemoveAsync(RunEntry("DallaToPruebaQuitar"));

            Assert.True(r.Ok, r.Output);
            Assert.Null(RegistryUtil.ReadValue(RunKey, "DallaToPruebaQuitar"));
            // Backups are JSON files in BackupDir. The one for this entry must keep the command so
            // it can be recreated.
            StartupBackup backup = Directory.GetFiles(StartupService.BackupDir, "*.json")
                .Select(f => Storage.ReadJson<StartupBackup>(f)).FirstOrDefault(b => b.Name == "DallaToPruebaQuitar");
            Assert.Equal("C:\\x.exe", backup.Command);
        }
    }
}
