using System.Diagnostics;
using C1.Licensing.Models;

namespace C1.Licensing.Infrastructure
{
    /// <summary>
    /// Starts the tool with no window and no shell and waits for it. Output and Error are never
    /// null; Success means exit code 0. A tool that cannot be started throws.
    /// </summary>
    internal sealed class ProcessRunner : IProcessRunner
    {
        public LicenseResult Execute(string executable, string arguments)
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };

            using (var process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();

                process.WaitForExit();
                return new() { Success = process.ExitCode == 0, Output = output, Error = error };
            }
        }
    }
}
