using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LandeTro
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Queries Windows Update online through the late-bound COM update agent for driver updates
        /// that are neither installed nor hidden. It returns one DriverUpdateInfo per result and
        /// throws InvalidOperationException when the agent's ProgID is not registered.
        /// </summary>
        private List<DriverUpdateInfo> QueryOnlineDriverUpdates()
        {
            var results = new List<DriverUpdateInfo>();
            Type sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (sessionType == null) throw new InvalidOperationException("L’agent Windows Update n’est pas disponible sur cet ordinateur.");
            // Every COM object obtained from here on is released in a finally block, so references
            // are dropped even when the search throws.
            object session = Activator.CreateInstance(sessionType);
            dynamic searcher = null;
            dynamic searchResult = null;
            dynamic updates = null;
            try
            {
                searcher = ((dynamic)session).CreateUpdateSearcher();
                searcher.Online = true;
                searcher.ServerSelection = 2; // Windows Update
                // Search runs synchronously, so this call does not return until the online query
                // has completed.
                searchResult = searcher.Search("IsInstalled=0 and Type='Driver' and IsHidden=0");
                updates = searchResult.Updates;
                for (int i = 0; i < (int)updates.Count; i++)
                {
                    // Item is zero-based, matching the loop bounds over Count.
                    dynamic update = updates.Item(i);
                    try
                    {
                        dynamic id = update.Identity;
                        var info = new DriverUpdateInfo();
                        info.Id = Convert.ToString(id.UpdateID);
                        info.Title = Convert.ToString(update.Title);
                        info.Model = SafeComString(update, "DriverModel");
                        info.Manufacturer = SafeComString(update, "DriverManufacturer");
                        info.Provider = SafeComString(update, "DriverProvider");
                        info.EulaAccepted = SafeComBoolean(update, "EulaAccepted");
                        info.EulaText = SafeComString(update, "EulaText");
                        try
                        {
                            DateTime dt = Convert.ToDateTime(update.DriverVerDate);
                            // Dates before 1990, or values that fail conversion, are shown as a
                            // dash. For example, a year-1899 date displays "—", while 5 March 2021
                            // displays "05/03/2021".
                            info.VersionDate = dt.Year < 1990 ? "—" : dt.ToString("dd/MM/yyyy");
                        }
                        catch { info.VersionDate = "—"; }
                        results.Add(info);
                    }
                    finally
                    {
                        // Each update is released on every iteration. If reading one of its
                        // properties throws, the exception still propagates after the release.
                        if (Marshal.IsComObject((object)update)) Marshal.ReleaseComObject((object)update);
                    }
                }
            }
            finally
            {
                // The objects are released in reverse order of acquisition. The null checks cover
                // a failure that happens before a variable was assigned.
                if (updates != null && Marshal.IsComObject((object)updates)) Marshal.ReleaseComObject((object)updates);
                if (searchResult != null && Marshal.IsComObject((object)searchResult)) Marshal.ReleaseComObject((object)searchResult);
                if (searcher != null && Marshal.IsComObject((object)searcher)) Marshal.ReleaseComObject((object)searcher);
                if (Marshal.IsComObject(session)) Marshal.ReleaseComObject(session);
            }
            return results;
        }
    }
}
