/*
 * Dispatches a conversion to the EPUB or DAISY converter based on the static Config.filetype, and
 * provides the audio copy step used by the DAISY path. copyAudios gathers the audio paths
 * referenced by every SMIL file in the container and recreates an .audio folder next to the output
 * file. It then copies each file into that folder under its bare file name. IsInsideFolder limits
 * copying to files that resolve under the book's base folder.
 */
using System;
using System.Linq;
using System.Text;


using System.IO;

namespace DaisyImlxConverter
{
    public class Converter
    {
        /// <summary>
        /// Reads Config.filetype, which must be set before this call. The chosen converter's own
        /// return value is ignored, and true is returned once it finishes; Unknown is logged and
        /// then thrown as an exception.
        /// </summary>
        public static Boolean Convert(String inputPath, String outputPath)
        {
            if (Config.filetype == FileTypeDetector.FileType.Epub)
            {
                EpubConverter.Convert(inputPath, outputPath);
                return true;
            }
            else if (Config.filetype == FileTypeDetector.FileType.Daisy)
            {
                DaisyConverter.Convert(inputPath, outputPath);
                return true;
            } else if (Config.filetype == FileTypeDetector.FileType.Unknown)
            {
                Logger.LogP("file type unknown");
                throw new Exception("file type unknown");
            } else {
                return false;
            }
        }

        public static void copyAudios(Container container, String outputPath) {
            Logger.LogP( "Copy Audio files");

            // Path.ChangeExtension swaps the last extension, e.g. out/book.imlx becomes
            // out/book.audio. An existing folder is deleted with all its contents, so no files
            // from a previous run remain.
            string outputAudioPath = Path.ChangeExtension(outputPath, ".audio");
            if (Directory.Exists(outputAudioPath))
            {
                Directory.Delete(outputAudioPath, true);
            }
            Logger.Log("create audio dir");
            Logger.Log(" " + outputAudioPath);
            Directory.CreateDirectory(outputAudioPath);

            // Distinct runs across all SMIL files, so a file referenced by many of them is copied
            // once. It compares exact strings, so two spellings of one path both pass.
            var audioFiles = container.smilFiles.SelectMany(smilFile=> smilFile.audioFiles()).Distinct();
            foreach (var audioFile in audioFiles)
            {
                string srcPath = Path.Combine(container.basePath, audioFile);
                if (!IsInsideFolder(container.basePath, srcPath))
                {
                    Logger.Log("Skip audio file outside of book folder: " + audioFile);
                    continue;
                }
                // Only the file name is kept, so audio from different subfolders lands flat in one
                // folder. File.Copy without overwrite throws if a second source has the same name.
                string destPath = Path.Combine(outputAudioPath, Path.GetFileName(audioFile));
                File.Copy(srcPath, destPath);
                Logger.Log("Copy audio file");
                Logger.Log("  src:  " + srcPath);
                Logger.Log("  dest: " + destPath);
            }
        }

        private static bool IsInsideFolder(String baseFolder, String path)
        {
            String root = Path.GetFullPath(String.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator makes the prefix test match whole folder names: with root
            // /books/a/, /books/ab/x.mp3 fails and /books/a/x.mp3 passes. An empty base means the
            // current directory, and the comparison ignores case.
            root = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            String full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
