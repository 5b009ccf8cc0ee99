// The namespace that InGameUI.CommandFeedbackAndMenuButtons.cs imports; the game declares none of its own types in it.
namespace UnityEngineEditMode
{
}
