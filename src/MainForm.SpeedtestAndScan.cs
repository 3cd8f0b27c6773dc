/*
 * Runs two main-form actions off the UI thread: a connectivity check and a scan of cleanup
 * categories. The connectivity check runs three probe methods at the same time, then fills the
 * probe list, the median time and a status verdict from their results. The scan goes through up to
 * six passes over the checked categories, collecting cache files or a Recycle Bin summary. It
 * stores these in cachedFiles and the cachedRecycleBin fields, which decide whether cleaning is
 * enabled. Each action uses its own busy flag to ignore a second call while one is running, and
 * resets that flag in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LandeTro
{
    internal sealed partial class MainForm : Form
    {
        private async Task RunSpeedtest()
        {
            // Returning early here leaves the running test untouched; the finally block is what
            // clears networkBusy again.
            if (networkBusy) return;
            networkBusy = true; networkTestButton.Enabled = false; networkTestButton.Text = "TEST EN COURS…";
            networkStatus.Text = "Mesure des trois sondes…"; networkStatus.ForeColor = fg;
            networkTiming.Text = "Temps médian : calcul…";
            foreach (ListViewItem row in networkList.Items)
            {
                row.SubItems[1].Text = "Test en cours…";
                row.SubItems[2].Text = "—";
                row.ForeColor = fg;
            }
            // If the interface query throws, the network counts as unavailable; the value only
            // feeds the local label and the fallback verdict when no probe succeeds.
            bool networkAvailable = false;
            try { networkAvailable = NetworkInterface.GetIsNetworkAvailable(); }
            catch { }
            networkLocalStatus.Text = networkAvailable ? "Réseau local détecté" : "Aucune interface réseau active détectée";
            try
            {
                // The probes run in parallel on the thread pool; if any of them throws, the await
                // rethrows and the catch shows "Test incomplet" instead of partial results.
                var probes = new Task<SpeedProbeResult>[3];
                probes[0] = Task.Run<SpeedProbeResult>(ProbeMicrosoft);
                probes[1] = Task.Run<SpeedProbeResult>(ProbeGoogle);
                probes[2] = Task.Run<SpeedProbeResult>(ProbeCloudflare);
                SpeedProbeResult[] results = await Task.WhenAll(probes);
                int successCount = 0; bool captivePortal = false;
                var timings = new List<long>();
                // The placeholder rows are replaced by one row per probe, in the order the probes
                // were created.
                networkList.Items.Clear();
                foreach (SpeedProbeResult result in results)
                {
                    if (result.Success) { successCount++; timings.Add(result.ElapsedMilliseconds); }
                    if (result.CaptivePortal) captivePortal = true;
                    string detail = result.Success ? "Réponse conforme" : result.Detail;
                    var row = new ListViewItem(new[] { result.Name, detail, result.ElapsedMilliseconds + " ms" });
                    row.ForeColor = result.Success ? green : result.CaptivePortal ? Color.Orange : muted;
                    networkList.Items.Add(row);
                }
                // Only successful probes are timed; sorting gives the median as the upper middle
                // element, so 40 and 55 ms give index 1, which is 55 ms.
                timings.Sort();
                networkTiming.Text = timings.Count == 0 ? "Temps médian : —" : "Temps médian : " + timings[timings.Count / 2] + " ms";
                // The verdict is checked in order: two or more successes, then one, then a captive
                // portal reported by any probe, then a local network, then nothing.
                if (successCount >= 2) { networkStatus.Text = "Internet opérationnel · " + successCount + "/3 sondes"; networkStatus.ForeColor = green; }
                else if (successCount == 1) { networkStatus.Text = "Accès Internet partiel · " + successCount + "/3 sondes"; networkStatus.ForeColor = cyan; }
                else if (captivePortal) { networkStatus.Text = "Redirection détectée · portail captif possible"; networkStatus.ForeColor = Color.Orange; }
                else if (networkAvailable) { networkStatus.Text = "Réseau local actif · accès Internet non confirmé"; networkStatus.ForeColor = Color.Orange; }
                else { networkStatus.Text = "Aucune connexion réseau active détectée"; networkStatus.ForeColor = Color.Orange; }
                Log("Speedtest : " + networkStatus.Text + (timings.Count > 0 ? " · médiane " + timings[timings.Count / 2] + " ms." : "."));
            }
            catch (Exception ex)
            {
                networkStatus.Text = "Test incomplet"; networkStatus.ForeColor = Color.Orange;
                networkTiming.Text = "Relance le test dans quelques instants.";
                Log("Speedtest incomplet : " + ex.GetType().Name + ".");
            }
            finally { networkBusy = false; networkTestButton.Enabled = true; networkTestButton.Text = "RELANCER SPEEDTEST"; }
        }

        private async Task ScanCaches(bool allCategories = false)
        {
            // The cached Recycle Bin values are reset first, so a failed or unselected pass 6
            // cannot reuse figures from an earlier scan.
            if (busy) return;
            busy = true; scanButton.Enabled = false; cleanButton.Enabled = false;
            cleanState.Text = "Analyse en cours…"; cachedRecycleBinSelected = false; cachedRecycleBinItems = 0; cachedRecycleBinBytes = 0;
            try
            {
                bool[] selected = new bool[cleanList.Items.Count];
                // Index i is used both for cleanList and for cleanupCategories, so both must list
                // the categories in the same order.
                for (int i = 0; i < selected.Length; i++) selected[i] = allCategories || cleanList.GetItemChecked(i);

                var files = new List<CacheFile>();
                for (int pass = 1; pass <= 6; pass++)
                {
                    bool[] passSelection = new bool[selected.Length];
                    bool passSelected = false; string activePassName = "passe";
                    // activePassName ends up as the last selected category in the pass, and is
                    // used only for the progress text.
                    for (int i = 0; i < selected.Length; i++) if (selected[i] && cleanupCategories[i].Pass == pass) { passSelection[i] = true; passSelected = true; activePassName = cleanupCategories[i].PassName; }
                    if (!passSelected) continue;
                    cleanState.Text = string.Format("Passe {0}/6 · analyse : {1}…", pass, activePassName);
                    // Pass 6 queries the Recycle Bin instead of searching for files; if it fails,
                    // the error is logged and the bin stays unselected, so it adds nothing to the
                    // totals or the clean button.
                    if (pass == 6)
                    {
                        try { RecycleBinSummary recycleBin = await Task.Run(() => QueryRecycleBin()); cachedRecycleBinSelected = true; cachedRecycleBinItems = recycleBin.Items; cachedRecycleBinBytes = recycleBin.Bytes; }
                        catch (Exception ex) { Log("La Corbeille n’a pas pu être analysée : " + ex.Message); }
                    }
                    else { files.AddRange(await Task.Run(() => FindCacheFiles(passSelection))); }
                }
                cachedFiles = files;
                // The total starts from the bin bytes, which remain 0 unless pass 6 succeeded.
                long total = cachedRecycleBinBytes;
                foreach (CacheFile f in files) total += f.Length;
                // Bin items are counted only when the bin was analysed; for example, 120 files
                // plus 5 bin items gives 125.
                long itemCount = files.Count + (cachedRecycleBinSelected ? cachedRecycleBinItems : 0);
                cleanState.Text = itemCount == 0
                    ? "Aucun élément admissible trouvé ; la Corbeille est vide."
                    : string.Format("{0} élément(s) ciblé(s) · {1} potentiellement récupérables. Vérifie puis confirme.", itemCount, Bytes(total));
                // On an exception the clean button stays disabled, as it was set at the start,
                // while the scan button is always re-enabled.
                cleanButton.Enabled = files.Count > 0 || (cachedRecycleBinSelected && cachedRecycleBinItems > 0);
                Log("Analyse complète : " + itemCount + " élément(s), " + Bytes(total) + (cachedRecycleBinSelected ? " dont " + cachedRecycleBinItems + " dans la Corbeille." : "."));
                for (int i = 0; i < cleanupCategories.Count; i++)
                {
                    if (!selected[i]) continue;
                    // Files are matched to categories by name for the per-category log lines.
                    List<CacheFile> categoryFiles = files.FindAll(f => f.Category == cleanupCategories[i].Name);
                    long categoryBytes = 0; foreach (CacheFile f in categoryFiles) categoryBytes += f.Length;
                    Log("  " + cleanupCategories[i].Name + " : " + categoryFiles.Count + " élément(s), " + Bytes(categoryBytes) + ".");
                }
            }
            catch (Exception ex) { cleanState.Text = "Échec de l’analyse : " + ex.Message; Log(cleanState.Text); }
            finally { busy = false; scanButton.Enabled = true; }
        }
    }
}
