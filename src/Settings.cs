using System;
using System.Windows.Forms;
using System.Xml;

namespace ADThumbnails
{
    /// <summary>
    /// Settings kept in an XML file, read and written by element path and key, e.g.
    /// ("Settings/Proxy", "Auto") is the element Settings/Proxy/Auto.
    /// </summary>
    public class Settings
    {
        private string fileName;
        private XmlDocument document = new XmlDocument();

        /// <summary>
        /// A missing or unreadable file starts empty, so every read gives its default.
        /// </summary>
        public Settings(string fileName)
        {
            this.fileName = fileName;
            try
            {
                document.Load(fileName);
            }
            catch (Exception)
            {
                document = new XmlDocument();
            }
        }

        public string ReadString(string path, string key, string defaultValue)
        {
            XmlNode node = document.SelectSingleNode(path + "/" + key);
            return node != null ? node.InnerText : defaultValue;
        }

        public bool ReadBool(string path, string key, bool defaultValue)
        {
            bool value;
            return bool.TryParse(ReadString(path, key, null), out value) ? value : defaultValue;
        }

        public int ReadInt(string path, string key, int defaultValue)
        {
            int value;
            return int.TryParse(ReadString(path, key, null), out value) ? value : defaultValue;
        }

        public void WriteString(string path, string key, string value)
        {
            XmlNode node = document;
            foreach (string name in (path + "/" + key).Split('/'))
            {
                node = node.SelectSingleNode(name) ?? node.AppendChild(document.CreateElement(name));
            }
            node.InnerText = value;
        }

        public void WriteBool(string path, string key, bool value)
        {
            WriteString(path, key, value.ToString());
        }

        /// <summary>
        /// Writes to fileName, or to the file the settings came from when it is empty. A failure is
        /// shown only when showErrors is set.
        /// </summary>
        public void Save(bool showErrors, string fileName)
        {
            try
            {
                document.Save(fileName.Length > 0 ? fileName : this.fileName);
            }
            catch (Exception e)
            {
                if (showErrors)
                {
                    MessageBox.Show("The settings could not be saved. " + e.Message, "Your attention is required", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }
    }
}
