/*
 * Runs two operations of the main window away from the UI thread and keeps each from being started
 * twice at once. Driver installation takes the checked driver rows and asks for confirmation. It
 * then checks that each one's terms are accepted, starts this program's own executable with
 * elevation to install them, and waits for that process to exit. The performance refresh builds a
 * report on a worker thread and passes it to the display method. Each operation has its own busy
 * flag and disables its buttons first, and a finally block restores them whatever happens.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace LandeTro
{
    internal sealed partial class MainForm : Form
    {
        private async Task InstallSelectedDriversAsync()
        {
            // The flag is cleared only in the finally block, so a click during an ongoing install
            // is ignored.
            if (driverInstallBusy)
            {
                return;
            }
            List<DriverUpdateInfo> updates = new List<DriverUpdateInfo>();
            foreach (ListViewItem item in driverList.Items)
            {
                // Only checked rows whose Tag holds a DriverUpdateInfo are kept, and other rows
                // are skipped without notice.
                if (item.Checked && item.Tag is DriverUpdateInfo) updates.Add((DriverUpdateInfo)item.Tag);
            }
            // With nothing selected, the method returns before any dialog appears.
            if (updates.Count == 0) return;
            string names = string.Join("\r\n", updates.ConvertAll(u => "• " + u.Title).ToArray());
            if (MessageBox.Show(this, "Installer ces pilotes officiels via Windows Update ?\r\n\r\n" + names + "\r\n\r\nWindows peut demander une autorisation ou un redémarrage. Répar’Boost ne redémarrera pas l’ordinateur automatiquement.", "Confirmer l’installation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            foreach (DriverUpdateInfo update in updates)
            {
                // One update without accepted terms abandons the whole batch, so nothing is
                // installed until every selected update is accepted.
                if (!update.EulaAccepted)
                {
                    MessageBox.Show(this, "Windows Update n’a pas encore reçu ton accord pour les conditions du fabricant de ce pilote. Ouvre les mises à jour facultatives de Windows pour les consulter :\r\n\r\n" + update.Title, "Conditions du pilote", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    OpenUri("ms-settings:windowsupdate-optionalupdates")
                    ; return;
                }
            }
            driverInstallBusy = true; driverSearchButton.Enabled = false; driverInstallButton.Enabled = false; driverSearchStatus.Text = "Téléchargement et installation via Windows Update…";
            try
            {
                string identifiers = string.Join(",", updates.ConvertAll(u => u.Id).ToArray());
                // The runas verb asks Windows for elevation and needs UseShellExecute to be true;
                // the ids are passed joined by commas inside one quoted argument.
                ProcessStartInfo startInfo = new ProcessStartInfo(); startInfo.FileName = Application.ExecutablePath; startInfo.Arguments = "--install-driver-updates \"" + identifiers + "\""; startInfo.Verb = "runas"; startInfo.UseShellExecute = true;
                using (Process helper = Process.Start(startInfo))
                {
                    if (helper == null) throw new InvalidOperationException("Windows n’a pas démarré l’installation.");
                    driverSearchStatus.Text = "Autorise l’installation Windows dans la boîte de dialogue de sécurité…";
                    // Waiting runs on the thread pool so the window stays responsive; 2,700,000 ms
                    // is 45 minutes, and a timeout returns 999, which the next line reports as
                    // cancelled or interrupted.
                    int exitCode = await Task.Run(delegate { return helper.WaitForExit(2700000) ? helper.ExitCode : 999; });
                    driverSearchStatus.Text = exitCode == 0 ? "Installation des pilotes terminée." : "Installation annulée ou interrompue."; Log(driverSearchStatus.Text);
                }
            }
            catch (Exception ex) { driverSearchStatus.Text = "Installation interrompue : " + ex.Message; Log("Installation de pilotes interrompue : " + ex.Message); }
            finally { driverInstallBusy = false; driverSearchButton.Enabled = true; UpdateDriverInstallButton(); }
        }
        private async Task RefreshPerformancePage()
        {
            if (busy) return;
            busy = true;
            diagnosticButton.Enabled = false;
            boostCpuRamButton.Enabled = false;
            perfAdvice.Text = "Mesure du processeur et des processus sur une seconde…";
            // The loading hint appears only while no performance report has been shown yet.
            if (!hasPerformanceReport && processListHint != null) { processListHint.Text = "La liste des applications se charge automatiquement…"; processListHint.Visible = true; processListHint.BringToFront(); }
            try {
                // The report is collected on a worker thread, and the await resumes on the UI
                // thread so the display can update controls.
                PerformanceReport report = await Task.Factory.StartNew<PerformanceReport>(delegate { return CollectPerformanceReport(); });
                DisplayPerformanceReport(report);
            } catch (Exception ex) { perfAdvice.Text = "Diagnostic incomplet : " + ex.Message; Log("Diagnostic performances indisponible : " + ex.Message); }
            finally { busy = false; diagnosticButton.Enabled = true; boostCpuRamButton.Enabled = true; }
        }
    }
}
