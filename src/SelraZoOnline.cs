/*
 * Holds the setup's release catalog model and its checks, the themed message and release-notes
 * dialogs, and the launcher for an installed product. A catalog comes either from embedded JSON
 * resources (Load, LoadAvailable) or from a releases.json fetched over HTTPS (LoadOnline). Each
 * catalog is run through Validate, which calls GetUri on every package, before it is returned.
 * GetUri is the single place that turns a package's relative path into an installer address and
 * checks its size and fingerprint fields. SetupTheme supplies the shared colors for
 * SetupMessageDialog. InstalledApp finds a product's Start-menu shortcut and opens it through the
 * shell.
 */
using System;
using System.Net;
using System.Net.Http;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Diagnostics;

namespace SelraZo.OnlineSetup {
    /// <summary>
    /// Shared colors: Dark fills the message dialog's title bar and Accent fills its OK button.
    /// </summary>
    internal static class SetupTheme {
        internal static readonly Color Accent = Color.FromArgb(20, 82, 156);
        internal static readonly Color Dark = Color.FromArgb(4, 34, 92);
    }

    internal static class SetupMessageDialog {
        /// <summary>
        /// Draws a borderless modal dialog with its own title bar, so the close button there must
        /// be supplied by the code. Fonts and bitmaps sit in using blocks and are disposed only
        /// after ShowDialog returns. The severity picks the body icon: Exclamation shows the
        /// warning icon and Error the error icon. Because Hand and Stop share Error's enum value,
        /// they also show the error icon. Every other value shows the information icon.
        /// </summary>
        internal static void Show(IWin32Window owner, string message, string title, MessageBoxIcon severity) {
            using (var dialog = new Form()) {
                dialog.FormBorderStyle = FormBorderStyle.None;
                dialog.Text = title; dialog.AutoScaleMode = AutoScaleMode.Dpi; dialog.ClientSize = new Size(540, 245);
                // With no owner there is no parent form to center on, so the dialog centers on the
                // screen.
                dialog.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                dialog.ShowInTaskbar = false; dialog.BackColor = Color.White;
                using (Font font = new Font("Segoe UI", 10))
                using (Icon appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath))
                using (Bitmap titleIcon = appIcon == null ? null : appIcon.ToBitmap())
                using (Bitmap dialogIcon = (severity == MessageBoxIcon.Exclamation ? SystemIcons.Warning :
                       severity == MessageBoxIcon.Error ? SystemIcons.Error : SystemIcons.Information).ToBitmap()) {
                    dialog.Font = font;
                    var chrome = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = SetupTheme.Dark };
                    // The Fill label is added before the edge-docked close button and icon.
                    // WinForms docks the most recently added controls first, so the label gets
                    // only the width those two leave.
                    var titleText = new Label { Text = title, Dock = DockStyle.Fill, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft,
                                                AutoEllipsis = true, UseMnemonic = false };
                    // This button returns OK like the OK button, so both ways of closing give the
                    // same result.
                    var close = new Button { Text = "×", AccessibleName = "Close", Dock = DockStyle.Right, Width = 42,
                                             FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(220, 43, 60), ForeColor = Color.White,
                                             DialogResult = DialogResult.OK, TabStop = false };
                    close.FlatAppearance.BorderSize = 0; chrome.Controls.Add(titleText); chrome.Controls.Add(close);
                    chrome.Controls.Add(new PictureBox { Dock = DockStyle.Left, Width = 44, Image = titleIcon, SizeMode = PictureBoxSizeMode.CenterImage });
                    var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
                    // Read-only, borderless and out of the tab order, so long messages can scroll
                    // without the box looking editable.
                    content.Controls.Add(new TextBox { Text = message, Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                                                       ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None,
                                                       BackColor = Color.White, TabStop = false });
                    content.Controls.Add(new PictureBox { Dock = DockStyle.Left, Width = 48, Image = dialogIcon, SizeMode = PictureBoxSizeMode.Normal });
                    var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft,
                                                       Padding = new Padding(12, 4, 12, 4) };
                    var ok = new Button { Text = "OK", Width = 92, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = SetupTheme.Accent,
                                          ForeColor = Color.White, DialogResult = DialogResult.OK };
                    ok.FlatAppearance.BorderSize = 0;
                    buttons.Controls.Add(ok);
                    // The Fill content panel is added first so that the bottom button row and top
                    // title bar claim their edges before it fills the middle.
                    dialog.Controls.Add(content); dialog.Controls.Add(buttons); dialog.Controls.Add(chrome);
                    // OK is both the accept and the cancel button, so Enter and Esc each close the
                    // dialog. Selecting OK when the dialog is shown keeps focus on it.
                    dialog.AcceptButton = dialog.CancelButton = ok; dialog.Shown += delegate { ok.Select(); };
                    dialog.ShowDialog(owner);
                }
            }
        }
    }

    /// <summary>
    /// One installer entry of a catalog. GetUri requires Sha256 to be 64 hex characters and Bytes
    /// to be greater than zero.
    /// </summary>
    public sealed class Package {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string RelativePath { get; set; }
        public string Sha256 { get; set; }
        public long Bytes { get; set; }
        public string Description { get; set; }
        public string[] ReleaseNotes { get; set; }
        /// <summary>
        /// List and combo controls show the product name.
        /// </summary>
        public override string ToString() { return Name; }
    }

    public sealed class Catalog {
        public string BaseUrl { get; set; }
        public string Release { get; set; }
        /// <summary>
        /// Splits off the part after the last hyphen and parses it as a UTC time in
        /// yyyyMMdd'T'HHmmss'Z' form. The result is the prefix, a middle dot, and the local time.
        /// If there is no hyphen (index -1), the hyphen is the first character (index 0), or the
        /// suffix does not parse, the raw Release is returned.
        /// </summary>
        public string DisplayRelease {
            get {
                int hyphen = (Release ?? "").LastIndexOf('-');
                DateTimeOffset released;
                if (hyphen > 0 && DateTimeOffset.TryParseExact(Release.Substring(hyphen + 1),
                    "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out released)) {
                    DateTimeOffset local = released.ToLocalTime();
                    return Release.Substring(0, hyphen) + " · " + local.ToString("dd MMM yyyy, hh:mm tt", CultureInfo.InvariantCulture);
                }
                return Release;
            }
        }
        public Package[] Packages { get; set; }
        public override string ToString() { return DisplayRelease; }

        /// <summary>
        /// Throws InvalidDataException on the first rule broken. The release name may hold only
        /// letters, digits, '-' and '.'. There must be exactly three non-null packages whose ids,
        /// once sorted, are billing, datahost and restaurant, in any order.
        /// </summary>
        public void Validate() {
            if (string.IsNullOrEmpty(Release) || Release.Any(c => !char.IsLetterOrDigit(c) && c != '-' && c != '.'))
                throw new InvalidDataException("Invalid release name.");
            if (Packages == null || Packages.Length != 3 || Packages.Any(p => p == null) ||
                !Packages.Select(p => p.Id).OrderBy(x => x).SequenceEqual(new[] { "billing", "datahost", "restaurant" }))
                throw new InvalidDataException("Expected the three product choices.");
            foreach (Package p in Packages) {
                // Called only for its checks. It also rejects a null or empty RelativePath, so the
                // StartsWith call below cannot hit null.
                GetUri(p);
                // Notes are optional; if present there may be at most 100 entries, each non-blank
                // and at most 2000 characters.
                if (p.ReleaseNotes != null && (p.ReleaseNotes.Length > 100 ||
                    p.ReleaseNotes.Any(n => string.IsNullOrWhiteSpace(n) || n.Length > 2000)))
                    throw new InvalidDataException("Invalid release notes.");
                // For a release named r1, every path must start with "releases/r1/".
                if (!p.RelativePath.StartsWith("releases/" + Release + "/", StringComparison.Ordinal))
                    throw new InvalidDataException("Package does not belong to this release.");
            }
        }

        public Uri GetUri(Package package) {
            Uri root;
            // BaseUrl must be an absolute HTTPS address ending in "/" with no query, fragment or
            // user info. The trailing slash matters: without it, resolving a relative path would
            // replace the last segment instead of appending to it.
            if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out root) || root.Scheme != "https" ||
                !BaseUrl.EndsWith("/") || root.Query.Length != 0 || root.Fragment.Length != 0 || root.UserInfo.Length != 0)
                throw new InvalidDataException("The setup download address must be an HTTPS directory.");
            // Backslashes and empty, "." or ".." segments are refused, so the path can only go
            // down into the base directory.
            if (package == null || string.IsNullOrEmpty(package.RelativePath) || package.RelativePath.Contains("\\") ||
                package.RelativePath.Split('/').Any(s => s == "." || s == ".." || s.Length == 0))
                throw new InvalidDataException("Invalid package path.");
            // Each segment is escaped on its own, so characters such as '?', '#' or ':' stay
            // inside the path; a segment "a b.msi" becomes "a%20b.msi".
            Uri uri = new Uri(root, string.Join("/", package.RelativePath.Split('/').Select(Uri.EscapeDataString)));
            // The resolved address must remain under the root on the same host and must name a
            // .msi file, compared without regard to case.
            if (!root.IsBaseOf(uri) || uri.Host != root.Host || !uri.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Package leaves the release directory.");
            if (package.Bytes <= 0 || package.Sha256 == null || package.Sha256.Length != 64 ||
                package.Sha256.Any(c => !Uri.IsHexDigit(c)))
                throw new InvalidDataException("Invalid package fingerprint.");
            return uri;
        }

        /// <summary>
        /// Reads the embedded SelraZo.Release.json resource and validates it before returning it.
        /// </summary>
        public static Catalog Load() {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SelraZo.Release.json"))
            using (StreamReader reader = new StreamReader(stream)) {
                Catalog catalog = new JavaScriptSerializer().Deserialize<Catalog>(reader.ReadToEnd());
                catalog.Validate(); return catalog;
            }
        }

        /// <summary>
        /// Returns the current catalog first, then the validated history entries that share its
        /// BaseUrl. Entries with the current release name are dropped, and repeated names keep only
        /// their first entry. For current r3 and history [r2, r3, r2] the result is [r3, r2].
        /// Without an SelraZo.History.json resource, the result is just the current catalog.
        /// </summary>
        public static Catalog[] LoadAvailable(Catalog current) {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SelraZo.History.json")) {
                if (stream == null) return new[] { current };
                using (StreamReader reader = new StreamReader(stream)) {
                    Catalog[] history = new JavaScriptSerializer().Deserialize<Catalog[]>(reader.ReadToEnd());
                    foreach (Catalog catalog in history) {
                        catalog.Validate();
                        if (catalog.BaseUrl != current.BaseUrl) throw new InvalidDataException("Release download roots differ.");
                    }
                    return new[] { current }.Concat(history.Where(c => c.Release != current.Release))
                        .GroupBy(c => c.Release).Select(g => g.First()).ToArray();
                }
            }
        }

        /// <summary>
        /// Fetches releases.json from beside baseUrl and returns every catalog in it. All
        /// continuations use ConfigureAwait(false), so a caller must marshal back to the UI thread
        /// before touching controls.
        /// </summary>
        public static async Task<Catalog[]> LoadOnline(HttpClient client, string baseUrl, CancellationToken token) {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(new Uri(baseUrl), "releases.json"))) {
                // No-cache asks intermediaries to return a fresh catalog rather than a stored
                // copy.
                request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                using (HttpResponseMessage response = await client.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
                    response.EnsureSuccessStatusCode();
                    // EnsureSuccessStatusCode accepts any 2xx, so this line narrows the accepted
                    // status to 200; a 204, for example, is rejected.
                    if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Unexpected release catalog response.");
                    // LoadIntoBufferAsync takes no token, so disposing the content on cancellation
                    // is what aborts the read. The buffer limit of 2 MiB makes a larger body fail
                    // instead of being read whole.
                    // A read that fails after the token fired is rethrown as cancellation.
                    using (token.Register(response.Content.Dispose))
                        try { await response.Content.LoadIntoBufferAsync(2 * 1024 * 1024).ConfigureAwait(false); }
                        catch (Exception exception) { if (token.IsCancellationRequested) throw new OperationCanceledException("Release catalog download cancelled.", exception, token); throw; }
                    // Turns a read that ended as the token fired into a cancellation exception.
                    token.ThrowIfCancellationRequested();
                    Catalog[] catalogs = new JavaScriptSerializer().Deserialize<Catalog[]>(
                        await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (catalogs == null || catalogs.Length == 0) throw new InvalidDataException("No releases are currently available.");
                    foreach (Catalog catalog in catalogs) {
                        if (catalog == null) throw new InvalidDataException("Invalid release catalog.");
                        catalog.Validate();
                        // Each catalog's BaseUrl must match the requested baseUrl exactly,
                        // compared by ordinal.
                        if (!string.Equals(catalog.BaseUrl, baseUrl, StringComparison.Ordinal))
                            throw new InvalidDataException("Release download roots differ.");
                    }
                    // Release names must be unique across the fetched catalogs.
                    if (catalogs.Select(e => e.Release).Distinct().Count() != catalogs.Length)
                        throw new InvalidDataException("Duplicate releases in catalog.");
                    return catalogs;
                }
            }
        }
    }

    /// <summary>
    /// Three rows: a 56-pixel heading, a notes box that takes the rest of the height, and a
    /// 42-pixel button row.
    /// </summary>
    public sealed class ReleaseNotesForm : Form {
        public ReleaseNotesForm(Package package) {
            Text = "What's new - " + package.Name; ClientSize = new Size(600, 420); MinimumSize = new Size(440, 320);
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Segoe UI", 10);
            BackColor = Color.White; MinimizeBox = false; ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), RowCount = 3, ColumnCount = 1 };
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            // A second "Version" line is added unless the version is empty or the name already
            // ends with it. For example, Name "SelraZo Billing 5.2" with Version "5.2" gets no
            // extra line.
            panel.Controls.Add(new Label {
                Text = package.Name +
                       (string.IsNullOrEmpty(package.Version) || package.Name.EndsWith(" " + package.Version, StringComparison.Ordinal)
                        ? "" : "\r\nVersion " + package.Version),
                Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12, FontStyle.Bold), AutoEllipsis = true, UseMnemonic = false
            });
            // Each note becomes a bullet, with a blank line between notes. Null notes leave the
            // box empty.
            panel.Controls.Add(new TextBox { Name = "notesText",
                Text = string.Join("\r\n\r\n", (package.ReleaseNotes ?? new string[0]).Select(n => "• " + n).ToArray()),
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
                BackColor = Color.White, BorderStyle = BorderStyle.None });
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            var close = new Button { Text = "Close", Width = 95, Height = 32, DialogResult = DialogResult.OK };
            // Close is both the accept and the cancel button, so Enter and Esc each dismiss the
            // form.
            buttons.Controls.Add(close); panel.Controls.Add(buttons); Controls.Add(panel); CancelButton = AcceptButton = close;
            Shown += delegate { close.Select(); };
        }
    }

    public static class InstalledApp {
        public static void Launch(string product) {
            // The all-users Programs folder is searched before the current user's.
            string shortcut = FindShortcut(product, Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                                           Environment.GetFolderPath(Environment.SpecialFolder.Programs));
            // UseShellExecute lets the shell resolve and open the .lnk shortcut.
            Process.Start(new ProcessStartInfo { FileName = shortcut, UseShellExecute = true });
        }

        /// <summary>
        /// Maps the product id to its Start-menu folder and shortcut name, then returns the first
        /// root holding that shortcut. An unknown id throws InvalidDataException. No match in any
        /// root throws FileNotFoundException.
        /// </summary>
        public static string FindShortcut(string product, params string[] roots) {
            string folder, name; switch (product) {
            case "billing": folder = name = "SelraZo Billing"; break;
            case "restaurant": folder = name = "SelraZo Restaurant & KOT"; break;
            case "datahost": folder = "SelraZo Data Host"; name = "SelraZo Data Host Manager"; break;
            default: throw new InvalidDataException("Unknown installed product.");
            }
            foreach (string root in roots) {
                string path = Path.Combine(root, folder, name + ".lnk");
                if (File.Exists(path)) return path;
            }
            throw new FileNotFoundException("The installed application shortcut could not be found. Complete installation before launching.");
        }
    }
}
