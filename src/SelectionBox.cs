using UnityEngine;

/// <summary>
/// The rectangle of a drag selection: from the ground point where the drag began to the cursor.
/// GameInput turns it on when a selection drag starts; it turns itself off when the drag ends.
/// </summary>
public class SelectionBox : MonoBehaviourSingleton<SelectionBox>
{
	/// <summary>
	/// The box image, a child of the interface canvas.
	/// </summary>
	public RectTransform box;

	void OnEnable()
	{
		if (box)
		{
			box.gameObject.SetActive(true);
		}
	}

	void OnDisable()
	{
		if (box)
		{
			box.gameObject.SetActive(false);
		}
	}

	void Update()
	{
		GameInput input = MonoBehaviourSingleton<GameInput>.instance;
		if (input.dragMode != GameInput.DragMode.Select)
		{
			enabled = false;
			return;
		}
		Vector3 start = CameraControl.main.WorldToScreenPoint(input.terrainStartPos);
		Vector3 end = input.GetInputPosition();
		box.position = new Vector3(Mathf.Min(start.x, end.x), Mathf.Min(start.y, end.y), 0f);
		box.sizeDelta = new Vector2(Mathf.Abs(end.x - start.x), Mathf.Abs(end.y - start.y));
	}
}
