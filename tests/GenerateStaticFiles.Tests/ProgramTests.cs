/*
 * Runs Program.Main end to end against a throwaway copy of the stub site, with the console input
 * and output redirected. The constructor copies the stubs' site tree into a fresh temp folder and
 * sets the project DLL's write time to a fixed value, so every expected file stamp is built from
 * that time's ticks. Dispose deletes the copy. Each test calls Run, which passes four arguments
 * or, when typed text is given, no arguments so Main must read its answers from the console. Files
 * lists output paths relative to a folder for stable comparison.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Xunit;

namespace GenerateStaticFiles.Tests
{
    // One class, so xunit runs these tests one at a time: Console.SetIn and SetOut are process-wide.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// xunit builds a new instance per test, so each test gets its own random folder and copy
        /// of the site.
        /// </summary>
        private readonly string site = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly DateTime written = new DateTime(2026, 3, 4, 5, 6, 7, DateTimeKind.Local);

        public ProgramTests()
        {
            Copy(Path.Combine(Stubs(), "site"), site);
            // The stamp comes from this write time, so each test can predict file names as
            // written.Ticks plus the offset in hours.
            File.SetLastWriteTime(Path.Combine(site, "bin", "Cityway.TSI.Demo.dll"), written);
        }

        public void Dispose()
        {
            Directory.Delete(site, true);
        }

        [Fact]
        public void StampIsTheProjectDllWriteTimePlusTheOffset()
        {
            Run(offset: "2");

            // An offset argument of "2" should give the ticks of the write time moved two hours
            // later.
            var ticks = written.AddHours(2).Ticks;
            Assert.True(File.Exists(Path.Combine(site, "Scripts", "Project", "site-" + ticks + ".js")));
            Assert.True(File.Exists(Path.Combine(site, "Scripts", "Plugins", "Map-" + ticks + ".js")));
        }

        [Fact]
        public void ProjectScriptsAreCopiedStampedOutsideTheOutputFolders()
        {
            // A leftover file in an output folder must not show up among the stamped project
            // copies, which should hold only lib/grid and site.
            Directory.CreateDirectory(Path.Combine(site, "Scripts", "Plugins"));
            File.WriteAllText(Path.Combine(site, "Scripts", "Plugins", "old.min.js"), "old");

            Run();

            Assert.Equal(new[] { "lib/grid-" + written.Ticks + ".js", "site-" + written.Ticks + ".js" }, Files("Scripts/Project"));
        }

        [Fact]
        public void BaseScriptsAreExtractedFromTheBaseDll()
        {
            Run();

            var ticks = written.Ticks;
            Assert.Equal(File.ReadAllText(Path.Combine(Stubs(), "Base", "Scripts", "bundle.min.js")),
                File.ReadAllText(Path.Combine(site, "Scripts", "Plugins", "Base-" + ticks + ".js")));
            // Both a stamped and an unstamped copy of each loose Base script are expected side by
            // side.
            Assert.Equal(new[] { "Base-menu-" + ticks + ".js", "Base-menu.js", "Base-popup-" + ticks + ".js", "Base-popup.js" },
                Files("Scripts/Plugins/File"));
        }

        [Theory]
        [InlineData("no", "bundle.min.js", "Map ---> bundle True")]
        [InlineData("YES", "bundle-vehicle.min.js", "Map ---> bundle vehicule True")]
        public void EachPluginGetsItsBundle(string vehicle, string mapBundle, string mapLine)
        {
            // Per the inline data, "YES" selects the vehicle bundle for Map and changes its
            // console line, while Search keeps its plain bundle.
            var output = Run(vehicle);

            Assert.Contains(mapLine, output);
            Assert.Contains("Search ---> bundle True", output);
            Assert.Equal(File.ReadAllText(Path.Combine(Stubs(), "Map", "Scripts", mapBundle)),
                File.ReadAllText(Path.Combine(site, "Scripts", "Plugins", "Map-" + written.Ticks + ".js")));
            Assert.Equal(File.ReadAllText(Path.Combine(Stubs(), "Search", "Scripts", "bundle.min.js")),
                File.ReadAllText(Path.Combine(site, "Scripts", "Plugins", "Search-" + written.Ticks + ".js")));
        }

        [Fact]
        public void CssIsCopiedStampedBesideEachMinifiedFile()
        {
            Run();

            var ticks = written.Ticks;
            Assert.Equal(new[] { "site-" + ticks + ".css", "site.min.css", "theme/dark-" + ticks + ".css", "theme/dark.min.css" },
                Files("Content/css"));
        }

        [Fact]
        public void LessFilesAndEmptyFoldersAreDeleted()
        {
            // A nested empty folder should be removed entirely, while folders that still hold
            // files survive.
            Directory.CreateDirectory(Path.Combine(site, "Content", "empty", "inner"));

            Run();

            Assert.Empty(Directory.GetFiles(Path.Combine(site, "Content"), "*.less", SearchOption.AllDirectories));
            Assert.False(Directory.Exists(Path.Combine(site, "Content", "empty")));
            Assert.True(Directory.Exists(Path.Combine(site, "Content", "css", "theme")));
            Assert.True(Directory.Exists(Path.Combine(site, "Scripts", "lib")));
        }

        [Fact]
        public void PromptsAskAgainForABlankNameAndTakeABlankOffsetAsZero()
        {
            // The blank first line makes the name prompt repeat, and the blank last line is the
            // offset, read as zero so the stamp equals written.Ticks.
            var output = Run(typed: "\nDemo\n" + site + "\nno\n\n");

            // Splitting on the prompt text yields one more piece than the number of times it was
            // printed.
            Assert.Equal(2, output.Split(new[] { "Enter a name project : " }, StringSplitOptions.None).Length - 1);
            Assert.True(File.Exists(Path.Combine(site, "Scripts", "Project", "site-" + written.Ticks + ".js")));
        }

        [Fact]
        public void OffsetThatIsNotAnIntegerThrowsBeforeAnyFolderIsMade()
        {
            Assert.Throws<FormatException>(() => Run(offset: "two"));
            // The Plugins folder must not exist, showing the offset is parsed before any output
            // folder is created.
            Assert.False(Directory.Exists(Path.Combine(site, "Scripts", "Plugins")));
        }

        private string Run(string vehicle = "no", string offset = "0", string typed = null)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader(typed ?? string.Empty));
            // Arguments are passed only when no typed input is given, so the prompt path is
            // exercised with an empty argument array.
            Program.Main(typed == null ? new[] { "Demo", site, vehicle, offset } : new string[0]);
            return output.ToString();
        }

        private string[] Files(string folder)
        {
            var root = Path.Combine(site, folder);
            // Dropping the root and its separator gives relative paths, and ordinal ordering keeps
            // the expected arrays independent of culture.
            return Directory.GetFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(root.Length + 1)).OrderBy(f => f, StringComparer.Ordinal).ToArray();
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (var folder in Directory.GetDirectories(from))
            {
                Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
            }
        }

        private static string Stubs([CallerFilePath] string source = null)
        {
            // CallerFilePath fills in this source file's compile-time path, so the stubs folder is
            // found two levels above the test project whatever the working directory.
            return Path.Combine(Path.GetDirectoryName(source), "..", "..", "stubs");
        }
    }
}
