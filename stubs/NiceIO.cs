// Stand-in for the build-graph host's path library: paths with forward slashes, relative until
// made absolute against the current folder, equal by their text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NiceIO
{
    public enum SlashMode
    {
        Native,
        Forward
    }

    public class NPath : IEquatable<NPath>
    {
        readonly string m_Path;

        public NPath(string path)
        {
            var absolute = path.StartsWith("/");
            var parts = new List<string>();
            foreach (var part in path.Replace('\\', '/').Split('/'))
            {
                if (part == "" || part == ".")
                    continue;
                if (part == ".." && parts.Count > 0 && parts[^1] != "..")
                    parts.RemoveAt(parts.Count - 1);
                else if (part != ".." || !absolute)
                    parts.Add(part);
            }
            var joined = string.Join("/", parts);
            m_Path = absolute ? "/" + joined : (joined == "" ? "." : joined);
        }

        public static implicit operator NPath(string path) => path == null ? null : new NPath(path);

        public override string ToString() => m_Path;
        public bool Equals(NPath other) => other is not null && other.m_Path == m_Path;
        public override bool Equals(object obj) => Equals(obj as NPath);
        public override int GetHashCode() => m_Path.GetHashCode();

        public bool IsRelative => !m_Path.StartsWith("/");
        public NPath MakeAbsolute() => IsRelative ? new NPath(Directory.GetCurrentDirectory() + "/" + m_Path) : this;

        public NPath Parent
        {
            get
            {
                var slash = m_Path.LastIndexOf('/');
                return slash < 0 ? "." : slash == 0 ? "/" : m_Path.Substring(0, slash);
            }
        }

        public string FileName => m_Path.Substring(m_Path.LastIndexOf('/') + 1);
        public string FileNameWithoutExtension => Path.GetFileNameWithoutExtension(FileName);
        public string Extension => Path.GetExtension(FileName).TrimStart('.');
        public bool HasExtension(params string[] extensions) => extensions.Any(e => string.Equals(e.TrimStart('.'), Extension, StringComparison.OrdinalIgnoreCase));
        public NPath ChangeExtension(string extension) => Parent.Combine(FileNameWithoutExtension + "." + extension.TrimStart('.'));
        public NPath Combine(string path) => new NPath(m_Path + "/" + path);

        public NPath RelativeTo(NPath basePath)
        {
            var self = MakeAbsolute().m_Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var other = basePath.MakeAbsolute().m_Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var common = 0;
            while (common < self.Length && common < other.Length && self[common] == other[common])
                common++;
            return string.Join("/", Enumerable.Repeat("..", other.Length - common).Concat(self.Skip(common)));
        }

        public bool IsChildOf(NPath potentialBase)
        {
            var basePath = potentialBase.MakeAbsolute().m_Path;
            return MakeAbsolute().m_Path.StartsWith(basePath == "/" ? "/" : basePath + "/");
        }

        public bool IsSameAsOrChildOf(NPath potentialBase) => MakeAbsolute().Equals(potentialBase.MakeAbsolute()) || IsChildOf(potentialBase);

        public bool FileExists() => File.Exists(m_Path);
        public bool DirectoryExists() => Directory.Exists(m_Path);

        public IEnumerable<NPath> Files(string filter, bool recurse = false) =>
            Directory.GetFiles(m_Path, filter, recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Combine(Path.GetRelativePath(m_Path, f)));

        public IEnumerable<NPath> Files(bool recurse = false) => Files("*", recurse);
        public IEnumerable<NPath> Files(string[] extensions, bool recurse = false) => Files(recurse).Where(f => f.HasExtension(extensions));
        public IEnumerable<NPath> FilesIfExists(string filter = "*", bool recurse = false) => DirectoryExists() ? Files(filter, recurse) : Array.Empty<NPath>();

        public IEnumerable<NPath> DirectoriesIfExists() => DirectoryExists()
            ? Directory.GetDirectories(m_Path).OrderBy(d => d, StringComparer.Ordinal).Select(d => Combine(Path.GetFileName(d)))
            : Array.Empty<NPath>();

        public string ReadAllText() => File.ReadAllText(m_Path);
        public string[] ReadAllLines() => File.ReadAllLines(m_Path);

        public NPath WriteAllLines(string[] lines)
        {
            Parent.EnsureDirectoryExists();
            File.WriteAllLines(m_Path, lines);
            return this;
        }

        public NPath EnsureDirectoryExists()
        {
            Directory.CreateDirectory(m_Path);
            return this;
        }

        /// <summary>
        /// The slash mode argument is ignored in this stub, which always quotes the forward-slash
        /// text; NiceIO itself writes the path with the slashes the mode asks for, which are
        /// backslashes for Native on Windows.
        /// </summary>
        public string InQuotes(SlashMode slashMode = SlashMode.Forward) => "\"" + m_Path + "\"";
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => path;
        public static IEnumerable<NPath> ToNPaths(this IEnumerable<string> paths) => paths.Select(p => (NPath)p);
        public static string InQuotes(this string text) => "\"" + text + "\"";
    }
}
