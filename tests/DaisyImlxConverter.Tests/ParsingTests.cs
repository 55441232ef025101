/*
 * Checks SMIL clip-time parsing, reading strings under a comma culture, and loading a Shift_JIS
 * XHTML file that the XML loader must accept.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace DaisyImlxConverter.Tests
{
    public class ParsingTests
    {
        [Theory]
        [InlineData("npt=1.5s", 1.5)]
        [InlineData("0:01:05.5", 65.5)]
        [InlineData("1:02:03", 3723)]
        public void ParsesClipTimes(string clip, double seconds)
        {
            // 1:02:03 is 3600 + 120 + 3 = 3723 seconds; the npt= form carries a trailing s.
            Assert.Equal(seconds, SmilParser.parseClipTime(clip));
        }

        [Fact]
        public void ClipTimesAndReadingsKeepTheDecimalPointUnderACommaCulture()
        {
            Books.InCulture("de-DE", () =>
            {
                var par = SmilParser.ParsePar(XElement.Parse("<par><text src=\"c.html#a\"/><audio src=\"a.mp3\" clipBegin=\"0:01:05.5\" clipEnd=\"npt=66.25s\"/></par>"));
                // Both times, 65.5 and 66.25, must keep a point in the reading despite de-DE.
                Assert.Equal("%a{a.mp3;65.5;66.25}", par.yomiString());
            });
        }

        [Fact]
        public void LoadsShiftJisHtmlWithDoctypeEntitiesAndBracketsInAttributeAndText()
        {
            var path = Path.Combine(Books.NewFolder(), "c.html");
            // Code page 932 writes the text as Shift_JIS. The file relies on the DTD entity &nbsp;
            // and has bare < and > in an attribute and in text.
            File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"Shift_JIS\"?>\n"
                + "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">\n"
                + "<html><body><p title=\"a<b>c\">日本語&nbsp;です<span>1 > 0</span></p></body></html>", Encoding.GetEncoding(932));

            var p = Common.LoadXMLSafely(path).Descendants("p").Single();

            Assert.Equal("日本語 です1 > 0", p.Value);
            Assert.Equal("a<b>c", (string)p.Attribute("title"));
        }
    }
}
