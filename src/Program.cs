/*
 * Main either runs one command-line task and exits, or starts the interactive app. A recognised
 * switch followed by a value hands that value to a MainForm static method and turns the result
 * into the process exit code. Otherwise a named mutex allows only one interactive instance per
 * session. A splash form then runs on its own STA thread while MainForm is built on the main
 * thread, and the splash closes once the main window is shown or its construction throws.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace LandeTro
{
    internal static class Program
    {
         [STAThread]
        static void Main(string[] args)
        {
            // Each switch needs args.Length > 1, so a switch given without its value falls through
            // to normal startup. Example: "a,,b" splits to ["a","b"] because RemoveEmptyEntries
            // drops the empty slot.
            if (args != null && args.Length > 1 && string.Equals(args[0], "--install-driver-updates", StringComparison.OrdinalIgnoreCase))
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                try
                {
                    string[] ids = args[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    string result = MainForm.InstallDriverUpdatesByIds(ids);
                    MessageBox.Show(result, "Répar’Boost — pilotes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Environment.ExitCode = 0;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Installation impossible : " + ex.Message, "Répar’Boost — pilotes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    Environment.ExitCode = 1;
                }
                return;
            }

            if (args != null && args.Length > 1 && string.Equals(args[0], "--run-system-checkup", StringComparison.OrdinalIgnoreCase))
            {
                // The exit code is whatever the MainForm method returns; this path shows no
                // message box and sets no visual styles.
                Environment.ExitCode = MainForm.RunSystemIntegrityCheckInBackground(args[1]);
                return;
            }

            if (args != null && args.Length > 1 && string.Equals(args[0], "--run-system-repair", StringComparison.OrdinalIgnoreCase))
            {
                Environment.ExitCode = MainForm.RunSystemRepairInBackground(args[1]);
                return;
            }

            bool createdNew;
            // A false createdNew means another process in this session already owns the mutex. The
            // using block keeps the mutex held until Application.Run(main) returns.
            using (Mutex singleInstance = new Mutex(true, @"Local\ReparBoost.SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    MessageBox.Show("Répar’Boost est déjà ouvert (éventuellement dans la zone de notification).",
                                    "Répar’Boost", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                SplashForm splash = new SplashForm();
                // The splash needs its own message loop so it keeps animating while MainForm's
                // constructor blocks this thread. IsBackground stops that loop from keeping the
                // process alive after the main window exits.
                Thread uiThread = new Thread(() => Application.Run(splash));
                uiThread.IsBackground = true;
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                try
                {
                    MainForm main = new MainForm();
                    // Shown fires on the main thread, so CloseSplash must marshal the close to the
                    // splash thread.
                    main.Shown += delegate { splash.CloseSplash(); };
                    Application.Run(main);
                }
                catch
                {
                    // Without this, a failing MainForm would leave the splash open until the
                    // process ended.
                    splash.CloseSplash();
                    throw;
                }
            }
        }
    }
}
