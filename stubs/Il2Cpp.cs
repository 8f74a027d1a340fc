// Stand-ins for the converter's and the linker's programming interfaces. The linker and the
// converter are host tools and are not rebuilt: linking copies the root assemblies unstripped and
// writes a report that lists no modules; conversion writes one placeholder .cpp per assembly and a
// metadata placeholder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Bee.Core;
using Bee.NativeProgramSupport;
using NiceIO;
using Newtonsoft.Json;
using Unity.IL2CPP.Api;
using Unity.Linker.Api;
using Unity.Options;
using UnityEditorInternal;

namespace Unity.IL2CPP
{
    public enum BuildConfiguration
    {
        Debug,
        Release
    }

    public enum GenericsOptions
    {
        NoSharing,
        SharedWhereValidAndComplete
    }

    public class EnvironmentData
    {
        public string DirectoryHoldingLinkerAndIL2CPP;
        public string Il2CppDistributionDirectory;
        public string BaselibDirectory;
        public string LinkerInvocationString;
        public string Il2CppInvocationString;
        public string Il2CppDepsDirectory;
    }
}

namespace Unity.IL2CPP.Api
{
    public class ConversionSettings
    {
        public bool EmitNullChecks;
        public bool EnableStacktrace;
        public bool EnableArrayBoundsCheck;
        public bool EnableDivideByZeroCheck;
        public bool EnableDeepProfiler;
        public GenericsOptions GenericsOption;
    }

    public class ConversionRequest
    {
        public string[] Assembly;
        public string[] ExtraTypesFile;
        public string DataFolder;
        public string Generatedcppdir;
        public ConversionSettings Settings;
        public string[] AdditionalCpp;
    }

    public class SettingsForConversionAndCompilation
    {
        public bool WriteBarrierValidation;
        public string Dotnetprofile;
        public bool EnableDebugger;
        public bool ProfilerReport;
        public string ProfilerOutputFile;
        public bool PrintCommandLine;
    }

    public class CompilationSettings
    {
        public bool TargetBitcode;
        public int IncrementalGCTimeSlice;
        public BuildConfiguration Configuration;
        public string OutputFileExtension;
        public string CompilerFlags;
        public string LinkerFlags;
    }

    public class CompilationRequest
    {
        public CompilationSettings Settings;
        public string Outputpath;
        public string Platform;
        public string Architecture;
        public string ToolChainPath;
        public string SysrootPath;
        public bool Libil2cppStatic;
        public string BaselibDirectory;
    }
}

namespace Unity.IL2CPP.Bee.IL2CPPExeCompileCppBuildProgram.Data
{
    public class IL2CPPExeBuildProgramData
    {
        public ConversionRequest ConversionRequest;
        public SettingsForConversionAndCompilation SettingsForConversionAndCompilation;
        public CompilationRequest CompilationRequest;
    }
}

namespace Unity.Linker.Api
{
    public enum DotnetRuntime
    {
        Il2CPP,
        MonoBleedingEdge
    }

    public enum RuleSet
    {
        Minimal,
        Conservative,
        Aggressive
    }

    [Flags]
    public enum EditorSettingsFlags
    {
        UnityLinkerStrippingSettingsDevelopment = 1,
        UnityLinkerStrippingSettingsDebuggingOnMono = 2
    }

    public enum EngineStrippingFlags
    {
        UnityLinkerStrippingSettingsUnityConnect,
        UnityLinkerStrippingSettingsPerformanceReporting,
        UnityLinkerStrippingSettingsUnityAnalytics,
        UnityLinkerStrippingSettingsCrashReporting
    }

    public class LinkRequest
    {
        public List<string> IncludeLinkXml;
        public string[] IncludeUnityRootAssembly;
        public List<string> SearchDirectory;
        public string EditorDataFile;
        public DotnetRuntime Dotnetruntime;
        public string Dotnetprofile;
        public RuleSet RuleSet;
        public string EngineModulesAssetFile;
        public bool EnableEngineModuleStripping;
        public EditorSettingsFlags EditorSettingsFlag;
        public List<EngineStrippingFlags> EngineStrippingFlag;
        public bool UseEditorOptions;
        public string Platform;
        public string Architecture;
        public string Out;
        public string[] IncludeDirectory;
        public bool PrintCommandLine;
    }
}

namespace Unity.Options
{
    public static class OptionsFormatter
    {
        /// <summary>"--" and the member's name in lower case with hyphens between words, or null when T has no such member.</summary>
        public static string NameFor<T>(string memberName) => NameFor(typeof(T), memberName);

        internal static string NameFor(Type type, string memberName) =>
            type.GetMember(memberName).Length == 0 ? null : "--" + Regex.Replace(memberName, "(?<=[a-z0-9])(?=[A-Z])", "-").ToLowerInvariant();
    }
}

namespace Unity.IL2CPP.Bee.BuildLogic
{
    public class FilesBundle
    {
        public FilesBundle(IEnumerable<NPath> files) => Files = files.ToArray();

        public IEnumerable<NPath> Files { get; }
    }

    public class CompilationRequestConfiguration : NativeProgramConfiguration
    {
        public CompilationRequestConfiguration(CompilationSettings settings, ToolChain toolChain, SettingsForConversionAndCompilation settingsForConversionAndCompilation, bool libil2cppStatic)
            : base($"{settings.Configuration}_{toolChain.Architecture.DisplayName}", toolChain) {}
    }

    /// <summary>The platform's part of the build; the platform build program hands one in.</summary>
    public abstract class PlatformBuildLogic
    {
        public abstract ToolChain UserAvailableToolchainFor(Architecture architecture, NPath toolChainPath, NPath sysrootPath);
        public virtual void ConfigureGeneratedCodeProgram(NativeProgram program) {}
        public virtual BuiltNativeProgram PostProcessBuiltNativeProgram(BuiltNativeProgram program, ConversionRequest request, CompilationRequestConfiguration configuration) => program;
    }

    public class BuildLogic
    {
        readonly EnvironmentData m_EnvironmentData;

        public BuildLogic(EnvironmentData environmentData, PlatformBuildLogic[] platformBuildLogics = null) => m_EnvironmentData = environmentData;

        public class ConversionResultNativeProgram
        {
            public NativeProgram GeneratedCode;
            public NPath Metadata;
        }

        /// <summary>One action: the root assemblies are copied unstripped into the output folder,
        /// and with editor data a linker report listing no modules is written there.</summary>
        public FilesBundle SetupLinkWithExplicitInputFiles(LinkRequest request, NPath[] inputFiles, string[] additionalArgs)
        {
            // In this stub, additionalArgs and every LinkRequest option other than the root
            // assemblies, Out and EditorDataFile have no effect on what is written, whereas the
            // real linker is run with them.
            NPath outputDirectory = request.Out;
            var outputs = request.IncludeUnityRootAssembly.Select(a => outputDirectory.Combine(((NPath)a).FileName)).ToArray();
            var report = request.EditorDataFile == null ? new NPath[0] : new[] {outputDirectory.Combine("UnityLinkerToEditorData.json")};
            Backend.Current.AddCSharpAction("UnityLinker", outputs.Concat(report).ToArray(), inputFiles, Link, request);
            return new FilesBundle(outputs);
        }

        static void Link(CSharpActionContext context, LinkRequest request)
        {
            for (var i = 0; i < request.IncludeUnityRootAssembly.Length; i++)
                File.Copy(request.IncludeUnityRootAssembly[i], context.Targets[i].ToString(), true);
            if (request.EditorDataFile != null)
                File.WriteAllText(context.Targets.Last().ToString(), JsonConvert.SerializeObject(new LinkerToEditorData
                    {report = new LinkerToEditorData.Report {modules = new LinkerToEditorData.Module[0]}}));
        }

        /// <summary>One action that writes &lt;generated cpp dir&gt;/&lt;assembly&gt;.cpp per input assembly
        /// and the metadata under the data folder; the generated code is a program of those sources.</summary>
        public ConversionResultNativeProgram SetupConversionAndReturnNativePrograms(ConversionRequest request, SettingsForConversionAndCompilation settings, string name, string[] additionalArgs)
        {
            // In this stub, the settings and additionalArgs do not change what is written, and
            // only name is used, for the program; the real converter's output depends on them.
            NPath cppDirectory = request.Generatedcppdir;
            var sources = request.Assembly.Select(a => cppDirectory.Combine(((NPath)a).FileNameWithoutExtension + ".cpp")).ToArray();
            var metadata = ((NPath)request.DataFolder).Combine("Metadata/global-metadata.dat");
            Backend.Current.AddCSharpAction("Il2Cpp", sources.Append(metadata).ToArray(), request.Assembly.ToNPaths().ToArray(), Convert, request);
            var result = new ConversionResultNativeProgram {GeneratedCode = new NativeProgram(name), Metadata = metadata};
            result.GeneratedCode.Sources.Add(sources);
            return result;
        }

        static void Convert(CSharpActionContext context, ConversionRequest request)
        {
            var converted = new List<string>();
            for (var i = 0; i < request.Assembly.Length; i++)
            {
                // A missing assembly is the dummy of a folder that was empty at setup: what it holds now is converted.
                var assemblies = File.Exists(request.Assembly[i]) ? new[] {request.Assembly[i]} : ((NPath)request.Assembly[i]).Parent.FilesIfExists("*.dll").Select(p => p.ToString()).ToArray();
                File.WriteAllLines(context.Targets[i].ToString(), assemblies.Select(a => "// converted from " + a));
                converted.AddRange(assemblies);
            }
            File.WriteAllLines(context.Targets.Last().ToString(), converted);
        }

        /// <summary>The converter's invocation and one --name=value for each set member of the request and settings.</summary>
        public IEnumerable<string> IL2CPPCompileCppCommandLineFor(CompilationRequest request, SettingsForConversionAndCompilation settings) =>
            new[] {m_EnvironmentData.Il2CppInvocationString}.Concat(OptionsFor(request)).Concat(OptionsFor(request.Settings)).Concat(OptionsFor(settings));

        static IEnumerable<string> OptionsFor(object options) =>
            from field in options.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
            let value = field.GetValue(options)
            where value != null && !value.Equals(false) && !value.Equals(0) && !(value is CompilationSettings)
            let name = OptionsFormatter.NameFor(options.GetType(), field.Name)
            select value.Equals(true) ? name : $"{name}={value}";

        /// <summary>Copies the metadata into Metadata beside the executable.</summary>
        public void DeployMetadataFor(Executable executable, ConversionResultNativeProgram conversionResult, CompilationRequestConfiguration configuration) =>
            Backend.Current.SetupCopyFile(executable.Path.Parent.Combine("Metadata/" + conversionResult.Metadata.FileName), conversionResult.Metadata);
    }
}
