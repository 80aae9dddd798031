/*
 * Exercises the main window against the directory. Each test builds and shows a Form1 registered
 * as Program.form1, after the photo size limit is set as at startup, and disposes it afterwards.
 * Tests pick an account through a search, press buttons and answer the modal dialogs those buttons
 * open through Support.Answering. They then check both the window's labels and what Functions
 * reads back from the directory.
 */
using System;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ADThumbnails.Tests
{
    /// <summary>
    /// Drives the main window as Program.Main opens it, on the test's own thread.
    /// </summary>
    public class Form1Tests : IDisposable
    {
        Form1 window;

        public Form1Tests()
        {
            Support.StartAsProgram();
            Program.form1 = window = new Form1();
            window.Show();
        }

        public void Dispose()
        {
            window.Dispose();
        }

        /// <summary>
        /// Looks only at top-level controls; an unknown name yields null, and a control of another
        /// type throws InvalidCastException.
        /// </summary>
        T Find<T>(string name) where T : Control
        {
            return (T)window.Controls[name];
        }

        /// <summary>
        /// Searches first so the list is filled; a name absent from the results gives index -1,
        /// which clears the selection.
        /// </summary>
        void Select(string cn)
        {
            Find<Button>("btnSearch").PerformClick();
            ListBox results = Find<ListBox>("lstResults");
            results.SelectedIndex = results.Items.IndexOf(cn);
        }

        [Fact]
        public void SearchListsTheAccountsAndShowsTheSelectedOnesPhoto()
        {
            string ignored;
            // A 96-pixel photo for one account and null for the other, so the size label can be
            // compared between the two selections.
            Functions.setThumbnailForUser(Support.Account("John Doe"), new Bitmap(96, 96), out ignored);
            Functions.setThumbnailForUser(Support.Account("Jane Roe"), null, out ignored);
            Assert.Equal("LDAP://DC=example,DC=test", Find<TextBox>("txtLdapBase").Text);

            Select("John Doe");

            Assert.Equal(new[] { "John Doe", "Jane Roe", "Max Mustermann" }, Find<ListBox>("lstResults").Items.Cast<string>());
            Assert.Equal(96, Find<PictureBox>("pictureBox1").Image.Width);
            Assert.EndsWith("KB", Find<Label>("lblPhotoSize").Text);
            Select("Jane Roe");
            Assert.Equal(string.Empty, Find<Label>("lblPhotoSize").Text);
        }

        [Fact]
        public void ChangePhotoStoresTheChosenImageAt96By96()
        {
            // A 300 by 200 source, so a 96 by 96 result shows the file was resized before it was
            // stored.
            string file = Support.SaveImage(Color.SeaGreen, 300, 200, Path.GetTempFileName() + ".png");
            Select("Max Mustermann");

            // The file dialog is filled in and confirmed; any other dialog is simply closed.
            var titles = Support.Answering(Find<Button>("btnChangePhoto").PerformClick, dialog =>
            {
                if (dialog.Text == "Open") Support.Open(dialog, file);
                else dialog.Close();
            });

            Assert.Equal(new[] { "Open", Program.Name }, titles);
            Image stored = Functions.getThumbnailFromUser(Support.Account("Max Mustermann"));
            Assert.Equal(new Size(96, 96), stored.Size);
            // The stored image's Tag, cast to long and passed to FormatBytes, must give exactly
            // the label's text.
            Assert.Equal(Functions.FormatBytes((long)stored.Tag), Find<Label>("lblPhotoSize").Text);
        }

        [Fact]
        public void RemovePhotoClearsItAndShowsThePlaceholder()
        {
            string ignored;
            Functions.setThumbnailForUser(Support.Account("Max Mustermann"), new Bitmap(96, 96), out ignored);
            Select("Max Mustermann");

            Support.Answering(Find<Button>("btnRemovePhoto").PerformClick, dialog => dialog.Close());

            // Checked on the account entry itself, not only in the window.
            Assert.False(new DirectoryEntry(Support.Account("Max Mustermann")).Properties.Contains("thumbnailPhoto"));
            Assert.Equal(string.Empty, Find<Label>("lblPhotoSize").Text);
        }

        [Fact]
        public void ProxySettingsAreStoredAndShownAgainOnTheNextStart()
        {
            Support.Answering(Find<Button>("btnProxySettings").PerformClick, dialog =>
            {
                ((RadioButton)dialog.Controls["rbProxySpecifiySettings"]).Checked = true;
                dialog.Controls["textBox1"].Text = "proxy.example.test";
                dialog.Controls["textBox2"].Text = "8080";
                ((Button)dialog.Controls["button1"]).PerformClick();
            });
            // Disposing the window and building a new Form1 acts as a restart, so the values shown
            // next must come from stored settings.
            window.Dispose();
            Program.form1 = window = new Form1();
            window.Show();

            string shown = null;
            Support.Answering(Find<Button>("btnProxySettings").PerformClick, dialog =>
            {
                shown = dialog.Controls["textBox1"].Text + ":" + dialog.Controls["textBox2"].Text + " auto=" + ((RadioButton)dialog.Controls["rbProxyDetectAutomatically"]).Checked;
                dialog.Close();
            });

            Assert.Equal("proxy.example.test:8080 auto=False", shown);
            Assert.Equal(8080, window.settings.ReadInt("Settings/Proxy", "Port", 0));
        }
    }
}
