/*
 * Builds the list of cleanup categories, scans their folders for files that pass each category's
 * filters, and checks each file again right before deleting it. The same file also builds two
 * panels: a read-only check-up and a Windows repair. Each panel starts this same executable with
 * elevation and a token argument, and creates an empty temp log file whose name carries that
 * token. A 450 ms UI timer then reads any new text from that file into the panel's text box. The
 * same timer watches the process and restores the controls once it exits.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LandeTro
{
    internal sealed partial class MainForm
    {
        /// <summary>
        /// Builds six categories in pass order 1 to 6. Roots sit under the current user's
        /// LocalApplicationData, except Windows\Temp and the Opera folder. Roots are added whether
        /// or not they exist, and the scan skips missing ones. Each cutoff date is computed once
        /// here from DateTime.Now, so a list kept for a long time keeps its original cutoff.
        /// </summary>
        private List<CleanupCategory> CreateCleanupCategories()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            List<CleanupCategory> categories = new List<CleanupCategory>();

            // Files are kept only if they are at least a week old and have a listed extension,
            // compared without regard to case. For example, a ".LOG" written eight days before
            // this call qualifies; one written six days before is skipped.
            CleanupCategory temporary = new CleanupCategory
            {
                Name = "Passe 1 · Temporaires anciens",
                Pass = 1,
                PassName = "Temporaires anciens",
                OlderThan = DateTime.Now.AddDays(-7),
                AllowedExtensions = new HashSet<string>(new string[] { ".tmp", ".temp", ".log", ".etl", ".cache", ".dmp" }, StringComparer.OrdinalIgnoreCase),
                DefaultChecked = true
            };
            temporary.Roots.Add(Path.Combine(local, "Temp"));
            temporary.Roots.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"));
            categories.Add(temporary);

            // With no OlderThan and no AllowedExtensions, every file under these roots passes the
            // category tests. Only the protected-extension and reparse-point checks still apply.
            CleanupCategory browsers = new CleanupCategory
            {
                Name = "Passe 2 · Caches navigateurs",
                Pass = 2,
                PassName = "Caches navigateurs",
                DefaultChecked = true
            };
            // Chromium-based browsers get one set of cache roots per profile folder found under
            // their User Data directory.
            AddChromiumCacheRoots(browsers.Roots, Path.Combine(local, "Google", "Chrome", "User Data"));
            AddChromiumCacheRoots(browsers.Roots, Path.Combine(local, "Microsoft", "Edge", "User Data"));
            AddChromiumCacheRoots(browsers.Roots, Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"));
            AddChromiumCacheRoots(browsers.Roots, Path.Combine(local, "Vivaldi", "User Data"));
            // Opera is handled as a single fixed profile under roaming ApplicationData, so its
            // three cache roots are added directly without listing profiles.
            string opera = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Opera Software", "Opera Stable");
            browsers.Roots.Add(Path.Combine(opera, "Cache"));
            browsers.Roots.Add(Path.Combine(opera, "Code Cache"));
            browsers.Roots.Add(Path.Combine(opera, "GPUCache"));
            AddFirefoxCacheRoots(browsers.Roots, Path.Combine(local, "Mozilla", "Firefox", "Profiles"));
            categories.Add(browsers);

            CleanupCategory graphics = new CleanupCategory
            {
                Name = "Passe 3 · Caches graphiques",
                Pass = 3,
                PassName = "Caches graphiques",
                DefaultChecked = true
            };
            graphics.Roots.Add(Path.Combine(local, "D3DSCache"));
            graphics.Roots.Add(Path.Combine(local, "NVIDIA", "DXCache"));
            graphics.Roots.Add(Path.Combine(local, "NVIDIA", "GLCache"));
            graphics.Roots.Add(Path.Combine(local, "AMD", "DxCache"));
            graphics.Roots.Add(Path.Combine(local, "AMD", "GLCache"));
            graphics.Roots.Add(Path.Combine(local, "Intel", "ShaderCache"));
            categories.Add(graphics);

            // Only the file-name prefix filters this pass: there is no age limit and no extension
            // list, so any file in the Explorer folder whose name starts with "thumbcache"
            // qualifies.
            CleanupCategory thumbnails = new CleanupCategory
            {
                Name = "Passe 4 · Miniatures Windows",
                Pass = 4,
                PassName = "Miniatures Windows",
                FilePrefix = "thumbcache",
                DefaultChecked = true
            };
            thumbnails.Roots.Add(Path.Combine(local, "Microsoft", "Windows", "Explorer"));
            categories.Add(thumbnails);

            // This is the only category not checked by default, and it uses a 30-day cutoff
            // instead of seven.
            CleanupCategory reports = new CleanupCategory
            {
                Name = "Passe 5 · Rapports anciens (facultatif)",
                Pass = 5,
                PassName = "Rapports d’erreurs anciens",
                OlderThan = DateTime.Now.AddDays(-30),
                AllowedExtensions = new HashSet<string>(new string[] { ".wer", ".dmp", ".hdmp", ".mdmp" }, StringComparer.OrdinalIgnoreCase),
                DefaultChecked = false
            };
            reports.Roots.Add(Path.Combine(local, "Microsoft", "Windows", "WER", "ReportArchive"));
            reports.Roots.Add(Path.Combine(local, "Microsoft", "Windows", "WER", "ReportQueue"));
            reports.Roots.Add(Path.Combine(local, "CrashDumps"));
            categories.Add(reports);

            // No roots are added here, so FindCacheFiles returns no files for this category.
            categories.Add(new CleanupCategory
            {
                Name = "Passe 6 · Corbeille (définitif)",
                Pass = 6,
                PassName = "Corbeille Windows",
                DefaultChecked = true
            });

            return categories;
        }

        /// <summary>
        /// Adds five cache subfolders for every profile folder named "Default" or starting with
        /// "Profile " under userData. If the folder is missing or cannot be listed, nothing is
        /// added.
        /// </summary>
        private void AddChromiumCacheRoots(List<string> roots, string userData)
        {
            if (!Directory.Exists(userData)) return;

            string[] directories;
            try
            {
                directories = Directory.GetDirectories(userData);
            }
            catch
            {
                // A listing failure (for example, access denied) adds no roots for this browser,
                // but the other browsers still get theirs.
                return;
            }

            foreach (string directory in directories)
            {
                string name = Path.GetFileName(directory);
                // The match ignores case. "Default" and "Profile 3" pass, while "System Profile"
                // or "Guest Profile" do not, because they neither equal "Default" nor start with
                // "Profile ".
                if (!string.Equals(name, "Default", StringComparison.OrdinalIgnoreCase)
                    && !name.StartsWith("Profile ", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // These paths are added without checking that they exist; FindCacheFiles later
                // skips any that are missing.
                roots.Add(Path.Combine(directory, "Cache"));
                roots.Add(Path.Combine(directory, "Code Cache"));
                roots.Add(Path.Combine(directory, "GPUCache"));
                roots.Add(Path.Combine(directory, "DawnCache"));
                roots.Add(Path.Combine(directory, "ShaderCache"));
            }
        }

        /// <summary>
        /// Treats every subfolder of profilesRoot as a Firefox profile, with no name filter, and
        /// adds its cache2 and startupCache folders as roots.
        /// </summary>
        private void AddFirefoxCacheRoots(List<string> roots, string profilesRoot)
        {
            if (!Directory.Exists(profilesRoot)) return;

            string[] profiles;
            try
            {
                profiles = Directory.GetDirectories(profilesRoot);
            }
            catch
            {
                return;
            }

            foreach (string profile in profiles)
            {
                roots.Add(Path.Combine(profile, "cache2"));
                roots.Add(Path.Combine(profile, "startupCache"));
            }
        }

        /// <summary>
        /// Lists the files that would be removed for the chosen categories without deleting
        /// anything. selected is indexed in parallel with cleanupCategories, so it must have at
        /// least as many entries; index 4 decides the fifth category.
        /// </summary>
        private List<CacheFile> FindCacheFiles(bool[] selected)
        {
            List<CacheFile> files = new List<CacheFile>();

            for (int categoryIndex = 0; categoryIndex < cleanupCategories.Count; categoryIndex++)
            {
                CleanupCategory category = cleanupCategories[categoryIndex];
                if (!selected[categoryIndex]) continue;

                foreach (string root in category.Roots)
                {
                    // If a root is itself a reparse point (junction or symbolic link), the whole
                    // root is skipped so the scan never starts inside a redirected folder.
                    if (!Directory.Exists(root)) continue;
                    try
                    {
                        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0) continue;
                    }
                    catch
                    {
                        continue;
                    }

                    // An explicit stack gives a depth-first walk without recursion, so deep cache
                    // trees cannot exhaust the call stack.
                    Stack<string> pending = new Stack<string>();
                    pending.Push(root);

                    while (pending.Count > 0)
                    {
                        string directory = pending.Pop();
                        string[] entries;

                        try
                        {
                            entries = Directory.GetFileSystemEntries(directory);
                        }
                        catch
                        {
                            // A folder that cannot be listed is skipped silently, and the walk
                            // goes on with the folders still on the stack.
                            continue;
                        }

                        foreach (string entry in entries)
                        {
                            try
                            {
                                FileAttributes attributes = File.GetAttributes(entry);
                                // Reparse entries are neither followed nor listed. This applies to
                                // both files and folders, which keeps the walk inside the real
                                // folder tree under the root.
                                if ((attributes & FileAttributes.ReparsePoint) != 0)
                                {
                                    continue;
                                }

                                if ((attributes & FileAttributes.Directory) != 0) pending.Push(entry);
                                else
                                {
                                    FileInfo info = new FileInfo(entry);
                                    // The comparison uses local last-write time. A file whose time
                                    // equals the cutoff counts as recent and is kept.
                                    if (category.OlderThan.HasValue && info.LastWriteTime >= category.OlderThan.Value)
                                    {
                                        continue;
                                    }


                                    // The protected-extension check runs for every category,
                                    // before the category's own prefix and extension filters.
                                    if (protectedContentExtensions.Contains(info.Extension))
                                    {
                                        continue;
                                    }

                                    if (!string.IsNullOrEmpty(category.FilePrefix)
                                        && !info.Name.StartsWith(category.FilePrefix, StringComparison.OrdinalIgnoreCase))
                                    {
                                        continue;
                                    }
                                    // A null AllowedExtensions set means any extension is
                                    // accepted.
                                    if (category.AllowedExtensions != null
                                        && !category.AllowedExtensions.Contains(info.Extension))
                                    {
                                        continue;
                                    }
                                    // The root and category name are stored so IsSafeCleanupTarget
                                    // can find the same category and root again at delete time.
                                    // Length is the size read during the scan.
                                    files.Add(new CacheFile
                                    {
                                        Path = info.FullName,
                                        Root = root,
                                        Category = category.Name,
                                        Pass = category.Pass,
                                        Length = info.Length
                                    });
                                }
                            }
                            catch
                            {
                                // Skip an element when Windows revokes access while scanning.
                            }
                        }
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Checks the file again against the file system at delete time, not against the scan
        /// result. It returns true only if every check passes. Calls to GetAttributes can throw if
        /// the path vanishes or is denied in between; DeleteCacheFile catches that.
        /// </summary>
        private bool IsSafeCleanupTarget(CacheFile item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.Path) || string.IsNullOrWhiteSpace(item.Root)) return false;

            // The category is found by exact name, and Find returns the first match, so category
            // names must be distinct for this lookup to be correct.
            CleanupCategory category = cleanupCategories.Find(candidate => string.Equals(candidate.Name, item.Category, StringComparison.Ordinal));
            if (category == null) return false;

            string matchedRoot = null;
            // The stored root must still be one of the category's roots. Paths are compared after
            // GetFullPath and without regard to case; a root whose path cannot be resolved is
            // passed over.
            foreach (string root in category.Roots)
            {
                try
                {
                    if (string.Equals(Path.GetFullPath(root), Path.GetFullPath(item.Root), StringComparison.OrdinalIgnoreCase))
                    {
                        matchedRoot = root;
                        break;
                    }
                }
                catch
                {
                }
            }
            if (matchedRoot == null) return false;

            // The trailing separator stops sibling folders from matching. With root "…\Temp", the
            // prefix is "…\Temp\", so "…\Temp2\a.tmp" is rejected while "…\Temp\a.tmp" passes.
            string rootPrefix = Path.GetFullPath(matchedRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(item.Path);
            if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)) return false;
            if (!Directory.Exists(matchedRoot) || !File.Exists(fullPath)) return false;
            if ((File.GetAttributes(matchedRoot) & FileAttributes.ReparsePoint) != 0) return false;

            string rootPath = rootPrefix.TrimEnd(Path.DirectorySeparatorChar);
            // Walks from the file's folder up to the root, rejecting any level that is a reparse
            // point or not a folder. For Root\a\b\f.tmp, it checks Root\a\b, Root\a, then Root,
            // and stops on the equality test. The length condition also ends the walk once the
            // path is shorter than the root.
            for (string directory = Path.GetDirectoryName(fullPath);
                 !string.IsNullOrEmpty(directory) && directory.Length >= rootPath.Length;
                 directory = Path.GetDirectoryName(directory))
            {
                FileAttributes directoryAttributes = File.GetAttributes(directory);
                if ((directoryAttributes & FileAttributes.ReparsePoint) != 0 || (directoryAttributes & FileAttributes.Directory) == 0) return false;
                if (string.Equals(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar), rootPath, StringComparison.OrdinalIgnoreCase))
                {
                    break;
                }
            }

            FileAttributes attributes = File.GetAttributes(fullPath);
            // The target itself must be a plain file, not a folder or a link.
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) return false;

            // These checks repeat the scan filters, so a file that changed since the scan is
            // refused. For example, a Temp ".log" rewritten after the scan is now newer than the
            // cutoff and returns false.
            string extension = Path.GetExtension(fullPath);
            if (protectedContentExtensions.Contains(extension)) return false;
            if (category.OlderThan.HasValue && File.GetLastWriteTime(fullPath) >= category.OlderThan.Value) return false;
            if (!string.IsNullOrEmpty(category.FilePrefix)
                && !Path.GetFileName(fullPath).StartsWith(category.FilePrefix, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (category.AllowedExtensions != null && !category.AllowedExtensions.Contains(extension)) return false;
            return true;
        }

        /// <summary>
        /// Deletes one scanned file only when it still passes IsSafeCleanupTarget; a locked,
        /// vanished or refused file gives false.
        /// </summary>
        private bool DeleteCacheFile(CacheFile file)
        {
            try
            {
                // Any exception from the validation, such as an attribute read on a file that just
                // vanished, falls into the catch and counts as not deleted.
                if (!IsSafeCleanupTarget(file)) return false;
                File.Delete(file.Path);
                // File.Delete does not report success, so the result is confirmed by checking that
                // the path no longer exists.
                return !File.Exists(file.Path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lays out the check-up panel: a status line, a progress bar, a read-only log box and the
        /// start button. It also creates the polling timer that StartSystemIntegrityCheck starts.
        /// </summary>
        private void BuildCheckup(Panel p)
        {
            Label(p, "Dépannage", 2, 3, 770, 38, 20, fg, true);
            Label(p, "Un bilan du système, de la mémoire et des caches, sans toucher à tes fichiers personnels.", 4, 45, 790, 27, 10, muted, false);

            Panel card = Card(p, 2, 104, 810, 490);
            Label(card, "CHECK-UP COMPLET", 22, 16, 750, 24, 12, cyan, true);
            Label(card, "Mesures CPU, mémoire et disque, recherche des caches ciblés et vérification des fichiers système.\nLes résultats détaillés apparaissent directement dans ce panneau.", 22, 48, 750, 40, 10.5f, fg, false);
            fullCheckupStatus = Label(card, "En attente du lancement.", 22, 96, 600, 20, 9.5f, muted, true);
            fullCheckupProgress = new FuturisticProgressBar(panel2, edge, cyan, green);
            fullCheckupProgress.Location = new Point(22, 120);
            fullCheckupProgress.Size = new Size(760, 12);
            fullCheckupProgress.Style = ProgressBarStyle.Blocks;
            fullCheckupProgress.Value = 0;
            card.Controls.Add(fullCheckupProgress);
            fullCheckupLog = new RichTextBox();
            fullCheckupLog.Location = new Point(22, 142);
            fullCheckupLog.Size = new Size(760, 256);
            fullCheckupLog.ReadOnly = true;
            fullCheckupLog.BorderStyle = BorderStyle.None;
            fullCheckupLog.BackColor = panel2;
            fullCheckupLog.ForeColor = fg;
            fullCheckupLog.Font = new Font("Segoe UI", 9f);
            fullCheckupLog.DetectUrls = false;
            fullCheckupLog.WordWrap = true;
            fullCheckupLog.ScrollBars = RichTextBoxScrollBars.Vertical;
            fullCheckupLog.Text = "Le rapport du check-up s’affichera ici." + Environment.NewLine + "Aucune réparation ni suppression n’est effectuée par cette vérification.";
            card.Controls.Add(fullCheckupLog);
            fullCheckupButton = Action(card, "LANCER LE CHECK-UP", 22, 412, 270, 42, true);
            // The handler awaits RunFullCheckup.
            fullCheckupButton.Click += async delegate { await RunFullCheckup(); };
            Label(card, "La vérification des fichiers Windows demande une autorisation administrateur. Elle ne répare rien ; le nettoyage reste séparé et soumis à confirmation.", 22, 462, 750, 20, 8.5f, muted, false);

            // This is a Windows Forms timer, so Tick runs on the UI thread and can update controls
            // directly. Each tick first copies new log text, then checks whether the process has
            // exited, so the last output is shown before the final status.
            fullCheckupTimer = new Timer();
            fullCheckupTimer.Interval = 450;
            fullCheckupTimer.Tick += delegate
            {
                RefreshCheckupLog();
                CheckSystemIntegrityProcess();
            };
        }

        /// <summary>
        /// Lays out the repair panel in the same way as the check-up panel, with its own log box,
        /// progress bar, button and 450 ms polling timer.
        /// </summary>
        private void BuildSystemRepairs(Panel p)
        {
            Label(p, "Réparations système", 2, 3, 770, 38, 20, fg, true);
            Label(p, "Répare Windows, puis optimise le disque système selon son type (HDD ou SSD).", 4, 45, 790, 27, 10, muted, false);

            Panel card = Card(p, 2, 86, 810, 508);
            Label(card, "RÉPARATION WINDOWS", 22, 16, 750, 24, 12, cyan, true);
            Label(card, "DISM et SFC réparent Windows, puis l’outil Windows optimise le disque système selon son type.\nLes résultats détaillés s’affichent dans le cadre ci-dessous.", 22, 48, 750, 42, 10.5f, fg, false);
            systemRepairStatus = Label(card, "Aucune réparation lancée.", 22, 98, 700, 20, 9.5f, muted, true);
            systemRepairProgress = new FuturisticProgressBar(panel2, edge, cyan, green);
            systemRepairProgress.Location = new Point(22, 122);
            systemRepairProgress.Size = new Size(760, 12);
            systemRepairProgress.Style = ProgressBarStyle.Blocks;
            systemRepairProgress.Value = 0;
            card.Controls.Add(systemRepairProgress);
            systemRepairLog = new RichTextBox();
            systemRepairLog.Location = new Point(22, 144);
            systemRepairLog.Size = new Size(760, 276);
            systemRepairLog.ReadOnly = true;
            systemRepairLog.BorderStyle = BorderStyle.None;
            systemRepairLog.BackColor = panel2;
            systemRepairLog.ForeColor = fg;
            systemRepairLog.Font = new Font("Segoe UI", 9f);
            systemRepairLog.DetectUrls = false;
            systemRepairLog.WordWrap = true;
            systemRepairLog.ScrollBars = RichTextBoxScrollBars.Vertical;
            systemRepairLog.Text = "Les réparations Windows et l’optimisation du disque apparaîtront ici." + Environment.NewLine + "Aucun changement n’est effectué avant confirmation.";
            card.Controls.Add(systemRepairLog);
            systemRepairButton = Action(card, "RÉPARER + OPTIMISER LE DISQUE", 22, 434, 370, 42, true);
            systemRepairButton.Click += async delegate { await RunSystemRepair(); };
            Label(card, "Une autorisation administrateur sera demandée. Les fichiers personnels ne sont pas ciblés.", 22, 484, 750, 20, 8.5f, muted, false);

            systemRepairTimer = new Timer();
            systemRepairTimer.Interval = 450;
            // Same order as the check-up timer: new log text first, then the exit check.
            systemRepairTimer.Tick += delegate
            {
                RefreshSystemRepairLog();
                CheckSystemRepairProcess();
            };
        }

        /// <summary>
        /// Runs on the UI thread and returns an already completed task. The repair continues in the
        /// elevated process, and the repair timer follows it.
        /// </summary>
        private Task RunSystemRepair()
        {
            // Only one of the busy, check-up or repair states may be active at a time; otherwise
            // the method returns without showing the dialog.
            if (busy || systemCheckRunning || systemRepairRunning) return Task.FromResult(0);
            string confirmation = "Lancer la réparation de Windows et l’optimisation du disque système ?" + Environment.NewLine + Environment.NewLine +
                "DISM /RestoreHealth et SFC /scannow peuvent modifier des composants Windows. Ensuite, Windows optimisera le disque " +
                "(défragmentation HDD ou optimisation adaptée SSD). L’opération peut durer un moment et nécessite une autorisation administrateur.";
            DialogResult result = MessageBox.Show(
                this,
                confirmation,
                "Confirmer la réparation Windows",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Warning);
            // Closing the dialog or choosing No cancels without changing any control.
            if (result != DialogResult.Yes) return Task.FromResult(0);

            // The button stays disabled until CheckSystemRepairProcess sees the process exit, or
            // until the catch below restores it. The marquee style shows progress with no known
            // length.
            systemRepairButton.Enabled = false;
            systemRepairLog.Clear();
            systemRepairLogLength = 0;
            systemRepairProgress.Style = ProgressBarStyle.Marquee;
            systemRepairProgress.MarqueeAnimationSpeed = 25;
            AppendSystemRepairLog("Préparation de la réparation Windows…");
            try
            {
                // Any failure to start lands in this catch, including a refused elevation prompt,
                // which Process.Start reports as an exception. The catch resets the panel and
                // shows the message.
                StartSystemRepair();
            }
            catch (Exception error)
            {
                systemRepairRunning = false;
                systemRepairProgress.Style = ProgressBarStyle.Blocks;
                systemRepairProgress.Value = 0;
                systemRepairStatus.Text = "La réparation n’a pas pu démarrer.";
                AppendSystemRepairLog("Erreur : " + error.Message);
                systemRepairButton.Enabled = true;
                MessageBox.Show(
                    this,
                    "La réparation n’a pas démarré :" + Environment.NewLine + error.Message,
                    "Répar’Boost",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            return Task.FromResult(0);
        }

        /// <summary>
        /// Creates a fresh log file and starts this executable elevated with a token argument. The
        /// flag, process and timer are set so CheckSystemRepairProcess can follow it.
        /// </summary>
        private void StartSystemRepair()
        {
            Guid token = Guid.NewGuid();
            // The "N" format gives 32 hex digits with no hyphens. The same token string appears in
            // both the log file name and the command line.
            systemRepairLogPath = Path.Combine(Path.GetTempPath(), "ReparBoost-repair-" + token.ToString("N") + ".log");
            systemRepairLogLength = 0;
            // The empty file exists before launch, written as UTF-8 without a byte order mark, so
            // the first refresh reads it from length 0 and finds nothing to append yet.
            File.WriteAllText(systemRepairLogPath, string.Empty, new UTF8Encoding(false));

            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = Application.ExecutablePath;
            start.Arguments = "--run-system-repair " + token.ToString("N");
            start.WorkingDirectory = Path.GetDirectoryName(Application.ExecutablePath);
            // The "runas" verb only applies with UseShellExecute set to true, and it asks Windows
            // for administrator rights.
            start.Verb = "runas";
            start.UseShellExecute = true;
            start.WindowStyle = ProcessWindowStyle.Hidden;
            start.CreateNoWindow = true;

            systemRepairProcess = new Process();
            systemRepairProcess.StartInfo = start;
            // The flag is set before Start and cleared again in the catch, so a failed start
            // leaves no running state behind.
            systemRepairRunning = true;
            try
            {
                if (!systemRepairProcess.Start()) throw new InvalidOperationException("Le moteur de réparation ne s’est pas lancé.");
                systemRepairStatus.Text = "Réparation Windows et optimisation du disque en cours…";
                // The timer starts only after a successful Start, so polling never begins for a
                // process that did not launch.
                systemRepairTimer.Start();
            }
            catch
            {
                systemRepairRunning = false;
                try { systemRepairProcess.Dispose(); } catch { }
                systemRepairProcess = null;
                // Rethrowing lets RunSystemRepair show the reason in the panel and in a message
                // box.
                throw;
            }
        }

        /// <summary>
        /// Writes a line straight into the text box and keeps the view scrolled to the end. This
        /// text is not counted in systemRepairLogLength, which tracks only the file's content.
        /// </summary>
        private void AppendSystemRepairLog(string text)
        {
            if (systemRepairLog == null || systemRepairLog.IsDisposed) return;
            systemRepairLog.AppendText((text ?? string.Empty) + Environment.NewLine);
            systemRepairLog.SelectionStart = systemRepairLog.TextLength;
            systemRepairLog.ScrollToCaret();
        }

        /// <summary>
        /// Reads the whole log file on each tick and appends only the part not yet shown.
        /// </summary>
        private void RefreshSystemRepairLog()
        {
            if (string.IsNullOrEmpty(systemRepairLogPath) || systemRepairLog == null || systemRepairLog.IsDisposed) return;
            try
            {
                string content = File.ReadAllText(systemRepairLogPath, Encoding.UTF8);
                // For example, if 120 characters were shown and the file now holds 180, the 60
                // characters from index 120 are appended. An unchanged or shorter file adds
                // nothing.
                if (content.Length <= systemRepairLogLength) return;
                systemRepairLog.AppendText(content.Substring(systemRepairLogLength));
                systemRepairLogLength = content.Length;
                systemRepairLog.SelectionStart = systemRepairLog.TextLength;
                systemRepairLog.ScrollToCaret();
            }
            catch
            {
                // Le journal peut brièvement être indisponible pendant son écriture.
            }
        }

        /// <summary>
        /// Does nothing until the repair process has exited. It then finishes the panel once: final
        /// log read, flag cleared, timer stopped, bar filled, status and button restored, and the
        /// process disposed.
        /// </summary>
        private void CheckSystemRepairProcess()
        {
            if (!systemRepairRunning || systemRepairProcess == null) return;
            try
            {
                if (!systemRepairProcess.HasExited) return;
                int code = systemRepairProcess.ExitCode;
                // One last read picks up output written just before the exit, since the timer is
                // stopped right after.
                RefreshSystemRepairLog();
                systemRepairRunning = false;
                systemRepairTimer.Stop();
                systemRepairProgress.Style = ProgressBarStyle.Blocks;
                systemRepairProgress.Value = 100;
                // Exit code 0 gives the success text; any other code gives the text asking the
                // user to check the details.
                systemRepairStatus.Text = code == 0 ? "Réparations Windows terminées." : "Réparation terminée avec un résultat à vérifier.";
                AppendSystemRepairLog(code == 0
                    ? "Réparation et optimisation terminées."
                    : "Code de fin " + code + " ; consulte les détails de chaque étape ci-dessus.");
                systemRepairButton.Enabled = true;
                Log(systemRepairStatus.Text);
                systemRepairProcess.Dispose();
                systemRepairProcess = null;
            }
            catch (Exception error)
            {
                // If the process state cannot be read, polling stops and the button is enabled
                // again so another run can be tried.
                systemRepairRunning = false;
                systemRepairTimer.Stop();
                systemRepairButton.Enabled = true;
                systemRepairStatus.Text = "État de la réparation indisponible.";
                AppendSystemRepairLog("Erreur de suivi : " + error.Message);
            }
        }

        /// <summary>
        /// Mirrors StartSystemRepair for the check-up: a new token and empty log file, then this
        /// executable launched elevated with the check-up argument. Unlike the repair, no working
        /// directory is set.
        /// </summary>
        private void StartSystemIntegrityCheck()
        {
            Guid token = Guid.NewGuid();
            fullCheckupLogPath = Path.Combine(Path.GetTempPath(), "ReparBoost-checkup-" + token.ToString("N") + ".log");
            fullCheckupLogLength = 0;
            File.WriteAllText(fullCheckupLogPath, string.Empty, new UTF8Encoding(false));
            // This line goes straight into the text box, not the file, so it does not shift the
            // file offset counted in fullCheckupLogLength.
            AppendCheckupLog("Lancement des vérifications Windows : SFC, DISM et CHKDSK.");

            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = Application.ExecutablePath;
            start.Arguments = "--run-system-checkup " + token.ToString("N");
            start.Verb = "runas";
            start.UseShellExecute = true;
            start.WindowStyle = ProcessWindowStyle.Hidden;
            start.CreateNoWindow = true;

            fullCheckupProcess = new Process();
            fullCheckupProcess.StartInfo = start;
            systemCheckRunning = true;
            try
            {
                // A failure to start clears systemCheckRunning, disposes the process and rethrows
                // to the caller.
                if (!fullCheckupProcess.Start()) throw new InvalidOperationException("La vérification Windows ne s’est pas lancée.");
                fullCheckupStatus.Text = "Vérifications Windows en cours. Résultats affichés ci-dessous…";
                fullCheckupTimer.Start();
            }
            catch
            {
                systemCheckRunning = false;
                try { fullCheckupProcess.Dispose(); } catch { }
                fullCheckupProcess = null;
                throw;
            }
        }

        private void AppendCheckupLog(string text)
        {
            if (fullCheckupLog == null || fullCheckupLog.IsDisposed) return;
            fullCheckupLog.AppendText((text ?? string.Empty) + Environment.NewLine);
            fullCheckupLog.SelectionStart = fullCheckupLog.TextLength;
            fullCheckupLog.ScrollToCaret();
        }

        /// <summary>
        /// Same incremental read as RefreshSystemRepairLog: it appends only the characters beyond
        /// fullCheckupLogLength and then moves that offset forward.
        /// </summary>
        private void RefreshCheckupLog()
        {
            if (string.IsNullOrEmpty(fullCheckupLogPath) || fullCheckupLog == null || fullCheckupLog.IsDisposed) return;
            try
            {
                string content = File.ReadAllText(fullCheckupLogPath, Encoding.UTF8);
                if (content.Length <= fullCheckupLogLength) return;
                fullCheckupLog.AppendText(content.Substring(fullCheckupLogLength));
                fullCheckupLogLength = content.Length;
                fullCheckupLog.SelectionStart = fullCheckupLog.TextLength;
                fullCheckupLog.ScrollToCaret();
            }
            catch
            {
                // Le moteur peut brièvement occuper le fichier pendant les écritures.
            }
        }

        /// <summary>
        /// Completes the check-up once the process has exited, in the same order as the repair:
        /// final read, flag cleared, timer stopped, bar at 100, status chosen from the exit code,
        /// and the process disposed.
        /// </summary>
        private void CheckSystemIntegrityProcess()
        {
            if (!systemCheckRunning || fullCheckupProcess == null) return;
            try
            {
                if (!fullCheckupProcess.HasExited) return;
                int code = fullCheckupProcess.ExitCode;
                RefreshCheckupLog();
                systemCheckRunning = false;
                fullCheckupTimer.Stop();
                fullCheckupProgress.Style = ProgressBarStyle.Blocks;
                fullCheckupProgress.Value = 100;
                fullCheckupStatus.Text = code == 0 ? "Check-up Windows terminé." : "Check-up terminé avec un résultat à vérifier.";
                AppendCheckupLog(code == 0 ? "Toutes les vérifications sont terminées." : "Le bilan s’est terminé avec le code " + code + ". Consulte les détails ci-dessus.");
                fullCheckupButton.Enabled = true;
                Log(fullCheckupStatus.Text);
                fullCheckupProcess.Dispose();
                fullCheckupProcess = null;
            }
            catch (Exception error)
            {
                // If the exit state cannot be read, the flag, timer and button are reset so the
                // check-up can be started again.
                systemCheckRunning = false;
                fullCheckupTimer.Stop();
                fullCheckupButton.Enabled = true;
                fullCheckupStatus.Text = "État du check-up indisponible.";
                AppendCheckupLog("Erreur de suivi : " + error.Message);
            }
        }
    }
}
