// The namespace that InGameUI.PiePanelButtons.cs imports; the game declares none of its own types in it.
namespace ClientServerCommon
{
}
