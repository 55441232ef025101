/*
 * Resolves the file locations of one book from basePath: fixed OCF-style paths, the package
 * document found through META-INF/container.xml, and manifest queries that filter entries by
 * media-type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Xml.Linq;
using System.IO;

namespace DaisyImlxConverter
{
    /// <summary>
    /// Paths and manifest entries for one book rooted at basePath. PackageParser fills manifest and
    /// the paragraph parsers append to smilFiles.
    /// </summary>
    public class Container
    {
        public string basePath;
        public List<XElement> manifest;
        public XElement navigationItem;

        public string navigationFilePath;
        public List<SmilFile> smilFiles;

        public Container(string _basePath)
        {
            this.basePath = _basePath;
            manifest = new List<XElement>();
            smilFiles = new List<SmilFile>();
        }

        public string MimetypeFilePath()
        {
           return Path.Combine(basePath,"mimetype");
 
        }

        public string MetaInfContainerPath()
        {
            return Path.Combine(basePath, "META-INF", "container.xml");
        }

        /// <summary>
        /// Reads container.xml from disk on every call and uses the full-path of the first rootfile
        /// element, relative to basePath; it expects at least one rootfile element with that
        /// attribute.
        /// </summary>
        public string RootfilePath(){
            
            Logger.Log("open " + MetaInfContainerPath());
            var doc = XDocument.Load(MetaInfContainerPath());
            XElement rootElement = doc.Descendants().FirstOrDefault(t => t.Name.LocalName == "rootfile");
            return Path.Combine(basePath, (string)rootElement.Attribute("full-path"));


        }

        public string ContentBasePath()
        {
            // The package document's directory; this calls RootfilePath, so container.xml is read
            // again.
            return Path.GetDirectoryName(RootfilePath());

        }

        public string NccFilePath()
        {
            return Path.Combine(basePath,"ncc.html");
        }

        public List<string> SmilFilePaths()
        {

            // Returns hrefs as written in the manifest, not joined to any directory; media-type
            // must match exactly.
            return manifest.Where(item => (string)item.Attribute("media-type") == "application/smil+xml").Select(item => (string)item.Attribute("href")).ToList<string>();
        }

        public List<string> AudioFilePaths()
        {

            // Matches any media-type containing "audio"; each manifest item must carry a
            // media-type, since Contains is called on it.
            return manifest.Where(item => ((string)item.Attribute("media-type")).Contains("audio")).Select(item => (string)item.Attribute("href")).ToList<string>();
        }


        



    }
}
