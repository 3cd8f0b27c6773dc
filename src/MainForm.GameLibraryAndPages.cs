/*
 * Builds three pages of the main form (live performance gauges with a process list, an internet
 * connectivity check and a cleaning checklist) and manages a library of game executables shown as
 * cards. Game paths live in gamePaths, which SaveGameLibrary writes in full to a text file on each
 * save, so the file always mirrors the in-memory list. MinimizeOtherApplicationWindows records the
 * handles it minimizes in minimizedGameWindows, and RestoreGameWindows shows exactly those handles
 * again and then clears them, so a restore only undoes the most recent minimize pass.
 * ProbeInternet runs one HTTP check and classifies the outcome, using ReadProbeBody for the first
 * chunk of the response. QueryRecycleBin wraps a shell call that reports the item count and byte
 * total of the Recycle Bin.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LandeTro
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Normalizes the path, rejects anything that is not an existing .exe, skips duplicates and
        /// then builds a card with an icon, a title, a launch button and a remove button. When
        /// persist is false the list changes only in memory until a later SaveGameLibrary call,
        /// such as the one in the remove handler.
        /// </summary>
        private void AddGameCard(string path, bool persist)
        {
            // Any failure, for example invalid path characters thrown by GetFullPath, is logged
            // rather than propagated to the caller.
            try
            {
                // Resolving to a full path lets a relative and an absolute spelling of the same
                // file compare equal; a relative path resolves against the current directory.
                string fullPath = Path.GetFullPath(path);
                // The extension check ignores case, so "Game.EXE" is accepted, and a path to a
                // file that does not exist returns without logging anything.
                if (!string.Equals(Path.GetExtension(fullPath), ".exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath)) return;
                // The comparison ignores case like Windows paths do, so adding "C:\Games\A.exe"
                // after "c:\games\a.exe" returns silently.
                if (gamePaths.Exists(existingPath => string.Equals(existingPath, fullPath, StringComparison.OrdinalIgnoreCase))) return;
                gamePaths.Add(fullPath);
                Panel card = Card(gameCards, 0, 0, 244, 145, panel2);
                card.Margin = new Padding(8);

                PictureBox icon = new PictureBox();
                icon.Location = new Point(14, 15);
                icon.Size = new Size(38, 38);
                icon.SizeMode = PictureBoxSizeMode.Zoom;
                icon.BackColor = Color.Transparent;
                // A failed icon extraction is swallowed so the card still appears, just without an
                // image.
                try
                {
                    // ToBitmap produces a separate Bitmap, so the Icon can be disposed here while
                    // the PictureBox keeps its image.
                    using (Icon appIcon = Icon.ExtractAssociatedIcon(fullPath))
                    {
                        if (appIcon != null) icon.Image = appIcon.ToBitmap();
                    }
                }
                catch
                {
                }
                card.Controls.Add(icon);

                string name = Path.GetFileNameWithoutExtension(fullPath);
                // The title is 142 pixels wide with AutoEllipsis, so long names are cut with "…";
                // the tooltip on the next lines shows the full path instead.
                Label title = Label(card, name, 60, 15, 142, 25, 11f, fg, true);
                title.AutoEllipsis = true;
                navTips.SetToolTip(title, fullPath);
                Label status = Label(card, "FENÊTRES RÉDUITES PENDANT LE JEU", 14, 60, 216, 20, 8.5f, cyan, true);
                Button launch = Action(card, "LANCER EN MODE JEU", 14, 91, 216, 36, true);
                // The handler captures this card's fullPath, so each card launches its own
                // executable.
                launch.Click += delegate { LaunchGameInBoostMode(fullPath); };

                // The remove button sits in the top-right corner of the 244-pixel-wide card;
                // BringToFront keeps it above any sibling that overlaps that corner.
                Button remove = new Button();
                remove.Text = "×";
                remove.Location = new Point(210, 10);
                remove.Size = new Size(24, 24);
                remove.FlatStyle = FlatStyle.Flat;
                remove.FlatAppearance.BorderSize = 0;
                remove.BackColor = Color.Transparent;
                remove.ForeColor = muted;
                remove.Font = new Font("Segoe UI", 13f, FontStyle.Regular);
                remove.Cursor = Cursors.Hand;
                // Removing a game drops the path, disposes the card (which also takes it off its
                // parent) and saves immediately, whatever persist was when the card was added.
                remove.Click += delegate { gamePaths.Remove(fullPath); card.Dispose(); SaveGameLibrary();
                    if (gamePaths.Count == 0) Log("Bibliothèque de jeux vidée."); else Log("Jeu retiré de la bibliothèque."); };
                card.Controls.Add(remove);
                remove.BringToFront();

                if (persist) SaveGameLibrary();
                // A count of 1 means this was the first game added, so the empty-library
                // placeholder is removed. It is found by exact text, so changing that text where
                // the placeholder is created stops the removal from happening. The break ends the
                // loop right after removal, since continuing to enumerate a changed collection
                // would throw.
                if (gamePaths.Count == 1)
                {
                    foreach (Control existing in gameCards.Controls)
                    {
                        if (existing is Label && existing.Text == "Tes jeux ajoutés s’afficheront ici.") { gameCards.Controls.Remove(existing); existing.Dispose(); break; }
                    }
                }
            }
            catch (Exception ex) { Log("Impossible d’ajouter ce jeu : " + ex.Message); }
        }

        /// <summary>
        /// Clears any earlier list first, so handles from a previous pass that were never restored
        /// are forgotten. It skips this process and the game both by id and by process name, so
        /// other instances of the same executable stay open too. Only visible, non-minimized main
        /// windows that have a title are minimized.
        /// </summary>
        private void MinimizeOtherApplicationWindows(int gameProcessId, string gameProcessName)
        {
            minimizedGameWindows.Clear();
            int currentId = Process.GetCurrentProcess().Id;
            foreach (Process candidate in Process.GetProcesses())
            {
                // Each process gets its own try, because HasExited or the window properties can
                // throw for processes that have ended or deny access; one failure does not stop
                // the loop, and finally disposes every Process object.
                try
                {
                    if (candidate.Id == currentId || candidate.Id == gameProcessId || candidate.HasExited ||
                        string.Equals(candidate.ProcessName, gameProcessName, StringComparison.OrdinalIgnoreCase)) continue;
                    IntPtr handle = candidate.MainWindowHandle;
                    if (handle == IntPtr.Zero || !IsWindowVisible(handle) || IsIconic(handle)) continue;
                    if (string.IsNullOrWhiteSpace(candidate.MainWindowTitle)) continue;
                    // Command 6 is SW_MINIMIZE. ShowWindow returns true when the window was
                    // visible before the call, which the checks above required, so the handles
                    // that passed are recorded for restore.
                    if (ShowWindow(handle, 6)) minimizedGameWindows.Add(handle);
                }
                catch
                {
                }
                finally { candidate.Dispose(); }
            }
        }

        /// <summary>
        /// Restores with command 9 (SW_RESTORE). IsWindow skips windows that were closed during the
        /// game, failures are ignored per handle, and the final Clear makes a second call do
        /// nothing.
        /// </summary>
        private void RestoreGameWindows()
        {
            foreach (IntPtr handle in minimizedGameWindows)
            {
                try { if (IsWindow(handle)) ShowWindow(handle, 9); }
                catch
                {
                }
            }
            minimizedGameWindows.Clear();
        }

        private string GameLibraryPath()
        {
            // The library lives in LocalApplicationData\ReparBoost\games.txt, with one full path
            // per line.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ReparBoost", "games.txt");
        }

        /// <summary>
        /// CreateDirectory does nothing if the folder exists, and WriteAllLines overwrites the
        /// whole file in list order. Errors are logged instead of thrown, so click handlers can
        /// call this freely.
        /// </summary>
        private void SaveGameLibrary()
        {
            try
            {
                string path = GameLibraryPath();
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, gamePaths.ToArray());
            }
            catch (Exception ex) { Log("La bibliothèque de jeux n’a pas pu être enregistrée : " + ex.Message); }
        }

        /// <summary>
        /// Lays out five gauges 158 pixels apart (150 wide plus an 8-pixel gap, at x = 10, 168,
        /// 326, 484, 642), so the last one ends at 792 inside the 810-wide card. Each gauge starts
        /// in its unavailable state with a waiting text until a refresh fills it in.
        /// </summary>
        private void BuildPerformance(Panel p)
        {
            Label(p, "Diagnostic performances", 2, 3, 770, 38, 20f, fg, true);
            Label(p, "Charges en direct · espace disque utilisé · températures selon les capteurs disponibles.", 4, 45, 790, 27, 10f, muted);
            Panel gaugePanel = Card(p, 2, 86, 810, 150);
            cpuLiveGauge = new TachometerGauge("CPU · CHARGE", cyan, green, fg, muted);
            cpuLiveGauge.SetUnavailable("En attente…");
            cpuLiveGauge.Location = new Point(10, 8); cpuLiveGauge.Size = new Size(150, 132); gaugePanel.Controls.Add(cpuLiveGauge);
            memoryLiveGauge = new TachometerGauge("RAM · UTILISÉE", green, cyan, fg, muted);
            memoryLiveGauge.SetUnavailable("En attente…");
            memoryLiveGauge.Location = new Point(168, 8); memoryLiveGauge.Size = new Size(150, 132); gaugePanel.Controls.Add(memoryLiveGauge);
            gpuLiveGauge = new TachometerGauge("GPU · MOTEUR 3D", cyan, green, fg, muted);
            gpuLiveGauge.SetUnavailable("Capteur en attente");
            gpuLiveGauge.Location = new Point(326, 8); gpuLiveGauge.Size = new Size(150, 132); gaugePanel.Controls.Add(gpuLiveGauge);
            diskActivityLiveGauge = new TachometerGauge("DISQUE · ACTIF", green, cyan, fg, muted);
            diskActivityLiveGauge.SetUnavailable("Compteur en attente");
            diskActivityLiveGauge.Location = new Point(484, 8); diskActivityLiveGauge.Size = new Size(150, 132); gaugePanel.Controls.Add(diskActivityLiveGauge);
            diskStorageLiveGauge = new TachometerGauge("STOCKAGE C:", cyan, green, fg, muted);
            diskStorageLiveGauge.SetUnavailable("En attente…");
            diskStorageLiveGauge.Location = new Point(642, 8); diskStorageLiveGauge.Size = new Size(150, 132); gaugePanel.Controls.Add(diskStorageLiveGauge);

            Panel advice = Card(p, 2, 246, 810, 70);
            Label(advice, "LECTURE RAPIDE", 16, 7, 760, 18, 9f, green, true);
            perfAdvice = Label(advice, "Les jauges se mettent à jour pendant que cette page est ouverte. Les températures dépendent des capteurs disponibles.", 16, 27, 770, 38, 9.5f, fg);

            Panel managerPanel = Card(p, 2, 320, 810, 248);
            Label(managerPanel, "APPLICATIONS OUVERTES · SÉLECTIONNE UNE LIGNE À FERMER", 15, 9, 780, 22, 9f, muted, true);
            processList = new ListView();
            processList.Location = new Point(14, 35); processList.Size = new Size(778, 174);
            processList.View = View.Details; processList.FullRowSelect = true; processList.GridLines = false; processList.HideSelection = false;
            processList.BackColor = panel2; processList.ForeColor = fg;
            processList.Columns.Add("Application", 400); processList.Columns.Add("CPU", 130); processList.Columns.Add("Mémoire", 210);
            managerPanel.Controls.Add(processList); StyleDataList(processList);
            // The hint label is placed over the middle of the process list (list rows span y
            // 35–209) with the list's background colour, so it reads as an overlay while the list
            // is empty.
            processListHint = Label(managerPanel, "La liste des applications se charge automatiquement…", 35, 104, 730, 30, 10f, muted);
            processListHint.TextAlign = ContentAlignment.MiddleCenter; processListHint.BackColor = panel2;
            Button stop = Action(managerPanel, "FERMER LA SÉLECTION", 14, 216, 310, 25);
            stop.Click += delegate { CloseSelectedApplication(); };
            Label(managerPanel, "Fermeture normale ; sauvegarde ton travail. Fermer un navigateur ferme aussi ses onglets.", 337, 215, 450, 27, 8f, muted);

            diagnosticButton = Action(p, "ACTUALISER", 2, 578, 200, 34);
            diagnosticButton.Click += async delegate { await RunPerformanceDiagnostic(); };
            boostCpuRamButton = Action(p, "ANALYSER + LIBÉRER", 213, 578, 200, 34, true);
            boostCpuRamButton.Click += async delegate { await OptimizeCpuRam(); };
            Button manager = Action(p, "Gestionnaire", 424, 578, 185, 34);
            manager.Click += delegate { OpenTaskManager(); };
            Button startup = Action(p, "Démarrage", 618, 578, 190, 34);
            startup.Click += delegate { OpenUri("ms-settings:startupapps"); };

            // The interval is in milliseconds; this method only configures the timer and attaches
            // the handler, it does not start the timer.
            performanceLiveTimer.Interval = 1000;
            // Ticks every second but refreshes the gauges only while the performance page is
            // visible, so the gauges cost nothing on other pages.
            performanceLiveTimer.Tick += async delegate { if (pages["Performance"].Visible) { await RefreshLivePerformance(); } };
        }

        /// <summary>
        /// Builds the connectivity page. The result list starts with three rows, in the order
        /// Microsoft, Google, Cloudflare, each showing "En attente" and "—" until a test writes
        /// results into them.
        /// </summary>
        private void BuildSpeedtest(Panel p)
        {
            Label(p, "Connexion Internet", 2, 3, 770, 38, 20f, fg, true);
            Label(p, "Vérifie l’accès au réseau et le temps de réponse.", 4, 45, 790, 27, 10f, muted);
            Panel status = Card(p, 2, 86, 810, 100);
            Label(status, "ÉTAT DU RÉSEAU", 16, 9, 500, 18, 9f, cyan, true);
            networkStatus = Label(status, "Prêt à lancer le test", 16, 31, 500, 25, 13f, fg, true);
            networkLocalStatus = Label(status, "Réseau local : en attente", 16, 67, 300, 18, 9f, muted);
            networkTiming = Label(status, "Réponse médiane : —", 350, 67, 260, 18, 9f, muted, true);
            networkTestButton = Action(status, "LANCER LE TEST", 584, 31, 202, 38, true);
            networkTestButton.Click += async delegate { await RunSpeedtest(); };

            Panel list = Card(p, 2, 205, 810, 222);
            Label(list, "RÉPONSES DES SERVICES", 14, 9, 760, 18, 9f, muted, true);
            networkList = new ListView();
            networkList.Location = new Point(12, 34); networkList.Size = new Size(784, 174);
            networkList.View = View.Details; networkList.FullRowSelect = true; networkList.GridLines = true; networkList.HideSelection = false;
            networkList.BackColor = panel2; networkList.ForeColor = fg;
            networkList.Columns.Add("Service", 230); networkList.Columns.Add("Résultat", 405); networkList.Columns.Add("Réponse", 125);
            StyleDataList(networkList);
            networkList.Items.Add(new ListViewItem(new string[] { "Microsoft · NCSI", "En attente", "—" }));
            networkList.Items.Add(new ListViewItem(new string[] { "Google · HTTPS 204", "En attente", "—" }));
            networkList.Items.Add(new ListViewItem(new string[] { "Cloudflare · HTTPS trace", "En attente", "—" }));
            list.Controls.Add(networkList);

            Panel info = Card(p, 2, 444, 810, 68);
            Label(info, "Ce test vérifie l’accès et le temps de réponse. Il ne mesure pas les débits descendant ou montant\net n’envoie aucun fichier personnel.", 12, 13, 782, 42, 9.5f, muted);
        }

        /// <summary>
        /// Sends one GET with 5-second timeouts, keep-alive off and redirects not followed, so each
        /// probe opens a fresh connection and a redirect stays visible as a possible captive
        /// portal. Detail starts as the connection-failure text and is overwritten by whichever
        /// branch runs. The elapsed time is set in finally, so every outcome, including exceptions,
        /// carries a duration.
        /// </summary>
        private SpeedProbeResult ProbeInternet(string name, string url, SpeedProbeKind kind)
        {
            SpeedProbeResult result = new SpeedProbeResult { Name = name, Detail = "Échec de connexion" };
            Stopwatch stopwatch = Stopwatch.StartNew();
            HttpWebRequest request = null;
            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                // With AllowAutoRedirect off, a 3xx reply is not followed; whether it comes back
                // as a response or through the WebException branch, both paths flag 3xx as a
                // possible portal.
                request.Method = "GET"; request.Timeout = 5000; request.ReadWriteTimeout = 5000; request.AllowAutoRedirect = false;
                request.KeepAlive = false; request.UserAgent = "ReparBoost-ConnectivityCheck/1.0";
                request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    string body = ReadProbeBody(response);
                    int code = (int)response.StatusCode;
                    // Each kind has its own pass rule: Microsoft needs 200 and the exact test
                    // phrase after trimming, ignoring case; Google needs 204; Cloudflare needs
                    // 200, a text/plain content type and "colo=" in the body.
                    if (kind == SpeedProbeKind.Microsoft) result.Success = code == 200 && string.Equals(body.Trim(), "Microsoft Connect Test", StringComparison.OrdinalIgnoreCase);
                    else if (kind == SpeedProbeKind.Google) result.Success = response.StatusCode == HttpStatusCode.NoContent;
                    else result.Success = code == 200 && (response.ContentType ?? string.Empty).IndexOf("text/plain", StringComparison.OrdinalIgnoreCase) >= 0 && body.IndexOf("colo=", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Any 3xx counts as a possible portal, and so does a 200 that failed its
                    // check, except that Cloudflare also needs "<html" in the body. Example:
                    // Google answering 200 gives Success false and CaptivePortal true, while
                    // Cloudflare answering 200 text/plain without "colo=" gives "Réponse
                    // inattendue · HTTP 200".
                    result.CaptivePortal = (code >= 300 && code < 400) || (code == 200 && !result.Success && (kind != SpeedProbeKind.Cloudflare || body.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0));
                    result.Detail = result.Success ? "Réponse conforme" : result.CaptivePortal ? "Redirection / portail possible" : "Réponse inattendue · HTTP " + code;
                }
            }
            catch (WebException ex)
            {
                // A WebException that carries a response covers the statuses GetResponse throws
                // on, such as 4xx and 5xx. Only 3xx is flagged as a portal here, and the response
                // is disposed by hand because it sits outside a using block.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    int code = (int)response.StatusCode; result.CaptivePortal = code >= 300 && code < 400; result.Detail = result.CaptivePortal ? "Redirection · portail possible" : "Réponse HTTP " + code; response.Dispose();
                }
                else if (ex.Status == WebExceptionStatus.NameResolutionFailure || ex.Status == WebExceptionStatus.ProxyNameResolutionFailure) result.Detail = "Échec DNS";
                else if (ex.Status == WebExceptionStatus.Timeout) result.Detail = "Délai dépassé";
                else if (ex.Status == WebExceptionStatus.ConnectFailure || ex.Status == WebExceptionStatus.ConnectionClosed) result.Detail = "Connexion impossible";
                else result.Detail = "Sonde indisponible";
            }
            catch (Exception) { result.Detail = "Sonde indisponible"; }
            finally
            {
                stopwatch.Stop(); result.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
                // Abort releases the request's connection whatever the outcome, and any error it
                // throws is ignored so the timing result is still returned.
                if (request != null) { try { request.Abort(); } catch { } }
            }
            return result;
        }

        /// <summary>
        /// Reads once, up to 4096 characters, which may be less than the full body but is what the
        /// substring checks in ProbeInternet look at. Any error returns an empty string, so the
        /// pass checks fail instead of throwing.
        /// </summary>
        private string ReadProbeBody(HttpWebResponse response)
        {
            try
            {
                using (Stream stream = response.GetResponseStream())
                {
                    if (stream == null) return string.Empty;
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        // A single Read call can return fewer characters than are available; a
                        // result of zero or less maps to an empty string.
                        char[] buffer = new char[4096]; int length = reader.Read(buffer, 0, buffer.Length);
                        return length <= 0 ? string.Empty : new string(buffer, 0, length);
                    }
                }
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Builds the cleaning page around an owner-drawn checklist filled from
        /// CreateCleanupCategories. Items are added in category order with each category's default
        /// checked state, so list index i matches cleanupCategories[i]. The clean button starts
        /// disabled, and this method never enables it.
        /// </summary>
        private void BuildCleaning(Panel p)
        {
            Label(p, "Nettoyage complet", 2, 3, 770, 38, 20f, fg, true);
            Label(p, "Cinq passes ciblées : temporaires, navigateurs, graphiques, miniatures et rapports anciens.", 4, 45, 790, 27, 10f, muted);
            Panel cleaningPanel = Card(p, 2, 86, 810, 516);
            cleanList = new CheckedListBox();
            cleanList.Location = new Point(18, 18); cleanList.Size = new Size(770, 220); cleanList.CheckOnClick = true;
            cleanList.BackColor = panel2; cleanList.ForeColor = fg; cleanList.BorderStyle = BorderStyle.None;
            cleanList.Font = new Font("Segoe UI", 10.5f); cleanList.ItemHeight = 36;
            cleanList.DrawMode = DrawMode.OwnerDrawFixed;
            cleanList.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                // An index of -1 can arrive, for instance when the list is empty, and would make
                // Items[e.Index] throw.
                if (e.Index < 0) return;
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush background = new SolidBrush(Color.FromArgb(16, 42, 57))) e.Graphics.FillRectangle(background, e.Bounds);
                // The 16-pixel marker is drawn 12 pixels down inside each 36-pixel row; the
                // checked glow is a 24-pixel circle, 4 pixels larger on each side.
                Rectangle box = new Rectangle(e.Bounds.X + 8, e.Bounds.Y + 12, 16, 16);
                if (cleanList.GetItemChecked(e.Index))
                {
                    using (SolidBrush glow = new SolidBrush(Color.FromArgb(48, cyan))) e.Graphics.FillEllipse(glow, box.X - 4, box.Y - 4, 24, 24);
                    using (SolidBrush mark = new SolidBrush(cyan)) e.Graphics.FillEllipse(mark, box);
                    using (Pen tick = new Pen(bg, 1.6f))
                    {
                        // The two strokes form a check mark drawn in the page background colour,
                        // so it reads as cut out of the filled circle.
                        e.Graphics.DrawLine(tick, box.X + 4, box.Y + 8, box.X + 7, box.Y + 11);
                        e.Graphics.DrawLine(tick, box.X + 7, box.Y + 11, box.X + 12, box.Y + 5);
                    }
                }
                else using (Pen outline = new Pen(Color.FromArgb(145, muted), 1.2f)) e.Graphics.DrawEllipse(outline, box);
                // Text starts 37 pixels in, past the marker, and loses 44 pixels of width so
                // EndEllipsis trims long names before the right edge.
                TextRenderer.DrawText(e.Graphics, cleanList.Items[e.Index].ToString(), cleanList.Font,
                    new Rectangle(e.Bounds.X + 37, e.Bounds.Y, e.Bounds.Width - 44, e.Bounds.Height), fg,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                // The focus rectangle is drawn only when the item has focus, so keyboard
                // navigation stays visible despite the custom drawing.
                if ((e.State & DrawItemState.Focus) == DrawItemState.Focus) ControlPaint.DrawFocusRectangle(e.Graphics, e.Bounds, fg, panel2);
            };
            cleanupCategories = CreateCleanupCategories();
            foreach (CleanupCategory category in cleanupCategories) cleanList.Items.Add(category.Name, category.DefaultChecked);
            cleaningPanel.Controls.Add(cleanList);
            cleanState = Label(cleaningPanel, "Analyse requise. Chaque passe est vérifiée avant suppression.", 18, 248, 760, 34, 10f, muted, true);
            scanButton = Action(cleaningPanel, "ANALYSER", 18, 293, 160, 40, true);
            cleanButton = Action(cleaningPanel, "NETTOYER", 195, 293, 155, 40);
            cleanButton.Enabled = false;
            Button storage = Action(cleaningPanel, "Stockage Windows", 369, 293, 258, 40);
            storage.Click += delegate { OpenUri("ms-settings:storagesense"); };
            Label(cleaningPanel, "Les fichiers en cours d’utilisation sont ignorés ; aucune image, vidéo ou donnée personnelle n’est ciblée.", 18, 342, 760, 24, 9f, muted);
            Label(cleaningPanel, "COOKIES, DONNÉES DE SITE ET HISTORIQUE", 18, 375, 760, 20, 9f, cyan, true);
            Button chromeCookies = Action(cleaningPanel, "Chrome · données de site", 18, 401, 245, 34);
            chromeCookies.Click += delegate { OpenBrowserPage("Chrome", false); };
            Button edgeCookies = Action(cleaningPanel, "Edge · données de site", 280, 401, 245, 34);
            edgeCookies.Click += delegate { OpenBrowserPage("Edge", false); };
            Button firefoxCookies = Action(cleaningPanel, "Firefox · données de site", 542, 401, 245, 34);
            firefoxCookies.Click += delegate { OpenBrowserPage("Firefox", false); };
            Label(cleaningPanel, "Les données de site et l’historique restent sous ton contrôle.", 18, 451, 770, 24, 9.5f, muted);
            Label(cleaningPanel, "Vider la Corbeille supprime définitivement son contenu ; une seconde confirmation est demandée.", 18, 480, 770, 24, 9f, Color.Orange, true);
            scanButton.Click += async delegate { await ScanCaches(); };
            cleanButton.Click += async delegate { await CleanCaches(); };
            Label(p, "Toujours exclus : téléchargements, photos, vidéos, documents, Bureau, jeux et sauvegardes.", 4, 607, 790, 20, 8.5f, green);
        }

        /// <summary>
        /// Passing a null root path to SHQueryRecycleBin queries the Recycle Bins of all drives,
        /// and the structure's size field must be set before the call. A negative HRESULT is turned
        /// into an exception for the caller, and Math.Max clamps negative counts to zero.
        /// </summary>
        private static RecycleBinSummary QueryRecycleBin()
        {
            NativeRecycleBinInfo info = new NativeRecycleBinInfo();
            info.Size = (uint)Marshal.SizeOf(typeof(NativeRecycleBinInfo));
            int result = SHQueryRecycleBin(null, ref info);
            if (result < 0) Marshal.ThrowExceptionForHR(result);
            return new RecycleBinSummary { Items = Math.Max(0, info.Items), Bytes = Math.Max(0, info.Bytes) };
        }
    }
}
