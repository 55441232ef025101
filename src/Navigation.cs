using System;
using System.Collections.Generic;
using System.Linq;

namespace DaisyImlxConverter
{
	/// <summary>
	/// Holds the top-level Sections from one navigation file and gives flat views of the whole
	/// tree: item counts, the fragment anchors of the hrefs, and the distinct content files they
	/// point to.
	/// </summary>
	public class Navigation
	{
		public List<Section> sections;
		public string filepath;

		public Navigation()
		{
			sections = new List<Section>();
        }

		public int itemCount()
		{
			int count = 0;

			foreach (var s in sections)
			{
				count = count + s.itemCount();
			}

			return count;
        }

		// 階層構造を無視して全ての Section をフラットな List にして返す
		public List<Section> AllSections()
		{
			// Each section's descendants come before it, so A with child B gives [B, A].
			return this.sections.SelectMany(s => s.AllChilds()).ToList();
        }

		// 全ての Section から href を抽出して、そのうち '#' を含むもの(section の anchor)を返す
		public List<string> AllAnchors()
		{
			// "ch1.xhtml#s2" yields "s2", and hrefs without '#' are skipped.
			return AllSections()
					.Select(s => s.href)
					.Select(href => href.Split('#'))
					.Where(tokens => tokens.Length > 1)
					.Select(tokens => tokens[1]).ToList();
        }

		public List<string> AllContentFilePaths(Container _container)
		{
			// Paths resolve against the nav file's folder. Distinct merges the many sections that
			// share one file.
			return AllSections()
				   .Select(c => c.GetContentFilePath(_container))
				   .Distinct().ToList();
		}

		public bool IsContainSectionOfHref(string href)
		{
			return AllSections().Any(s => s.href == href);
        }
	}
}
