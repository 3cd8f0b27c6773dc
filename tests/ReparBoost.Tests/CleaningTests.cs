/*
 * Drives MainForm's cleaning page end to end. Each test instance makes its own temporary folder,
 * points XDG_DATA_HOME at it, and restores the variable and deletes the folder in Dispose.
 * PlantAll then lays out files of known sizes and ages, split into ones the test expects to go and
 * ones it expects to stay, plus a two-item trash. Scan clicks ANALYSER and waits for the form's
 * busy flag to drop. The tests then click NETTOYER with scripted dialog answers and check the
 * status label and which files survive. One test calls IsSafeCleanupTarget directly through
 * reflection with hand-built CacheFile objects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace LandeTro.Tests
{
    /// <summary>
    /// Each test gives LocalApplicationData and the trash a folder of its own (XDG_DATA_HOME)
    /// before the form builds the passes' roots.
    /// </summary>
    public class CleaningTests : IDisposable
    {
        /// <summary>
        /// The GUID in "N" form is 32 hex digits with no hyphens, so each instance gets a distinct
        /// folder name.
        /// </summary>
        readonly string local = Path.Combine(Path.GetTempPath(), "reparboost-cleaning-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read before the constructor changes it, so Dispose can put it back; when it was unset
        /// this is null, and setting null removes the variable again.
        /// </summary>
        readonly string previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public CleaningTests()
        {
            Directory.CreateDirectory(local);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", local);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            // Recursive, so it removes whatever the test planted and anything the form left
            // behind.
            Directory.Delete(local, true);
        }

        /// <summary>
        /// Writes length zero bytes so file sizes add up exactly in the expected totals; a positive
        /// daysOld moves the last write time back that many days (8 gives eight days ago), and 0
        /// leaves it at now.
        /// </summary>
        string Plant(string relative, int length, int daysOld = 0)
        {
            string path = Path.Combine(local, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[length]);
            if (daysOld > 0) File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
            return path;
        }

        string[] eligible, kept;

        void PlantAll()
        {
            // These four add up to 1000 + 2000 + 3000 + 4000 = 10000 bytes, and the tests expect
            // every one of them to be deleted.
            eligible = new[]
            {
                Plant("Temp/old.tmp", 1000, 8),
                Plant("Google/Chrome/User Data/Default/Cache/data_1", 2000),
                Plant("D3DSCache/shader.bin", 3000),
                Plant("Microsoft/Windows/Explorer/thumbcache_256.db", 4000),
            };
            // The tests expect all four of these to survive; each differs from an eligible file by
            // age, extension, name or folder.
            kept = new[]
            {
                Plant("Temp/fresh.tmp", 100),
                Plant("Temp/old.jpg", 100, 8),
                Plant("Microsoft/Windows/Explorer/iconcache_32.db", 100),
                Plant("Microsoft/Windows/WER/ReportArchive/old.wer", 100, 40),
            };
            // The trash holds two items, a file and a folder, worth 500 + 700 bytes; the two small
            // .trashinfo files are not part of the byte total asserted later.
            Plant("Trash/files/note.txt", 500);
            Plant("Trash/files/folder/inner.bin", 700);
            Plant("Trash/info/note.txt.trashinfo", 10);
            Plant("Trash/info/folder.trashinfo", 10);
        }

        static void Scan(MainForm form)
        {
            Ui.Click(form, "Nettoyage", "ANALYSER");
            Ui.Pump(() => !Ui.Get<bool>(form, "busy"));
        }

        static string Bytes(long value) => (string)Ui.Call(typeof(MainForm), "Bytes", value);

        [Fact]
        public void ScanCountsEligibleFilesAndBinItemsThenCleanDeletesExactlyThem()
        {
            PlantAll();
            MainForm form = Ui.Open();
            try
            {
                Scan(form);
                // Six targets are the four eligible files plus the two trash items, giving 11200
                // bytes. The size text comes from the form's own Bytes method, so the assertion
                // does not depend on its number format.
                Assert.Equal("6 élément(s) ciblé(s) · " + Bytes(1000 + 2000 + 3000 + 4000 + 500 + 700) + " potentiellement récupérables. Vérifie puis confirme.", Ui.Get<Label>(form, "cleanState").Text);
                Assert.True(Ui.Get<Button>(form, "cleanButton").Enabled);

                // Dialogs answers by title: yes to the cleaning, yes to the permanent trash
                // deletion, then OK to the closing message.
                using (new Dialogs("Confirmer le nettoyage", "Yes", "Confirmer la suppression définitive", "Yes", "Répar’Boost", "OK"))
                {
                    Ui.Click(form, "Nettoyage", "NETTOYER");
                    Ui.Pump(() => Ui.Get<Label>(form, "cleanState").Text.StartsWith("Terminé", StringComparison.Ordinal));
                }
                Assert.StartsWith("Terminé en passes : 6 supprimé(s), 0 ignoré(s), ", Ui.Get<Label>(form, "cleanState").Text);
                Assert.All(eligible, path => Assert.False(File.Exists(path)));
                Assert.All(kept, path => Assert.True(File.Exists(path)));
                // Both halves of the trash must be emptied, not only the files folder.
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(local, "Trash/files")));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(local, "Trash/info")));
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void AnsweringNoToTheBinCleansTheFilesAndKeepsTheBin()
        {
            PlantAll();
            MainForm form = Ui.Open();
            try
            {
                Scan(form);
                // Answering No to the second dialog leaves the trash alone, so only the four
                // eligible files count as deleted.
                using (new Dialogs("Confirmer le nettoyage", "Yes", "Confirmer la suppression définitive", "No", "Répar’Boost", "OK"))
                {
                    Ui.Click(form, "Nettoyage", "NETTOYER");
                    Ui.Pump(() => Ui.Get<Label>(form, "cleanState").Text.StartsWith("Terminé", StringComparison.Ordinal));
                }
                Assert.StartsWith("Terminé en passes : 4 supprimé(s), 0 ignoré(s), ", Ui.Get<Label>(form, "cleanState").Text);
                Assert.All(eligible, path => Assert.False(File.Exists(path)));
                Assert.True(File.Exists(Path.Combine(local, "Trash/files/note.txt")));
                Assert.True(File.Exists(Path.Combine(local, "Trash/info/folder.trashinfo")));
            }
            finally { Ui.Quit(form); }
        }

        [Fact]
        public void AScanThatFindsNothingSaysSoAndLeavesCleanDisabled()
        {
            // Nothing is planted, so the scan sees an empty folder and an empty trash.
            MainForm form = Ui.Open();
            try
            {
                Scan(form);
                Assert.Equal("Aucun élément admissible trouvé ; la Corbeille est vide.", Ui.Get<Label>(form, "cleanState").Text);
                Assert.False(Ui.Get<Button>(form, "cleanButton").Enabled);
            }
            finally { Ui.Quit(form); }
        }

        /// <summary>
        /// Builds the form's internal CacheFile type through reflection; root and path are both
        /// made absolute under the test folder.
        /// </summary>
        object CacheFile(string category, string root, string path)
        {
            object file = Ui.New("CacheFile");
            Ui.Set(file, "Category", category);
            Ui.Set(file, "Root", Path.Combine(local, root));
            Ui.Set(file, "Path", Path.Combine(local, path));
            return file;
        }

        [Fact]
        public void SiteDataButtonStartsTheBrowserFoundUnderProgramFiles()
        {
            // Program Files is an empty path under Mono: the stand-in browsers lie under the
            // working directory, as with the start command.
            string previousDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Ui.Stubs("system32");
            MainForm form = Ui.Open();
            try
            {
                using (new Dialogs("Navigateur introuvable", "OK")) Ui.Click(form, "Nettoyage", "Firefox · données de site");
                Assert.EndsWith("Ouverture des réglages de Firefox (cookies et données de sites).", (string)Ui.Get<ListBox>(form, "activity").Items[0]);
            }
            finally
            {
                Ui.Quit(form);
                Environment.CurrentDirectory = previousDirectory;
            }
        }

        [Fact]
        public void IsSafeCleanupTargetRefusesOutsideRootSymlinkedFolderAndProtectedExtension()
        {
            const string browsers = "Passe 2 · Caches navigateurs", cache = "Google/Chrome/User Data/Default/Cache";
            Plant(cache + "/data_1", 10);
            Plant(cache + "/picture.png", 10);
            Plant("Elsewhere/data_2", 10);
            Directory.CreateDirectory(Path.Combine(local, cache));
            // The symlink puts a path inside the cache root that really resolves to Elsewhere. The
            // third case then checks a file reached only through it.
            Process.Start("ln", "-s \"" + Path.Combine(local, "Elsewhere") + "\" \"" + Path.Combine(local, cache, "linked") + "\"").WaitForExit();
            MainForm form = Ui.Open();
            try
            {
                Func<object, bool> safe = file => (bool)Ui.Call(form, "IsSafeCleanupTarget", file);
                // Only the first case passes. The others lie outside the root, go through the
                // symlinked folder, or have an image extension.
                Assert.True(safe(CacheFile(browsers, cache, cache + "/data_1")));
                Assert.False(safe(CacheFile(browsers, cache, "Elsewhere/data_2")));
                Assert.False(safe(CacheFile(browsers, cache, cache + "/linked/data_2")));
                Assert.False(safe(CacheFile(browsers, cache, cache + "/picture.png")));
            }
            finally { Ui.Quit(form); }
        }
    }
}
