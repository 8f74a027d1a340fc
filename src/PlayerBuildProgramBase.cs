/*
 * Builds the dependency graph for a player build on top of the Bee backend, leaving paths,
 * platform naming and the native build logic to derived classes. The constructor reads the configs
 * from the BuildProgramContext, points every artifact into m_Artifacts and registers the files
 * that should trigger a rerun. RunBuildProgram then calls SetupPlayerBuild, which runs five setup
 * steps in order: data files, plugins, managed stripping, the il2cpp native build and the copying
 * of il2cpp data. It groups all of their outputs under the "Player" alias. CreateOutputData
 * reports which built files belong to the shipped player. Dispose releases the context, so no
 * setup member can be used after it.
 */
using BeeBuildProgramCommon;
using BeeBuildProgramCommon.Data;
using Bee.Core;
using Bee.NativeProgramSupport;
using Bee.NativeProgramSupport.Extensions;
using Bee.Tools;
using NiceIO;
using PlayerBuildProgramLibrary.Data;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Unity.IL2CPP;
using Unity.IL2CPP.Bee.BuildLogic;
using Unity.IL2CPP.Api;
using Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data;
using Unity.Linker.Api;
using Unity.Options;
using Architecture = Bee.Core.Architecture;

namespace PlayerBuildProgramLibrary
{
    /// <summary>
    /// Derived classes must supply the abstract folder locations, the il2cpp platform name and the
    /// platform build logic. They can override the virtual members to change copy targets,
    /// stripping or multi-architecture deployment.
    /// </summary>
    public abstract class PlayerBuildProgramBase : IDisposable
    {
        /// <summary>
        /// Alias that RunBuildProgram hangs every player output on, so building that alias builds
        /// the whole player.
        /// </summary>
        protected const string m_PlayerAlias = "Player";
        /// <summary>
        /// Source of all input configs and the backend. Dispose sets it to null.
        /// </summary>
        protected BuildProgramContext m_Context;
        /// <summary>
        /// Root for intermediate files, set in the constructor to
        /// Library/Bee/artifacts/&lt;ArtifactsSubFolderName&gt;. CreateOutputData leaves out
        /// anything beneath it.
        /// </summary>
        protected NPath m_Artifacts;
        /// <summary>
        /// Stays null until SetupUnityLinker assigns the feature-check outputs.
        /// </summary>
        protected List<NPath> m_FeaturesCheckedList;

        protected NPath DestinationPath => PlayerBuildConfig.DestinationPath;
        /// <summary>
        /// Relative folder under PlayerDataDir that receives managed assemblies when they are
        /// copied instead of handed to il2cpp.
        /// </summary>
        protected NPath PlayerMonoDataDir => "Managed";
        
        /// <summary>
        /// Relative folder under PlayerDataDir for the il2cpp Metadata and Resources copies made by
        /// SetupCopyDataIl2cpp.
        /// </summary>
        protected virtual NPath PlayerIl2CppDataDir => "il2cpp_data";

        /// <summary>
        /// Location where game assemblies and data package of the game lives in.
        /// E.g.: Data folder on desktop, assets on Android
        /// </summary>
        protected abstract NPath PlayerDataDir { get; }

        /// <summary>
        /// Location where native plugins should be copied to
        /// </summary>
        protected abstract NPath PlayerPluginsDir { get; }
        /// <summary>
        /// Location where the generated code library should be copied to
        /// </summary>
        protected abstract NPath PlayerLibDir { get; }

        /// <summary>
        /// Extension artifact to enable the generated code library as a code plugin
        /// </summary>
        protected abstract NPath GeneratedCodeLibraryExtension { get; }

        /// <summary>
        /// Sent as the platform in both the il2cpp compilation request and the linker request.
        /// </summary>
        protected abstract string Il2CppPlatformName { get; }

        /// <summary>
        /// SetupCopyPlugins copies each top-level file and folder of this directory. Returning null
        /// turns that copying off.
        /// </summary>
        protected abstract NPath BurstPluginSourcePath { get; }
        
        protected PlayerBuildConfig PlayerBuildConfig { get; }
        /// <summary>
        /// Read with TryGet, so it can be null when the input data has no il2cpp config.
        /// </summary>
        protected Il2CppConfig Il2CppConfig { get; }
        /// <summary>
        /// Marked as public for tests to access
        /// </summary>
        public ConfigurationData EditorConfig { get; }
        public NPath Artifacts => m_Artifacts;
        /// <summary>
        /// Temporary backup of all generated artifacts for debugging. Will be located next to the actual player output location.
        /// I.e. if the player output is ./MyGame/MyGame.exe, the backup will be ./MyGame/MyGame_BackupThisFolder_ButDontShipItWithYourGame. 
        /// </summary>
        protected virtual NPath PlayerBackupDir => $"{DestinationPath.Parent}/{DestinationPath.FileNameWithoutExtension}_BackUpThisFolder_ButDontShipItWithYourGame";

        /// <summary>
        /// Called by SetupIl2Cpp. A null result there gives BuildLogic an empty platform list, but
        /// SetupIl2CppBuild calls methods on the result directly.
        /// </summary>
        protected abstract PlatformBuildLogic MakePlatformBuildLogic(EnvironmentData data);

        /// <summary>
        /// Some platforms do not want to have a link from managed stripper to il2cpp, because it might break
        /// due to missing internal calls. Such platforms should override this property to false.
        /// </summary>
        protected virtual bool Il2CppLibrariesAllowed => PlayerLibDir != null;

        /// <summary>
        /// Override this for platform build programs that exist as standalone programs. Some platforms (iOS)
        /// are already packaged into the same folder as the build program, so they can can point to that location here.
        /// </summary>
        protected virtual NPath BaseLibDir => PlatformBuildTargetDir;

        /// <summary>
        /// When false, SetupCopyDataIl2cpp skips the il2cpp data/Resources folder even if it
        /// exists.
        /// </summary>
        protected virtual bool CopyIl2CppResources => true;
        
        /// <summary>
        /// Prefix placed in front of every streaming asset's destination path inside the player
        /// data folder.
        /// </summary>
        protected virtual string StreamingAssetsFolderName => "StreamingAssets";

        protected virtual Func<NPath, bool> CopyIl2CppEtcFilter => path => true;

        protected NPath LinkerOutput => $"{m_Artifacts}/ManagedStripped";
        protected NPath LinkerToEditorData => $"{LinkerOutput}/UnityLinkerToEditorData.json";
        /// <summary>
        /// Made absolute, unlike LinkerOutput, which stays relative to the working directory.
        /// </summary>
        protected NPath Il2CppOutput => new NPath($"{m_Artifacts}/il2cppOutput").MakeAbsolute();

        /// <summary>
        /// Location where burst plugins are copied to.
        /// </summary>
        protected virtual NPath BurstPluginDestinationPath => PlayerPluginsDir;

        /// <summary>
        /// Location where unity subsystems are copied to.
        /// </summary>
        protected virtual NPath UnitySubsystemsPath => PlayerBuildConfig.StagingArea + "/Data/UnitySubsystems";

        /// <summary>
        /// Folder of the assembly that defines the concrete derived type, not this base class.
        /// </summary>
        protected NPath PlatformBuildTargetDir => GetType().Assembly.Location.ToNPath().Parent;

        /// <summary>
        /// Passed unchanged to the linker request. The default of null sends no architecture.
        /// </summary>
        protected virtual string LinkerArchitecture => null;

        /// <summary>
        /// Yields nothing when PlayerDataDir is null, so platforms without a data folder skip every
        /// data copy routed through here. Otherwise it yields one copy action. For example,
        /// PlayerDataDir "Data" and "app.info" give "Data/app.info".
        /// </summary>
        protected virtual IEnumerable<NPath> SetupPlayerDataFile(NPath dataRelativePath, NPath srcFile)
        {
            if (PlayerDataDir == null)
                yield break;

            yield return FilesHelper.SetupCopyFile($"{PlayerDataDir}/{dataRelativePath}", srcFile);
        }
        
        /// <summary>
        /// Used for the configured architecture and for each plugin's architecture in
        /// CanLinkPlugin. Any other name throws NotImplementedException.
        /// </summary>
        protected virtual Architecture ParseArchitecture(string architectureName)
        {
            switch (architectureName)
            {
                case "x86": return Architecture.x86;
                case "x64": return Architecture.x64;
                case "arm64": return Architecture.Arm64;
                case "Wasm": return EmscriptenArchitecture.Wasm;
                case "AsmJS": return EmscriptenArchitecture.AsmJs;
                default: throw new NotImplementedException($"Unsupported architecture '{architectureName}'");
            }
        }
        
        /// <summary>
        /// Reads the architecture from the context input each time. "x64arm64" expands to x64 and
        /// then Arm64, and that order matters because SetupIl2Cpp only uses the first entry.
        /// </summary>
        protected virtual Architecture[] Architectures
        {
            get
            {
                var architectureString = m_Context.InputData.Get<PlayerBuildConfig>().Architecture;
                switch (architectureString)
                {
                    case "x64arm64": return new[] { Architecture.x64, Architecture.Arm64 };
                    default: return new[] { ParseArchitecture(architectureString) };
                }
            }
        }

        /// <summary>
        /// For example, an extension of ".dll" gives "GameAssembly.dll". The same name is used for
        /// the conversion output, the native build output and the copy into PlayerLibDir.
        /// </summary>
        protected virtual string GameAssemblyName => $"GameAssembly{GeneratedCodeLibraryExtension}";
        
        /// <summary>
        /// args[0] is kept only for the C# action command line, and the remaining arguments go to
        /// the context. ArtifactsSubFolderName is a virtual call here, so an override runs before
        /// the derived constructor body.
        /// </summary>
        public PlayerBuildProgramBase(string[] args)
        {
            m_Context = new BuildProgramContext(args.Skip(1).ToArray());
            m_Artifacts = "Library/Bee/artifacts/" + ArtifactsSubFolderName;

            // Sends every program's artifacts into m_Artifacts through a short-path policy. The
            // lambda reads m_Artifacts when it is invoked, not when it is assigned.
            ArtifactLocationPolicy.Factory = (program, configuration) => new ShortPathArtifactLocationPolicy(m_Artifacts, program, configuration, true);

            //make sure everything the build program depends on (i.e the builprogramlibrary for the target platform. also needs to be an input to the graph)
            foreach (var inputfile in GetType().Assembly.Location.ToNPath().Parent.Files(new [] { "dll", "exe"}, false))
                Backend.Current.RegisterFileInfluencingGraph(inputfile);


            m_Context.InputData.TryGet(out Il2CppConfig il2CppConfig);
            Il2CppConfig = il2CppConfig;
            PlayerBuildConfig = m_Context.InputData.Get<PlayerBuildConfig>();
            EditorConfig = m_Context.InputData.Get<ConfigurationData>();    //needs to be set so graph is rerun
            // C# actions run through NetCoreRunPath with this assembly and the quoted first
            // argument. An empty args array gives an empty second argument.
            Backend.Current.ConfigureCSharpActions(new Shell.ExecuteArgs
            {
                Executable = EditorConfig.NetCoreRunPath,
                Arguments = $"{GetType().Assembly.Location.InQuotes()} {(args.Empty() ? "" : args[0].InQuotes())}",
            });
            // Must run before any Packages.Resolve call made by the setup methods for plugins,
            // streaming assets or extra cpp files.
            Packages.Initialize(EditorConfig.Packages);

            m_Context.Backend.EmitDataForBeeWhy = EditorConfig.EmitDataForBeeWhy;

            //For now lets rerun the whole player build graph if anything has changed
            m_Context.Backend.AddExtensionToBeScannedByHashInsteadOfTimeStamp("winmd", "dll", "pdb", "cpp", "cc", "c", "hpp", "h", "json", "rsp", "xml", "txt", ".config");
        }
        
        /// <summary>
        /// After this m_Context is null, and any later member that touches the context throws
        /// NullReferenceException.
        /// </summary>
        public void Dispose()
        {
            m_Context.Dispose();
            m_Context = null;
        }

        /// <summary>
        /// Both helpers write to standard output with a "warning: " or "error: " prefix.
        /// </summary>
        public static void EmitWarning(string msg) => Console.WriteLine("warning: " + msg);
        public static void EmitError(string msg) => Console.WriteLine("error: " + msg);

        /// <summary>
        /// ToArray forces every setup step to finish before CreateOutputData reads the backend's
        /// full list of output files.
        /// </summary>
        public virtual void RunBuildProgram()
        {
            Backend.Current.AddAliasDependency(m_PlayerAlias, SetupPlayerBuild().ToArray());
            CreateOutputData();
        }

        /// <summary>
        /// None of these five methods is an iterator, so each one runs as soon as it is called, in
        /// this order. SetupUnityLinker fills m_FeaturesCheckedList during this chain.
        /// </summary>
        public virtual IEnumerable<NPath> SetupPlayerBuild()
        {
            return SetupDataFiles()
                .Concat(SetupCopyPlugins())
                .Concat(SetupUnityLinker())
                .Concat(SetupIl2CppBuild())
                .Concat(SetupCopyDataIl2cpp());
        }
        
        /// <summary>
        /// Keeps outputs under the destination's parent folder that are not inside m_Artifacts. For
        /// example, with "Builds/MyGame.exe" both "Builds/MyGame_Data/..." and the backup folder
        /// beside it are reported.
        /// </summary>
        public virtual void CreateOutputData()
        {
            var builtFiles = m_Context.Backend.AllOutputFiles.Where(f => !f.IsChildOf(m_Artifacts) && f.IsChildOf(DestinationPath.Parent));
            var outputdata = new BuiltFilesOutput {Files = builtFiles.Select(f => f.ToString()).ToArray()};
            m_Context.OutputData.Add(outputdata);
        }

        /// <summary>
        /// Return a FeatureCheck that verifies the assemblies that will be built in the player.
        /// </summary>
        protected virtual FeatureChecks FeatureChecks => new FeatureChecks();

        /// <summary>
        /// Feature checks for the given assemblies write into m_Artifacts/Features, and each
        /// check's output path is yielded.
        /// </summary>
        protected IEnumerable<NPath> SetupVerifyManagedLibraries(IEnumerable<NPath> assemblies)
        {
            var featuresArtifacts = $"{m_Artifacts}/Features";
            foreach (var featureOutput in FeatureExtractor.Setup(FeatureChecks, assemblies, featuresArtifacts))
            {
                yield return featureOutput.Value;
            }
        }

        /// <summary>
        /// Writes the company and product names on two lines into an artifact file, then copies it
        /// into the data folder as "app.info".
        /// </summary>
        protected IEnumerable<NPath> SetupAppInfo()
        {
            string content = $"{PlayerBuildConfig.CompanyName}\n{PlayerBuildConfig.ProductName}";
            NPath appInfoPath = TextFile.Setup($"{m_Artifacts}/Data/app.info", content);

            return SetupPlayerDataFile("app.info", appInfoPath);
        }
        
        /// <summary>
        /// Collects copy actions from three sources: the data folder except its Managed subtree,
        /// streaming assets, and subsystem files. Managed assemblies are handled separately by
        /// SetupUnityLinker.
        /// </summary>
        List<NPath> SetupDataFiles()
        {
            NPath assetsSourceDir = PlayerBuildConfig.DataFolder;
            var dataFiles = new List<NPath>();
            dataFiles.AddRange(assetsSourceDir.Files(true)
                .Where(file => !file.IsSameAsOrChildOf($"{assetsSourceDir}/Managed"))
                .SelectMany(file => SetupPlayerDataFile(file.RelativeTo(assetsSourceDir), file))
            );

            // Relative to the project's working directory. FilesIfExists gives nothing when the
            // folder is missing.
            NPath streamingAssetsSourceDir = "Assets/StreamingAssets";
            // Keyed by destination path, so every streaming asset destination can hold only one
            // source. .meta files are skipped.
            var streamingAssetsFiles = streamingAssetsSourceDir.FilesIfExists("*", true).Where(FilesHelper.SkipMetaFiles)
                .ToDictionary(file => (NPath) ($"{StreamingAssetsFolderName}/{file.RelativeTo(streamingAssetsSourceDir)}"));
            foreach (var customFile in PlayerBuildConfig.StreamingAssetsFiles)
            {
                string relPath = $"{StreamingAssetsFolderName}/{customFile.RelativePath}";
                // A callback file whose destination is already taken prints an error and throws.
                // This covers a project file or an earlier callback file with the same relative
                // path.
                if (streamingAssetsFiles.ContainsKey(relPath))
                {
                    string message = $"Callback provided streaming assets file conflicts with file already present in project. Project file '{relPath}'. Callback provided file '{customFile.File}'.";
                    EmitError(message);
                    throw new ArgumentException(message);
                }
                streamingAssetsFiles.Add(relPath, Packages.Resolve(customFile.File));
            }
            dataFiles.AddRange(streamingAssetsFiles.SelectMany(e => SetupPlayerDataFile(e.Key, e.Value)));

            // For example, StagingArea/Data/UnitySubsystems/A/b.json is copied as
            // "UnitySubsystems/A/b.json".
            var unitySubsystemDataDir = UnitySubsystemsPath.Parent;
            dataFiles.AddRange(
                UnitySubsystemsPath.FilesIfExists("*", true)
                    .SelectMany(file => SetupPlayerDataFile(file.RelativeTo(unitySubsystemDataDir), file))
            );

            return dataFiles;
        }

        /// <summary>
        /// Only the file name is kept, so assemblies from different folders all land flat in the
        /// Managed folder.
        /// </summary>
        IEnumerable<NPath> SetupCopyDataManaged(IEnumerable<NPath> managedAssemblies)
        {
            return managedAssemblies
                .SelectMany(file => SetupPlayerDataFile($"{PlayerMonoDataDir}/{file.FileName}", file));
        }

        /// <summary>
        /// The default supports a single architecture only. With "x64arm64" there are two entries,
        /// and a platform must override this method to merge or deploy them.
        /// </summary>
        protected virtual IEnumerable<NPath> SetupPostProcessingAndDeploymentOfIl2CppPrograms(IReadOnlyDictionary<ToolChain, BuiltNativeProgram> builtNativePrograms, NPath deployDirectory)
        {
            if (builtNativePrograms.Count != 1)
                throw new NotImplementedException(
                    "The default player build program cannot handle multi-architectures il2cpp builds. Please implement this in the platform build program.");
            return builtNativePrograms.Values.First().DeployTo(deployDirectory).Paths;
        }

        /// <summary>
        /// Copies the built game assembly from the given build folder into PlayerLibDir under the
        /// same name.
        /// </summary>
        protected virtual IEnumerable<NPath> SetupCopyIl2CppLibraries(NPath il2CppOutputPath)
        {
            yield return Backend.Current.SetupCopyFile($"{PlayerLibDir}/{GameAssemblyName}", $"{il2CppOutputPath}/{GameAssemblyName}");
        }

        protected virtual bool SupportsStaticLibraryPlugins => false;

        /// <summary>
        /// A plugin is linked only when its file extension matches the toolchain's static library
        /// format and its architecture matches the toolchain's. An unknown plugin architecture
        /// throws in ParseArchitecture.
        /// </summary>
        private bool CanLinkPlugin(NativeProgramConfiguration config, Plugin plugin)
        {
            return plugin.AssetPath.ToNPath().HasExtension(config.ToolChain.StaticLibraryFormat.Extension) && config.ToolChain.Architecture == ParseArchitecture(plugin.Architecture);
        }

        /// <summary>
        /// Only with engine stripping does this require a LinkerConfig. It yields two generated
        /// sources written into Il2CppOutput: the class registration file and the internal call
        /// registration file.
        /// </summary>
        protected virtual IEnumerable<NPath> SetupRegistrationFilesForCodeStripping()
        {
            if (SupportsEngineStripping)
            {
                var linkerConfig = m_Context.InputData.Get<LinkerConfig>();
                yield return ClassRegistrationGenerator.Setup(LinkerToEditorData, linkerConfig.EditorToLinkerData, linkerConfig.ModulesAssetPath, Il2CppOutput, linkerConfig.PerformEngineStripping);
                yield return SetupGenerateInternalCallSummaryFile($"{LinkerOutput}/icallsummary.txt", LinkerOutput, Il2CppOutput);
            }
        }

        /// <summary>
        /// Bundles what SetupIl2Cpp builds so that callers can use the same logic, data and
        /// conversion result together.
        /// </summary>
        protected struct Il2CppSetup
        {
            public BuildLogic BuildLogic;
            public EnvironmentData EnvironmentData;
            public PlatformBuildLogic PlatformBuildLogic;
            public IL2CPPExeBuildProgramData Il2CppData;
            public BuildLogic.ConversionResultNativeProgram ConversionResult;
        }

        // override this to control engine stripping
        protected virtual bool SupportsEngineStripping => false;

        // override this to control whether class_registration files should be added to the il2cpp output
        protected virtual bool AddEngineStrippingSourcesToIl2CppOutput => true;
        
        // override this to change the artifacts folder
        protected virtual string ArtifactsSubFolderName => GetType().Name;

        /// <summary>
        /// By default the generated code is built as a dynamic library. Platforms that want another
        /// format override this per toolchain.
        /// </summary>
        protected virtual NativeProgramFormat Il2CppNativeProgramFormatFor(ToolChain toolchain) => toolchain.DynamicLibraryFormat; 
        /// <summary>
        /// Null checks and array bounds checks are always on. Deep profiling and full generic
        /// sharing follow Il2CppConfig, which must be present here.
        /// </summary>
        protected virtual ConversionSettings CreateIl2CppConversionSettings() => new ConversionSettings
        {
            EmitNullChecks = true,
            EnableStacktrace = false,
            EnableArrayBoundsCheck = true,
            EnableDivideByZeroCheck = false,
            EnableDeepProfiler = Il2CppConfig.EnableDeepProfilingSupport,
            GenericsOption = Il2CppConfig.EnableFullGenericSharing ? GenericsOptions.SharedWhereValidAndComplete : GenericsOptions.NoSharing,
        };

        /// <summary>
        /// Reuses the normal il2cpp setup but returns the compile command line instead of building.
        /// It adds a generated-source directory relative to the IDE project and returns the sources
        /// that apply to every configuration.
        /// </summary>
        protected IEnumerable<NPath> SetupIl2CppIdeCommandLine(out List<string> arguments)
        {
            var il2cpp = SetupIl2Cpp(GameAssemblyName);
            arguments = il2cpp.BuildLogic.IL2CPPCompileCppCommandLineFor(il2cpp.Il2CppData.CompilationRequest, il2cpp.Il2CppData.SettingsForConversionAndCompilation).ToList();
            arguments.Add("--generatedcppdir=\"Il2CppOutputProject/Source/il2cppOutput\"");
            return il2cpp.ConversionResult.GeneratedCode.Sources.ValuesWithoutCondition;
        }

        /// <summary>
        /// Steps run in dependency order: environment data, platform logic, BuildLogic, request
        /// data for the first architecture only, then the conversion step, named after
        /// GameAssemblyName without its extension.
        /// </summary>
        protected virtual Il2CppSetup SetupIl2Cpp(NPath gameAssemblyOutput)
        {
            var il2cpp = new Il2CppSetup();
            
            il2cpp.EnvironmentData = EnvironmentDataFor(EditorConfig, BaseLibDir.ToString());
            il2cpp.PlatformBuildLogic = MakePlatformBuildLogic(il2cpp.EnvironmentData);
            il2cpp.BuildLogic = new BuildLogic(il2cpp.EnvironmentData, il2cpp.PlatformBuildLogic != null ? new[] {il2cpp.PlatformBuildLogic} : new PlatformBuildLogic[] { });
            il2cpp.Il2CppData = Il2CppDataFor(gameAssemblyOutput, Architectures[0]);

            il2cpp.ConversionResult = il2cpp.BuildLogic.SetupConversionAndReturnNativePrograms(
                il2cpp.Il2CppData.ConversionRequest, il2cpp.Il2CppData.SettingsForConversionAndCompilation,
                GameAssemblyName.ToNPath().FileNameWithoutExtension, Il2CppConfig.AdditionalArgs);

            // Engine stripping sources are also added as non-lumpable files.
            if (AddEngineStrippingSourcesToIl2CppOutput)
            {
                var engineStrippingSources = SetupRegistrationFilesForCodeStripping().ToArray();
                il2cpp.ConversionResult.GeneratedCode.Sources.Add(engineStrippingSources);
                il2cpp.ConversionResult.GeneratedCode.NonLumpableFiles.Add(engineStrippingSources);
            }

            // Each plugin is added as a static library with a per-configuration condition, so each
            // architecture links only the plugins that CanLinkPlugin accepts for it.
            if (SupportsStaticLibraryPlugins)
            {
                foreach (var plugin in m_Context.InputData.Get<PluginsData>().Plugins)
                {
                    il2cpp.ConversionResult.GeneratedCode.Libraries.Add(config => CanLinkPlugin(config, plugin),
                        new StaticLibrary(Packages.Resolve(plugin.AssetPath)));
                }
            }

            return il2cpp;
        }

        /// <summary>
        /// Gives no outputs for Mono builds or when only an IDE project is generated.
        /// </summary>
        IEnumerable<NPath> SetupIl2CppBuild()
        {
            if (!PlayerBuildConfig.UseIl2Cpp)
                return new NPath[] { };

            // build in one phase
            if (PlayerBuildConfig.GenerateIdeProject)
                return new NPath[] {};

            string gameAssemblyOutput = $"{Il2CppOutput}/{GameAssemblyName}";
            var il2cpp = SetupIl2Cpp(gameAssemblyOutput);

            // The platform configures the shared generated-code program once, before a variant is
            // set up for each architecture.
            il2cpp.PlatformBuildLogic.ConfigureGeneratedCodeProgram(il2cpp.ConversionResult.GeneratedCode);

            Dictionary<ToolChain, BuiltNativeProgram> nativeProgramVariants = new Dictionary<ToolChain, BuiltNativeProgram>();
            CompilationRequestConfiguration configuration = null;
            // Builds one native program per architecture, keyed by toolchain. After the loop,
            // configuration holds the last architecture's settings, and DeployMetadataFor uses
            // them. With "x64arm64" that is Arm64.
            foreach (var architecture in Architectures)
            {
                var toolChain = GetIl2CppToolChain(il2cpp.PlatformBuildLogic, architecture, il2cpp.Il2CppData.CompilationRequest.ToolChainPath, il2cpp.Il2CppData.CompilationRequest.SysrootPath);
                configuration = new CompilationRequestConfiguration(il2cpp.Il2CppData.CompilationRequest.Settings, toolChain, il2cpp.Il2CppData.SettingsForConversionAndCompilation, true);
                
                //build the program
                var program = il2cpp.ConversionResult.GeneratedCode.SetupSpecificConfiguration(configuration, Il2CppNativeProgramFormatFor(toolChain));
                program = il2cpp.PlatformBuildLogic.PostProcessBuiltNativeProgram(program, il2cpp.Il2CppData.ConversionRequest, configuration);
                nativeProgramVariants[configuration.ToolChain] = program;
            }
            
            // Deploys into Il2CppOutput/build, the same folder SetupCopyDataIl2cpp later copies
            // the game assembly from. The first deployed path is the program given to metadata
            // deployment.
            var deployable = SetupPostProcessingAndDeploymentOfIl2CppPrograms(nativeProgramVariants, $"{Il2CppOutput}/build").ToArray();
            il2cpp.BuildLogic.DeployMetadataFor(new Executable(deployable[0]), il2cpp.ConversionResult, configuration);
            return deployable;
        }

        /// <summary>
        /// Prints an error that names the architecture, then rethrows the original exception with
        /// its stack intact.
        /// </summary>
        protected virtual ToolChain GetIl2CppToolChain(PlatformBuildLogic platform, Architecture architecture, NPath toolChainPath, NPath sysrootPath)
        {
            try
            {
                return platform.UserAvailableToolchainFor(architecture, toolChainPath, sysrootPath);
            }
            catch (ToolchainNotFoundException e)
            {
                Console.WriteLine($"error: Could not set up a toolchain for Architecture {architecture.DisplayName}. Make sure you have the right build tools installed for il2cpp builds. Details:\n{e.Message}");
                throw;
            }
        }
        
        /// <summary>
        /// Uses the same Mono and IDE-project early exits as SetupIl2CppBuild. The DirectoryExists
        /// checks run while the graph is generated, so the folders are found only if they exist at
        /// that time.
        /// </summary>
        IEnumerable<NPath> SetupCopyDataIl2cpp()
        {
            if (!PlayerBuildConfig.UseIl2Cpp)
                return new NPath[] {};
            
            if (PlayerBuildConfig.GenerateIdeProject)
                return new NPath[] {};
            
            var il2cppDataFiles = new List<NPath>();
            var metaDataOutput = $"{Il2CppOutput}/data/Metadata".ToNPath();
            if (metaDataOutput.DirectoryExists())
            {
                il2cppDataFiles.AddRange(FilesHelper.FilesIfNotEmptyOrDummy(metaDataOutput, true).SelectMany(file => SetupPlayerDataFile($"{PlayerIl2CppDataDir}/Metadata/{file.RelativeTo(metaDataOutput)}", file)));
            }

            var resourcesOutput = $"{Il2CppOutput}/data/Resources".ToNPath();
            if (CopyIl2CppResources && resourcesOutput.DirectoryExists())
            {
                il2cppDataFiles.AddRange(FilesHelper.FilesIfNotEmptyOrDummy(resourcesOutput, true).SelectMany(file => SetupPlayerDataFile($"{PlayerIl2CppDataDir}/Resources/{file.RelativeTo(resourcesOutput)}", file)));
            }

            if (Il2CppLibrariesAllowed)
            {
                foreach (var il2CppLibraryOutput in SetupCopyIl2CppLibraries($"{Il2CppOutput}/build"))
                {
                    il2cppDataFiles.Add(il2CppLibraryOutput);
                }
            }

            // Keeps the generated C++ and the stripped assemblies next to the player for
            // debugging, unless an override returns null.
            if (PlayerBackupDir != null)
            {
                il2cppDataFiles.Add(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerBackupDir}/il2cppOutput", $"{Il2CppOutput}/cpp"));
                il2cppDataFiles.Add(FilesHelper.SetupCopyOfGeneratedFilesInDirectory($"{PlayerBackupDir}/Managed", LinkerOutput));
            }

            return il2cppDataFiles;
        }

        /// <summary>
        /// Extra link XML files a platform appends to the project's files in LinkRequestFor. The
        /// default adds none.
        /// </summary>
        protected virtual string[] GetPlatformLinkXmls()
        {
            return new string[0];
        }

        IEnumerable<NPath> SetupUnityLinker()
        {
            // The linker config is optional. Without it, assemblies are copied unstripped.
            m_Context.InputData.TryGet(out LinkerConfig linker);
            
            var managedAssemblies = PlayerBuildConfig.ManagedAssemblies.ToNPaths().ToArray();

            NPath[] managedFilesToCopy;
            NPath[] dllsToCopy;
            if (linker != null)
            {
                var environmentData = EnvironmentDataFor(EditorConfig);
                var buildLogic = new BuildLogic(environmentData); 
                // Root assemblies are the ones named in AssembliesToProcess plus any assembly
                // whose file name starts with "I18N.".
                var rootassemblies = managedAssemblies.Where(p => linker.AssembliesToProcess.Any(a => a == p.FileName) || p.FileName.StartsWith("I18N.")).ToArray();
                
                // Pass both the directories where root assemblies are located, and the directories where non-root assemblies are located.
                // This allows Unity Linker to pass helper assemblies to il2cpp for stripping.
                var rootAssemblyDirectories = new HashSet<NPath>(rootassemblies.Select(a => a.Parent));
                // Root directories come first, then the remaining directories, each listed once.
                var nonRootAssemblyDirectories = managedAssemblies.Select(a => a.Parent).Where(a => !rootAssemblyDirectories.Contains(a)).ToHashSet();
                var directories = rootAssemblyDirectories.Concat(nonRootAssemblyDirectories);

                var linkRequest = LinkRequestFor(linker, directories.ToArray(), rootassemblies, LinkerOutput);
                // Pass both the root and non-root assemblies as inputs. Passing non-root assemblies as inputs allows Unity Linker to pass
                // helper assemblies to il2cpp for stripping even if none of the non-root assemblies were re-resolved by bee (e.g. with unchanged scripts)
                FilesBundle outputFiles = buildLogic.SetupLinkWithExplicitInputFiles(linkRequest, managedAssemblies.Concat(linker.LinkXmlFiles.ToNPaths()).Concat(new[] {linker.EditorToLinkerData, linker.ModulesAssetPath}.ToNPaths()).ToArray(), linker.AdditionalArgs);
                
                // For il2cpp the stripped files are returned as they are, because il2cpp reads
                // them from LinkerOutput. For Mono they are copied into the Managed folder.
                managedFilesToCopy = PlayerBuildConfig.UseIl2Cpp ? outputFiles.Files.ToArray() : SetupCopyDataManaged(outputFiles.Files).ToArray();
                dllsToCopy = outputFiles.Files.ToArray();
            }
            else
            {
                managedFilesToCopy = SetupCopyDataManaged(managedAssemblies).ToArray();
                dllsToCopy = managedAssemblies;

                // if not using linker, treat pdbs as managed
                if (PlayerBuildConfig.Development)
                {
                    // Only pdbs that exist beside their assembly when the graph is generated are
                    // copied.
                    var pdbs = managedAssemblies.Select(p => p.ChangeExtension("pdb")).Where(p => p.FileExists());
                    managedFilesToCopy = managedFilesToCopy.Concat(SetupCopyDataManaged(pdbs)).ToArray();
                }
            }

            // Only .dll files go through the feature checks. Pdbs and exes are left out.
            m_FeaturesCheckedList = SetupVerifyManagedLibraries(dllsToCopy.Where(p=>p.HasExtension("dll"))).ToList();
            
            //make sure we actually checked something
            if (FeatureChecks.Features.Count() > 0 && m_FeaturesCheckedList.Count == 0)
                throw new Exception("Expected to have at least one feature check file but had zero.");

            return managedFilesToCopy.Concat(m_FeaturesCheckedList);
        }

        /// <summary>
        /// A directory plugin has its contents copied without .meta files. A file plugin is a
        /// single copy action.
        /// </summary>
        protected virtual IEnumerable<NPath> SetupCopyPlugin(NPath pluginPath, NPath pluginDest, Plugin plugin = null)
        {
            if (pluginPath.DirectoryExists())
                return FilesHelper.SetupCopyOfExistingFilesInDirectory(pluginDest, pluginPath, FilesHelper.SkipMetaFiles);
            else
                return new[] { CopyTool.Instance().Setup(pluginDest, pluginPath) };
        }

        List<NPath> SetupCopyPlugins()
        {
            var pluginsData = m_Context.InputData.Get<PluginsData>();
            var pluginsFiles = new List<NPath>();
            foreach (var plugin in pluginsData.Plugins)
            {
                // A plugin with no destination path is not copied by this method.
                if (string.IsNullOrEmpty(plugin.DestinationPath))
                {
                    // ios does not have plugin and it would be nice to stop having them, this means static libs are copied elsewhere since they are required to be in a specific folder.
                    continue;
                }

                pluginsFiles.AddRange(SetupCopyPlugin(Packages.Resolve(plugin.AssetPath), $"{PlayerPluginsDir}/{plugin.DestinationPath}", plugin));
            }

            // if we have burst, we will copy the burst binaries to the destination directory
            if (BurstPluginSourcePath != null)
            {
                foreach (var file in BurstPluginSourcePath.FilesIfExists())
                    pluginsFiles.AddRange(SetupCopyPlugin(file, $"{BurstPluginDestinationPath}/{file.FileName}"));
                
                foreach (var directory in BurstPluginSourcePath.DirectoriesIfExists())
                    pluginsFiles.AddRange(SetupCopyPlugin(directory, $"{BurstPluginDestinationPath}/{directory.FileName}"));
            }

            return pluginsFiles;
        }

        /// <summary>
        /// The linker and il2cpp share one directory, and the dependencies folder is its parent.
        /// The default null baselib is used by the linker setup, which does not compile C++.
        /// </summary>
        static EnvironmentData EnvironmentDataFor(ConfigurationData _editorConfig, string _baselibDirectory = null)
            => new EnvironmentData
            {
                DirectoryHoldingLinkerAndIL2CPP = _editorConfig.Il2CppDir,
                Il2CppDistributionDirectory = _editorConfig.Il2CppDir,
                BaselibDirectory = _baselibDirectory,
                LinkerInvocationString = _editorConfig.UnityLinkerPath.InQuotes(),
                Il2CppInvocationString = _editorConfig.Il2CppPath.InQuotes(),
                Il2CppDepsDirectory = _editorConfig.Il2CppDir + "/.."
            };
        
        /// <summary>
        /// Each extra cpp file is resolved through Packages and made absolute, so il2cpp gets
        /// absolute paths.
        /// </summary>
        protected virtual string[] AdditionalCppFilesForIl2Cpp => Il2CppConfig.AdditionalCppFiles.Select(file => Packages.Resolve(file).MakeAbsolute().ToString()).ToArray();

        /// <summary>
        /// Fills in three parts: the conversion request, the settings shared by conversion and
        /// compilation, and the compilation request for one architecture writing to
        /// libraryOutputFile.
        /// </summary>
        protected IL2CPPExeBuildProgramData Il2CppDataFor(NPath libraryOutputFile, Architecture architecture)
        {
            var additionalArgs = Il2CppConfig.AdditionalArgs;
            var il2CppData = new IL2CPPExeBuildProgramData();
            il2CppData.ConversionRequest = new ConversionRequest
            {
                //files
                Assembly = FilesHelper.FilesIfNotEmptyOrDummy(LinkerOutput, false, "*", "dummy.dll")
                            .Where(path => path.HasExtension("dll", "exe", "winmd"))
                            .Select(path => path.ToString())
                            .ToArray(),
                ExtraTypesFile = string.IsNullOrEmpty(Il2CppConfig.ExtraTypes)
                    ? new string[] { }
                    : new[] {Il2CppConfig.ExtraTypes},
                DataFolder = $"{Il2CppOutput}/data",
                Generatedcppdir = $"{Il2CppOutput}/cpp",
                Settings = CreateIl2CppConversionSettings(),
                AdditionalCpp = AdditionalCppFilesForIl2Cpp
            };

            il2CppData.SettingsForConversionAndCompilation = new SettingsForConversionAndCompilation
            {
                WriteBarrierValidation = Il2CppConfig.GcWBarrierValidation,
                Dotnetprofile = Il2CppConfig.Profile,
                EnableDebugger = Il2CppConfig.AllowDebugging,
                ProfilerReport = true,
                ProfilerOutputFile = PlayerBackupDir != null ? $"{PlayerBackupDir}/il2cppOutput/profile.json" : null,
                PrintCommandLine = true
            };

            il2CppData.CompilationRequest = new CompilationRequest
            {
                Settings = new CompilationSettings
                {
                    TargetBitcode = ParseArgumentsBoolForOption<CompilationSettings>(additionalArgs, nameof(CompilationSettings.TargetBitcode)),
                    IncrementalGCTimeSlice = Il2CppConfig.GcIncremental ? 3 : 0,
                    Configuration = (BuildConfiguration)Enum.Parse(typeof(BuildConfiguration), Il2CppConfig.ConfigurationName),
                    OutputFileExtension = libraryOutputFile.Extension,
                    CompilerFlags = ParseArgumentsForOption<CompilationSettings>(additionalArgs, nameof(CompilationSettings.CompilerFlags)),
                    LinkerFlags = ParseArgumentsForOption<CompilationSettings>(additionalArgs, nameof(CompilationSettings.LinkerFlags))
                },
                Outputpath = libraryOutputFile.ToString(),
                Platform = Il2CppPlatformName,
                Architecture = architecture.DisplayName,
                ToolChainPath = ParseArgumentsForOption<CompilationRequest>(additionalArgs, nameof(CompilationRequest.ToolChainPath)),
                SysrootPath = ParseArgumentsForOption<CompilationRequest>(additionalArgs, nameof(CompilationRequest.SysrootPath)),
                Libil2cppStatic = true,
                BaselibDirectory = BaseLibDir.ToString()
            };

            return il2CppData;
        }

        private List<EngineStrippingFlags> GetEngineStrippingFlags()
        {
            var services = PlayerBuildConfig.Services;
            var flags = new List<EngineStrippingFlags>();
            if (services.EnableUnityConnect) flags.Add(EngineStrippingFlags.UnityLinkerStrippingSettingsUnityConnect);
            if (services.EnablePerformanceReporting) flags.Add(EngineStrippingFlags.UnityLinkerStrippingSettingsPerformanceReporting);
            if (services.EnableAnalytics) flags.Add(EngineStrippingFlags.UnityLinkerStrippingSettingsUnityAnalytics);
            if (services.EnableCrashReporting) flags.Add(EngineStrippingFlags.UnityLinkerStrippingSettingsCrashReporting);
            return flags;
        }
        
        private LinkRequest LinkRequestFor(LinkerConfig linkerConfig, NPath[] inputDirectories, NPath[] assemblies, NPath outputDirectory)
        {
            return new LinkRequest()
            {
                IncludeLinkXml = linkerConfig.LinkXmlFiles.Concat(GetPlatformLinkXmls()).ToList(),
                IncludeUnityRootAssembly = assemblies.Select(path => path.MakeAbsolute().ToString()).ToArray(),
                SearchDirectory = inputDirectories.Select(p => p.MakeAbsolute().ToString()).ToList(),
                EditorDataFile = linkerConfig.EditorToLinkerData,
                Dotnetruntime = linkerConfig.Runtime switch
                {
                    "il2cpp" => DotnetRuntime.Il2CPP,
                    "mono" => DotnetRuntime.MonoBleedingEdge,
                    _ => throw new InvalidOperationException($"Unsupported linker runtime `{linkerConfig.Runtime}`.")
                },
                Dotnetprofile = linkerConfig.Profile,
                RuleSet = (RuleSet) Enum.Parse(typeof(RuleSet), linkerConfig.Ruleset),
                EngineModulesAssetFile = linkerConfig.ModulesAssetPath,
                EnableEngineModuleStripping = linkerConfig.PerformEngineStripping && SupportsEngineStripping,

                //stuff from editor, should be revisited once we have unitys distribution with stripping/bytecode settings
                EditorSettingsFlag = (PlayerBuildConfig.Development ? EditorSettingsFlags.UnityLinkerStrippingSettingsDevelopment : 0) | (linkerConfig.AllowDebugging ? EditorSettingsFlags.UnityLinkerStrippingSettingsDebuggingOnMono : 0),
                EngineStrippingFlag = GetEngineStrippingFlags(),
                UseEditorOptions = true,
                Platform = Il2CppPlatformName,
                Architecture = LinkerArchitecture,
                Out = outputDirectory.ToString(),
                IncludeDirectory = inputDirectories.Select(p => p.MakeAbsolute().ToString()).ToArray(),
                PrintCommandLine = true,
            };
        }

        /// <summary>
        /// Returns the value of the first argument that starts with "&lt;option name&gt;=", or null
        /// if none does. For example, if the name is "--x", the argument --x="a b" gives a b.
        /// </summary>
        private string ParseArgumentsForOption<T>(string[] additionalArgs, string optionName)
        {
            // We are only interested in the arguments that are options so that the return value can be used with
            // any of the public generic interfaces of the linker code.
            // e.g. ParseArgumentsForOption<CompilationSettings>(additionalArgs, nameof(CompilationSettings.CompilerFlags));
            string searchString = OptionsFormatter.NameFor<T>(optionName) + "=";
            
            foreach (var argument in additionalArgs)
            {
                // Note: Remove any quotes to make sure that users can add the quotes at any point; e.g. "--gi-suppress="MissingFieldException"" should also work
                if (argument.StartsWith(searchString))
                {
                    // Trim removes double quotes only from the two ends, so quotes inside the
                    // value stay.
                    return argument.Substring(searchString.Length).Trim('\"');   
                }   
            }
            return null;
        }
        
        /// <summary>
        /// Needs an exact match. If NameFor gives null, the search string becomes "" and only an
        /// empty argument would match.
        /// </summary>
        private bool ParseArgumentsBoolForOption<T>(string[] additionalArgs, string optionName)
        {
            string searchString = OptionsFormatter.NameFor<T>(optionName) ?? "";

            foreach (var argument in additionalArgs)
            {
                if (argument == searchString)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Adds an action that runs the internal call registration writer under the editor's Mono.
        /// It takes the stripped engine module dlls as input and writes UnityICallRegistration.cpp
        /// into sourceOutputDir.
        /// </summary>
        NPath SetupGenerateInternalCallSummaryFile(NPath icallSummaryPath, NPath strippedDllFolder, NPath sourceOutputDir)
        {
            string mono = EditorConfig.EditorContentsPath + "/MonoBleedingEdge/bin/mono";

            NPath icallRegistrationWriterExe = $"{EditorConfig.EditorContentsPath}/Tools/InternalCallRegistrationWriter/InternalCallRegistrationWriter.exe";

            // Only dlls matching UnityEngine.*Module.dll directly in the stripped folder are
            // scanned.
            var enginedlls = FilesHelper.FilesIfNotEmptyOrDummy(strippedDllFolder, false, "UnityEngine.*Module.dll");

            NPath generatedInternalCallsPath = $"{sourceOutputDir}/UnityICallRegistration.cpp";
            Backend.Current.AddAction(
                actionName: "ICallRegistrationGenerator",
                targetFiles: new[] { generatedInternalCallsPath },
                inputs: enginedlls.Concat(new[] { icallRegistrationWriterExe }).ToArray(),
                executableStringDoesNotCountForActionIdentity: mono.InQuotes(), // the mono path is machine specific
                commandLineArguments: new[]
                {
                    icallRegistrationWriterExe.InQuotes(SlashMode.Forward),
                    $"-output={generatedInternalCallsPath.InQuotes(SlashMode.Forward)}",
                    $"-summary={icallSummaryPath.InQuotes(SlashMode.Forward)}",
                    "-assembly=\"" + enginedlls.Select(p=>p.ToString()).Aggregate((dllArg, next) => dllArg + ";" + next) + "\""
                });

            return generatedInternalCallsPath;
        }
        
        /// <summary>
        /// Each requested name is copied from the il2cpp directory into
        /// outputDir/IL2CPP/&lt;name&gt;. The name "build" is special: it copies the folder holding
        /// the il2cpp executable into IL2CPP/build/deploy.
        /// </summary>
        protected NPath[] SetupCopyIl2CppContentsForIDEProject(NPath outputDir, params string[] requestedPaths)
        {
            return requestedPaths
                .SelectMany(dir =>
                {
                    if (dir == "build")
                        return FilesHelper.SetupCopyOfExistingFilesInDirectory($"{outputDir}/IL2CPP/build/deploy", $"{EditorConfig.Il2CppPath.ToNPath().Parent}");

                    return FilesHelper.SetupCopyOfExistingFilesInDirectory($"{outputDir}/IL2CPP/{dir}", $"{EditorConfig.Il2CppDir}/{dir}");
                }).ToArray();
        }
    }
}
