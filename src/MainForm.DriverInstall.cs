/*
 * Installs the driver updates whose Windows Update IDs the caller passes, using the Windows Update
 * Agent COM objects through late binding. It searches online for driver updates that are not
 * installed and not hidden, and copies the requested ones into a new update collection. It then
 * downloads and installs that collection and returns a French status message. Each failure is
 * raised as an InvalidOperationException with a user-facing message, and the COM objects obtained
 * along the way are released before the method returns.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LandeTro
{
    internal sealed partial class MainForm : Form
    {
        internal static string InstallDriverUpdatesByIds(string[] selectedIdsArray)
        {
            // A null array is treated as empty, so it hits the same "nothing selected" error as an
            // empty one.
            var selectedIds = new List<string>(selectedIdsArray ?? new string[0]);
            if (selectedIds.Count == 0) throw new InvalidOperationException("Aucun pilote n’a été sélectionné.");

            Type sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
            Type collectionType = Type.GetTypeFromProgID("Microsoft.Update.UpdateColl");
            if (sessionType == null || collectionType == null) throw new InvalidOperationException("Le service Windows Update n’est pas disponible.");

            object session = Activator.CreateInstance(sessionType);
            // These start as null so the finally block can tell which objects were created before
            // an exception occurred.
            object searcher = null;
            object searchResult = null;
            object found = null;
            object toInstall = Activator.CreateInstance(collectionType);
            object downloader = null;
            object downloadResult = null;
            object installer = null;
            object installResult = null;

            try
            {
                searcher = ((dynamic)session).CreateUpdateSearcher();
                ((dynamic)searcher).Online = true;
                ((dynamic)searcher).ServerSelection = 2;
                searchResult = ((dynamic)searcher).Search("IsInstalled=0 and Type='Driver' and IsHidden=0");
                found = ((dynamic)searchResult).Updates;

                // IDs are compared case-insensitively and duplicates collapse, so {"A","a","B"}
                // yields two needed IDs.
                var needed = new HashSet<string>(selectedIds, StringComparer.OrdinalIgnoreCase);
                int matched = 0;
                for (int i = 0; i < (int)((dynamic)found).Count; i++)
                {
                    object update = ((dynamic)found).Item(i);
                    // The finally releases each enumerated item, whether it was skipped, added or
                    // rejected.
                    try
                    {
                        object identity = ((dynamic)update).Identity;
                        if (!needed.Contains(Convert.ToString(((dynamic)identity).UpdateID))) continue;
                        // An update whose licence terms are not accepted aborts the whole batch
                        // instead of being skipped.
                        if (!SafeComBoolean(update, "EulaAccepted")) throw new InvalidOperationException("Les conditions d’un pilote doivent d’abord être acceptées dans Windows Update.");
                        ((dynamic)toInstall).Add(update);
                        matched++;
                    }
                    finally { if (Marshal.IsComObject(update)) Marshal.ReleaseComObject(update); }
                }
                // If a requested ID is missing from this fresh search, for example two needed but
                // one matched, the method stops before anything is downloaded.
                if (matched != needed.Count) throw new InvalidOperationException("La liste a changé depuis la recherche. Relance la recherche avant d’installer.");

                downloader = ((dynamic)session).CreateUpdateDownloader();
                ((dynamic)downloader).Updates = toInstall;
                downloadResult = ((dynamic)downloader).Download();
                int downloadCode = Convert.ToInt32(((dynamic)downloadResult).ResultCode);
                // In this API result code 2 means succeeded and 3 means succeeded with errors; any
                // other code stops before installation.
                if (downloadCode != 2 && downloadCode != 3) throw new InvalidOperationException("Windows Update n’a pas pu télécharger les pilotes sélectionnés.");

                // Source prompts are turned off further down so that installation never waits for
                // the user to supply media.
                installer = ((dynamic)session).CreateUpdateInstaller();
                ((dynamic)installer).Updates = toInstall;
                ((dynamic)installer).AllowSourcePrompts = false;
                installResult = ((dynamic)installer).Install();
                int installCode = Convert.ToInt32(((dynamic)installResult).ResultCode);
                // Uses the same success codes as the download check, so a partial success still
                // reaches the reboot check.
                if (installCode != 2 && installCode != 3) throw new InvalidOperationException("Windows Update n’a pas pu installer un ou plusieurs pilotes.");

                return Convert.ToBoolean(((dynamic)installResult).RebootRequired)
                    ? "Installation terminée. Windows demande de redémarrer pour appliquer un ou plusieurs pilotes."
                    : "Installation des pilotes terminée.";
            }
            finally
            {
                // Objects are released in reverse order of creation, and each null check skips
                // objects that were never reached. The session only needs the COM check because it
                // is created before the try block.
                if (installResult != null && Marshal.IsComObject(installResult)) Marshal.ReleaseComObject(installResult);
                if (installer != null && Marshal.IsComObject(installer)) Marshal.ReleaseComObject(installer);
                if (downloadResult != null && Marshal.IsComObject(downloadResult)) Marshal.ReleaseComObject(downloadResult);
                if (downloader != null && Marshal.IsComObject(downloader)) Marshal.ReleaseComObject(downloader);
                if (toInstall != null && Marshal.IsComObject(toInstall)) Marshal.ReleaseComObject(toInstall);
                if (found != null && Marshal.IsComObject(found)) Marshal.ReleaseComObject(found);
                if (searchResult != null && Marshal.IsComObject(searchResult)) Marshal.ReleaseComObject(searchResult);
                if (searcher != null && Marshal.IsComObject(searcher)) Marshal.ReleaseComObject(searcher);
                if (Marshal.IsComObject(session)) Marshal.ReleaseComObject(session);
            }
        }
    }
}
