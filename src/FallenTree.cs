using UnityEngine;

/// <summary>
/// A tree knocked over, bent or shaken by a vehicle or a blast. The tree tips away from the
/// trampler around a horizontal axis, following one of the fall curves of its category (the curve
/// gives the tilt as a fraction of 90 degrees over a normalised time). Knocked over trees hit the
/// ground with an effect; bent trees stay tilted and can be shaken again.
/// </summary>
public class FallenTree
{
	internal Tree tree;
	internal bool isActive;

	private TerrainManager.FallCategory category;
	private readonly bool preBurnt;
	private readonly Quaternion uprightRotation;
	private Vector3 axis;
	private AnimationCurve curve;
	private float speed;
	private float time;
	private float baseAngle;
	private float angle;

	// PUBLIC

	internal FallenTree(Tree tree, Vector3 direction, TerrainManager.FallCategory fall, bool preBurnt)
	{
		this.tree = tree;
		this.preBurnt = preBurnt;
		uprightRotation = tree.transform.rotation;
		Start(new Kite.Vec2(direction.x, direction.z), fall);
		var props = TerrainManager.Instance.trampleProperties;
		if (tree.trampleProperties.effectType != Tree.TrampleProperties.EffectType.None)
		{
			CreateEffect(props.treeContactEffectPrefab);
		}
		if (!preBurnt)
		{
			CreateEffect(SelectEffect(true));
		}
	}

	/// <summary>
	/// A new push on a settled tree; bent trees are shaken from their bent pose. Returns false while
	/// the tree is still moving.
	/// </summary>
	internal bool AddImpact(Kite.Vec2 direction, TerrainManager.FallCategory fall)
	{
		if (isActive) return false;
		baseAngle = angle;
		Start(direction, fall);
		return true;
	}

	// RETURNS: has settled
	internal bool Update()
	{
		if (!isActive) return true;
		if (!tree)
		{
			isActive = false;
			return true;
		}
		time = Mathf.Min(1f, time + Time.deltaTime * speed);
		float value = curve != null ? curve.Evaluate(time) * 90f : time * 90f;
		angle = category == TerrainManager.FallCategory.Shake ? baseAngle + value : Mathf.Max(baseAngle, value);
		tree.transform.rotation = Quaternion.AngleAxis(angle, axis) * uprightRotation;
		if (time < 1f) return false;

		isActive = false;
		if (category == TerrainManager.FallCategory.RunOver || category == TerrainManager.FallCategory.Impact)
		{
			CreateEffect(SelectEffect(false));
		}
		return true;
	}

	private void Start(Kite.Vec2 direction, TerrainManager.FallCategory fall)
	{
		category = fall;
		var dir = new Vector3(direction.x, 0f, direction.z);
		if (dir.sqrMagnitude < 1e-6f) dir = new Vector3(Random.Range(-1f, 1f), 0f, 1f);
		axis = Vector3.Cross(Vector3.up, dir.normalized);
		var parameters = TerrainManager.Instance.GetTreeFallParameters(fall);
		curve = parameters != null && parameters.curves != null && parameters.curves.Length > 0 ? parameters.curves[Random.Range(0, parameters.curves.Length)] : null;
		speed = parameters != null ? Random.Range(parameters.minRotationSpeed, parameters.maxRotationSpeed) : 1f;
		if (speed <= 0f) speed = 1f;
		time = 0f;
		isActive = true;
	}

	/// <summary>
	/// The falling leaves (or ground hit) effect for the tree's kind and size, in its winter
	/// variant while snow is on.
	/// </summary>
	private GameObject SelectEffect(bool leaves)
	{
		var p = TerrainManager.Instance.trampleProperties;
		bool small = tree.trampleProperties.effectSize == Tree.TrampleProperties.EffectSize.Small;
		bool winter = MonoBehaviourSingletonEditMode<WeatherControl>.Instance && MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow;
		switch (tree.trampleProperties.effectType)
		{
			case Tree.TrampleProperties.EffectType.Normal:
				return leaves
					? (winter ? (small ? p.treeFallingLeavesNormalEffectWinterSmallPrefab : p.treeFallingLeavesNormalEffectWinterPrefab) : (small ? p.treeFallingLeavesNormalEffectSmallPrefab : p.treeFallingLeavesNormalEffectPrefab))
					: (winter ? (small ? p.treeGroundHitNormalEffectWinterSmallPrefab : p.treeGroundHitNormalEffectWinterPrefab) : (small ? p.treeGroundHitNormalEffectSmallPrefab : p.treeGroundHitNormalEffectPrefab));
			case Tree.TrampleProperties.EffectType.Bare:
				return leaves
					? (winter ? (small ? p.treeFallingLeavesBareEffectWinterSmallPrefab : p.treeFallingLeavesBareEffectWinterPrefab) : (small ? p.treeFallingLeavesBareEffectSmallPrefab : p.treeFallingLeavesBareEffectPrefab))
					: (winter ? (small ? p.treeGroundHitBareEffectWinterSmallPrefab : p.treeGroundHitBareEffectWinterPrefab) : (small ? p.treeGroundHitBareEffectSmallPrefab : p.treeGroundHitBareEffectPrefab));
			case Tree.TrampleProperties.EffectType.Pine:
				return leaves
					? (winter ? (small ? p.treeFallingLeavesPineEffectWinterSmallPrefab : p.treeFallingLeavesPineEffectWinterPrefab) : (small ? p.treeFallingLeavesPineEffectSmallPrefab : p.treeFallingLeavesPineEffectPrefab))
					: (winter ? (small ? p.treeGroundHitPineEffectWinterSmallPrefab : p.treeGroundHitPineEffectWinterPrefab) : (small ? p.treeGroundHitPineEffectSmallPrefab : p.treeGroundHitPineEffectPrefab));
		}
		return null;
	}

	private void CreateEffect(GameObject prefab)
	{
		if (prefab) MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(prefab, tree.transform.position, Quaternion.identity, true, true);
	}
}
