/*
 * Plain settings data: the two arrays start empty rather than null, so input that omits them still
 * enumerates, while the strings start null.
 */
namespace PlayerBuildProgramLibrary.Data
{
    public class Il2CppConfig
    {
        public string ConfigurationName;
        public string Profile;
        public string ExtraTypes;
        public string[] AdditionalArgs = new string[0];
        public string[] AdditionalCppFiles = new string[0];
        public bool GcWBarrierValidation;
        public bool GcIncremental;
        public bool AllowDebugging;
        public bool EnableDeepProfilingSupport;
        public bool EnableFullGenericSharing;
    }
}
