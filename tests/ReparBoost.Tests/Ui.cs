using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LandeTro.Tests
{
    /// <summary>Drives MainForm as Program builds it: its private members, its message loop and its dialogs.</summary>
    internal static class Ui
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>A folder of the checkout's stubs/, found above the test assembly.</summary>
        public static string Stubs(string relative)
        {
            string folder = Path.GetDirectoryName(typeof(Ui).Assembly.Location);
            while (!Directory.Exists(Path.Combine(folder, "stubs"))) folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, "stubs", relative);
        }

        /// <summary>A private nested type of MainForm, by name.</summary>
        public static Type Nested(string name) => typeof(MainForm).GetNestedType(name, BindingFlags.NonPublic);

        /// <summary>A new instance of a private nested class of MainForm.</summary>
        public static object New(string name) => Activator.CreateInstance(Nested(name), true);

        public static T Get<T>(object target, string name) => (T)target.GetType().GetField(name, Members).GetValue(target);

        public static void Set(object target, string name, object value) => target.GetType().GetField(name, Members).SetValue(target, value);

        public static object Call(object target, string name, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            MethodInfo method = type.GetMethods(Members).First(m => m.Name == name && m.GetParameters().Length == args.Length);
            try { return method.Invoke(target is Type ? null : target, args); }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        /// <summary>Pumps the message loop until the condition holds, failing after the time given.</summary>
        public static void Pump(Func<bool> until, int seconds = 30)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!until())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "Condition not reached in " + seconds + " s.");
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public static MainForm Open()
        {
            // Awaits in the form resume on its own thread, as under Application.Run, not on xunit's context.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            MainForm form = new MainForm();
            form.Show();
            Pump(() => form.Visible);
            return form;
        }

        public static void Quit(MainForm form)
        {
            if (form.IsDisposed) return;
            Set(form, "allowClose", true);
            form.Close();
            form.Dispose();
            Application.DoEvents();
        }

        public static Panel Page(MainForm form, string name) => Get<Dictionary<string, Panel>>(form, "pages")[name];

        public static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        public static Button Button(Control parent, string text) => All(parent).OfType<Button>().First(b => b.Text == text);

        /// <summary>Shows the page through its navigation button.</summary>
        public static void Show(MainForm form, string page) => Get<Dictionary<string, Button>>(form, "nav")[page].PerformClick();

        /// <summary>Shows the page, as PerformClick only clicks a visible button, then clicks the button named.</summary>
        public static void Click(MainForm form, string page, string text)
        {
            if (!Page(form, page).Visible) Show(form, page);
            Button(Page(form, page), text).PerformClick();
        }
    }

    /// <summary>
    /// Answers message boxes while a modal loop runs: each dialog whose caption is listed gets the
    /// button named for it. Every caption seen is kept, with the dialog's text.
    /// </summary>
    internal sealed class Dialogs : IDisposable
    {
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        readonly Dictionary<string, string> answers = new Dictionary<string, string>();
        public readonly List<string> Seen = new List<string>();

        public Dialogs(params string[] captionThenButton)
        {
            for (int i = 0; i < captionThenButton.Length; i += 2) answers[captionThenButton[i]] = captionThenButton[i + 1];
            timer.Tick += delegate
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().ToArray())
                {
                    string answer;
                    if (dialog is MainForm || !answers.TryGetValue(dialog.Text, out answer)) continue;
                    Button button = Ui.All(dialog).OfType<Button>().FirstOrDefault(b => b.Text == answer);
                    if (button == null) continue;
                    Seen.Add(dialog.Text + ": " + string.Join(" ", Ui.All(dialog).Where(c => !(c is Button)).Select(c => c.Text)));
                    button.PerformClick();
                }
            };
            timer.Start();
        }

        public void Dispose()
        {
            timer.Stop();
            timer.Dispose();
        }
    }
}
