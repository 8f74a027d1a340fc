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

        /// <summary>
        /// How many characters of the source file name and of its hash an output name keeps.
        /// </summary>
        public int NumberOfCharactersToUseForFilename { get; set; } = 10;
        public int NumberOfCharactersToUseForHash { get; set; } = 4;

        public ShortPathArtifactLocationPolicy(NPath root)
        {
            Root = root;
        }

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

        private string ShortenedNameWithoutExtensionFor(NPath path)
        {
            // concession: we include a tiny bit of the original filename, even though we don't need to, for backwards compatibility
            var hash = new KnuthHash();
            hash.Add(path);
            // With no file name characters the name is the hash alone.
            if (NumberOfCharactersToUseForFilename == 0)
                return hash.GetStringValue(NumberOfCharactersToUseForHash);
            // Keeps at most the last NumberOfCharactersToUseForFilename characters of the file
            // name; Math.Max avoids a negative Substring start for shorter names, e.g. "foo" stays "foo".
            return hash.GetStringValue(NumberOfCharactersToUseForHash) +"_"+ path.FileNameWithoutExtension.Substring(Math.Max(0, path.FileNameWithoutExtension.Length - NumberOfCharactersToUseForFilename));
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
