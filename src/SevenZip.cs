/*
 * Adds 7-Zip archiving actions to the build graph. Each action changes into a working directory
 * and runs the 7z tool from the editor's Tools folder. The target is passed as an absolute path
 * and the inputs relative to that directory. The tool itself is listed as an action input next to
 * the files.
 */
using System.Collections.Generic;
using System.Linq;
using Bee.Core;
using Bee.Tools;
using NiceIO;

namespace PlayerBuildProgramLibrary
{
    public class SevenZip
    {
        private static NPath GetSevenZExe(PlayerBuildProgramBase player) => $"{player.EditorConfig.EditorContentsPath}/Tools/{HostPlatform.Pick("7za", "7za", "7z.exe")}";

        public enum CompressionFormat
        {
            /// <summary>
            /// Enum names are passed to 7z verbatim, so gzip becomes "-tgzip".
            /// </summary>
            gzip,
            zip
        }

        /// <summary>
        /// Archives a single file from within its own directory, so its relative path is just its
        /// file name.
        /// </summary>
        public static NPath Setup(PlayerBuildProgramBase player, CompressionFormat format, NPath targetFile, NPath inputFile)
        {
            return Setup(player, inputFile.Parent, format, targetFile, new[] {inputFile});
        }
        
        public static NPath Setup(PlayerBuildProgramBase player, NPath workingDirectory, CompressionFormat format, NPath targetFile, IEnumerable<NPath> inputFiles)
        {
            // NOTE: 7z will append the extension, regardless of what we specify - so make sure to pass the target file without the extension specified
            var sevenZ = GetSevenZExe(player);
            // The "a" command adds files to the archive, creating the archive if it does not
            // exist.
            var arguments = new List<string> {"a", $"-t{format}", targetFile.MakeAbsolute().InQuotes(SlashMode.Native)};
            arguments.AddRange(inputFiles.Select(p => p.RelativeTo(workingDirectory).InQuotes(SlashMode.Native)));
            Backend.Current.AddAction(
                "7z",
                new[] {targetFile},
                inputFiles.Concat(new[] {sevenZ}).ToArray(),
                $"{FilesHelper.ChangeWorkingDirCommand} {workingDirectory.MakeAbsolute().InQuotes(SlashMode.Native)} && {sevenZ.InQuotes(SlashMode.Native)}",
                arguments.ToArray(),
                useResponseFileOnWindows: true);
            return targetFile;
        }

        /// <summary>
        /// Builds one archive with two chained 7z runs. Compressed inputs are added first; then the
        /// same target gets the uncompressed inputs at -mx0, which stores them without compression.
        /// Both input lists go through response files under Artifacts/7z/&lt;4-character hash of
        /// the target path&gt;, so each target gets its own directory.
        /// </summary>
        public static NPath SetupWithUncompressedInputs(PlayerBuildProgramBase player, NPath workingDirectory, CompressionFormat format, NPath targetFile, IEnumerable<NPath> compressedInputs, IEnumerable<NPath> uncompressedInputs)
        {
            var sevenZ = GetSevenZExe(player);

            var knuthHash = new KnuthHash();
            knuthHash.Add(targetFile);

            var tempDir = player.Artifacts.Combine("7z/" + knuthHash.GetStringValue(4)).MakeAbsolute();
            var compressedInputsRspPath = TextFile.Setup(
                $"{tempDir}/compressed.rsp",
                compressedInputs.Select(p => p.RelativeTo(workingDirectory).InQuotes(SlashMode.Native)).SeparateWith("\n"));
            var uncompressedInputsRspPath = TextFile.Setup(
                $"{tempDir}/uncompressedInputs.rsp",
                uncompressedInputs.Select(p => p.RelativeTo(workingDirectory).InQuotes(SlashMode.Native)).SeparateWith("\n"));
            
            Backend.Current.AddAction(
                "7z",
                new[] {targetFile},
                compressedInputs.Concat(uncompressedInputs).Concat(new[] {sevenZ, compressedInputsRspPath, uncompressedInputsRspPath}).ToArray(),
                $"{FilesHelper.ChangeWorkingDirCommand} {workingDirectory.MakeAbsolute().InQuotes(SlashMode.Native)} && {sevenZ.InQuotes(SlashMode.Native)}",
                new[] {"a", $"-t{format}", targetFile.MakeAbsolute().InQuotes(SlashMode.Native), "@" + compressedInputsRspPath.InQuotes(SlashMode.Native), "&& " + sevenZ.InQuotes(SlashMode.Native), "a", $"-t{format}", "-mx0", targetFile.MakeAbsolute().InQuotes(SlashMode.Native), "@" + uncompressedInputsRspPath.InQuotes(SlashMode.Native)},
                useResponseFileOnWindows: true);
            return targetFile;
        }
    }
}
