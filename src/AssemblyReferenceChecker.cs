/*
 * Walks the given assemblies breadth-first with Mono.Cecil, following each assembly reference that
 * exists as <name>.dll in the search folder. For each assembly it records every referenced type's
 * full name and, when asked, every referenced method as Type::Method together with the names of
 * the assemblies referencing it. The two Has queries answer from these collections, so
 * CollectReferences must run first. Every assembly read is kept open until Dispose, which disposes
 * them all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;

namespace PlayerBuildProgramLibrary
{
    /// <summary>
    /// Collects the type and method references of the given assemblies and of the assemblies they
    /// reference that lie in the search folder, leaving system assemblies out when asked.
    /// </summary>
    public class AssemblyReferenceChecker : IDisposable
    {
        readonly List<AssemblyDefinition> m_Assemblies = new List<AssemblyDefinition>();
        readonly HashSet<string> m_TypeReferences = new HashSet<string>();
        // "Ns.Type::Method" -> the assemblies that reference it
        readonly Dictionary<string, HashSet<string>> m_MethodReferences = new Dictionary<string, HashSet<string>>();

        public void CollectReferences(IEnumerable<string> assemblyPaths, string searchDirectory, bool collectMethods, bool ignoreSystemDlls)
        {
            var pending = new Queue<string>(assemblyPaths);
            var seen = new HashSet<string>();
            while (pending.Count > 0)
            {
                var assembly = AssemblyDefinition.ReadAssembly(pending.Dequeue());
                m_Assemblies.Add(assembly);
                // The assembly is added to m_Assemblies even when skipped here. A system assembly
                // is marked seen but is neither scanned nor followed, so assemblies that only it
                // references are never reached.
                if (!seen.Add(assembly.Name.Name) || (ignoreSystemDlls && IsSystemAssembly(assembly.Name.Name)))
                    continue;

                foreach (var module in assembly.Modules)
                {
                    foreach (var type in module.GetTypeReferences())
                        m_TypeReferences.Add(type.FullName);

                    if (collectMethods)
                    {
                        foreach (var method in module.GetMemberReferences().OfType<MethodReference>())
                        {
                            // GetElementType drops generic arguments, so calls on List<int> and
                            // List<string> both key as System.Collections.Generic.List`1::Add.
                            var name = $"{method.DeclaringType.GetElementType().FullName}::{method.Name}";
                            if (!m_MethodReferences.TryGetValue(name, out var referencingAssemblies))
                                m_MethodReferences[name] = referencingAssemblies = new HashSet<string>();
                            referencingAssemblies.Add(assembly.Name.Name);
                        }
                    }

                    foreach (var reference in module.AssemblyReferences)
                    {
                        // Only references found as <searchDirectory>/<name>.dll are followed; any
                        // other reference is ignored.
                        var path = Path.Combine(searchDirectory, reference.Name + ".dll");
                        // The seen check only covers names already scanned. A name queued twice
                        // before its first scan is read twice, and the second copy is dropped at
                        // the seen test.
                        if (!seen.Contains(reference.Name) && File.Exists(path))
                            pending.Enqueue(path);
                    }
                }
            }
        }

        public bool HasReferenceToType(string typeName) => m_TypeReferences.Contains(typeName);

        /// <summary>
        /// With ignoreSystemDlls, a method counts only if some non-system assembly references it.
        /// For example, a method referenced only from System.Net gives false.
        /// </summary>
        public bool HasReferenceToMethod(string methodName, bool ignoreSystemDlls) =>
            m_MethodReferences.TryGetValue(methodName, out var referencingAssemblies) && referencingAssemblies.Any(a => !ignoreSystemDlls || !IsSystemAssembly(a));

        /// <summary>
        /// System.Xml matches by the prefix, while SystemTools and Microsoft.CSharp do not.
        /// </summary>
        static bool IsSystemAssembly(string name) => name == "mscorlib" || name == "netstandard" || name == "System" || name.StartsWith("System.");

        public void Dispose()
        {
            foreach (var assembly in m_Assemblies)
                assembly.Dispose();
        }
    }
}
