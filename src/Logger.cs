/*
 * Appends messages to a log file only after logfilePath is set. LogP also prints to the console in
 * every case.
 */
using System;
using System.IO;

namespace DaisyImlxConverter
{
	public class Logger
	{
		public static string logfilePath = null;

		public static void Log(string message)
		{
			if (logfilePath == null)
			{
				return;
			}
			// The file is opened and closed for each message, so every line is on disk right away.
			using (StreamWriter w = File.AppendText(logfilePath))
			{
				w.WriteLine(message);
			}
		}

		public static void LogP(string message)
        {
			Console.WriteLine(message);
			Log(message);
        }
	}
}
