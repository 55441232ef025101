using System.Xml.Linq;

namespace DaisyImlxConverter
{
	/// <summary>
	/// Holds one paragraph's source element, its converted element and where it came from.
	/// </summary>
	public class Paragraph
	{
		public XElement raw;
		public XElement converted;
		public string contentFilepath;
		public SmilFile smilFile;
		public string xpath;
	}
}
