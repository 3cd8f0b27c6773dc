/*
 * Exercises MainForm's driver page. Rows are added straight to driverList with a reflected
 * DriverUpdateInfo in their Tag, and internal flags and methods are reached through Ui. The tests
 * check the state of the install button, the refusal of updates whose terms are not accepted, and
 * the failure of the online search when no update agent is present. A last test checks that the
 * static install entry point refuses an empty selection.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace LandeTro.Tests
{
    public class DriverTests
    {
        /// <summary>
        /// The id and title are fixed values; only eulaAccepted varies, and it decides whether
        /// installing must first show the driver's terms.
        /// </summary>
        static object Update(bool eulaAccepted)
        {
            object update = Ui.New("DriverUpdateInfo");
            Ui.Set(update, "Id", "0c1d2e3f-0000-4000-8000-000000000001");
            Ui.Set(update, "Title", "Pilote d’essai");
            Ui.Set(update, "EulaAccepted", eulaAccepted);
            return update;
        }

        static ListViewItem AddRow(MainForm form, object update)
        {
            ListViewItem row = new ListViewItem(new[] { "Périphérique", "Fabricant", "—", "Pilote d’essai" }) { Tag = update };
            Ui.Get<ListView>(form, "driverList").Items.Add(row);
            return row;
        }

        [Fact]
        public void OnlineSearchWithoutTheUpdateAgentReportsWhyAndReenablesSearch()
        {
            MainForm form = Ui.Open();
            try
            {
                Ui.Click(form, "Pilotes", "RECHERCHER EN LIGNE");
                Label status = Ui.Get<Label>(form, "driverSearchStatus");
                // The search runs in the background, so the checks wait until its busy flag is
                // cleared.
                Ui.Pump(() => !Ui.Get<bool>(form, "driverSearchBusy"));
                Assert.StartsWith("Recherche impossible : ", status.Text);
                Assert.True(Ui.Get<Button>(form, "driverSearchButton").Enabled);
                Assert.False(Ui.Get<Button>(form, "driverInstallButton").Enabled);
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void InstallButtonFollowsTheCheckedRowsAndTheBusyFlags()
        {
            MainForm form = Ui.Open();
            try
            {
                Button install = Ui.Get<Button>(form, "driverInstallButton");
                ListViewItem row = AddRow(form, Update(true));
                Assert.False(install.Enabled);
                // Checking the row alone enables the button, so the form reacts to check changes
                // by itself.
                row.Checked = true;
                Assert.True(install.Enabled);
                // Each busy flag is tried on its own. UpdateDriverInstallButton is called by hand
                // because setting a field raises no event.
                foreach (string flag in new[] { "driverSearchBusy", "driverInstallBusy" })
                {
                    Ui.Set(form, flag, true);
                    Ui.Call(form, "UpdateDriverInstallButton");
                    Assert.False(install.Enabled);
                    Ui.Set(form, flag, false);
                }
                row.Checked = false;
                Assert.False(install.Enabled);
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void InstallingAnUpdateWhoseTermsAreNotAcceptedShowsThemAndStartsNothing()
        {
            MainForm form = Ui.Open();
            try
            {
                AddRow(form, Update(false)).Checked = true;
                Label status = Ui.Get<Label>(form, "driverSearchStatus");
                string before = status.Text;
                // Because the terms were not accepted, the terms dialog must appear. The
                // opening-failure dialog is also scripted in case the terms cannot be shown.
                using (Dialogs dialogs = new Dialogs("Confirmer l’installation", "Yes", "Conditions du pilote", "OK", "Ouverture impossible", "OK"))
                {
                    Ui.Click(form, "Pilotes", "INSTALLER LA SÉLECTION");
                    Assert.Contains(dialogs.Seen, seen => seen.StartsWith("Conditions du pilote:", StringComparison.Ordinal));
                }
                // No install is started: the busy flag stays false and the status text is
                // unchanged.
                Assert.False(Ui.Get<bool>(form, "driverInstallBusy"));
                Assert.Equal(before, status.Text);
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void InstallByIdsRefusesAnEmptySelection()
        {
            // Both null and an empty array must throw with the same message.
            foreach (string[] ids in new[] { null, new string[0] })
                Assert.Equal("Aucun pilote n’a été sélectionné.", Assert.Throws<InvalidOperationException>(() => MainForm.InstallDriverUpdatesByIds(ids)).Message);
        }
    }
}
