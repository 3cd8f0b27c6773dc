/*
 * Exercises the main window's shell through the Ui helpers. Most tests open a MainForm, drive it
 * by clicks, reflected private fields and method calls, and check page visibility, the title and
 * the window caption. Each of those tests quits the form in a finally block, so no window is left
 * open for the next test. One test instead runs Program.Main on the test thread while a background
 * watcher waits for the splash and the main form, hooks the splash's animation timer and quits
 * through the tray menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace LandeTro.Tests
{
    public class ShellTests
    {
        [Fact]
        public void OpensOnTheDashboardAndNavigatesBetweenPages()
        {
            MainForm form = Ui.Open();
            try
            {
                // The nav dictionary maps page names to their navigation buttons, so
                // nav["Internet"] is the Internet page's button; the count checks that there are
                // nine.
                Dictionary<string, Button> nav = Ui.Get<Dictionary<string, Button>>(form, "nav");
                Label title = Ui.Get<Label>(form, "pageTitle");
                Assert.Equal(9, nav.Count);
                Assert.True(Ui.Page(form, "Tableau de bord").Visible);
                Assert.Equal("Tableau de bord", title.Text);
                // The window starts wide enough for the header to show "SYSTÈME ACTIF" beside the title.
                Assert.True(Ui.Get<Label>(form, "headerMeta").Left >= title.Right);

                // The tile is found through its "NETTOYAGE" label's parent, so the OUVRIR button
                // searched is the one inside that tile and not a same-text button on another tile.
                Control tile = Ui.All(Ui.Page(form, "Tableau de bord")).First(c => c.Text == "NETTOYAGE").Parent;
                Ui.Button(tile, "OUVRIR").PerformClick();
                Assert.True(Ui.Page(form, "Nettoyage").Visible);
                Assert.False(Ui.Page(form, "Tableau de bord").Visible);
                Assert.Equal("Nettoyage", title.Text);
                // The caption is "Répar’Boost — " followed by the page name, as the three caption
                // checks show for three different pages.
                Assert.Equal("Répar’Boost — Nettoyage", form.Text);

                nav["Internet"].PerformClick();
                Assert.True(Ui.Page(form, "Internet").Visible);
                Assert.Equal("Internet", title.Text);
                Assert.Equal("Répar’Boost — Internet", form.Text);

                Ui.Get<Button>(form, "homeButton").PerformClick();
                Assert.True(Ui.Page(form, "Tableau de bord").Visible);
                Assert.Equal("Répar’Boost — Tableau de bord", form.Text);
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void NormalLaunchAnimatesTheSplashOnItsOwnThreadWhileTheDashboardIsBuilt()
        {
            // Program.Main runs on this thread, the main thread; a watcher hooks the splash's
            // marquee timer, then quits through the tray menu once the dashboard shows.
            List<Thread> ticks = new List<Thread>();
            Thread main = Thread.CurrentThread;
            Thread watcher = new Thread(() =>
            {
                Control bar = null;
                System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
                // Polls for up to 30 s. OpenForm returns null while the forms are still being
                // built, so the loop simply retries; if the splash never shows, bar stays null, no
                // tick is recorded and Assert.NotEmpty fails.
                while (bar == null && clock.Elapsed.TotalSeconds < 30) { Thread.Sleep(5); bar = OpenForm<SplashForm, FuturisticProgressBar>(); }
                // Records the thread that raises each tick. The list is locked because the main
                // thread reads it after Main returns.
                if (bar != null) Ui.Get<System.Windows.Forms.Timer>(bar, "animationTimer").Tick += delegate { lock (ticks) ticks.Add(Thread.CurrentThread); };
                MainForm form = null;
                while (form == null || !form.Visible) { Thread.Sleep(5); form = OpenForm<MainForm, MainForm>(); }
                // BeginInvoke runs the click on the form's own UI thread instead of the watcher
                // thread; clicking "Quitter" is what lets the Main call below return.
                form.BeginInvoke(new MethodInvoker(() => Ui.Get<NotifyIcon>(form, "tray").ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == "Quitter").PerformClick()));
            });
            // Because the thread is a background thread, a watcher stuck in its wait loop does not
            // keep the test process alive.
            watcher.IsBackground = true;
            watcher.Start();
            // The (object) cast passes the empty string array as Main's single argument; without
            // it, the array would be taken as the params array itself and Main would get no
            // arguments.
            Ui.Call(typeof(Program), "Main", (object)new string[0]);
            // The marquee moved while MainForm was being built, and never from the main thread.
            lock (ticks)
            {
                Assert.NotEmpty(ticks);
                Assert.DoesNotContain(main, ticks);
            }
        }

        /// <summary>The first control of type T in the open form of type F, read from another thread while forms and controls come and go.</summary>
        static T OpenForm<F, T>() where F : Form where T : Control
        {
            // Forms and their control trees can change during enumeration from this thread, so any
            // exception counts as "not found yet" and callers poll again. The form itself is
            // included, so OpenForm<MainForm, MainForm> returns the form.
            try { return Application.OpenForms.Cast<Form>().OfType<F>().SelectMany(f => new Control[] { f }.Concat(Ui.All(f))).OfType<T>().FirstOrDefault(); }
            catch (Exception) { return null; }
        }

        [Fact]
        public void F11TogglesBorderlessFullScreenAndEscapeLeavesIt()
        {
            MainForm form = Ui.Open();
            try
            {
                System.Drawing.Rectangle windowed = form.Bounds;
                // Runs the enter-and-leave cycle twice, leaving by F11 the first time and by
                // Escape the second. Each pass first checks that Escape is not handled while the
                // window is in windowed mode.
                foreach (Keys leave in new[] { Keys.F11, Keys.Escape })
                {
                    Assert.False(PressKey(form, Keys.Escape));
                    Assert.True(PressKey(form, Keys.F11));
                    // Without a window manager, Xvfb leaves the maximised state to no one, so the
                    // mode is read from the form's own flag and border.
                    Assert.True(Ui.Get<bool>(form, "borderlessFullscreen"));
                    Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);
                    Assert.True(PressKey(form, leave));
                    Assert.False(Ui.Get<bool>(form, "borderlessFullscreen"));
                    Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
                    Assert.Equal(FormWindowState.Normal, form.WindowState);
                    // Both passes must bring back the size captured before the first entry into
                    // full screen.
                    Assert.Equal(windowed.Size, form.Bounds.Size);
                }
            }
            finally { Ui.Quit(form); }
        }

        static bool PressKey(MainForm form, Keys key)
        {
            Message message = new Message();
            // Calls ProcessCmdKey with an empty Message and the key; its bool result tells whether
            // the form handled the key.
            return (bool)Ui.Call(form, "ProcessCmdKey", message, key);
        }

        [Fact]
        public void UserCloseHidesToTheTrayWhoseMenuOpensDriversAndQuits()
        {
            MainForm form = Ui.Open();
            try
            {
                // Ui.Quit sets allowClose before closing; without that flag, Close leaves the form
                // hidden but not disposed.
                form.Close();
                Application.DoEvents();
                Assert.False(form.IsDisposed);
                Assert.False(form.Visible);

                ToolStripItemCollection menu = Ui.Get<NotifyIcon>(form, "tray").ContextMenuStrip.Items;
                menu.Cast<ToolStripItem>().First(i => i.Text == "Pilotes").PerformClick();
                // Waits until the "Pilotes" menu item has shown the form again before checking
                // which page is visible.
                Ui.Pump(() => form.Visible);
                Assert.True(Ui.Page(form, "Pilotes").Visible);

                menu.Cast<ToolStripItem>().First(i => i.Text == "Quitter").PerformClick();
                // Fails after 30 s if "Quitter" does not dispose the form; Ui.Quit in the finally
                // block then returns early because the form is disposed.
                Ui.Pump(() => form.IsDisposed);
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void ActivityListsLogLinesNewestFirstAndClears()
        {
            MainForm form = Ui.Open();
            try
            {
                Ui.Call(form, "Log", "première ligne");
                Ui.Call(form, "Log", "seconde ligne");
                ListBox activity = Ui.Get<ListBox>(form, "activity");
                // The newest line is at index 0. EndsWith allows for whatever Log puts in front of
                // the message.
                Assert.EndsWith("seconde ligne", (string)activity.Items[0]);
                Assert.EndsWith("première ligne", (string)activity.Items[1]);

                // Ui.Click shows the Activité page first, because PerformClick only clicks a
                // visible button.
                Ui.Click(form, "Activité", "EFFACER LE JOURNAL");
                Assert.Empty(activity.Items);
            }
            finally { Ui.Quit(form); }
        }
    }
}
