/*
 * Checks an extracted EPUB folder with three tests in order: a mimetype file exists, its text is
 * exactly application/epub+zip, and META-INF/container.xml exists. The first failing test records
 * its message and ends validation.
 */
using System.IO;

namespace DaisyImlxConverter
{
    public class EpubValidator : Validator
    {
        public Container target;

        public EpubValidator(Container _target) {
            this.target = _target;
        }

        public override bool validate()
        {
            if (!this.isExistMimetypeFile()) {
                this.appendLastError("mimetype file not exists");
                return false; 
            }

            if (!this.isMimetypeTrue()) {
                this.appendLastError("mimetype not equal to 'application/epub+zip'");
                return false;
            }

            if (!this.isExistMetaInf()) {
                this.appendLastError("META-INF/container.xml file not exists");
                return false;
            }

            return true;
        }

        public bool isExistMimetypeFile()
        {
            return File.Exists(target.MimetypeFilePath());
        }

        public bool isMimetypeTrue()
        {
            // The whole file text must match exactly, so a trailing newline or space makes the
            // check fail.
            return File.ReadAllText(target.MimetypeFilePath()) == "application/epub+zip";
        }

        public bool isExistMetaInf()
        {
            return File.Exists(target.MetaInfContainerPath());
        }
    }
}
