/*
 * Converts an EPUB, given either as a .epub archive or as an extracted folder, into one IMLX file
 * plus an .audio folder. An archive is first extracted next to itself into a folder named after
 * the file without its extension. Then the manifest is parsed into the Container, each listed SMIL
 * file is parsed into container.smilFiles, and the navigation is parsed and verified. Paragraphs
 * are attached to sections and converted one by one, and a failed paragraph is replaced by a
 * placeholder. After the XML is written, audio is copied only when at least one SMIL file was
 * found.
 */
using System;
using System.Collections.Generic;
using System.Text;

using System.Xml;
using System.Xml.Linq;

using System.IO;
using System.IO.Compression;

namespace DaisyImlxConverter
{
    public class EpubConverter
    {
        public static Boolean Convert(String inputPath, String outputPath)
        {
            // The comparison is case-sensitive, so only a lowercase .epub extension triggers
            // extraction.
            if (Path.GetExtension(inputPath) == ".epub")
            {
                Logger.LogP("extract epub file");
                Logger.Log("epub: " + inputPath);

                // ChangeExtension with an empty string keeps the dot: books/a.epub gives books/a.,
                // and the next step trims that to books/a.
                string extractPath = Path.ChangeExtension(inputPath, "");
                if (extractPath[extractPath.Length - 1] == '.')
                {
                    extractPath = extractPath.Substring(0, extractPath.Length - 1);
                }
                Logger.Log("target: " + extractPath);
                // Removing any existing folder first means the extraction starts from an empty
                // target, so no files from an earlier extraction remain.
                if (Directory.Exists(extractPath))
                {
                    Directory.Delete(extractPath, true);
                }

                ZipFile.ExtractToDirectory(inputPath, extractPath);
                // From here on inputPath is a folder, so the remaining steps are the same for
                // archive input and folder input.
                inputPath = extractPath;
            }

            Logger.Log("parse meta");
            ////////////
            // parse meta container
            Container container = new Container(inputPath);
            PackageParser packageParser = new PackageParser();
            packageParser.container = container;
            // The manifest is parsed before the SMIL loop, which reads its file paths from the
            // same container.
            packageParser.parseManifest();

            ////////////
            // parse smil
            Logger.Log("parse smil files");
            // Set once any SMIL file is listed. If none is found, the audio step below is skipped
            // entirely.
            Boolean hasSmilFile = false;
            foreach (var smilFilePath in container.SmilFilePaths())
            {
                // SMIL paths are resolved against the content base path, not against the book
                // root.
                String smilPath = Path.Combine(container.ContentBasePath(), smilFilePath);
                SmilFile smilFile = SmilParser.ParseFile(smilPath);
                container.smilFiles.Add(smilFile);
                hasSmilFile = true;
            }

            Logger.Log("parse navigation");
            ////////////
            // parse navigation
            EpubNavigationParser eNavParser = new EpubNavigationParser(container);

            Navigation navigation = eNavParser.Parse();
            ////////////
            // verify
            Logger.Log("verify sections");
            // navigation is passed by ref, so VerifyNavigation can replace the object, and the
            // loops below use whatever it leaves.
            eNavParser.VerifyNavigation(ref navigation);

            ////////////
            // parse paragraph
            Logger.Log("parse paragraph");
            foreach (var section in navigation.AllSections())
            {
                var paragraphs = EpubParagraphParser.Parse(section, container);
                section.paragraphs = paragraphs;
            }

            ////////////
            // convert
            MmlFile.container = container;

            // Unlike the DAISY path, no animations are parsed here. The list starts empty and is
            // shared by ref across all paragraphs.
            List<Animation> animations = new List<Animation>();
            foreach (var section in navigation.AllSections())
            {
                foreach (var paragraph in section.paragraphs)
                {
                    try
                    {
                        ParagraphConverter.Convert(paragraph, paragraph.smilFile, ref animations);
                    }
                    catch (Exception e)
                    {
                        // A failed paragraph does not stop the book; it becomes a p element with
                        // class convert-failed. An exception with Message MmlFileNotFound gets the
                        // MathML-specific message.
                        XElement failedParagraph = new XElement("p");
                        failedParagraph.SetAttributeValue("class", "convert-failed");
                        if (e.Message == "MmlFileNotFound")
                        {
                            failedParagraph.Value = "(変換に失敗しました: MathML ファイルが見つからないので、数式 svg 画像が変換できませんでした)";
                        }
                        else
                        {
                            failedParagraph.Value = "(変換に失敗しました)";
                        }
                        paragraph.converted = failedParagraph;

                        Logger.Log(e.Message);
                        Logger.Log(e.StackTrace);
                    }
                }
            }

            ParsedContent content = new ParsedContent();
            content.navigation = navigation;
            ////////////
            // output
            Logger.Log("output");
            ImlxExporter exporter = new ImlxExporter();
            exporter.content = content;
            XDocument document = exporter.Convert();
            XmlWriter writer;
            if (Config.debug)
            {
                Logger.Log("output debug mode");
                writer = exporter.DebugWriter(outputPath);
            }
            else
            {
                writer = exporter.Writer(outputPath);
            }

            document.Save(writer);
            writer.Flush();
            writer.Close();

            // A book without media overlays ends here, and its .audio folder is neither created
            // nor removed.
            if (!hasSmilFile)
            {
                return true;
            }

            ////////////
            // copy audio files
            Logger.LogP( "Copy Audio files");

            // For example, out/book.imlx gives out/book.audio. An existing folder is deleted with
            // everything in it.
            string outputAudioPath = Path.ChangeExtension(outputPath, ".audio");
            if (Directory.Exists(outputAudioPath))
            {
                Directory.Delete(outputAudioPath, true);
            }
            Logger.Log("create audio dir");
            Logger.Log(" " + outputAudioPath);
            Directory.CreateDirectory(outputAudioPath);

            // Here the audio paths come from the container rather than from the SMIL entries, as
            // in Converter.copyAudios. They are resolved against the content base path, while the
            // inside check below uses basePath, the book root.
            foreach (var audioFile in container.AudioFilePaths())
            {
                string srcPath = Path.Combine(container.ContentBasePath(), audioFile);
                if (!IsInsideFolder(container.basePath, srcPath))
                {
                    Logger.Log("Skip audio file outside of book folder: " + audioFile);
                    continue;
                }
                // Only the file name is kept, so File.Copy throws if two different sources share a
                // name.
                string destPath = Path.Combine(outputAudioPath, Path.GetFileName(audioFile));
                File.Copy(srcPath, destPath);
                Logger.Log("Copy audio file");
                Logger.Log("  src:  " + srcPath);
                Logger.Log("  dest: " + destPath);
            }

            return true;
        }

        private static bool IsInsideFolder(String baseFolder, String path)
        {
            String root = Path.GetFullPath(String.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator forces whole-name matching: with root /books/a/, the path
            // /books/ab/x.mp3 is rejected.
            root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            String full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }

}
