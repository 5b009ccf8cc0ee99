/*
 * Keeps a child AudioSource at the point of a spline-bounded area nearest the camera's audio
 * listener, so the sound comes from inside the area when the listener is in it and from its edge
 * otherwise. Each Update moves the source and sets its height from ground and water.
 */
using UnityEngine;
using System.Linq;

public class SoundArea : MonoBehaviour
{
    private Spline              areaSpline;
    private AudioSource         audioSource;
    private PolygonCollider2D   areaCollider;

    private bool initialized =                  false;

    void Start()
    {
        areaSpline =    GetComponent<Spline>();
        audioSource =   GetComponentInChildren<AudioSource>();
    }

    void Initialize()
    {
        // Runs once, on the first Update that passes the guards, calling ServerStart on the
        // spline.
        if(initialized) return;
        initialized =      true;

        if(areaSpline)
        {
            areaSpline.ServerStart();
        }
    }

    void Update()
    {
        if (!Application.isPlaying || !areaSpline || !audioSource || MonoBehaviourSingleton<CameraControl>.instance == null || MonoBehaviourSingleton<CameraControl>.instance.audioListener == null) return;

        Initialize();
        audioSource.transform.position = GetClosestPointInArea(MonoBehaviourSingleton<CameraControl>.instance.audioListener.position);
    }
    private Vector3 GetClosestPointInArea(Vector3 pos)
    {
        Vector3 closestPoint = transform.position;
        if(!areaSpline)
        {
            Debug.LogWarning("Lake: GetClosestPointInArea() called, but there is no areaSpline set! Returning transform.position.", this);
            return closestPoint;
        }
        // Inside, the listener's x and z are used directly; outside, the nearest spline point in
        // the x/z plane.
        if (IsPositionInsideArea((Kite.Vec2)pos))
        {
            closestPoint.x = pos.x;
            closestPoint.z = pos.z;
        }
        else
		{
            closestPoint = (Vector3)areaSpline.data.GetClosestPoint2D((Kite.Vec2)pos);
        }

        Vector3 closestTerrainPoint = TerrainManager.AlignToGround((Kite.Vec2)closestPoint);
        Vector3 closestWaterPoint   = TerrainManager.AlignToWater((Kite.Vec2)closestPoint);

        // Taking the higher of ground and water keeps a source over water on the surface.
        closestPoint.y = Mathf.Max(closestTerrainPoint.y, closestWaterPoint.y);
        return closestPoint;
    }
    private bool IsPositionInsideArea(Kite.Vec2 pos)
    {
        // Only looped splines enclose an area; open ones always use the nearest spline point.
        if(!areaSpline.data.genericPropeties.loop) return false;

        if(!areaCollider) GenerateAreaCollider();
        if(!areaCollider) return false;

        return areaCollider.OverlapPoint(new Vector2(pos.x, pos.z));
    }
    private void GenerateAreaCollider()
    {
        // With no vertebrae no collider is made, so the inside test returns false and the build is
        // retried next call.
        if( areaSpline.data.GetVertebraCount() <= 0) return;

        areaCollider = gameObject.GetComponent<PolygonCollider2D>();
        if(!areaCollider) areaCollider = gameObject.AddComponent<PolygonCollider2D>();

        areaCollider.SetPath(0, areaSpline.data.spine.Select( v => new Vector2(v.point.x - transform.position.x, v.point.z - transform.position.y)).ToArray());
    }
}
