/*
 * Runs the whole DAISY pipeline for one book folder. It first parses the ncc navigation into a
 * section tree and attaches parsed paragraphs to every section. It then parses animations and
 * converts each paragraph, sharing one animation list across all paragraphs. Finally it exports
 * the section tree as one IMLX XML document and copies the referenced audio files.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Xml;
using System.Xml.Linq;


namespace DaisyImlxConverter
{
    public class DaisyConverter
    {
        public static Boolean Convert(String inputPath, String outputPath){
            Container container = new Container(inputPath);

            DaisyNavigationParser navParser = new DaisyNavigationParser(container);
            Navigation navigation = navParser.Parse();

            List<Section> sections = navigation.AllSections();
            foreach (var section in sections)
            {
                // Paragraphs must be attached to every section first, because the conversion loop
                // below walks the sections again and reads section.paragraphs.
                var paragraphs = DaisyParagraphParser.Parse(section, container);
                section.paragraphs = paragraphs;
            }

            AnimationParser animationParser = new AnimationParser();
            List<Animation> animations = animationParser.Parse(container);

            // Assigned before the conversion loop. The field is static, so it keeps the last
            // container that was converted.
            MmlFile.container = container;

            foreach (var section in navigation.AllSections())
            {
                foreach (var paragraph in section.paragraphs)
                {
                    try
                    {
                        // animations is passed by ref, so all paragraphs work on one shared list
                        // variable, which the call may also replace.
                        ParagraphConverter.Convert(paragraph, paragraph.smilFile, ref animations);
                    }
                    catch (Exception e)
                    {
                        // A failure in one paragraph does not stop the book. That paragraph gets a
                        // p element with class convert-failed and a failure message. An exception
                        // whose Message is exactly MmlFileNotFound gets the MathML-specific text
                        // instead.
                        XElement failedParagraph = new XElement("p");
                        failedParagraph.SetAttributeValue("class", "convert-failed");
                        if (e.Message == "MmlFileNotFound")
                        {
                            failedParagraph.Value = "(変換に失敗しました: MathML ファイルが見つからないので、数式 svg 画像が変換できませんでした)";
                        } else {
                            failedParagraph.Value = "(変換に失敗しました)";
                        }
                        paragraph.converted = failedParagraph;

                        Logger.Log(e.Message);
                        Logger.Log(e.StackTrace);
                    }
                }
            }

            ////////////
            ParsedContent content = new ParsedContent();
            content.navigation = navigation;
            ////////////
            // output
            Logger.Log("output");
            ImlxExporter exporter = new ImlxExporter();
            exporter.content = content;
            XDocument document = exporter.Convert();
            XmlWriter writer;
            // Config.debug picks between the exporter's two writers; both take the output path.
            if (Config.debug)
            {
                Logger.Log("output debug mode");
                writer = exporter.DebugWriter(outputPath);
            }
            else
            {
                writer = exporter.Writer(outputPath);
            }

            // Flush and Close finish the XML file before the audio step begins.
            document.Save(writer);
            writer.Flush();
            writer.Close();

            // Unlike the EPUB path, no check for SMIL files comes first, so the .audio folder is
            // always deleted and recreated here.
            Converter.copyAudios(container, outputPath);

            return true;
        }

    }
}
