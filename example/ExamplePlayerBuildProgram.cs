// The shortest platform build program, and the host's part of a player build: run the program
// on the input data, run the graph it set up and print the built files.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using Bee.NativeProgramSupport;
using Newtonsoft.Json;
using NiceIO;
using PlayerBuildProgramLibrary;
using PlayerBuildProgramLibrary.Data;
using Unity.IL2CPP;
using Unity.IL2CPP.Bee.BuildLogic;

/// <summary>
/// For a destination such as out/Game.x86_64, the data folder is out/Game_Data and plugins go to
/// out/Game_Data/Plugins, because the extension is dropped before _Data is added.
/// </summary>
public class ExamplePlayerBuildProgram : PlayerBuildProgramBase
{
    public ExamplePlayerBuildProgram(string[] args) : base(args) {}

    protected override NPath PlayerDataDir => $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}_Data";
    protected override NPath PlayerPluginsDir => $"{PlayerDataDir}/Plugins";
    /// <summary>
    /// Player libraries sit directly beside the destination file, not under the data folder.
    /// </summary>
    protected override NPath PlayerLibDir => DestinationPath.Parent;
    protected override NPath GeneratedCodeLibraryExtension => ".so";
    protected override string Il2CppPlatformName => "Linux";
    protected override NPath BurstPluginSourcePath => $"{PlayerBuildConfig.StagingArea}/BurstOutput";
    protected override bool SupportsEngineStripping => true;
    protected override bool SupportsStaticLibraryPlugins => true;
    protected override PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data) => new ExamplePlatformBuildLogic();
    protected override FeatureChecks FeatureChecks => new ExampleFeatureChecks();

    /// <summary>
    /// base.SetupPlayerBuild() is called before SetupAppInfo(), and the result yields the base
    /// outputs followed by the app info outputs.
    /// </summary>
    public override IEnumerable<NPath> SetupPlayerBuild() => base.SetupPlayerBuild().Concat(SetupAppInfo());

    public static void Main(string[] args)
    {
        // Building happens only at RunGraph below, which runs every action recorded on the current
        // backend after the program has already been disposed.
        using (var program = new ExamplePlayerBuildProgram(args))
            program.RunBuildProgram();
        Backend.Current.RunGraph();
        // args[1] must name the folder that holds BuiltFilesOutput.json once the graph has run;
        // fewer than two arguments or a missing file throws here.
        var output = JsonConvert.DeserializeObject<BuiltFilesOutput>(File.ReadAllText($"{args[1]}/BuiltFilesOutput.json"));
        foreach (var file in output.Files)
            Console.WriteLine(file);
    }
}

public class ExampleFeatureChecks : FeatureChecks
{
    /// <summary>
    /// Names use the same Ns.Type and Ns.Type::Method forms that AssemblyReferenceChecker keys its
    /// type and method references by.
    /// </summary>
    public override IEnumerable<Feature> Features => new[]
    {
        new Feature("Newtonsoft.Json.JsonConvert"),
        new Feature("System.Console::WriteLine"),
        new Feature("System.Net.Sockets.Socket", "Sockets are not supported on this platform.")
    };
}

public class ExamplePlatformBuildLogic : PlatformBuildLogic
{
    public override ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysrootPath)
    {
        // Only x64 and Arm64 get a toolchain; any other architecture, x86 included, throws
        // ToolchainNotFoundException, and toolChainPath and sysrootPath are not consulted.
        if (architecture != Architecture.x64 && architecture != Architecture.Arm64)
            throw new ToolchainNotFoundException($"No toolchain for {architecture.DisplayName}.");
        // Static libraries use .a and dynamic ones .so, which matches
        // GeneratedCodeLibraryExtension.
        return new ToolChain(architecture, new NativeProgramFormat(".a"), new NativeProgramFormat(".so"));
    }
}
