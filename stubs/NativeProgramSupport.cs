// Stand-in for the build-graph host's native program support. The C++ compiler is a host tool and
// is not rebuilt: compiling writes placeholder object files and a placeholder binary that list
// what went into them, at the paths the artifact location policy gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Core;
using NiceIO;

namespace Bee.NativeProgramSupport
{
    public class NativeProgramFormat
    {
        public NativeProgramFormat(string extension) => Extension = extension;

        /// <summary>With its leading dot, as in ".so".</summary>
        public string Extension { get; }
    }

    public class ToolChain
    {
        public ToolChain(Architecture architecture, NativeProgramFormat staticLibraryFormat, NativeProgramFormat dynamicLibraryFormat)
        {
            Architecture = architecture;
            StaticLibraryFormat = staticLibraryFormat;
            DynamicLibraryFormat = dynamicLibraryFormat;
        }

        public Architecture Architecture { get; }
        public NativeProgramFormat StaticLibraryFormat { get; }
        public NativeProgramFormat DynamicLibraryFormat { get; }
    }

    public class ToolchainNotFoundException : Exception
    {
        public ToolchainNotFoundException(string message) : base(message) {}
    }

    public class NativeProgramConfiguration
    {
        public NativeProgramConfiguration(string identifier, ToolChain toolChain)
        {
            Identifier = identifier;
            ToolChain = toolChain;
        }

        public string Identifier { get; }
        public ToolChain ToolChain { get; }
    }

    /// <summary>A list whose items may hold a condition on the configuration.</summary>
    public class ConditionalList<T>
    {
        readonly List<(Func<NativeProgramConfiguration, bool> Condition, T Value)> m_Items = new List<(Func<NativeProgramConfiguration, bool>, T)>();

        public void Add(params T[] values) => Add(null, values);
        public void Add(Func<NativeProgramConfiguration, bool> condition, params T[] values) => m_Items.AddRange(values.Select(v => (condition, v)));

        public IEnumerable<T> ValuesWithoutCondition => m_Items.Where(i => i.Condition == null).Select(i => i.Value);
        public IEnumerable<T> For(NativeProgramConfiguration configuration) => m_Items.Where(i => i.Condition == null || i.Condition(configuration)).Select(i => i.Value);
    }

    public class NativeProgram
    {
        public NativeProgram(string name) => Name = name;

        public string Name { get; }
        public ConditionalList<NPath> Sources { get; } = new ConditionalList<NPath>();
        public ConditionalList<NPath> NonLumpableFiles { get; } = new ConditionalList<NPath>();
        public ConditionalList<StaticLibrary> Libraries { get; } = new ConditionalList<StaticLibrary>();
    }

    public class StaticLibrary
    {
        public StaticLibrary(NPath path) => Path = path;

        public NPath Path { get; }
    }

    public class BuiltNativeProgram
    {
        public BuiltNativeProgram(NPath path) => Path = path;

        public NPath Path { get; }
        public NPath[] Paths => new[] {Path};

        /// <summary>Copies the program into the folder and gives the deployed program.</summary>
        public BuiltNativeProgram DeployTo(NPath directory) => new BuiltNativeProgram(Backend.Current.SetupCopyFile(directory.Combine(Path.FileName), Path));
    }

    public class Executable : BuiltNativeProgram
    {
        public Executable(NPath path) : base(path) {}
    }

    public abstract class ArtifactLocationPolicy
    {
        /// <summary>Gives the policy that places a program's intermediates for a configuration.</summary>
        public static Func<NativeProgram, NativeProgramConfiguration, ArtifactLocationPolicy> Factory { get; set; }

        public abstract NPath Root { get; }
        public abstract NPath ForGeneratedLumpCppFilePath(NPath directoryContainingLumpedFiles, string extension, int bucketIdentifier);
        public NPath ForObjectFile(NPath sourceFile, string objectExtension) => ForObjectFileImpl(sourceFile, objectExtension);
        protected abstract NPath ForObjectFileImpl(NPath sourceFile, string objectExtension);
    }
}

namespace Bee.NativeProgramSupport.Extensions
{
    public static class NativeProgramExtensions
    {
        /// <summary>
        /// The plain compile step: one object file per source where the factory's policy says,
        /// then one link of the objects and the libraries whose condition holds into
        /// &lt;Root&gt;/&lt;name&gt;&lt;format's extension&gt;.
        /// </summary>
        public static BuiltNativeProgram SetupSpecificConfiguration(this NativeProgram program, NativeProgramConfiguration configuration, NativeProgramFormat format)
        {
            var policy = ArtifactLocationPolicy.Factory(program, configuration);
            var objects = program.Sources.For(configuration).Distinct().Select(source => (source, objectFile: policy.ForObjectFile(source, "o")))
                .Select(c => Backend.Current.Add("Compile", new[] {c.objectFile}, new[] {c.source},
                    () => File.WriteAllText(c.objectFile.ToString(), $"compiled {c.source} for {configuration.Identifier}\n"))).ToArray();
            var linkInputs = objects.Concat(program.Libraries.For(configuration).Select(l => l.Path)).ToArray();
            NPath output = $"{policy.Root}/{program.Name}{format.Extension}";
            Backend.Current.Add("Link", new[] {output}, linkInputs,
                () => File.WriteAllLines(output.ToString(), linkInputs.Select(p => "linked " + p)));
            return new BuiltNativeProgram(output);
        }
    }
}
