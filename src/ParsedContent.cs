namespace DaisyImlxConverter
{
	/// <summary>
	/// Wraps the Navigation tree that ImlxExporter.Convert turns into output.
	/// </summary>
	public class ParsedContent
	{
		public Navigation navigation;
	}
}
