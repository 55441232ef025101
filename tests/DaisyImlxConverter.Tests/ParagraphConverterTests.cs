/*
 * Converts single paragraphs with ParagraphConverter against a made-up SMIL whose n-th par covers
 * n to n + 1 seconds of a.mp3. It compares the converted XML with the expected markup. Cases cover
 * inline cleanup, tables and a layer image. The layer image runs under a decimal-comma culture, so
 * millimetre sizes must still use a point.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace DaisyImlxConverter.Tests
{
    public class ParagraphConverterTests
    {
        /// <summary>
        /// A stylesheet and a paragraph with a layer image on src: a base image 283.46 x 141.73 px
        /// with one layer.
        /// </summary>
        public static string LayerImage(string src)
        {
            // A base of 283.46 by 141.73 px is expected to become 100.00mm by 50.00mm, about 2.835
            // px per millimetre.
            return "<style>img#base{width:283.46px;height:141.73px} span#area{top:10px;left:20px} span#item{width:30px;height:40px;margin:2px}</style>"
                + $"<p><span class=\"layer_group\"><span><span id=\"lb\"><img id=\"base\" src=\"{src}\" alt=\"\"/></span></span>"
                + "<span id=\"area\"><span class=\"layerItem\" id=\"item\">注</span></span></span></p>";
        }

        static XElement Convert(XElement raw, SmilFile smil, string contentFilepath = "c.html")
        {
            var p = new Paragraph { raw = raw, contentFilepath = contentFilepath, smilFile = smil };
            List<Animation> animations = null;
            ParagraphConverter.Convert(p, smil, ref animations);
            return p.converted;
        }

        static SmilFile Smil(params string[] ids)
        {
            var smil = new SmilFile();
            for (int n = 0; n < ids.Length; n++)
            {
                // Par n covers n to n + 1 seconds, so the first id given reads 0 to 1.
                smil.Add(new SmilPar { id = ids[n], textFilePath = "c.html", audioFilePath = "a.mp3", begin = n, end = n + 1 });
            }
            return smil;
        }

        /// <summary>
        /// Pagebreak spans become a right-aligned PageNumber paragraph, and hidden spans and rp are
        /// dropped. Math loses mstyle, its namespace and display, and gains x-id. A heading whose
        /// id has a par gets a yomi span, and links are reduced to their text.
        /// </summary>
        [Theory]
        [InlineData("<p><span class=\"pagebreak\" id=\"pg\">12</span> ページ</p>", "<p align=\"right\" style=\"PageNumber\">12 ページ</p>")]
        [InlineData("<p><span style=\"display:none\">隠す</span><span>見せる</span></p>", "<p><span>見せる</span></p>")]
        [InlineData("<p><ruby>漢<rp>(</rp><rt>かん</rt><rp>)</rp></ruby></p>", "<p><ruby>漢<rt>かん</rt></ruby></p>")]
        [InlineData("<p><math xmlns=\"http://www.w3.org/1998/Math/MathML\" display=\"block\"><mstyle><mi>x</mi></mstyle></math></p>", "<p><math x-id=\"1\"><mi>x</mi></math></p>")]
        [InlineData("<h1 id=\"h\">見出し</h1>", "<p><span yomi=\"%a{a.mp3;0;1}\">見出し</span></p>")]
        [InlineData("<p><span xmlns=\"http://www.w3.org/1999/xhtml\">a</span></p>", "<p><span>a</span></p>")]
        [InlineData("<p class=\"x\"><a href=\"x.html\">リンク</a></p>", "<p x-no-span=\"true\">リンク</p>")]
        [InlineData("<p><span><a href=\"x.html\">リンク</a></span></p>", "<p><span>リンク</span></p>")]
        public void ConvertsParagraphMarkup(string raw, string expected)
        {
            Assert.Equal(expected, Convert(XElement.Parse(raw), Smil("h")).ToString(SaveOptions.DisableFormatting));
        }

        /// <summary>
        /// Order a, c, b, d walks the 2 x 2 table down each column, which is marked vertical; row
        /// order adds no attribute.
        /// </summary>
        [Theory]
        [InlineData(new[] { "a", "c", "b", "d" }, "vertical")]
        [InlineData(new[] { "a", "b", "c", "d" }, null)]
        public void ConvertsTableWithReadingDirectionAndAlignment(string[] readingOrder, string direction)
        {
            var raw = XElement.Parse("<p><table><colgroup/><tr><td><span id=\"a\">1</span></td><td style=\"text-align:right\"><span id=\"b\">2</span></td></tr>"
                + "<tr><td align=\"center\" valign=\"top\"><span id=\"c\">3</span><br/></td><td><span id=\"d\">4<br/></span></td></tr></table></p>");

            var table = Convert(raw, Smil(readingOrder)).Element("table");

            Assert.Equal(direction, (string)table.Attribute("read_direction"));
            Assert.Equal("2", (string)table.Attribute("column_num"));
            var cells = table.Elements("cell").ToList();
            // Alignment comes from style text-align or the align attribute, else left.
            Assert.Equal(new[] { "left", "right", "center", "left" }, cells.Select(c => (string)c.Attribute("horz_align")));
            Assert.Equal("top", (string)cells[2].Attribute("vert_align"));
            // br is dropped, so cell 4 keeps only its text.
            Assert.Empty(table.Descendants("br"));
            Assert.Equal("4", cells[3].Value);
        }

        [Fact]
        public void ConvertsLayerImage()
        {
            // de-DE writes numbers with a decimal comma, so this checks that sizes still come out
            // with a point.
            Books.InCulture("de-DE", ConvertLayerImage);
        }

        static void ConvertLayerImage()
        {
            var book = Books.Daisy((1, "章", LayerImage("pic.png")));
            File.WriteAllBytes(Path.Combine(book, "pic.png"), new byte[] { 1, 2, 3 });
            var content = Path.Combine(book, "c1.html");
            var raw = Common.LoadXMLSafely(content).Descendants().First(e => e.Name.LocalName == "p");

            // Ids in c1.html are lb, base, area and item, so lb's par runs 0–1 and item's 3–4
            // seconds of a1.mp3.
            var img = Convert(raw, SmilParser.ParseFile(Path.Combine(book, "s1.smil")), content).Element("img");

            Assert.Equal("100.00mm", (string)img.Attribute("width"));
            Assert.Equal("50.00mm", (string)img.Attribute("height"));
            Assert.Equal("<%a{a1.mp3;0;1}>", (string)img.Attribute("read_text"));
            // Bytes 1, 2, 3 encode to AQID.
            Assert.Equal("AQID", img.Nodes().OfType<XText>().Single().Value);
            var layer = img.Element("layer");
            // Left and top come from span#area, width and height from span#item, and its margin
            // becomes the border.
            Assert.Equal(new[] { "20px", "10px", "30px", "40px", "2px" }, new[] { "left", "top", "width", "height", "border" }.Select(a => (string)layer.Attribute(a)));
            Assert.Equal("<p><span yomi=\"%a{a1.mp3;3;4}\">Audio Clip</span></p>", (string)layer.Attribute("read_iml"));
        }
    }
}
