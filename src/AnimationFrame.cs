/*
 * One frame of an animation; AnimationParser sets its path, image and span id.
 */
namespace DaisyImlxConverter
{
    public class AnimationFrame
    {
        public string sourceFilePath;
        public string audio;
        public Image image;
        public string spanId;
    }
}
