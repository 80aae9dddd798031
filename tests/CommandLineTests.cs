/*
 * Runs the program's command-line operations against a directory and checks the log lines they
 * print and the photos they leave behind. Each test first sets an account's photo directly through
 * Functions or DirectoryEntry, so that its outcome does not depend on earlier tests. It then runs
 * an import or an export through Support.Run and checks both the log and the result. One test
 * starts the executable under mono and answers its message box with xdotool. Another checks the
 * write path's size limit and the clearing of a photo.
 */
using System;
using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace ADThumbnails.Tests
{
    public class CommandLineTests
    {
        public CommandLineTests()
        {
            // xUnit builds a new instance for every test, so this runs before each one.
            Support.StartAsProgram();
        }

        [Fact]
        public void ImportSetsEachAccountsPhotoFromItsFileAndLogsTheOutcome()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // 120 by 90 pixels, so the stored width shows whether import kept the size of the
            // file.
            Support.SaveImage(Color.SteelBlue, 120, 90, Path.Combine(folder, "jdoe.jpg"));
            string ignored;
            // Clearing first makes the import below a real change, whatever an earlier test left.
            Functions.setThumbnailForUser(Support.Account("John Doe"), null, out ignored);
            // {sAMAccountName} in the source pattern is filled from each account; only jdoe.jpg
            // exists, so the other accounts have no file.
            string[] import = { "--operation=import", "--ldapbase=" + Support.Users, "--ldapfilter=(objectClass=user)", "--ldapsubtree=true", "--imagesource=" + folder + "/{sAMAccountName}.jpg" };

            string log = Support.Run(import);
            Assert.Contains("John Doe: thumbnailPhoto successfully changed to new value", log);
            Assert.Contains("Jane Roe: ", log);
            // Jane Roe gets a log line but no thumbnailPhoto outcome, because her file is missing.
            Assert.DoesNotContain("Jane Roe: thumbnailPhoto", log);
            Assert.Equal(120, Functions.getThumbnailFromUser(Support.Account("John Doe")).Width);

            // Importing the same file a second time finds the stored value equal and reports it
            // unchanged.
            Assert.Contains("John Doe: thumbnailPhoto and new value were already the same", Support.Run(import));
        }

        [Fact]
        public void ExportWritesOnePhotoPerAccountNamedFromItsAttributes()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string ignored;
            Functions.setThumbnailForUser(Support.Account("Jane Roe"), new Bitmap(Support.SaveImage(Color.Gold, 96, 96, folder + ".png")), out ignored);
            Functions.setThumbnailForUser(Support.Account("Max Mustermann"), null, out ignored);

            string[] export = { "--operation=export", "--ldapbase=" + Support.Users, "--ldapfilter=(objectClass=user)", "--ldapsubtree=true", "--imagedest=" + folder + "/{sAMAccountName}" };
            string log = Support.Run(export.Concat(new[] { "--imageformat=png", "--imagequality=24-bit" }).ToArray());

            Assert.Contains("Jane Roe: Thumbnail successfully saved to " + folder + "/jroe.png", log);
            using (var exported = new Bitmap(Path.Combine(folder, "jroe.png"))) Assert.Equal(96, exported.Width);
            // Max Mustermann has no photo; export logs that error for him and writes no file.
            Assert.Contains("Max Mustermann: Index was out of range", log);
            Assert.False(File.Exists(Path.Combine(folder, "mmustermann.png")));

            // TIFF bytes are written straight through DirectoryEntry, bypassing
            // setThumbnailForUser, to see which extension export chooses for them.
            var tiff = new MemoryStream();
            new Bitmap(96, 96).Save(tiff, ImageFormat.Tiff);
            var jane = new DirectoryEntry(Support.Account("Jane Roe"));
            jane.Properties["thumbnailPhoto"].Clear();
            jane.Properties["thumbnailPhoto"].Add(tiff.ToArray());
            jane.CommitChanges();
            // Without --imageformat, the file is named .tif after the stored data's format.
            Assert.Contains("Jane Roe: Thumbnail successfully saved to " + folder + "/jroe.tif", Support.Run(export));
            Assert.True(File.Exists(Path.Combine(folder, "jroe.tif")));
            // With --imageformat=jpg, the same photo is saved as a .jpg.
            Assert.Contains("Jane Roe: Thumbnail successfully saved to " + folder + "/jroe.jpg", Support.Run(export.Concat(new[] { "--imageformat=jpg" }).ToArray()));
            Assert.True(File.Exists(Path.Combine(folder, "jroe.jpg")));
        }

        [Fact]
        public void AMalformedOptionShowsItsMessageAndExits()
        {
            // --operation with no value is the malformed option; the second process waits up to 60
            // seconds for the visible "Your attention is required" window and presses Return in
            // it.
            using (Process program = Process.Start(new ProcessStartInfo("mono", "\"" + Program.ExeFileName + "\" --operation") { UseShellExecute = false }))
            using (Process answer = Process.Start(new ProcessStartInfo("timeout", "60 xdotool search --sync --onlyvisible --name \"^Your attention is required$\" key --window %1 Return") { UseShellExecute = false, RedirectStandardError = true }))
            {
                answer.WaitForExit();
                // A zero exit code means xdotool found the window and answered it; if timeout ran
                // out first, the code is not zero.
                Assert.Equal(0, answer.ExitCode);
                // After the message is closed, the program must exit within 60 seconds.
                Assert.True(program.WaitForExit(60000), "the program went on after the message");
            }
        }

        [Fact]
        public void SettingAPhotoKeepsToTheSizeLimitAndClearingRemovesIt()
        {
            string account = Support.Account("Max Mustermann");
            string result;
            var noise = new Bitmap(256, 256);
            // A fixed seed makes the noise the same on every run; random pixels compress poorly,
            // so the encoded photo exceeds 102400 bytes.
            var random = new Random(1);
            for (int x = 0; x < 256; x++)
                for (int y = 0; y < 256; y++)
                    noise.SetPixel(x, y, Color.FromArgb(random.Next(256), random.Next(256), random.Next(256)));
            Assert.False(Functions.setThumbnailForUser(account, noise, out result));
            Assert.Equal("Image size exceeds limit of 102400 bytes", result);

            // A blank 64 by 64 bitmap encodes well under the limit.
            Assert.True(Functions.setThumbnailForUser(account, new Bitmap(64, 64), out result));
            // A new DirectoryEntry each time, so the properties are read fresh from the server
            // rather than from an earlier entry's cache.
            Assert.True(new DirectoryEntry(account).Properties.Contains("thumbnailPhoto"));
            Assert.True(Functions.setThumbnailForUser(account, null, out result));
            Assert.Equal("thumbnailPhoto successfully cleared", result);
            Assert.False(new DirectoryEntry(account).Properties.Contains("thumbnailPhoto"));
        }
    }
}
