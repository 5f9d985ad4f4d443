/*
 * Tests for saving package installers: resuming from a partial file, refusing bad server replies,
 * and leaving an unverified existing file alone. Save is expected to continue a partial file named
 * from the target and the package hash, verify the result and remove the partial file. Fetch is
 * driven through ReplyHandler, so each refusal can be reached without a server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SelraZo.OnlineSetup.Tests
{
    public class DownloadTests
    {
        /// <summary>
        /// Keeps only the first progress value. On a resumed download that value must already
        /// exceed the bytes on disk, which shows counting began from the partial file.
        /// </summary>
        private sealed class FirstReport : IProgress<long>
        {
            internal long? Value;
            public void Report(long value) { if (Value == null) Value = value; }
        }

        [Fact]
        public async Task SaveResumesAPartialDownloadFromTheServer()
        {
            var catalog = Catalog.Load();
            var package = catalog.Packages[1];
            string target = Path.Combine(Helpers.TempFolder(), "datahost.msi");
            // Save is expected to find this exact name: the target, the package hash and a partial
            // suffix.
            string partial = target + "." + package.Sha256 + ".partial";
            byte[] served = File.ReadAllBytes(Helpers.Served(package));
            // Writes the first 1,500,000 served bytes, so a correct resume asks only for the rest,
            // starting at that offset.
            using (var file = File.Create(partial)) file.Write(served, 0, 1500000);
            var progress = new FirstReport();
            // Uses a real client, so a server at the embedded base address must be running.
            using (var client = new HttpClient())
                await Download.Save(client, catalog, package, target, progress, CancellationToken.None);
            Assert.True(Download.Verify(target, package));
            Assert.False(File.Exists(partial));
            Assert.True(progress.Value > 1500000, "The download started over instead of resuming.");
        }

        /// <summary>
        /// Calls Fetch directly with a fixed address and no progress reporter, and answers every
        /// request with the scripted reply.
        /// </summary>
        private static Task Fetch(Package package, string path, Func<HttpResponseMessage> reply)
        {
            var client = new HttpClient(new ReplyHandler(_ => reply()));
            return Download.Fetch(client, new Uri("https://localhost:8443/package.msi"), path, package, null, CancellationToken.None);
        }

        [Fact]
        public async Task FetchRefusesAWrongRangeAnEncodedBodyAndACorruptFile()
        {
            var package = Catalog.Load().Packages[1];
            string path = Path.Combine(Helpers.TempFolder(), "package.partial");
            // With 100 bytes already on disk, a resume must start at offset 100, so a reply whose
            // range starts at 50 is refused.
            File.WriteAllBytes(path, new byte[100]);
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => Fetch(package, path, () => {
                var response = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(new byte[package.Bytes - 50]) };
                response.Content.Headers.ContentRange = new ContentRangeHeaderValue(50, package.Bytes - 1, package.Bytes);
                return response;
            }));
            Assert.Equal("Invalid resumed download range.", error.Message);

            error = await Assert.ThrowsAsync<InvalidDataException>(() => Fetch(package, path, () => {
                var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[10]) };
                // A gzip-encoded body is refused even when the status is OK.
                response.Content.Headers.ContentEncoding.Add("gzip");
                return response;
            }));
            Assert.Equal("Encoded installer responses are not supported.", error.Message);

            // A body of zeros of the full length has the right size but the wrong hash. The failed
            // file must also be deleted so a retry starts fresh.
            error = await Assert.ThrowsAsync<InvalidDataException>(() => Fetch(package, path, () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(new byte[package.Bytes]) }));
            Assert.Equal("Download verification failed. Retry to download a fresh copy.", error.Message);
            Assert.False(File.Exists(path));
        }

        [Fact]
        public async Task SaveRefusesAnUnverifiedExistingFile()
        {
            var catalog = Catalog.Load();
            string target = Path.Combine(Helpers.TempFolder(), "billing.msi");
            // A file already at the target that fails verification must raise IOException. The
            // handler throws on any request, so Save must not download over the file either.
            File.WriteAllText(target, "someone else's file");
            using (var client = new HttpClient(new ReplyHandler(_ => { throw new InvalidOperationException("No download is expected."); })))
                await Assert.ThrowsAsync<IOException>(() => Download.Save(client, catalog, catalog.Packages[0], target, null, CancellationToken.None));
            Assert.Equal("someone else's file", File.ReadAllText(target));
        }
    }
}
