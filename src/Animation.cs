using System.Collections.Generic;
using System.Linq;

namespace DaisyImlxConverter
{
    /// <summary>
    /// Frames stay in the order their files were grouped, which is the order the SMIL files read
    /// them in. sortedFrames returns this same list, not copied.
    /// </summary>
    public class Animation
    {
        public List<AnimationFrame> frames;
        /// <summary>
        /// XPath of the differing img, applied to every frame's file.
        /// </summary>
        public string xpath;
        public Animation()
        {
            
            frames= new List<AnimationFrame>();

        }
        public List<string> sourceFilePaths()
        {
            return frames.Select(frame=>frame.sourceFilePath).ToList<string>();
        }
        
        public List<AnimationFrame> sortedFrames()
        {
            return frames;
        }

    }
    
}
