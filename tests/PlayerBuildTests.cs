/*
 * End-to-end tests of the test player build program. Each test fills a TestProject with files and
 * configuration, runs Build, and checks what the build lists, writes and aliases, the UnityLinker
 * request it records, or the error it raises. Mono builds gather data, streaming assets,
 * subsystems, plugins, Burst output and managed assemblies under Build/Game_Data. IL2CPP builds
 * compile GameAssembly from converter output and fill the backup folder. Some tests reach into the
 * program through Build's callback to read its IL2CPP data or its IDE helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using BeeBuildProgramCommon.Data;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using Unity.Linker.Api;
using Xunit;

namespace PlayerBuildProgramLibrary.Tests
{
    public class PlayerBuildTests
    {
        /// <summary>
        /// Prefixes each name with the player data folder, so level0 becomes
        /// Build/Game_Data/level0.
        /// </summary>
        static string[] Expected(params string[] files) => files.Select(f => $"Build/Game_Data/{f}").ToArray();

        [Fact]
        public void MonoBuildAssemblesThePlayer()
        {
            using var project = new TestProject();
            TestProject.Write("Data/level0");
            TestProject.Write("Data/sub/asset");
            // Data is copied under the data folder, but its Managed subfolder is left out, so
            // ignored.txt never appears in the expected list.
            TestProject.Write("Data/Managed/ignored.txt");
            TestProject.Write("Assets/StreamingAssets/sub/a.txt");
            // Meta files are not copied; the same holds for the one inside the bundle below.
            TestProject.Write("Assets/StreamingAssets/sub/a.txt.meta");
            TestProject.Write("Generated/cb.txt");
            // Subsystem manifests under Staging/Data land in UnitySubsystems in the data folder.
            TestProject.Write("Staging/Data/UnitySubsystems/S/manifest.json");
            TestProject.Write("Assets/Plugins/native.so");
            TestProject.Write("Assets/Plugins/B.bundle/inner.txt");
            TestProject.Write("Assets/Plugins/B.bundle/inner.txt.meta");
            TestProject.Write("Pkg/Plugins/p.so");
            TestProject.Write("Assets/Plugins/skipped.so");
            // The Burst library and its data folder are expected under Plugins.
            TestProject.Write("Burst/lib_burst.so");
            TestProject.Write("Burst/burst_Data/x.txt");
            // The package plugin path Packages/com.test/Plugins/p.so is resolved to
            // Pkg/Plugins/p.so through ResolvedPath.
            project.Editor.Packages = new[] {new PackageInfo {Name = "com.test", ResolvedPath = "Pkg"}};
            project.Plugins.Plugins = new[]
            {
                new Plugin {AssetPath = "Assets/Plugins/native.so", DestinationPath = "native.so"},
                new Plugin {AssetPath = "Assets/Plugins/B.bundle", DestinationPath = "B.bundle"},
                new Plugin {AssetPath = "Packages/com.test/Plugins/p.so", DestinationPath = "p.so"},
                new Plugin {AssetPath = "Assets/Plugins/skipped.so"}
            };
            // The callback file goes to StreamingAssets under its RelativePath, so
            // Generated/cb.txt becomes StreamingAssets/cb/cb.txt.
            project.Config.StreamingAssetsFiles = new[] {new StreamingAssetsFile {File = "Generated/cb.txt", RelativePath = "cb/cb.txt"}};
            project.Config.ManagedAssemblies = new[] {project.Assembly("PlayerBuildProgramLibrary"), project.Assembly("Newtonsoft.Json")};
            // In a development build, the library's pdb is expected next to its dll; no pdb is
            // expected for Newtonsoft.Json.
            project.Config.Development = true;

            var output = project.Build();

            var expected = Expected("level0", "sub/asset", "StreamingAssets/sub/a.txt", "StreamingAssets/cb/cb.txt", "UnitySubsystems/S/manifest.json",
                "Plugins/native.so", "Plugins/B.bundle/inner.txt", "Plugins/p.so", "Plugins/lib_burst.so", "Plugins/burst_Data/x.txt",
                "Managed/PlayerBuildProgramLibrary.dll", "Managed/Newtonsoft.Json.dll", "Managed/PlayerBuildProgramLibrary.pdb", "app.info");
            // The build's file list, the files on disk and the Player alias must all hold exactly
            // this set; order is ignored by sorting both sides.
            Assert.Equal(expected.OrderBy(f => f), output.Files.OrderBy(f => f));
            Assert.All(expected, f => Assert.True(File.Exists(f), f));
            Assert.Equal(expected.OrderBy(f => f), Backend.Current.Aliases["Player"].Select(p => p.ToString()).OrderBy(f => f));
        }

        [Fact]
        public void CallbackStreamingAssetThatClashesWithAProjectFileStopsTheBuild()
        {
            using var project = new TestProject();
            TestProject.Write("Assets/StreamingAssets/a.txt");
            // The callback's relative path a.txt collides with the project's own
            // StreamingAssets/a.txt, and the build must throw instead of letting one copy
            // overwrite the other.
            project.Config.StreamingAssetsFiles = new[] {new StreamingAssetsFile {File = "Generated/a.txt", RelativePath = "a.txt"}};

            var e = Assert.Throws<ArgumentException>(() => project.Build());
            Assert.Contains("Project file 'StreamingAssets/a.txt'", e.Message);
        }

        [Fact]
        public void AppInfoHoldsCompanyAndProduct()
        {
            using var project = new TestProject();
            project.Build();
            // Company and product are joined by a single newline with no trailing line break.
            Assert.Equal("Company\nProduct", File.ReadAllText("Build/Game_Data/app.info"));
        }

        /// <summary>
        /// Reads the request from the one action named UnityLinker; Single throws if there is no
        /// such action or more than one.
        /// </summary>
        static LinkRequest LinkRequest() => (LinkRequest)Backend.Current.Actions.Single(a => a.Name == "UnityLinker").Data;

        [Fact]
        public void ManagedStrippingLinksTheRootsAndCopiesTheStrippedFilesForMono()
        {
            using var project = new TestProject();
            var library = project.Assembly("PlayerBuildProgramLibrary");
            // The second argument gives the Newtonsoft.Json copy the file name I18N.West, as the
            // expected Managed/I18N.West.dll shows.
            var i18n = project.Assembly("Newtonsoft.Json", "I18N.West");
            // Written by hand rather than through Assembly, this file is expected among the search
            // folders but not among the roots.
            TestProject.Write("Other/Unrooted.dll");
            project.Config.ManagedAssemblies = new[] {library, i18n, "Other/Unrooted.dll"};
            project.Config.Development = true;
            project.Config.Services.EnableCrashReporting = true;
            project.Linker = new LinkerConfig {Runtime = "mono", Ruleset = "Minimal", AssembliesToProcess = new[] {"PlayerBuildProgramLibrary.dll"}, AllowDebugging = true};

            var output = project.Build();

            var request = LinkRequest();
            // Roots are the absolute paths of the library and the I18N.West copy only, in that
            // order.
            Assert.Equal(new[] {library, i18n}.Select(p => Path.GetFullPath(p)), request.IncludeUnityRootAssembly);
            // Search folders are the distinct folders of the managed assemblies: Managed once,
            // although two assemblies sit there, then Other.
            Assert.Equal(new[] {Path.GetFullPath("Managed"), Path.GetFullPath("Other")}, request.SearchDirectory);
            // Development plus AllowDebugging on the mono runtime is expected to set both editor
            // flags.
            Assert.Equal(EditorSettingsFlags.UnityLinkerStrippingSettingsDevelopment | EditorSettingsFlags.UnityLinkerStrippingSettingsDebuggingOnMono, request.EditorSettingsFlag);
            // Enabled crash reporting yields exactly one engine stripping flag.
            Assert.Equal(new[] {EngineStrippingFlags.UnityLinkerStrippingSettingsCrashReporting}, request.EngineStrippingFlag);
            Assert.Equal(DotnetRuntime.MonoBleedingEdge, request.Dotnetruntime);
            // Only the two rooted assemblies and app.info are expected, in this exact order;
            // Unrooted.dll and the pdb are not listed despite the development build.
            Assert.Equal(Expected("Managed/PlayerBuildProgramLibrary.dll", "Managed/I18N.West.dll", "app.info"), output.Files);
            Assert.True(File.Exists("Build/Game_Data/Managed/I18N.West.dll"));
        }

        [Fact]
        public void UnknownLinkerRuntimeStopsTheBuild()
        {
            using var project = new TestProject();
            // Only the mono and il2cpp runtimes appear elsewhere in these tests; coreclr must be
            // refused with the exact message below.
            project.Linker = new LinkerConfig {Runtime = "coreclr", Ruleset = "Minimal"};
            var e = Assert.Throws<InvalidOperationException>(() => project.Build());
            Assert.Equal("Unsupported linker runtime `coreclr`.", e.Message);
        }

        /// <summary>
        /// Prepares an IL2CPP build: a static library plugin for x64, empty native type and module
        /// lists for the linker, engine stripping on, and converter arguments holding a quoted
        /// compiler flag and a bitcode switch. The architecture defaults to x64; other values drive
        /// the error tests.
        /// </summary>
        static void UseIl2Cpp(TestProject project, string architecture = "x64")
        {
            project.Config.UseIl2Cpp = true;
            project.Config.Architecture = architecture;
            project.Config.ManagedAssemblies = new[] {project.Assembly("PlayerBuildProgramLibrary")};
            TestProject.Write("Assets/static.a");
            TestProject.Write("EditorData.json", "{\"allNativeTypes\": []}");
            TestProject.Write("Modules.json", "{\"modules\": []}");
            project.Plugins.Plugins = new[] {new Plugin {AssetPath = "Assets/static.a", Architecture = "x64"}};
            project.Linker = new LinkerConfig {Runtime = "il2cpp", Ruleset = "Minimal", AssembliesToProcess = new[] {"PlayerBuildProgramLibrary.dll"},
                EditorToLinkerData = "EditorData.json", ModulesAssetPath = "Modules.json", PerformEngineStripping = true};
            // The quoted flag is expected back unquoted as -O2 -g, and the bitcode switch as
            // TargetBitcode.
            project.Il2Cpp = new Il2CppConfig {ConfigurationName = "Release", AdditionalArgs = new[] {"--compiler-flags=\"-O2 -g\"", "--target-bitcode"}};
        }

        [Fact]
        public void Il2CppBuildCompilesGameAssemblyAndFillsTheBackup()
        {
            using var project = new TestProject();
            UseIl2Cpp(project);
            TestPlayerBuildProgram built = null;

            // The callback turns engine stripping on and keeps the program so its IL2CPP data can
            // be read after the build.
            var output = project.Build(p => { p.EngineStripping = true; built = p; });

            Assert.Contains("Build/GameAssembly.so", output.Files);
            // the converter's input folder was empty at setup, so its dummy stands for what the linker wrote
            var objects = Backend.Current.Actions.Where(a => a.Name == "Compile").SelectMany(a => a.Inputs).Select(p => p.FileName);
            // Compile inputs are expected in this order: converter output first, then class
            // registration, then icall registration.
            Assert.Equal(new[] {"dummy.cpp", "UnityClassRegistration.cpp", "UnityICallRegistration.cpp"}, objects);
            // The linked output's text is expected to name the static library plugin, showing that
            // the x64 plugin reached the link.
            Assert.Contains("linked Assets/static.a", File.ReadAllText("Build/GameAssembly.so"));
            Assert.True(File.Exists("Build/Game_BackUpThisFolder_ButDontShipItWithYourGame/Managed/PlayerBuildProgramLibrary.dll"));
            // The backup folder gets both the managed input and the converter's output, whose
            // dummy names the assembly it was made from.
            Assert.Contains("PlayerBuildProgramLibrary.dll", File.ReadAllText("Build/Game_BackUpThisFolder_ButDontShipItWithYourGame/il2cppOutput/dummy.cpp"));
            Assert.Equal(DotnetRuntime.Il2CPP, LinkRequest().Dotnetruntime);
            // Engine stripping set on the program together with PerformEngineStripping in the
            // linker config turns on module stripping in the request.
            Assert.True(LinkRequest().EnableEngineModuleStripping);

            var data = built.Il2CppData();
            Assert.Equal("-O2 -g", data.CompilationRequest.Settings.CompilerFlags);
            Assert.True(data.CompilationRequest.Settings.TargetBitcode);
        }

        [Fact]
        public void Il2CppBuildForTwoArchitecturesIsRejectedByTheDefaultDeployment()
        {
            using var project = new TestProject();
            // x64arm64 names two architectures at once, which the default deployment refuses with
            // NotImplementedException.
            UseIl2Cpp(project, "x64arm64");
            var e = Assert.Throws<NotImplementedException>(() => project.Build());
            Assert.StartsWith("The default player build program cannot handle multi-architectures il2cpp builds.", e.Message);
        }

        [Fact]
        public void MissingToolchainPrintsItsErrorAndRethrows()
        {
            using var project = new TestProject();
            UseIl2Cpp(project, "x86");
            // ConsoleOutputOf captures what is printed while the inner assertion checks that the
            // ToolchainNotFoundException still escapes, so both the printed error and the rethrow
            // are verified.
            var printed = TestProject.ConsoleOutputOf(() => Assert.Throws<ToolchainNotFoundException>(() => project.Build()));
            Assert.StartsWith("error: Could not set up a toolchain for Architecture x86.", printed);
        }

        [Fact]
        public void IdeProjectHelpers()
        {
            using var project = new TestProject();
            UseIl2Cpp(project);
            project.Config.GenerateIdeProject = true;
            TestProject.Write("Il2Cpp/build/deploy/il2cpp.dll");
            // Fakes of the converter's deploy folder and runtime header, the two folders the IDE
            // copy takes from.
            TestProject.Write("Il2Cpp/libil2cpp/il2cpp.h");

            project.Build(program =>
            {
                var sources = program.IdeCommandLine(out var arguments).Select(s => s.ToString());
                // The last argument points the converter at the IDE project's source folder, and
                // the compiler flags arrive without their surrounding quotes.
                Assert.Equal("--generatedcppdir=\"Il2CppOutputProject/Source/il2cppOutput\"", arguments.Last());
                Assert.Contains("--compiler-flags=-O2 -g", arguments);
                // The IDE sources are absolute paths into the converter's output folder under the
                // artifacts root.
                Assert.Equal(new[] {Path.GetFullPath("Library/Bee/artifacts/TestPlayerBuildProgram/il2cppOutput/cpp/dummy.cpp")}, sources);
                // Each named subfolder of Il2Cpp is copied under Ide/IL2CPP, and the copied files
                // come back in this order.
                Assert.Equal(new NPath[] {"Ide/IL2CPP/build/deploy/il2cpp.dll", "Ide/IL2CPP/libil2cpp/il2cpp.h"}, program.CopyIl2CppContents("Ide", "build", "libil2cpp"));
            });

            // the one-phase build is skipped: nothing is compiled or linked
            Assert.DoesNotContain(Backend.Current.Actions, a => a.Name == "Compile" || a.Name == "Link");
            // A file written with no text is expected to hold the word content, and the copy must
            // keep it unchanged.
            Assert.Equal("content", File.ReadAllText("Ide/IL2CPP/libil2cpp/il2cpp.h"));
        }
    }
}
