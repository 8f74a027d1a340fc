// Stand-in for the build-graph host's program context: makes the one current backend, reads the
// editor's input data from JSON files in the folder named by args[0] and writes output data there.
using System;
using System.IO;
using Bee.Core;
using Newtonsoft.Json;

namespace BeeBuildProgramCommon
{
    public class BuildProgramContext : IDisposable
    {
        public BuildProgramContext(string[] args)
        {
            Backend = new Backend();
            InputData = OutputData = new DataFolder(args[0]);
        }

        public Backend Backend { get; }
        public DataFolder InputData { get; }
        public DataFolder OutputData { get; }

        public void Dispose() {}
    }

    /// <summary>Each object is the file &lt;folder&gt;/&lt;class name&gt;.json.</summary>
    public class DataFolder
    {
        readonly string m_Folder;

        public DataFolder(string folder) => m_Folder = folder;

        string PathFor(Type type) => Path.Combine(m_Folder, type.Name + ".json");

        public T Get<T>() => TryGet(out T data) ? data : throw new FileNotFoundException($"Input data {PathFor(typeof(T))} is missing.");

        public bool TryGet<T>(out T data)
        {
            var path = PathFor(typeof(T));
            var exists = File.Exists(path);
            data = exists ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
            return exists;
        }

        public void Add(object data) => File.WriteAllText(PathFor(data.GetType()), JsonConvert.SerializeObject(data, Formatting.Indented));
    }
}

namespace BeeBuildProgramCommon.Data
{
    /// <summary>The editor's settings for a build program.</summary>
    public class ConfigurationData
    {
        public string EditorContentsPath;
        public string NetCoreRunPath;
        public string Il2CppDir;
        public string Il2CppPath;
        public string UnityLinkerPath;
        public bool EmitDataForBeeWhy;
        public PackageInfo[] Packages = new PackageInfo[0];
    }

    public class PackageInfo
    {
        public string Name;
        public string ResolvedPath;
    }
}
