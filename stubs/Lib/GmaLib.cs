// Small working replacement for GmaLib, the settings and clipboard library the program signs in
// with. Sections are kept in one XML file, GMALIB_SETTINGS or else GmaLib/settings.xml under the
// user's application data folder; SetData writes it at once and each value keeps its type.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace GmaLib
{
    public static class Manager
    {
        public static class SettingInformation
        {
            public static Section GetSetting(string name)
            {
                return new Section(name);
            }
        }
    }

    public class Section
    {
        static readonly object FileLock = new object();
        readonly string name;

        internal Section(string name)
        {
            this.name = name;
        }

        public static string FilePath
        {
            get
            {
                return Environment.GetEnvironmentVariable("GMALIB_SETTINGS")
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GmaLib", "settings.xml");
            }
        }

        XElement Find(XDocument doc)
        {
            return doc.Root.Elements("section").FirstOrDefault(x => (string)x.Attribute("name") == name);
        }

        XElement Item(XDocument doc, string key)
        {
            var section = Find(doc);
            return section == null ? null : section.Elements("data").FirstOrDefault(x => (string)x.Attribute("key") == key);
        }

        static XDocument Load()
        {
            return File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("settings"));
        }

        public bool Exists(string key)
        {
            lock (FileLock) return Item(Load(), key) != null;
        }

        public object GetData(string key)
        {
            lock (FileLock)
            {
                var item = Item(Load(), key);
                if (item == null) return null;
                return Convert.ChangeType(item.Value, Type.GetType((string)item.Attribute("type")));
            }
        }

        /// <summary>A null value removes the key, so GetData answers null for it again.</summary>
        public void SetData(string key, object value)
        {
            lock (FileLock)
            {
                var doc = Load();
                var item = Item(doc, key);
                if (item != null) item.Remove();
                if (value != null)
                {
                    var section = Find(doc);
                    if (section == null) doc.Root.Add(section = new XElement("section", new XAttribute("name", name)));
                    section.Add(new XElement("data", new XAttribute("key", key), new XAttribute("type", value.GetType().FullName), Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
                }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                doc.Save(FilePath);
            }
        }
    }

    public static class Utility
    {
        /// <summary>
        /// Puts value on the clipboard under the format name, from an STA thread; a null value
        /// leaves the clipboard as it is.
        /// </summary>
        public static void SetClipboard(string name, object value)
        {
            if (value == null)
                return;
            var thread = new Thread(() => Clipboard.SetData(name, value));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }
    }
}
