/*
 * Builds a section tree from the headers in a DAISY ncc file. Only direct children of the first
 * body element that count as headers are considered. Each level-1 header starts a top-level
 * section. parse then recurses through the following headers until it meets one at the same or a
 * higher level. The instance keeps parsedIndex and currentNavigation between calls, so each header
 * becomes a section once and every section links back to the navigation being built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Xml.Linq;

namespace DaisyImlxConverter
{
    public class DaisyNavigationParser
    {
        public Container target;

        /// <summary>
        /// Indices into the header list that have already become sections. The list grows over a
        /// whole Parse and is never cleared, so one instance serves one Parse call.
        /// </summary>
        public List<int> parsedIndex;
        public Navigation currentNavigation;

        public DaisyNavigationParser(Container _target)
        {
            this.target = _target;
            this.parsedIndex = new List<int>();
        }

        public Navigation Parse()
        {
            XDocument document = XDocument.Load(target.NccFilePath());

            var body = document.Descendants().Where(tag => tag.Name.LocalName == "body").FirstOrDefault();
            var headers = body.Elements().Where(tag => tag.IsHeader());

            Navigation navigation = new Navigation();
            navigation.filepath = target.NccFilePath();
            currentNavigation = navigation;

            // current tracks the index of tag within headers, so parse starts from the same
            // position. It begins at -1 because it is incremented before use.
            int current = -1;
            foreach (var tag in headers)
            {
                current += 1;
                // Only level-1 headers start top-level sections; deeper headers are reached
                // through the recursion in parse.
                if (tag.HeaderLevel() == 1)
                {
                    Section section = this.parse(headers.ToList(), current, 1);
                    navigation.sections.Add(section);
                }
            }

            return navigation;
        } 

        public Section parse(List<XElement> headers, int current, int depth = 1)
        {
            XElement thisHeader = headers[current];
            Section section = new Section();
            section.raw = thisHeader;

            this.parsedIndex.Add(current);

            // The href is taken from the header itself or from its first descendant that carries
            // one.
            XElement a = thisHeader.DescendantsAndSelf().Where(tag => tag.Attribute("href") != null).FirstOrDefault();
            section.href = (String)a.Attribute("href");

            section.title = thisHeader.Value;

            // A weak reference lets each section point back to its navigation without keeping it
            // alive.
            section.navigationRef = new WeakReference<Navigation>(this.currentNavigation);

            // diff is the offset of the visited heading from current, so current + diff is its
            // index in headers.
            int diff = 1;
            foreach (XElement heading in headers.GetRange((current + 1), headers.Count - current - 1))
            {
                int thisTargetHeaderLevel = thisHeader.HeaderLevel();
                if (thisTargetHeaderLevel == 0)
                {
                    // A level of 0 is treated as 100, deeper than any real heading. Such a header
                    // therefore has no children, because the next element always breaks the loop.
                    thisTargetHeaderLevel = 100;
                }

                int headingLevel = heading.HeaderLevel();
                if (headingLevel == 0)
                {
                    // The same mapping makes a level-0 element deeper than any real heading, so it
                    // becomes a child of the section being built.
                    headingLevel = 100;
                }

                // A heading at the same or a higher level ends this section. Under an h2, an h3
                // becomes a child, while the next h2 or any h1 stops the loop.
                if (headingLevel <= thisTargetHeaderLevel)
                {
                    break;
                }

                // Headers already taken by a deeper call are skipped. For h1, h2, h3, h2, the h3
                // is added under the first h2. When the h1 loop reaches the h3 later, it skips it
                // and moves on to the second h2.
                if (!this.parsedIndex.Contains(current + diff))
                {
                    Section childSection = this.parse(headers, current + diff, depth + 1);
                    section.childs.Add(childSection);
                }

                diff++;
            }
            return section;
        }
    }
}
