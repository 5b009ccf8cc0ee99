using UnityEngine;


/// <summary>
/// A short-lived spot that pushes flock members away and slows them. It is built either from a
/// unit's position or from a fixed trample type.
/// </summary>
public class AntiGoalNode
{
    public Vector3 position;
    public float significance;
    public float radius;
    public readonly float lifeTime;
    public float currentLifeTime;

    public Unit unit;


    public AntiGoalNode(Unit unit)
    {
        var props = FlockSystemPrototype.instance.GetFlockTrampleProperties(unit);
      
        this.position = unit.ServerPosition;
        this.significance = props.significance;
        this.radius = props.radius;
        this.lifeTime = props.lifeTime;
        
        currentLifeTime = lifeTime;
 
        this.unit = unit;
    }


    public AntiGoalNode(Vector3 position, FlockTrampleType ftt)
    {
        var props = FlockSystemPrototype.instance.GetFlockTrampleProperties(ftt);
        this.position = position;
        this.significance = props.significance;
        this.radius = props.radius;
        this.lifeTime = props.lifeTime;
        currentLifeTime = lifeTime;

        // A node with no unit must never call ResetLifeTimeAndSetPosition, because that reads the
        // unit's position.
        unit = null;
    }


	/// <summary>
	/// This method should be called only if the scene node belongs to a unit that remains alive during the game; the node's unit is then checked every frame and if it has moved, 
	/// the node's position resets to its original location. This can be used to simulate any activity that causes a unit to linger in place but is not otherwise considered cause for stampede, such as 
	/// digging, or chopping, or constructing a structure.
	/// </summary>
    public void ResetLifeTimeAndSetPosition()
    {
        currentLifeTime = lifeTime;
        position = unit.ServerPosition;
    }


    public Vector3 GetRelevantDirection(Vector3 boidPos)
    {
        Vector3 relevantDirection = boidPos - position;

        // Effect falls from 1 at the center to 0 at the radius and beyond. For example, radius 4
        // at distance 1 gives 0.75. A zero radius gives a division by zero.
        float extentToWhichAffected = (radius - Vector3.Distance(boidPos, position)) / radius;
        extentToWhichAffected = Mathf.Clamp01(extentToWhichAffected);

        // The push points away from the node. It scales with both the distance and the falloff, so
        // it is zero at the center.
        relevantDirection = relevantDirection * extentToWhichAffected;
        return relevantDirection;
    }


    public float GetSpeedMultiplier(Vector3 boidPos)
    {
        float speedMultiplier;

        float extentToWhichAffected = (radius - Vector3.Distance(boidPos, position)) / radius;
        extentToWhichAffected = Mathf.Clamp01(extentToWhichAffected);

        speedMultiplier = significance * extentToWhichAffected;
        return speedMultiplier;
    }
}
