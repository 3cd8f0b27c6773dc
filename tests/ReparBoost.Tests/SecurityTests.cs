using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace LandeTro.Tests
{
    /// <summary>
    /// The Defender stand-in is reached from the working directory that stands in for the system
    /// folder; its state lives in a folder of each test's own.
    /// </summary>
    public class SecurityTests : IDisposable
    {
        readonly string state = Path.Combine(Path.GetTempPath(), "reparboost-state-" + Guid.NewGuid().ToString("N"));
        readonly string previousState = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        readonly string previousDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// A fixed signature time, so the expected status text can be written out in full.
        /// </summary>
        static readonly DateTime Signature = new DateTime(2026, 1, 2, 3, 4, 0);

        public SecurityTests()
        {
            Directory.CreateDirectory(state);
            long Epoch(DateTime time) => new DateTimeOffset(time).ToUnixTimeSeconds();
            // Quick and full scans are dated 10 and 20 days plus one hour ago. The extra hour puts
            // each past the day counts the status is expected to show.
            File.WriteAllText(Path.Combine(state, "reparboost-defender"), "signature=" + Epoch(Signature) + "\nquick=" + Epoch(DateTime.Now.AddDays(-10).AddHours(-1)) + "\nfull=" + Epoch(DateTime.Now.AddDays(-20).AddHours(-1)) + "\n");
            Environment.SetEnvironmentVariable("XDG_STATE_HOME", state);
            Environment.CurrentDirectory = Ui.Stubs("system32");
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousDirectory;
            Environment.SetEnvironmentVariable("XDG_STATE_HOME", previousState);
            Directory.Delete(state, true);
        }

        static Label OpenSecurity(MainForm form)
        {
            Ui.Show(form, "Sécurité");
            Label status = Ui.Get<Label>(form, "defenderStatus");
            // Returns once the status has left its loading text, whatever it became.
            Ui.Pump(() => status.Text != "Lecture de l’état de Defender…");
            return status;
        }

        static void Refresh(MainForm form, Label status)
        {
            Ui.Click(form, "Sécurité", "ACTUALISER L’ÉTAT");
            Ui.Pump(() => status.Text != "Lecture de l’état de Defender…");
        }

        [Fact]
        public void OpeningTheRefreshedPageShowsDefendersState()
        {
            MainForm form = Ui.Open();
            try
            {
                Assert.Equal("Protection active\nDernière signature : 02/01/2026 03:04 · Analyse rapide : il y a 10 j · Analyse complète : il y a 20 j", OpenSecurity(form).Text);
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void QuickScanRunsOnlyWhenConfirmedAndResetsItsAge()
        {
            MainForm form = Ui.Open();
            try
            {
                Label status = OpenSecurity(form);
                // Cancelling the dialog logs the cancellation, and after a refresh the quick
                // scan's age is still 10 days.
                using (new Dialogs("Defender", "Cancel"))
                    Ui.Click(form, "Sécurité", "ANALYSE RAPIDE");
                Assert.EndsWith("Analyse rapide annulée.", (string)Ui.Get<ListBox>(form, "activity").Items[0]);
                Refresh(form, status);
                Assert.Contains("Analyse rapide : il y a 10 j", status.Text);

                using (new Dialogs("Defender", "OK"))
                {
                    Ui.Click(form, "Sécurité", "ANALYSE RAPIDE");
                    Ui.Pump(() => status.Text.StartsWith("Analyse rapide lancée avec succès.", StringComparison.Ordinal));
                }
                Refresh(form, status);
                // After a confirmed scan the quick age drops to 0 days, while the full scan's age
                // is untouched.
                Assert.Contains("Analyse rapide : il y a 0 j · Analyse complète : il y a 20 j", status.Text);
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void SignatureUpdateShowsTodaysDate()
        {
            MainForm form = Ui.Open();
            try
            {
                Label status = OpenSecurity(form);
                using (new Dialogs("Defender", "OK"))
                {
                    Ui.Click(form, "Sécurité", "METTRE À JOUR");
                    Ui.Pump(() => status.Text.StartsWith("Mise à jour des signatures lancée", StringComparison.Ordinal));
                }
                Refresh(form, status);
                // The signature date is checked against today's date in day/month/year form.
                Assert.Contains("Dernière signature : " + DateTime.Now.ToString("dd/MM/yyyy"), status.Text);
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void ARefusedCommandOrAMissingPowerShellIsReported()
        {
            MainForm form = Ui.Open();
            try
            {
                Label status = OpenSecurity(form);
                using (new Dialogs("Defender", "OK"))
                {
                    // An unknown scan type is passed straight to RunDefenderAction, and its
                    // failure must show in the status.
                    Ui.Call(form, "RunDefenderAction", "Start-MpScan -ScanType Unknown", "Analyse inconnue");
                    Ui.Pump(() => status.Text.StartsWith("Opération Defender impossible", StringComparison.Ordinal));
                }

                // The state folder holds no Defender tool, so a refresh from there must report the
                // state as unavailable.
                Environment.CurrentDirectory = state;
                Refresh(form, status);
                Assert.Equal("État indisponible sans outil Defender.", status.Text);
            }
            finally { Ui.Quit(form); }
        }
    }
}
