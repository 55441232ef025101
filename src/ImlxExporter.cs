/*
 * Turns a parsed Navigation into an imlx XML document. convert loads ImlxTemplate.xml from the
 * assembly's embedded resources and appends a section element to its body for each top-level
 * Section. convertSection recurses, so the output nesting mirrors the Section tree. Each element
 * holds a title attribute, a contents element with the paragraphs' converted elements, and then
 * its child sections. Writer and DebugWriter differ only in indentation.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml;

namespace DaisyImlxConverter
{
	public class ImlxExporter
	{
		public ParsedContent content;
		public XDocument imlxDoc;

		public string getResourceTextFile(string filename)
		{
			// The resource name is "DaisyImlxConverter.Output." plus the file name, such as
			// "DaisyImlxConverter.Output.ImlxTemplate.xml".
			using (Stream stream = this.GetType().Assembly.
							   GetManifestResourceStream("DaisyImlxConverter.Output." + filename))
			using (StreamReader sr = new StreamReader(stream))
			{
				return sr.ReadToEnd();
			}
		}


		public XDocument Convert()
		{
			return convert(content.navigation);
        }

		public XDocument convert(Navigation navigation)
		{
			var output = XDocument.Parse(this.getResourceTextFile("ImlxTemplate.xml"));
			// The template must contain a body element with no namespace.
			var body = output.Descendants("body").First();
			foreach (Section section in navigation.sections)
			{
				body.Add(this.convertSection(section));
			}

			return output;
		}

		public XElement convertSection(Section section)
		{
			var sectionBlock = new XElement("section");
			sectionBlock.SetAttributeValue("title_text", section.title);

			var contents = new XElement("contents");
			// The Section constructor does not create paragraphs, so it must be filled before
			// conversion.
			foreach (var paragraph in section.paragraphs)
			{
				contents.Add(paragraph.converted);
			}

			sectionBlock.Add(contents);

			foreach (Section childSection in section.childs)
			{
				sectionBlock.Add(convertSection(childSection));
			}
			return sectionBlock;
        }

		public XmlWriter Writer(String outputPath)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = false;

			return XmlWriter.Create(outputPath, settings);
		}

		public XmlWriter DebugWriter(String outputPath)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.Indent = true;

			return XmlWriter.Create(outputPath, settings);
        }
	}
}
