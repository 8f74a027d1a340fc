/*
 * Scans compiled assemblies for references to configured features. Setup is an iterator: it
 * creates one build action per assembly and yields each assembly with its features-checked file
 * path. Because it is lazy, its warnings and actions happen only as its result is enumerated. Run
 * later loads one assembly's references and writes the found feature names to the file. It fails
 * the build when a found feature carries an error message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;
using Bee.Core;

namespace PlayerBuildProgramLibrary
{
    
    public static class FeatureExtractor
    {
        public static readonly string k_FeaturesCheckedExtension = "-FeaturesChecked.txt";
        
        public struct Data
        {
            public bool ignoreSystemDlls;
            public Feature[] featuresToCheck;
        }

        static void Run(CSharpActionContext ctx, Data data)
        {
            // Each action has one target and one input assembly; that assembly's directory is
            // passed alongside it to CollectReferences.
            var featuresCheckedFile = ctx.Targets[0];
            var commonDir = ctx.Inputs[0].Parent;
            
            using (var assemblyChecker = new AssemblyReferenceChecker())
            {
                assemblyChecker.CollectReferences(new [] {ctx.Inputs[0].ToString()}, commonDir.ToString(), true, data.ignoreSystemDlls);

                var foundFeatures = new List<string>();
                foreach (var feature in data.featuresToCheck)
                {
                    bool isFound;
                    // A name containing "::", such as "Type::Method", is checked as a method
                    // reference; any other name is checked as a type reference.
                    if (feature.referenceName.Contains("::"))
                        isFound = assemblyChecker.HasReferenceToMethod(feature.referenceName, data.ignoreSystemDlls);
                    else
                        isFound = assemblyChecker.HasReferenceToType(feature.referenceName);

                    if (isFound)
                    {
                        foundFeatures.Add(feature.referenceName);
                        // A found feature with an error message is printed and then thrown, which
                        // stops the action before the features-checked file is written.
                        if (!string.IsNullOrEmpty(feature.errorMessage))
                        {
                            Console.WriteLine(feature.errorMessage);
                            throw new Exception(feature.errorMessage);
                        }
                    }
                }

                featuresCheckedFile.WriteAllLines(foundFeatures.ToArray());
            }
        }
        
        static NPath GetFeatureCheckedFilePath(NPath parent, NPath assemblyPath)
        {
            // Example: assembly Foo.dll with parent Out gives Out/Foo-FeaturesChecked.txt.
            return parent.Combine(assemblyPath.FileNameWithoutExtension + k_FeaturesCheckedExtension);
        }

        public static IEnumerable<KeyValuePair<NPath, NPath>> Setup(FeatureChecks featureChecks, IEnumerable<NPath> assemblies, NPath parent)
        {
            // A null Features list counts as nothing to check. Then no actions are created and
            // nothing is yielded, though warnings are still printed.
            var hasFeaturesToCheck = featureChecks.Features?.Any() ?? false;
            foreach (var assembly in assemblies)
            {
                if (featureChecks.IsWarningAssembly(assembly))
                {
                    Console.WriteLine($"warning: {assembly.ToString()} assembly is referenced by user code, but is not supported on current platform. Various failures might follow.");
                }

                if (hasFeaturesToCheck)
                {
                    var featuresCheckedFile = GetFeatureCheckedFilePath(parent, assembly);

                    Backend.Current.AddCSharpAction(
                        "ExtractUsedFeatures",
                        new[]
                        {
                            featuresCheckedFile
                        },
                        new[] {assembly},
                        Run,
                        new Data
                        {
                            ignoreSystemDlls = featureChecks.IgnoreSystemAssemblies,
                            featuresToCheck = featureChecks.Features.ToArray()
                        });
                    yield return new KeyValuePair<NPath, NPath>(assembly, featuresCheckedFile);
                }
            }
        }
    }
}
