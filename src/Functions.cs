/*
 * Static helpers that copy user thumbnail photos between directory objects and image files or
 * URLs, plus the license check that decides whether images get a watermark. exportthumbnails and
 * importthumbnails run a paged LDAP search, expand {attribute} placeholders in a path template
 * through replaceItemsInURI, and either save each thumbnailPhoto to disk or load an image and pass
 * it to setThumbnailForUser. The set, read, export and import routines each call checkLicense and,
 * when it fails, draw Program.Name and Program.Website onto the image. checkLicense and
 * activateLicense share state on Program: licensestring caches a validated license, with
 * licenseduser and licensed set beside it, and a failed check clears all three.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.DirectoryServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace ADThumbnails
{
    /// <summary>
    /// Holds only static members and no fields of its own; all shared state lives on Program.
    /// </summary>
    class Functions
    {
        #region "Misc Functions"
        /// <summary>
        /// Binds to RootDSE with empty credentials, so the directory is read as the current Windows
        /// user.
        /// </summary>
        public static String GetRootDSE()
        {
            return GetRootDSE(String.Empty, String.Empty);
        }
        public static String GetRootDSE(string username, string password)
        {
            // The defaultNamingContext of RootDSE is the distinguished name of the domain's root,
            // which callers can use as a search base.
            DirectoryEntry entry = new DirectoryEntry(@"LDAP://RootDSE", username, password);
            return entry.Properties["defaultNamingContext"].Value.ToString();
        }
        public static String replaceItemsInURI(String uri, SearchResult searchResult)
        {
            foreach (System.Collections.DictionaryEntry entry in searchResult.Properties)
            {
                // The key is used as a regex pattern, so the match is case-insensitive. The
                // fallback "[key not found]" is only used when the property exists but its first
                // value is null or missing.
                uri = System.Text.RegularExpressions.Regex.Replace(uri, "{" + entry.Key + "}", checkProperty(searchResult.Properties,entry.Key.ToString(),"[" + entry.Key + " not found]"), System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            return uri;
        }
        /// <summary>
        /// Strips every character that Path.GetInvalidPathChars lists, one character at a time;
        /// colons and backslashes are not on that list, so drive letters and folder separators
        /// survive.
        /// </summary>
        public static String cleanPath(String path)
        {
            foreach (char c in System.IO.Path.GetInvalidPathChars())
            {
                path = path.Replace(c.ToString(), "");
            }
            return path;
        }
        /// <summary>
        /// Lengths are compared first, so arrays of different sizes return false without a loop.
        /// Two empty arrays are equal. Either argument being null throws.
        /// </summary>
        public static bool ByteArrayEquals(byte[] a, byte[] b)
        {
            if (a.Length != b.Length) return false;

            for (int index = 0; index < a.Length; index++)
            {
                if (a[index] != b[index]) return false;
            }

            return true;
        }
        /// <summary>
        /// Picks the largest unit the value strictly exceeds. 1536 gives "1.50 KB". Exactly 1024 is
        /// not greater than the KB unit, so it gives "1024.00 Bytes". Zero and one give "0 Bytes" and
        /// "1 Bytes".
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            string[] Suffix = { "GB", "MB", "KB", "Bytes" };
            // The first unit tried is 1024^3 = 1073741824; each pass divides it by 1024, giving
            // MB, KB and then 1 for the Bytes suffix.
            long unit = (long)Math.Pow(1024, Suffix.Length - 1);
            foreach (string suffix in Suffix)
            {
                // The comparison is strict, so a value equal to a unit falls through to the next
                // smaller one.
                if (bytes > unit)
                    return string.Format("{0:F2} {1}", decimal.Divide(bytes, unit), suffix);
                unit /= 1024;
            }
            return string.Format("{0} Bytes", bytes);
        }
        /// <summary>
        /// Produces a new bitmap scaled to exactly the given size, without keeping the aspect
        /// ratio; the original is not changed.
        /// </summary>
        public static Bitmap ResizeBitmap(Bitmap original, Size imageSize)
        {
            return new Bitmap(original, imageSize.Width, imageSize.Height);
        }
        /// <summary>
        /// Copies the whole stream in 16 KB chunks into a memory buffer and returns its contents.
        /// </summary>
        public static byte[] ReadStreamToByteArray(Stream input)
        {
            byte[] buffer = new byte[16 * 1024];
            // Rewinding means the whole stream is read no matter where the caller left it. A
            // stream that cannot seek throws here.
            input.Position = 0;
            using (MemoryStream ms = new MemoryStream())
            {
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    ms.Write(buffer, 0, read);
                }
                return ms.ToArray();
            }
        }
        /// <summary>
        /// Returns the first value's string form, or defaultValue when the property is absent, has
        /// no values or its first value is null.
        /// </summary>
        public static String checkProperty(ResultPropertyCollection rpc, String prop, String defaultValue)
        {
            if (rpc[prop] != null && rpc[prop].Count > 0 && rpc[prop][0] != null) return rpc[prop][0].ToString();
            return defaultValue;
        }
        /// <summary>
        /// Same rule as the ResultPropertyCollection overload, applied to the live properties of a
        /// DirectoryEntry.
        /// </summary>
        public static String checkProperty(PropertyCollection rpc, String prop, String defaultValue)
        {
            if (rpc[prop] != null && rpc[prop].Count > 0 && rpc[prop][0] != null) return rpc[prop][0].ToString();
            return defaultValue;
        }
        /// <summary>
        /// ImageConverter encodes the image into a byte array; this array is what gets stored in
        /// thumbnailPhoto and compared against the stored value.
        /// </summary>
        public static byte[] ImageToByte(Image img)
        {
            ImageConverter converter = new ImageConverter();
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }
        #endregion
        #region "User Specific Functions"
        /// <summary>
        /// Uses the caller's own Windows credentials, because the empty username makes the full
        /// overload bind without explicit credentials.
        /// </summary>
        public static bool setThumbnailForUser(String distinguishedName, Image i, out String returnstr)
        {
            return setThumbnailForUser(distinguishedName, i, out returnstr, String.Empty, String.Empty);
        }
        /// <summary>
        /// Returns true only when the attribute was cleared or actually changed. A size-limit
        /// failure, an unchanged value or any exception returns false, and returnstr holds a
        /// message in every case.
        /// </summary>
        public static bool setThumbnailForUser(String distinguishedName, Image i, out String returnstr, string username, string password)
        {
            try
            {
                DirectoryEntry ent;
                // Explicit credentials are used only when both the user name and the password are
                // non-empty; otherwise the entry binds as the current user.
                if (username.Length > 0 && password.Length>0)
                {
                    ent = new DirectoryEntry(distinguishedName, username, password);
                }
                else
                {
                    ent = new DirectoryEntry(distinguishedName);
                }
                // Without a valid license the watermark is drawn directly onto the caller's image
                // object, before encoding, so the stored bytes and the caller's image both carry
                // it.
                if (!checkLicense() && i != null)
                {
                    Graphics g = Graphics.FromImage(i);
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.GammaCorrected;
                    // The font size is a twentieth of the width using integer division; a
                    // 96-pixel-wide image gets size 4.
                    Font font1 = new Font("Tahoma", i.Width / 20);
                    SizeF stringSize1 = g.MeasureString(Program.Website, font1);
                    SizeF stringSize2 = g.MeasureString(Program.Name, font1);
                    SolidBrush transparent_black = new SolidBrush(Color.FromArgb(200, 0, 0, 0));
                    SolidBrush transparent_white = new SolidBrush(Color.FromArgb(200, 255, 255, 255));
                    SolidBrush transparent_black_shadow = new SolidBrush(Color.FromArgb(50, 0, 0, 0));
                    SolidBrush transparent_white_shadow = new SolidBrush(Color.FromArgb(50, 255, 255, 255));
                    // Each label is drawn twice, first in near-opaque white and then in black one
                    // pixel up and to the left, giving a light outline. The name sits above the
                    // website in the bottom-right corner.
                    g.DrawString(Program.Website, font1, transparent_white, new Point(i.Width - (int)stringSize1.Width - 5, i.Height - (int)stringSize1.Height - 3));
                    g.DrawString(Program.Website, font1, transparent_black, new Point(i.Width - (int)stringSize1.Width - 6, i.Height - (int)stringSize1.Height - 4));
                    g.DrawString(Program.Name, font1, transparent_white, new Point(i.Width - (int)stringSize2.Width - 5, i.Height - (int)stringSize2.Height - (int)stringSize1.Height - 3));
                    g.DrawString(Program.Name, font1, transparent_black, new Point(i.Width - (int)stringSize2.Width - 6, i.Height - (int)stringSize2.Height - (int)stringSize1.Height - 4));
                    // Faint copies with alpha 50 repeat the same two lines in the top-left corner.
                    g.DrawString(Program.Website, font1, transparent_white_shadow, new Point(3, 3));
                    g.DrawString(Program.Website, font1, transparent_black_shadow, new Point(2, 2));
                    g.DrawString(Program.Name, font1, transparent_white_shadow, new Point(3, 3 + (int)stringSize1.Height));
                    g.DrawString(Program.Name, font1, transparent_black_shadow, new Point(2, 2 + (int)stringSize1.Height));
                    g.Flush();
                }
                // A null image means clear: the attribute is emptied and committed, and the size
                // and equality checks below are skipped.
                if (i == null)
                {
                    //clear it
                    ent.Properties["thumbnailPhoto"].Clear();
                    ent.CommitChanges();
                    returnstr = "thumbnailPhoto successfully cleared";
                    return true;
                }
                //convert to byte[]
                byte[] bytes = ImageToByte(i);
                // The limit is Program.thumbnailPhotoRangeUpper in bytes, measured on the encoded
                // bytes; an image over it is rejected before anything is written.
                if (bytes.Length > Program.thumbnailPhotoRangeUpper)
                {
                    returnstr = "Image size exceeds limit of " + Program.thumbnailPhotoRangeUpper.ToString() + " bytes";
                    return false;
                }
                // The value is written only if the object has no thumbnailPhoto yet or its first
                // value differs byte for byte from the new encoding.
                if (!ent.Properties.Contains("thumbnailPhoto") || !ByteArrayEquals((byte[])ent.Properties["thumbnailPhoto"][0],bytes))
                {
                    ent.Properties["thumbnailPhoto"].Clear();
                    ent.Properties["thumbnailPhoto"].Add(bytes);
                    ent.CommitChanges();
                    returnstr = "thumbnailPhoto successfully changed to new value";
                }
                else
                {
                    // An unchanged value returns false even though nothing failed;
                    // importthumbnails only logs this message.
                    returnstr = "thumbnailPhoto and new value were already the same";
                    return false;
                }
                return true;
            }
            catch (UnauthorizedAccessException e)
            {
                returnstr = "You do not have permission to perform this action: " + e.Message;
                return false;
            }
            catch (Exception e)
            {
                returnstr = "Unknown error: " + e.Message;
                return false;
            }
        }
        /// <summary>
        /// Any exception, such as a missing thumbnailPhoto or bytes that cannot be decoded, is
        /// swallowed and the nophoto resource is returned.
        /// </summary>
        public static Image getThumbnailFromUser(ResultPropertyCollection properties)
        {
            try
            {
                return getThumbnailFromUser(properties["thumbnailPhoto"][0] as byte[]);
            }
            catch (Exception)
            {
            }
            // This is reached only when the call above threw.
            return Properties.Resources.nophoto;
        }
        public static Image getThumbnailFromUser(PropertyCollection properties)
        {
            try
            {
                return getThumbnailFromUser(properties["thumbnailPhoto"][0] as byte[]);
            }
            catch (Exception)
            {
            }
            return Properties.Resources.nophoto;
        }
        /// <summary>
        /// Decodes stored bytes into an Image and watermarks it when unlicensed; null data returns
        /// the nophoto resource.
        /// </summary>
        public static Image getThumbnailFromUser(byte[] data)
        {
            if (data != null)
            {
                // The stream stays undisposed here; GDI+ requires the source stream of an Image
                // made by Image.FromStream to stay open for that image's lifetime.
                MemoryStream ms = new MemoryStream(data);
                Image returnImage = Image.FromStream(ms);
                // Tag carries the size of the stored bytes, such as a value that FormatBytes can
                // display.
                returnImage.Tag = ms.Length;
                if (!checkLicense())
                {
                    Graphics g = Graphics.FromImage(returnImage);
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.GammaCorrected;
                    Font font1 = new Font("Tahoma", returnImage.Width / 20);
                    SizeF stringSize1 = g.MeasureString(Program.Website, font1);
                    SizeF stringSize2 = g.MeasureString(Program.Name, font1);
                    SolidBrush transparent_black = new SolidBrush(Color.FromArgb(200, 0, 0, 0));
                    SolidBrush transparent_white = new SolidBrush(Color.FromArgb(200,255,255,255));
                    SolidBrush transparent_black_shadow = new SolidBrush(Color.FromArgb(50, 0, 0, 0));
                    SolidBrush transparent_white_shadow = new SolidBrush(Color.FromArgb(50, 255, 255, 255));

                    g.DrawString(Program.Website, font1, transparent_white, new Point(returnImage.Width-(int)stringSize1.Width-5, returnImage.Height - (int)stringSize1.Height - 3));
                    g.DrawString(Program.Website, font1, transparent_black, new Point(returnImage.Width-(int)stringSize1.Width-6, returnImage.Height - (int)stringSize1.Height - 4));
                    g.DrawString(Program.Name, font1, transparent_white, new Point(returnImage.Width - (int)stringSize2.Width - 5, returnImage.Height - (int)stringSize2.Height - (int)stringSize1.Height - 3));
                    g.DrawString(Program.Name, font1, transparent_black, new Point(returnImage.Width - (int)stringSize2.Width - 6, returnImage.Height - (int)stringSize2.Height - (int)stringSize1.Height - 4));
                    g.DrawString(Program.Website, font1, transparent_white_shadow, new Point(3, 3));
                    g.DrawString(Program.Website, font1, transparent_black_shadow, new Point(2, 2));
                    g.DrawString(Program.Name, font1, transparent_white_shadow, new Point(3, 3 + (int)stringSize1.Height));
                    g.DrawString(Program.Name, font1, transparent_black_shadow, new Point(2, 2 + (int)stringSize1.Height));
                    g.Flush();
                }
                return returnImage;
            }
            return Properties.Resources.nophoto;
        }
        /// <summary>
        /// Binds without explicit credentials and reads the thumbnail from the entry's live
        /// properties.
        /// </summary>
        public static Image getThumbnailFromUser(String distinguishedName)
        {
            DirectoryEntry ent = new DirectoryEntry(distinguishedName);
            return getThumbnailFromUser(ent.Properties);
        }
        #endregion
        #region "Image Encoder Functions"
        /// <summary>
        /// Maps the texts "32-bit", "24-bit" and "8-bit" to a ColorDepth encoder parameter; any
        /// other text, including null, returns null.
        /// </summary>
        public static EncoderParameter bitsToParam(string s)
        {
            if (s == "32-bit") return new EncoderParameter(System.Drawing.Imaging.Encoder.ColorDepth, (long)32);
            if (s == "24-bit") return new EncoderParameter(System.Drawing.Imaging.Encoder.ColorDepth, (long)24);
            if (s == "8-bit") return new EncoderParameter(System.Drawing.Imaging.Encoder.ColorDepth, (long)8);
            return null;
        }
        /// <summary>
        /// Scans the decoders GDI+ has installed and returns the first whose FormatID matches the
        /// format's Guid, or null when none does.
        /// </summary>
        public static ImageCodecInfo GetEncoder(ImageFormat format)
        {
            ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
            foreach (ImageCodecInfo codec in codecs)
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }
        #endregion
        /// <summary>
        /// Saves the thumbnailPhoto of every search match to a file whose path comes from the
        /// imagedest template. A failure on one object is logged to output and the loop moves on to
        /// the next.
        /// </summary>
        public static void exportthumbnails(String baseDn, String searchfilter, bool subtree, String imagedest, ImageFormat format, ImageCodecInfo encoder, EncoderParameters encoderParams, String fileext, string username, string password, RichTextBox output)
        {
            DirectoryEntry searchRoot;
            if (username.Length > 0 && password .Length >0)
            {
                searchRoot = new DirectoryEntry(baseDn, username, password);
            }
            else
            {
                searchRoot = new DirectoryEntry(baseDn);
            }
            DirectorySearcher searcher = new DirectorySearcher(searchRoot);
            searcher.Filter = searchfilter;
            // A non-zero PageSize makes DirectorySearcher use a paged search, so results beyond
            // the server's per-query limit are still returned.
            searcher.PageSize = 1000;
            // These attributes are loaded so they can be used as {name} tokens in imagedest and so
            // cn can label log lines; thumbnailPhoto is the image itself.
            searcher.PropertiesToLoad.Add("cn");
            searcher.PropertiesToLoad.Add("company");
            searcher.PropertiesToLoad.Add("department");
            searcher.PropertiesToLoad.Add("description");
            searcher.PropertiesToLoad.Add("displayName");
            searcher.PropertiesToLoad.Add("distinguishedName");
            searcher.PropertiesToLoad.Add("givenName");
            searcher.PropertiesToLoad.Add("homeDirectory");
            searcher.PropertiesToLoad.Add("l");
            searcher.PropertiesToLoad.Add("mail");
            searcher.PropertiesToLoad.Add("name");
            searcher.PropertiesToLoad.Add("sAMAccountName");
            searcher.PropertiesToLoad.Add("sn");
            searcher.PropertiesToLoad.Add("st");
            searcher.PropertiesToLoad.Add("street");
            searcher.PropertiesToLoad.Add("streetAddress");
            searcher.PropertiesToLoad.Add("title");
            searcher.PropertiesToLoad.Add("wWWHomePage");
            searcher.PropertiesToLoad.Add("thumbnailPhoto");
            // Subtree searches every level below baseDn; OneLevel only looks at the direct
            // children.
            searcher.SearchScope = subtree ? System.DirectoryServices.SearchScope.Subtree : System.DirectoryServices.SearchScope.OneLevel;
            SearchResultCollection res = searcher.FindAll();
            foreach (SearchResult sr in res)
            {
                try
                {
                    // Placeholders are expanded first and invalid characters removed afterwards,
                    // so characters in attribute values that are invalid in a path are dropped as
                    // well.
                    String fullpath = cleanPath(replaceItemsInURI(imagedest, sr));
                    String directory = Path.GetDirectoryName(fullpath);
                    if (!Directory.Exists(directory))
                    {
                        try
                        {
                            Directory.CreateDirectory(directory);
                        }
                        catch (Exception e)
                        {
                            // A directory that cannot be created is logged, and processing
                            // continues; the later Save then fails and is logged by the outer
                            // catch.
                            output.Text +=String.Format("{0:MM/dd/yyyy HH:mm:ss} {1}: {2}", DateTime.Now, checkProperty(sr.Properties, "cn", sr.Path),e.Message) + System.Environment.NewLine;
                        }
                    }
                    // An object without thumbnailPhoto throws here, and only a log line is written
                    // for it.
                    byte[] data = sr.Properties["thumbnailPhoto"][0] as byte[];
                    MemoryStream ms = new MemoryStream(data);
                    Image thumbnail = Image.FromStream(ms);
                    if (!checkLicense())
                    {
                        Graphics g = Graphics.FromImage(thumbnail);
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.GammaCorrected;
                        Font font1 = new Font("Tahoma", thumbnail.Width / 20);
                        SizeF stringSize1 = g.MeasureString(Program.Website, font1);
                        SizeF stringSize2 = g.MeasureString(Program.Name, font1);
                        SolidBrush transparent_black = new SolidBrush(Color.FromArgb(200, 0, 0, 0));
                        SolidBrush transparent_white = new SolidBrush(Color.FromArgb(200, 255, 255, 255));
                        SolidBrush transparent_black_shadow = new SolidBrush(Color.FromArgb(50, 0, 0, 0));
                        SolidBrush transparent_white_shadow = new SolidBrush(Color.FromArgb(50, 255, 255, 255));
                        g.DrawString(Program.Website, font1, transparent_white, new Point(thumbnail.Width - (int)stringSize1.Width - 5, thumbnail.Height - (int)stringSize1.Height - 3));
                        g.DrawString(Program.Website, font1, transparent_black, new Point(thumbnail.Width - (int)stringSize1.Width - 6, thumbnail.Height - (int)stringSize1.Height - 4));
                        g.DrawString(Program.Name, font1, transparent_white, new Point(thumbnail.Width - (int)stringSize2.Width - 5, thumbnail.Height - (int)stringSize2.Height - (int)stringSize1.Height - 3));
                        g.DrawString(Program.Name, font1, transparent_black, new Point(thumbnail.Width - (int)stringSize2.Width - 6, thumbnail.Height - (int)stringSize2.Height - (int)stringSize1.Height - 4));
                        g.DrawString(Program.Website, font1, transparent_white_shadow, new Point(3, 3));
                        g.DrawString(Program.Website, font1, transparent_black_shadow, new Point(2, 2));
                        g.DrawString(Program.Name, font1, transparent_white_shadow, new Point(3, 3 + (int)stringSize1.Height));
                        g.DrawString(Program.Name, font1, transparent_black_shadow, new Point(2, 2 + (int)stringSize1.Height));
                        g.Flush();
                    }
                    // A chosen format and codec override the stored format. fileext is then used
                    // as given; with encoderParams the codec is used with those settings, and
                    // otherwise only the format is passed.
                    if (format != null && encoder!=null)
                    {
                        if (encoderParams != null)
                        {
                            thumbnail.Save(fullpath + fileext, encoder, encoderParams);
                        }
                        else
                        {
                            thumbnail.Save(fullpath + fileext, format);
                        }
                    }
                    else
                    {
                        // With no format chosen, the image is saved in the format it was stored
                        // in, with a matching extension.
                        if (ImageFormat.Jpeg.Equals(thumbnail.RawFormat))
                        {
                            fileext = ".jpg";
                            thumbnail.Save(fullpath + fileext, ImageFormat.Jpeg);
                        }
                        else if (ImageFormat.Png.Equals(thumbnail.RawFormat))
                        {
                            fileext = ".png";
                            thumbnail.Save(fullpath + fileext, ImageFormat.Png);
                        }
                        else if (ImageFormat.Bmp.Equals(thumbnail.RawFormat))
                        {
                            fileext = ".bmp";
                            thumbnail.Save(fullpath + fileext, ImageFormat.Bmp);
                        }
                        else
                        {
                            // Takes the first pattern of the codec's extension list, drops the
                            // leading asterisk and lowercases it; "*.ABC;*.DEF" gives ".abc".
                            fileext = GetEncoder(thumbnail.RawFormat).FilenameExtension.Split(';')[0].Substring(1).ToLower();
                            thumbnail.Save(fullpath + fileext, thumbnail.RawFormat);
                        }
                    }
                    // The log line shows the path with its extension; cn labels the object, or its
                    // ADsPath when cn is missing.
                    output.Text += String.Format("{0:MM/dd/yyyy HH:mm:ss} {1}: Thumbnail successfully saved to {2}", DateTime.Now, checkProperty(sr.Properties, "cn", sr.Path), fullpath + fileext) + System.Environment.NewLine;
                    thumbnail.Dispose();
                    ms.Dispose();
                }
                catch (Exception e)
                {
                    // Any failure for this object, including a missing photo, unreadable data or a
                    // failed save, is reported here with the exception message.
                    output.Text += String.Format("{0:MM/dd/yyyy HH:mm:ss} {1}: {2}", DateTime.Now, checkProperty(sr.Properties, "cn", sr.Path), e.Message) + System.Environment.NewLine;
                }
            }
            res.Dispose();
        }
        /// <summary>
        /// Loads one image per search match from the imagesource template and writes it to that
        /// object's thumbnailPhoto through setThumbnailForUser. thumbnailPhoto is not loaded here,
        /// because only the path tokens and cn are needed.
        /// </summary>
        public static void importthumbnails(String baseDn, String searchfilter, bool subtree, String imagesource, string username, string password, RichTextBox output)
        {
            DirectoryEntry searchRoot;
            if (username.Length > 0 && password.Length > 0)
            {
                searchRoot = new DirectoryEntry(baseDn, username, password);
            }
            else
            {
                searchRoot = new DirectoryEntry(baseDn);
            }
            DirectorySearcher searcher = new DirectorySearcher(searchRoot);
            searcher.Filter = searchfilter;
            searcher.PageSize = 1000;
            searcher.PropertiesToLoad.Add("cn");
            searcher.PropertiesToLoad.Add("company");
            searcher.PropertiesToLoad.Add("department");
            searcher.PropertiesToLoad.Add("description");
            searcher.PropertiesToLoad.Add("displayName");
            searcher.PropertiesToLoad.Add("distinguishedName");
            searcher.PropertiesToLoad.Add("givenName");
            searcher.PropertiesToLoad.Add("homeDirectory");
            searcher.PropertiesToLoad.Add("l");
            searcher.PropertiesToLoad.Add("mail");
            searcher.PropertiesToLoad.Add("name");
            searcher.PropertiesToLoad.Add("sAMAccountName");
            searcher.PropertiesToLoad.Add("sn");
            searcher.PropertiesToLoad.Add("st");
            searcher.PropertiesToLoad.Add("street");
            searcher.PropertiesToLoad.Add("streetAddress");
            searcher.PropertiesToLoad.Add("title");
            searcher.PropertiesToLoad.Add("wWWHomePage");
            searcher.SearchScope = subtree ? System.DirectoryServices.SearchScope.Subtree : System.DirectoryServices.SearchScope.OneLevel;
            SearchResultCollection res = searcher.FindAll();
            foreach (SearchResult sr in res)
            {
                try
                {
                    // Unlike export, the expanded text is not passed through cleanPath, so it can
                    // stay a URL as well as a file path.
                    String fullpath = replaceItemsInURI(imagesource, sr);
                    PictureBox pb = new PictureBox();
                    // PictureBox.Load accepts either a file path or a URL, and throws when the
                    // image cannot be fetched or decoded.
                    pb.Load(fullpath);
                    // A separate Bitmap is made from the loaded picture so it can be drawn on and
                    // disposed on its own.
                    Bitmap i = new Bitmap(pb.Image);
                    if (!checkLicense())
                    {
                        Graphics g = Graphics.FromImage(i);
                        g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.GammaCorrected;
                        Font font1 = new Font("Tahoma", i.Width / 20);
                        SizeF stringSize1 = g.MeasureString(Program.Website, font1);
                        SizeF stringSize2 = g.MeasureString(Program.Name, font1);
                        SolidBrush transparent_black = new SolidBrush(Color.FromArgb(200, 0, 0, 0));
                        SolidBrush transparent_white = new SolidBrush(Color.FromArgb(200, 255, 255, 255));
                        SolidBrush transparent_black_shadow = new SolidBrush(Color.FromArgb(50, 0, 0, 0));
                        SolidBrush transparent_white_shadow = new SolidBrush(Color.FromArgb(50, 255, 255, 255));
                        g.DrawString(Program.Website, font1, transparent_white, new Point(i.Width - (int)stringSize1.Width - 5, i.Height - (int)stringSize1.Height - 3));
                        g.DrawString(Program.Website, font1, transparent_black, new Point(i.Width - (int)stringSize1.Width - 6, i.Height - (int)stringSize1.Height - 4));
                        g.DrawString(Program.Name, font1, transparent_white, new Point(i.Width - (int)stringSize2.Width - 5, i.Height - (int)stringSize2.Height - (int)stringSize1.Height - 3));
                        g.DrawString(Program.Name, font1, transparent_black, new Point(i.Width - (int)stringSize2.Width - 6, i.Height - (int)stringSize2.Height - (int)stringSize1.Height - 4));
                        g.DrawString(Program.Website, font1, transparent_white_shadow, new Point(3, 3));
                        g.DrawString(Program.Website, font1, transparent_black_shadow, new Point(2, 2));
                        g.DrawString(Program.Name, font1, transparent_white_shadow, new Point(3, 3 + (int)stringSize1.Height));
                        g.DrawString(Program.Name, font1, transparent_black_shadow, new Point(2, 2 + (int)stringSize1.Height));
                        g.Flush();
                    }
                    String returnstr;
                    // Writes with the same credentials used for the search. The result string is
                    // logged whether the write succeeded or not.
                    setThumbnailForUser(sr.Path, i, out returnstr, username, password);
                    output.Text += String.Format("{0:MM/dd/yyyy HH:mm:ss} {1}: {2}", DateTime.Now, checkProperty(sr.Properties, "cn", sr.Path), returnstr) + System.Environment.NewLine;
                    pb.Dispose();
                    i.Dispose();
                }
                catch (Exception e)
                {
                    output.Text += String.Format("{0:MM/dd/yyyy HH:mm:ss} {1}: {2}", DateTime.Now, checkProperty(sr.Properties, "cn", sr.Path), e.Message) + System.Environment.NewLine;
                }
            }
            res.Dispose();
        }
        /// <summary>
        /// Performs a GET and returns the whole response body as a string. On any failure it
        /// returns false and responseFromServer holds the exception message.
        /// </summary>
        public static bool simpleWebRequest(string url, out String responseFromServer, string proxyAddress = null, int proxyPort = 0, string proxyUsername = null, string proxyPassword = null)
        {
            try
            {
                System.Net.WebRequest request = System.Net.WebRequest.Create(url);
                request.Method = "GET";
                // An explicit proxy is used when an address is given, and it gets credentials only
                // when both user name and password are non-empty.
                if (!String.IsNullOrEmpty(proxyAddress))
                {
                    System.Net.WebProxy proxy = new System.Net.WebProxy(proxyAddress, proxyPort);
                    if (!String.IsNullOrEmpty(proxyUsername) && !String.IsNullOrEmpty(proxyPassword))
                    {
                        proxy.Credentials = new System.Net.NetworkCredential(proxyUsername, proxyPassword);
                    }
                    request.Proxy = proxy;
                }
                else
                {
                    // Otherwise the system proxy is used with the current user's default
                    // credentials.
                    System.Net.IWebProxy proxy = System.Net.WebRequest.GetSystemWebProxy();
                    proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                    request.Proxy = proxy;
                }
                System.Net.WebResponse response = request.GetResponse();
                System.IO.Stream dataStream = response.GetResponseStream();
                System.IO.StreamReader reader = new System.IO.StreamReader(dataStream);
                responseFromServer = reader.ReadToEnd();
                reader.Close();
                dataStream.Close();
                response.Close();
                return true;
            }
            catch (Exception e)
            {
                // Callers that ignore the return value see this message instead of a server reply.
                responseFromServer = e.Message;
                return false;
            }
        }
        /// <summary>
        /// Validates an activation string, calls its activation URL, and on a "passed:" reply saves
        /// the returned license to Program.LicenseFileName and reloads it. Every outcome is
        /// reported in a message box, not a return value.
        /// </summary>
        public static void activateLicense(string activationstring)
        {
            try
            {
                NSLicensing.Licensing.Activation activation = new NSLicensing.Licensing.Activation();
                activation.FromString(activationstring);
                // Program.pk is decoded from Base64 and then read as UTF-8 text before it is
                // passed as the validation key; an invalid activation string throws and reaches
                // the general catch.
                NSLicensing.Licensing.ActivationTerms terms = NSLicensing.Licensing.GetValidActivationTerms(activation, System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Program.pk)));
                String url = String.Format(terms.ActivationURL, terms.Id);
                String output;
                // The "Auto" setting defaults to true; in that case the system proxy is used,
                // otherwise the stored server and port with no proxy credentials.
                if (Program.form1.settings.ReadBool("Settings/Proxy", "Auto", true))
                {
                    simpleWebRequest(url, out output, null, 0, null, null);
                }
                else
                {
                    simpleWebRequest(url, out output, Program.form1.settings.ReadString("Settings/Proxy", "Server", ""), Program.form1.settings.ReadInt("Settings/Proxy", "Port", 0), null, null);
                }
                // The reply must start exactly with "passed:". A failed request leaves the
                // exception message in output, which fails this test and is shown as a server
                // error.
                if (output.IndexOf("passed:") == 0)
                {
                    // Split(':')[1] keeps the text between the first colon and the next colon, or
                    // to the end when there is none.
                    output = output.Split(':')[1];
                    NSLicensing.Licensing.License license = new NSLicensing.Licensing.License();
                    license.FromString(output);
                    license.SaveToFile(Program.LicenseFileName);
                    // Forcing a reload reads the file just saved rather than the cached string,
                    // and showmessage reports the result to the user.
                    checkLicense(true, true);
                }
                else
                {
                    MessageBox.Show("The activation server returned an error: " + output, "Your attention is required", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }

            }
            catch (UnauthorizedAccessException e)
            {
                MessageBox.Show("The license file could not be written to disk. Please make sure that you are running ADThumbnails with elevated privileges for activation. " + e.Message, "Your attention is required", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            catch (Exception e)
            {
                MessageBox.Show("Your license could not be validated. " + e.Message, "Your attention is required", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }
        /// <summary>
        /// Returns whether a license validates against the key in Program.pk. forcereload ignores
        /// the cached string and reads the license file, and showmessage reports the outcome in a
        /// message box.
        /// </summary>
        public static bool checkLicense(bool forcereload = false, bool showmessage = false)
        {
            try
            {
                NSLicensing.Licensing.License license = new NSLicensing.Licensing.License();
                // A non-empty cached string is parsed again on every call; the file is read only
                // when the cache is empty or a reload is forced.
                if (Program.licensestring.Length > 0 && !forcereload)
                {
                    license.FromString( Program.licensestring );
                }
                else
                {
                    license.ReadFromFile(Program.LicenseFileName);
                }
                NSLicensing.Licensing.LicenseTerms terms = NSLicensing.Licensing.GetValidTerms(license, System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(Program.pk)));
                // Only after validation succeeds are the license string, user name and flag cached
                // on Program.
                Program.licensestring = license.ToString();
                Program.licenseduser = terms.UserName;
                Program.licensed = true;
                if (showmessage)
                {
                    MessageBox.Show("Your license has been validated. Thank you for your support!", "Thank you", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                return true;
            }
            catch (Exception e)
            {
                // Any failure, such as a missing file, a parse error or terms that do not
                // validate, clears all three cached values, so the next call reads the file again.
                Program.licensestring = String.Empty;
                Program.licenseduser = String.Empty;
                Program.licensed = false;
                if (showmessage)
                {
                    MessageBox.Show("Your license could not be validated. " + e.Message, "Your attention is required", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
                return false;
            }
        }
    }
}
