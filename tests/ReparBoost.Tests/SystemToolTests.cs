/*
 * Runs the check-up and repair features end to end. The constructor points Mono's recorded command
 * line at the built ReparBoost.exe, puts the stubs/system32 folder first on PATH and sets
 * SystemDrive to C:. Dispose restores all three from the values the field initialisers captured;
 * xunit builds a new instance for each test, so every test starts from this setup. Two tests click
 * through MainForm and read its log, status and progress controls. The other two run the helper's
 * command-line modes through CommandLineTests.RunProgram and read the log file written in the temp
 * folder.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace LandeTro.Tests
{
    /// <summary>
    /// The check-up and repair pages start the built program as their elevated helper, which runs
    /// the stand-ins of stubs/system32 found on PATH, with SystemDrive set as Windows sets it.
    /// </summary>
    public class SystemToolTests : IDisposable
    {
        /// <summary>
        /// "__Internal" makes the call resolve the symbol inside the running Mono runtime itself.
        /// </summary>
        [DllImport("__Internal")]
        static extern int mono_runtime_set_main_args(int argc, string[] argv);

        /// <summary>
        /// The field initialisers run before the constructor body, so these fields hold the values
        /// from before this class's changes.
        /// </summary>
        readonly string[] arguments = Environment.GetCommandLineArgs();
        readonly string path = Environment.GetEnvironmentVariable("PATH");
        readonly string drive = Environment.GetEnvironmentVariable("SystemDrive");

        public SystemToolTests()
        {
            // Under Mono, Application.ExecutablePath is the first command-line argument: the test
            // host names the built program there, so the pages start it as the helper.
            mono_runtime_set_main_args(1, new[] { Path.Combine(Path.GetDirectoryName(typeof(Ui).Assembly.Location), "ReparBoost.exe") });
            // Uses ":" as the PATH separator, as on Unix, where this Mono setup runs.
            Environment.SetEnvironmentVariable("PATH", Ui.Stubs("system32") + ":" + path);
            Environment.SetEnvironmentVariable("SystemDrive", "C:");
        }

        public void Dispose()
        {
            mono_runtime_set_main_args(arguments.Length, arguments);
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("SystemDrive", drive);
        }

        [Fact]
        public void RepairRunsTheThreeToolsThroughTheHelperWhenConfirmed()
        {
            MainForm form = Ui.Open();
            try
            {
                RichTextBox log = Ui.Get<RichTextBox>(form, "systemRepairLog");
                string untouched = log.Text;
                // Answering "No" must leave no process started and the log text unchanged.
                using (new Dialogs("Confirmer la réparation Windows", "No"))
                    Ui.Click(form, "Réparations", "RÉPARER + OPTIMISER LE DISQUE");
                Assert.Null(Ui.Get<object>(form, "systemRepairProcess"));
                Assert.Equal(untouched, log.Text);

                using (new Dialogs("Confirmer la réparation Windows", "Yes"))
                    Ui.Click(form, "Réparations", "RÉPARER + OPTIMISER LE DISQUE");
                Label status = Ui.Get<Label>(form, "systemRepairStatus");
                // Waits up to 90 s while the running message is still shown. Any other text ends
                // the wait, and the exact final text is then asserted so that a failure reports
                // the actual status.
                Ui.Pump(() => status.Text != "Réparation Windows et optimisation du disque en cours…", 90);
                Assert.Equal("Réparations Windows terminées.", status.Text);
                Assert.Contains("[1/3] DISM", log.Text);
                Assert.Contains("Outil Gestion et maintenance des images de déploiement (/Online /Cleanup-Image /RestoreHealth)", log.Text);
                Assert.Contains("Code DISM : 0", log.Text);
                Assert.Contains("Début de l’analyse du système (/scannow).", log.Text);
                Assert.Contains("Code SFC : 0", log.Text);
                Assert.Contains("Optimiseur de stockage (C: /O /U /V)", log.Text);
                Assert.Contains("Code optimisation disque : 0", log.Text);
                // After success, the progress bar ends at 100 and the button is enabled again.
                Assert.Equal(100, Ui.Get<FuturisticProgressBar>(form, "systemRepairProgress").Value);
                Assert.True(Ui.Get<Button>(form, "systemRepairButton").Enabled);
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void CheckupMeasuresScansThenRunsSfcDismAndChkdsk()
        {
            MainForm form = Ui.Open();
            try
            {
                Ui.Click(form, "Dépannage", "LANCER LE CHECK-UP");
                Label status = Ui.Get<Label>(form, "fullCheckupStatus");
                // Any of three status prefixes ends the wait, so a failed run also stops pumping.
                // The exact success text is asserted next.
                Ui.Pump(() => status.Text.StartsWith("Check-up", StringComparison.Ordinal) || status.Text.StartsWith("État", StringComparison.Ordinal) || status.Text.StartsWith("Le check-up", StringComparison.Ordinal), 90);
                Assert.Equal("Check-up Windows terminé.", status.Text);
                string log = Ui.Get<RichTextBox>(form, "fullCheckupLog").Text;
                string[] order = { "Analyse CPU/RAM terminée.", "Analyse des caches terminée.", "Début de l’analyse du système (/verifyonly).", "Code SFC : 0", "(/Online /Cleanup-Image /ScanHealth)", "Code DISM : 0", "Analyse en ligne du volume C: (C: /scan).", "Code CHKDSK : 0" };
                int position = 0;
                foreach (string line in order)
                {
                    // Each search starts at the previous match, which enforces the order: if "Code
                    // SFC : 0" came before the /verifyonly line, the search from that line's
                    // position would return -1.
                    int found = log.IndexOf(line, position, StringComparison.Ordinal);
                    Assert.True(found >= 0, "Missing in order: " + line + "\n" + log);
                    position = found;
                }
            }
            finally { Ui.Quit(form); }
        }

        /// <summary>
        /// Reads the helper's log file in the temp folder; for example, mode "checkup" and id "abc"
        /// give ReparBoost-checkup-abc.log.
        /// </summary>
        static string LogOf(string mode, string id) => File.ReadAllText(Path.Combine(Path.GetTempPath(), "ReparBoost-" + mode + "-" + id + ".log"));

        [Fact]
        public void CheckupModeReturnsOneWhenAToolFails()
        {
            string failing = Path.Combine(Path.GetTempPath(), "reparboost-failing-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(failing);
            // Writes a shell script named sfc.exe that prints one line and exits with 5. chmod
            // makes it executable, and its folder goes first on PATH, so it is found before any
            // other sfc.exe.
            File.WriteAllText(Path.Combine(failing, "sfc.exe"), "#!/bin/sh\necho \"sfc en échec\"\nexit 5\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + Path.Combine(failing, "sfc.exe") + "\"").WaitForExit();
            // Dispose restores the PATH value captured when the test started, so this extra folder
            // does not carry over to other tests.
            Environment.SetEnvironmentVariable("PATH", failing + ":" + Environment.GetEnvironmentVariable("PATH"));
            try
            {
                string id = Guid.NewGuid().ToString("N");
                // A failing SFC makes the check-up mode exit with 1, yet DISM still runs and logs
                // code 0.
                Assert.Equal(1, CommandLineTests.RunProgram("--run-system-checkup " + id));
                Assert.Contains("Code SFC : 5", LogOf("checkup", id));
                Assert.Contains("Code DISM : 0", LogOf("checkup", id));
            }
            finally { Directory.Delete(failing, true); }
        }

        [Fact]
        public void RepairModeWithoutSystemDriveReturnsTwoAfterDismAndSfc()
        {
            // Without SystemDrive, the repair mode exits with 2 after DISM and SFC and never
            // reaches step [3/3]; Dispose puts the variable back.
            Environment.SetEnvironmentVariable("SystemDrive", null);
            string id = Guid.NewGuid().ToString("N");
            Assert.Equal(2, CommandLineTests.RunProgram("--run-system-repair " + id));
            string log = LogOf("repair", id);
            Assert.Contains("Code DISM : 0", log);
            Assert.Contains("Code SFC : 0", log);
            Assert.Contains("Erreur : Le volume système n’a pas pu être identifié correctement.", log);
            Assert.DoesNotContain("[3/3]", log);
        }
    }
}
