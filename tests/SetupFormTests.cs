/*
 * UI tests of the setup form, each run on the shared UI thread: installing a package through the
 * msiexec.exe copied from stubs, showing the launch button after an install, handing the product
 * on, finding its shortcut, switching releases and showing release notes. Private controls are
 * read by field name. Tests wait with PumpUntil on the status label, since installing and loading
 * releases finish while messages are pumped.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace SelraZo.OnlineSetup.Tests
{
    public class SetupFormTests
    {
        /// <summary>
        /// Status text that marks a finished install. The download test pumps until the label shows
        /// exactly this text.
        /// </summary>
        private const string Installed = "Installation completed. Launch the app to finish.";

        [Fact]
        public void DownloadAndInstallRunsTheInstallerAndOffersLaunch()
        {
            // A temp folder with System32\msiexec.exe becomes the working folder, and the test
            // relies on the form finding msiexec there.
            string windows = Helpers.TempFolder(), previous = Environment.CurrentDirectory;
            Directory.CreateDirectory(Path.Combine(windows, "System32"));
            File.Copy(Helpers.Repo("stubs", "windows", "System32", "msiexec.exe"), Path.Combine(windows, "System32", "msiexec.exe"));
            Environment.CurrentDirectory = windows;
            try {
                Helpers.OnUiThread(() => {
                    using (var form = new SetupForm(Catalog.Load())) {
                        form.Show();
                        // Index 1 selects the second package, which the shortcut check below names
                        // datahost.
                        Helpers.Field<ListBox>(form, "choice").SelectedIndex = 1;
                        Helpers.Field<Button>(form, "install").PerformClick();
                        Helpers.PumpUntil(() => Helpers.Field<Label>(form, "status").Text == Installed);
                        var launch = Helpers.Field<Button>(form, "launch");
                        Assert.True(launch.Visible);
                        Assert.Equal("Launch Manager", launch.Text);
                    }
                });
                // Checked after the UI work in the user's Programs folder, where the installer run
                // is expected to leave a shortcut.
                Assert.True(File.Exists(InstalledApp.FindShortcut("datahost", Environment.GetFolderPath(Environment.SpecialFolder.Programs))));
            } finally { Environment.CurrentDirectory = previous; }
        }

        [Fact]
        public void CompleteInstallationShowsLaunchOnlyWithoutARestart()
        {
            Helpers.OnUiThread(() => {
                var catalog = Catalog.Load();
                using (var form = new SetupForm(catalog)) {
                    form.Show();
                    var launch = Helpers.Field<Button>(form, "launch");
                    // Exit code 0 shows the launch button. Exit code 3010, the Windows Installer
                    // code for success that needs a restart, hides it.
                    form.CompleteInstallation(catalog.Packages[0], 0);
                    Assert.True(launch.Visible);
                    Assert.Equal("Launch app", launch.Text);
                    form.CompleteInstallation(catalog.Packages[0], 3010);
                    Assert.False(launch.Visible);
                }
            });
        }

        [Fact]
        public void LaunchHandsTheInstalledProductOnAndClosesSetup()
        {
            Helpers.OnUiThread(() => {
                var catalog = Catalog.Load();
                // The form is not in a using block because launching is expected to dispose it,
                // which is checked below.
                var form = new SetupForm(catalog);
                string handed = null;
                // Records the product id instead of starting a real program.
                form.StartInstalledApp = product => handed = product;
                form.Show();
                form.CompleteInstallation(catalog.Packages[2], 0);
                Helpers.Field<Button>(form, "launch").PerformClick();
                Assert.Equal("restaurant", handed);
                Assert.True(form.IsDisposed);
            });
        }

        [Fact]
        public void FindShortcutSearchesTheRootsInOrder()
        {
            string common = Helpers.TempFolder(), user = Helpers.TempFolder();
            string userShortcut = Path.Combine(user, "SelraZo Data Host", "SelraZo Data Host Manager.lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(userShortcut));
            File.WriteAllText(userShortcut, "");
            // At first only the user root has a shortcut, so that one is found. Once the common
            // root has one too, the common root wins because the roots are searched in order.
            Assert.Equal(userShortcut, InstalledApp.FindShortcut("datahost", common, user));
            string commonShortcut = Path.Combine(common, "SelraZo Data Host", "SelraZo Data Host Manager.lnk");
            Directory.CreateDirectory(Path.GetDirectoryName(commonShortcut));
            File.WriteAllText(commonShortcut, "");
            Assert.Equal(commonShortcut, InstalledApp.FindShortcut("datahost", common, user));
            // An unknown product id is refused as bad data, while a known product with no shortcut
            // in either root is reported as not found.
            Assert.Throws<InvalidDataException>(() => InstalledApp.FindShortcut("accounts", common, user));
            Assert.Throws<FileNotFoundException>(() => InstalledApp.FindShortcut("billing", common, user));
        }

        [Fact]
        public void AnotherReleaseFromTheServerKeepsTheSelectedProduct()
        {
            Helpers.OnUiThread(() => {
                using (var form = new SetupForm(Catalog.Load())) {
                    // Online loading is switched on before Show, and the test then waits for the
                    // status that reports releases as loaded.
                    form.EnableOnlineCatalog();
                    form.Show();
                    Helpers.PumpUntil(() => Helpers.Field<Label>(form, "status").Text == "Releases loaded. Choose a product to install.");
                    var releases = Helpers.Field<ComboBox>(form, "releases");
                    var choice = Helpers.Field<ListBox>(form, "choice");
                    Assert.True(releases.Items.Count >= 2);
                    // With the third product selected, choosing the second release must select the
                    // package with the same id from that release's catalog, compared by reference.
                    choice.SelectedIndex = 2;
                    releases.SelectedIndex = 1;
                    Assert.Same(((Catalog)releases.Items[1]).Packages.Single(p => p.Id == "restaurant"), choice.SelectedItem);
                }
            });
        }

        [Fact]
        public void WhatsNewShowsTheNotesOfTheSelectedPackage()
        {
            Helpers.OnUiThread(() => {
                var catalog = Catalog.Load();
                using (var form = new SetupForm(catalog)) {
                    form.Show();
                    Helpers.Field<ListBox>(form, "choice").SelectedIndex = 2;
                    string notes = null;
                    // PerformClick is expected to block while the notes dialog is open. The timer
                    // ticks every 200 ms on this thread's message loop, finds the dialog, reads
                    // its text box and closes it.
                    using (var timer = new Timer { Interval = 200 }) {
                        timer.Tick += (_, __) => {
                            var dialog = Application.OpenForms.OfType<ReleaseNotesForm>().FirstOrDefault();
                            if (dialog == null) return;
                            notes = dialog.Controls.Find("notesText", true)[0].Text; dialog.Close();
                        };
                        timer.Start();
                        Helpers.Field<Button>(form, "whatsNew").PerformClick();
                    }
                    // The notes appear as bullet lines, so the expected text is one bullet
                    // followed by the package's first note.
                    Assert.Equal("• " + catalog.Packages[2].ReleaseNotes[0], notes);
                }
            });
        }
    }
}
