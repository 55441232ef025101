/*
 * Finds animations among a book's content files. Every content file referenced by the SMIL files
 * is compared with each later one, and files that AnimationDetector matches against the same first
 * file are grouped. Each group of two or more becomes an Animation whose frames hold the img
 * selected by the group's XPath in each file, plus the id of that img's parent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace DaisyImlxConverter
{
    public class AnimationParser
    {
        public List<Animation> Parse(Container container)
        {
            var contentFilePaths =  container.smilFiles.SelectMany(smil=> smil.contentFiles()).Distinct().ToList<string>() ;
            
            List<AnimationCandidate> animationCandidates= new List<AnimationCandidate>();
            // Once a file joins a group it is skipped both as a group start and as a later match,
            // so each file belongs to at most one animation.
            var claimedPaths=new List<string>();    
            for(var j=0;j<contentFilePaths.Count;j++)
            {
                var preFilePath=container.basePath+"/"+contentFilePaths[j];
                
                if(claimedPaths.Contains(preFilePath) ){ 
                    continue;}
                
                var candidate=new AnimationCandidate();

                
                candidate.filePaths.Add(preFilePath);

                for(var i=j+1;i<contentFilePaths.Count;i++)
                {
                    var subFilePath=container.basePath+"/"+contentFilePaths[i];
                    if(claimedPaths.Contains(subFilePath)){
                        continue;}
                    // Each later file is compared with the group's first file, not with the
                    // previous match.
                    var xpath=AnimationDetector.Detect(preFilePath,subFilePath);
                    
                    if( xpath !=null    ){
                        candidate.filePaths.Add(subFilePath);
                        // Overwritten on each match, so the group keeps the XPath from its last
                        // match.
                        candidate.xpath=xpath;

                        claimedPaths.Add(subFilePath);

                    }
                }
                // A file with no match forms no animation.
                if(candidate.filePaths.Count>1){
                    animationCandidates.Add(candidate);
                    claimedPaths.Add(preFilePath);

                }
            
            }
            var animations= new List<Animation>();
            
            foreach(var candidate in animationCandidates)
            {

                var animation=new Animation();
                foreach(var path in candidate.filePaths)
                 {
                     

                     var doc= Common.LoadXMLSafely(path);
                     
                    // The last match's XPath must select an element in every file of the group, or
                    // imgTag.Parent throws.
                    // The XPath has local names only, so an XHTML namespace is dropped first.
                    doc.Root.RemoveNamespace();
                    // The XPath was found with the hidden spans removed, so they are removed here too.
                    AnimationDetector.RemoveHiddenSpans(doc);
                    var imgTag= doc.XPathSelectElement(candidate.xpath) ;
                    
                    var img= new Image(imgTag);
                    img.baseFilePath=path;
                    var frame=new AnimationFrame();
                    frame.image=img;
                    frame.sourceFilePath=path;
                    // The span id comes from the img's direct parent; a parent without an id gives
                    // null.
                    var spanTag= imgTag.Parent;
                    frame.spanId=(string) spanTag.Attribute("id");
                     
                    animation.frames.Add(frame);
                 }
                animation.xpath=candidate.xpath;
                animations.Add(animation);

            }
            return animations;

        }
    }
}
