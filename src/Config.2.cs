using System;

namespace DaisyImlxConverter
{
    public class Config
    {
        public Config()
        {
        }

        public static Boolean debug = false;
        public static FileTypeDetector.FileType filetype = FileTypeDetector.FileType.Unknown;
        public static Boolean logging = false;
        public static Boolean unarchived = false;
    }
}
