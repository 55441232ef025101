/*
 * Global debug and logging switches, set from command-line flags in Main.
 */
namespace DaisyImlxConverter
{
	public partial class Config
	{
		public static bool debug = false;
		public static bool logging = false;
	}
}
