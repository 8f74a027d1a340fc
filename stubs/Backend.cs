// Stand-in for the build-graph host's backend: records every action in call order, with its
// targets and inputs, and runs the recorded graph in that order when the host asks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Bee.Tools;
using NiceIO;

namespace Bee.Core
{
    public class CSharpActionContext
    {
        public CSharpActionContext(NPath[] inputs, NPath[] targets)
        {
            Inputs = inputs;
            Targets = targets;
        }

        public NPath[] Inputs { get; }
        public NPath[] Targets { get; }
    }

    /// <summary>One recorded action; Data is the C# action's data or the command line.</summary>
    public class GraphAction
    {
        public string Name;
        public NPath[] Targets;
        public NPath[] Inputs;
        public object Data;
        internal Action Execute;
    }

    public class Backend
    {
        public static Backend Current { get; private set; }

        readonly List<GraphAction> m_Actions = new List<GraphAction>();

        internal Backend() => Current = this;

        public IReadOnlyList<GraphAction> Actions => m_Actions;
        public Dictionary<string, NPath[]> Aliases { get; } = new Dictionary<string, NPath[]>();
        public IEnumerable<NPath> AllOutputFiles => m_Actions.SelectMany(a => a.Targets);
        public bool EmitDataForBeeWhy { get; set; }

        // Hints for the host's up-to-date checks; this stand-in runs every action each time, so none is kept.
        public void RegisterFileInfluencingGraph(NPath file) {}
        public void ConfigureCSharpActions(Shell.ExecuteArgs runner) {}
        public void AddExtensionToBeScannedByHashInsteadOfTimeStamp(params string[] extensions) {}
        public void AddAliasDependency(string alias, NPath[] files) => Aliases[alias] = Aliases.TryGetValue(alias, out var old) ? old.Concat(files).ToArray() : files;

        internal NPath Add(string name, NPath[] targets, NPath[] inputs, Action execute, object data = null)
        {
            m_Actions.Add(new GraphAction {Name = name, Targets = targets, Inputs = inputs, Execute = execute, Data = data});
            return targets.FirstOrDefault();
        }

        public NPath SetupCopyFile(NPath target, NPath source) =>
            Add("CopyFiles", new[] {target}, new[] {source}, () => File.Copy(source.ToString(), target.ToString(), true));

        public void AddCSharpAction<T>(string actionName, NPath[] targetFiles, NPath[] inputs, Action<CSharpActionContext, T> method, T data) =>
            Add(actionName, targetFiles, inputs, () => method(new CSharpActionContext(inputs, targetFiles), data), data);

        public void AddAction(string actionName, NPath[] targetFiles, NPath[] inputs, string executableStringDoesNotCountForActionIdentity, string[] commandLineArguments, bool useResponseFileOnWindows = false)
        {
            var commandLine = executableStringDoesNotCountForActionIdentity + " " + string.Join(" ", commandLineArguments);
            Add(actionName, targetFiles, inputs, () => Shell.Execute(commandLine), commandLine);
        }

        /// <summary>
        /// The host's part: runs every action in the order it was added, making its targets'
        /// folders first, and stops at the first action that fails.
        /// </summary>
        public void RunGraph()
        {
            // Actions run in the order they were added rather than by dependency, as the real
            // build host does. An action that reads another action's targets must therefore be
            // added after it.
            foreach (var action in m_Actions)
            {
                foreach (var target in action.Targets)
                    target.MakeAbsolute().Parent.EnsureDirectoryExists();
                try
                {
                    action.Execute();
                }
                catch (Exception e)
                {
                    throw new Exception($"Action {action.Name} ({string.Join(", ", action.Targets.Select(t => t.ToString()))}) failed: {e.Message}", e);
                }
            }
        }
    }

    public static class TextFile
    {
        public static NPath Setup(NPath path, string content) =>
            Backend.Current.Add("WriteText", new[] {path}, new NPath[0], () => File.WriteAllText(path.ToString(), content), content);
    }

    public static class FilesHelper
    {
        public static readonly string ChangeWorkingDirCommand = HostPlatform.Pick("cd", "cd", "cd /d");

        public static bool SkipMetaFiles(NPath path) => !path.HasExtension("meta");

        public static NPath SetupCopyFile(NPath target, NPath source) => Backend.Current.SetupCopyFile(target, source);

        public static NPath[] SetupCopyOfExistingFilesInDirectory(NPath targetDirectory, NPath sourceDirectory, Func<NPath, bool> filter = null) =>
            sourceDirectory.Files(true).Where(filter ?? (_ => true))
                .Select(file => SetupCopyFile(targetDirectory.Combine(file.RelativeTo(sourceDirectory).ToString()), file))
                .ToArray();

        /// <summary>One action that copies whatever the source folder holds when it runs.</summary>
        public static NPath SetupCopyOfGeneratedFilesInDirectory(NPath targetDirectory, NPath sourceDirectory) =>
            Backend.Current.Add("CopyGeneratedFiles", new[] {targetDirectory}, new[] {sourceDirectory}, () =>
            {
                foreach (var file in sourceDirectory.Files(true))
                {
                    var target = targetDirectory.Combine(file.RelativeTo(sourceDirectory).ToString());
                    target.Parent.EnsureDirectoryExists();
                    File.Copy(file.ToString(), target.ToString(), true);
                }
            });

        /// <summary>The matching files, or one dummy path in the folder when it has none yet.</summary>
        public static IEnumerable<NPath> FilesIfNotEmptyOrDummy(NPath directory, bool recurse, string pattern = "*", string dummyName = "dummy")
        {
            var files = directory.FilesIfExists(pattern, recurse).ToArray();
            return files.Length > 0 ? files : new[] {directory.Combine(dummyName)};
        }
    }

    public class Architecture
    {
        public static readonly Architecture x86 = new Architecture("x86");
        public static readonly Architecture x64 = new Architecture("x64");
        public static readonly Architecture Arm64 = new Architecture("arm64");

        protected Architecture(string displayName) => DisplayName = displayName;

        public string DisplayName { get; }
        public override string ToString() => DisplayName;
    }

    public class EmscriptenArchitecture : Architecture
    {
        public static readonly Architecture Wasm = new EmscriptenArchitecture("wasm");
        public static readonly Architecture AsmJs = new EmscriptenArchitecture("asmjs");

        EmscriptenArchitecture(string displayName) : base(displayName) {}
    }

    public static class HostPlatform
    {
        public static T Pick<T>(T mac, T linux, T windows) => OperatingSystem.IsWindows() ? windows : OperatingSystem.IsMacOS() ? mac : linux;
    }

    public static class Packages
    {
        static BeeBuildProgramCommon.Data.PackageInfo[] s_Packages = new BeeBuildProgramCommon.Data.PackageInfo[0];

        public static void Initialize(BeeBuildProgramCommon.Data.PackageInfo[] packages) => s_Packages = packages ?? s_Packages;

        /// <summary>Turns Packages/name/rest into the package's folder plus rest; other paths stay.</summary>
        public static NPath Resolve(string path)
        {
            var parts = path.Replace('\\', '/').Split('/', 3);
            var package = parts.Length > 1 && parts[0] == "Packages" ? s_Packages.FirstOrDefault(p => p.Name == parts[1]) : null;
            return package == null ? path : parts.Length > 2 ? $"{package.ResolvedPath}/{parts[2]}" : package.ResolvedPath;
        }
    }

    public static class Extensions
    {
        public static string SeparateWith(this IEnumerable<string> values, string separator) => string.Join(separator, values);

        public static bool Empty<T>(this IEnumerable<T> values) => !values.Any();
    }
}
