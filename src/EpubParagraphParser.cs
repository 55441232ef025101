/*
 * Builds the paragraph list of one EPUB section. It finds the section's heading in the content
 * file named by the href, either by anchor id or name or, without an anchor, by matching heading
 * text to the title. It then takes that heading and its following siblings up to the next heading
 * or section element. Each paragraph is linked to the first SmilFile in the container that holds
 * its id-bearing child, so the container's smilFiles must already be filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using System.IO;

namespace DaisyImlxConverter
{
    public class EpubParagraphParser:ParagraphParser
    {
        /// <summary>
        /// Shared across all calls and never cleared: each entry is the href file path joined to
        /// the XPath of a heading already used for a section.
        /// </summary>
        public static List<string> parsedXpath=new List<string>();
        public static List<Paragraph> Parse(Section section,Container container)
        {
            
            var tokens=section.href.Split('#');
            var filePath=tokens[0];
            var anchor=tokens.Length>1?tokens[1]:null;
            Navigation navigation;
            section.navigationRef.TryGetTarget(out navigation);
            var navigationFilePath = navigation.filepath;
             var targetFilePath=Path.Combine(Path.GetDirectoryName(navigationFilePath),filePath);
            XDocument contentDoc=Common.LoadXMLSafely(targetFilePath);
        
            
            XElement topHeaderTag;
            if(anchor == null || anchor == "")
            {
                
                topHeaderTag=contentDoc.Descendants().Where(tag=> {
                    var res = tag.IsHeader() && tag.Value == section.title; 
                    if(res)
                    {

                        // Headings recorded by earlier calls are skipped, except the one recorded
                        // last.
                        var xpaths=parsedXpath.Take(parsedXpath.Count-1);
                        if(xpaths.Contains( (filePath + tag.AbsoluteXPath()) ))
                        {
                            res=false;
                        }

                    }


                    return res;
                }).FirstOrDefault();
                if(topHeaderTag==null)
                {
                Logger.LogP("section " + section.title + " not found on document");
                return new List<Paragraph>();
                }
               

                parsedXpath.Add( (filePath + topHeaderTag.AbsoluteXPath()) );

            }else
            {
                topHeaderTag=contentDoc.Descendants().Where(tag=>
                {
                     // The anchor may sit on the heading itself or on an element inside one; an id
                     // or name match outside any heading is ignored.
                     return ((string)tag.Attribute("id")== anchor || ((string)tag.Attribute("name")== anchor )) 
                    && tag.AncestorsAndSelf().Where(ac=> ac.IsHeader()).FirstOrDefault() != null ;

                }).FirstOrDefault();
                
                if(topHeaderTag==null)
                {
                    
                    // Fallback for a section element carrying the anchor id: its first heading
                    // descendant is used.
                    topHeaderTag=contentDoc.Descendants().Where(tag=> tag.Name.LocalName =="section" && (string)tag.Attribute("id")==anchor).Descendants().Where(tag=>tag.IsHeader()).FirstOrDefault();
                    
                    
                       
                }


                if(topHeaderTag==null)
                {
                       
                    Logger.LogP("section " + section.title + " not found on document");
                    return new List<Paragraph>();
                }

                // Climbs from the matched element to its nearest enclosing heading, or keeps the
                // element if it is already a heading.
                topHeaderTag=topHeaderTag.AncestorsAndSelf().Where(tag=>tag.IsHeader()).FirstOrDefault();

                parsedXpath.Add( (filePath + topHeaderTag.AbsoluteXPath()) );
            }

            
             
            var ptags= new List<XElement>();

            var currentTag=topHeaderTag;

            ptags.Add(topHeaderTag);

            // Walks following siblings only, stopping before a heading, a section element or the
            // end; for example, siblings h2, p, div, h3 give [h2, p, div].
            while(currentTag.ElementsAfterSelf().FirstOrDefault()!=null && !currentTag.ElementsAfterSelf().First().IsHeader() && currentTag.ElementsAfterSelf().First().Name.LocalName!="section" ){
                currentTag=currentTag.ElementsAfterSelf().First();
                ptags.Add(currentTag);

            }

            return CreateParagraphsFromTags(ptags,targetFilePath,container);
        }  


        public static List<Paragraph> CreateParagraphsFromTags(List<XElement> ptags,string targetFilePath,Container container)
        {
            

            var paragraphs= new List<Paragraph>();
            foreach(var tag in ptags)
            {
                var paragraph=new Paragraph();
                paragraph.raw=tag;
                paragraph.contentFilepath=targetFilePath;
                paragraph.xpath=tag.AbsoluteXPath();

                var spanTag= tag.Elements().FirstOrDefault(ctag=> ctag.Attribute("id")!=null );

                // A layer_group wrapper is looked through one level to its first span with an id;
                // if there is none, the paragraph gets no SmilFile.
                if(spanTag!=null && spanTag.Attribute("class")!=null &&   (string)spanTag.Attribute("class")=="layer_group")
                {
                    spanTag=spanTag.Elements().Where(ctag=> ctag.Name.LocalName=="span" && ctag.Attribute("id")!=null).FirstOrDefault();
                }

                if(spanTag!=null)
                {
                    var id=(string)spanTag.Attribute("id");
                    var smilFile=SearchSmilFile(id, container);
                    paragraph.smilFile=smilFile;
                }else
                {
                    paragraph.smilFile=null;
                }

                paragraphs.Add(paragraph);


            }

            return paragraphs;
            
            

        }


        public static SmilFile SearchSmilFile(string spanId, Container container)
        {
            // Searches the SMIL files in the order they were added and returns null when none
            // contains the id.
            return container.smilFiles.Where( smil=> smil.FindWithId(spanId)!=null ).FirstOrDefault();
        }
    }
}
