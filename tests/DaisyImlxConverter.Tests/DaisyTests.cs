/*
 * Drives the DAISY path both end to end and in parts. Books built by Books.Daisy go through
 * Program.Run, and the resulting .imlx is read back with LINQ to XML. Other tests call the
 * navigation parser, paragraph parser, animation detector and audio copier directly on a
 * Container. Each expected %a{file;begin;end} reading traces back to the id order in the test
 * body: the n-th id in a content file is clipped from n to n + 1 seconds of that section's aN.mp3.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DaisyImlxConverter.Tests
{
    public class DaisyTests
    {
        /// <summary>
        /// Image bytes written into books; the tests expect an embedded img's text to equal their
        /// base64 form.
        /// </summary>
        static readonly byte[] Png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3 };

        /// <summary>
        /// Single throws unless the output holds exactly one body in no namespace.
        /// </summary>
        static XElement OutputBody(string output)
        {
            return XDocument.Load(output).Descendants("body").Single();
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ConvertsBookThroughMain(bool nccAsInput)
        {
            // Ids in section 1 are h, s and i, so their pars run 0–1, 1–2 and 2–3 seconds. Section
            // 2, at level 2, must nest under section 1.
            var book = Books.Daisy(
                (1, "第1章", "<h1 id=\"h\">第1章</h1><p><span id=\"s\">本文</span></p><p><img id=\"i\" src=\"pic.png\" alt=\"\"/></p>"),
                (2, "第1節", "<h2 id=\"h\">第1節</h2>"),
                (1, "第2章", "<h1 id=\"h\">第2章</h1>"));
            File.WriteAllBytes(Path.Combine(book, "pic.png"), Png);
            // The bare ncc.html run expects its output at the book folder path with the extension
            // changed to .imlx. The flagged run writes to a named file in a fresh folder, read
            // back as args[4].
            var args = nccAsInput ? new[] { Path.Combine(book, "ncc.html") } : new[] { "-q", "-d", "-l", book, Path.Combine(Books.NewFolder(), "book.imlx") };
            var output = nccAsInput ? Path.ChangeExtension(book, ".imlx") : args[4];

            Assert.Equal(0, Program.Run(out _, args));

            var body = OutputBody(output);
            Assert.Equal(new[] { "第1章", "第2章" }, body.Elements("section").Select(s => (string)s.Attribute("title_text")));
            Assert.Equal("第1節", (string)body.Element("section").Element("section").Attribute("title_text"));
            var contents = body.Element("section").Element("contents");
            // Span s is the second id, n = 1, so it reads a1.mp3 from 1 to 2 seconds.
            Assert.Equal("%a{a1.mp3;1;2}", (string)contents.Descendants("span").Single(s => s.Value == "本文").Attribute("yomi"));
            var img = contents.Descendants("img").Single();
            Assert.Equal(Convert.ToBase64String(Png), img.Value);
            Assert.Equal("%a{a1.mp3;2;3}", (string)img.Attribute("read_text"));
            // Audio is copied to a folder named after the output with a .audio extension, one file
            // per section here.
            Assert.Equal(new[] { "a1.mp3", "a2.mp3", "a3.mp3" }, Directory.GetFiles(Path.ChangeExtension(output, ".audio")).Select(Path.GetFileName).OrderBy(n => n));
            // Only the flagged run is expected to leave a .log file and indented XML.
            Assert.Equal(!nccAsInput, File.Exists(Path.ChangeExtension(output, ".log")));
            Assert.Equal(!nccAsInput, File.ReadAllText(output).Contains("\n  <body>"));
        }

        [Fact]
        public void ContentFilesThatDifferInOneImageBecomeOneAnimation()
        {
            // The two files differ only in the img src. The hidden span has no id, so span f is id
            // n = 1 and reads 1 to 2 seconds.
            var book = Books.Daisy(
                (1, "絵", "<h1 id=\"h\">絵</h1><p><span style=\"display:none\">隠す</span><span id=\"f\"><img src=\"a.png\" alt=\"\"/></span></p>"),
                (1, "絵", "<h1 id=\"h\">絵</h1><p><span style=\"display:none\">隠す</span><span id=\"f\"><img src=\"b.png\" alt=\"\"/></span></p>"));
            File.WriteAllBytes(Path.Combine(book, "a.png"), Png);
            File.WriteAllBytes(Path.Combine(book, "b.png"), new byte[] { 7 });
            var output = Path.Combine(book, "out.imlx");

            Assert.Equal(0, Program.Run(out _, book, output));

            var img = OutputBody(output).Element("section").Descendants("img").First();
            Assert.Equal("a.png", (string)img.Attribute("filename"));
            Assert.Equal("%a{a1.mp3;1;2}", (string)img.Attribute("read_text"));
            // The second file's image becomes a child img frame; byte 7 encodes to Bw==.
            var frame = img.Element("img");
            Assert.Equal("b.png", (string)frame.Attribute("filename"));
            Assert.Equal("Bw==", frame.Value);
        }

        [Fact]
        public void FailedParagraphsAreMarked()
        {
            // One paragraph holds an svg with no MathML file, the other a layer image whose src
            // leaves the book folder even though outside.png exists.
            var book = Books.Daisy((1, "章", "<h1 id=\"h\">章</h1><p><svg id=\"m\"/></p>" + ParagraphConverterTests.LayerImage("../outside.png")));
            File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(book), "outside.png"), Png);
            var output = Path.Combine(book, "out.imlx");

            Assert.Equal(0, Program.Run(out _, book, output));

            var failed = OutputBody(output).Descendants("p").Where(p => (string)p.Attribute("class") == "convert-failed").Select(p => p.Value).ToList();
            Assert.Equal(2, failed.Count);
            // The first failure carries a message; the second gets only the generic text.
            Assert.Contains("MathML ファイルが見つからない", failed[0]);
            Assert.Equal("(変換に失敗しました)", failed[1]);
        }

        [Fact]
        public void NavigationNestsHeadingsByLevel()
        {
            // Levels 1, 2, 3, 2, 1 must give A{A1{A1a}, A2} and a childless B.
            var book = Books.Daisy((1, "A", ""), (2, "A1", ""), (3, "A1a", ""), (2, "A2", ""), (1, "B", ""));

            var sections = new DaisyNavigationParser(new Container(book)).Parse().sections;

            Assert.Equal(new[] { "A", "B" }, sections.Select(s => s.title));
            Assert.Equal(new[] { "A1", "A2" }, sections[0].childs.Select(s => s.title));
            Assert.Equal("A1a", sections[0].childs[0].childs.Single().title);
            Assert.Empty(sections[1].childs);
        }

        [Fact]
        public void ParagraphsStartAtTheSmilAnchor()
        {
            // The ncc links to s1.smil#t0, the par for id h, so the id-less p before the heading
            // is left out.
            var book = Books.Daisy((1, "章", "<p>前</p><h1 id=\"h\">章</h1><p><span id=\"s\">後</span></p>"));
            var container = new Container(book);
            var section = new DaisyNavigationParser(container).Parse().sections.Single();

            var paragraphs = DaisyParagraphParser.Parse(section, container);

            Assert.Equal(new[] { "章", "後" }, paragraphs.Select(p => p.raw.Value));
            Assert.Single(container.smilFiles);
        }

        [Fact]
        public void AnimationDetectorFindsTheOneDifferingImage()
        {
            var folder = Books.NewFolder();
            string Content(string name, string text, string src) =>
                Books.Write(folder, name, Books.Xhtml($"<p>{text}</p><p><span id=\"f\"><img src=\"{src}\"/></span></p>"));
            var first = Content("c1.html", "文", "a.png");

            // When only the img src differs, the detector returns that img's XPath. When the text
            // differs too, it returns null.
            Assert.Equal("/html[1]/body[1]/p[2]/span[1]/img[1]", AnimationDetector.Detect(first, Content("c2.html", "文", "b.png")));
            Assert.Null(AnimationDetector.Detect(first, Content("c3.html", "別の文", "a.png")));
        }

        [Fact]
        public void AudioOutsideTheBookFolderIsNotCopied()
        {
            var root = Books.NewFolder();
            var book = Path.Combine(root, "book");
            Books.Write(book, "a.mp3", "inside");
            Books.Write(root, "outside.mp3", "outside");
            var container = new Container(book);
            var smil = new SmilFile();
            // Audio paths are relative to the book folder, so ../outside.mp3 resolves to root,
            // outside it.
            smil.Add(new SmilPar { audioFilePath = "a.mp3" });
            smil.Add(new SmilPar { audioFilePath = "../outside.mp3" });
            container.smilFiles.Add(smil);

            Converter.copyAudios(container, Path.Combine(root, "out.imlx"));

            Assert.Equal(new[] { "a.mp3" }, Directory.GetFiles(Path.Combine(root, "out.audio")).Select(Path.GetFileName));
        }
    }
}
