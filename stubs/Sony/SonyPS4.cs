// Stand-in for the PS4 plugin namespace SonyPS4: the game's files only import it (a using line) and
// call nothing in it, and a namespace exists only through a type, so it holds this empty class.
namespace SonyPS4
{
	public static class PS4Platform
	{
	}
}
