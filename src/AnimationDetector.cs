/*
 * Decides whether two XML content files are frames of one animation by comparing them with
 * XMLUnit, returning the XPath of the img where their differences lie, or null. The path overload
 * loads both files and strips hidden spans so they match AnimationParser's view, then hands the
 * documents to the XDocument overload; both paths and the result are written to the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Xml.Linq;


using Org.XmlUnit.Builder;
using Org.XmlUnit.Diff;
using Org.XmlUnit.Input;

namespace DaisyImlxConverter
{
    public class AnimationDetector
    {
        public static string Detect(string d1Path,string d2Path)
        {
            // A file is never paired with itself.
            if(d1Path==d2Path){return null;}
            
            var d1=Common.LoadXMLSafely(d1Path);
            var d2=Common.LoadXMLSafely(d2Path);
            
            RemoveHiddenSpans(d1);
            RemoveHiddenSpans(d2);
             
            var res= Detect(ref d1,ref d2);
            d1=null;
            d2=null;
            Console.WriteLine("d1: "+d1Path);
            Console.WriteLine("d2: "+d2Path);
            Console.WriteLine("res: "+res);
            return res;
        }

        /// <summary>
        /// Removes the spans styled display:none. AnimationParser removes them too, so the XPath
        /// found here selects the same img in each frame's file.
        /// </summary>
        public static void RemoveHiddenSpans(XDocument doc)
        {
            var invisibles=  doc.Descendants().Where(el=> el.Name.LocalName=="span" && el.StyleProperty("display")=="none").ToList<XElement>();
            foreach(var invisible in invisibles)
            {
                invisible.Remove();
            }
        }

        public static string Detect(ref XDocument d1,ref XDocument d2){
            
            Org.XmlUnit.Input.LinqSource source1= new LinqSource(d1);
            Org.XmlUnit.Input.LinqSource source2= new LinqSource(d2);


            Diff myDiff = DiffBuilder.Compare(source1)
                                    .WithTest(source2).Build();
            
            // Each difference is reduced to the XPath of its parent on the d1 side; a changed src
            // attribute, for example, gives the path ending in img[1].
            var parents= myDiff.Differences.Select(dif=> dif.Comparison.ControlDetails.ParentXPath).Distinct();
            if(parents.Count()!=1 && parents.Count()!=2){ 
                return null;
            }
            
                
            // With two parents, the last must contain the first as text, as an element path
            // contains its ancestor's path; one parent passes trivially.
            if(!parents.Last().Contains(parents.First()) )
            {
                return null;
            }
            var xpath= parents.Last();
            var xpathFilters=xpath.Split('/');
            // The final step must name an img, so differences in other elements never form an
            // animation.
            if(!xpathFilters.Last<string>().StartsWith("img["))
            {
                    return null;    
            }

            return xpath;
            
        }
    }
}
