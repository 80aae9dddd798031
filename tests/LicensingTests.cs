/*
 * Checks the licence gate three ways. A missing licence file, or one signed by a different key, is
 * refused and leaves the licence globals empty. A photo decoded from bytes comes back visibly
 * marked. Activating with an invented key shows one warning and writes no licence file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace ADThumbnails.Tests
{
    public class LicensingTests
    {
        [Fact]
        public void LicenceCheckRefusesAMissingLicenceAndOneSignedByAnotherKey()
        {
            File.Delete(Program.LicenseFileName);
            Assert.False(Functions.checkLicense(true));

            // Well-formed terms signed by a newly generated DSA key, written as base64 terms, a
            // dot, then the base64 signature, so only the signature check can reject the file.
            byte[] terms = Encoding.UTF8.GetBytes("<LicenseTerms><UserName>Someone</UserName></LicenseTerms>");
            using (var otherKey = new DSACryptoServiceProvider())
            {
                File.WriteAllText(Program.LicenseFileName, Convert.ToBase64String(terms) + "." + Convert.ToBase64String(otherKey.SignData(terms)));
            }
            // The finally block deletes the file so that later tests do not find it.
            try
            {
                Assert.False(Functions.checkLicense(true));
                Assert.False(Program.licensed);
                Assert.Equal(string.Empty, Program.licensestring);
                Assert.Equal(string.Empty, Program.licenseduser);
            }
            finally
            {
                File.Delete(Program.LicenseFileName);
            }
        }

        [Fact]
        public void PhotosCarryTheWatermarkWhileUnlicensed()
        {
            byte[] white = File.ReadAllBytes(Support.SaveImage(Color.White, 96, 96, Path.GetTempFileName() + ".png"));

            var photo = (Bitmap)Functions.getThumbnailFromUser(white);

            Assert.Equal((long)white.Length, photo.Tag);
            bool marked = false;
            // Any pixel that is not pure white counts as the mark, since the source image was
            // entirely white.
            for (int x = 0; x < photo.Width; x++)
                for (int y = 0; y < photo.Height; y++)
                    marked |= photo.GetPixel(x, y).ToArgb() != Color.White.ToArgb();
            Assert.True(marked);
        }

        [Fact]
        public void ActivatingAMadeUpKeyIsRefused()
        {
            Support.StartAsProgram();
            File.Delete(Program.LicenseFileName);
            using (Program.form1 = new Form1())
            {
                Program.form1.Show();
                Program.form1.Controls["txtActivationKey"].Text = "ABCD-EFGH-IJKL-MNOP";

                // Every dialog is closed without an answer; only its title is checked.
                var titles = Support.Answering(((Button)Program.form1.Controls["btnActivate"]).PerformClick, dialog => dialog.Close());

                Assert.Equal(new[] { "Your attention is required" }, titles);
                Assert.False(File.Exists(Program.LicenseFileName));
                Assert.EndsWith("Unlicensed", Program.form1.Text);
            }
        }
    }
}
