// The namespaces that InGameUI.PiePanelButtons.cs imports; the game declares none of its own types in them.
namespace Assets.Scripts.UI._2D
{
}

namespace Assets.Scripts.Utils.RENNELOR.Desktop
{
}
