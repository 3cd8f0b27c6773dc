/*
 * Reads driver-update properties from a late-bound object so that a failed lookup becomes a
 * default value instead of an exception, and decides whether the driver install button can be
 * used.
 */
using System;
using System.Windows.Forms;

namespace LandeTro {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Only the four listed property names are read; any other name, or any exception while
        /// binding or converting, returns an empty string.
        /// </summary>
        private static string SafeComString(object update, string property) {
            try {
                if (property == "DriverModel") return Convert.ToString(((dynamic)update).DriverModel);
                if (property == "DriverManufacturer") return Convert.ToString(((dynamic)update).DriverManufacturer);
                if (property == "DriverProvider") return Convert.ToString(((dynamic)update).DriverProvider);
                if (property == "EulaText") return Convert.ToString(((dynamic)update).EulaText);
                return string.Empty;
            } catch { return string.Empty; }
        }

        /// <summary>
        /// Only EulaAccepted is read; other names and failures return false.
        /// </summary>
        private static bool SafeComBoolean(object update, string property) {
            try {
                if (property == "EulaAccepted") return Convert.ToBoolean(((dynamic)update).EulaAccepted);
                return false;
            } catch { return false; }
        }

        private void UpdateDriverInstallButton() {
            if (driverInstallButton == null || driverInstallButton.IsDisposed) return;
            bool anyChecked = false;
            if (driverList != null) {
                foreach (ListViewItem item in driverList.Items) if (item.Checked) { anyChecked = true; break; }
            }
            // Enabled only when one or more items are checked and no search or install is running,
            // so one checked item during a search still leaves the button disabled.
            driverInstallButton.Enabled = anyChecked && !driverSearchBusy && !driverInstallBusy;
        }
    }
}
