/*
 * Runs three long operations for the main form and keeps the UI responsive by doing the slow work
 * on worker threads. CleanCaches deletes the files found by a scan in passes 1 to 5, grouped by
 * each file's Pass value, then may empty the Recycle Bin as pass 6. It reads the scan state in
 * cachedFiles and the cachedRecycleBin fields, and its finally block clears that state.
 * RunFullCheckup runs a performance diagnostic, then a cache scan, then starts the Windows
 * integrity check. SearchOnlineDrivers fills driverList from an online driver query.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LandeTro {
    internal sealed partial class MainForm : Form {
        private async Task CleanCaches() {
            // Because && binds tighter than ||, this returns when busy, or when there are no files
            // and the Recycle Bin is either unselected or was scanned as empty.
            if (busy || cachedFiles.Count == 0 && (!cachedRecycleBinSelected || cachedRecycleBinItems <= 0L)) return;
            RecycleBinSummary recycleBin = null;
            if (cachedRecycleBinSelected && cachedRecycleBinItems > 0L) {
                try {
                    // If this query throws, recycleBin stays null, so the bin drops out of the
                    // totals and is never offered for emptying.
                    recycleBin = await Task.Run(() => QueryRecycleBin());
                } catch (Exception ex) {
                    Log("La Corbeille ne peut pas être vidée : " + ex.Message);
                }
            }

            // The totals combine files and bin. For example, three 100-byte files plus a bin of 2
            // items and 500 bytes give 5 items and 800 bytes.
            long totalBytes = recycleBin == null ? 0L : recycleBin.Bytes;
            foreach (CacheFile file in cachedFiles) totalBytes += file.Length;
            long totalItems = cachedFiles.Count + (recycleBin == null ? 0L : recycleBin.Items);
            // Declining here returns before busy is set and before the finally block, so the scan
            // results stay available for a later attempt.
            if (MessageBox.Show(this, string.Format("Nettoyer {0} élément(s) admissible(s) ({1}) en six passes ?\r\n\r\nLes passes automatiques ciblent uniquement les caches et fichiers temporaires listés. Les fichiers personnels, photos et vidéos hors Corbeille sont protégés.", totalItems, Bytes(totalBytes)),
                "Confirmer le nettoyage", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes) return;

            bool emptyRecycleBin = false;
            if (recycleBin != null && recycleBin.Items > 0L) {
                string question = string.Format("Vider définitivement toutes les Corbeilles de Windows sur tous les lecteurs ?\r\n\r\n{0} élément(s) · {1}. Cela peut inclure des photos, vidéos ou documents supprimés. Ils ne seront plus récupérables depuis la Corbeille.", recycleBin.Items, Bytes(recycleBin.Bytes));
                // This is a separate confirmation. Answering No only leaves the bin alone, and the
                // file passes still run.
                emptyRecycleBin = MessageBox.Show(this, question, "Confirmer la suppression définitive", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes;
            }

            busy = true;
            cleanButton.Enabled = false;
            scanButton.Enabled = false;
            int deleted = 0;
            int skipped = 0;
            long freed = 0L;
            try {
                try {
                    // Only passes 1 to 5 delete files, and pass 6 is the bin. A file whose Pass
                    // lies outside 1 to 5 is counted in the confirmation, never deleted, but still
                    // cleared at the end.
                    for (int pass = 1; pass <= 5; pass++) {
                        List<CacheFile> passFiles = cachedFiles.FindAll(file => file.Pass == pass);
                        if (passFiles.Count == 0) continue;
                        // A missing category only changes the status label to the generic fallback
                        // text.
                        CleanupCategory category = cleanupCategories.Find(candidate => candidate.Pass == pass);
                        cleanState.Text = string.Format("Passe {0}/6 · nettoyage : {1}…", pass, category == null ? "fichiers ciblés" : category.PassName);
                        // The worker lambda is the only code that writes these per-pass counters.
                        // The totals are updated after the await, back on the UI thread.
                        int passDeleted = 0;
                        int passSkipped = 0;
                        long passFreed = 0L;
                        await Task.Run(() => {
                            foreach (CacheFile file in passFiles) {
                                if (DeleteCacheFile(file)) {
                                    passDeleted++;
                                    // Freed space uses the length recorded by the scan, not a
                                    // fresh measurement.
                                    passFreed += file.Length;
                                } else {
                                    passSkipped++;
                                }
                            }
                        });
                        deleted += passDeleted;
                        skipped += passSkipped;
                        freed += passFreed;
                    }

                    if (emptyRecycleBin) {
                        cleanState.Text = "Passe 6/6 · vérification finale de la Corbeille…";
                        // The bin is queried again so that the deletion acts on its current
                        // contents. An exception here jumps to the catch below, and the summary
                        // for the passes already done is never shown.
                        RecycleBinSummary current = await Task.Run(() => QueryRecycleBin());
                        if (current.Items == 0L) {
                            cleanState.Text = "La Corbeille est déjà vide.";
                        } else {
                            // Any difference from the first query triggers a third prompt with the
                            // current figures. Declining counts the current items as skipped.
                            if (current.Items != recycleBin.Items || current.Bytes != recycleBin.Bytes) {
                                string question = string.Format("Le contenu de la Corbeille a changé depuis l’analyse. Vider maintenant {0} élément(s) ({1}) ? La suppression est définitive et peut inclure des photos, vidéos ou documents.", current.Items, Bytes(current.Bytes));
                                emptyRecycleBin = MessageBox.Show(this, question, "Confirmer le contenu actuel", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes;
                            }
                            if (emptyRecycleBin) {
                                // Handle is read on the UI thread before the switch to the worker,
                                // then passed in as the owner window.
                                IntPtr owner = Handle;
                                int result = await Task.Run(() => EmptyRecycleBin(owner));
                                // A negative HRESULT means failure. ThrowExceptionForHR turns it
                                // into an exception, which the catch below reports.
                                if (result < 0) Marshal.ThrowExceptionForHR(result);
                                // The item count is a long, so it is clamped to int.MaxValue
                                // before the cast.
                                deleted += (int)Math.Min(int.MaxValue, current.Items);
                                freed += current.Bytes;
                                Log(string.Format("Corbeille Windows vidée : {0} élément(s), {1}.", current.Items, Bytes(current.Bytes)));
                            } else {
                                skipped += (int)Math.Min(int.MaxValue, current.Items);
                            }
                        }
                    }

                    cachedFiles.Clear();
                    cleanState.Text = string.Format("Terminé en passes : {0} supprimé(s), {1} ignoré(s), {2} libérés.", deleted, skipped, Bytes(freed));
                    Log(cleanState.Text);
                    MessageBox.Show(this, cleanState.Text, "Répar’Boost", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                } catch (Exception ex) {
                    cleanState.Text = "Nettoyage interrompu : " + ex.Message;
                    Log(cleanState.Text);
                }
            } finally {
                // This reset runs even after a failure, so a new scan is needed before cleaning
                // again. That is also why the clean button stays disabled.
                cachedFiles.Clear();
                cachedRecycleBinSelected = false;
                cachedRecycleBinItems = cachedRecycleBinBytes = 0L;
                busy = false;
                scanButton.Enabled = true;
                cleanButton.Enabled = false;
            }
        }

        private async Task RunFullCheckup() {
            // It refuses to start while a cleaning or a system check is running.
            if (busy || systemCheckRunning) return;
            fullCheckupButton.Enabled = false;
            fullCheckupProgress.Style = ProgressBarStyle.Marquee;
            fullCheckupProgress.MarqueeAnimationSpeed = 25;
            fullCheckupLog.Clear();
            fullCheckupLogLength = 0;
            AppendCheckupLog("Préparation du bilan local…");
            try {
                fullCheckupStatus.Text = "Mesure des performances et de la mémoire…";
                // The steps run strictly in sequence. Each status line is set before its step, and
                // each log line reads the text that step left behind.
                await RunPerformanceDiagnostic();
                AppendCheckupLog("Analyse CPU/RAM terminée. " + (perfAdvice == null ? string.Empty : perfAdvice.Text));
                fullCheckupStatus.Text = "Recherche des caches et journaux temporaires…";
                await ScanCaches(true);
                AppendCheckupLog("Analyse des caches terminée. " + (cleanState == null ? string.Empty : cleanState.Text));
                fullCheckupStatus.Text = "Demande d’autorisation pour les vérifications Windows…";
                // This call is not awaited. On success the button stays disabled and the marquee
                // keeps running, because only the catch below restores them.
                StartSystemIntegrityCheck();
                Log("Check-up complet intégré lancé.");
            } catch (Exception ex) {
                // After a failure the state flag, progress bar and button are reset, so a new
                // check-up can be started.
                systemCheckRunning = false;
                fullCheckupProgress.Style = ProgressBarStyle.Blocks;
                fullCheckupProgress.Value = 0;
                fullCheckupStatus.Text = "Le check-up n’a pas pu continuer.";
                AppendCheckupLog("Erreur : " + ex.Message);
                fullCheckupButton.Enabled = true;
            }
        }

        private async Task SearchOnlineDrivers() {
            // The guard also blocks a search while an install is running, because both share
            // driverList.
            if (driverSearchBusy || driverInstallBusy) return;
            driverSearchBusy = true;
            driverSearchButton.Enabled = false;
            driverInstallButton.Enabled = false;
            // Old results are cleared before the query, so the list stays empty if the search
            // fails.
            driverList.Items.Clear();
            driverSearchStatus.Text = "Interrogation du catalogue de pilotes Windows…";
            try {
                try {
                    List<DriverUpdateInfo> updates = await Task.Run(() => QueryOnlineDriverUpdates());
                    foreach (DriverUpdateInfo update in updates) {
                        // The model name is shown when present, otherwise the update title. The
                        // manufacturer column falls back to the provider in the same way.
                        ListViewItem item = new ListViewItem(string.IsNullOrWhiteSpace(update.Model) ? update.Title : update.Model);
                        item.SubItems.Add(string.IsNullOrWhiteSpace(update.Manufacturer) ? update.Provider : update.Manufacturer);
                        item.SubItems.Add(update.VersionDate);
                        item.SubItems.Add(update.Title);
                        // The Tag keeps the full update object so that checked rows can be mapped
                        // back to updates.
                        item.Tag = update;
                        item.ForeColor = fg;
                        driverList.Items.Add(item);
                    }
                    driverSearchStatus.Text = updates.Count == 0
                        ? "Aucun nouveau pilote proposé pour ce PC."
                        : updates.Count + " pilote(s) disponible(s). Coche ceux à installer.";
                    Log("Recherche de pilotes terminée : " + updates.Count + " mise(s) à jour proposée(s).");
                } catch (Exception ex) {
                    driverSearchStatus.Text = "Recherche impossible : " + ex.Message;
                    Log("Recherche de pilotes impossible : " + ex.Message);
                }
            } finally {
                // The search button is always re-enabled. The install button is left to
                // UpdateDriverInstallButton rather than enabled directly.
                driverSearchBusy = false;
                driverSearchButton.Enabled = true;
                UpdateDriverInstallButton();
            }
        }
    }
}
