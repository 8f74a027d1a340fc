namespace PlayerBuildProgramLibrary.Data
{
    /// <summary>What the editor asks of a player build.</summary>
    public class PlayerBuildConfig
    {
        public string DestinationPath;
        public string StagingArea;
        public string DataFolder;
        public string CompanyName;
        public string ProductName;
        public string Architecture;
        public string[] ManagedAssemblies = new string[0];
        public StreamingAssetsFile[] StreamingAssetsFiles = new StreamingAssetsFile[0];
        public bool UseIl2Cpp;
        public bool GenerateIdeProject;
        public bool Development;
        public Services Services = new Services();
    }

    public class Services
    {
        public bool EnableUnityConnect;
        public bool EnablePerformanceReporting;
        public bool EnableAnalytics;
        public bool EnableCrashReporting;
    }

    /// <summary>A streaming assets file provided by a build callback rather than the project.</summary>
    public class StreamingAssetsFile
    {
        public string File;
        public string RelativePath;
    }
}
