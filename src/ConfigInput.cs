/*
 * Process-wide static state: the detected input file type, and an unarchived flag.
 */
using System;

namespace DaisyImlxConverter
{
    public partial class Config
    {
        public Config()
        {
        }

        public static FileTypeDetector.FileType filetype = FileTypeDetector.FileType.Unknown;
        public static Boolean unarchived = false;
    }
}
