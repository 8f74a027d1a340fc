/*
 * Derives from the short-path artifact location policy and sets its filename character count to
 * zero and its hash character count to twelve, identically in both constructors.
 */
using Bee.NativeProgramSupport;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    public class PlayerBuildArtifactLocationPolicy : ShortPathArtifactLocationPolicy
    {
        public PlayerBuildArtifactLocationPolicy(NPath root) : base(root)
        {
            // The base constructor runs first, so these assignments override whatever values it
            // set.
            NumberOfCharactersToUseForFilename = 0;
            NumberOfCharactersToUseForHash = 12;
        }

        public PlayerBuildArtifactLocationPolicy(NPath artifactsPath, NativeProgram program, NativeProgramConfiguration configuration) : base(artifactsPath, program, configuration)
        {
            NumberOfCharactersToUseForFilename = 0;
            NumberOfCharactersToUseForHash = 12;
        }
    }
}
