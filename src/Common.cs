/*
 * Loads XHTML-like content files into XDocuments. The text is decoded with a charset guessed from
 * its first line, then the DOCTYPE, stray angle brackets inside tags and three HTML space entities
 * are removed or rewritten so that XDocument.Parse accepts it.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace DaisyImlxConverter
{
    public class Common
    {
        public static string RemoveDoctype(string xml)
        {
            return Regex.Replace(xml,@"\<\!DOCTYPE[^>]*>[\n(\r\n)]" ,"" );
        }
        public static string ReadXmlTextWithAnyEncoding (string path) {
            

            // The first line is read as ASCII only to find the encoding name in the XML
            // declaration; an empty file makes First throw.
            string firstLine=File.ReadLines(path, Encoding.ASCII).First();
            if(firstLine.IndexOf("utf-8", StringComparison.OrdinalIgnoreCase) >= 0){
                return File.ReadAllText(path, Encoding.UTF8);
            }else if(firstLine.IndexOf("utf8", StringComparison.OrdinalIgnoreCase) >= 0){
                return File.ReadAllText(path, Encoding.UTF8);
            }else if(firstLine.IndexOf("shift_jis", StringComparison.OrdinalIgnoreCase) >= 0){
                // Code page 932 is the Windows Shift_JIS encoding.
                return File.ReadAllText(path, Encoding.GetEncoding(932));
            }
            // Any other label, or none, falls back to File.ReadAllText's default detection.
            return File.ReadAllText(path);
        }


        /// <summary>
        /// Escapes a stray &lt; or &gt; inside a tag, e.g. &lt;a title="x&lt;y"&gt; becomes &lt;a
        /// title="x&amp;lt;y"&gt;. A &gt; is stray only inside a quoted attribute value, so the
        /// tag's own closing bracket before text such as "1 &gt; 0" is kept.
        /// </summary>
        public static string ReplaceAttributeLtGt(string content)
        { 
             var adjRegex1= new Regex("(\\<[^\\>]*)<([^\\<]*\\>)");
             var adjContent=adjRegex1.Replace( content,"$1&lt;$2"); 
             var adjRegex2= new Regex("(\\<[^\\<\\>\"']*(?:(?:\"[^\"]*\"|'[^']*')[^\\<\\>\"']*)*(?:\"[^\"\\<\\>]*|'[^'\\<\\>]*))>([^\\<]*\\>)");
             adjContent=adjRegex2.Replace(adjContent ,"$1&gt;$2");
             return adjContent;
        }

        public static XDocument LoadXMLSafely (string path) {
            
            string xml=ReadXmlTextWithAnyEncoding(path);
            xml=RemoveDoctype(xml);
            xml=ReplaceAttributeLtGt(xml);
            // XML predefines no ensp, nbsp or thinsp entities, so if they were left in place Parse
            // would fail; each becomes a plain space.
            xml=xml.Replace("&ensp;"," ").Replace("&nbsp;"," ").Replace("&thinsp;"," ");
            return XDocument.Parse(xml);
        }
        
        
        
        
    }
}
