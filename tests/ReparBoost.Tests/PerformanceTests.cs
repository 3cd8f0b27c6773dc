/*
 * Tests MainForm's performance page. OpenPerformance opens the form on that page, and AssertReport
 * waits for hasPerformanceReport before checking that the process list holds this test's own
 * process and that the advice starts with a known phrase. Other tests cover refresh logging, the
 * live gauges, the free-up analysis, refusals of the close action, and the CPU and memory
 * thresholds of FilterBoostCandidates. A theory checks which names IsProtectedApplication
 * protects.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace LandeTro.Tests
{
    public class PerformanceTests
    {
        /// <summary>
        /// Known starts of the advice text; index 2 is the low disk-space advice, which
        /// AssertReport also rules out.
        /// </summary>
        static readonly string[] Advices = { "Le processeur est très chargé.", "La mémoire est presque saturée.", "Le disque système a moins de 10 %", "Le GPU est très sollicité.", "Aucune saturation majeure" };

        static MainForm OpenPerformance()
        {
            MainForm form = Ui.Open();
            Ui.Show(form, "Performance");
            return form;
        }

        static void AssertReport(MainForm form)
        {
            Ui.Pump(() => Ui.Get<bool>(form, "hasPerformanceReport"));
            ListView processes = Ui.Get<ListView>(form, "processList");
            int self = Process.GetCurrentProcess().Id;
            // The row Tag holds the process id, so this test's own process must appear in the
            // list.
            Assert.Contains(processes.Items.Cast<ListViewItem>(), row => (int)row.Tag == self);
            string advice = Ui.Get<Label>(form, "perfAdvice").Text;
            Assert.Contains(Advices, start => advice.StartsWith(start, StringComparison.Ordinal));
            // The system drive cannot be read under Mono, so no advice may speak of its free space.
            Assert.False(advice.StartsWith(Advices[2], StringComparison.Ordinal), advice);
        }

        /// <summary>
        /// Counts diagnostic lines in the activity log, so a refresh can be shown to log exactly
        /// one more.
        /// </summary>
        static int DiagnosticLines(MainForm form) =>
            Ui.Get<ListBox>(form, "activity").Items.Cast<string>().Count(line => line.Contains("  Diagnostic performances : CPU "));

        [Fact]
        public void OpeningThePageListsProcessesAndAdvisesAndRefreshDoesItAgain()
        {
            MainForm form = OpenPerformance();
            try
            {
                AssertReport(form);
                int logged = DiagnosticLines(form);
                Ui.Click(form, "Performance", "ACTUALISER");
                // Clicking ACTUALISER clears the report flag before returning, so the next wait
                // really sees a new report.
                Assert.False(Ui.Get<bool>(form, "hasPerformanceReport"));
                AssertReport(form);
                Assert.Equal(logged + 1, DiagnosticLines(form));
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void LiveGaugesShowCpuAndRamAfterTwoTicks()
        {
            MainForm form = OpenPerformance();
            try
            {
                Control cpu = Ui.Get<Control>(form, "cpuLiveGauge"), ram = Ui.Get<Control>(form, "memoryLiveGauge");
                // Both gauges' readout fields must end in " %"; 10 is the limit given to Pump.
                Ui.Pump(() => Ui.Get<string>(cpu, "readout").EndsWith(" %") && Ui.Get<string>(ram, "readout").EndsWith(" %"), 10);
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void AnalyseAndFreeFindsNoHeavyDesktopApplicationHere()
        {
            MainForm form = OpenPerformance();
            try
            {
                Ui.Pump(() => Ui.Get<bool>(form, "hasPerformanceReport"));
                Ui.Click(form, "Performance", "ANALYSER + LIBÉRER");
                Label advice = Ui.Get<Label>(form, "perfAdvice");
                Ui.Pump(() => advice.Text.StartsWith("Aucune application très consommatrice à proposer", StringComparison.Ordinal));
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void CloseSelectionRefusesNoRowAndProtectedNames()
        {
            MainForm form = OpenPerformance();
            try
            {
                Ui.Pump(() => Ui.Get<bool>(form, "hasPerformanceReport"));
                ListView processes = Ui.Get<ListView>(form, "processList");
                // "Confirmer la fermeture" is answered No in case it appears; the Seen check shows
                // that only the two refusals were shown, in that order.
                using (Dialogs dialogs = new Dialogs("Aucune sélection", "OK", "Application protégée", "OK", "Confirmer la fermeture", "No"))
                {
                    processes.SelectedItems.Clear();
                    Ui.Click(form, "Performance", "FERMER LA SÉLECTION");
                    // A hand-added row named svchost, with 4 as its process id, must be refused as
                    // protected.
                    ListViewItem row = processes.Items.Add("svchost");
                    row.Tag = 4;
                    row.Selected = true;
                    Ui.Click(form, "Performance", "FERMER LA SÉLECTION");
                    Assert.Equal(new[] { "Aucune sélection", "Application protégée" }, dialogs.Seen.Select(seen => seen.Split(':')[0]));
                }
            }
            finally { Ui.Quit(form); }
        }

        /// <summary>
        /// Builds the form's internal BoostCandidate, wrapping a ProcessUsage, through reflection.
        /// </summary>
        static object Candidate(double cpu, long memory)
        {
            object usage = Ui.New("ProcessUsage");
            Ui.Set(usage, "CpuPercent", cpu);
            Ui.Set(usage, "Memory", memory);
            object candidate = Ui.New("BoostCandidate");
            Ui.Set(candidate, "Usage", usage);
            return candidate;
        }

        [Fact]
        public void FilterBoostCandidatesKeepsThreePercentCpuOr700MiB()
        {
            // One MiB is 1048576 bytes. busy passes on 3 % CPU, heavy on 700 MiB, and light sits
            // just under both limits at 2.9 % and 699 MiB.
            const long MiB = 1024 * 1024;
            object busy = Candidate(3, 10 * MiB), heavy = Candidate(0, 700 * MiB), light = Candidate(2.9, 699 * MiB);
            // A List of the reflected candidate type is built so the argument matches the method's
            // generic parameter.
            Type listType = typeof(System.Collections.Generic.List<>).MakeGenericType(busy.GetType());
            IList candidates = (IList)Activator.CreateInstance(listType);
            candidates.Add(busy); candidates.Add(heavy); candidates.Add(light);
            MainForm form = Ui.Open();
            try { Assert.Equal(new[] { busy, heavy }, ((IList)Ui.Call(form, "FilterBoostCandidates", candidates)).Cast<object>()); }
            finally { Ui.Quit(form); }
        }

        /// <summary>
        /// Blank and whitespace names are protected, matching is case-insensitive (EXPLORER), and
        /// explorer2 shows that system names must match whole.
        /// </summary>
        [Theory]
        [InlineData("", true)]
        [InlineData("  ", true)]
        [InlineData("ReparBoost.Helper", true)]
        [InlineData("brimetroboostpc-x", true)]
        [InlineData("EXPLORER", true)]
        [InlineData("svchost", true)]
        [InlineData("explorer2", false)]
        [InlineData("firefox", false)]
        public void IsProtectedApplicationCoversBlankOwnPrefixesAndSystemNames(string name, bool protectedName)
        {
            Assert.Equal(protectedName, (bool)Ui.Call(typeof(MainForm), "IsProtectedApplication", name));
        }
    }
}
