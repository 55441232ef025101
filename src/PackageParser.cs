/*
 * Reads the package document named by container.xml and copies its manifest entries into the
 * Container, recording the item marked as navigation and its path.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Xml.Serialization;

namespace DaisyImlxConverter
{
    public class PackageParser
    {
        public string opfFilePath;
        public Container container;
        /// <summary>
        /// Appends every manifest child to container.manifest, so calling this twice duplicates
        /// entries. If several items have "nav" among their properties, the last one wins.
        /// </summary>
        public void parseManifest()
        {
            opfFilePath=container.RootfilePath();
            
            Logger.Log("open " + opfFilePath);
            var doc = XDocument.Load(opfFilePath);
            // The package document must contain a manifest element.
            XElement manifestRootElement = doc.Descendants().FirstOrDefault(t => t.Name.LocalName == "manifest");

                foreach (XElement child in manifestRootElement.Elements())
                {
                    
                      container.manifest.Add(child);
                      // Properties are split on single spaces; an item without a properties
                      // attribute counts as having none.
                      if( ((string)child.Attribute("properties") ?? "").Split(' ').Contains("nav"))
                      {
                         container.navigationItem=child;
                         var navigationHref=(string)child.Attribute("href");
                         var baseOfOpfPath=Path.GetDirectoryName(opfFilePath);
                         // Joined with '/' to the package document's directory, since the href is
                         // relative to the package document.
                         container.navigationFilePath= baseOfOpfPath+"/"+navigationHref;
                         
                      }
                    
                }

        }
}
}
