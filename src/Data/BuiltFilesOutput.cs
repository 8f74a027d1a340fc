namespace PlayerBuildProgramLibrary.Data
{
    /// <summary>The built files handed back to the editor.</summary>
    public class BuiltFilesOutput
    {
        public string[] Files;
    }
}
