/*
 * Checks EPUB input built by Books.Epub. It covers full conversion from a folder or a zipped copy,
 * navigation repair that adds unlisted headed sections, and the run of paragraphs a nav href
 * selects. It also checks that folders missing a mimetype or container.xml are refused. Each
 * content file's overlay clips its n-th span from n to n + 1 seconds of the single audio/a.mp3.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace DaisyImlxConverter.Tests
{
    public class EpubTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConvertsEpubThroughMain(bool unpacked)
        {
            var book = Books.Epub();
            var input = book;
            if (!unpacked)
            {
                input = Path.Combine(Books.NewFolder(), "book.epub");
                // Zips the same folder, so both input forms must convert to the same output.
                ZipFile.CreateFromDirectory(book, input);
            }
            var output = Path.Combine(Books.NewFolder(), "book.imlx");

            Assert.Equal(0, Program.Run(out _, input, output));

            var chapters = XDocument.Load(output).Descendants("body").Single().Elements("section").ToList();
            Assert.Equal(new[] { "第1章", "第2章" }, chapters.Select(s => (string)s.Attribute("title_text")));
            var section = chapters[0].Element("section");
            Assert.Equal("第1節", (string)section.Attribute("title_text"));
            // 目次にない項 is not in the nav but has an h3, so it is expected under 第1節.
            Assert.Equal("目次にない項", (string)section.Element("section").Attribute("title_text"));
            var contents = chapters[0].Element("contents");
            // Span a is the first in ch1, n = 0, so it reads 0 to 1 seconds.
            Assert.Equal("%a{a.mp3;0;1}", (string)contents.Descendants("span").First().Attribute("yomi"));
            Assert.Equal(Convert.ToBase64String(Encoding.ASCII.GetBytes("png")), contents.Descendants("img").Single().Value);
            // In ch2 span g is second, n = 1.
            Assert.Equal("%a{a.mp3;1;2}", (string)chapters[1].Descendants("span").Last().Attribute("yomi"));
            // Both overlays share one audio file, so one copy is expected.
            Assert.Equal(new[] { "a.mp3" }, Directory.GetFiles(Path.ChangeExtension(output, ".audio")).Select(Path.GetFileName));
        }

        [Fact]
        public void VerifyNavigationAddsUnlistedSectionsWithAHeading()
        {
            var container = new Container(Books.Epub());
            new PackageParser { container = container }.parseManifest();
            var navParser = new EpubNavigationParser(container);
            var navigation = navParser.Parse();

            navParser.VerifyNavigation(ref navigation);

            // s1a lies inside s1 under c1 and opens with an h3, so it is added two levels down
            // with level 3 and the file plus section id as href. s1b has no heading and is not
            // added.
            var added = navigation.sections[0].childs.Single().childs.Single();
            Assert.Equal("目次にない項", added.title);
            Assert.Equal("ch1.xhtml#s1a", added.href);
            Assert.Equal(3, added.level);
        }

        /// <summary>
        /// #top runs from the h1 holding the anchor to the section. #sec stops at the nested
        /// section. With no fragment, the title 項 picks the heading. An unknown fragment gives
        /// nothing even though the title matches.
        /// </summary>
        [Theory]
        [InlineData("c.xhtml#top", "", new[] { "前書き", "a" })]
        [InlineData("c.xhtml#sec", "", new[] { "節", "b" })]
        [InlineData("c.xhtml", "項", new[] { "項" })]
        [InlineData("c.xhtml#none", "節", new string[0])]
        public void ParagraphsRunFromTheHeadingToTheNextHeadingOrSection(string href, string title, string[] expected)
        {
            var folder = Books.NewFolder();
            Books.Write(folder, "c.xhtml", Books.Xhtml("<h1><a name=\"top\"/>前書き</h1><p>a</p><section id=\"sec\"><h2>節</h2><p>b</p><section><h3>項</h3></section></section>"));
            var navigation = new Navigation { filepath = Path.Combine(folder, "nav.xhtml") };
            var section = new Section { href = href, title = title, navigationRef = new WeakReference<Navigation>(navigation) };
            // parsedXpath is static, so it is cleared before the parse; Program.Run does the same.
            EpubParagraphParser.parsedXpath.Clear();

            var paragraphs = EpubParagraphParser.Parse(section, new Container(folder));

            Assert.Equal(expected, paragraphs.Select(p => p.raw.Value));
        }

        [Theory]
        [InlineData(null, true, "mimetype file not exists")]
        [InlineData("text/plain", true, "mimetype not equal to 'application/epub+zip'")]
        [InlineData("application/epub+zip", false, "META-INF/container.xml file not exists")]
        public void EpubValidatorRefusesIncompleteFolders(string mimetype, bool hasContainer, string error)
        {
            var folder = Books.NewFolder();
            if (mimetype != null) Books.Write(folder, "mimetype", mimetype);
            if (hasContainer) Books.Write(folder, "META-INF/container.xml", "<container/>");
            var validator = new EpubValidator(new Container(folder));

            // Each case expects exactly one error, for the first missing piece, and the type
            // detector also reports Unknown.
            Assert.False(validator.validate());
            Assert.Equal(new[] { error }, validator.lastErrors);
            Assert.Equal(FileTypeDetector.FileType.Unknown, FileTypeDetector.Detect(folder));
        }
    }
}
