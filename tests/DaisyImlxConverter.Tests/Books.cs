using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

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

        public static string Write(string folder, string name, string text)
        {
            var path = Path.Combine(folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public static string Xhtml(string body, string head = "")
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<html xmlns=\"http://www.w3.org/1999/xhtml\"><head><title>Book</title>" + head + "</head><body>" + body + "</body></html>";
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
                var ids = Regex.Matches(body, "id=\"([^\"]+)\"").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
                var pars = string.Concat(ids.Select((id, n) =>
                    $"<par><text id=\"t{n}\" src=\"c{i}.html#{id}\"/><audio src=\"a{i}.mp3\" clip-begin=\"npt={n}s\" clip-end=\"npt={n + 1}s\"/></par>"));
                Write(folder, $"s{i}.smil", $"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<smil><body><seq>{pars}</seq></body></smil>");
                Write(folder, $"c{i}.html", Xhtml(body));
                Write(folder, $"a{i}.mp3", "audio " + i);
            }
            Write(folder, "ncc.html", Xhtml(ncc));
            return folder;
        }
    }
}
