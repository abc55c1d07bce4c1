// Stand-in for the maker's FAF.Common.Profile library: a profile kept in an XML file,
// one element per section holding one element per entry.
using System;
using System.IO;
using System.Xml;

namespace FAF.Common.Profile
{
    public abstract class Profile
    {
        public abstract string GetValue(string section, string entry, string defaultValue);
        public abstract bool GetValue(string section, string entry, bool defaultValue);
        public abstract void SetValue(string section, string entry, object value);
    }

    public class Xml : Profile
    {
        private readonly string _fileName;

        public Xml(string fileName)
        {
            _fileName = fileName;
        }

        private XmlDocument Load()
        {
            var doc = new XmlDocument();
            if (File.Exists(_fileName))
                using (var stream = File.OpenRead(_fileName))
                    doc.Load(stream);
            else
                doc.AppendChild(doc.CreateElement("profile"));
            return doc;
        }

        public override string GetValue(string section, string entry, string defaultValue)
        {
            return Load().DocumentElement[section]?[entry]?.InnerText ?? defaultValue;
        }

        public override bool GetValue(string section, string entry, bool defaultValue)
        {
            bool value;
            return bool.TryParse(GetValue(section, entry, null), out value) ? value : defaultValue;
        }

        public override void SetValue(string section, string entry, object value)
        {
            var doc = Load();
            var root = doc.DocumentElement;
            var sectionElement = root[section] ?? (XmlElement)root.AppendChild(doc.CreateElement(section));
            var entryElement = sectionElement[entry] ?? (XmlElement)sectionElement.AppendChild(doc.CreateElement(entry));
            var text = Convert.ToString(value);
            if (text.Length == 0)
                entryElement.IsEmpty = true;
            else
                entryElement.InnerText = text;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_fileName)));
            doc.Save(_fileName);
        }
    }
}
