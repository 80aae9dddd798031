/*
 * Starts the application and chooses between a command-line run and the window. It first checks
 * that the executable carries a signature whose certificate public key, Base64-encoded, equals
 * sigpk, and quits with a message box if not. It then runs the license check, reads the rangeUpper
 * attribute of the Picture schema object into thumbnailPhotoRangeUpper, and parses the command
 * line with Mono.Options. An operation of import or export runs without a window through
 * Functions, with a hidden RichTextBox collecting text that can be saved as a log. Any other
 * operation value, including none, opens Form1 and keeps it in the static form1 field so other
 * forms can reach it.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Mono.Options;
using System.DirectoryServices;
using System.Drawing.Imaging;
using System;

namespace ADThumbnails
{
    static class Program
    {
        /// <summary>
        /// Both version properties read ProductVersion from the executable's file version resource
        /// each time they are read; Version only adds a prefix for display.
        /// </summary>
        public static string RawVersion { get { return FileVersionInfo.GetVersionInfo(ExeFileName).ProductVersion; } }
        public static string Version { get { return "Version " + FileVersionInfo.GetVersionInfo(ExeFileName).ProductVersion; } }
        public static string Name { get { return Application.ProductName; } }
        /// <summary>
        /// Removes every character that is not an ASCII letter, so a product name of "My Tool 2"
        /// gives "MyTool".
        /// </summary>
        public static string UpdateName { get { return Regex.Replace(Application.ProductName, "[^A-Za-z]", string.Empty); } }
        public static string Copyright { get { return FileVersionInfo.GetVersionInfo(ExeFileName).LegalCopyright; } }
        public static string Website { get { return "http://www.thumbnail-tools.example"; } }
        public static string ExeFileName { get { return Assembly.GetExecutingAssembly().Location; } }
        /// <summary>
        /// The trim and append together leave exactly one trailing backslash, so callers can append
        /// a file name directly.
        /// </summary>
        public static string ExePathName { get { return Path.GetDirectoryName(ExeFileName).TrimEnd('\\') + "\\"; } }
        /// <summary>
        /// String.Replace swaps the extension text for ".lic"; for an executable at
        /// C:\Apps\Tool.exe this gives C:\Apps\Tool.lic.
        /// </summary>
        public static string LicenseFileName { get { return ExeFileName.Replace(Path.GetExtension(ExeFileName), ".lic"); } }

        /// <summary>
        /// Filled in Main from the schema, with "102400" passed to checkProperty as the fallback
        /// text; int.Parse throws if the value read is not an integer.
        /// </summary>
        public static long thumbnailPhotoRangeUpper;

        public static string pk = "PERTQUtleVZhbHVlPjxQPjBrWGl2Yjg4czFhNTc4b3FCWnpmcTBmd0NXTndvY1NGV1BRUlQ2TTVwaGkweGgxdlpJVjROVHlPKzlpdHRvSHhmOElsY3gzVnVOa2FkQjk1SjhBZXcvTlRkbHJ5cjBmaGtWaFlYWHpSUFBJaGR2b2NmMWNxdk4wcU55R2MrQUQ0WlZJS1p1R0tmY2wvbEFkSFBOTExrbndPMTZlYjBuc1FMUlcyb3VzcG9KMD08L1A+PFE+dlliVHdpMlRUUGYrR1IzTDJMWEYzZHNIM0ZzPTwvUT48Rz5Kd3JnQ092c0tNa2hjTDRDSkVWOGw5T3I2SWxPVkJ3cXNBMzQ2OXFESTJOQlpaNThuZ2IvazFsTklGNndyT2lXZVNyMjdJQUkwNUtnM0RxdWFJb2h6MDZ6SHhkWXNBWE9KcVNBTUs4VWwwcE91QnQ2U0VYUkFldU4wVmNCRHlnSmhDYUJsNklHRHVpZVNYS2NZYVA5dnVaREFUZ3dyQW51a0tvcTB0MlB5L2c9PC9HPjxZPkQ2a3lhNTEwZTkvcHRvekxicnR0aWxlYjNQbHhpaElCTW1UWWVwYzQ3MWtrQS9YdVdtS3lqVVdScTNtS0FjZlBHWDFtZGxNMmpuSVp6UjhyYnU4ME9kR3cwSFVmQkRHcnhscFFRQWlGbUV1aWpEZ2I5QXY2Tm4xcC9OMlZzTElSYjVTTklseXZhYndZWHdDbkIrc1hqN3hJdE84b2lHTW51cy9pZUZ4U2ZoOD08L1k+PEo+QUFBQUFSd0YwdmY4dFJwcnRrREpNTTd2eEtzZDIvRmVEZ2lHVVRRQmN6YlFoS1dkT0o1UXZsOUJsb3VKd2ZlaTJLOTVuU0ZyckFNZGxmWlhydmM5bkpsZy9YRzdnanpmN05yV3Z4RTNWZlJPUGpjalF6Y3pUOWhVQXYxRVRsZUMydkFWLytXc0VGWThUbElINzE5MGxBPT08L0o+PFNlZWQ+bzEwWlZBWXpNK1Uxc2tVMW5OUWpJaXNKUVNBPTwvU2VlZD48UGdlbkNvdW50ZXI+QVlRPTwvUGdlbkNvdW50ZXI+PC9EU0FLZXlWYWx1ZT4=";
        /// <summary>
        /// Base64 text that Main compares, character for character, with the encoded public key of
        /// the executable's signing certificate.
        /// </summary>
        public static string sigpk = "MIGJAoGBALWK+pZaXLP3kM/y0lXCBMI/rVR1OWBeJwttODvRRw4LdVyNYaOg4Y4msgkF6YzdkAp/A7OuwZeJFMlDV0buwKY0r8T70u8lOiFPn1q82OoDxR1EoP6rtRovqFf4vNJ1FHnvSkGrWHHvXgb8huMGH5PvcflGKKzFu2jP88xnzLtjAgMBAAE=";
        public static string licensestring = string.Empty;
        public static string licenseduser = string.Empty;
        public static bool licensed = false;

        /// <summary>
        /// Assigned only on the window path of Main; ProxySettings reads settings, icon and
        /// background image through it, so that dialog can only work after Main has created Form1.
        /// </summary>
        public static Form1 form1;

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            X509Certificate x509;
            try
            {
                // CreateFromSignedFile throws when the file has no signature, so an unsigned
                // executable lands in the catch below and the exception text is shown with the
                // message.
                x509 = X509Certificate.CreateFromSignedFile(ExeFileName);
                if (x509 != null)
                {
                    byte[] perr = x509.GetPublicKey();
                    // Encoding the raw key bytes as Base64 lets them be compared as text; any
                    // difference ends Main before the license check or any directory access.
                    if (Convert.ToBase64String(perr) != Program.sigpk)
                    {
                        MessageBox.Show(string.Format("This file is corrupt. Please visit {0} to get a working copy.", Website), "Your attention is required", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        return;
                    }
                } else {
                    MessageBox.Show(string.Format("This file is corrupt. Please visit {0} to get a working copy.", Website), "Your attention is required", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    return;
                }
            } catch (Exception ex ) {
                MessageBox.Show(string.Format("This file is corrupt. Please visit {0} to get a working copy. {1}", Website, ex.Message), "Your attention is required", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // Runs before option parsing, so it happens for help, command-line and window runs
            // alike.
            Functions.checkLicense(false, false);

            // The text from GetRootDSE completes the distinguished name under the configuration
            // container; reading Properties on the next line binds to the directory, so this
            // lookup happens before any option is read, even for help.
            DirectoryEntry de = new DirectoryEntry("LDAP://CN=Picture,CN=Schema,CN=Configuration," + Functions.GetRootDSE());
            thumbnailPhotoRangeUpper = int.Parse(Functions.checkProperty(de.Properties, "rangeUpper", "102400"));

            // The first element is the executable path; Parse returns arguments it does not
            // recognise instead of failing, and that list is discarded.
            string[] args = Environment.GetCommandLineArgs();

            bool gethelp = false;

            string operation = string.Empty;
            string ldapbase = string.Empty;
            string ldapfilter = string.Empty;
            bool ldapsubtree = false;
            string imagesource = string.Empty;
            string imagedest = string.Empty;
            string quality = string.Empty;
            string strformat = string.Empty;

            string username = string.Empty;
            string password = string.Empty;

            string logfile = string.Empty;
            bool logfileappend = true;

            // Options ending in "=" need a value; operation is lowercased so "Import" and "IMPORT"
            // both match, and the two bool options are converted by Mono.Options, which raises
            // OptionException for text that is not a bool.
            var p = new OptionSet() {
                {"?|help|h", "show this message and exit.", v => gethelp = v != null },

                { "operation=", "run {import} or export operation.",
                    v => operation = v.ToLower() },
                { "ldapbase=", "specify {distinguishedName} as ldap search base.",
                    v => ldapbase = v },
                { "ldapfilter=", "specify a ldap {searchfilter} for the search.",
                    v => ldapfilter = v },
                { "ldapsubtree=", "specify if you want to use subtree search (true) or not ({false}).",
                    (bool v) => ldapsubtree = v },        
                { "imagesource=", "{URL} or filepath with parameters to the image files to import.",
                    v => imagesource = v },
                { "imagedest=", "destination {filename} without extension including parameters.",
                    v => imagedest = v },
                { "imageformat=", "image format for export: {auto}, jpg, png or bmp",
                    v => strformat = v },
                { "imagequality=", "image quality for export: auto, 0-100 for jpg, 8-bit/24-bit/32-bit for bmp and png",
                    v => quality = v },
                      
                { "username=", "specify {domain\\username} to be used for ldap operations.",
                    v => username = v },
                { "password=", "specify {your password} to be used with username.",
                    v => password = v },
              
                { "logfile=", "specify {filename} to write a log after operation completed.",
                    v => logfile = v },
                { "logfileappend=", "use {true} for append to logfile or false for overwrite.",
                    (bool v) => logfileappend = v }
            };

            try
            {
                // A missing value or an unconvertible bool is reported in a message box and ends
                // the run.
                p.Parse(args);
            }
            catch (OptionException ex)
            {
                MessageBox.Show(ex.Message, "Your attention is required", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }

            // Help takes priority over any operation given on the same command line.
            if (gethelp) {
                StringWriter output = new StringWriter();
                p.WriteOptionDescriptions(output);
                MessageBox.Show("ADThumbnails.exe" + Environment.NewLine + output.ToString());
                return;
            }

            if (operation == "import") {
                // The RichTextBox is never shown; it only serves as the text target handed to
                // importthumbnails so its contents can be written to the log file.
                RichTextBox rtb = new RichTextBox();
                Functions.importthumbnails(ldapbase, ldapfilter, ldapsubtree, imagesource, username, password, rtb);
                // An empty logfile means no log is written; the writer appends or overwrites
                // according to logfileappend, which defaults to true.
                if (logfile.Length > 0)
                {
                    using (StreamWriter sw = new StreamWriter(logfile, logfileappend))
                    {
                        sw.WriteLine(rtb.Text);
                    }
                }
            }
            else if (operation == "export") {
                // When imageformat is auto, empty or unrecognised, none of the branches below
                // match, so these are passed to exportthumbnails still null and with an empty
                // extension.
                ImageFormat imgformat = null;
                ImageCodecInfo ici = null;
                EncoderParameter ep = null;
                EncoderParameters eps = null;
                string fileextension = string.Empty;
                
                // "auto", "jpg", "png", "bmp" for strformat

                if (strformat.ToLower() == "jpg" || strformat.ToLower() == "jpeg")
                {
                    imgformat = ImageFormat.Jpeg;
                    ici = Functions.GetEncoder(imgformat);
                    // A quality that is not an integer, such as "auto" or none, leaves ep null and
                    // the encoder's default quality applies. The Quality encoder parameter takes a long.
                    int jpgquality;
                    if (int.TryParse(quality, out jpgquality))
                        ep = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, jpgquality);
                    fileextension = ".jpg";
                } else if (strformat.ToLower() == "png") {
                    imgformat = ImageFormat.Png;
                    ici = Functions.GetEncoder(imgformat);
                    // Whatever bitsToParam returns is used as is; a null result leaves eps null
                    // below, just like an unparsed jpg quality.
                    ep = Functions.bitsToParam(quality);
                    fileextension = ".png";
                } else if (strformat.ToLower() == "bmp") {
                    imgformat = ImageFormat.Bmp;
                    ici = Functions.GetEncoder(imgformat);
                    ep = Functions.bitsToParam(quality);
                    fileextension = ".bmp";
                }
                // A one-slot EncoderParameters is built only when a parameter exists, so eps stays
                // null when no quality applies.
                if (ep != null)
                {
                    eps = new EncoderParameters(1);
                    eps.Param[0] = ep;
                }


                // As for import, this hidden box only gathers the text exportthumbnails produces
                // for the optional log file.
                RichTextBox rtb = new RichTextBox();
                Functions.exportthumbnails(ldapbase, ldapfilter, ldapsubtree, imagedest, imgformat, ici, eps, fileextension, username, password, rtb);
                if (logfile.Length > 0)
                {
                    using (StreamWriter sw = new StreamWriter(logfile, logfileappend))
                    {
                        sw.WriteLine(rtb.Text);
                    }
                }
            }
            else {
                // Both calls must come before any window is created, which is why they run only
                // here, just before Form1 is constructed.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // form1 is assigned before Run so dialogs opened from the main form can reach it
                // through Program.
                form1 = new Form1();
                Application.Run(form1);
            }
        }
    }
}
