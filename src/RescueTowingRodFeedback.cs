using UnityEngine;

/// <summary>
/// The rod a rescue vehicle shows while towing: the prefab is placed on the vehicle's rod and
/// turned toward its towing hook.
/// </summary>
internal class RescueTowingRodFeedback
{
	internal GameObject rod;
	internal Transform attach;
	internal Transform hook;

	internal RescueTowingRodFeedback(GameObject prefab, Transform attach, Transform hook)
	{
		this.attach = attach;
		this.hook = hook;
		if (prefab && attach)
		{
			rod = Object.Instantiate(prefab);
			rod.transform.parent = attach;
			rod.transform.localPosition = Vector3.zero;
			rod.transform.localRotation = Quaternion.identity;
			if (hook && (hook.position - attach.position).sqrMagnitude > 1e-6f)
			{
				rod.transform.rotation = Quaternion.LookRotation(hook.position - attach.position);
			}
		}
	}
}
