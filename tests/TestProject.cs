/*
 * Provides a test harness that builds in a throwaway folder. TestProject makes a fresh temporary
 * folder the current directory, writes the editor's configuration objects as JSON into Input, and
 * constructs a TestPlayerBuildProgram pointed at that folder. Build runs that program, then the
 * shared backend graph, and reads back BuiltFilesOutput.json. TestPlayerBuildProgram fixes the
 * platform paths and exposes protected helpers, and TestPlatformBuildLogic supplies its
 * toolchains. Since the current directory and the graph are shared by the whole process, tests run
 * one at a time and Dispose restores the old directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Bee.Core;
using Bee.NativeProgramSupport;
using BeeBuildProgramCommon.Data;
using Newtonsoft.Json;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;
using Xunit;

// The graph is one static object, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlayerBuildProgramLibrary.Tests
{
    /// <summary>A small platform build program, built the way the example is.</summary>
    public class TestPlayerBuildProgram : PlayerBuildProgramBase
    {
        public TestPlayerBuildProgram(string[] args) : base(args) {}

        public FeatureChecks Checks { get; set; } = new FeatureChecks();
        public bool EngineStripping { get; set; }

        protected override NPath PlayerDataDir => "Build/Game_Data";
        protected override NPath PlayerPluginsDir => "Build/Game_Data/Plugins";
        protected override NPath PlayerLibDir => "Build";
        protected override NPath GeneratedCodeLibraryExtension => ".so";
        protected override string Il2CppPlatformName => "Linux";
        protected override NPath BurstPluginSourcePath => "Burst";
        protected override bool SupportsEngineStripping => EngineStripping;
        protected override bool SupportsStaticLibraryPlugins => true;
        protected override FeatureChecks FeatureChecks => Checks;
        protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => new TestPlatformBuildLogic();

        /// <summary>
        /// Concatenates the base player build outputs with those of SetupAppInfo, base outputs
        /// first.
        /// </summary>
        public override IEnumerable<NPath> SetupPlayerBuild() => System.Linq.Enumerable.Concat(base.SetupPlayerBuild(), SetupAppInfo());

        public IEnumerable<NPath> IdeCommandLine(out List<string> arguments) => SetupIl2CppIdeCommandLine(out arguments);
        public NPath[] CopyIl2CppContents(NPath outputDir, params string[] names) => SetupCopyIl2CppContentsForIDEProject(outputDir, names);
        public IL2CPPExeBuildProgramData Il2CppData() => Il2CppDataFor("Build/GameAssembly.so", Architecture.x64);
    }

    public class TestPlatformBuildLogic : PlatformBuildLogic
    {
        /// <summary>
        /// Requests for x86 throw ToolchainNotFoundException; every other architecture gets a
        /// toolchain whose static libraries use .a and whose dynamic libraries use .so.
        /// </summary>
        public override ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysrootPath) =>
            architecture == Architecture.x86
                ? throw new ToolchainNotFoundException("no x86 compiler")
                : new ToolChain(architecture, new NativeProgramFormat(".a"), new NativeProgramFormat(".so"));
    }

    /// <summary>A temporary game project, made the current folder, with the input data the editor writes.</summary>
    public sealed class TestProject : IDisposable
    {
        /// <summary>
        /// The folder the test assembly runs from, used as the source of copied dlls and as the
        /// anchor for locating the stubs.
        /// </summary>
        public static readonly string BuildOutput = AppContext.BaseDirectory;
        readonly string m_OldDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each instance gets its own
        /// folder.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "pbp-" + Guid.NewGuid().ToString("N"));

        public PlayerBuildConfig Config = new PlayerBuildConfig
            {DestinationPath = "Build/Game", StagingArea = "Staging", DataFolder = "Data", CompanyName = "Company", ProductName = "Product", Architecture = "x64"};
        /// <summary>
        /// EditorContentsPath climbs four levels above the build output to reach
        /// stubs/EditorContents, and it is made absolute because the current directory changes
        /// later.
        /// </summary>
        public ConfigurationData Editor = new ConfigurationData
        {
            EditorContentsPath = Path.GetFullPath(Path.Combine(BuildOutput, "../../../../stubs/EditorContents")),
            NetCoreRunPath = "dotnet", Il2CppDir = "Il2Cpp", Il2CppPath = "Il2Cpp/build/deploy/il2cpp", UnityLinkerPath = "Il2Cpp/linker"
        };
        public PluginsData Plugins = new PluginsData();
        /// <summary>
        /// Linker and Il2Cpp stay null unless a test assigns them, in which case Setup writes no
        /// JSON file for them.
        /// </summary>
        public LinkerConfig Linker;
        public Il2CppConfig Il2Cpp;

        public TestProject()
        {
            Directory.CreateDirectory(Root);
            // From here on, every relative path in a test resolves inside Root.
            Directory.SetCurrentDirectory(Root);
            // Matches Config.DataFolder.
            Directory.CreateDirectory("Data");
        }

        public static void Write(NPath path, string content = "content")
        {
            // Creates any missing parent folders first, so nested paths such as in/sub/two.txt can
            // be written directly.
            path.Parent.EnsureDirectoryExists();
            File.WriteAllText(path.ToString(), content);
        }

        /// <summary>Copies a dll of the test's build output (and its pdb) into Managed, under another name if given.</summary>
        public string Assembly(string name, string copyName = null)
        {
            Directory.CreateDirectory("Managed");
            var target = $"Managed/{copyName ?? name}.dll";
            File.Copy(Path.Combine(BuildOutput, name + ".dll"), target);
            // The pdb is optional; when present it is copied beside the dll under the same base
            // name.
            if (File.Exists(Path.Combine(BuildOutput, name + ".pdb")))
                File.Copy(Path.Combine(BuildOutput, name + ".pdb"), Path.ChangeExtension(target, "pdb"));
            return target;
        }

        public TestPlayerBuildProgram Setup()
        {
            Directory.CreateDirectory("Input");
            // Each file is named after the runtime type, for example Input/PlayerBuildConfig.json.
            foreach (var data in new object[] {Config, Editor, Plugins, Linker, Il2Cpp})
                if (data != null)
                    File.WriteAllText($"Input/{data.GetType().Name}.json", JsonConvert.SerializeObject(data));
            // The program receives the Input folder as its second argument.
            return new TestPlayerBuildProgram(new[] {"test", "Input"});
        }

        /// <summary>The host's part: runs the program and then the graph it set up.</summary>
        public BuiltFilesOutput Build(Action<TestPlayerBuildProgram> configure = null)
        {
            // The program is disposed before the graph runs, which is the same order the SevenZip
            // test uses.
            using (var program = Setup())
            {
                configure?.Invoke(program);
                program.RunBuildProgram();
            }
            Backend.Current.RunGraph();
            // File.ReadAllText throws if the build wrote no BuiltFilesOutput.json into Input.
            return JsonConvert.DeserializeObject<BuiltFilesOutput>(File.ReadAllText("Input/BuiltFilesOutput.json"));
        }

        /// <summary>Runs the action and gives what it printed.</summary>
        public static string ConsoleOutputOf(Action action)
        {
            var console = new StringWriter();
            var original = Console.Out;
            Console.SetOut(console);
            try
            {
                action();
            }
            finally
            {
                // Console.Out is restored even when the action throws; in that case the exception
                // propagates and no output is returned.
                Console.SetOut(original);
            }
            return console.ToString();
        }

        public void Dispose()
        {
            // Root is the current directory, so the old directory is restored before Root is
            // deleted recursively.
            Directory.SetCurrentDirectory(m_OldDirectory);
            Directory.Delete(Root, true);
        }
    }
}
