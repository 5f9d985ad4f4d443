/*
 * Tests Program.Main's command-line modes by their exit codes: verifying a local package folder,
 * and saving a preview picture of the setup window.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace SelraZo.OnlineSetup.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void VerifyLocalAcceptsTheServedFolderAndRefusesAChangedPackage()
        {
            // The served folder must pass with exit code 0. A copy with one changed byte in the
            // third package must fail with exit code 2.
            Assert.Equal(0, Program.Main(new[] { "--verify-local", Helpers.Repo("stubs", "release-server", "served") }));
            string copy = Helpers.TempFolder();
            foreach (var package in Catalog.Load().Packages) {
                string path = Path.Combine(copy, package.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.Copy(Helpers.Served(package), path);
            }
            // OpenWrite starts at offset 0, so this replaces the first byte instead of appending.
            // The size stays the same but the hash changes.
            using (var file = File.OpenWrite(Path.Combine(copy, Catalog.Load().Packages[2].RelativePath))) file.WriteByte((byte)'#');
            Assert.Equal(2, Program.Main(new[] { "--verify-local", copy }));
        }

        [Fact]
        public void PreviewImageSavesAPictureOfTheWindow()
        {
            string image = Path.Combine(Helpers.TempFolder(), "setup.png");
            // Runs on the UI thread because this mode draws the window, which must then be wider
            // than 700 pixels.
            Helpers.OnUiThread(() => Assert.Equal(0, Program.Main(new[] { "--preview-image", image })));
            using (var picture = Image.FromFile(image)) Assert.True(picture.Width > 700);
        }
    }
}
