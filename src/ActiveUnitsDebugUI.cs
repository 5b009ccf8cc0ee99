/*
 * On-screen counter of GameLogic's active client units that cycles through off, a one-line total,
 * and a full table. In the full view, OnGUI walks the unit list, puts each unit into exactly one
 * category using the first test that matches, and counts per category and overall how many are
 * visible by camera, visible to the visibility system, and alive. Nothing is cached, so every
 * count is rebuilt on each OnGUI call.
 */
using System.Collections.Generic;
using UnityEngine;

public class ActiveUnitsDebugUI : MonoBehaviourSingleton<ActiveUnitsDebugUI>
{
	private enum State
	{
		Off,
		Simple,
		Full
	}

	private class Record
	{
		public int sum;
		public int visibleByCamera;
		public int visibleByVisibilitySystem;
		public int alive;
        public string category = string.Empty;
    }

	private State state;
	/// <summary>
	/// A 1×1 black texture at half alpha, stretched as the background box.
	/// </summary>
	private Texture2D textBackground;

	private const int simpleRows = 1;
	private const int fullRows = 8;
	const int rowHeight = 20;
	const int topMargin = 2;
	const int sidePadding = 8;
	const int column1x = 100;
	const int column1w = 150;
	const int column2x = 250;
	const int column2w = 80;
	const int column3x = 330;
	const int column3w = 80;
	const int column4x = 410;
	const int column4w = 80;
	const int column5x = 490;
	const int column5w = 80;

	private void OnEnable()
	{
		// OnEnable runs again on every re-enable from CycleState, so this guard creates the
		// texture only once.
		if (!textBackground)
		{
			textBackground = new Texture2D(1, 1);
			textBackground.SetPixel(0, 0, new Color(0, 0, 0, 0.5f));
			textBackground.Apply();
		}
	}

	/// <summary>
	/// The overlay starts hidden and the component disabled, so OnGUI does not run until CycleState
	/// enables it.
	/// </summary>
	private void Start()
	{
		state = State.Off;
		enabled = false;
	}

	public void CycleState()
	{
		// Steps Off → Simple → Full → Off by taking the next value modulo the enum's three
		// members. The component is enabled only in the two visible states.
		state = (State)(((int)state + 1) % System.Enum.GetValues(typeof(State)).Length);
		enabled = state != State.Off;
	}

	private void OnGUI()
	{
		if (state == State.Off)
			return;

		// The full view has 8 rows: the header, the "Active units" total and six categories. The
		// box starts at x = 92. A width of 246 ends at 338, which is the Sum column end (330) plus
		// 8 of padding; 486 ends at 578, the Alive column end (570) plus 8.
		var rows = state == State.Simple ? simpleRows : fullRows;
		var width = state == State.Simple ? 246 : 486;
		GUI.Box(new Rect(column1x - sidePadding, topMargin, width, rows * rowHeight + 4), textBackground);
		int y = topMargin + 2;

		if (state != State.Simple)
		{
			GUI.skin.label.fontStyle = FontStyle.Bold;
			GUI.skin.label.alignment = TextAnchor.UpperLeft;
			GUI.Label(new Rect(column1x, y, column1w, rowHeight), "Category");

			GUI.skin.label.alignment = TextAnchor.UpperRight;
			GUI.Label(new Rect(column2x, y, column2w, rowHeight), "Sum");
			GUI.Label(new Rect(column3x, y, column3w, rowHeight), "By Cam");
			GUI.Label(new Rect(column4x, y, column4w, rowHeight), "By FoW");
			GUI.Label(new Rect(column5x, y, column5w, rowHeight), "Alive");

			y += rowHeight;
		}

		GUI.skin.label.fontStyle = FontStyle.Normal;
		GUI.skin.label.alignment = TextAnchor.UpperLeft;
		GUI.Label(new Rect(column1x, y, column1w, rowHeight), "Active units:");

		GUI.skin.label.alignment = TextAnchor.UpperRight;
		GUI.Label(new Rect(column2x, y, column2w, rowHeight), MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.Count.ToString());

		// The simple view stops here with only the unit count and skips the per-unit pass.
		if (state == State.Simple)
			return;

		// The order of these records sets the row order below; the Infantry category is held in
		// total.
		var total = new Record { category = "Infantry" };
		var grounder = new Record { category = "Ground vehicles" };
		var fighter = new Record { category = "Aircrafts" };
		var bomb = new Record { category = "Explosives (Mine & TNT)" };
		var building = new Record { category = "Buildings & trenches" };
		var other = new Record { category = "Other" };

		var categories = new List<Record> { total, grounder, fighter, bomb, building, other };

		int sumVisibleByCamera = 0;
		int sumVisibleByVisibilitySystem = 0;
		int sumAlive = 0;

		for (int i = 0, l = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.Count; i < l; i++)
		{
			var cu = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits[i];

			// The first matching test wins, so a unit that meets more than one test is counted
			// once, in the earliest category; anything unmatched goes to Other.
			Record c;

			if (cu.prototype.type == UnitType.Infantry)
				c = total;
			else if (cu.IsGroundVehicle())
				c = grounder;
			else if (cu.prototype.type == UnitType.Aircraft)
				c = fighter;
			else if (cu.IsExplosive())
				c = bomb;
			else if (cu.IsBuilding())
				c = building;
			else
				c = other;

			// Every unit lands in exactly one record, so the category sums add up to the list
			// count. The three overall totals are accumulated alongside for the top row.
			c.sum++;

			if (cu.feedback.isVisibleByCamera)
			{
				c.visibleByCamera++;
				sumVisibleByCamera++;
			}

			if (cu.feedback.isVisibleByVisibilitySystem)
			{
				c.visibleByVisibilitySystem++;
				sumVisibleByVisibilitySystem++;
			}

			if (!cu.isDead)
			{
				c.alive++;
				sumAlive++;
			}
		}

		// These totals fill the remaining cells of the "Active units" row, whose Sum cell already
		// shows the list count.
		GUI.Label(new Rect(column3x, y, column3w, rowHeight), sumVisibleByCamera.ToString());
		GUI.Label(new Rect(column4x, y, column4w, rowHeight), sumVisibleByVisibilitySystem.ToString());
		GUI.Label(new Rect(column5x, y, column5w, rowHeight), sumAlive.ToString());

		for (int i = 0, l = categories.Count; i < l; i++)
		{
			var c = categories[i];

			y += rowHeight;

			GUI.skin.label.alignment = TextAnchor.UpperLeft;
			GUI.Label(new Rect(column1x, y, column1w, rowHeight), c.category);

			GUI.skin.label.alignment = TextAnchor.UpperRight;
			GUI.Label(new Rect(column2x, y, column2w, rowHeight), c.sum.ToString());
			GUI.Label(new Rect(column3x, y, column3w, rowHeight), c.visibleByCamera.ToString());
			GUI.Label(new Rect(column4x, y, column4w, rowHeight), c.visibleByVisibilitySystem.ToString());
			GUI.Label(new Rect(column5x, y, column5w, rowHeight), c.alive.ToString());
		}
	}
}
