using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DaisyImlxConverter
{
	/// <summary>
	/// Node of the navigation tree, holding title, href, depth and children. A weak back-reference
	/// to the owning Navigation resolves the href's file.
	/// </summary>
	public class Section
	{
		public string title;
		public List<Section> childs;
		public int level;
		public string href;
		public XElement raw;
		public List<Paragraph> paragraphs;
		public WeakReference<Navigation> navigationRef;

		public Section()
		{
			childs = new List<Section>();
		}

		public int itemCount()
		{
			// Counts the section itself plus all its descendants, so a section with two leaf
			// children gives 3.
			int count = 1;
			foreach (var c in childs)
			{
				count = count + c.itemCount();
			}

			return count;
		}

		public List<Section> AllChilds()
		{
			return childs.SelectMany(c => c.AllChilds()).Concat(new[]{ this}).ToList();
        }

		public Navigation GetNavigation()
        {
			Navigation nav = null;
			// nav stays null if the Navigation is no longer alive.
			this.navigationRef.TryGetTarget(out nav);
			return nav;
        }

		// nav から href を解析し、コンテンツファイルのパスを取得
		public string GetContentFilePath(Container _container)
		{
			// A nav at "OEBPS/nav.xhtml" with href "ch1.xhtml#s2" gives "OEBPS/ch1.xhtml".
			string htmlPath = href.Split('#')[0];
			string navDir = Path.GetDirectoryName(this.GetNavigation().filepath);
			return Path.Combine(navDir, htmlPath);
        }
	}
}
