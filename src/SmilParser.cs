/*
 * Reads SMIL files into SmilFile objects. Each par becomes a SmilPar holding its text file,
 * fragment id, first audio source, and the time span covered by all its audio clips. Clip times
 * are parsed from plain seconds or colon-separated clock values into seconds. A par without any
 * audio element gives null and is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using System.Xml.Linq;


namespace DaisyImlxConverter
{
    public class SmilParser
    {
        // timeStr(clipBegin, clipEnd) to seconds
        public static double parseClipTime(String timeStr)
        {
            // remove npt=
            String transformed = timeStr.Replace("npt=", "");

            // parse with split( ":" )
            List<String> clockedArray = new List<String>(transformed.Split(':').Reverse());
            // After reversal index 0 is seconds, 1 is minutes and 2 is hours. For npt=1:02:03.5
            // the list is 03.5, 02, 1, giving 3.5 + 120 + 3600 = 3723.5 seconds.
            double sec = 0;
            String firstSec = clockedArray.First();
            // Every s is removed from the seconds part, so 12.5s parses as 12.5.
            firstSec = firstSec.Replace("s", "");
            sec += double.Parse(firstSec, CultureInfo.InvariantCulture);

            if (clockedArray.Count() > 1)
            {
                var minStr = clockedArray[1];
                sec += double.Parse(minStr, CultureInfo.InvariantCulture) * 60;
            }

            if (clockedArray.Count() > 2)
            {
                var hourStr = clockedArray[2];
                sec += double.Parse(hourStr, CultureInfo.InvariantCulture) * 3600;
            }

            return sec;
        }

        public static SmilPar ParsePar(XElement parElement)
        {
            XElement text = (from el in parElement.Elements()
                             where el.Name.LocalName == "text"
                             select el).FirstOrDefault();

            SmilPar smilpar = new SmilPar();
            smilpar.raw = parElement;

            // The src is split at #: chapter.html#p12 gives textFilePath chapter.html and id p12.
            String text_src = (String)text.Attribute("src");
            var texts = text_src.Split('#');
            String textFile = texts[0];
            String textId = texts[1];
            smilpar.textFilePath = textFile;
            smilpar.id = textId;

            // Descendants are used, not children, so audio nested inside a seq within the par
            // counts too.
            var audios = parElement.Descendants().Where(tag => tag.Name.LocalName == "audio").ToList();
            if (audios.Count() == 0)
            {
                return null;
            }

            // Only the first audio's src is stored, while the times below span all audio elements.
            // For example, clips of 1 to 2 s and 2 to 4.5 s give begin 1 and end 4.5.
            String audioFile = (String)audios.First().Attribute("src");
            smilpar.audioFilePath = audioFile;

            // multiple audio
            List<double> begins = new List<double>();
            List<double> ends = new List<double>();
            foreach (var audio in audios)
            {
                // Both spellings are accepted, clipBegin and clip-begin, and the camelCase form is
                // tried first.
                String clipBegin = (String)audio.Attribute("clipBegin");
                if (clipBegin == null)
                {
                    clipBegin = (String)audio.Attribute("clip-begin");
                }

                String clipEnd = (String)audio.Attribute("clipEnd");
                if (clipEnd == null)
                {
                    clipEnd = (String)audio.Attribute("clip-end");
                }

                begins.Add(parseClipTime(clipBegin));
                ends.Add(parseClipTime(clipEnd));
            }
            smilpar.begin = begins.Min();
            smilpar.end = ends.Max();

            return smilpar;
        }

        public  static SmilFile ParseFile(String smilFilePath)
        {
            SmilFile smilFile = new SmilFile();

            XDocument document = XDocument.Load(smilFilePath);
            // Every par is taken in document order, including nested ones.
            var pars = document.Descendants().Where(tag => tag.Name.LocalName == "par").ToList();
            SmilPar smilPar;
            foreach (var par in pars)
            {
                smilPar = ParsePar(par);
                if (smilPar != null)
                {
                    smilFile.Add(smilPar);
                }
            }

            return smilFile;
        }
    }

}
