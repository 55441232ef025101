/*
 * Holds the par entries of one SMIL file in document order and looks them up by text fragment id,
 * optionally together with the text file. Lookups return the first match or null. The index
 * methods return -1 when nothing matches, because IndexOf of null finds no entry in a list that
 * holds no null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

using System.Xml.Linq;

using System.IO;

namespace DaisyImlxConverter
{
    public class SmilFile
    {
        List<SmilPar> data;

        public SmilFile()
        {
            this.data = new List<SmilPar>();
        }

        public void Add(SmilPar par)
        {
            this.data.Add(par);
        }

        public SmilPar FindWithId(String id)
        {
            return data.Where(par => par.id == id).FirstOrDefault();
        }

        public SmilPar FindWithFileAndId(String file, String id)
        {
            return data.Where(par => par.id == id && par.textFilePath == file).FirstOrDefault();
        }

        public int IndexWithId(String id)
        {
            return this.data.IndexOf(this.FindWithId(id));
        }

        public int IndexWithFileAndId(String file, String id)
        {
            return this.data.IndexOf(this.FindWithFileAndId(file, id));
        }

        public String[] audioFiles()
        {
            // Distinct only within this file; Converter.copyAudios removes duplicates again across
            // files.
            return this.data.Select(arg => arg.audioFilePath).Distinct().ToArray();
        }

        public List<String> contentFiles()
        {
            // Not deduplicated: there is one entry per par, so a text file appears as often as it
            // is referenced.
            return data.Select(par => par.textFilePath).ToList();
        }

    }

    public class SmilPar
    {
        public XElement raw;

        public String id;

        public String textFilePath;
        public String audioFilePath;

        public double begin;
        public double end;

        public String audioFileName()
        {
            return Path.GetFileName(this.audioFilePath);
        }

        public String yomiString()
        {
            // The format is %a{name;begin;end}, e.g. a.mp3 with begin 1.5 and end 3 gives
            // %a{a.mp3;1.5;3}. Invariant culture keeps the dot as the decimal mark.
            return "%a{" + audioFileName() + ";" + begin.ToString(CultureInfo.InvariantCulture) + ";" + end.ToString(CultureInfo.InvariantCulture) + "}";
        }
    }
}
