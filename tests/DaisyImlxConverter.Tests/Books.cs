using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace DaisyImlxConverter.Tests
{
    /// <summary>
    /// Writes small books into new temporary folders.
    /// </summary>
    public static class Books
    {
        public static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        }

        /// <summary>
        /// Runs action under the culture name, such as "de-DE", which writes numbers with a decimal comma.
        /// </summary>
        public static void InCulture(string name, Action action)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo(name);
            try
            {
                action();
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        public static string Write(string folder, string name, string text)
        {
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// One SMIL par for each id that idPattern finds in body, in document order.
        /// </summary>
        static string Pars(string body, string idPattern, Func<string, int, string> par)
        {
            return string.Concat(Regex.Matches(body, idPattern).Cast<Match>().Select((m, n) => par(m.Groups[1].Value, n)));
        }

        public static string Xhtml(string body)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>Book</title></head><body>" + body + "</body></html>";
        }

        /// <summary>
        /// A DAISY 2.02 book with one ncc heading, SMIL file (s1.smil ...), content file (c1.html
        /// ...) and audio file (a1.mp3 ...) per section. Every id in a content file gets a par in
        /// document order, the n-th one clipped from n to n + 1 seconds; the ncc heading points
        /// at the first.
        /// </summary>
        public static string Daisy(params (int level, string title, string body)[] sections)
        {
            var folder = NewFolder();
            var ncc = "";
            for (int i = 1; i <= sections.Length; i++)
            {
                var (level, title, body) = sections[i - 1];
                ncc += $"<h{level}><a href=\"s{i}.smil#t0\">{title}</a></h{level}>";
                var pars = Pars(body, "id=\"([^\"]+)\"", (id, n) =>
                    $"<par><text id=\"t{n}\" src=\"c{i}.html#{id}\"/><audio src=\"a{i}.mp3\" clip-begin=\"npt={n}s\" clip-end=\"npt={n + 1}s\"/></par>");
                Write(folder, $"s{i}.smil", $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<smil><body><seq>{pars}</seq></body></smil>");
                Write(folder, $"c{i}.html", Xhtml(body));
                Write(folder, $"a{i}.mp3", "audio " + i);
            }
            Write(folder, "ncc.html", Xhtml(ncc));
            return folder;
        }

        /// <summary>
        /// An unpacked EPUB 3 book: a nav listing 第1章 (ch1.xhtml#c1) with 第1節 (#s1) under it, and
        /// 第2章 (ch2.xhtml, no anchor); ch1.xhtml also holds a section with a heading and one
        /// without under #s1. Each content file has a media overlay whose n-th par is clipped from
        /// n to n + 1 seconds of audio/a.mp3.
        /// </summary>
        public static string Epub()
        {
            var folder = NewFolder();
            Write(folder, "mimetype", "application/epub+zip");
            Write(folder, "META-INF/container.xml", "<container xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\"><rootfiles><rootfile full-path=\"OEBPS/package.opf\"/></rootfiles></container>");
            Write(folder, "OEBPS/package.opf", "<package xmlns=\"http://www.idpf.org/2007/opf\"><manifest>"
                + "<item href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav scripted\"/>"
                + "<item href=\"ch1.xhtml\" media-type=\"application/xhtml+xml\"/><item href=\"ch2.xhtml\" media-type=\"application/xhtml+xml\"/>"
                + "<item href=\"mo1.smil\" media-type=\"application/smil+xml\"/><item href=\"mo2.smil\" media-type=\"application/smil+xml\"/>"
                + "<item href=\"audio/a.mp3\" media-type=\"audio/mpeg\"/></manifest></package>");
            Write(folder, "OEBPS/nav.xhtml", Xhtml("<nav><ol><li><a href=\"ch1.xhtml#c1\">第1章</a><ol><li><a href=\"ch1.xhtml#s1\">第1節</a></li></ol></li>"
                + "<li><a href=\"ch2.xhtml\">第2章</a></li></ol></nav>"));
            var contents = new[] {
                "<section id=\"c1\"><h1><span id=\"a\">第1章</span></h1><p><span id=\"b\"><img src=\"pic.png\" alt=\"\"/></span></p>"
                + "<section id=\"s1\"><h2><span id=\"c\">第1節</span></h2><section id=\"s1a\"><h3><span id=\"d\">目次にない項</span></h3></section>"
                + "<section id=\"s1b\"><p><span id=\"e\">見出しのない節</span></p></section></section></section>",
                "<h1><span id=\"f\">第2章</span></h1><p><span id=\"g\">本文</span></p>" };
            for (int i = 1; i <= contents.Length; i++)
            {
                var pars = Pars(contents[i - 1], "span id=\"([^\"]+)\"", (id, n) =>
                    $"<par><text src=\"ch{i}.xhtml#{id}\"/><audio src=\"audio/a.mp3\" clipBegin=\"0:00:0{n}\" clipEnd=\"0:00:0{n + 1}\"/></par>");
                Write(folder, $"OEBPS/mo{i}.smil", $"<smil xmlns=\"http://www.w3.org/ns/SMIL\" version=\"3.0\"><body><seq>{pars}</seq></body></smil>");
                Write(folder, $"OEBPS/ch{i}.xhtml", Xhtml(contents[i - 1]));
            }
            Write(folder, "OEBPS/audio/a.mp3", "audio");
            Write(folder, "OEBPS/pic.png", "png");
            return folder;
        }
    }
}
