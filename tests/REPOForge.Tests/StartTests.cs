/*
 * Runs the ShopVisit example as a separate dotnet process inside a fresh temp directory seeded
 * with a core config file, then checks its console output and the config files it leaves behind.
 * RunStart builds that directory, finds the repository root, starts the built example and returns
 * its standard output along with the directory path.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace REPOForge.Tests
{
    /// <summary>Job 1 through the start: each run is a fresh process of examples/ShopVisit.</summary>
    public class StartTests
    {
        private static (string output, string dir) RunStart(string cfg, bool withCache = false)
        {
            // A new GUID-named folder per call keeps each run's config apart from other runs.
            var dir = Path.Combine(Path.GetTempPath(), "repoforge-start-" + Guid.NewGuid().ToString("N"));
            var config = Path.Combine(dir, "BepInEx", "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "com.repoforge.core.cfg"), cfg);
            // The cache file is written only on request; the first test checks that boot deletes
            // it.
            if (withCache) File.WriteAllText(Path.Combine(config, "com.repoforge.library.cache.json"), "{}");

            var root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "REPOForge.slnx"))) root = Path.GetDirectoryName(root);
            // The test assembly's build configuration picks the matching bin folder of the
            // example.
            var configuration = typeof(StartTests).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>().Configuration;
            var start = new ProcessStartInfo("dotnet", Path.Combine(root, "examples", "ShopVisit", "bin", configuration, "net10.0", "ShopVisit.dll"))
            {
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using var process = Process.Start(start);
            // Both streams are read asynchronously before waiting, so a full pipe cannot stall the
            // child process.
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            Assert.True(process.WaitForExit(60000), "the start did not end");
            Assert.True(process.ExitCode == 0, errors.Result + output.Result);
            return (output.Result, dir);
        }

        [Fact]
        public void Boot_fixes_legacy_settings_and_stage_2_patches_the_shop()
        {
            // Legacy values 8, 20 and true are expected to be rewritten as 2, 0 and false.
            var (output, dir) = RunStart("[Shop]\nMaxCopiesPerItem = 8\nItemSpawnTargetAmount = 20\nAdoptUnlistedMods = true\n", withCache: true);

            var cfg = File.ReadAllText(Path.Combine(dir, "BepInEx", "config", "com.repoforge.core.cfg"));
            Assert.Contains("MaxCopiesPerItem = 2", cfg);
            Assert.Contains("ItemSpawnTargetAmount = 0", cfg);
            Assert.Contains("AdoptUnlistedMods = false", cfg);
            Assert.False(File.Exists(Path.Combine(dir, "BepInEx", "config", "com.repoforge.library.cache.json")));
            Assert.Contains("applying deferred Harmony installs", output);
            Assert.Contains("Handshake disabled — WatchRoom not started", output);
            // The shop patches took effect: the MEDVAC item is stripped and the mod item is pinned.
            var shelves = output.Substring(output.IndexOf("--- shelves ---", StringComparison.Ordinal));
            Assert.DoesNotContain("MEDVAC", shelves);
            Assert.Contains("Item Lantern Deluxe(Clone)", shelves);
            Assert.Contains("methods still patched: 0", output);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void Disabled_boot_stops_before_stage_2()
        {
            var (output, dir) = RunStart("[General]\nEnabled = false\n");
            // The output is already captured, so the directory can go before the asserts.
            Directory.Delete(dir, true);

            Assert.Contains("REPOForge is disabled in config.", output);
            Assert.DoesNotContain("Deferred boot armed", output);
            Assert.DoesNotContain("applying", output);
            // With stage 2 skipped, the MEDVAC item stays on the shelves.
            Assert.Contains("Item MEDVAC MV-50(Clone)", output);
        }
    }
}
