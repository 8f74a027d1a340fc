/*
 * Runs the class registration generator over three small JSON fixtures: a stripping report, the
 * editor's native type list and the module dependency list. It then executes the build graph and
 * reads back the UnityClassRegistration.cpp it writes. The output is checked both with stripping,
 * where each class is declared and registered, and without, where registration is forwarded to
 * catch-all calls.
 */
using System.IO;
using System.Linq;
using Bee.Core;
using BeeBuildProgramCommon;
using Xunit;

namespace PlayerBuildProgramLibrary.Tests
{
    public class ClassRegistrationTests
    {
        /// <summary>
        /// The fixtures are written first, the generator's actions are declared inside a build
        /// program context rooted at the current folder, and only the RunGraph call after that
        /// context ends writes the file that is read back.
        /// </summary>
        static string Generate(bool stripping)
        {
            // The report keeps two types for Audio (AudioSource and Base) and one for Core
            // (Transform).
            TestProject.Write("report.json", "{\"report\": {\"modules\": [" +
                "{\"name\": \"Audio\", \"dependencies\": [{\"name\": \"AudioSource\"}, {\"name\": \"Base\"}]}," +
                "{\"name\": \"Core\", \"dependencies\": [{\"name\": \"Transform\"}]}]}}");
            // AudioSource lives in a native namespace and has a qualified name; Base has an empty
            // base name.
            TestProject.Write("editor.json", "{\"allNativeTypes\": [" +
                "{\"name\": \"AudioSource\", \"qualifiedName\": \"Audio::AudioSource\", \"nativeNamespace\": \"Audio\", \"module\": \"Audio\", \"baseName\": \"Behaviour\"}," +
                "{\"name\": \"Base\", \"qualifiedName\": \"Base\", \"module\": \"Audio\", \"baseName\": \"\"}," +
                "{\"name\": \"Transform\", \"qualifiedName\": \"Transform\", \"module\": \"Core\", \"baseName\": \"Component\"}]}");
            // Audio depends on Core, which is what the ordering check in the stripping test relies
            // on.
            TestProject.Write("modules.json", "{\"modules\": [{\"name\": \"Audio\", \"dependencies\": [\"Core\"]}, {\"name\": \"Core\", \"dependencies\": []}]}");
            using (new BuildProgramContext(new[] {"."}))
                ClassRegistrationGenerator.Setup("report.json", "editor.json", "modules.json", "out", stripping);
            Backend.Current.RunGraph();
            return File.ReadAllText("out/UnityClassRegistration.cpp");
        }

        [Fact]
        public void WithStrippingModulesAndClassesAreRegistered()
        {
            using var project = new TestProject();
            var cpp = Generate(true);

            // Core must be registered before Audio because Audio lists Core as a dependency.
            Assert.True(cpp.IndexOf("RegisterModule_Core();") < cpp.IndexOf("RegisterModule_Audio();"));
            // A namespaced type is forward-declared inside its namespace and its registration is
            // specialised on the qualified name.
            Assert.Contains("namespace Audio { class AudioSource; } template <> void RegisterUnityClass<Audio::AudioSource>(const char*);", cpp);
            Assert.Contains("class Transform; template <> void RegisterUnityClass<Transform>(const char*);", cpp);
            // All three types from the report count toward this total, even though Base is skipped
            // below.
            Assert.Contains("//Total: 3 non stripped classes", cpp);
            Assert.Contains("\tRegisterUnityClass<Audio::AudioSource>(\"Audio\");", cpp);
            Assert.Contains("\t//Skipping Base", cpp);
            Assert.Contains("// Do nothing (we're in stripping mode)", cpp);
        }

        [Fact]
        public void WithoutStrippingRegistrationIsForwarded()
        {
            using var project = new TestProject();
            var cpp = Generate(false);

            Assert.Contains("\tRegisterStaticallyLinkedModuleClasses();", cpp);
            Assert.Contains("\tRegisterAllClassesGranular();", cpp);
            Assert.Contains("RegisterModule_Core();", cpp);
            // The generic template declaration is removed before the check, so any
            // RegisterUnityClass left over would be a per-class registration, which this mode must
            // not emit.
            Assert.DoesNotContain("RegisterUnityClass<", cpp.Replace("template <typename T> void RegisterUnityClass<", ""));
            Assert.DoesNotContain("Total:", cpp);
        }
    }
}
