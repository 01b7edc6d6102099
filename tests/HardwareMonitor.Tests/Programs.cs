/*
 * Gives each test a fresh folder under the temp path, can fill it with the build output laid out
 * as an installed copy, and runs programs there with their standard output captured. Shell and
 * Mono both pass through Run, and WaitFor polls a condition until it holds or time runs out.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HardwareMonitor.Tests
{
    /// <summary>
    /// Runs the built programs as the README does, in folders of their own.
    /// </summary>
    static class Programs
    {
        public static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

        public static string ScratchFolder()
        {
            // The GUID in "N" format has no hyphens, and each call gets a new name, so tests never
            // share a folder.
            string folder = Path.Combine(Path.GetTempPath(), "hwmon-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A folder holding the programs and their data files, as they are installed together.
        /// </summary>
        public static string InstalledCopy()
        {
            string folder = ScratchFolder();
            // Only the top level of the build folder and its DeviceProfile subfolder are copied;
            // no other subfolders are.
            foreach (string file in Directory.GetFiles(BaseDirectory))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            Directory.CreateDirectory(Path.Combine(folder, "DeviceProfile"));
            foreach (string file in Directory.GetFiles(Path.Combine(BaseDirectory, "DeviceProfile")))
            {
                File.Copy(file, Path.Combine(folder, "DeviceProfile", Path.GetFileName(file)));
            }
            return folder;
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Checks at most seconds × 10 times, 100 ms apart; for example, the default of 20
            // gives 200 checks. On timeout it just returns, so the caller's own assertions report
            // the failure.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
        }

        public static string Shell(string folder, string command)
        {
            // The command goes inside double quotes for sh -c, and its exit code is thrown away;
            // only the output is returned.
            return Run(folder, "sh", "-c \"" + command + "\"", out int exitCode);
        }

        public static string Mono(string folder, string program, string arguments, out int exitCode)
        {
            return Run(folder, "mono", Path.Combine(folder, program) + " " + arguments, out exitCode);
        }

        public static string Run(string folder, string fileName, string arguments, out int exitCode)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            using (Process process = Process.Start(startInfo))
            {
                // Reading all of the output before WaitForExit means a child that fills the pipe
                // is not left blocked, waiting for a reader.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }
    }
}
