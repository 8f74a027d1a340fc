using NiceIO;
using Bee.NativeProgramSupport;
using Bee.Tools;
using System;

namespace PlayerBuildProgramLibrary
{

    /// <summary>
    /// Keeps artifact paths short by replacing the program and configuration directory pair with a
    /// hash.
    /// </summary>
    public class ShortPathArtifactLocationPolicy : ArtifactLocationPolicy
    {
        public override NPath Root { get; }

        public ShortPathArtifactLocationPolicy(NPath artifactsPath, NativeProgram program, NativeProgramConfiguration configuration, bool hashProgramAndConfig = true)
        {
            if (hashProgramAndConfig)
            {
                var hash = new KnuthHash();
                hash.Add(program.Name);
                hash.Add(configuration.Identifier);
                // Root becomes the artifacts path plus a 5-character hash of program name and
                // configuration identifier, so paths are short but distinct per program and
                // configuration.
                Root = $"{artifactsPath}/{hash.GetStringValue(5)}";
            }
            else
                Root = $"{artifactsPath}/{program.Name}/{configuration.Identifier}";
        }

        private static string ShortenedNameWithoutExtensionFor(NPath path)
        {
            // concession: we include a tiny bit of the original filename, even though we don't need to, for backwards compatibility
            var hash = new KnuthHash();
            hash.Add(path);
            // Keeps at most the last 10 characters of the file name; Math.Max avoids a negative
            // Substring start for names shorter than 10, e.g. "foo" stays "foo".
            return hash.GetStringValue(4) +"_"+ path.FileNameWithoutExtension.Substring(Math.Max(0, path.FileNameWithoutExtension.Length - 10));
        }

        /// <summary>
        /// The bucket identifier is appended straight after the shortened name, so buckets of one
        /// directory differ only by that suffix.
        /// </summary>
        public override NPath ForGeneratedLumpCppFilePath(NPath directoryContainingLumpedFiles, string extension, int bucketIdentifier)
            => Root.Combine($"{ShortenedNameWithoutExtensionFor(directoryContainingLumpedFiles)}{bucketIdentifier}.lump.cpp");

        protected override NPath ForObjectFileImpl(NPath sourceFile, string objectExtension)
            => Root.Combine(ShortenedNameWithoutExtensionFor(sourceFile) + "." + objectExtension);
    }
}
