/*
 * Dialog for choosing between automatic proxy detection and a manually entered server and port. On
 * load it copies the main form's background image and icon and fills its controls from the
 * "Settings/Proxy" section of Program.form1.settings. OK writes the three values back and saves
 * them, while Cancel closes without writing anything. It therefore depends on Program.form1, which
 * exists only when the application was started with its window.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace ADThumbnails
{
    /// <summary>
    /// Summary description for ProxySettings.
    /// </summary>
    public class ProxySettings : System.Windows.Forms.Form
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.RadioButton rbProxyDetectAutomatically;
        private System.Windows.Forms.RadioButton rbProxySpecifiySettings;
        private System.Windows.Forms.TextBox textBox1;
        private System.Windows.Forms.Label lblProxyServerPort;
        private System.Windows.Forms.TextBox textBox2;
        private System.Windows.Forms.Label label2;
        
        public ProxySettings()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Attached only to OK; that button's DialogResult closes the dialog after this handler
        /// runs. Server and port are stored even when automatic detection is chosen, so they
        /// reappear the next time.
        /// </summary>
        private void button1_Click(object sender, System.EventArgs e)
        {
            Program.form1.settings.WriteBool("Settings/Proxy", "Auto", rbProxyDetectAutomatically.Checked);
            Program.form1.settings.WriteString("Settings/Proxy", "Server", textBox1.Text);
            Program.form1.settings.WriteString("Settings/Proxy", "Port", textBox2.Text);
            Program.form1.settings.Save(false, "");
        }

        private void ProxySettings_Load(object sender, System.EventArgs e)
        {
            this.BackgroundImage = Program.form1.BackgroundImage;
            this.Icon = Program.form1.Icon;
            
            // The fallback of true means a missing setting selects automatic detection; the text
            // boxes fall back to their current designer text, which is empty.
            rbProxyDetectAutomatically.Checked = Program.form1.settings.ReadBool("Settings/Proxy", "Auto", true);
            // Set explicitly so the two buttons always show opposite states, whatever was loaded.
            rbProxySpecifiySettings.Checked = !rbProxyDetectAutomatically.Checked;
            textBox1.Text = Program.form1.settings.ReadString("Settings/Proxy", "Server", textBox1.Text);
            textBox2.Text = Program.form1.settings.ReadString("Settings/Proxy", "Port", textBox2.Text);

            
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // components stays null unless the designer adds components that need it, so the
                // check avoids a null dereference.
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
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.rbProxyDetectAutomatically = new System.Windows.Forms.RadioButton();
            this.rbProxySpecifiySettings = new System.Windows.Forms.RadioButton();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.lblProxyServerPort = new System.Windows.Forms.Label();
            this.textBox2 = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.button1.Location = new System.Drawing.Point(226, 115);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 1;
            this.button1.Text = "OK";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.button2.Location = new System.Drawing.Point(145, 115);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 2;
            this.button2.Text = "Cancel";
            this.button2.UseVisualStyleBackColor = true;
            // 
            // rbProxyDetectAutomatically
            // 
            this.rbProxyDetectAutomatically.AutoSize = true;
            this.rbProxyDetectAutomatically.BackColor = System.Drawing.Color.Transparent;
            this.rbProxyDetectAutomatically.Checked = true;
            this.rbProxyDetectAutomatically.Location = new System.Drawing.Point(13, 13);
            this.rbProxyDetectAutomatically.Name = "rbProxyDetectAutomatically";
            this.rbProxyDetectAutomatically.Size = new System.Drawing.Size(121, 17);
            this.rbProxyDetectAutomatically.TabIndex = 3;
            this.rbProxyDetectAutomatically.TabStop = true;
            this.rbProxyDetectAutomatically.Text = "Detect automatically";
            this.rbProxyDetectAutomatically.UseVisualStyleBackColor = false;
            // 
            // rbProxySpecifiySettings
            // 
            this.rbProxySpecifiySettings.AutoSize = true;
            this.rbProxySpecifiySettings.BackColor = System.Drawing.Color.Transparent;
            this.rbProxySpecifiySettings.Location = new System.Drawing.Point(13, 36);
            this.rbProxySpecifiySettings.Name = "rbProxySpecifiySettings";
            this.rbProxySpecifiySettings.Size = new System.Drawing.Size(102, 17);
            this.rbProxySpecifiySettings.TabIndex = 4;
            this.rbProxySpecifiySettings.TabStop = true;
            this.rbProxySpecifiySettings.Text = "Sepcify settings:";
            this.rbProxySpecifiySettings.UseVisualStyleBackColor = false;
            // 
            // textBox1
            // 
            this.textBox1.Location = new System.Drawing.Point(35, 76);
            this.textBox1.MaxLength = 255;
            this.textBox1.Name = "textBox1";
            this.textBox1.Size = new System.Drawing.Size(195, 20);
            this.textBox1.TabIndex = 5;
            // 
            // lblProxyServerPort
            // 
            this.lblProxyServerPort.AutoSize = true;
            this.lblProxyServerPort.BackColor = System.Drawing.Color.Transparent;
            this.lblProxyServerPort.Location = new System.Drawing.Point(32, 60);
            this.lblProxyServerPort.Name = "lblProxyServerPort";
            this.lblProxyServerPort.Size = new System.Drawing.Size(66, 13);
            this.lblProxyServerPort.TabIndex = 6;
            this.lblProxyServerPort.Text = "Server : Port";
            // 
            // textBox2
            // 
            this.textBox2.Location = new System.Drawing.Point(247, 76);
            this.textBox2.MaxLength = 5;
            this.textBox2.Name = "textBox2";
            this.textBox2.Size = new System.Drawing.Size(54, 20);
            this.textBox2.TabIndex = 7;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = System.Drawing.Color.Transparent;
            this.label2.Location = new System.Drawing.Point(234, 78);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(10, 13);
            this.label2.TabIndex = 8;
            this.label2.Text = ":";
            // 
            // ProxySettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(320, 152);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.textBox2);
            this.Controls.Add(this.lblProxyServerPort);
            this.Controls.Add(this.textBox1);
            this.Controls.Add(this.rbProxySpecifiySettings);
            this.Controls.Add(this.rbProxyDetectAutomatically);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProxySettings";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Proxy Settings";
            this.Load += new System.EventHandler(this.ProxySettings_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
