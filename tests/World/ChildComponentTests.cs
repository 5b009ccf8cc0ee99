/*
 * Checks that Utils.GetComponentInChildren_NoParent<Image> passes over the root's own Image and
 * returns the one on its child.
 */
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ChildComponentTests
{
	[Fact]
	public void NoParentLookupOnARootObjectReturnsTheChildsComponent()
	{
		var root = new GameObject("KeyButton");
		// A decoy: Unity's GetComponentInChildren searches the object itself first, so it would
		// return this Image.
		root.AddComponent<Image>();
		var child = new GameObject("Highlight");
		child.transform.SetParent(root.transform);
		var childImage = child.AddComponent<Image>();

		Assert.Same(childImage, Utils.GetComponentInChildren_NoParent<Image>(root));
	}
}
