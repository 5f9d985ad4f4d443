/*
 * Tests for the release catalog: loading the embedded copy, reading release lists from the server,
 * validating fields, building package download addresses and formatting the release label. Most
 * tests start from Catalog.Load and change a single field or element, so each case differs from a
 * valid catalog in one place. Online tests either reach a live server at the embedded base address
 * or use ReplyHandler to script one reply, including a body that stalls until the client disposes
 * it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SelraZo.OnlineSetup.Tests
{
    public class CatalogTests
    {
        [Fact]
        public void LoadReadsTheEmbeddedCatalog()
        {
            var catalog = Catalog.Load();
            // The embedded catalog fixes the base address and the package order, and the address
            // check expects GetUri to join the base address, the releases folder, the catalog's
            // release name and the first package's file.
            Assert.Equal("https://localhost:8443/", catalog.BaseUrl);
            Assert.Equal(new[] { "billing", "datahost", "restaurant" }, catalog.Packages.Select(p => p.Id));
            Assert.Equal(new Uri("https://localhost:8443/releases/" + catalog.Release + "/billing.msi"), catalog.GetUri(catalog.Packages[0]));
        }

        [Fact]
        public async Task LoadOnlineReadsTheReleasesOfTheServerNewestFirst()
        {
            // Needs a live server at the embedded base address. The newest release must match the
            // embedded one, compared by package hashes, and at least one older release must be
            // listed.
            var current = Catalog.Load();
            using (var client = new HttpClient()) {
                var releases = await Catalog.LoadOnline(client, current.BaseUrl, CancellationToken.None);
                Assert.True(releases.Length >= 2);
                Assert.Equal(current.Release, releases[0].Release);
                Assert.Equal(current.Packages.Select(p => p.Sha256), releases[0].Packages.Select(p => p.Sha256));
            }
        }

        /// <summary>
        /// Each call loads a fresh catalog, so one broken field cannot leak into the next case, and
        /// expects Validate to reject the change with InvalidDataException.
        /// </summary>
        private static void Refused(Action<Catalog> change)
        {
            var catalog = Catalog.Load();
            change(catalog);
            Assert.Throws<InvalidDataException>(() => catalog.Validate());
        }

        [Fact]
        public void ValidateRefusesBrokenCatalogs()
        {
            // Each line breaks one rule on an otherwise valid catalog: a release name containing a
            // space, a missing package, a duplicate id, a null entry, a rewritten relative path, a
            // blank note line and a zero size.
            Refused(c => c.Release = "2026 4");
            Refused(c => c.Packages = c.Packages.Take(2).ToArray());
            Refused(c => c.Packages[1].Id = "billing");
            Refused(c => c.Packages[2] = null);
            Refused(c => c.Packages[0].RelativePath = "releases/2026.3/billing.msi");
            Refused(c => c.Packages[0].ReleaseNotes = new[] { "Fixed.", " " });
            Refused(c => c.Packages[0].Bytes = 0);
        }

        [Fact]
        public void GetUriRefusesAddressesOutsideAnHttpsDirectory()
        {
            var catalog = Catalog.Load();
            var package = catalog.Packages[0];
            // Each root breaks one address rule: plain http, no trailing slash, a query string and
            // user info. The package is still valid, so only the root can cause the refusal.
            foreach (string root in new[] { "http://localhost:8443/", "https://localhost:8443", "https://localhost:8443/?a=1", "https://user@localhost:8443/" }) {
                catalog.BaseUrl = root;
                Assert.Throws<InvalidDataException>(() => catalog.GetUri(package));
            }
            catalog.BaseUrl = "https://localhost:8443/";
            // With a good root restored, each path breaks one rule: a parent segment, a backslash,
            // an empty segment and a file type other than msi.
            foreach (string path in new[] { "releases/../billing.msi", "releases\\billing.msi", "releases//billing.msi", "releases/billing.exe" }) {
                package.RelativePath = path;
                Assert.Throws<InvalidDataException>(() => catalog.GetUri(package));
            }
            package.RelativePath = "releases/a b#c.msi";
            // A space and a hash are accepted in the path but must be percent-escaped, so the hash
            // cannot start a fragment: a space becomes %20 and # becomes %23.
            Assert.Equal("https://localhost:8443/releases/a%20b%23c.msi", catalog.GetUri(package).AbsoluteUri);
            string sha = package.Sha256;
            // GetUri also checks the package hash. A null hash, a hash one character short and a
            // hash with a non-hex first character are all refused.
            foreach (string fingerprint in new[] { null, sha.Substring(1), "g" + sha.Substring(1) }) {
                package.Sha256 = fingerprint;
                Assert.Throws<InvalidDataException>(() => catalog.GetUri(package));
            }
        }

        [Fact]
        public void DisplayReleaseShowsTheStampAsALocalDate()
        {
            // The expected text uses the same local-time conversion and invariant format, so the
            // test passes in any time zone.
            string local = new DateTimeOffset(2026, 12, 1, 9, 0, 0, TimeSpan.Zero).ToLocalTime().ToString("dd MMM yyyy, hh:mm tt", CultureInfo.InvariantCulture);
            Assert.Equal("2026.4 · " + local, new Catalog { Release = "2026.4-20261201T090000Z" }.DisplayRelease);
            // Labels without a stamp that can be parsed are shown unchanged: one has no suffix,
            // one has no version before the dash, and one has an impossible month.
            foreach (string raw in new[] { "2026.4", "-20261201T090000Z", "2026.4-20261301T090000Z" })
                Assert.Equal(raw, new Catalog { Release = raw }.DisplayRelease);
        }

        /// <summary>A body that sends nothing until it is disposed, and then fails as a closed connection does.</summary>
        private sealed class StalledBody : Stream
        {
            /// <summary>
            /// Read blocks on this event, so the body hangs until the response is disposed.
            /// </summary>
            private readonly ManualResetEventSlim disposed = new ManualResetEventSlim();
            /// <summary>
            /// After waking it throws as a reader does when its connection closes. The test expects
            /// LoadOnline to report cancellation rather than this error.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) { disposed.Wait(); throw new ObjectDisposedException("body"); }
            /// <summary>
            /// Wakes any Read that is blocked on the event.
            /// </summary>
            protected override void Dispose(bool disposing) { disposed.Set(); }
            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
            public override void SetLength(long value) { throw new NotSupportedException(); }
            public override void Write(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        }

        [Fact]
        public async Task LoadOnlineReportsCancellationDuringTheBodyAsCancellation()
        {
            // Headers and status OK arrive at once, and the token is cancelled after 300 ms. By
            // then only the body can still be pending.
            using (var client = new HttpClient(new ReplyHandler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StreamContent(new StalledBody()) })))
            using (var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300)))
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Catalog.LoadOnline(client, "https://localhost:8443/", cancellation.Token));
        }

        /// <summary>
        /// Scripts one reply with the given status and text body and returns whatever LoadOnline
        /// throws, so callers can check its type or message. The root defaults to the embedded base
        /// address.
        /// </summary>
        private static async Task<Exception> LoadFails(HttpStatusCode status, string body, string root = "https://localhost:8443/")
        {
            using (var client = new HttpClient(new ReplyHandler(_ => new HttpResponseMessage(status) { Content = new StringContent(body) })))
                return await Assert.ThrowsAnyAsync<Exception>(() => Catalog.LoadOnline(client, root, CancellationToken.None));
        }

        [Fact]
        public async Task LoadOnlineRefusesForeignRootsDuplicatesAndOtherReplies()
        {
            // One release object from the source tree, wrapped in brackets below to form JSON
            // array replies.
            string json = File.ReadAllText(Helpers.Repo("src", "Release.json"));
            // A root other than the one the release was published under is refused. Listing the
            // same release twice, an empty list and a 204 reply with a body each fail with their
            // own message, while a 404 fails as a plain HTTP error.
            Assert.Equal("Release download roots differ.", (await LoadFails(HttpStatusCode.OK, "[" + json + "]", "https://localhost:8443/other/")).Message);
            Assert.Equal("Duplicate releases in catalog.", (await LoadFails(HttpStatusCode.OK, "[" + json + "," + json + "]")).Message);
            Assert.Equal("No releases are currently available.", (await LoadFails(HttpStatusCode.OK, "[]")).Message);
            Assert.Equal("Unexpected release catalog response.", (await LoadFails(HttpStatusCode.NoContent, "[" + json + "]")).Message);
            Assert.IsType<HttpRequestException>(await LoadFails(HttpStatusCode.NotFound, ""));
        }
    }
}
