/*
 * Common base type of DaisyParagraphParser and EpubParagraphParser; it declares no members.
 */
namespace DaisyImlxConverter
{
    public class ParagraphParser
    {
    }
}
