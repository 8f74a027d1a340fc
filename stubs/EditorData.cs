// Stand-ins for the editor's data files that the class registration reads: JSON shapes holding
// the members that are read.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace UnityEditorInternal
{
    /// <summary>What the editor hands the linker: every native type.</summary>
    public class EditorToLinkerData
    {
        public NativeTypeData[] allNativeTypes;

        public class NativeTypeData
        {
            public string name;
            public string qualifiedName;
            public string nativeNamespace;
            public string module;
            public string baseName;
        }
    }

    /// <summary>The linker's report: each module kept and the native types it needs.</summary>
    public class LinkerToEditorData
    {
        public Report report;

        public class Report
        {
            public Module[] modules;
        }

        public class Module
        {
            public string name;
            public Dependency[] dependencies;
        }

        public class Dependency
        {
            public string name;
        }
    }

    /// <summary>The modules file: each module's name and the modules it depends on.</summary>
    public class ModuleAsset
    {
        public Module[] modules;

        public class Module
        {
            public string name;
            public string[] dependencies;
        }

        public static ModuleAsset ReadFromFile(string path) => JsonConvert.DeserializeObject<ModuleAsset>(File.ReadAllText(path));

        public IEnumerable<string> GetModuleDependencies(string moduleName) =>
            modules.FirstOrDefault(m => m.name == moduleName)?.dependencies ?? new string[0];
    }
}
