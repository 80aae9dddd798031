using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ADThumbnails.Tests
{
    /// <summary>
    /// Runs the built program and answers the dialogs that a job opens. Every test needs the
    /// directory stand-in (stubs/directory/start) and a display (Xvfb).
    /// </summary>
    static class Support
    {
        public const string Users = "LDAP://CN=Users,DC=example,DC=test";

        public static string Account(string cn)
        {
            return "LDAP://CN=" + cn + ",CN=Users,DC=example,DC=test";
        }

        /// <summary>
        /// As Program.Main sets it from the schema entry, before the window or an operation runs.
        /// </summary>
        public static void StartAsProgram()
        {
            Program.thumbnailPhotoRangeUpper = 102400;
        }

        /// <summary>
        /// Runs the signed executable under Mono as a user would, and returns its log.
        /// </summary>
        public static string Run(params string[] args)
        {
            string log = Path.GetTempFileName();
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Program.ExeFileName }.Concat(args).Concat(new[] { "--logfile=" + log, "--logfileappend=false" }).Select(a => "\"" + a + "\"")));
            start.UseShellExecute = false;
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(120000), "the program did not finish");
            }
            return File.ReadAllText(log);
        }

        public static string SaveImage(Color color, int width, int height, string fileName)
        {
            using (var image = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(image)) g.Clear(color);
                image.Save(fileName);
            }
            return fileName;
        }

        /// <summary>
        /// Runs a job on this thread, handing each dialog that it opens to answer as it appears,
        /// and returns the dialogs' titles.
        /// </summary>
        public static List<string> Answering(Action job, Action<Form> answer)
        {
            var titles = new List<string>();
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    titles.Add(dialog.Text);
                    answer(dialog);
                }
            };
            timer.Start();
            try { job(); }
            finally { timer.Stop(); }
            return titles;
        }

        /// <summary>
        /// Types a file name into an open-file dialog and presses its Open button.
        /// </summary>
        public static void Open(Form dialog, string fileName)
        {
            Control[] controls = dialog.Controls.Cast<Control>().ToArray();
            controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
            controls.OfType<Button>().First(b => b.Text == "Open").PerformClick();
        }
    }
}
