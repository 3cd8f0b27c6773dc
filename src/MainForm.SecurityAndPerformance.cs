/*
 * Builds the firmware and TPM page, the activity log page and the antivirus page of the main form,
 * and runs the performance features behind them. Defender status checks and scans go through
 * RunPowerShell, which starts the system Windows PowerShell hidden and turns a non-zero exit code
 * into an exception. CollectPerformanceReport takes two snapshots of system CPU times and
 * processes one second apart, adds RAM, system disk and 3D GPU readings, and ranks the processes.
 * DisplayPerformanceReport fills processList from that report, and OptimizeCpuRam passes the
 * report through FindBoostCandidates and a checkbox dialog before asking each chosen application
 * to close its main window. CollectLivePerformanceSample feeds the gauges and keeps the previous
 * CPU times in fields between calls, so its first call gives no CPU value.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LandeTro
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Lays out the firmware page as three cards stacked at y offsets 86, 210 and 349 below the
        /// title. Only the TPM button and the support button have behaviour; the rest is static
        /// text that explains what the firmware settings do.
        /// </summary>
        void BuildBiosTpm(Panel p)
        {
            Label(p, "BIOS / UEFI & TPM 2.0", 2, 3, 790, 38, 20, fg, true);
            Label(p, "Informations firmware, réglages matériels et diagnostic TPM réunis.", 4, 45, 790, 27, 10, muted, false);

            // BIOS / UEFI
            var firmware = Card(p, 2, 86, 810, 112);
            Label(firmware, "BIOS / UEFI ET PERFORMANCE", 18, 13, 760, 20, 9, cyan, true);
            Label(firmware, "Le BIOS n’est pas un espace de stockage et son nettoyage ne libère rien. XMP/EXPO, Resizable BAR et ventilation sont des réglages possibles, selon le matériel.", 18, 41, 770, 43, 10, fg, false);
            Label(firmware, "Répar’Boost ne modifie pas le BIOS/firmware : un mauvais réglage peut rendre le système instable.", 18, 84, 770, 18, 9, muted, false);

            // TPM diagnostic
            var tpm = Card(p, 2, 210, 810, 127);
            Label(tpm, "DIAGNOSTIC TPM 2.0", 18, 13, 760, 20, 9, green, true);
            // The status and details labels are kept in fields rather than locals, so code outside
            // this builder can replace the placeholder text once an analysis has run.
            tpmStatus = Label(tpm, "Analyse TPM non lancée.", 18, 41, 560, 31, 14, cyan, true);
            tpmDetails = Label(tpm, "Vérifie si le module est présent, activé et en version 2.0.", 18, 77, 590, 24, 9.5f, fg, false);
            var tpmAction = Action(tpm, "ANALYSER TPM", 632, 75, 155, 34, true);
            // The TPM is queried only when this button is clicked. Building the page reads nothing
            // from the hardware.
            tpmAction.Click += (_, __) => CheckTpmStatus();

            // Help and warnings
            var help = Card(p, 2, 349, 810, 231);
            Label(help, "ACTIVATION ET SUPPORT CONSTRUCTEUR", 18, 14, 760, 20, 9, cyan, true);
            Label(help, "L’activation dépend du matériel et d’un réglage UEFI (Intel PTT ou AMD fTPM, selon le PC). Un logiciel ne peut pas ajouter un TPM absent.", 18, 44, 770, 42, 10, fg, false);
            Label(help, "Modifier ces réglages peut déclencher la récupération BitLocker. Sauvegarde ta clé avant toute intervention et suis le guide exact du fabricant. L’application ne change rien automatiquement.", 18, 92, 770, 43, 9.5f, muted, false);
            var support = Action(help, "OUVRIR LE SUPPORT OFFICIEL DU PC", 18, 153, 335, 38, false);
            // The click only hands control to OpenPcManufacturerSupport. Nothing in this builder
            // changes a firmware setting.
            support.Click += (_, __) => OpenPcManufacturerSupport();
        }

        /// <summary>
        /// The activity list is an existing field that this builder only positions, styles and adds
        /// to the card. The same instance therefore stays shared with the rest of the form.
        /// </summary>
        void BuildActivity(Panel p)
        {
            Label(p, "Journal d’activité", 2, 3, 770, 38, 20, fg, true);
            Label(p, "Résultats des analyses, nettoyages et ouvertures d’outils constructeur.", 4, 45, 790, 27, 10, muted, false);
            var card = Card(p, 2, 86, 810, 470);
            activity.Location = new Point(14, 14);
            activity.Size = new Size(780, 438);
            activity.BackColor = panel2;
            activity.ForeColor = fg;
            activity.BorderStyle = BorderStyle.None;
            activity.Font = new Font("Segoe UI", 9.5f);
            card.Controls.Add(activity);
            // The clear button is added to the page, not to the card. The card ends at y 556 (86 +
            // 470), so the button at y 575 sits just below it.
            var clear = Action(p, "EFFACER LE JOURNAL", 2, 575, 200, 38, false);
            // Clearing only empties the displayed items. Nothing else is reset here.
            clear.Click += (_, __) => activity.Items.Clear();
        }

        /// <summary>
        /// Lays out the antivirus page around Microsoft Defender: a status card with a refresh
        /// button, a card with three scan and update buttons, and a note card. Every button hands
        /// off to RefreshDefenderStatus, RunDefenderAction or OpenUri.
        /// </summary>
        void BuildSecurity(Panel p)
        {
            Label(p, "Protection antivirus légère", 2, 3, 790, 38, 20, fg, true);
            Label(p, "Répar’Boost s’appuie sur Microsoft Defender, déjà intégré à Windows.", 4, 45, 790, 27, 10, muted, false);

            // Defender status
            var state = Card(p, 2, 86, 810, 150);
            Label(state, "PROTECTION EN TEMPS RÉEL", 18, 16, 400, 21, 9, green, true);
            // defenderStatus is shared by two methods. RefreshDefenderStatus writes the state
            // summary into it and RunDefenderAction writes scan outcomes, so both kinds of
            // feedback appear in this one label.
            defenderStatus = Label(state, "Clique sur Actualiser pour vérifier l’état de Defender.", 18, 51, 760, 48, 11, fg, true);
            var refresh = Action(state, "ACTUALISER L’ÉTAT", 18, 103, 190, 34, true);
            // The handler is async and awaits the PowerShell work, so the window keeps responding
            // during the query. Nothing is read from Defender when the page is built.
            refresh.Click += async (_, __) => await RefreshDefenderStatus();

            // Defender scans
            var scans = Card(p, 2, 253, 810, 158);
            Label(scans, "ANALYSES ET SIGNATURES", 18, 15, 760, 20, 9, cyan, true);
            Label(scans, "Lance une analyse à ta demande ; Defender assure la protection en arrière-plan.", 18, 44, 770, 34, 9.5f, fg, false);
            var quick = Action(scans, "ANALYSE RAPIDE", 18, 92, 190, 39, true);
            // Each scan button passes a fixed cmdlet line together with a French description. The
            // description is reused in the confirmation box, the log lines and the status text.
            quick.Click += async (_, __) => await RunDefenderAction("Start-MpScan -ScanType QuickScan", "Analyse rapide");
            var full = Action(scans, "ANALYSE COMPLÈTE", 222, 92, 205, 39, false);
            full.Click += async (_, __) => await RunDefenderAction("Start-MpScan -ScanType FullScan", "Analyse complète");
            var update = Action(scans, "METTRE À JOUR", 441, 92, 185, 39, false);
            update.Click += async (_, __) => await RunDefenderAction("Update-MpSignature", "Mise à jour des signatures");

            var note = Card(p, 2, 428, 810, 111);
            Label(note, "POURQUOI CE CHOIX ?", 18, 15, 760, 20, 9, green, true);
            Label(note, "Un second antivirus peut ralentir le PC. Répar’Boost ne désactive jamais Defender. Pour régler la protection, ouvre Sécurité Windows.", 18, 46, 770, 50, 10, fg, false);
            var open = Action(p, "OUVRIR SÉCURITÉ WINDOWS", 2, 565, 250, 38, false);
            // The windowsdefender: URI scheme makes Windows open its own security app instead of a
            // page inside this form.
            open.Click += (_, __) => OpenUri("windowsdefender:");
        }

        /// <summary>
        /// Asks PowerShell for one compressed JSON object with five fields and parses it.
        /// Protection counts as active only when both real-time protection and the antivirus engine
        /// report enabled.
        /// </summary>
        async Task RefreshDefenderStatus()
        {
            // The placeholder text and neutral colour are set before the await, so an earlier
            // green or orange result does not linger while the query runs.
            defenderStatus.Text = "Lecture de l’état de Defender…"; defenderStatus.ForeColor = fg;
            try
            {
                // The signature date is formatted inside PowerShell as dd/MM/yyyy HH:mm. The quick
                // and full scan ages are shown below as day counts.
                var output = await Task.Run(() => RunPowerShell("$s=Get-MpComputerStatus; [pscustomobject]@{RealTime=$s.RealTimeProtectionEnabled; Antivirus=$s.AntivirusEnabled; Signature=$s.AntivirusSignatureLastUpdated.ToString('dd/MM/yyyy HH:mm'); Quick=$s.QuickScanAge; Full=$s.FullScanAge} | ConvertTo-Json -Compress"));
                // For a JSON object, DeserializeObject yields a dictionary, so the dynamic indexer
                // reads each property by name. Output that is empty or not in the expected shape
                // ends in the catch block.
                dynamic info = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(output);
                // Example: RealTime true with Antivirus false gives protectedPc false, so the
                // label shows the orange "à vérifier" text.
                bool protectedPc = Convert.ToBoolean(info["RealTime"]) && Convert.ToBoolean(info["Antivirus"]);
                defenderStatus.Text = (protectedPc ? "Protection active" : "Protection à vérifier") + "\nDernière signature : " + info["Signature"] + " · Analyse rapide : il y a " + info["Quick"] + " j · Analyse complète : il y a " + info["Full"] + " j";
                defenderStatus.ForeColor = protectedPc ? green : Color.FromArgb(245, 190, 120);
                Log(protectedPc ? "Microsoft Defender est actif." : "Microsoft Defender doit être vérifié dans Sécurité Windows.");
            }
            catch (Exception ex)
            {
                // Any failure, from a non-zero PowerShell exit to a parse error, lands here and
                // leaves the label orange.
                defenderStatus.Text = "État indisponible sans outil Defender.";
                defenderStatus.ForeColor = Color.FromArgb(245, 190, 120);
                Log("Défini vérifié : " + ex.Message);
            }
        }

        /// <summary>
        /// Confirms with the user, then runs the given cmdlet line through RunPowerShell on a
        /// worker thread. The await completes only once the PowerShell process has exited, while
        /// the window stays usable.
        /// </summary>
        async Task RunDefenderAction(string command, string description)
        {
            var confirm = MessageBox.Show(this, description + " n’arrête pas l’ordinateur. Continuer maintenant ?", "Defender", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
            // Any answer other than OK, including closing the box, counts as a cancel and only
            // writes a log line.
            if (confirm != DialogResult.OK) { Log(description + " annulée."); return;}
            // After success, the status text only says the job was started and tells the user to
            // refresh later for the new state.
            try { await Task.Run(() => RunPowerShell(command)); Log(description + " lancée avec Defender."); defenderStatus.Text = description + " lancée avec succès. Actualise l’état dans quelques instants."; }
            catch (Exception ex) { Log(description + " : " + ex.Message); defenderStatus.Text = "Opération Defender impossible. Ouvre Sécurité Windows si un message est affiché."; defenderStatus.ForeColor = Color.FromArgb(245, 190, 120); }
        }

        /// <summary>
        /// Runs one command in a hidden Windows PowerShell started without a profile from the
        /// system folder, and returns its standard output as text. The method blocks until the
        /// process exits, so callers wrap it in Task.Run.
        /// </summary>
        static string RunPowerShell(string command)
        {
            // Builds an absolute path from the system folder rather than looking powershell.exe up
            // on PATH.
            string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            using (var process = Process.Start(new ProcessStartInfo
            {
                FileName = powerShell,
                Arguments = "-NoLogo -NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy RemoteSigned -Command \"" + command.Replace("\"", "`\"") + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            }))
            {
                // Both streams are read to the end before WaitForExit, so the returned text is
                // complete by the time the exit code is checked.
                var output = process.StandardOutput.ReadToEnd();
                var error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit becomes an InvalidOperationException. It carries the trimmed
                // error text, or the exit code when stderr is blank, and callers catch it and log
                // its message.
                if (process.ExitCode != 0) throw new InvalidOperationException(string.IsNullOrWhiteSpace(error) ? "PowerShell a retourné le code " + process.ExitCode : error.Trim());
                return output;
            }
        }

        /// <summary>
        /// Clears the old results, runs the one-second collection on a worker thread and shows the
        /// report. hasPerformanceReport stays false if the collection throws, because only
        /// DisplayPerformanceReport sets it back to true.
        /// </summary>
        async Task RunPerformanceDiagnostic()
        {

            hasPerformanceReport = false;

            // The list is emptied before the wait, so old rows are not visible during the
            // measurement.
            processList.Items.Clear();

            perfAdvice.Text = "Mesure en cours pendant environ une seconde…";

            try
            {

                // CollectPerformanceReport sleeps for one second between its two snapshots, which
                // is why it must run inside Task.Run.
                var report = await Task.Run(() => CollectPerformanceReport());

                DisplayPerformanceReport(report);

            }
            catch (Exception ex)
            {

                // The failure shows only in the advice label and the log. The process list stays
                // empty.
                perfAdvice.Text = "Le diagnostic a été interrompu sans modifier ton système.";

                Log("Diagnostic performances : " + ex.Message);

            }

        }



        /// <summary>
        /// Fills the process list with the report's order. Each row's Tag holds the process id, and
        /// the hint is shown only when the list is empty. This also writes a log line.
        /// </summary>
        void DisplayPerformanceReport(PerformanceReport report)
        {

            // Cleared again here because OptimizeCpuRam calls this method directly, without the
            // clearing that RunPerformanceDiagnostic does first.
            processList.Items.Clear();

            hasPerformanceReport = true;

            foreach (var process in report.Processes)
            {

                // Rows follow the order of report.Processes, which CollectPerformanceReport sorts
                // by CPU and then by memory, both descending.
                var row = new ListViewItem(process.Name);

                row.ForeColor = fg;

                // CPU is shown with one decimal in the current culture. For example, 12.345 gives
                // "12.3%" or "12,3%" depending on the decimal separator.
                row.SubItems.Add(process.CpuPercent.ToString("N1") + "%");

                row.SubItems.Add(Bytes(process.Memory));

                // The id is boxed into Tag as an int, so anything reading it back must unbox it as
                // int.
                row.Tag = process.Id;

                processList.Items.Add(row);

            }

            // The hint label can be null, so it is only touched after this check.
            if (processListHint != null)
            {

                processListHint.Visible = report.Processes.Count == 0;

                if (processListHint.Visible)
                    processListHint.Text = "Aucune application à afficher pour le moment.";

            }

            perfAdvice.Text = report.Advice;

            // Example: CPU 42.6, RAM 71.2 and no GPU value log as "CPU 43 %, RAM 71 %, GPU non
            // disponible.", since N0 rounds to whole numbers.
            Log(

                string.Format(
                    "Diagnostic performances : CPU {0:N0} %, RAM {1:N0} %, GPU {2}.",
                    report.CpuPercent,
                    report.RamPercent,
                    report.Gpu3D.HasValue
                        ? report.Gpu3D.Value.ToString("N0") + "%"
                        : "non disponible"
                )
            );

        }

        /// <summary>
        /// Runs the whole close flow: a fresh report, the candidate search, the user's selection, a
        /// normal close request for each chosen application, a summary, and a new diagnostic so the
        /// list shows what is still running.
        /// </summary>
        async Task OptimizeCpuRam()
        {

            perfAdvice.Text = "Analyse des applications en cours d'utilisation…";

            PerformanceReport report;

            try
            {

                // A fresh report is taken rather than reusing the one on screen, so ids and usage
                // figures are only about a second old when candidates are built.
                report = await Task.Run(() => CollectPerformanceReport());

                DisplayPerformanceReport(report);

            }
            catch (Exception ex)
            {

                perfAdvice.Text = "Impossible d'analyser les applications. Aucune fermeture n'a été effectuée.";

                Log("Optimisation CPU/RAM : " + ex.Message);

                // Returning here guarantees that nothing is closed when the analysis failed.
                return;

            }

            // FindBoostCandidates opens each listed process again. It runs here on the calling
            // thread, not inside Task.Run.
            var candidates = FindBoostCandidates(report);

            if (candidates.Count == 0)
            {

                perfAdvice.Text =
                    "Aucune application très consommatrice à proposer. Ferme manuellement les jeux, navigateurs ou logiciels lourds pour libérer plus de ressources.";

                Log("Optimisation CPU/RAM : aucune application consommatrice détectée.");

                return;

            }

            // An empty result means either that the dialog was cancelled or that nothing was
            // ticked. Both cases are reported the same way.
            var selected = ChooseBoostCandidates(candidates);

            if (selected.Count == 0)
            {

                perfAdvice.Text =
                    "Optimisation annulée. Aucune application n'a été fermée.";

                Log("Optimisation CPU/RAM : annulée par l'utilisateur.");

                return;

            }

            // Counts each item whose close block finished without throwing. This includes
            // applications that had already exited or whose id no longer existed.
            int success = 0;

            var errors = new List<string>();

            foreach (var item in selected)
            {

                string name = item.Usage.Name;

                // The label is updated before each await, so the user sees which application is
                // being waited on. The ellipsis is appended as a char.
                perfAdvice.Text =
                    "Demande de fermeture normale de " + name + '…';

                try
                {

                    // The lookup and the wait of up to five seconds run on a worker thread, so the
                    // window keeps painting in the meantime.
                    await Task.Run(() =>
                    {

                        // Each process is looked up again by id right before closing, and its name
                        // is checked, because the id may have been reused while the dialog was
                        // open. An id no longer running means the application already exited.
                        Process process;
                        try { process = Process.GetProcessById(item.Usage.Id); }
                        catch (ArgumentException) { return; }
                        using (process)
                        {

                            if (!string.Equals(
                                    process.ProcessName,
                                    item.Usage.Name,
                                    StringComparison.OrdinalIgnoreCase))
                            {
                                throw new InvalidOperationException(
                                    "L'application a été remplacée depuis l'affichage de la liste.");
                            }

                            if (process.HasExited)
                                return;

                            // CloseMainWindow only posts a close request to the main window and
                            // returns false when it cannot be sent, for instance when there is no
                            // main window. No process is ever killed here.
                            if (!process.CloseMainWindow())
                                throw new InvalidOperationException(
                                    "l'application n'a pas pu être fermée normalement.");

                            // An application that shows a save prompt or ignores the request is
                            // left running after 5000 ms and reported as too slow.
                            if (!process.WaitForExit(5000))
                                throw new TimeoutException(
                                    "réponse de fermeture trop lente, elle a été laissée ouverte.");

                        }

                    });

                    success++;

                    Log("Optimisation CPU/RAM : fermeture normale de " + name);

                }
                catch (Exception ex)
                {

                    // Errors are collected per application and do not stop the loop, so later
                    // selections are still attempted.
                    errors.Add(name + " : " + ex.Message);

                }

            }

            // The summary shows only the success count. Failures show up only in the log line
            // below.
            perfAdvice.Text =
                string.Format(

                    "{0} application(s) fermée(s) normalement. Aucune application n'a été forcée. Ferme toute application non enregistrée avant de prolonger l'opération supplémentaires.",

                    success

                );

            if (errors.Count > 0)
                errors[0] = "nous n'avons pas pu fermer certains logiciels.";

            Log(

                "Optimisation CPU/RAM : " +
                success +
                " application(s) fermée(s)." +
                (errors.Count > 0 ? " :" + errors[0] : "")

            );

            // Measuring again takes about another second and refills the process list with what is
            // still running.
            await RunPerformanceDiagnostic();

        }



        /// <summary>
        /// Builds the list offered for closing: it skips this process, protected names, processes
        /// whose id now maps to a different name, windowless or hung processes, and processes that
        /// cannot be opened. It then ranks by score, drops those FilterBoostCandidates drops, and
        /// keeps at most 10.
        /// </summary>
        List<BoostCandidate> FindBoostCandidates(PerformanceReport report)
        {

            var candidates = new List<BoostCandidate>();

            // The own process id is read once, so this tool never offers to close itself.
            int currentId = Process.GetCurrentProcess().Id;

            foreach (var usage in report.Processes)
            {

                if (usage.Id == currentId ||
                    IsProtectedApplication(usage.Name))
                {
                    continue;
                }

                try
                {

                    // GetProcessById throws when the id is gone. The empty catch below turns that,
                    // and any error while reading the window properties, into a silent skip of
                    // this entry.
                    using (var process = Process.GetProcessById(usage.Id))
                    {

                        if (!string.Equals(
                                process.ProcessName,
                                usage.Name,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Later, CloseMainWindow can only act on a process that has a main window
                        // and processes its messages, so offering any other process would lead to
                        // a failed close.
                        if (process.MainWindowHandle == IntPtr.Zero ||
                            !process.Responding)
                        {
                            continue;
                        }

                        // Falls back to the process name when the window caption is empty or made
                        // only of spaces; otherwise the caption is trimmed.
                        string title =
                            string.IsNullOrWhiteSpace(process.MainWindowTitle)
                            ? process.ProcessName
                            : process.MainWindowTitle.Trim();

                        candidates.Add(

                            new BoostCandidate
                            {

                                Usage = usage,

                                WindowTitle = title

                            }
                        );

                    }

                }
                catch
                {
                }

            }

            // The score is CPU percent times ten plus one point per 52,428,800 bytes (50 MiB).
            // Example: 4 % CPU with 1 GiB scores 40 + 20.48 = 60.48, ahead of 0 % with 2 GiB at
            // 40.96. Comparing b to a puts the highest score first.
            candidates.Sort(delegate (
                BoostCandidate a,
                BoostCandidate b)
            {

                double aScore =
                    a.Usage.CpuPercent * 10 +
                    (a.Usage.Memory / 52428800.0);

                double bScore =
                    b.Usage.CpuPercent * 10 +
                    (b.Usage.Memory / 52428800.0);

                return bScore.CompareTo(aScore);

            });

            candidates = FilterBoostCandidates(candidates);

            // RemoveRange keeps indices 0 to 9, which are the ten best scores after filtering.
            if (candidates.Count > 10)
                candidates.RemoveRange(
                    10,
                    candidates.Count - 10);

            return candidates;
        }

        /// <summary>
        /// Drops candidates under 3 % CPU and under 700 MiB of memory; only one of the two
        /// thresholds needs to be reached to stay in the list. This runs before the top-10 cut, so
        /// lighter applications cannot push one that reaches a threshold out of the list.
        /// </summary>
        List<BoostCandidate> FilterBoostCandidates(List<BoostCandidate> candidates)
        {
            var filtered = new List<BoostCandidate>();

            foreach (var candidate in candidates)
            {

                // The memory threshold is 734,003,200 bytes. Example: 2.5 % CPU with 800 MiB stays
                // because its memory reaches the limit, while 2.5 % CPU with 400 MiB is dropped.
                if (candidate.Usage.CpuPercent < 3 &&
                    candidate.Usage.Memory < 700L * 1024L * 1024L)
                {

                    continue;

                }

                filtered.Add(candidate);
            }

            return filtered;
        }

        /// <summary>
        /// Shows a modal checklist of the candidates and returns the ones the user ticked. An empty
        /// list covers Cancel, closing the window, and confirming with nothing ticked.
        /// </summary>
        List<BoostCandidate> ChooseBoostCandidates(
            List<BoostCandidate> candidates)
        {

            var selected = new List<BoostCandidate>();

            // The using block disposes the dialog together with its child controls once the ticked
            // indices have been read.
            using (Form dialog = new Form())
            {

                dialog.Text =
                    "Choisir les applications à fermer";

                dialog.StartPosition =
                    FormStartPosition.CenterParent;

                dialog.FormBorderStyle =
                    FormBorderStyle.FixedDialog;

                dialog.MinimizeBox = false;

                dialog.MaximizeBox = false;

                dialog.ShowInTaskbar = false;

                dialog.BackColor = bg;

                dialog.ForeColor = fg;

                dialog.Font =
                    new Font("Segoe UI", 9.5f);

                dialog.ClientSize =
                    new Size(650, 455);

                Label title =
                    new Label();

                title.AutoSize = false;

                title.Location =
                    new Point(20, 16);

                title.Size =
                    new Size(610, 26);

                title.Text =
                    "Applications les plus chargées";

                title.ForeColor = cyan;

                title.Font =
                    new Font(
                        "Segoe UI",
                        14,
                        FontStyle.Bold);

                dialog.Controls.Add(title);

                Label explanation =
                    new Label();

                explanation.AutoSize = false;

                explanation.Location =
                    new Point(20, 48);

                explanation.Size =
                    new Size(610, 40);

                explanation.Text =
                    "Coche uniquement les logiciels que tu veux fermer. " +
                    "La fermeture est normale et ne force pas l’arrêt.";

                explanation.ForeColor = fg;

                explanation.Font =
                    new Font("Segoe UI", 9.5f);

                dialog.Controls.Add(explanation);

                var list =
                    new CheckedListBox();

                list.Location =
                    new Point(20, 96);

                list.Size =
                    new Size(610, 270);

                // CheckOnClick toggles an item with a single click, instead of needing one click
                // to select and another to tick.
                list.CheckOnClick = true;

                list.HorizontalScrollbar = true;

                list.BorderStyle =
                    BorderStyle.FixedSingle;

                list.BackColor = panel2;

                list.ForeColor = fg;

                list.Font =
                    new Font("Segoe UI", 9.5f);

                // Items are added in the same order as candidates. That order is what lets each
                // checked index map straight back to candidates[index] below.
                foreach (var candidate in candidates)
                {

                    list.Items.Add(

                        candidate.Usage.Name +

                        "  ·  CPU " +

                        candidate.Usage.CpuPercent.ToString("N1") +

                        "%  ·  RAM " +

                        Bytes(candidate.Usage.Memory)

                    );

                }

                dialog.Controls.Add(list);

                Label warning =
                    new Label();

                warning.AutoSize = false;

                warning.Location =
                    new Point(20, 374);

                warning.Size =
                    new Size(610, 38);

                warning.Text =
                    "Enregistre ton travail. Fermer un navigateur peut " +
                    "fermer toutes ses fenêtres et tous ses onglets.";

                warning.ForeColor =
                    Color.FromArgb(245, 190, 120);

                warning.Font =
                    new Font("Segoe UI", 9f);

                dialog.Controls.Add(warning);

                Button cancel =
                    new Button();

                cancel.Text = "Annuler";

                cancel.Location =
                    new Point(390, 420);

                cancel.Size =
                    new Size(110, 28);

                // Because this button has a DialogResult, clicking it closes the modal dialog with
                // Cancel and no handler is needed.
                cancel.DialogResult =
                    DialogResult.Cancel;

                cancel.FlatStyle =
                    FlatStyle.Flat;

                cancel.BackColor = panel2;

                cancel.ForeColor = fg;

                cancel.Font =
                    new Font("Segoe UI", 9f);

                dialog.Controls.Add(cancel);

                Button confirm =
                    new Button();

                confirm.Text =
                    "Fermer la sélection";

                confirm.Location =
                    new Point(510, 420);

                confirm.Size =
                    new Size(120, 28);

                confirm.FlatStyle =
                    FlatStyle.Flat;

                confirm.BackColor =
                    Color.FromArgb(
                        25,
                        101,
                        120);

                confirm.ForeColor =
                    Color.White;

                confirm.Font =
                    new Font(
                        "Segoe UI",
                        9f,
                        FontStyle.Bold);

                // Assigning DialogResult on the form ends ShowDialog with OK. The confirm button
                // itself has no DialogResult, so this handler is what closes the dialog.
                confirm.Click += delegate
                {

                    dialog.DialogResult =
                        DialogResult.OK;

                };

                dialog.Controls.Add(confirm);

                // Escape triggers the cancel button and Enter triggers the confirm button.
                dialog.CancelButton =
                    cancel;

                dialog.AcceptButton =
                    confirm;

                // ShowDialog(this) blocks until the dialog closes and centres it on the main form.
                // Any result other than OK returns the list while it is still empty.
                if (dialog.ShowDialog(this) !=
                    DialogResult.OK)
                {
                    return selected;
                }

                foreach (int index in
                    list.CheckedIndices)
                {

                    // The bounds check guards the direct index into candidates.
                    if (index >= 0 &&
                        index < candidates.Count)
                    {

                        selected.Add(
                            candidates[index]);

                    }

                }
            }

            return selected;

        }


        /// <summary>
        /// Decides from the name alone, ignoring case, whether a process must never be offered for
        /// closing.
        /// </summary>
        static bool IsProtectedApplication(string name)
        {

            // These names match only exactly, as ProcessName reports them without an extension.
            // For example, "SVCHOST" matches "svchost", but "svchost2" does not.
            string[] protectedNames =
            {

                "System",
                "Registry",
                "Idle",
                "csrss",
                "wininit",
                "services",
                "lsass",
                "svchost",
                "winlogon",
                "smss",
                "dwm",
                "explorer",
                "fontdrvhost",
                "taskmgr",
                "BrimetroBoostPC"

            };

            // A null or blank name counts as protected, so unnamed entries are never offered.
            if (string.IsNullOrWhiteSpace(name))
                return true;

            // The prefix checks also catch any name that merely begins with one of these two
            // strings, such as one with a suffix.
            if (name.StartsWith(
                    "ReparBoost",
                    StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith(
                    "BrimetroBoostPC",
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            foreach (string protectedName in protectedNames)
            {

                if (string.Equals(
                        name,
                        protectedName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

            }

            return false;

        }

        /// <summary>
        /// Collects a live sample off the UI thread and hands each value to its gauge; a failure
        /// is only logged.
        /// </summary>
        async Task RefreshLivePerformance()
        {

            LivePerformanceSample sample;

            try
            {

                sample =
                    await Task.Run(() => CollectLivePerformanceSample());

            }
            catch (Exception ex)
            {

                Log("Données de température indisponibles : " +
                    ex.Message);

                return;
            }

            // CPU passes null while no CPU delta exists yet, so the gauge shows the measuring
            // text. The thermal zone only changes the note; for example, 30.05 shows as
            // "Température 30 °C".
            ShowGauge(cpuLiveGauge, sample.CpuAvailable ? sample.CpuPercent : (double?)null, sample.ThermalZoneCelsius.HasValue ? "Température " + sample.ThermalZoneCelsius.Value.ToString("N0") + " °C" : "Sans capteur de température", "Mesure en cours…");
            ShowGauge(memoryLiveGauge, sample.MemoryAvailable ? sample.MemoryPercent : (double?)null, "Mémoire physique", "Compteur indisponible");
            ShowGauge(gpuLiveGauge, sample.GpuPercent, "Moteur 3D le plus chargé", "Capteur GPU indisponible");
            ShowGauge(diskActivityLiveGauge, sample.DiskActivityPercent, "Temps d’activité", "Compteur indisponible");
            // The storage gauge reading is the used share of the system drive, while its note
            // shows the free bytes.
            ShowGauge(diskStorageLiveGauge, sample.DiskStorageAvailable ? sample.DiskStoragePercent : (double?)null, Bytes(sample.DiskFree) + " libres", "Volume système illisible");
        }

        /// <summary>
        /// Shows a 0–100 reading such as "42 %", or the reason when the value is missing.
        /// </summary>
        static void ShowGauge(TachometerGauge gauge, double? percent, string note, string missing)
        {
            // The maximum is always 100, so callers must pass percentages, not raw counts.
            if (percent.HasValue) gauge.SetReading(percent.Value, 100, percent.Value.ToString("N0") + " %", note);
            else gauge.SetUnavailable(missing);
        }



        /// <summary>
        /// Takes one quick reading of CPU, memory, system drive usage, disk activity, 3D GPU load
        /// and the hottest thermal zone, without sleeping. Each source has its own guard or check,
        /// so one failing source leaves only its own fields unset. CPU load is measured against the
        /// times stored by the previous call.
        /// </summary>
        LivePerformanceSample CollectLivePerformanceSample()
        {

            var sample = new LivePerformanceSample();

            NativeFileTime idleTime;

            NativeFileTime kernelTime;

            NativeFileTime userTime;

            // GetSystemTimes returns cumulative idle, kernel and user times, so a single call
            // holds no load figure on its own.
            bool hasCpuTimes =
                GetSystemTimes(

                    out idleTime,

                    out kernelTime,

                    out userTime

                );

            if (hasCpuTimes)
            {

                ulong idle = idleTime.ToUInt64();

                ulong kernel = kernelTime.ToUInt64();

                ulong user = userTime.ToUInt64();

                // The delta is used only when a previous sample exists and no counter went
                // backwards. Otherwise this call only seeds the fields, so the first call leaves
                // CpuAvailable false.
                if (havePreviousCpuSample &&
                    idle >= previousCpuIdle &&
                    kernel >= previousCpuKernel &&
                    user >= previousCpuUser)
                {

                    // Kernel time includes idle time, so busy time is kernel plus user minus idle.
                    // Example: idle +600, kernel +800 and user +200 give a total of 1000, and
                    // (1000 − 600) × 100 / 1000 = 40 %.
                    ulong idleDelta =
                        idle - previousCpuIdle;

                    ulong totalDelta =
                        (kernel - previousCpuKernel) +
                        (user - previousCpuUser);

                    // Math.Min(totalDelta, idleDelta) stops the unsigned subtraction from wrapping
                    // around when the idle delta exceeds the total.
                    sample.CpuPercent =

                        totalDelta == 0

                            ? 0

                            : Math.Max(

                                0,

                                Math.Min(
                                    100,

                                    ((totalDelta -

                                        Math.Min(

                                            totalDelta,

                                            idleDelta

                                        ))

                                        * 100.0)


                                    /


                                    totalDelta

                                )
                            );

                    sample.CpuAvailable = true;

                }

                // The new counters are stored even when the delta was rejected, so the next call
                // can measure again after a counter goes back.
                previousCpuIdle = idle;

                previousCpuKernel = kernel;

                previousCpuUser = user;

                havePreviousCpuSample = true;

            }

            NativeMemoryStatus memoryStatus =
                new NativeMemoryStatus();

            // GlobalMemoryStatusEx requires the length field to be set to the structure size
            // before the call.
            memoryStatus.Length =
                (uint)Marshal.SizeOf(
                    typeof(NativeMemoryStatus));

            if (GlobalMemoryStatusEx(
                    ref memoryStatus))
            {

                // MemoryLoad is already a percentage of physical memory in use. The clamp keeps it
                // within 0 to 100.
                sample.MemoryPercent =

                    Math.Max(
                        0u,

                        Math.Min(
                            100u,

                            memoryStatus.MemoryLoad
                        )
                    );

                sample.MemoryAvailable = true;

            }

            try
            {

                // The system drive is the root of the system directory; for example,
                // C:\Windows\System32 gives C:\.
                DriveInfo drive =

                    new DriveInfo(


                        Path.GetPathRoot(
                            Environment.SystemDirectory)


                    );

                sample.DiskFree =
                    drive.AvailableFreeSpace;

                sample.DiskTotal =
                    drive.TotalSize;

                // Stored as the used share. Example: 500 GB total with 125 GB available gives 100
                // × 375 / 500 = 75 %.
                sample.DiskStoragePercent =

                    drive.TotalSize <= 0

                        ? 0

                        : 100.0 *

                          (drive.TotalSize -
                           drive.AvailableFreeSpace)

                          / drive.TotalSize;

                sample.DiskStorageAvailable =

                    drive.TotalSize > 0;

            }
            catch
            {

                // Any drive error marks the storage gauge unavailable instead of failing the whole
                // sample.
                sample.DiskStorageAvailable = false;

            }

            try
            {

                // The value -1 means no 3D engine reading has been accepted yet. The largest
                // parsed value, capped at 100, replaces it.
                double gpuPercent = -1;

                // The GPU engine counter class has one instance per engine. The loop keeps only
                // names containing engtype_3D and takes the maximum, so the result is the busiest
                // 3D engine, not a sum.
                using (ManagementObjectSearcher gpuSearch =
                       new ManagementObjectSearcher(

                        "root\\CIMV2",


                        "SELECT Name,UtilizationPercentage FROM "

                        + "Win32_PerfFormattedData_"

                        + "GPUPerformanceCounters_GPUEngine")



                       )
                {

                    foreach (ManagementObject engine in
                             gpuSearch.Get())
                    {



                        string engineName =

                            Convert.ToString(
                                engine["Name"]);



                        if (engineName
                                .IndexOf(

                                    "engtype_3D",

                                    StringComparison

                                        .OrdinalIgnoreCase

                                )

                            < 0)
                        {

                            continue;

                        }



                        double value;



                        // The value is parsed from its string form with the current culture. An
                        // instance whose value does not parse is skipped.
                        if (double.TryParse(

                                Convert.ToString(

                                    engine[

                                        "UtilizationPercentage"]),



                                out value))
                        {

                            gpuPercent =

                                Math.Max(

                                    gpuPercent,


                                    Math.Min(

                                        100,

                                        value

                                    )
                                );

                        }

                    }

                }



                // When no matching counter exists, GpuPercent stays null and the gauge shows it as
                // unavailable.
                if (gpuPercent >= 0)
                {

                    sample.GpuPercent =

                        Math.Max(

                            0,


                            Math.Min(

                                100,

                                gpuPercent

                            )
                        );

                }

            }
            catch
            {

                // Any WMI failure also leaves the GPU load null.
                sample.GpuPercent = null;

            }

            try
            {

                // The same -1 marker is used here, meaning no disk value has been parsed yet.
                double diskActivity = -1;

                using (ManagementObjectSearcher diskSearch =
                       new ManagementObjectSearcher(

                        "root\\CIMV2",


                        "SELECT Name,PercentDiskTime "

                        + "FROM "

                        + "Win32_PerfFormattedData_"

                        + "PerfDisk_PhysicalDisk")



                       )
                {

                    foreach (ManagementObject disk in
                             diskSearch.Get())
                    {



                        double value;



                        if (!double.TryParse(

                                Convert.ToString(

                                    disk["PercentDiskTime"]),



                                out value))
                        {

                            continue;

                        }



                        string name =

                            Convert.ToString(

                                disk["Name"]);



                        // The _Total instance, when present, wins and ends the loop; until it
                        // appears, the busiest single disk is kept. Example: disks at 30 and 70
                        // followed by _Total at 50 give 50.
                        if (string.Equals(

                                name,


                                "_Total",


                                StringComparison

                                    .OrdinalIgnoreCase

                            ))
                        {

                            diskActivity =
                                value;

                            break;

                        }



                        diskActivity =

                            Math.Max(

                                diskActivity,

                                value

                            );

                    }

                }



                if (diskActivity >= 0)
                {

                    // Clamped to the gauge range, so a reading of 130 shows as 100.
                    sample.DiskActivityPercent =

                        Math.Max(

                            0,


                            Math.Min(

                                100,

                                diskActivity

                            )
                        );

                }

            }
            catch
            {

                sample.DiskActivityPercent = null;

            }





            try
            {

                double highestThermal =
                    double.NaN;

                // Thermal zones come from the root\WMI namespace and are read as tenths of a
                // kelvin.
                using (ManagementObjectSearcher thermalSearch =
                       new ManagementObjectSearcher(


                        "root\\WMI",


                        "SELECT CurrentTemperature FROM "


                            + "MSAcpi_ThermalZoneTemperature"

                       ))
                {

                    foreach (ManagementObject zone in
                             thermalSearch.Get())
                    {



                        double tenthsKelvin;



                        if (!double.TryParse(

                                Convert.ToString(

                                    zone[

                                        "CurrentTemperature"]),



                                out tenthsKelvin))
                        {

                            continue;

                        }



                        // Example: 3032 gives 303.2 K − 273.15 = 30.05 °C.
                        double celsius =

                            tenthsKelvin / 10.0

                            - 273.15;



                        // Readings outside −20 to 150 °C are skipped as implausible.
                        if (celsius < -20 ||

                            celsius > 150)
                        {

                            continue;

                        }



                        // NaN means no zone has been accepted yet. The first valid zone is taken,
                        // and later ones replace it only if they are hotter.
                        if (double.IsNaN(

                                highestThermal) ||

                            celsius

                                >

                            highestThermal)
                        {

                            highestThermal =
                                celsius;

                        }

                    }

                }



                if (!double.IsNaN(

                        highestThermal))
                {

                    sample

                        .ThermalZoneCelsius =

                        highestThermal;

                }

            }
            catch
            {

                // Any failure here leaves the temperature null, so the CPU gauge shows its
                // no-sensor note.
                sample

                    .ThermalZoneCelsius = null;

            }

            return sample;

        }





        /// <summary>
        /// Builds a full report by placing a one-second sleep between two snapshots of system CPU
        /// times and of all processes, then adds memory, system drive and 3D GPU readings and
        /// converts process CPU ticks to percentages. It blocks for about a second. A memory query
        /// failure propagates to the caller, while disk and GPU failures are absorbed.
        /// </summary>
        PerformanceReport CollectPerformanceReport()
        {



            var report =
                new PerformanceReport();



            NativeFileTime cpuIdleStart;



            NativeFileTime cpuKernelStart;



            NativeFileTime cpuUserStart;



            // The start and end times are taken right around the sleep, so system CPU covers the
            // same window as the process deltas.
            bool hasCpuStart =
                GetSystemTimes(

                    out cpuIdleStart,


                    out cpuKernelStart,


                    out cpuUserStart

                );





            // CaptureProcesses returns samples keyed by process id. Matching ids between the two
            // snapshots gives each process its CPU delta.
            Dictionary<int, ProcessSample> firstSample =

                CaptureProcesses();





            // The stopwatch measures the real interval, which can run past 1000 ms, and that
            // interval is the divisor for process CPU.
            Stopwatch sampleClock =

                Stopwatch.StartNew();





            System.Threading.Thread.Sleep(

                1000

            );





            sampleClock.Stop();





            NativeFileTime cpuIdleEnd;



            NativeFileTime cpuKernelEnd;



            NativeFileTime cpuUserEnd;



            bool hasCpuEnd =
                GetSystemTimes(

                    out cpuIdleEnd,


                    out cpuKernelEnd,


                    out cpuUserEnd

                );





            Dictionary<int, ProcessSample> secondSample =

                CaptureProcesses();





            // CPU stays unavailable unless both GetSystemTimes calls succeeded.
            if (hasCpuStart && hasCpuEnd)
            {



                report.CpuAvailable =
                    true;





                // Same busy formula as the live sample. Example: kernel +8,000,000, user
                // +2,000,000 and idle +6,000,000 give (10,000,000 − 6,000,000) × 100 / 10,000,000
                // = 40 %.
                ulong totalActive =

                    (cpuKernelEnd.ToUInt64() -
                     cpuKernelStart.ToUInt64())
                    +


                    (cpuUserEnd.ToUInt64() -
                     cpuUserStart.ToUInt64());





                ulong totalIdle =

                    cpuIdleEnd.ToUInt64() -
                    cpuIdleStart.ToUInt64();





                report.CpuPercent =

                    totalActive == 0

                        ? 0

                        : Math.Max(

                            0,


                            Math.Min(

                                100,


                                ((totalActive -

                                  Math.Min(


                                    totalActive,


                                    totalIdle

                                 )) * 100.0)

                                /


                                totalActive

                            )
                        );

            }





            // This query uses the default namespace and is not inside a try, so a WMI error here
            // ends the whole report and reaches the caller's catch block.
            using (ManagementObjectSearcher searcher =
                   new ManagementObjectSearcher(

                    "SELECT FreePhysicalMemory,"

                    + "TotalVisibleMemorySize"


                    + " FROM Win32_OperatingSystem")



                   )
            {

                foreach (ManagementObject os in
                         searcher.Get())
                {



                    // Both memory values are in kilobytes, hence the multiplication by 1024.
                    // Example: 16,000,000 KB total with 4,000,000 KB free gives 75 % used.
                    report.RamFree =

                        Convert.ToInt64(

                            os["FreePhysicalMemory"]

                        ) * 1024;



                    report.RamTotal =

                        Convert.ToInt64(

                            os["TotalVisibleMemorySize"]

                        ) * 1024;



                    report.RamPercent =

                        report.RamTotal <= 0

                            ? 0

                            : 100.0 *

                              (report.RamTotal -
                               report.RamFree)

                              / report.RamTotal;



                    report.RamAvailable =

                        report.RamTotal > 0;



                    // Only the first operating system instance is read.
                    break;

                }

            }





            try
            {

                DriveInfo drive =

                    new DriveInfo(


                        Path.GetPathRoot(

                            Environment.SystemDirectory)


                    );



                report.DiskFree =
                    drive.AvailableFreeSpace;



                // Unlike the live sample, this is the free share. Example: 125 GB free out of 500
                // GB gives 25 %.
                report.DiskFreePercent =

                    drive.TotalSize <= 0

                        ? 0

                        : 100.0 *

                          drive.AvailableFreeSpace

                          / drive.TotalSize;



                report.DiskAvailable =

                    drive.TotalSize > 0;

            }
            catch
            {
            }





            try
            {

                using (ManagementObjectSearcher gpuSearch =
                       new ManagementObjectSearcher(

                        "root\\CIMV2",


                        "SELECT Name,UtilizationPercentage FROM "


                            + "Win32_PerfFormattedData_"

                            + "GPUPerformanceCounters_GPUEngine"


                       ))
                {

                    foreach (ManagementObject engine in
                             gpuSearch.Get())
                    {



                        string engineName =

                            Convert.ToString(

                                engine["Name"]);



                        if (
                            engineName.IndexOf(


                                "engtype_3D",


                                StringComparison


                                    .OrdinalIgnoreCase


                            ) < 0)
                        {

                            continue;

                        }





                        double gpuPercentage;



                        if (double.TryParse(


                                Convert.ToString(

                                    engine[


                                        "UtilizationPercentage"]),



                                out gpuPercentage))
                        {

                            // Gpu3D starts as null and becomes the largest 3D engine value, with
                            // null counted as 0. If no 3D engine value parses, it stays null.
                            report.Gpu3D =

                                Math.Max(


                                    report.Gpu3D ?? 0,



                                    Math.Min(


                                        100,


                                        gpuPercentage)




                                );

                        }

                    }

                }

            }
            catch
            {

                // A WMI failure clears the GPU value, even if some engines had already been read.
                report.Gpu3D = null;

            }





            // Processes come from the second snapshot. Those that exited during the sleep are
            // missing, and those that started during it have no first sample and get 0 % CPU.
            foreach (ProcessSample process in
                     secondSample.Values)
            {

                double cpuUsage = 0;





                ProcessSample first;



                // The tick check skips a delta that went backwards, so a reused id cannot produce
                // a negative value.
                if (firstSample.TryGetValue(

                        process.Id,


                        out first)


                    &&


                    sampleClock.Elapsed.TotalSeconds > 0

                    &&

                    process.CpuTicks >= first.CpuTicks)
                {

                    // Ticks are treated as 100-nanosecond units, hence the division by 10,000,000
                    // to get seconds. Dividing by elapsed time times processor count spreads the
                    // load over all cores. Example: 2,000,000 ticks over 1.0 s on 8 processors
                    // give 0.2 / 8 × 100 = 2.5 %.
                    cpuUsage =

                        (process.CpuTicks - first.CpuTicks)

                        / 10000000.0


                        / (

                            sampleClock
                                .Elapsed.TotalSeconds


                            * Environment
                                .ProcessorCount


                          )


                        * 100;

                }





                report.Processes.Add(

                    new ProcessUsage
                    {

                        Id =
                            process.Id,



                        Name =
                            process.Name,



                        CpuPercent =

                            Math.Max(


                                0,

                                cpuUsage

                            ),



                        Memory =
                            process.Memory

                    }
                );

            }





            // Highest CPU comes first. When CPU values are equal, the process with more memory
            // comes first.
            report.Processes.Sort(

                delegate (


                    ProcessUsage a,


                    ProcessUsage b)
                {

                    int cpu =

                        b.CpuPercent.CompareTo(
                            a.CpuPercent);



                    return cpu != 0


                        ? cpu


                        : b.Memory.CompareTo(
                            a.Memory);

                }

            );





            // Only the first matching condition sets the advice, so priority is CPU ≥ 85 %, then
            // RAM ≥ 88 %, then system disk free < 10 %, then 3D GPU ≥ 95 %. The disk advice needs
            // DiskAvailable, as DiskFreePercent stays 0 when the drive could not be read.
            if (report.CpuPercent >= 85)
                report.Advice =


                    "Le processeur est très chargé. "

                    + "Regarde le premier processus "

                    + "de la liste ; ferme "

                    + "uniquement une application "

                    + "que tu reconnais et "

                    + "n’utilises pas.";


            else if (report.RamPercent >= 88)
                report.Advice =


                    "La mémoire est presque saturée. "

                    + "Ferme quelques applications "

                    + "ou onglets que tu reconnais, "

                    + "puis relance le diagnostic.";


            else if (

                report.DiskAvailable && report.DiskFreePercent < 10)
                report.Advice =


                    "Le disque système a moins "

                    + "de 10 % d’espace libre. "

                    + "Ouvre le nettoyage ciblé "

                    + "et vérifie les fichiers "

                    + "temporaires avant toute "

                    + "suppression.";


            else if (

                report.Gpu3D.HasValue &&

                report.Gpu3D.Value >= 95)
                report.Advice =


                    "Le GPU est très sollicité. "

                    + "En jeu, c’est souvent normal ; "

                    + "si les FPS chutent, "

                    + "vérifie les températures "

                    + "et les réglages graphiques "

                    + "du jeu.";


            else
                report.Advice =


                    "Aucune saturation majeure "

                    + "détectée à cet instant. "

                    + "Pour voir l’évolution en direct, "

                    + "ouvre le Gestionnaire "

                    + "pendant le jeu.";





            return report;





        }





    }
}
