/*
 * Lets a user search the directory, pick one entry and read, replace or clear its thumbnailPhoto,
 * with the directory work done by Functions. On load the search base comes from
 * Functions.GetRootDSE. A search fills the results list and the list box side by side, so an index
 * in one names the same entry in the other, and every later action finds its entry through the
 * selected index. Selecting shows the photo loaded by the search. Changing or removing writes by
 * the entry's path and then reads the photo back by that path.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ADThumbnails
{
    /// <summary>
    /// Main window: searches accounts, shows, changes and removes one account's photo, and holds
    /// the settings that the proxy dialog and the activation read.
    /// </summary>
    public class Form1 : System.Windows.Forms.Form
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lblLdapBase;
        private System.Windows.Forms.TextBox txtLdapBase;
        private System.Windows.Forms.Label lblLdapFilter;
        private System.Windows.Forms.TextBox txtLdapFilter;
        private System.Windows.Forms.CheckBox chkSubtree;
        private System.Windows.Forms.Button btnSearch;
        private System.Windows.Forms.ListBox lstResults;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label lblPhotoSize;
        private System.Windows.Forms.Button btnChangePhoto;
        private System.Windows.Forms.Button btnRemovePhoto;
        private System.Windows.Forms.Button btnProxySettings;
        private System.Windows.Forms.Label lblActivation;
        private System.Windows.Forms.TextBox txtActivationKey;
        private System.Windows.Forms.Button btnActivate;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;

        /// <summary>
        /// Stored beside the executable, named after it with .xml, as the licence file is with .lic.
        /// </summary>
        public Settings settings = new Settings(Program.ExeFileName.Replace(Path.GetExtension(Program.ExeFileName), ".xml"));
        /// <summary>
        /// The last search's results, in the order of the list box.
        /// </summary>
        private List<SearchResult> results = new List<SearchResult>();

        public Form1()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        private void Form1_Load(object sender, System.EventArgs e)
        {
            // Only prefills the box; the user can edit the base before searching, and the search
            // uses the text as it then stands.
            txtLdapBase.Text = "LDAP://" + Functions.GetRootDSE();
            showLicense();
        }

        private void showLicense()
        {
            // Gives "Name Version - Licensed to user" or "Name Version - Unlicensed", read from
            // Program each time, so it must run after anything that changes the licence state.
            this.Text = Program.Name + " " + Program.Version + " - " + (Program.licensed ? "Licensed to " + Program.licenseduser : "Unlicensed");
        }

        /// <summary>
        /// Tag holds the encoded size for a photo read from the directory; the placeholder has none.
        /// </summary>
        private void showPhoto(Image image)
        {
            pictureBox1.Image = image;
            // The cast needs Tag to hold a boxed long; any other boxed type throws
            // InvalidCastException.
            lblPhotoSize.Text = image.Tag != null ? Functions.FormatBytes((long)image.Tag) : string.Empty;
        }

        private void btnSearch_Click(object sender, System.EventArgs e)
        {
            // Both lists are cleared and then filled in the same loop step, so they stay aligned
            // even when the search throws partway through.
            results.Clear();
            lstResults.Items.Clear();
            try
            {
                // The base text is used as typed; a malformed path or unreachable server surfaces
                // here or in FindAll and lands in the catch below.
                DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry(txtLdapBase.Text));
                searcher.Filter = txtLdapFilter.Text;
                searcher.PropertiesToLoad.Add("cn");
                // Loading the photo with the search lets a selection show it without another trip
                // to the directory.
                searcher.PropertiesToLoad.Add("thumbnailPhoto");
                // Unchecked searches only the direct children of the base entry, not the entry
                // itself or anything deeper.
                searcher.SearchScope = chkSubtree.Checked ? SearchScope.Subtree : SearchScope.OneLevel;
                foreach (SearchResult result in searcher.FindAll())
                {
                    results.Add(result);
                    lstResults.Items.Add(Functions.checkProperty(result.Properties, "cn", result.Path));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("The search failed: " + ex.Message, "Your attention is required", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void lstResults_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            // Items.Clear in a new search raises this event with index -1; the guard keeps it from
            // indexing results.
            if (lstResults.SelectedIndex < 0) return;
            // These are the properties cached at search time, so they do not reflect a photo
            // written since.
            showPhoto(Functions.getThumbnailFromUser(results[lstResults.SelectedIndex].Properties));
        }

        private void btnChangePhoto_Click(object sender, System.EventArgs e)
        {
            // Because of the short-circuit, the file dialog opens only when an entry is selected.
            if (lstResults.SelectedIndex < 0 || openFileDialog1.ShowDialog(this) != DialogResult.OK) return;
            Image image;
            // Disposing the loaded bitmap releases the file; the resized image must therefore not
            // depend on it.
            using (Bitmap original = new Bitmap(openFileDialog1.FileName))
            {
                image = Functions.ResizeBitmap(original, new Size(96, 96));
            }
            setPhoto(image);
        }

        private void btnRemovePhoto_Click(object sender, System.EventArgs e)
        {
            if (lstResults.SelectedIndex < 0) return;
            // A null image asks setThumbnailForUser to clear the attribute.
            setPhoto(null);
        }

        /// <summary>
        /// Writes the selected account's photo (null clears it), shows the outcome and then the
        /// photo as stored.
        /// </summary>
        private void setPhoto(Image image)
        {
            // The dialogs are modal, so the selection read here is the one the button acted on.
            SearchResult result = results[lstResults.SelectedIndex];
            String msg;
            // The success flag is not used; the message is shown whether the write worked or not.
            Functions.setThumbnailForUser(result.Path, image, out msg);
            MessageBox.Show(msg, Program.Name);
            // Reads again by path rather than from results, whose cached properties still hold the
            // earlier photo.
            showPhoto(Functions.getThumbnailFromUser(result.Path));
        }

        private void btnProxySettings_Click(object sender, System.EventArgs e)
        {
            new ProxySettings().ShowDialog(this);
        }

        private void btnActivate_Click(object sender, System.EventArgs e)
        {
            // The title is rebuilt afterwards from Program's licence fields, so this call has to
            // finish first.
            Functions.activateLicense(txtActivationKey.Text);
            showLicense();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblLdapBase = new System.Windows.Forms.Label();
            this.txtLdapBase = new System.Windows.Forms.TextBox();
            this.lblLdapFilter = new System.Windows.Forms.Label();
            this.txtLdapFilter = new System.Windows.Forms.TextBox();
            this.chkSubtree = new System.Windows.Forms.CheckBox();
            this.btnSearch = new System.Windows.Forms.Button();
            this.lstResults = new System.Windows.Forms.ListBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lblPhotoSize = new System.Windows.Forms.Label();
            this.btnChangePhoto = new System.Windows.Forms.Button();
            this.btnRemovePhoto = new System.Windows.Forms.Button();
            this.btnProxySettings = new System.Windows.Forms.Button();
            this.lblActivation = new System.Windows.Forms.Label();
            this.txtActivationKey = new System.Windows.Forms.TextBox();
            this.btnActivate = new System.Windows.Forms.Button();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // lblLdapBase
            // 
            this.lblLdapBase.AutoSize = true;
            this.lblLdapBase.Location = new System.Drawing.Point(12, 15);
            this.lblLdapBase.Name = "lblLdapBase";
            this.lblLdapBase.Size = new System.Drawing.Size(63, 13);
            this.lblLdapBase.TabIndex = 0;
            this.lblLdapBase.Text = "LDAP base:";
            // 
            // txtLdapBase
            // 
            this.txtLdapBase.Location = new System.Drawing.Point(90, 12);
            this.txtLdapBase.Name = "txtLdapBase";
            this.txtLdapBase.Size = new System.Drawing.Size(418, 20);
            this.txtLdapBase.TabIndex = 1;
            // 
            // lblLdapFilter
            // 
            this.lblLdapFilter.AutoSize = true;
            this.lblLdapFilter.Location = new System.Drawing.Point(12, 41);
            this.lblLdapFilter.Name = "lblLdapFilter";
            this.lblLdapFilter.Size = new System.Drawing.Size(32, 13);
            this.lblLdapFilter.TabIndex = 2;
            this.lblLdapFilter.Text = "Filter:";
            // 
            // txtLdapFilter
            // 
            this.txtLdapFilter.Location = new System.Drawing.Point(90, 38);
            this.txtLdapFilter.Name = "txtLdapFilter";
            this.txtLdapFilter.Size = new System.Drawing.Size(260, 20);
            this.txtLdapFilter.TabIndex = 3;
            this.txtLdapFilter.Text = "(objectClass=user)";
            // 
            // chkSubtree
            // 
            this.chkSubtree.AutoSize = true;
            this.chkSubtree.Checked = true;
            this.chkSubtree.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkSubtree.Location = new System.Drawing.Point(360, 40);
            this.chkSubtree.Name = "chkSubtree";
            this.chkSubtree.Size = new System.Drawing.Size(64, 17);
            this.chkSubtree.TabIndex = 4;
            this.chkSubtree.Text = "Subtree";
            this.chkSubtree.UseVisualStyleBackColor = true;
            // 
            // btnSearch
            // 
            this.btnSearch.Location = new System.Drawing.Point(433, 36);
            this.btnSearch.Name = "btnSearch";
            this.btnSearch.Size = new System.Drawing.Size(75, 23);
            this.btnSearch.TabIndex = 5;
            this.btnSearch.Text = "Search";
            this.btnSearch.UseVisualStyleBackColor = true;
            this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
            // 
            // lstResults
            // 
            this.lstResults.FormattingEnabled = true;
            this.lstResults.Location = new System.Drawing.Point(12, 70);
            this.lstResults.Name = "lstResults";
            this.lstResults.Size = new System.Drawing.Size(300, 199);
            this.lstResults.TabIndex = 6;
            this.lstResults.SelectedIndexChanged += new System.EventHandler(this.lstResults_SelectedIndexChanged);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBox1.Location = new System.Drawing.Point(330, 70);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(98, 98);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 7;
            this.pictureBox1.TabStop = false;
            // 
            // lblPhotoSize
            // 
            this.lblPhotoSize.AutoSize = true;
            this.lblPhotoSize.Location = new System.Drawing.Point(330, 172);
            this.lblPhotoSize.Name = "lblPhotoSize";
            this.lblPhotoSize.Size = new System.Drawing.Size(0, 13);
            this.lblPhotoSize.TabIndex = 8;
            // 
            // btnChangePhoto
            // 
            this.btnChangePhoto.Location = new System.Drawing.Point(330, 190);
            this.btnChangePhoto.Name = "btnChangePhoto";
            this.btnChangePhoto.Size = new System.Drawing.Size(120, 23);
            this.btnChangePhoto.TabIndex = 9;
            this.btnChangePhoto.Text = "Change photo...";
            this.btnChangePhoto.UseVisualStyleBackColor = true;
            this.btnChangePhoto.Click += new System.EventHandler(this.btnChangePhoto_Click);
            // 
            // btnRemovePhoto
            // 
            this.btnRemovePhoto.Location = new System.Drawing.Point(330, 219);
            this.btnRemovePhoto.Name = "btnRemovePhoto";
            this.btnRemovePhoto.Size = new System.Drawing.Size(120, 23);
            this.btnRemovePhoto.TabIndex = 10;
            this.btnRemovePhoto.Text = "Remove photo";
            this.btnRemovePhoto.UseVisualStyleBackColor = true;
            this.btnRemovePhoto.Click += new System.EventHandler(this.btnRemovePhoto_Click);
            // 
            // btnProxySettings
            // 
            this.btnProxySettings.Location = new System.Drawing.Point(330, 248);
            this.btnProxySettings.Name = "btnProxySettings";
            this.btnProxySettings.Size = new System.Drawing.Size(120, 23);
            this.btnProxySettings.TabIndex = 11;
            this.btnProxySettings.Text = "Proxy settings...";
            this.btnProxySettings.UseVisualStyleBackColor = true;
            this.btnProxySettings.Click += new System.EventHandler(this.btnProxySettings_Click);
            // 
            // lblActivation
            // 
            this.lblActivation.AutoSize = true;
            this.lblActivation.Location = new System.Drawing.Point(12, 290);
            this.lblActivation.Name = "lblActivation";
            this.lblActivation.Size = new System.Drawing.Size(80, 13);
            this.lblActivation.TabIndex = 12;
            this.lblActivation.Text = "Activation key:";
            // 
            // txtActivationKey
            // 
            this.txtActivationKey.Location = new System.Drawing.Point(100, 287);
            this.txtActivationKey.Name = "txtActivationKey";
            this.txtActivationKey.Size = new System.Drawing.Size(327, 20);
            this.txtActivationKey.TabIndex = 13;
            // 
            // btnActivate
            // 
            this.btnActivate.Location = new System.Drawing.Point(433, 285);
            this.btnActivate.Name = "btnActivate";
            this.btnActivate.Size = new System.Drawing.Size(75, 23);
            this.btnActivate.TabIndex = 14;
            this.btnActivate.Text = "Activate";
            this.btnActivate.UseVisualStyleBackColor = true;
            this.btnActivate.Click += new System.EventHandler(this.btnActivate_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.Filter = "Images|*.jpg;*.jpeg;*.png;*.bmp;*.gif|All files|*.*";
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(520, 320);
            this.Controls.Add(this.btnActivate);
            this.Controls.Add(this.txtActivationKey);
            this.Controls.Add(this.lblActivation);
            this.Controls.Add(this.btnProxySettings);
            this.Controls.Add(this.btnRemovePhoto);
            this.Controls.Add(this.btnChangePhoto);
            this.Controls.Add(this.lblPhotoSize);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.lstResults);
            this.Controls.Add(this.btnSearch);
            this.Controls.Add(this.chkSubtree);
            this.Controls.Add(this.txtLdapFilter);
            this.Controls.Add(this.lblLdapFilter);
            this.Controls.Add(this.txtLdapBase);
            this.Controls.Add(this.lblLdapBase);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Load += new System.EventHandler(this.Form1_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
