// The namespace that InGameUI.8.cs imports; the game declares none of its own types in it.
namespace UnityEngineEditMode
{
}
