/*
 * Tests feature checks. For each managed assembly, the build writes a -FeaturesChecked.txt file
 * listing which configured features that assembly uses. A feature that carries a message stops the
 * build when it is found. FeatureValidator reads those files back to answer whether a feature is
 * used and in which files. Further tests cover the warning printed for an unsupported assembly
 * name and the error when features are configured but no assembly is checked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NiceIO;
using Xunit;

namespace PlayerBuildProgramLibrary.Tests
{
    public class FeatureTests
    {
        /// <summary>
        /// Lets each test choose the features to check through List, which Features hands out
        /// unchanged.
        /// </summary>
        class Checks : FeatureChecks
        {
            public Feature[] List;
            public override IEnumerable<Feature> Features => List;
        }

        /// <summary>
        /// Features are named either by a type's full name or by type and member joined with two
        /// colons.
        /// </summary>
        static readonly Feature Json = new Feature("Newtonsoft.Json.JsonConvert");
        static readonly Feature WriteLine = new Feature("System.Console::WriteLine");
        static readonly Feature Socket = new Feature("System.Net.Sockets.Socket");
        /// <summary>
        /// Folder where the build writes one checked-features file per assembly, named after the
        /// test build program.
        /// </summary>
        const string Features = "Library/Bee/artifacts/TestPlayerBuildProgram/Features";

        [Fact]
        public void FeatureChecksFindTheFeaturesThatTheAssembliesUse()
        {
            using var project = new TestProject();
            // The library itself and Mono.Cecil are the inputs; the library is expected to use
            // JsonConvert and Console.WriteLine, but not Socket.
            project.Config.ManagedAssemblies = new[] {project.Assembly("PlayerBuildProgramLibrary"), project.Assembly("Mono.Cecil")};

            project.Build(p => p.Checks = new Checks {List = new[] {Json, WriteLine, Socket}});

            // Only the used features are listed, one per line, in the order of the configured
            // list, so Socket is absent.
            Assert.Equal(new[] {Json.referenceName, WriteLine.referenceName}, File.ReadAllLines($"{Features}/PlayerBuildProgramLibrary-FeaturesChecked.txt"));
            Assert.DoesNotContain(Json.referenceName, File.ReadAllLines($"{Features}/Mono.Cecil-FeaturesChecked.txt"));
        }

        [Fact]
        public void ForbiddenFeatureStopsTheBuild()
        {
            using var project = new TestProject();
            project.Config.ManagedAssemblies = new[] {project.Assembly("PlayerBuildProgramLibrary")};
            // The second constructor argument gives the feature a message; when the feature is
            // used, the build fails with an Exception whose inner exception carries that message.
            var e = Assert.Throws<Exception>(() => project.Build(p => p.Checks = new Checks {List = new[] {new Feature(Json.referenceName, "Json is forbidden")}}));
            Assert.Equal("Json is forbidden", e.InnerException.Message);
        }

        [Fact]
        public void WarningAssemblyPrintsItsWarning()
        {
            using var project = new TestProject();
            // The second argument gives the copied assembly the System.Windows.Forms name, which
            // the build is expected to warn about rather than reject.
            project.Config.ManagedAssemblies = new[] {project.Assembly("Mono.Cecil", "System.Windows.Forms")};
            var printed = TestProject.ConsoleOutputOf(() => project.Build());
            Assert.Contains("warning: Managed/System.Windows.Forms.dll assembly is referenced by user code, but is not supported on current platform.", printed);
        }

        [Fact]
        public void FeaturesToCheckWithNoAssemblyStopTheBuild()
        {
            using var project = new TestProject();
            // With a feature to check but no managed assemblies, no check file exists, and this
            // message arrives on the thrown exception itself rather than as an inner exception.
            var e = Assert.Throws<Exception>(() => project.Build(p => p.Checks = new Checks {List = new[] {Json}}));
            Assert.Equal("Expected to have at least one feature check file but had zero.", e.Message);
        }

        [Fact]
        public void ValidatorAnswersWhichFeaturesAreUsedAndWhere()
        {
            using var project = new TestProject();
            // Each file stands for one assembly; here a uses only JsonConvert, while b uses
            // JsonConvert and WriteLine.
            TestProject.Write("a-FeaturesChecked.txt", Json.referenceName);
            TestProject.Write("b-FeaturesChecked.txt", Json.referenceName + "\n" + WriteLine.referenceName);
            // missing.txt is never written, and the constructor is expected to accept it without
            // throwing.
            var validator = new FeatureValidator(new[] {Json, WriteLine, Socket}, new NPath[] {"a-FeaturesChecked.txt", "b-FeaturesChecked.txt", "missing.txt"});

            // The out value lists every file that names the feature, so JsonConvert is found in
            // both a and b.
            Assert.True(validator.IsUsed(Json.referenceName, out var assemblies));
            Assert.Equal(new[] {"a-FeaturesChecked.txt", "b-FeaturesChecked.txt"}, assemblies.OrderBy(a => a));
            Assert.True(validator.IsUsed(WriteLine.referenceName));
            // A known but unused feature gives false and a null list, not an empty one.
            Assert.False(validator.IsUsed(Socket.referenceName, out assemblies));
            Assert.Null(assemblies);
            // A name outside the known features throws from both overloads instead of answering
            // false.
            Assert.Throws<Exception>(() => validator.IsUsed("Unknown.Type"));
            Assert.Throws<Exception>(() => validator.IsUsed("Unknown.Type", out _));
        }

        [Fact]
        public void ValidatorRejectsUnknownFeatureInAFile()
        {
            using var project = new TestProject();
            TestProject.Write("a-FeaturesChecked.txt", "Unknown.Type");
            // A file naming a feature outside the known list makes construction itself fail.
            var e = Assert.Throws<Exception>(() => new FeatureValidator(new[] {Json}, new NPath[] {"a-FeaturesChecked.txt"}));
            Assert.StartsWith("Found unknown feature Unknown.Type", e.Message);
        }
    }
}
