/*
 * Runs a one-window setup flow for the product family. The constructor builds the layout and wires
 * every event handler. EnableOnlineCatalog can switch the form into a catalogue-loading state, in
 * which the main button calls RefreshCatalog instead of InstallSelected. InstallSelected downloads
 * one or all packages of the current Catalog, either into a per-hash cache for msiexec or into a
 * chosen folder. CompleteInstallation and the restaurant guide helpers then run. The shared flags
 * busy, installing and catalogReady, plus the per-operation CancellationTokenSource, decide what
 * the buttons, the release list and closing the window may do at any moment.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelraZo.OnlineSetup
{
    /// <summary>
    /// Single-column form that owns all setup state; every handler runs on the UI thread, so the
    /// flags below need no locking.
    /// </summary>
    public sealed class SetupForm : Form
    {
        /// <summary>
        /// Release whose packages are listed and downloaded; replaced when the user picks another
        /// release or when RefreshCatalog loads the online list.
        /// </summary>
        private Catalog catalog;
        private readonly ComboBox releases = new ComboBox();
        private readonly ComboBox mode = new ComboBox();
        private readonly ListBox choice = new ListBox();
        private readonly Label description = new Label(), status = new Label(), transfer = new Label();
        private readonly ProgressBar progress = new ProgressBar();
        private readonly Button install = new Button();
        private readonly Button cancel = new Button(), setupGuide = new Button();
        private readonly Button launch = new Button();
        private readonly Button whatsNew = new Button();
        /// <summary>
        /// Package Id passed to StartInstalledApp by the Launch button; set only by
        /// CompleteInstallation after exit code 0.
        /// </summary>
        private string installedProduct;
        /// <summary>
        /// While false, the main button retries RefreshCatalog instead of installing.
        /// </summary>
        private bool catalogReady = true;
        private static readonly Color ThemeAccent = SetupTheme.Accent;
        private static readonly Color ThemeDark = SetupTheme.Dark;
        /// <summary>
        /// Internal and assignable, so the launch action can be swapped without changing the Launch
        /// button handler.
        /// </summary>
        internal Action<string> StartInstalledApp = InstalledApp.Launch;
        /// <summary>
        /// Exists only while busy: each operation creates it and its finally block disposes and
        /// nulls it, so Pause and FormClosing touch it only when busy is true.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// busy covers a whole catalogue load or download-and-install run; installing marks the
        /// msiexec phase, during which pausing is refused.
        /// </summary>
        private bool busy, installing;
        public SetupForm(Catalog value)
        {
            catalog = value;
            Text = "SelraZo Setup";
            ClientSize = new Size(760, 700);
            MinimumSize = new Size(776, 739);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 10);
            BackColor = Color.White;
            Icon = Icon.ExtractAssociatedIcon(System.Reflection.Assembly.GetExecutingAssembly().Location);
            AutoScaleMode = AutoScaleMode.Dpi;

            // With one column, controls fill the ten rows in the order they are added below.
            var panel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, Padding = new Padding(26),
                ColumnCount = 1, RowCount = 10
            };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            // Fixed 100 px for the package list; the percent row that follows goes to the
            // description label, which takes the remaining height.
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));

            var title = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
            title.Controls.Add(new PictureBox { Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(36, 36), Margin = new Padding(0, 2, 10, 0) });
            title.Controls.Add(new Label { Text = "SelraZo", Font = new Font("Segoe UI", 21, FontStyle.Bold), AutoSize = true, ForeColor = ThemeDark, Margin = Padding.Empty });
            panel.Controls.Add(title);
            panel.Controls.Add(new Label { Text = "Choose a release, product and action", AutoSize = true });

            var releaseRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            releaseRow.Controls.Add(new Label { Text = "Release", AutoSize = true, Margin = new Padding(0, 6, 12, 0) });
            releases.DropDownStyle = ComboBoxStyle.DropDownList; releases.Width = 490;
            DrawDropdown(releases);
            // SelectedIndex is set before the release SelectedIndexChanged handler is attached
            // further down, so this does not replace catalog; the list needs at least one entry.
            releases.Items.AddRange(Catalog.LoadAvailable(value)); releases.SelectedIndex = 0;
            releaseRow.Controls.Add(releases);
            whatsNew.Text = "What's new"; whatsNew.Width = 120; whatsNew.Height = 29; whatsNew.Visible = false;
            // Opens the notes dialog only when the selected package has a non-empty ReleaseNotes
            // array, matching the button visibility rule in UpdateDescription.
            whatsNew.Click += (_, __) => { var item = choice.SelectedItem as Package; if (item == null || item.ReleaseNotes == null || item.ReleaseNotes.Length == 0) return; using (var dialog = new ReleaseNotesForm(item)) dialog.ShowDialog(this); };
            releaseRow.Controls.Add(whatsNew);
            panel.Controls.Add(releaseRow);

            choice.DisplayMember = "Name";
            choice.Dock = DockStyle.Fill;
            choice.IntegralHeight = false;
            choice.DrawMode = DrawMode.OwnerDrawFixed;
            choice.ItemHeight = 25;
            // Owner drawing fills selected rows with the accent colour and insets text by 7 px.
            // NoPrefix keeps an ampersand in a name such as "Restaurant & KOT" from being turned
            // into a mnemonic underline.
            choice.DrawItem += (_, args) => {
                if (args.Index < 0) return; bool active = (args.State & DrawItemState.Selected) != 0;
                using (var brush = new SolidBrush(active ? ThemeAccent : Color.White)) args.Graphics.FillRectangle(brush, args.Bounds);
                var textBounds = new Rectangle(args.Bounds.X + 7, args.Bounds.Y, args.Bounds.Width - 7, args.Bounds.Height);
                TextRenderer.DrawText(args.Graphics, ((Package)choice.Items[args.Index]).Name, args.Font, textBounds, active ? Color.White : ThemeDark, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                args.DrawFocusRectangle();
            };
            // Filled from the catalog passed to the constructor, not from the release list's
            // current item.
            choice.Items.AddRange(catalog.Packages);
            panel.Controls.Add(choice);
            description.Dock = DockStyle.Fill;
            description.Padding = new Padding(0, 8, 0, 0);
            description.UseMnemonic = false;
            panel.Controls.Add(description);

            var actionRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            actionRow.Controls.Add(new Label { Text = "Action", AutoSize = true, Margin = new Padding(0, 6, 12, 0) });
            mode.DropDownStyle = ComboBoxStyle.DropDownList; mode.Width = 490;
            DrawDropdown(mode);
            // Index meaning is relied on elsewhere: 0 installs on this PC, 1 saves the selected
            // package, 2 saves every package in the catalog.
            mode.Items.AddRange(new object[] { "Download and install selected product", "Save selected installer for offline installation", "Save all three installers for offline installation" });
            mode.SelectedIndex = 0;
            actionRow.Controls.Add(mode);
            panel.Controls.Add(actionRow);

            progress.Dock = DockStyle.Fill; progress.Margin = new Padding(0, 5, 0, 5);
            panel.Controls.Add(progress);

            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 235));
            status.Dock = DockStyle.Fill; status.AutoEllipsis = true; status.UseMnemonic = false; status.TextAlign = ContentAlignment.MiddleLeft;
            transfer.Dock = DockStyle.Fill; transfer.TextAlign = ContentAlignment.MiddleRight; transfer.ForeColor = Color.DimGray;
            status.Text = "Internet required. Only the selected package will be downloaded.";
            bottom.Controls.Add(status, 0, 0); bottom.Controls.Add(transfer, 1, 0);
            panel.Controls.Add(bottom);

            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            cancel.Text = "Cancel"; cancel.Width = 95; cancel.Height = 34;
            install.Text = "Download and install";
            install.Width = 190; install.Height = 34;
            install.UseVisualStyleBackColor = false;
            install.FlatStyle = FlatStyle.Flat;
            install.BackColor = ThemeAccent;
            install.ForeColor = Color.White;
            install.FlatAppearance.BorderSize = 0;
            install.FlatAppearance.MouseOverBackColor = ThemeDark;
            cancel.UseVisualStyleBackColor = false;
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.BackColor = Color.White;
            cancel.ForeColor = ThemeAccent;
            cancel.FlatAppearance.BorderColor = ThemeAccent;
            setupGuide.Text = "Open setup guide";
            setupGuide.Width = 160; setupGuide.Height = 34; setupGuide.Visible = false;
            setupGuide.Click += (_, __) => OpenRestaurantSetupGuide();
            launch.Text = "Launch app"; launch.Width = 150; launch.Height = 34; launch.Visible = false;
            // The form closes only after StartInstalledApp returns without throwing; on failure it
            // stays open with the Launch button still available.
            launch.Click += (_, __) => { try { StartInstalledApp(installedProduct); Close(); } catch (Exception ex) { SetupMessageDialog.Show(this, "Setup could not open the app. Open it from the Windows Start menu. If the shortcut is missing, run setup again.\r\n\r\nDetails: " + ex.Message, "Could Not Open the App", MessageBoxIcon.Error); } };
            actions.Controls.Add(cancel); actions.Controls.Add(launch); actions.Controls.Add(install); actions.Controls.Add(setupGuide);
            panel.Controls.Add(actions);
            panel.Controls.Add(new Label { Text = "Download source: " + catalog.BaseUrl, AutoSize = true, ForeColor = Color.DimGray });
            Controls.Add(panel);
            // A new selection hides Launch because installedProduct belongs to the earlier
            // package; progress and status are reset only when no operation is running.
            choice.SelectedIndexChanged += (_, __) => { var p = choice.SelectedItem as Package; if (p == null) return; launch.Visible = false; UpdateDescription(); if (!busy) { progress.Value = 0; status.Text = "Ready to download " + p.Name + "."; transfer.Text = "Internet connection required"; } };
            // Set after the handler is attached so the description and status texts are filled on
            // first show.
            choice.SelectedIndex = 0;
            // Ignored while busy, which matters because RefreshCatalog sets releases.SelectedIndex
            // itself; otherwise this would rebuild the list a second time.
            releases.SelectedIndexChanged += (_, __) => {
                if (busy || releases.SelectedItem == null) return;
                // Keeps the same product across releases, falling back to "billing" when nothing
                // is selected; First requires the new release to contain a package with that Id.
                string selected = choice.SelectedItem == null ? "billing" : ((Package)choice.SelectedItem).Id;
                catalog = (Catalog)releases.SelectedItem;
                choice.Items.Clear(); choice.Items.AddRange(catalog.Packages);
                choice.SelectedItem = catalog.Packages.First(p => p.Id == selected);
            };
            mode.SelectedIndexChanged += (_, __) => { install.Text = mode.SelectedIndex == 0 ? "Download and install" : "Save offline installers"; UpdateDescription(); };
            install.Click += async (_, __) => { if (!catalogReady) await RefreshCatalog(); else await InstallSelected(); };
            // While busy and not installing, this acts as Pause. During msiexec it does nothing,
            // and when idle it closes the form.
            cancel.Click += (_, __) => { if (busy && !installing) cancellation.Cancel(); else if (!busy) Close(); };
            // Closing is refused during any operation; outside the installer phase it also
            // requests a pause, so the user closes again once the operation has ended.
            FormClosing += (_, args) => { if (busy) { args.Cancel = true; if (!installing) cancellation.Cancel(); } };
        }
        /// <summary>
        /// Intended to be called before the form is shown: controls stay disabled and the online
        /// load starts from the Shown event.
        /// </summary>
        public void EnableOnlineCatalog()
        {
            catalogReady = false; whatsNew.Visible = false;
            choice.Enabled = releases.Enabled = mode.Enabled = install.Enabled = false;
            status.Text = "Loading available releases...";
            Shown += async (_, __) => await RefreshCatalog();
        }
        /// <summary>
        /// Loads the release list with a 30-second limit, enforced both by CancelAfter and by the
        /// HttpClient timeout; the Pause button cancels the same token. Any failure leaves the form
        /// in a retry state in which only the main button works.
        /// </summary>
        private async Task RefreshCatalog()
        {
            if (busy) return; busy = true; install.Enabled = false; cancel.Text = "Pause";
            cancellation = new CancellationTokenSource(); cancellation.CancelAfter(TimeSpan.FromSeconds(30));
            try {
                // Redirects are not followed, so the catalogue must be served from BaseUrl itself.
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) }) {
                    var loaded = await Catalog.LoadOnline(client, catalog.BaseUrl, cancellation.Token);
                    // The first loaded release becomes current, so LoadOnline must return at least
                    // one.
                    releases.Items.Clear(); releases.Items.AddRange(loaded); catalog = loaded[0];
                    choice.Items.Clear(); choice.Items.AddRange(catalog.Packages); choice.SelectedIndex = 0; releases.SelectedIndex = 0;
                    catalogReady = true; install.Text = "Download and install"; status.Text = "Releases loaded. Choose a product to install.";
                }
            } catch (Exception) {
                catalogReady = false; whatsNew.Visible = false; install.Text = "Retry connection";
                status.Text = "Could not load releases. Retry the connection.";
                description.Text = "Setup could not load the list of installers. Check your internet connection and select Retry connection. If the problem continues, contact SelraZo support.";
            } finally {
                // The main button is always re-enabled so Retry connection stays usable, while the
                // lists follow catalogReady.
                busy = false; cancel.Text = "Close"; install.Enabled = true;
                choice.Enabled = releases.Enabled = mode.Enabled = catalogReady;
                cancellation.Dispose(); cancellation = null;
            }
        }
        /// <summary>
        /// Shared owner drawing for both dropdowns; Index is -1 when the edit area has no item, so
        /// only the background and focus are drawn.
        /// </summary>
        private static void DrawDropdown(ComboBox control)
        {
            control.DrawMode = DrawMode.OwnerDrawFixed;
            control.DrawItem += (_, args) => { args.DrawBackground(); if (args.Index >= 0) TextRenderer.DrawText(args.Graphics, control.Items[args.Index].ToString(), args.Font, args.Bounds, args.ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter); args.DrawFocusRectangle(); };
        }
        /// <summary>
        /// Only exit code 0 shows Launch. For the restart codes, InstallSelected calls this too,
        /// but Launch stays hidden and their restart message stays in place.
        /// </summary>
        internal void CompleteInstallation(Package package, int result)
        {
            launch.Visible = result == 0;
            if (result != 0) return;
            installedProduct = package.Id;
            launch.Text = package.Id == "datahost" ? "Launch Manager" : "Launch app";
            status.Text = "Installation completed. Launch the app to finish.";
        }
        /// <summary>
        /// Rebuilds the description from the selected package and mode. In mode 2 it shows the
        /// summed size of every package in the current catalog and omits the version. For example,
        /// Bytes = 52428800 gives 52428800 / 1048576 = 50.0 MB.
        /// </summary>
        private void UpdateDescription()
        {
            var selected = choice.SelectedItem as Package;
            if (selected == null) return; whatsNew.Visible = selected.ReleaseNotes != null && selected.ReleaseNotes.Length > 0;
            var bytes = mode.SelectedIndex == 2 ? catalog.Packages.Sum(p => p.Bytes) : selected.Bytes;
            description.Text = (mode.SelectedIndex == 2 ? "Save Billing, Data Host and Restaurant & KOT installers. Nothing will be installed on this PC." : selected.Description) + "\r\n\r\nDownload: " + (bytes / 1048576D).ToString("0.0") + " MB" + (string.IsNullOrEmpty(selected.Version) || mode.SelectedIndex == 2 ? "" : "  |  Version " + selected.Version) + "  |  Release " + catalog.DisplayRelease + "\r\nPause and start again to resume. Offline downloads resume when you choose the same folder.";
        }
        /// <summary>
        /// Downloads the chosen packages one after another, then either writes the offline folder
        /// files or runs msiexec on the cached package. Pause, a failure or an installer exit code
        /// each end in a status message, and the finally block restores every control.
        /// </summary>
        private async Task InstallSelected()
        {
            // Requires a selected package; in mode 2 item still sets the cache path and log name
            // below.
            if (busy) return; var item = (Package)choice.SelectedItem; bool offline = mode.SelectedIndex != 0;
            var selected = mode.SelectedIndex == 2 ? catalog.Packages : new[] { item };
            string folder = null;
            if (offline) using (var picker = new FolderBrowserDialog { Description = "Choose where to save offline installers. Select the same folder later to resume.", ShowNewFolderButton = true }) {
                if (picker.ShowDialog(this) != DialogResult.OK) return;
                string root = "SelraZo " + catalog.Release;
                // Appends "SelraZo <Release>" unless the picked folder already has that name, so
                // choosing either the parent or that subfolder later resumes into the same place.
                folder = string.Equals(Path.GetFileName(picker.SelectedPath), root, StringComparison.OrdinalIgnoreCase) ? picker.SelectedPath : Path.Combine(picker.SelectedPath, root);
            }
            // Progress<long> posts callbacks to the UI thread, and late ones can arrive after the
            // loop ends; clearing this flag stops them overwriting the final 100% and status
            // texts.
            bool downloadActive = true;
            launch.Visible = false;
            busy = true; choice.Enabled = releases.Enabled = mode.Enabled = install.Enabled = setupGuide.Enabled = false; progress.Value = 0; cancel.Enabled = true; cancel.Text = "Pause";
            cancellation = new CancellationTokenSource();
            // The cache folder is named by the package hash, so a resumed download of the same
            // package reuses the same package.msi, and a package with a different hash gets a
            // fresh folder.
            string cacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelraZo", "Setup", item.Sha256);
            string installer = Path.Combine(cacheFolder, "package.msi");
            // Logs go in the shared Setup folder; the timestamp plus GUID keeps every run's log
            // name unique.
            string log = Path.Combine(Path.GetDirectoryName(cacheFolder), "install-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N") + ".log");
            try {
                // Checked before any folder is created, and reported by its own catch block.
                if (!Environment.Is64BitOperatingSystem) throw new PlatformNotSupportedException("SelraZo requires 64-bit Windows.");
                Directory.CreateDirectory(offline ? folder : cacheFolder);
                status.Text = "Downloading " + item.Name + "..."; transfer.Text = "Preparing download";
                using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
                using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(120) }) {
                    // Progress is measured across all selected files. With files of 100 MB and 50
                    // MB, total is 150 MB; at 25 MB into the second file, done = 100 MB and the
                    // bar shows (100 + 25) * 100 / 150 = 83%.
                    long total = selected.Sum(p => p.Bytes);
                    long previous = 0;
                    foreach (var selectedItem in selected) {
                        // Copied per iteration so each callback adds this file's starting offset
                        // rather than the running previous value, which changes after the await.
                        long done = previous;
                        var progressByFile = new Progress<long>(bytes => { if (!downloadActive) return; int p = (int)Math.Min(100, (done + bytes) * 100 / total); progress.Value = p; status.Text = "Downloading " + selectedItem.Name + "..."; transfer.Text = p + "%  |  " + ((done + bytes) / 1048576D).ToString("0.0") + " of " + (total / 1048576D).ToString("0.0") + " MB"; });
                        string target = offline ? Path.Combine(folder, selectedItem.Id + ".msi") : installer;
                        // Awaited inside the loop, so packages download strictly in sequence with
                        // the same client and token.
                        await Download.Save(client, catalog, selectedItem, target, progressByFile, cancellation.Token);
                        previous += selectedItem.Bytes;
                    }
                }
                downloadActive = false;
                progress.Value = 100;
                // A Pause that lands after the last file still ends as a pause, before any offline
                // file is written or msiexec runs.
                cancellation.Token.ThrowIfCancellationRequested();
                if (offline) {
                    string readme = "SelraZo offline installers - " + catalog.DisplayRelease + "\r\n\r\nCopy this whole folder to the offline PC and double-click the required MSI.\r\nbilling.msi = Billing; datahost.msi = Data Host; restaurant.msi = Restaurant & KOT.\r\nInstall only the products needed on that PC. Billing and Restaurant share an application family.\r\nFor Restaurant, open Restaurant setup guide from the Windows Start menu after installation.\r\nWindows administrator rights are required. Product activation and online services may need internet.\r\n";
                    File.WriteAllText(Path.Combine(folder, "INSTALL-OFFLINE.txt"), readme);
                    string sums = Path.Combine(folder, "SHA256SUMS.txt");
                    // Each line is the hash, two spaces and the file name, the layout that
                    // sha256sum -c reads.
                    string[] lines = selected.Select(p => p.Sha256 + "  " + p.Id + ".msi").ToArray();
                    File.WriteAllLines(sums, lines);
                    description.Text = "Offline installers saved and verified:\r\n" + folder + "\r\n\r\nCopy this folder to a USB drive. On the offline PC, open INSTALL-OFFLINE.txt and run the required MSI.";
                    status.Text = "Offline installers ready."; transfer.Text = "Download complete"; return;
                }
                status.Text = "Verified. Follow the installation window to continue."; transfer.Text = "Starting installer";
                // Held open with read-only sharing, so the file cannot be rewritten between the
                // hash check and the end of msiexec.
                using (var keepForInstaller = new FileStream(installer, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    if (!Download.Verify(installer, item)) throw new InvalidDataException("The downloaded installer changed.");
                    // From here Pause and window closing no longer cancel anything, because
                    // msiexec is already running outside this process.
                    installing = true; cancel.Enabled = false;
                    // The runas verb asks Windows for elevation. If the user declines that prompt,
                    // Process.Start throws and the general catch reports it with the installing
                    // wording.
                    using (var process = Process.Start(new ProcessStartInfo {
                        FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "msiexec.exe"),
                        Arguments = "/i \"" + installer + "\" /L*v \"" + log + "\"", UseShellExecute = true, Verb = "runas"
                    })) {
                        // Waiting runs on a pool thread so the window keeps repainting while the
                        // installer window is open.
                        await Task.Run(() => process.WaitForExit());
                        int result = process.ExitCode;
                    // The code's own messages treat 1602 as a user cancel, 3010 and 1641 as
                    // success needing a restart, 1618 as another install in progress, and any
                    // other code as a failure shown with the log path.
                    if (result == 1602) { status.Text = "Installation cancelled. Select Download and install to try again."; transfer.Text = ""; }
                    else if (result == 0 || result == 3010 || result == 1641) {
                        status.Text = result == 0 ? "Installation completed." : "Restart Windows, then open SelraZo from the Start menu.";
                        transfer.Text = "";
                        // Runs before CompleteInstallation, which then overwrites the status text
                        // for exit code 0.
                        if (item.Id == "restaurant") ShowRestaurantConfigurationReminder();
                        CompleteInstallation(item, result);
                    } else {
                        status.Text = "Installation could not finish."; transfer.Text = "";
                        string help = result == 1618 ? "Another installation is running. Let it finish, then select Download and install again." : "Select Download and install to try again. If the problem continues, send the error code and log below to SelraZo support.";
                        SetupMessageDialog.Show(this, help + "\r\n\r\nWindows Installer code: " + result + "\r\nLog: " + log, "Installation Could Not Finish", MessageBoxIcon.Error);
                    }
                    }
                }
            } catch (PlatformNotSupportedException) {
                status.Text = "This computer cannot run SelraZo Setup."; transfer.Text = "";
                SetupMessageDialog.Show(this, "SelraZo requires 64-bit Windows. Run setup on a computer with 64-bit Windows.", "64-bit Windows Required", MessageBoxIcon.Warning);
            } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { status.Text = offline ? "Paused. Select Save offline installers to resume." : "Paused. Select Download and install to resume."; transfer.Text = "";
            } catch (Exception ex) {
                // installing tells apart a failure during elevation or msiexec from one during
                // download or folder preparation.
                status.Text = installing ? "Installation could not start or finish." : "Setup could not prepare the installer."; transfer.Text = "";
                string hint = installing ? "Select Download and install again. If Windows asks for permission, choose Yes or ask your administrator to help." : offline ? "Check your internet connection and make sure the selected folder has free space. Select Save offline installers and choose the same folder to resume." : "Check your internet connection and available disk space, then select Download and install again.";
                SetupMessageDialog.Show(this, status.Text + "\r\n\r\n" + hint + "\r\n\r\nIf the problem continues, send these details to SelraZo support:\r\n" + ex.Message, "SelraZo Setup", MessageBoxIcon.Error);
            }
            finally { downloadActive = false; installing = false; busy = false; choice.Enabled = releases.Enabled = mode.Enabled = install.Enabled = cancel.Enabled = setupGuide.Enabled = true; cancel.Text = "Close"; cancellation.Dispose(); cancellation = null; }
        }
        /// <summary>
        /// Reveals the guide button, replaces the description with configuration steps and opens
        /// the guide at once.
        /// </summary>
        private void ShowRestaurantConfigurationReminder()
        {
            setupGuide.Visible = true;
            description.Text = "Restaurant & KOT is installed. Follow the setup guide to select your company database and configure your manager.\r\n\r\nYou can reopen it using Open setup guide below, or Restaurant setup guide in the Windows Start menu under SelraZo Restaurant & KOT.";
            OpenRestaurantSetupGuide();
        }
        /// <summary>
        /// Tries the all-users Start menu first, then the current user's, and opens the first
        /// shortcut found. If neither exists, the thrown FileNotFoundException reaches the same
        /// information dialog as any launch error.
        /// </summary>
        private void OpenRestaurantSetupGuide()
        {
            try {
                foreach (var programs in new[] { Environment.SpecialFolder.CommonPrograms, Environment.SpecialFolder.Programs }) {
                    string shortcut = Path.Combine(Environment.GetFolderPath(programs), "SelraZo Restaurant & KOT", "Restaurant setup guide.lnk");
                    if (File.Exists(shortcut)) { Process.Start(new ProcessStartInfo { FileName = shortcut, UseShellExecute = true }); return; }
                }
                throw new FileNotFoundException("The installed Restaurant setup guide shortcut could not be found.");
            } catch (Exception ex) { SetupMessageDialog.Show(this, "Restaurant & KOT is installed, but the setup guide could not be opened.\r\n\r\nOpen Restaurant setup guide from the Windows Start menu under SelraZo Restaurant & KOT, or open Application\\RestaurantDeployment\\START-HERE.html inside your installation folder.\r\n\r\n" + ex.Message, "Restaurant setup guide", MessageBoxIcon.Information); }
        }
    }
}
