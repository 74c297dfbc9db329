/*
 * Stand-in for the code's hidden string table. The strings are not decoded and not replaced:
 * every id gives an empty string, so the telnet login prompts and the line end stay empty.
 */
namespace SOLNOTEC.Support
{
	internal static class aq
	{
		internal static string qh(int id)
		{
			return string.Empty;
		}
	}
}
