using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A titled list of toggles, one per record, made from a toggle prototype.
/// </summary>
public class MultiSelector : MonoBehaviour
{
	public Text titleLabel;
	public Toggle toggleProto;

	private readonly Dictionary<string, Toggle> toggles = new Dictionary<string, Toggle>();

	/// <summary>
	/// One toggle per record, labelled with its key and ticked by its value.
	/// </summary>
	public void Initialize(string title, Dictionary<string, bool> records)
	{
		Reset();
		titleLabel.text = title;
		foreach (var record in records)
		{
			Toggle toggle = Instantiate(toggleProto, toggleProto.transform.parent);
			toggle.gameObject.SetActive(true);
			toggle.GetComponentInChildren<Text>().text = record.Key;
			toggle.isOn = record.Value;
			toggles.Add(record.Key, toggle);
		}
		toggleProto.gameObject.SetActive(false);
	}

	public void Reset()
	{
		foreach (Toggle toggle in toggles.Values)
		{
			Destroy(toggle.gameObject);
		}
		toggles.Clear();
	}

	public List<string> GetSelectedRecords()
	{
		return toggles.Where(t => t.Value.isOn).Select(t => t.Key).ToList();
	}
}
