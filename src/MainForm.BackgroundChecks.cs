/*
 * Runs Windows system diagnostics and repairs as hidden child processes, streams their console
 * output into a per-session log file in the temp folder, and builds the drivers page of the form.
 * The two static entry points check a session id, write numbered step headers, and run each tool
 * through RunSystemCheckupCommand. They fold the exit codes into 0 when every tool returned 0, 1
 * when any returned nonzero, and 2 for a bad id or an exception. StartRepair instead launches one
 * tool elevated in its own window after confirmation, and BuildDrivers lays out the driver search
 * and install controls.
 */
using System;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;

namespace LandeTro
{
    internal sealed partial class MainForm : Form
    {
        internal static int RunSystemIntegrityCheckInBackground(string sessionId)
        {
            Guid parsedSessionId;
            // The id must be 32 hex digits with no hyphens, the "N" format. Anything else returns
            // 2 before any file is touched. The log name is rebuilt from the parsed value, so only
            // hex digits reach the path.
            if (!Guid.TryParseExact(sessionId, "N", out parsedSessionId)) return 2;
            string logPath = Path.Combine(Path.GetTempPath(), "ReparBoost-checkup-" + parsedSessionId.ToString("N") + ".log");
            try
            {
                AppendSystemCheckupOutput(logPath, "[1/3] Vérification des fichiers système Windows (SFC /verifyonly)…");
                // The steps run one after another. A nonzero code from one tool does not stop the
                // next; it only changes the final result.
                int sfc = RunSystemCheckupCommand(logPath, Path.Combine(Environment.SystemDirectory, "sfc.exe"), "/verifyonly");
                AppendSystemCheckupOutput(logPath, "Code SFC : " + sfc);

                AppendSystemCheckupOutput(logPath, "[2/3] Analyse de l’image Windows (DISM /ScanHealth)…");
                int dism = RunSystemCheckupCommand(logPath, Path.Combine(Environment.SystemDirectory, "dism.exe"), "/Online /Cleanup-Image /ScanHealth");
                AppendSystemCheckupOutput(logPath, "Code DISM : " + dism);

                AppendSystemCheckupOutput(logPath, "[3/3] Analyse en ligne du disque système (CHKDSK /scan)…");
                // The drive comes from the SystemDrive environment variable, so "C:" gives the
                // argument "C: /scan".
                int chkdsk = RunSystemCheckupCommand(logPath, Path.Combine(Environment.SystemDirectory, "chkdsk.exe"), Environment.GetEnvironmentVariable("SystemDrive") + " /scan");
                AppendSystemCheckupOutput(logPath, "Code CHKDSK : " + chkdsk);

                AppendSystemCheckupOutput(logPath, "Fin du bilan. Ces commandes vérifient sans lancer de réparation.");
                // Example: SFC 0, DISM 0 and CHKDSK 3 give 1.
                return sfc == 0 && dism == 0 && chkdsk == 0 ? 0 : 1;
            }
            catch (Exception ex)
            {
                AppendSystemCheckupOutput(logPath, "Erreur : " + ex.Message);
                // A tool that fails to start, or any other exception, skips the remaining steps
                // and ends the run with 2 after logging the message.
                return 2;
            }
        }

        internal static int RunSystemRepairInBackground(string sessionId)
        {
            Guid parsedSessionId;
            if (!Guid.TryParseExact(sessionId, "N", out parsedSessionId)) return 2;
            string logPath = Path.Combine(Path.GetTempPath(), "ReparBoost-repair-" + parsedSessionId.ToString("N") + ".log");
            try
            {
                AppendSystemCheckupOutput(logPath, "[1/3] DISM : réparation de l’image Windows (/RestoreHealth)…");
                // RestoreHealth repairs the component store that SFC /scannow draws on, so DISM
                // runs before SFC here.
                int dism = RunSystemCheckupCommand(logPath, Path.Combine(Environment.SystemDirectory, "dism.exe"), "/Online /Cleanup-Image /RestoreHealth");
                AppendSystemCheckupOutput(logPath, "Code DISM : " + dism);

                AppendSystemCheckupOutput(logPath, "[2/3] SFC : analyse et réparation des fichiers protégés (/scannow)…");
                int sfc = RunSystemCheckupCommand(logPath, Path.Combine(Environment.SystemDirectory, "sfc.exe"), "/scannow");
                AppendSystemCheckupOutput(logPath, "Code SFC : " + sfc);

                string systemDrive = Environment.GetEnvironmentVariable("SystemDrive");
                // Only a letter followed by a colon, such as "C:", passes. Anything else throws,
                // which the catch turns into 2, after DISM and SFC have already run.
                if (string.IsNullOrEmpty(systemDrive) || systemDrive.Length != 2 || !char.IsLetter(systemDrive[0]) || systemDrive[1] != ':')
                    throw new InvalidOperationException("Le volume système n’a pas pu être identifié correctement.");
                AppendSystemCheckupOutput(logPath, "[3/3] Optimisation Windows du volume système " + systemDrive + " (HDD/SSD détecté automatiquement)…");
                // /O lets defrag choose the optimization suited to the media type, which is why
                // the header mentions HDD/SSD detection. /U prints progress and /V prints verbose
                // statistics.
                int defrag = RunSystemCheckupCommand(logPath, Path.Combine(Environment.SystemDirectory, "defrag.exe"), systemDrive + " /O /U /V");
                AppendSystemCheckupOutput(logPath, "Code optimisation disque : " + defrag);

                AppendSystemCheckupOutput(logPath, "Fin des réparations et de l’optimisation. Consulte le résultat de chaque étape ci-dessus.");
                return sfc == 0 && dism == 0 && defrag == 0 ? 0 : 1;
            }
            catch (Exception ex)
            {
                AppendSystemCheckupOutput(logPath, "Erreur : " + ex.Message);
                return 2;
            }
        }

        /// <summary>
        /// Blocks the caller until the tool exits, then returns its exit code. Both output streams
        /// go line by line into the log.
        /// </summary>
        private static int RunSystemCheckupCommand(string logPath, string executable, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = executable; startInfo.Arguments = arguments; startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true; startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.RedirectStandardOutput = true; startInfo.RedirectStandardError = true;
            using (Process process = new Process())
            {
                process.StartInfo = startInfo;
                // Output and error events can fire on different threads at once. This lock,
                // created per call, serializes their appends to the same file.
                object writeLock = new object();
                process.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                    if (e.Data != null) AppendSystemCheckupOutput(logPath, e.Data, writeLock);
                };
                process.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e) {
                    if (e.Data != null) AppendSystemCheckupOutput(logPath, e.Data, writeLock);
                };
                if (!process.Start()) throw new InvalidOperationException(Path.GetFileName(executable) + " ne s’est pas lancé.");
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // After the asynchronous reads have begun, the parameterless WaitForExit also
                // waits for both redirected streams to end. As a result, every line is logged
                // before ExitCode is read.
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Appends one line in UTF-8 without a byte order mark, creating the file if needed; null
        /// text writes an empty line. Every exception is swallowed, so an unwritable log never
        /// interrupts the commands. The lock is taken only when a caller passes one.
        /// </summary>
        private static void AppendSystemCheckupOutput(string logPath, string text, object writeLock = null)
        {
            try
            {
                if (writeLock == null) File.AppendAllText(logPath, (text ?? string.Empty) + Environment.NewLine, new UTF8Encoding(false));
                else lock (writeLock) File.AppendAllText(logPath, (text ?? string.Empty) + Environment.NewLine, new UTF8Encoding(false));
            }
            catch { }
        }

        private void StartRepair(string exe, string args, string prompt)
        {
            // Any answer other than Yes, including closing the box, returns without launching
            // anything.
            if (MessageBox.Show(this, prompt + "\r\n\r\nUne fenêtre de progression Windows s’ouvrira et une autorisation administrateur peut être demandée.", "Confirmer", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                // The "runas" verb with shell execution asks Windows for elevation and shows the
                // tool in a normal window. The process object is disposed at once, so this method
                // never waits for the tool or sees its exit code.
                Process.Start(new ProcessStartInfo(exe, args) { Verb = "runas", UseShellExecute = true, WindowStyle = ProcessWindowStyle.Normal })?.Dispose();
                // Reached only if the launch did not throw. Declining the elevation prompt
                // surfaces as an exception and lands in the catch below instead.
                Log("Lancement de " + exe + " " + args);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "L’action a été annulée ou ne peut pas être lancée : " + ex.Message, "Répar’Boost", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void BuildDrivers(Panel p)
        {
            Label(p, "Pilotes", 2, 3, 770, 38, 20, fg, true);
            Label(p, "Recherche en ligne des pilotes proposés par les fabricants pour ce PC.", 4, 45, 790, 27, 10F, muted, false);
            Panel search = Card(p, 2, 86, 810, 100, null);
            Label(search, "WINDOWS UPDATE · PILOTES FOURNIS PAR LES FABRICANTS", 18, 13, 550, 22, 10, cyan, true);
            driverSearchStatus = Label(search, "Aucune recherche effectuée.", 18, 46, 540, 24, 10F, muted, false);
            driverSearchButton = Action(search, "RECHERCHER EN LIGNE", 578, 25, 210, 42, true);
            // The click runs the online search asynchronously, so the form stays responsive while
            // it works.
            driverSearchButton.Click += async delegate { await SearchOnlineDrivers(); };
            Panel list = Card(p, 2, 198, 810, 365, null);
            Label(list, "MISES À JOUR DISPONIBLES", 16, 10, 760, 20, 9F, muted, true);
            driverList = new ListView();
            driverList.Location = new Point(12, 38);
            driverList.Size = new Size(784, 260);
            driverList.View = View.Details;
            driverList.FullRowSelect = true;
            driverList.HideSelection = false;
            driverList.MultiSelect = false;
            // Check boxes, not row selection, mark which packages get installed. MultiSelect is
            // off, but any number of rows can still be checked.
            driverList.CheckBoxes = true;
            driverList.BackColor = panel2;
            driverList.ForeColor = fg;
            driverList.Columns.Add("Périphérique", 205);
            driverList.Columns.Add("Fabricant", 145);
            driverList.Columns.Add("Version / date", 128);
            driverList.Columns.Add("Paquet proposé", 282);
            StyleDataList(driverList);
            // Each check or uncheck re-evaluates the install button.
            driverList.ItemChecked += delegate { UpdateDriverInstallButton(); };
            list.Controls.Add(driverList);
            driverInstallButton = Action(list, "INSTALLER LA SÉLECTION", 14, 314, 240, 36, false);
            // The button starts disabled; only the ItemChecked handler above can change that,
            // through UpdateDriverInstallButton.
            driverInstallButton.Enabled = false;
            driverInstallButton.Click += async delegate { await InstallSelectedDriversAsync(); };
            Label(list, "Chaque paquet est téléchargé depuis le service Windows Update. Installation sur sélection et confirmation ; aucun redémarrage automatique.", 269, 311, 520, 38, 9F, muted, false);
        }

    }
}
