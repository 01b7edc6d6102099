/*
 * Runs three jaltanex helpers against the host: DeleteNetSnmpBat.exe under mono in a scratch
 * folder, Utils.ExecuteProgram with real commands, and RegistryHelpers writing and reading one
 * value.
 */
using System.IO;
using jaltanex;
using Xunit;

namespace HardwareMonitor.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void DeleteNetSnmpBatReplacesTheBatchFilesWithTheNewOnes()
        {
            // These Windows paths are literal file names in the working folder (host-notes), which
            // the shell writes and reads as they are.
            string folder = Programs.ScratchFolder();
            File.Copy(Path.Combine(Programs.BaseDirectory, "DeleteNetSnmpBat.exe"), Path.Combine(folder, "DeleteNetSnmpBat.exe"));
            Programs.Shell(folder, "echo old > 'C:\\usr\\registeragent.bat'; echo new register > 'C:\\usr\\bin\\registeragent.bat';" +
                " echo new unregister > 'C:\\usr\\bin\\unregisteragent.bat'");

            Programs.Mono(folder, "DeleteNetSnmpBat.exe", "", out int exitCode);

            Assert.Equal(0, exitCode);
            // The old file is overwritten and the unregister file appears, both with the text of
            // their bin copies.
            Assert.Equal("new register\nnew unregister\n",
                Programs.Shell(folder, "cat 'C:\\usr\\registeragent.bat' 'C:\\usr\\unregisteragent.bat'"));
            // "|| true" keeps the exit status zero when grep matches nothing; the empty output
            // shows no bin file is left.
            Assert.Equal("", Programs.Shell(folder, "ls | grep bin || true"));

            // Without the new files the move throws and the program fails, and the installed files stay.
            Programs.Mono(folder, "DeleteNetSnmpBat.exe", "", out exitCode);
            Assert.NotEqual(0, exitCode);
            Assert.Equal("new register\nnew unregister\n",
                Programs.Shell(folder, "cat 'C:\\usr\\registeragent.bat' 'C:\\usr\\unregisteragent.bat'"));
        }

        [Fact]
        public void ExecuteProgramRunsWithAndWithoutItsOutput()
        {
            var utils = new Utils();
            Assert.Equal("hello\n", utils.ExecuteProgram("echo", "hello", false));

            string marker = Path.Combine(Programs.ScratchFolder(), "started");
            Assert.Equal("", utils.ExecuteProgram("touch", marker));
            // Polls for up to five seconds, 50 × 100 ms, so the test does not rely on touch having
            // finished when ExecuteProgram returns.
            for (int i = 0; i < 50 && !File.Exists(marker); i++) System.Threading.Thread.Sleep(100);
            Assert.True(File.Exists(marker));
            // Output past the pipe's buffer is read whole and returned.
            Assert.Equal(20000, utils.ExecuteProgram("seq", "20000").Split('\n').Length - 1);

            // A program that cannot be started gives an empty string rather than an exception.
            Assert.Equal("", utils.ExecuteProgram("no-such-program", "", false));
        }

        [Fact]
        public void RegistryValuesAreSetAndReadUnderLocalMachine()
        {
            RegistryHelpers.SetRegistryValue("SOFTWARE\\HardwareMonitorTests", "Value", "written");
            Assert.Equal("written", RegistryHelpers.GetRegistryValue("SOFTWARE\\HardwareMonitorTests", "Value"));
            // The subkey written through SetRegistryValue opens from GetRegistryKey, so that key
            // is the root the setter uses.
            Assert.NotNull(RegistryHelpers.GetRegistryKey().OpenSubKey("SOFTWARE\\HardwareMonitorTests"));
        }
    }
}
