/*
 * Builds a Navigation tree from an EPUB nav document. Parse loads the nav file named by the
 * container, takes the first ol whose parent is a nav element, and turns each list item
 * recursively into a Section whose level is its nesting depth. currentNavigation holds the tree
 * being built, so each Section gets a weak reference back to it. VerifyNavigation then scans the
 * content files that the hrefs point to and adds headed section elements the nav does not list
 * under the Section for their nearest enclosing section.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DaisyImlxConverter
{
	public class EpubNavigationParser
	{
		public Container target;
		public Navigation currentNavigation;

		public EpubNavigationParser(Container _target)
		{
			this.target = _target;
        }

		public Navigation Parse()
        {
			return parse(this.target.navigationFilePath);
		}

		public Navigation parse(string navPath)
        {
			var xdoc = XDocument.Load(navPath);
			// The nav must contain an ol directly under a nav element; only the first such list is
			// read.
			var el = xdoc.Descendants().FirstOrDefault(t=>t.Name.LocalName == "ol" && t.Parent.Name.LocalName == "nav");
			Navigation nav = new Navigation();
			nav.filepath = navPath;
			// Set before the items are parsed, because parseInner reads it to fill each Section's
			// navigationRef.
			this.currentNavigation = nav;

			foreach (var li in el.Elements())
			{
				var section = parseInner(li);
				nav.sections.Add(section);
			}

			return nav;
        }

		/// <summary>
		/// Top-level items get depth 1 and each nested ol adds one, so an item inside two nested
		/// lists gets level 3. Each li is expected to have an xhtml a child.
		/// </summary>
		public Section parseInner(XElement li, int depth = 1)
		{
			XNamespace xhtml = @"http://www.w3.org/1999/xhtml";

			var section = new Section();
			var a = li.Element(xhtml + "a");
			section.raw = a;
			section.title = a.Value;
			section.href = (string)a.Attribute("href");
			section.level = depth;

			var childList = li.Element(xhtml + "ol");
			if (childList != null)
			{
				foreach (var child in childList.Elements())
				{
					section.childs.Add(parseInner(child, depth + 1));
				}
			}

			section.navigationRef = new WeakReference<Navigation>(this.currentNavigation);

			return section;
		}

		public void VerifyNavigation(ref Navigation nav)
		{
			List<string> anchors = nav.AllAnchors();
			foreach (var contentFile in nav.AllContentFilePaths(this.target))
			{
				var xdoc = Common.LoadXMLSafely(contentFile);
				// anchors holds the fragment parts of the nav hrefs, so a section whose id appears
				// there is already listed. Section elements with no id also pass this filter.
				var sections = xdoc.Descendants().Where(tag => tag.Name.LocalName == "section" && !anchors.Contains((string)tag.Attribute("id"))).ToList();
				foreach (var section_element in sections)
				{
					// あらたに見つかった section が、どの section の子要素なのかを調べる
					// 直近の親 section を調べる
					// parentSection は "#id" を参照している
					var parentSection = section_element.Ancestors().Where(tag => tag.Name.LocalName == "section").FirstOrDefault();
					if (parentSection != null)
					{
						// nav から parentSection に対応する href を持つ Section を探す
						var s = nav.AllSections().Where(s0 => s0.href.Split('#').Length > 1 && s0.href.Split('#')[1] == (string)parentSection.Attribute("id")).FirstOrDefault();
						if (s != null)
						{
							// 新しいセクションを作る
							Section new_s = new Section();
							// タイトルを取得
							var heading = section_element.Elements().Where(tag => tag.IsHeader()).FirstOrDefault();

							new_s.level = s.level + 1;
							// Keeps the parent's file and puts in the new id, so parent
							// "ch1.xhtml#s2" and id "s3" give "ch1.xhtml#s3".
							new_s.href = s.href.Split('#')[0] + "#" + (string)section_element.Attribute("id");
							new_s.title = heading != null ? heading.Value : "";
							new_s.navigationRef = new WeakReference<Navigation>(nav);

							// Sections without a direct heading child are dropped. AllSections is
							// evaluated again for each element, and Descendants yields ancestors
							// first, so a nested chain of unlisted sections attaches level by
							// level.
							if (heading != null)
							{
								s.childs.Add(new_s);
                            }
						}
					}
				}
			}
		}
	}
}
