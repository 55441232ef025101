/*
 * Decides the input type. A .epub extension means EPUB with no further checks. Any other path is
 * treated as a folder: first it is tried as DAISY (ncc.html present), then with the EPUB
 * validator, and otherwise it is Unknown.
 */
using System;

using System.IO.Compression;
using System.IO;

namespace DaisyImlxConverter
{
    public static class FileTypeDetector
    {
        public enum FileType
        {
            Epub, Daisy, Unknown
        }

        public static FileType Detect(String inputFile)
        {
            if (Path.GetExtension(inputFile ) == ".epub")
            {
                return FileType.Epub;
            }
            else {
                // validated
                if( DaisyValidator.ValidateWithPath(inputFile)){
                    return FileType.Daisy;
                }
                else if (new EpubValidator(new Container(inputFile)).validate())
                {
                    return FileType.Epub;
                }
                else  {
                    return FileType.Unknown;
                }
            }
        }


    }
}
