/*
 * Handles the command line. -h and -v return at once, while -d, -l and -q are removed as switches.
 * The first remaining argument is the input and an optional second is the output, and then the
 * file type is detected and the conversion runs. Returns 0 on success, on help or on version, and
 * 1 when conversion throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace DaisyImlxConverter
{
	public class MainClass
	{
		public static void showHelp()
		{
			showVersion();

			string helpString = @"
使い方
DaisyImlxConverer.exe [options] input [output]

args:
    input : 入力ファイルのパス
            DAISY の場合はコンテンツのフォルダ、EPUB の場合は .epub ファイルのパス
    output: 出力する imlx ファイルのパス(オプション)
            省略した場合は、input パスと同じ名前のファイルを出力する

options:
	-d	  : デバッグモード
			出力する Xml をインデント整形する
			(ChattyInfty で開くと余分なスペースが表示されます)
	-l	  : ログを出力する
			output パスと同じディレクトリに <output file name>.log を
			作成します
	-q	  : クワイエットモード
			エラーが発生した場合でもポップアップを表示しない
	-h	  : ヘルプの表示
	-v	  : バージョンの表示
";
			Console.WriteLine(helpString);
		}

		public static string versionString()
		{
			return "DaisyImlxConverter, Version 1.1.0.0";
		}

		public static void showVersion()
		{
			Console.WriteLine(versionString());
		}

		/// <summary>
		/// "book.epub" gives "book.imlx", and a DAISY folder "books/title" gives
		/// "books/title.imlx".
		/// </summary>
		public static string estimateOutputPath(string input)
		{
			return Path.ChangeExtension(input, ".imlx");
		}

		public static void setupLogger(string output)
		{
			string logfilePath = Path.ChangeExtension(output, ".log");
			// Starts a fresh log on each run, since Logger only appends.
			File.Delete(logfilePath);
			Logger.logfilePath = logfilePath;
		}

		public static int Main(string[] args)
		{
			showVersion();
			string inputPath = "";
			string outputPath = "";

			List<string> alist = new List<string>(args);
			
			if (args.Length == 0)
			{
				showHelp();

				return 0;
				
			}

			if (alist.Contains("-h"))
			{
				showHelp();
				return 0;
            }

			if (alist.Contains("-v"))
			{
				return 0;
			}

			if (alist.Contains("-d"))
			{
				// デバッグモード
				Config.debug = true;
				alist.Remove("-d");
            }

			if (alist.Contains("-l"))
			{
				Config.logging = true;
				alist.Remove("-l");
            }

			if (alist.Contains("-q"))
			{
				// クワイエットモード: ポップアップは表示しないので、取り除くだけ
				alist.Remove("-q");
			}

			inputPath = alist[0];
			// Choosing ncc.html points at the DAISY folder, so "books/title/ncc.html" becomes
			// "books/title".
			if (Path.GetFileName(inputPath) == "ncc.html")
			{
				//inputPath のコンテンツを選択した場合 
				inputPath = Path.GetDirectoryName(inputPath);
			}

			// With more than two remaining arguments the output stays empty and is estimated
			// below.
			if (alist.Count == 2)
			{
				outputPath = alist[1];
			}

			if (outputPath == "")
			{
				// もし、outputPath が指定されなかった場合, 推定
				outputPath = estimateOutputPath(inputPath);
			}

			// Logging is set up before the first LogP so that the header lines reach the log file.
			if (Config.logging)
			{
				setupLogger(outputPath);
			}

			Logger.LogP(versionString());
			Logger.LogP("input : " + inputPath);
			Logger.LogP("output: " + outputPath);
			Logger.LogP("Convert start");

			// Detection runs before the try block, so the catch below does not cover it.
			Config.filetype = FileTypeDetector.Detect(inputPath);
			
			try
			{
				Converter.Convert(inputPath, outputPath);
			}
			catch (Exception e)
			{
				Logger.LogP(e.Message);
				return 1;
			}

			Logger.LogP("Finish.");

			return 0;
        }
	}
}
