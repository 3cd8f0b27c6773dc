/*
 * Runs the built ReparBoost.exe as a child process, through mono when the tests themselves run on
 * Mono, and checks that checkup mode exits with code 2 for a malformed session id.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace LandeTro.Tests
{
    public class CommandLineTests
    {
        /// <summary>Runs the built program with its arguments and returns its exit code.</summary>
        internal static int RunProgram(string arguments)
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(CommandLineTests).Assembly.Location), "ReparBoost.exe");
            bool mono = System.Type.GetType("Mono.Runtime") != null;
            ProcessStartInfo start = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + arguments);
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                // Fails the test if the program has not exited within 120000 ms, which is two
                // minutes.
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void CheckupModeRefusesAnIdThatIsNot32HexDigits()
        {
            Assert.Equal(2, RunProgram("--run-system-checkup not-a-session-id"));
        }
    }
}
