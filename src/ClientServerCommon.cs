// The namespace that InGameUI.6.cs imports; the game declares none of its own types in it.
namespace ClientServerCommon
{
}
