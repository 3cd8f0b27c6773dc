/*
 * Builds and runs the main window of a maintenance tool: a header, a row of page buttons, a
 * scrolling host with one hidden panel per page, and a notification-area icon that keeps the
 * program alive when the window is closed. BuildInterface creates the shell and every page, then
 * records each page control's design bounds, font size and column widths. From then on,
 * LayoutShell and ScalePagesToHost rebuild the geometry from those records whenever the form or
 * host is resized or the borderless fullscreen mode is toggled. ShowPage is the single switch
 * between pages; it also starts or stops live refresh work tied to a page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using System.Drawing;

namespace LandeTro
{
    internal sealed partial class MainForm : Form
    {
        // Palette taken from the splash screen's colours.
        readonly Color bg = Color.FromArgb(12, 16, 25), fg = Color.FromArgb(235, 242, 250), muted = Color.FromArgb(151, 190, 201);
        readonly Color cyan = Color.FromArgb(62, 218, 242), green = Color.FromArgb(119, 224, 198), edge = Color.FromArgb(53, 92, 116);
        readonly Color panel = Color.FromArgb(13, 34, 48), panel2 = Color.FromArgb(21, 43, 58);

        // Shell.
        Panel mainHeader, navBar, pageHost;
        Button homeButton, windowModeButton;
        Label pageTitle, headerMeta;
        /// <summary>
        /// Keyed by the full page name; LayoutShell places the buttons left to right in this
        /// dictionary's enumeration order.
        /// </summary>
        readonly Dictionary<string, Button> nav = new Dictionary<string, Button>();
        readonly Dictionary<string, Panel> pages = new Dictionary<string, Panel>();
        readonly ToolTip navTips = new ToolTip();
        /// <summary>
        /// Design-time geometry captured once per page control by CapturePageDesign;
        /// ScalePagesToHost always scales from these values, so repeated resizes never compound
        /// rounding.
        /// </summary>
        readonly Dictionary<Control, Rectangle> designBounds = new Dictionary<Control, Rectangle>();
        readonly Dictionary<Control, float> designFontSizes = new Dictionary<Control, float>();
        readonly Dictionary<ListView, int[]> designColumnWidths = new Dictionary<ListView, int[]>();
        /// <summary>
        /// Set by ShowPage to the requested name, even when no page has that name.
        /// </summary>
        string activePage;
        bool borderlessFullscreen;
        /// <summary>
        /// Last bounds and state seen outside fullscreen; the Resize handler and ToggleFullscreen
        /// keep them so leaving fullscreen can restore the window.
        /// </summary>
        Rectangle windowedBounds;
        FormWindowState windowedState;
        /// <summary>
        /// Runs only while the Performance page is shown: ShowPage starts it on entry and stops it
        /// on any other page.
        /// </summary>
        readonly Timer performanceLiveTimer = new Timer();
        readonly ListBox activity = new ListBox();
        NotifyIcon tray;
        /// <summary>
        /// Stays false until the tray's exit item sets it; while false, a user close only hides the
        /// form.
        /// </summary>
        bool allowClose;

        // Performance.
        TachometerGauge cpuLiveGauge, memoryLiveGauge, gpuLiveGauge, diskActivityLiveGauge, diskStorageLiveGauge;
        Label perfAdvice, processListHint;
        ListView processList;
        Button diagnosticButton, boostCpuRamButton;
        /// <summary>
        /// hasPerformanceReport gates the automatic diagnostic that ShowPage launches on the first
        /// visit to Performance.
        /// </summary>
        bool hasPerformanceReport, havePreviousCpuSample, busy;
        /// <summary>
        /// Raw CPU time counters from the previous sample, kept alongside havePreviousCpuSample.
        /// </summary>
        ulong previousCpuIdle, previousCpuKernel, previousCpuUser;

        // Cleaning.
        CheckedListBox cleanList;
        Label cleanState;
        Button scanButton, cleanButton;
        List<CleanupCategory> cleanupCategories;
        List<CacheFile> cachedFiles = new List<CacheFile>();
        bool cachedRecycleBinSelected;
        long cachedRecycleBinItems, cachedRecycleBinBytes;

        // Check-up and repairs.
        Label fullCheckupStatus, systemRepairStatus;
        FuturisticProgressBar fullCheckupProgress, systemRepairProgress;
        RichTextBox fullCheckupLog, systemRepairLog;
        Button fullCheckupButton, systemRepairButton;
        Timer fullCheckupTimer, systemRepairTimer;
        string fullCheckupLogPath, systemRepairLogPath;
        int fullCheckupLogLength, systemRepairLogLength;
        Process fullCheckupProcess, systemRepairProcess;
        bool systemCheckRunning, systemRepairRunning;

        // Drivers, Internet, security and TPM.
        ListView driverList, networkList;
        Label driverSearchStatus, networkStatus, networkLocalStatus, networkTiming, defenderStatus, tpmStatus, tpmDetails;
        Button driverSearchButton, driverInstallButton, networkTestButton;
        bool driverSearchBusy, driverInstallBusy, networkBusy;
        string pcManufacturer, pcModel;

        // Game booster.
        FlowLayoutPanel gameCards;
        readonly List<string> gamePaths = new List<string>();
        readonly List<IntPtr> minimizedGameWindows = new List<IntPtr>();
        bool gameModeRunning;

        public MainForm()
        {
            Text = "Répar’Boost";
            BackColor = bg;
            ForeColor = fg;
            Font = new Font("Segoe UI", 9f);
            // The minimum, 859x804, leaves pageHost the 827x640 design once the 16-pixel margins,
            // header and navigation bar are taken off. The window starts wider, where the header's
            // page title leaves "SYSTÈME ACTIF" clear.
            ClientSize = new Size(859, 804);
            // The minimum is taken from the 859x804 client size before the window is widened, so
            // it can never be shrunk below the design.
            MinimumSize = SizeFromClientSize(ClientSize);
            ClientSize = new Size(960, 804);
            StartPosition = FormStartPosition.CenterScreen;
            // If the icon cannot be read from the executable, the form keeps its default icon, and
            // the tray icon below copies whichever one is set.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            tray = new NotifyIcon();
            tray.Text = "Répar’Boost";
            tray.Icon = Icon;
            tray.ContextMenuStrip = new ContextMenuStrip();
            tray.ContextMenuStrip.Items.Add("Ouvrir Répar’Boost", null, OnTrayOpenClick);
            tray.ContextMenuStrip.Items.Add("Pilotes", null, OnTrayDriversClick);
            tray.ContextMenuStrip.Items.Add("Quitter", null, OnTrayExitClick);
            tray.DoubleClick += OnTrayDoubleClick;
            // The tray icon is visible from start-up, so a hidden window can always be reopened
            // from its menu or by double-clicking it.
            tray.Visible = true;

            // A user close only hides the window to the notification area; the tray's Quitter
            // sets allowClose first.
            FormClosing += delegate (object sender, FormClosingEventArgs e)
            {
                // Closes for any other reason, such as a system shutdown or an application exit,
                // go ahead without being cancelled.
                if (allowClose || e.CloseReason != CloseReason.UserClosing) return;
                e.Cancel = true;
                Hide();
            };
            FormClosed += OnMainFormClosed;
            BuildInterface();
        }

        void BuildInterface()
        {
            // Math.Max keeps the header at least 100 pixels wide even if the client area is still
            // tiny when this runs.
            mainHeader = Card(this, 16, 16, Math.Max(100, ClientSize.Width - 32), 64, panel);
            mainHeader.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            PictureBox logoPicture = new PictureBox();
            logoPicture.Location = new Point(7, 4);
            logoPicture.Size = new Size(60, 56);
            logoPicture.BackColor = Color.Transparent;
            logoPicture.SizeMode = PictureBoxSizeMode.Zoom;
            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                // The stream is null when the resource is not embedded; the picture is then left
                // empty, and a failed decode also leaves it empty.
                using (Stream imageStream = assembly.GetManifestResourceStream("LandeTro.ReparBoostIcon"))
                {
                    if (imageStream != null)
                    {
                        using (Image sourceImage = Image.FromStream(imageStream))
                        {
                            // Trimmed to the visible badge, eliminating the transparent margins from the source image.
                            logoPicture.Image = TrimTransparentEdges(sourceImage);
                        }
                    }
                }
            }
            catch { logoPicture.Image = null; }
            mainHeader.Controls.Add(logoPicture);

            Label logo = Label(mainHeader, "RÉPAR’BOOST", 75, 7, 224, 30, 16f, cyan, true);
            logo.AutoEllipsis = false;

            Label logoSub = Label(mainHeader, "CENTRE DE MAINTENANCE", 78, 37, 228, 18, 8.0f, muted, true);
            logoSub.AutoEllipsis = false;

            Panel brandDivider = new Panel();
            brandDivider.Location = new Point(317, 14);
            brandDivider.Size = new Size(1, 36);
            brandDivider.BackColor = edge;
            mainHeader.Controls.Add(brandDivider);

            // A rounded, clickable button avoids the Windows button clipping and always returns to the dashboard.
            homeButton = new Button();
            homeButton.Text = "←";
            homeButton.Location = new Point(331, 11);
            homeButton.Size = new Size(39, 39);
            homeButton.FlatStyle = FlatStyle.Flat;
            homeButton.FlatAppearance.BorderSize = 0;
            homeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(39, 57, 69);
            homeButton.BackColor = panel2;
            homeButton.ForeColor = cyan;
            homeButton.Font = new Font("Segoe UI", 16f, FontStyle.Regular);
            homeButton.Cursor = Cursors.Hand;
            homeButton.Click += delegate { ShowPage("Tableau de bord"); };
            homeButton.SizeChanged += delegate { SetRoundedRegion(homeButton, 14); };
            SetRoundedRegion(homeButton, 14);
            navTips.SetToolTip(homeButton, "Retour au tableau de bord");
            mainHeader.Controls.Add(homeButton);

            pageTitle = Label(mainHeader, "Tableau de bord", 382, 11, 278, 40, 16f, fg, true);

            headerMeta = Label(mainHeader, "SYSTÈME ACTIF", 0, 22, 206, 20, 8.5f, cyan, true);
            // The label's right edge sits 52 pixels from the header's right edge (258 − 206),
            // which leaves a 4-pixel gap before windowModeButton at 48 from the right.
            headerMeta.Location = new Point(mainHeader.Width - 258, 22);
            headerMeta.Anchor = AnchorStyles.Top | AnchorStyles.Right;

            windowModeButton = new Button();
            windowModeButton.Text = "□";
            windowModeButton.Location = new Point(mainHeader.Width - 48, 11);
            windowModeButton.Size = new Size(38, 38);
            windowModeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            windowModeButton.FlatStyle = FlatStyle.Flat;
            windowModeButton.FlatAppearance.BorderSize = 0;
            windowModeButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(39, 57, 69);
            windowModeButton.BackColor = panel2;
            windowModeButton.ForeColor = cyan;
            windowModeButton.Font = new Font("Segoe UI", 15f, FontStyle.Regular);
            windowModeButton.Cursor = Cursors.Hand;
            // Shares ToggleFullscreen with the F11 and Escape keys handled in ProcessCmdKey.
            windowModeButton.Click += delegate { ToggleFullscreen(); };
            windowModeButton.SizeChanged += delegate { SetRoundedRegion(windowModeButton, 12); };
            SetRoundedRegion(windowModeButton, 12);
            navTips.SetToolTip(windowModeButton, "Plein écran (F11)");
            mainHeader.Controls.Add(windowModeButton);

            navBar = new Panel();
            navBar.Location = new Point(16, 90);
            navBar.Size = new Size(Math.Max(1, ClientSize.Width - 32), 46);
            navBar.BackColor = Color.Transparent;
            navBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(navBar);

            string[] names = new string[] { "Tableau de bord", "Performance", "Nettoyage", "Dépannage", "Réparations", "Pilotes", "Internet", "Sécurité", "Activité" };
            foreach (string name in names)
            {
                string page = name;
                TopNavButton button = new TopNavButton(panel, panel2, fg, muted, green, edge);
                // Each button starts with its short caption and a full-name tooltip; LayoutShell
                // later switches to the full name when the buttons are wide enough.
                button.Text = NavigationCaption(page);
                button.Tag = page;
                button.Size = new Size(100, 42);
                // The page is read back from Tag on each click, and the same name keys the nav
                // dictionary and the pages dictionary.
                button.Click += delegate { ShowPage((string)button.Tag); };
                navTips.SetToolTip(button, page);
                navBar.Controls.Add(button);
                nav[name] = button;
            }

            pageHost = new Panel();
            pageHost.Location = new Point(16, 148);
            pageHost.Size = new Size(Math.Max(1, ClientSize.Width - 32), Math.Max(1, ClientSize.Height - 164));
            pageHost.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            pageHost.BackColor = Color.Transparent;
            pageHost.AutoScroll = true;
            Controls.Add(pageHost);

            // Every page panel fills pageHost and starts hidden; ShowPage makes exactly one
            // visible when the name matches.
            foreach (string name in names)
            {
                Panel page = new Panel();
                page.Dock = DockStyle.Fill;
                page.BackColor = Color.Transparent;
                page.Visible = false;
                pageHost.Controls.Add(page);
                pages[name] = page;
            }

            // Pages must exist in the dictionary before these builders run, and all of them must
            // run before CapturePageDesign below records their controls.
            BuildDashboard(pages["Tableau de bord"]);
            BuildPerformance(pages["Performance"]);
            BuildCleaning(pages["Nettoyage"]);
            BuildCheckup(pages["Dépannage"]);
            BuildSystemRepairs(pages["Réparations"]);
            BuildDrivers(pages["Pilotes"]);
            BuildSpeedtest(pages["Internet"]);
            BuildActivity(pages["Activité"]);
            BuildSecurity(pages["Sécurité"]);

            // Only controls present at this point are recorded; a control added to a page later
            // keeps whatever size it is given and is not rescaled.
            foreach (Panel page in pages.Values) CapturePageDesign(page);

            // Dashboard and internal controls are fixed on the original 827x640 design,
            // then scaled together to fit any available window or fullscreen area.
            pageHost.SizeChanged += delegate { ScalePagesToHost(pageHost.ClientSize); };
            // BeginInvoke defers the layout until queued window messages have run after the first
            // show, when the form's real size is known.
            Shown += delegate { BeginInvoke(new MethodInvoker(delegate { LayoutShell(); ScalePagesToHost(pageHost.ClientSize); })); };
            Resize += delegate
            {
                LayoutShell();
                // Fullscreen bounds are never recorded, so windowedBounds keeps the last size seen
                // with a frame, and only while the state is Normal.
                if (!borderlessFullscreen)
                {
                    windowedState = WindowState;
                    if (WindowState == FormWindowState.Normal) windowedBounds = Bounds;
                }
            };
            LayoutShell();
            ScalePagesToHost(pageHost.ClientSize);
            ShowPage("Tableau de bord");
        }

        /// <summary>
        /// Recomputes the title bar and navigation geometry from the settled form size.
        /// This is especially important for the borderless full-screen mode, where the
        /// window can transition from its normal or maximized state after creation.
        /// </summary>
        void LayoutShell()
        {
            if (IsDisposed) return;

            // The 32 and 164 subtractions match the fixed margins: 16 on each side, with pageHost
            // starting at y = 148 and leaving 16 below.
            int contentWidth = Math.Max(1, ClientSize.Width - 32);
            int contentHeight = Math.Max(1, ClientSize.Height - 164);

            if (mainHeader != null && !mainHeader.IsDisposed)
                mainHeader.Bounds = new Rectangle(16, 16, contentWidth, 64);

            if (navBar != null && !navBar.IsDisposed)
            {
                navBar.Bounds = new Rectangle(16, 90, contentWidth, 46);
                int gap = 5;
                // Math.Max avoids a division by zero if no navigation buttons exist.
                int visibleCount = Math.Max(1, nav.Count);
                // For example, a 960-wide client gives a 928-wide bar, so each of the nine buttons
                // is (928 − 8 × 5) / 9 = 98 pixels wide.
                int buttonWidth = Math.Max(1, (navBar.ClientSize.Width - (gap * (visibleCount - 1))) / visibleCount);
                int index = 0;
                foreach (Button navigationButton in nav.Values)
                {
                    navigationButton.Bounds = new Rectangle(index * (buttonWidth + gap), 2, buttonWidth, 42);
                    string itemName = Convert.ToString(navigationButton.Tag);
                    // At 140 pixels or more the full page name fits; with nine buttons that needs
                    // an 1300-pixel bar, that is, a client width of 1332.
                    navigationButton.Text = buttonWidth >= 140 ? itemName : NavigationCaption(itemName);
                    index++;
                }
            }

            if (headerMeta != null && !headerMeta.IsDisposed)
                headerMeta.Location = new Point(mainHeader.Width - 258, 22);
            if (windowModeButton != null && !windowModeButton.IsDisposed)
                windowModeButton.Location = new Point(mainHeader.Width - 48, 11);
            if (pageHost != null && !pageHost.IsDisposed)
                pageHost.Bounds = new Rectangle(16, 148, contentWidth, contentHeight);
        }

        /// <summary>
        /// Walks the control tree recursively, so controls nested in cards are captured too, each
        /// with bounds relative to its own parent.
        /// </summary>
        void CapturePageDesign(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                designBounds[control] = control.Bounds;
                if (control.Font != null) designFontSizes[control] = control.Font.Size;
                ListView list = control as ListView;
                if (list != null)
                {
                    int[] widths = new int[list.Columns.Count];
                    for (int index = 0; index < widths.Length; index++) widths[index] = list.Columns[index].Width;
                    designColumnWidths[list] = widths;
                }
                if (control.HasChildren) CapturePageDesign(control);
            }
        }

        void ScalePagesToHost(Size available)
        {
            const float designWidth = 827f, designHeight = 640f;
            // The scale is the smaller of the two axis ratios, so the 827x640 design fits both
            // ways, and it never drops below 1; smaller hosts scroll instead of shrinking.
            float scale = Math.Max(1f, Math.Min(available.Width / designWidth, available.Height / designHeight));
            // For a 1888x916 host, scale = min(2.283, 1.431) = 1.431, so the design becomes
            // 1184x916 and is offset (1888 − 1184) / 2 = 352 pixels to the right.
            int scaledWidth = (int)Math.Round(designWidth * scale), scaledHeight = (int)Math.Round(designHeight * scale);
            int horizontal = Math.Max(0, (available.Width - scaledWidth) / 2);
            // AutoScrollMinSize makes pageHost show scroll bars when it is smaller than the scaled
            // design, which happens at scale 1 below 827x640.
            if (pageHost != null && !pageHost.IsDisposed) pageHost.AutoScrollMinSize = new Size(scaledWidth, scaledHeight);
            foreach (KeyValuePair<Control, Rectangle> item in designBounds)
            {
                Control control = item.Key;
                if (control.IsDisposed) continue;
                Rectangle original = item.Value;
                // Docked controls are left to their dock layout; only their font and list columns
                // are rescaled.
                if (control.Dock == DockStyle.None)
                {
                    int x = 0;
                    // Only controls placed directly on a page get the centring offset; nested
                    // controls move with their already-scaled parent.
                    if (control.Parent != null) { foreach (Panel page in pages.Values) if (ReferenceEquals(control.Parent, page)) { x = horizontal; break; } }
                    // Every dimension is scaled from the captured design and rounded, with width
                    // and height kept at least 1.
                    control.Bounds = new Rectangle(x + (int)Math.Round(original.X * scale), (int)Math.Round(original.Y * scale), Math.Max(1, (int)Math.Round(original.Width * scale)), Math.Max(1, (int)Math.Round(original.Height * scale)));
                }
                float originalFont;
                if (designFontSizes.TryGetValue(control, out originalFont))
                {
                    Font previous = control.Font;
                    // Font sizes follow the same scale but are clamped to 8.5 to 28 points, so an
                    // 11-point label at scale 3 stops at 28.
                    control.Font = new Font(control.Font.FontFamily, Math.Max(8.5f, Math.Min(28f, originalFont * scale)), control.Font.Style);
                    // Only the control's own font is disposed; one it inherits is its parent's.
                    if (control.Parent != null && !ReferenceEquals(previous, control.Parent.Font)) previous.Dispose();
                }
                ListView list = control as ListView;
                int[] widths;
                if (list != null && designColumnWidths.TryGetValue(list, out widths))
                    for (int index = 0; index < widths.Length && index < list.Columns.Count; index++) list.Columns[index].Width = Math.Max(50, (int)Math.Round(widths[index] * scale));
            }
        }

        void ShowPage(string name)
        {
            activePage = name;
            // An unknown name hides every page and leaves no navigation button active.
            foreach (KeyValuePair<string, Panel> entry in pages) entry.Value.Visible = entry.Key == name;
            foreach (KeyValuePair<string, Button> button in nav)
            {
                TopNavButton navigationButton = button.Value as TopNavButton;
                if (navigationButton != null) navigationButton.Active = button.Key == name;
                button.Value.Invalidate();
            }
            if (pageTitle != null) pageTitle.Text = name;
            // The back button is hidden only on the dashboard itself.
            if (homeButton != null) homeButton.Visible = name != "Tableau de bord";
            Text = "Répar’Boost — " + name;
            if (performanceLiveTimer != null)
            {
                // The live refresh runs on every entry, while the diagnostic is launched only
                // until hasPerformanceReport is set; both are started without awaiting, so the
                // page shows at once.
                if (name == "Performance") { performanceLiveTimer.Start(); _ = RefreshLivePerformance(); if (!hasPerformanceReport) _ = RunPerformanceDiagnostic(); }
                else performanceLiveTimer.Stop();
            }
            // Defender status is refreshed each time the Security page is opened, not once.
            if (name == "Sécurité" && defenderStatus != null) { _ = RefreshDefenderStatus(); }
        }

        /// <summary>
        /// Gives the compact captions used when buttons are narrower than 140 pixels; names without
        /// an entry are shown in full.
        /// </summary>
        static string NavigationCaption(string name)
        {
            // Shorter captions make all nine main features visible across one header row.
            if (name == "Tableau de bord") return "Accueil";
            if (name == "Performance") return "Perf.";
            if (name == "Dépannage") return "Bilan";
            if (name == "Réparations") return "Réparer";
            return name;
        }

        void ToggleFullscreen()
        {
            if (!borderlessFullscreen)
            {
                // From a maximized or minimized state, RestoreBounds supplies the normal-size
                // rectangle to come back to.
                windowedBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                windowedState = WindowState;
                borderlessFullscreen = true;
                // The border is removed before maximizing so the maximized window covers the whole
                // screen, taskbar area included, without a frame. A maximized window is restored
                // first, as only a change of state maximizes it again without its frame.
                FormBorderStyle = FormBorderStyle.None;
                if (WindowState == FormWindowState.Maximized) WindowState = FormWindowState.Normal;
                WindowState = FormWindowState.Maximized;
                windowModeButton.Text = "❐";
                navTips.SetToolTip(windowModeButton, "Quitter le plein écran (F11 ou Échap)");
            }
            else
            {
                // Restore the sizable frame before returning to Normal, preventing a transient frameless resize border.
                FormBorderStyle = FormBorderStyle.Sizable;
                // The state is set to Normal before the saved bounds are applied, because bounds
                // set while maximized would not become the window's normal size.
                WindowState = FormWindowState.Normal;
                // A zero-sized rectangle means no windowed bounds were ever recorded, so the
                // current size is kept.
                if (windowedBounds.Width > 0 && windowedBounds.Height > 0) Bounds = windowedBounds;
                // Reapplying the saved state brings back a window that was maximized before
                // entering fullscreen.
                WindowState = windowedState;
                borderlessFullscreen = false;
                windowModeButton.Text = "□";
                navTips.SetToolTip(windowModeButton, "Plein écran (F11)");
            }
            // The client area changes sharply in both directions, so the header and navigation are
            // laid out again immediately.
            LayoutShell();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // F11 toggles from anywhere in the window because command keys are seen before the
            // focused control.
            if (keyData == Keys.F11) { ToggleFullscreen(); return true; }
            // Escape is taken only in fullscreen; otherwise it passes on to the focused control
            // and the base form.
            if (keyData == Keys.Escape && borderlessFullscreen) { ToggleFullscreen(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        void BuildDashboard(Panel p)
        {
            Label(p, "Centre de maintenance", 2, 3, 790, 38, 20f, fg, true);
            Label(p, "Toutes les fonctions, en un coup d’œil.", 4, 44, 790, 25, 10f, muted, false);

            // Tiles are 268 wide on a 275-pixel pitch (x = 2, 277, 552) and 160 apart vertically.
            AddDashboardTile(p, 2, 86, "PERFORMANCE", "CPU · mémoire · GPU", "Performance", cyan);
            AddDashboardTile(p, 277, 86, "NETTOYAGE", "Caches et fichiers temporaires", "Nettoyage", green);
            AddDashboardTile(p, 552, 86, "DÉPANNAGE", "État général du PC", "Dépannage", cyan);
            AddDashboardTile(p, 2, 246, "PILOTES", "Mises à jour constructeur", "Pilotes", green);
            AddDashboardTile(p, 277, 246, "INTERNET", "État et réponse réseau", "Internet", cyan);
            AddDashboardTile(p, 552, 246, "SÉCURITÉ", "Microsoft Defender", "Sécurité", green);
            // The last two tiles span 140 to 687, whose middle, 413.5, is the centre of the
            // 827-pixel design, so the short last row is centred.
            AddDashboardTile(p, 140, 406, "ACTIVITÉ", "Historique des actions", "Activité", cyan);
            AddDashboardTile(p, 419, 406, "RÉPARATIONS", "Réparer les fichiers Windows", "Réparations", green);
        }

        void AddDashboardTile(Control parent, int x, int y, string title, string detail, string page, Color accent)
        {
            Panel tile = Card(parent, x, y, 268, 142, null);
            AddDashboardOrb(tile, 12, 14, page, accent);
            Label titleLabel = Label(tile, title, 80, 17, 174, 24, 10f, accent, true);
            Label detailLabel = Label(tile, detail, 80, 44, 174, 42, 9f, fg);
            Button open = Action(tile, "OUVRIR", 14, 94, 240, 34, false);
            open.Click += delegate { ShowPage(page); };
            // The card, both labels, the orb and the button all open the same page, so a click
            // anywhere on the tile navigates.
            tile.Cursor = titleLabel.Cursor = detailLabel.Cursor = Cursors.Hand;
            tile.Click += delegate { ShowPage(page); };
            titleLabel.Click += delegate { ShowPage(page); };
            detailLabel.Click += delegate { ShowPage(page); };
        }

        void AddDashboardOrb(Control parent, int x, int y, string page, Color accent)
        {
            Panel orb = new Panel();
            orb.Location = new Point(x, y);
            orb.Size = new Size(58, 58);
            orb.BackColor = Color.FromArgb(11, 33, 47);
            orb.Paint += delegate(object sender, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // The transform maps the 58x58 design onto the orb's current size, so after page
                // scaling the rings and pictogram grow with it.
                e.Graphics.ScaleTransform(orb.Width / 58f, orb.Height / 58f);
                using (GraphicsPath circle = new GraphicsPath())
                using (Pen ringLight = new Pen(Color.FromArgb(190, accent), 2f))
                using (Pen ringDark = new Pen(Color.FromArgb(70, accent), 2f))
                {
                    // Drawing is relative to the 58x58 design, scaled to the orb, so the 47-pixel
                    // ring leaves a 5-pixel margin on each side.
                    circle.AddEllipse(5, 5, 47, 47);
                    // Angles run clockwise from the positive x axis: 215° + 120° ends at 335°, and
                    // the second arc covers 35° to 155°, which leaves two 60° gaps between them.
                    e.Graphics.DrawArc(ringLight, 5, 5, 47, 47, 215, 120); // gauche et haut
                    e.Graphics.DrawArc(ringDark, 5, 5, 47, 47, 35, 120);   // droite et bas
                    DrawDashboardPictogram(e.Graphics, page, accent);
                }
            };
            // A corner radius of half the width turns the region into a circle at any scaled size;
            // 29 is half the 58-pixel design.
            orb.SizeChanged += delegate { SetRoundedRegion(orb, orb.Width / 2); };
            SetRoundedRegion(orb, 29);
            parent.Controls.Add(orb);
            orb.Cursor = Cursors.Hand;
            orb.Click += delegate { ShowPage(page); };
            orb.BringToFront();
        }

        /// <summary>
        /// Coordinates are in the orb's 58-unit design space; the pen and brush use the tile's
        /// accent colour.
        /// </summary>
        void DrawDashboardPictogram(Graphics g, string page, Color accent)
        {
            using (Pen p = new Pen(accent, 1.8f))
            using (SolidBrush fill = new SolidBrush(Color.FromArgb(170, accent)))
            using (GraphicsPath path = new GraphicsPath())
            {
                p.StartCap = LineCap.Round;
                p.EndCap = LineCap.Round;
                if (page == "Booster de jeux")
                {
                    // Manette discrète : vitesse sans pictogramme de flamme ou d'éclair.
                    using (GraphicsPath gamepad = RoundedPath(new Rectangle(16, 23, 27, 14), 6)) g.DrawPath(p, gamepad);
                    g.DrawLine(p, 21, 27, 21, 33); g.DrawLine(p, 18, 30, 24, 30);
                    g.FillEllipse(fill, 33, 27, 3.5f, 3.5f); g.FillEllipse(fill, 37, 31, 3.5f, 3.5f);
                }
                else if (page == "Performance")
                {
                    g.DrawLine(p, 18, 40, 40, 40); g.DrawLine(p, 18, 40, 18, 19);
                    g.DrawLine(p, 23, 37, 23, 31); g.DrawLine(p, 29, 37, 29, 25); g.DrawLine(p, 35, 37, 35, 21);
                }
                else if (page == "Nettoyage")
                {
                    g.DrawLine(p, 22, 19, 34, 33);
                    path.AddPolygon(new[] { new Point(31, 30), new Point(41, 34), new Point(37, 41), new Point(27, 36) });
                    g.FillPath(fill, path); g.DrawPath(p, path);
                }
                else if (page == "Dépannage")
                {
                    g.DrawEllipse(p, 19, 18, 12, 12); g.DrawEllipse(p, 23, 22, 4, 4);
                    g.DrawLine(p, 29, 29, 40, 40); g.DrawLine(p, 36, 36, 40, 33); g.DrawLine(p, 38, 38, 35, 41);
                }
                else if (page == "Pilotes")
                {
                    using (GraphicsPath chip = RoundedPath(new Rectangle(21, 21, 16, 16), 3)) g.DrawPath(p, chip);
                    for (int i = 0; i < 4; i++) { int c = 23 + i * 4; g.DrawLine(p, c, 17, c, 21); g.DrawLine(p, c, 37, c, 41); g.DrawLine(p, 17, c, 21, c); g.DrawLine(p, 37, c, 41, c); }
                }
                else if (page == "Internet")
                {
                    g.DrawEllipse(p, 17, 17, 24, 24); g.DrawEllipse(p, 24, 17, 10, 24); g.DrawLine(p, 18, 25, 40, 25); g.DrawLine(p, 18, 33, 40, 33);
                }
                else if (page == "Sécurité")
                {
                    path.AddPolygon(new[] { new Point(29, 17), new Point(39, 21), new Point(38, 31), new Point(29, 40), new Point(20, 31), new Point(19, 21) });
                    g.DrawPath(p, path); g.DrawLine(p, 24, 29, 28, 33); g.DrawLine(p, 28, 33, 35, 25);
                }
                else
                {
                    // Pages without their own drawing fall through to this line chart, which here
                    // covers Activité and Réparations.
                    g.DrawLine(p, 17, 40, 17, 19); g.DrawLine(p, 17, 40, 41, 40);
                    g.DrawLines(p, new[] { new Point(20, 35), new Point(25, 30), new Point(29, 33), new Point(35, 23), new Point(40, 26) });
                }
            }
        }

        void BuildGameBooster(Panel p)
        {
            Label(p, "Booster de jeux", 2, 3, 770, 38, 22f, fg, true);
            Label(p, "Lance le jeu avec une priorité CPU renforcée ; les autres fenêtres seront réduites puis réaffichées.", 4, 45, 790, 27, 10f, muted);

            // The drop handlers are attached to the card and to both of its labels, so a file
            // dropped on the text is still accepted.
            Panel drop = Card(p, 2, 86, 810, 126, null);
            drop.AllowDrop = true;
            drop.DragEnter += GameDragEnter;
            drop.DragDrop += GameDragDrop;
            Label dropTitle = Label(drop, "GLISSE UN FICHIER .EXE ICI", 20, 21, 520, 25, 12f, cyan, true);
            dropTitle.AllowDrop = true; dropTitle.DragEnter += GameDragEnter; dropTitle.DragDrop += GameDragDrop;
            Label dropDetail = Label(drop, "Chaque jeu ajouté apparaît dans une carte ci-dessous.", 20, 55, 520, 22, 10f, muted);
            dropDetail.AllowDrop = true; dropDetail.DragEnter += GameDragEnter; dropDetail.DragDrop += GameDragDrop;
            Button add = Action(drop, "AJOUTER UN JEU", 585, 36, 195, 42, true);
            add.Click += delegate { BrowseGameExecutable(); };

            gameCards = new FlowLayoutPanel();
            gameCards.Location = new Point(2, 228);
            gameCards.Size = new Size(810, 358);
            gameCards.AutoScroll = true;
            gameCards.WrapContents = true;
            gameCards.FlowDirection = FlowDirection.LeftToRight;
            gameCards.BackColor = Color.Transparent;
            p.Controls.Add(gameCards);

            // Each saved line is handed to AddGameCard with false, whereas user drops and file
            // browsing pass true.
            string savedLibrary = GameLibraryPath();
            try
            {
                if (File.Exists(savedLibrary))
                    foreach (string savedPath in File.ReadAllLines(savedLibrary)) AddGameCard(savedPath, false);
            }
            catch { Log("La bibliothèque de jeux enregistrée n’a pas pu être lue."); }
            // The placeholder appears only when no saved path produced a game entry.
            if (gamePaths.Count == 0) Label(gameCards, "Tes jeux ajoutés s’afficheront ici.", 12, 12, 330, 28, 10f, muted);
        }

        void GameDragEnter(object sender, DragEventArgs e)
        {
            // Only file-list drags show the copy cursor; anything else is refused.
            e.Effect = e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        void GameDragDrop(object sender, DragEventArgs e)
        {
            string[] paths = e.Data == null ? null : e.Data.GetData(DataFormats.FileDrop) as string[];
            // Every dropped path is passed on as is; any extension or duplicate check is left to
            // AddGameCard.
            if (paths != null) foreach (string path in paths) AddGameCard(path, true);
        }

        void BrowseGameExecutable()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Ajouter un jeu";
                dialog.Filter = "Jeu Windows (*.exe)|*.exe";
                // Several executables can be picked at once, and each is added in turn.
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    foreach (string path in dialog.FileNames) AddGameCard(path, true);
            }
        }

        /// <summary>
        /// A rounded card added to parent; a null background means the panel colour.
        /// </summary>
        Panel Card(Control parent, int x, int y, int width, int height, Color? background = null)
        {
            Panel card = new Panel();
            card.Location = new Point(x, y);
            card.Size = new Size(width, height);
            card.BackColor = background ?? panel;
            // The region is a fixed shape, so it is rebuilt on each resize; without this, scaled
            // cards would keep their design-size clipping.
            card.SizeChanged += delegate { SetRoundedRegion(card, 14); };
            SetRoundedRegion(card, 14);
            parent.Controls.Add(card);
            return card;
        }

        /// <summary>
        /// Labels clip with an ellipsis by default; callers that need the full text turn
        /// AutoEllipsis off.
        /// </summary>
        Label Label(Control parent, string text, int x, int y, int width, int height, float size, Color color, bool bold = false)
        {
            Label label = new Label();
            label.Text = text;
            label.Location = new Point(x, y);
            label.Size = new Size(width, height);
            label.ForeColor = color;
            label.BackColor = Color.Transparent;
            label.Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular);
            label.AutoEllipsis = true;
            parent.Controls.Add(label);
            return label;
        }

        Button Action(Control parent, string text, int x, int y, int width, int height, bool primary = false)
        {
            // The primary flag is passed to the custom button together with the palette colours.
            FuturisticActionButton button = new FuturisticActionButton(primary, panel2, edge, fg, cyan, green);
            button.Text = text;
            button.Location = new Point(x, y);
            button.Size = new Size(width, height);
            button.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            parent.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Applies the dark palette and fixed headers to a list; column widths are then captured
        /// and scaled like other controls.
        /// </summary>
        void StyleDataList(ListView list)
        {
            list.BorderStyle = BorderStyle.None;
            list.BackColor = panel2;
            list.ForeColor = fg;
            list.Font = new Font("Segoe UI", 9.5f);
            list.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        }

        static void SetRoundedRegion(Control control, int radius)
        {
            // Zero-sized controls are skipped because they have no area to clip.
            if (control.Width <= 0 || control.Height <= 0) return;
            using (GraphicsPath path = RoundedPath(new Rectangle(0, 0, control.Width, control.Height), radius))
                control.Region = new Region(path);
        }

        /// <summary>
        /// The radius is doubled before being handed to MakePath.
        /// </summary>
        static GraphicsPath RoundedPath(Rectangle bounds, int radius) => FuturisticProgressBar.MakePath(bounds, radius * 2);

        /// <summary>
        /// Crops the image to the bounding box of its non-transparent pixels; a fully transparent
        /// image is returned whole.
        /// </summary>
        static Image TrimTransparentEdges(Image source)
        {
            using (Bitmap bitmap = new Bitmap(source))
            {
                // The bounds start inverted (left = width, right = −1), so the first
                // non-transparent pixel sets all four at once.
                int left = bitmap.Width, top = bitmap.Height, right = -1, bottom = -1;
                for (int y = 0; y < bitmap.Height; y++)
                    for (int x = 0; x < bitmap.Width; x++)
                        if (bitmap.GetPixel(x, y).A > 0) { left = Math.Min(left, x); right = Math.Max(right, x); top = Math.Min(top, y); bottom = y; }
                // For instance, opaque pixels in columns 4 to 59 and rows 2 to 61 give FromLTRB(4,
                // 2, 60, 62), a 56x60 crop.
                Rectangle visible = right < 0 ? new Rectangle(0, 0, bitmap.Width, bitmap.Height) : Rectangle.FromLTRB(left, top, right + 1, bottom + 1);
                Bitmap trimmed = new Bitmap(visible.Width, visible.Height);
                using (Graphics g = Graphics.FromImage(trimmed))
                    g.DrawImage(bitmap, new Rectangle(0, 0, visible.Width, visible.Height), visible, GraphicsUnit.Pixel);
                // The caller owns the returned bitmap; the working copy of the source is disposed
                // on exit.
                return trimmed;
            }
        }

        /// <summary>
        /// Undoes the tray hide: the form is shown, taken out of the minimized state if needed, and
        /// brought to the foreground.
        /// </summary>
        void ShowWindow()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }
    }
}
