/*
 * Converts an img element into a new img element whose text is the base64 of the referenced file.
 * The src is resolved against the folder of baseFilePath, which must be set before parseTag runs.
 * GetBase64 calls parseTag lazily and caches the result. Convert returns the source unchanged when
 * it already has a base64 descendant.
 */
using System;
using System.Linq;

using System.Xml.Linq;

using System.IO;

namespace DaisyImlxConverter
{
    public class Image
    {
        public XElement rawTag;
        public String baseFilePath;
        public String filename;
        public String srcFilePath;

        private String base64String;
        private String mimetype;

        public Image(XElement tag)
        {
            this.rawTag = tag;
        }

        public void parseTag()
        {
            this.filename = (String)this.rawTag.Attribute("src");

            this.srcFilePath = Path.Combine(Path.GetDirectoryName(this.baseFilePath), this.filename);
            this.mimetype = System.Web.MimeMapping.GetMimeMapping(this.filename);

            // base64 encode
            byte[] imageFileBinary = File.ReadAllBytes(this.srcFilePath);
            base64String = System.Convert.ToBase64String(imageFileBinary);
        }

        public String GetBase64()
        {
            // Empty counts as not parsed, so an empty image file is read again on every call.
            if (this.base64String == null || this.base64String == "")
            {
                this.parseTag();
            }
            return base64String;
        }

        public XElement getConvertedTag()
        {
            // The base64 text becomes the element content. The filename attribute keeps the
            // original src value, and read_text is copied only when present.
            XElement imgTag = new XElement("img", GetBase64());
            imgTag.SetAttributeValue("filename", filename);
            if (rawTag.Attribute("read_text") != null)
            {
                imgTag.SetAttributeValue("read_text", (String)rawTag.Attribute("read_text"));
            }

            return imgTag;
        }

        public static XElement Convert(XElement source, String _basefilepath)
        {
            // check base64 content
            if(source.Descendants().Where(tag=>tag.Name.LocalName == "base64").Any())
            {
                // already converted, not convert twice
                return source;
            }

            // Descendants excludes source itself, so only a nested base64 element marks an image
            // as already converted.
            Image img = new Image(source);
            img.baseFilePath = _basefilepath;
            return img.getConvertedTag();
        }

        public static String Base64StringOfImgFile(String path)
        {
            byte[] imageFileBinary = File.ReadAllBytes(path);
            return System.Convert.ToBase64String(imageFileBinary);
        }
    }

    public class ImageConverter
    {
        public ImageConverter()
        {
        }

    }

}
