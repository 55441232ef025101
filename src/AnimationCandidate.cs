/*
 * Files grouped by AnimationParser, with the XPath of the img that differs between them.
 */
using System.Collections.Generic;

namespace DaisyImlxConverter
{
    public class AnimationCandidate
    {
        public string xpath;
        public List<string> filePaths;
        public AnimationCandidate()
        {
            filePaths=new List<string>();
        }
    }
}
