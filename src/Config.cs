namespace DaisyImlxConverter
{
	public class Config
	{
		/// <summary>
		/// When true, the output is written with indentation.
		/// </summary>
		public static bool debug = false;
		public static bool logging = false;
		public static FileType filetype = FileType.UNKNOWN;
	}
}
