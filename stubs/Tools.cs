// Stand-ins for the build-graph host's tools: the shell, the string hash and the copy tool.
using System;
using System.Diagnostics;
using Bee.Core;
using NiceIO;

namespace Bee.Tools
{
    public static class Shell
    {
        public class ExecuteArgs
        {
            public string Executable;
            public string Arguments;
        }

        /// <summary>Runs a command line with /bin/sh -c from the current folder; throws when it fails.</summary>
        public static string Execute(string commandLine)
        {
            var startInfo = new ProcessStartInfo("/bin/sh") {RedirectStandardOutput = true, RedirectStandardError = true};
            startInfo.ArgumentList.Add("-c");
            startInfo.ArgumentList.Add(commandLine);
            using var process = Process.Start(startInfo);
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new Exception($"`{commandLine}` exited with {process.ExitCode}: {output}{error.Result}");
            return output;
        }
    }

    /// <summary>A deterministic string hash; GetStringValue(n) gives n characters.</summary>
    public class KnuthHash
    {
        const string k_Alphabet = "0123456789abcdefghijklmnopqrstuv";
        ulong m_Value = 3074457345618258791ul;

        public void Add(string text)
        {
            foreach (var c in text)
                m_Value = (m_Value + c) * 3074457345618258799ul;
        }

        public void Add(NPath path) => Add(path.ToString());

        public string GetStringValue(int length)
        {
            var chars = new char[length];
            for (var i = 0; i < length; i++)
                chars[i] = k_Alphabet[(int)(m_Value >> (i * 5 % 60)) & 31];
            return new string(chars);
        }
    }

    public class CopyTool
    {
        static readonly CopyTool s_Instance = new CopyTool();

        public static CopyTool Instance() => s_Instance;

        public NPath Setup(NPath target, NPath source) => Backend.Current.SetupCopyFile(target, source);
    }
}
