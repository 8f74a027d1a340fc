/*
 * Checks that SevenZip steps build zip archives with the expected entries: a single file stored
 * under its name alone, several files stored relative to the "in" base folder, and a mix in which
 * the uncompressed inputs are kept raw. The test writes the inputs into a temporary project,
 * declares the archives inside the program's setup scope, runs the graph, and then opens the zips
 * to inspect them.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Bee.Core;
using NiceIO;
using Xunit;

namespace PlayerBuildProgramLibrary.Tests
{
    public class SevenZipTests
    {
        [Fact]
        public void ArchivesAreMadeBy7za()
        {
            using var project = new TestProject();
            TestProject.Write("in/one.txt", new string('a', 4000));
            TestProject.Write("in/sub/two.txt", new string('b', 4000));
            using (var program = project.Setup())
            {
                SevenZip.Setup(program, SevenZip.CompressionFormat.zip, "out/single.zip", "in/sub/two.txt");
                SevenZip.Setup(program, "in", SevenZip.CompressionFormat.zip, "out/several.zip", new NPath[] {"in/one.txt", "in/sub/two.txt"});
                SevenZip.SetupWithUncompressedInputs(program, "in", SevenZip.CompressionFormat.zip, "out/mixed.zip", new NPath[] {"in/one.txt"}, new NPath[] {"in/sub/two.txt"});
            }
            // The archives are opened only after the graph has run, once the setup scope has
            // closed.
            Backend.Current.RunGraph();

            using var single = ZipFile.OpenRead("out/single.zip");
            Assert.Equal(new[] {"two.txt"}, single.Entries.Select(e => e.FullName));
            using var several = ZipFile.OpenRead("out/several.zip");
            // Entry order in the zip is not asserted, so the names are sorted before comparing.
            Assert.Equal(new[] {"one.txt", "sub/two.txt"}, several.Entries.Select(e => e.FullName).OrderBy(n => n));
            using var mixed = ZipFile.OpenRead("out/mixed.zip");
            var entries = mixed.Entries.ToDictionary(e => e.FullName);
            Assert.True(entries["one.txt"].CompressedLength < 4000);
            // two.txt was passed as an uncompressed input, so its stored size equals the 4000
            // bytes written, while the 4000 repeated characters of one.txt deflate to less.
            Assert.Equal(4000, entries["sub/two.txt"].CompressedLength);
        }
    }
}
