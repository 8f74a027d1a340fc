/*
 * Checks how artifact location policies lay out their outputs. The factory's policy puts its root
 * under a five-character hashed folder, and prefixes object and lump file names with a
 * four-character hash. The player build policy names its outputs by twelve-character hashes. A
 * string Replace helper applies a dictionary of replacements one after another. The hash
 * characters are matched against the 32-symbol range 0-9 and a-v.
 */
using System.Collections.Generic;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using Xunit;

namespace PlayerBuildProgramLibrary.Tests
{
    public class ArtifactLocationPolicyTests
    {
        static readonly NativeProgram Program = new NativeProgram("GameAssembly");
        static readonly NativeProgramConfiguration Configuration = new NativeProgramConfiguration("Release_x64", new ToolChain(Architecture.x64, new NativeProgramFormat(".a"), new NativeProgramFormat(".so")));

        [Fact]
        public void FactoryOfTheBuildProgramPlacesIntermediatesUnderAHashedFolder()
        {
            using var project = new TestProject();
            // The project is set up, and the scope this returns is closed, before the factory
            // runs; the root asserted below carries the test build program's name.
            project.Setup().Dispose();

            var policy = ArtifactLocationPolicy.Factory(Program, Configuration);

            Assert.Matches("^Library/Bee/artifacts/TestPlayerBuildProgram/[0-9a-v]{5}$", policy.Root.ToString());
            // A long source name keeps only its last ten characters after the hash and underscore,
            // so AVeryLongName becomes _ryLongName.o, while short on the next line stays whole.
            Assert.Matches($"^{policy.Root}/[0-9a-v]{{4}}_ryLongName\\.o$", policy.ForObjectFile("src/AVeryLongName.cpp", "o").ToString());
            Assert.Matches($"^{policy.Root}/[0-9a-v]{{4}}_short\\.o$", policy.ForObjectFile("src/short.cpp", "o").ToString());
            // A lump file is named after its folder plus the lump index, so folder src with index
            // 3 gives src3.lump.cpp.
            Assert.Matches($"^{policy.Root}/[0-9a-v]{{4}}_src3\\.lump\\.cpp$", policy.ForGeneratedLumpCppFilePath("src", "cpp", 3).ToString());
            // Two sources with the same file name in different folders must get different outputs,
            // so the hash has to cover more than the file name.
            Assert.NotEqual(policy.ForObjectFile("a/x.cpp", "o"), policy.ForObjectFile("b/x.cpp", "o"));
            // With the last argument false, no hash is expected in the root: it is just the base
            // folder, program name and configuration name joined.
            Assert.Equal("art/GameAssembly/Release_x64", new ShortPathArtifactLocationPolicy("art", Program, Configuration, false).Root.ToString());
        }

        [Fact]
        public void PlayerBuildPolicyNamesOutputsByTwelveCharacterHashes()
        {
            var policy = new PlayerBuildArtifactLocationPolicy("art");
            Assert.Matches("^art/[0-9a-v]{12}\\.o$", policy.ForObjectFile("src/Some.cpp", "o").ToString());
            // The lump index follows the twelve-character hash directly, so index 7 gives a name
            // ending in 7.lump.cpp.
            Assert.Matches("^art/[0-9a-v]{12}7\\.lump\\.cpp$", policy.ForGeneratedLumpCppFilePath("src", "cpp", 7).ToString());
            // Given a program and a configuration, this policy adds a five-character hashed folder
            // between the base folder and the file.
            Assert.Matches("^art/[0-9a-v]{5}/[0-9a-v]{12}\\.o$", new PlayerBuildArtifactLocationPolicy("art", Program, Configuration).ForObjectFile("Some.cpp", "o").ToString());
        }

        [Fact]
        public void StringHelperAppliesReplacementsInOrder()
        {
            // The replacements are chained in insertion order: a to b turns "a b" into "b b", then
            // b to c turns that into "c c", not "b c" as one simultaneous pass would give.
            var text = "a b".Replace(new Dictionary<string, string> {{"a", "b"}, {"b", "c"}});
            Assert.Equal("c c", text);
        }
    }
}
