/*
 * Converts the MathML file in the container's images folder into an mblock document and keeps it
 * for lookups by id. It strips semantics wrappers and annotations, wraps each top-level math
 * element in a div carrying its id, and removes thin-space mi elements. It then passes the result
 * through ExtraMath2Mblock via a temp file. Shared() builds one lazily created instance, so
 * container must be set before its first call.
 */
namespace DaisyImlxConverter
{
    using ExCSS;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    public static class ExCSSExtensions
    {
        public static string GetPropertyValue(this IStyleRule rule, string name)
            => rule.Style.GetPropertyValue(name);
    }

    public class MmlFile
    {
        public static MmlFile _instance = null;
        public static Container container = null;
        public XDocument converted;

        public static MmlFile Shared()
        {
            if (_instance == null)
            {
                _instance = new MmlFile();
            }
            return _instance;
        }

        public MmlFile()
        {
            // Without a container, converted stays null.
            if (container == null) { return; }
            var mathmlPath = Path.Combine(container.basePath, "images", "mathml.mml");
            converted = convert(mathmlPath);
        }

        public XElement GetMblockOfId(string id)
        {
            // Matches on the mblock's parent id and returns null if none matches; a null id
            // matches a parent that has no id attribute.
            return converted.Descendants().FirstOrDefault(tag => tag.Name.LocalName == "mblock" && (string)tag.Parent.Attribute("id") == id);
        }

        public void PreProcess(ref XDocument doc)
        {
            // ToList snapshots the matches first, because editing the tree while enumerating
            // Descendants would disturb the enumeration.
            foreach (var tag in doc.Descendants().Where(tag => tag.Name.LocalName == "semantics").ToList())
            {
                tag.ReplaceWith(tag.Elements());
            }
            foreach (var tag in doc.Descendants().Where(tag => tag.Name.LocalName == "annotation").ToList())
            {
                tag.Remove();
            }
        }

        public XDocument convert(string filePath)
        {
            if (!File.Exists(filePath))
            {
                throw new Exception("MmlFileNotFound");
            }
            var raw = File.ReadAllText(filePath);
            // Escapes every ampersand so that entity references such as &thinsp; load as literal
            // text instead of failing to parse; the match on mi below depends on this.
            raw = raw.Replace("&", "&amp;");
            var doc = XDocument.Parse(raw);
            PreProcess(ref doc);
            // Only direct children of the root named math with no namespace are wrapped. For
            // example, a math element with id m1 ends up inside a div whose id is also m1.
            foreach (var math in doc.Root.Elements("math").ToList())
            {
                var mathwrap = new XElement("div", math);
                mathwrap.SetAttributeValue("id", (string)math.Attribute("id"));
                math.ReplaceWith(mathwrap);
            }
            foreach (var tag in doc.Descendants().Where(tag => tag.Name.LocalName == "mi" && tag.Value == "&thinsp;").ToList())
            {
                tag.Remove();
            }
            // mblock化
            {
                var data = doc.ToString();
                // Serializing turns the literal text &thinsp; into &amp;thinsp;, so this replace
                // restores the original entity references before the converter reads the file.
                data = data.Replace("&amp;", "&");
                var mpath = Path.GetTempFileName();
                File.WriteAllText(mpath, data);
                try
                {
                    ExtraMath2Mblock.execute(mpath);
                    // The converter is expected to rewrite the temp file in place; it is deleted
                    // once it has been read, or when the conversion fails.
                    return XDocument.Load(mpath);
                }
                finally
                {
                    File.Delete(mpath);
                }
            }
        }
    }
}
