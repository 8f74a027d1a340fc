/*
 * Plain linker settings data: the three arrays start empty rather than null, so input that omits
 * them still enumerates, while every string starts null.
 */
namespace PlayerBuildProgramLibrary.Data
{
    /// <summary>Given only when managed code is stripped.</summary>
    public class LinkerConfig
    {
        public string[] AssembliesToProcess = new string[0];
        public string[] LinkXmlFiles = new string[0];
        public string[] AdditionalArgs = new string[0];
        public string EditorToLinkerData;
        public string ModulesAssetPath;
        public string Runtime;
        public string Profile;
        public string Ruleset;
        public bool PerformEngineStripping;
        public bool AllowDebugging;
    }
}
