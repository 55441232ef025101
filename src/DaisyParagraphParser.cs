/*
 * Builds the paragraph list of one DAISY section. The section href names a SMIL file and a text
 * id, and that text element's src names a content file and an anchor. The headings and p elements
 * from the anchor onward become paragraphs, stopping at a later heading that starts another
 * navigation section. The parsed SmilFile is attached to each paragraph and, when a container is
 * given, appended to its smilFiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using System.IO;

namespace DaisyImlxConverter
{
    public class DaisyParagraphParser:ParagraphParser
    {
        public static List<Paragraph> Parse(Section section,Container container=null)
        {
            
            var tokens=section.href.Split('#');
            var smilFileName=tokens[0];
            Navigation navigation;
            // The navigation is held weakly and must still be alive, or reading
            // navigation.filepath fails.
            section.navigationRef.TryGetTarget(out navigation);
            var nccFilePath = navigation.filepath;
            var contentPath=Path.GetDirectoryName(nccFilePath);
            var smilPath=Path.Combine(contentPath,smilFileName);
            
            XDocument smilDoc=XDocument.Load(smilPath);
        
            // Falls back to the SMIL file's first text element when no text id matches the href
            // fragment.
            XElement textTag=smilDoc.Descendants().Where(tag=>tag.Name.LocalName == "text" && (string)tag.Attribute("id")==tokens[1]).FirstOrDefault();
            if(textTag==null)
            {
                textTag=smilDoc.Descendants().Where(tag=>tag.Name.LocalName == "text").FirstOrDefault();
            }
            
            var src=(string)textTag.Attribute("src");
            var smilTokens= src.Split('#');
            // The src must contain '#', or indexing the second token throws.
            var smilToken=smilTokens[1];
            SmilFile smil= SmilParser.ParseFile(smilPath);
            
            if( container!=null ){
                
                container.smilFiles.Add(smil);
            }
           
            var contentFilePath=Path.Combine(contentPath,smilTokens[0]);
            var restXDoc=Common.LoadXMLSafely(contentFilePath);
            
            var tags=restXDoc.Descendants();
            
            List <Paragraph> paragraphs=new List<Paragraph>();

            

            List<XElement> restTags= tags.Where(tag=> tag.IsHeader()||tag.Name.LocalName=="p").ToList<XElement>();

            int headingCount=0;
            var startParsingFlag=true;
            // If no heading or paragraph contains the anchor id, parsing starts at the first one
            // instead of skipping everything.
            if ( !restTags.Where(p=> p.DescendantsAndSelf().Any(cp=> 
                (string)cp.Attribute("id")==smilToken
                )).Any()){
                startParsingFlag=false;
            }
            
            foreach(XElement restTag in restTags )
            {
                
                if( startParsingFlag ){
                    
                    if(! restTag.DescendantsAndSelf().Where(tag=> {

                        return (string)tag.Attribute("id")==smilToken; 

                        }).Any() ){
                        continue;
                    }
                
                }
                startParsingFlag=false;
                
                
                
                var paragraph=new Paragraph();
                paragraph.raw=restTag;
                paragraph.contentFilepath=contentFilePath;
                paragraph.smilFile=smil;
                paragraph.xpath=restTag.AbsoluteXPath();
                
                 

                if(restTag.IsHeader()){
                    headingCount++;  
                }
                
                // The section's own heading is counted first and never ends the loop. A later
                // heading ends it only if the id of its first span forms an href that the
                // navigation lists. Example: tags h2(s5), p, h2(span s9), with anchor s5 and
                // c.html#s9 listed, give [h2, p].
                if(headingCount >1 && restTag.IsHeader() ){

                    var span= restTag.Descendants("span").FirstOrDefault();
                    if(span!=null)
                    {
                        var spanId=(string)span.Attribute("id");
                        if(spanId!=null)
                        {
                            var nextSectionHref= smilTokens[0]+"#"+spanId;
                            if(navigation.IsContainSectionOfHref(nextSectionHref)) {
                                break;
                            }

                            
                        }

                        

                    }
                }
                    paragraphs.Add(paragraph);
                
            }
            return paragraphs;
        }
    }
    
}
