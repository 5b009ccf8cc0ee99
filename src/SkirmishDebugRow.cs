/*
 * A single clickable debug table row that writes records into its labels, can be tinted for
 * selection, and reports clicks through onSelected.
 */
using System;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class SkirmishDebugRow : MonoBehaviour, IPointerClickHandler
{
	public Text[] labels;
	public Image backgroundImage;
	public bool interactable;

	public Action<SkirmishDebugRow> onSelected;

	Color originalColor;

	public void SetData(object[] records)
	{
		// Record i goes to label i; once records outnumber the labels, an error is logged and the
		// remaining records are dropped.
		for (int i = 0; i < records.Length; i++)
		{
			string record = records[i].ToString();
			if (labels.Length <= i)
			{
				Debug.LogError("There were not enough labels to display record " + record);
				break;
			}
			labels[i].text = record;
		}
	}
	
	public void Select(Color selectionColor)
	{
		if (backgroundImage == null) return;

		// The colour at selection time is saved so Deselect can restore it, so Select and Deselect
		// must alternate; two Selects in a row would save the selection colour itself.
		originalColor = backgroundImage.color;
		SetBackgroundColor(selectionColor);
	}

	public void Deselect()
	{
		if (backgroundImage == null) return;
		SetBackgroundColor(originalColor);
	}

	public void SetBackgroundColor(Color newColor)
	{
		if (backgroundImage != null)
			backgroundImage.color = newColor;
	}

	public void SetLabelColor(Color newColor)
	{
		foreach (var l in labels)
		{
			l.color = newColor;
		}
	}

	public void OnPointerClick(PointerEventData eventData)
	{
		if (interactable)
		{
			// onSelected is invoked without a null check, so it must be assigned on any
			// interactable row.
			onSelected(this);
		}
	}
}
