// Stand-in for the Rewired input library: the game's files only import its namespace (a using line)
// and call nothing in it, and a namespace exists only through a type, so it holds this empty class.
namespace Rewired
{
	public static class ReInput
	{
	}
}
