/*
 * Generates the C++ source that registers statically linked native modules and classes in a player
 * build. Setup registers a build action whose Run reads the editor and linker JSON reports and the
 * module asset. Run collects module names and, when stripping is on, the native types that the
 * linked modules depend on. It then writes module registration ordered by dependency, followed by
 * class registration. A null type set stands for stripping off: the generated code then forwards
 * to other registration functions instead of listing classes.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Newtonsoft.Json;
using Bee.Core;
using NiceIO;
using UnityEditorInternal;

namespace PlayerBuildProgramLibrary
{
    public class ClassRegistrationGenerator
    {
        /// <summary>
        /// Orders module names so that a module sorts after any module listed among its
        /// dependencies. Example: if Physics lists Core, Compare("Physics", "Core") returns 1 and
        /// Core is emitted first. Modules with no dependency link either way compare equal.
        /// </summary>
        public class ModuleDependencyComparer : IComparer<string>
        {
            private ModuleAsset m_ModuleAsset;

            public ModuleDependencyComparer(ModuleAsset _moduleAsset)
            {
                m_ModuleAsset = _moduleAsset;
            }

            public int Compare(string moduleA, string moduleB)
            {
                IEnumerable<string> module_a_deps = m_ModuleAsset.GetModuleDependencies(moduleA);
                IEnumerable<string> module_b_deps = m_ModuleAsset.GetModuleDependencies(moduleB);

                // if a depends b, then a > b
                if (module_a_deps.Contains(moduleB))
                {
                    return 1;
                }

                // if b depends a, then b > a
                if (module_b_deps.Contains(moduleA))
                {
                    return -1;
                }

                return 0;
            }
        }

        /// <summary>
        /// The generated function exists in both modes, so callers can always invoke it; only its
        /// body differs.
        /// </summary>
        static void WriteFunctionInvokeRegisterStaticallyLinkedModuleClasses(TextWriter w, HashSet<EditorToLinkerData.NativeTypeData> nativeClasses)
        {
            w.WriteLine("void InvokeRegisterStaticallyLinkedModuleClasses()");
            w.WriteLine("{");
            // If stripping is enabled we do not forward to RegisterStaticallyLinkedModuleClasses.
            if (nativeClasses == null) // meaning "strip modules off"
            {
                w.WriteLine("\tvoid RegisterStaticallyLinkedModuleClasses();");
                w.WriteLine("\tRegisterStaticallyLinkedModuleClasses();");
            }
            else
            {
                w.WriteLine("\t// Do nothing (we're in stripping mode)");
            }
            w.WriteLine("}");
            w.WriteLine();
        }

        /// <summary>
        /// Emits an extern "C" function that declares and calls RegisterModule_&lt;name&gt; for
        /// each module, in the comparer's order so dependencies register first. OrderBy is stable,
        /// so modules the comparer treats as equal keep the set's enumeration order.
        /// </summary>
        static void WriteFunctionRegisterStaticallyLinkedModulesGranular(TextWriter w, HashSet<string> nativeModules, ModuleAsset moduleAsset)
        {
            w.WriteLine("extern \"C\" void RegisterStaticallyLinkedModulesGranular()");
            w.WriteLine("{");

            var nativeModulesSorted = nativeModules.OrderBy(x => x, new ModuleDependencyComparer(moduleAsset));
            foreach (string module in nativeModulesSorted)
            {
                w.WriteLine(string.Format("\tvoid RegisterModule_{0}();", module));
                w.WriteLine(string.Format("\tRegisterModule_{0}();", module));
                w.WriteLine();
            }

            w.WriteLine("}");
            w.WriteLine();
        }

        /// <summary>
        /// The forward declarations and RegisterUnityClass specializations are written before
        /// RegisterAllClasses because its generated body calls those specializations.
        /// </summary>
        static void WriteStaticallyLinkedModuleClassRegistration(TextWriter w, HashSet<EditorToLinkerData.NativeTypeData> nativeClasses, HashSet<string> classesToSkip)
        {
            w.WriteLine("template <typename T> void RegisterUnityClass(const char*);");
            w.WriteLine("template <typename T> void RegisterStrippedType(int, const char*, const char*);");
            w.WriteLine();

            WriteFunctionInvokeRegisterStaticallyLinkedModuleClasses(w, nativeClasses);

            if (nativeClasses != null)
            {
                foreach (EditorToLinkerData.NativeTypeData ntd in nativeClasses)
                {
                    // The doubled braces are literal braces in the format string, so a type T in
                    // namespace N yields "namespace N { class T; } ".
                    if (!string.IsNullOrEmpty(ntd.nativeNamespace))
                        w.Write("namespace {0} {{ class {1}; }} ", ntd.nativeNamespace, ntd.name);
                    else
                        w.Write("class {0}; ", ntd.name);


                    w.WriteLine("template <> void RegisterUnityClass<{0}>(const char*);", ntd.qualifiedName);
                }
                w.WriteLine();
            }

            w.WriteLine("void RegisterAllClasses()");
            w.WriteLine("{");
            
            // If stripping is disabled, we only forward registration to the Granular registration method
            if (nativeClasses == null) // meaning "strip modules off"
            {
                w.WriteLine(string.Format("\tvoid RegisterAllClassesGranular();"));
                w.WriteLine(string.Format("\tRegisterAllClassesGranular();"));
            }
            else
            {
                w.WriteLine("void RegisterBuiltinTypes();");
                w.WriteLine("RegisterBuiltinTypes();");

                //Granular Registration
                w.WriteLine("\t//Total: {0} non stripped classes", nativeClasses.Count);
                // The index only numbers the generated comment lines, e.g. "//0. Foo", and counts
                // skipped classes as well.
                int index = 0;
                foreach (EditorToLinkerData.NativeTypeData ntd in nativeClasses)
                {
                    w.WriteLine("\t//{0}. {1}", index, ntd.name);
                    // A type is not registered when it is listed in classesToSkip or has no base
                    // name. It still gets a comment line, so the listing matches the total written
                    // above.
                    if (classesToSkip.Contains(ntd.name) || string.IsNullOrEmpty(ntd.baseName))
                    {
                        w.WriteLine("\t//Skipping {0}", ntd.name);
                    }
                    else
                    {
                        w.WriteLine("\tRegisterUnityClass<{0}>(\"{1}\");", ntd.qualifiedName, ntd.module);
                    }
                    ++index;
                }
                w.WriteLine();
            }

            w.WriteLine("}");
        }

        /// <summary>
        /// Values handed from Setup to Run; the paths are stored as strings and turned back into
        /// NPath in Run.
        /// </summary>
        private struct Arguments
        {
            public string linkerOutput;
            public string editorOutput;
            public string moduleAssetsPath;
            public string outputClassRegistration;
            public bool enableStripping;
        }

        /// <summary>
        /// Runs when the backend executes the action that Setup registered. stripped_types stays
        /// null unless stripping is enabled, and that null later selects the forwarding code paths.
        /// </summary>
        static void Run(CSharpActionContext ctx, Arguments args)
        {
            var editorOutputPath = args.editorOutput.ToNPath();
            var linkerOutputPath = args.linkerOutput.ToNPath();
            var editorOutput = JsonConvert.DeserializeObject(editorOutputPath.ReadAllText(), typeof(EditorToLinkerData)) as EditorToLinkerData ;
            var linkerOutput = JsonConvert.DeserializeObject(linkerOutputPath.ReadAllText(), typeof(LinkerToEditorData)) as LinkerToEditorData;
            var moduleAsset = ModuleAsset.ReadFromFile(args.moduleAssetsPath);

            HashSet<EditorToLinkerData.NativeTypeData> stripped_types = args.enableStripping ? new HashSet<EditorToLinkerData.NativeTypeData>() : null;
            HashSet<string> native_modules = new HashSet<string>();

            // Every module in the linker report is registered. With stripping on, each dependency
            // name is matched by name against the editor's native types: the first match is kept
            // and names without a match are dropped.
            foreach (var module in linkerOutput.report.modules)
            {
                native_modules.Add(module.name);
                if (args.enableStripping)
                {
                    foreach (var dependency in module.dependencies)
                    {
                        // Retrieve NativeTypeData associated to this dependency
                        var native_type_data = editorOutput.allNativeTypes.FirstOrDefault(t => t.name == dependency.name);
                        if (native_type_data != null)
                            stripped_types.Add(native_type_data);
                    }
                }
            }

            // Both sections are always written: module registration first, then class registration.
            using (TextWriter outputWriter = new StreamWriter(args.outputClassRegistration))
            {
                WriteFunctionRegisterStaticallyLinkedModulesGranular(outputWriter, native_modules, moduleAsset);
                WriteStaticallyLinkedModuleClassRegistration(outputWriter, stripped_types, new HashSet<string>());
                outputWriter.Close();
            }
        }

        /// <summary>
        /// Registers the generator as a build action and returns the output path at once. The
        /// output is UnityClassRegistration.cpp under sourceOutputDir, and the inputs are both
        /// reports and the module asset file. Nothing is written until the action runs.
        /// </summary>
        public static NPath Setup(NPath linkerOutput, NPath editorOutput, NPath moduleAssetsPath, NPath sourceOutputDir, bool enableStripping)
        {
            var outputFile = (NPath)$"{sourceOutputDir}/UnityClassRegistration.cpp";

            Backend.Current.AddCSharpAction(
                "ClassRegistrationGenerator",
                new[]{outputFile},
                new[] {linkerOutput, editorOutput, moduleAssetsPath},
                Run, 
                new Arguments()
                {
                    linkerOutput = linkerOutput.ToString(),
                    editorOutput = editorOutput.ToString(),
                    moduleAssetsPath = moduleAssetsPath.ToString(),
                    outputClassRegistration = outputFile.ToString(),
                    enableStripping = enableStripping,
                }
            );
            return outputFile;
        }
    }
}
