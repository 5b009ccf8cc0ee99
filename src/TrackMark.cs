/*
 * Builds a world-space line mesh that traces where the attached transform has travelled, for one
 * track type and width. Each TrackSegment has one entry at the same index in the vertex, tangent,
 * UV, color and opacity lists, and trackIndices holds index pairs that join neighbouring segments.
 * The last segment follows the transform on each ClientUpdate and reaches the shader through the
 * material property block, so the mesh is rebuilt only when a segment is added, dropped or
 * discovered. Faded segments are dropped from the front, and a restart leaves a gap by marking the
 * previous last segment as a tail.
 */
using System.Collections.Generic;
using UnityEngine;


public class TrackMark : MonoBehaviour
{
    /// <summary>
    /// Distance behind the transform, against the direction of travel, at which the first segment
    /// of a new run is placed.
    /// </summary>
    private const float initialSegmentLength = 0.2f;
    private const float maxSegmentLength = 5.0f;
    /// <summary>
    /// Limit on how far the side direction may turn, as measured by DirToAngle, before the current
    /// segment is frozen and a new one started.
    /// </summary>
    private const float maxSegmentAngle = 10.0f;
    /// <summary>
    /// Seconds that must pass after the last bounds rebuild before dropped segments cause another
    /// one.
    /// </summary>
    private const float minTimeBetweenRecalculateBounds = 5.0f;
    
    private static Profiler.Section profileUpdateCurrentSegment = new Profiler.Section("TrackMark.UpdateCurrentSegment", Profiler.Frame.Client);
    private static Profiler.Section profileRecalculateBounds = new Profiler.Section("TrackMark.RecalculateBounds", Profiler.Frame.Client);
    private static Profiler.Section profileUpdateMesh = new Profiler.Section("TrackMark.UpdateMesh", Profiler.Frame.Client);
    

    /// <summary>
    /// One point of the track: its world center, the side direction stored as the mesh tangent, and
    /// the track length travelled up to it.
    /// </summary>
    private class TrackSegment
    {
        public Vector3 center;
        public Vector3 side;
        public float distance;
        /// <summary>
        /// Set on the last segment of a run before a restart, so that no line joins it to the
        /// segment created after it.
        /// </summary>
        public bool tail;
        public float creationTime;
        /// <summary>
        /// Whether the local player could see this point; written into the x channel of its
        /// opacities.
        /// </summary>
        public bool isDiscovered;

        /// <summary>
        /// Alive for trackMarkLifeTime seconds after creation; e.g. created at 10 with a lifetime
        /// of 30, it is alive while Time.time is below 40.
        /// </summary>
        public bool isAlive {
            get {
                return creationTime + GameParams.EffectParams.trackMarkLifeTime > Time.time;
            }
        }

        /// <summary>
        /// Texture V from the running distance; e.g. distance 8 and width 1 give 8 / 1 / 4 = 2, so
        /// V grows by one for every four track widths travelled.
        /// </summary>
        public float GetV(float width)
        {
            return distance / width / 4.0f;
        }
    }
    

    //
    //  Params
    //

    internal TrackMarkType trackType;


    //
    //  Dynamic attributes
    //

    internal Mesh mesh;
    internal Material material;
    internal MaterialPropertyBlock materialProperties;
    /// <summary>
    /// Read by ClientUpdate each frame; a change from false to true starts a new run of segments.
    /// </summary>
    internal bool emit;
    /// <summary>
    /// World-space box used for frustum culling; it grows as segments are added and only shrinks in
    /// RecalculateBounds.
    /// </summary>
    internal Bounds bounds;


    //
    //  State
    //

    private bool autoDestroy;
    
    /// <summary>
    /// Set by a direction reversal, by emit turning on, or when fewer than two segments remain;
    /// consumed by the next emitting ClientUpdate.
    /// </summary>
    private bool needsRestart;
    private bool droppedSinceLastRecalculate;
    private float lastRecalculateTime;

    private float width = 1.0f;
    /// <summary>
    /// Square of the 5-unit segment length limit, so it can be compared with sqrMagnitude.
    /// </summary>
    private float maxSegmentLengthSqr = 25.0f;

    /// <summary>
    /// Flips on each detected reversal; decides which way the side vector points and on which side
    /// the first segment of a run is placed.
    /// </summary>
    private bool movingForward = true;
    private bool lastEmit;
    private List<TrackSegment> trackSegments = new List<TrackSegment>();

    // unit's mesh
    private List<Vector3> trackVertices = new List<Vector3>();
    private List<Vector4> trackTangents = new List<Vector4>();
    private List<Vector2> trackUVs = new List<Vector2>();
    private List<Color32> trackColors = new List<Color32>();
    private List<int> trackIndices = new List<int>();
    
    // track's mesh
    private List<Vector4> trackOpacities = new List<Vector4>();


    /// <summary>
    /// The mesh is created in Init and owned by this component, so it is released with it.
    /// </summary>
    private void OnDestroy()
    {
        Destroy(mesh);
    }


    /// <summary>
    /// Must run before ClientUpdate, which relies on mesh and materialProperties existing. The
    /// material is null for TrackMarkType.None, and the manager then skips drawing.
    /// </summary>
    internal void Init(float width, TrackMarkType trackType)
    {
        this.width = width;
        this.trackType = trackType;
        
        material = MonoBehaviourSingleton<TrackMarkManager>.instance.GetTrackMarkMaterial(trackType);
        materialProperties = new MaterialPropertyBlock();
        materialProperties.SetFloat("_TrackWidth", width);
        
        mesh = new Mesh();
        mesh.name = "TrackMark mesh";

        bounds = new Bounds(transform.position, Vector3.zero);

        if (emit)
        {
            // create initial track (2 segments need to always exist)
            CreateInitialSegments();
        }
    }


    /// <summary>
    /// Stops adding segments and lets the track fade; once its second segment expires,
    /// DropFadedSegments asks the manager to destroy it. Reparenting keeps the world position but
    /// stops the track from moving with its former parent.
    /// </summary>
    internal void DetachAndStop()
    {
        emit = false;
        autoDestroy = true;
        // put to temp store to get it out of the way
        transform.parent = MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform;
    }


    internal void RequestRestart()
    {
        needsRestart = true;
    }


    /// <summary>
    /// Places a start segment initialSegmentLength behind the transform and a second one at the
    /// transform; e.g. moving forward at the origin facing +z gives (0,0,-0.2) and (0,0,0). The
    /// second becomes the current segment.
    /// </summary>
    private void CreateInitialSegments()
    {
        Vector3 offset = (movingForward ? -1 : 1) * initialSegmentLength * transform.forward;
        AddSegment(transform.position + offset, true);
        AddSegment(transform.position);

        UpdateCurrentSegment();
    }

    /// <summary>
    /// Appends the segment to every parallel list at the same index. A start segment adds no line
    /// and skips the rebuild; the non-start AddSegment that follows it in CreateInitialSegments
    /// rebuilds the mesh.
    /// </summary>
    private void AddSegment(Vector3 pos, bool start=false)
    {
        TrackSegment segment = new TrackSegment();
        trackSegments.Add(segment);
        int index = trackSegments.Count - 1;
        
        // track segments
        segment.center = pos;
        segment.side = (movingForward ? transform.right : -transform.right);
        segment.distance = GetSegmentDistance(index);
        segment.creationTime = Time.time;
        // Points the local player cannot see start undiscovered and are revealed later by
        // DiscoverSegments.
        segment.isDiscovered = MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByLocalPlayer(pos);
        
        // track mesh
        if (!start)
        {
            // Each line joins the previous segment to this one; e.g. the third segment adds the
            // pair 1, 2.
            trackIndices.Add(index - 1);
            trackIndices.Add(index);
        }
        
        // unit's mesh
        trackVertices.Add(segment.center);
        trackTangents.Add(new Vector4(segment.side.x, segment.side.y, segment.side.z, -1));
        trackUVs.Add(new Vector2(0, segment.GetV(width)));
        trackColors.Add(MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceEffectMix(segment.center));
        
        trackOpacities.Add(GetSegmentOpacities(index));
        
        // bounds
        bounds.Encapsulate(pos);

        if (!start)
            UpdateMesh();
    }
    
    /// <summary>
    /// Moves the last segment to the transform and rewrites its list entries without rebuilding the
    /// mesh; the shader gets its current values through the _CurrentSegment properties. Bounds keep
    /// only the point where this segment was added.
    /// </summary>
    private void UpdateCurrentSegment()
    {
        profileUpdateCurrentSegment.Begin();
        
        int lastIndex = trackSegments.Count - 1;
        
        TrackSegment segment = trackSegments[lastIndex];
        
        // segment's data
        segment.center = transform.position;
        segment.side = (movingForward ? transform.right : -transform.right);
        segment.distance = GetSegmentDistance(lastIndex);
        
        // unit's mesh
        trackVertices[lastIndex] = segment.center;
        trackTangents[lastIndex] = new Vector4(segment.side.x, segment.side.y, segment.side.z, -1);
        trackUVs[lastIndex] = new Vector2(0, segment.GetV(width));
        trackColors[lastIndex] = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceEffectMix(segment.center);
        
        // track mesh
        trackOpacities[lastIndex] = GetSegmentOpacities(lastIndex);
        
        // material properties
        materialProperties.SetVector("_CurrentSegmentPosition", trackVertices[lastIndex]);
        materialProperties.SetVector("_CurrentSegmentTangent", trackTangents[lastIndex]);
        materialProperties.SetVector("_CurrentSegmentUV", trackUVs[lastIndex]);
        materialProperties.SetColor("_CurrentSegmentColor", trackColors[lastIndex]);
        materialProperties.SetVector("_CurrentSegmentOpacities", trackOpacities[lastIndex]);

        // bounds
        // don't update bounds
        
        profileUpdateCurrentSegment.End();
    }


    /// <summary>
    /// Cumulative track length; e.g. a previous distance of 3 and centers 2 apart give 5, and the
    /// first segment gives 0. The previous segment's distance must already be set.
    /// </summary>
    private float GetSegmentDistance(int index)
    {
        if (index > 0)
        {
            TrackSegment segment = trackSegments[index];
            TrackSegment prevSegment = trackSegments[index - 1];
            return prevSegment.distance + (segment.center - prevSegment.center).magnitude;
        }

        return 0.0f;
    }

    /// <summary>
    /// x is 1 when discovered, y and z are the surface's diffuse and normal damping, w is the
    /// creation time. Snow tracks on terrain that is not snow get zero damping.
    /// </summary>
    private Vector4 GetSegmentOpacities(int index)
    {
        TrackSegment segment = trackSegments[index];
        var surfaceType = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(segment.center, true);
        float trackDampingDiffuse, trackDampingNormal;
        if (trackType == TrackMarkType.Snow && surfaceType.terrain != SurfaceTypes.TerrainType.Snow)
        {
            trackDampingDiffuse = 0.0f;
            trackDampingNormal = 0.0f;
        }
        else
        {
            trackDampingDiffuse = surfaceType.trackDampingDiffuse;
            trackDampingNormal = surfaceType.trackDampingNormal;
        }
        return new Vector4(segment.isDiscovered ? 1 : 0, trackDampingDiffuse, trackDampingNormal, segment.creationTime);
    }


    /// <summary>
    /// When not emitting, only faded segments are trimmed, so a stopped track still fades out and
    /// can be destroyed.
    /// </summary>
    internal void ClientUpdate()
    {
        if (!emit)
        {
            lastEmit = emit;
            
            DropFadedSegments();
            return;
        }

        // A rising edge of emit, or fewer than two segments, starts a new run.
        if (emit && !lastEmit || trackSegments.Count < 2)
        {
            RequestRestart();
        }
        lastEmit = emit;

        if (needsRestart)
            Restart();
        
        // DropFadedSegments returns true only after queuing this track's destruction, so nothing
        // more is done then.
        bool wasDirty = DropFadedSegments();
        if (wasDirty)
            return;
       
        if (trackSegments.Count < 2)
        {
            Debug.LogError("TrackMark: trackSegments.count < 2 in ClientUpdate() where it shouldn't.", this);
            return;
        }
        
        TrackSegment lastSegment = trackSegments[trackSegments.Count - 1];
        TrackSegment penLastSegment = trackSegments[trackSegments.Count - 2];
        Vector3 positionDelta = transform.position - lastSegment.center;
        
        if (positionDelta.sqrMagnitude < Mathf.Epsilon) // this happens on pause
            return;
        
        // The previous segment's direction; a dot product with the forward vector below -0.01
        // while moving forward, or above 0.01 while reversing, counts as turning around.
        Vector3 segmentDelta = lastSegment.center - penLastSegment.center;
        
        // check if we're gonna turn around
        if (movingForward && Vector3.Dot(transform.forward, segmentDelta) < -0.01f ||
            !movingForward && Vector3.Dot(transform.forward, segmentDelta) > 0.01f)
        {
            movingForward = !movingForward;
            // The restart on the next update ends this run with a tail, so forward and reverse
            // runs are not joined.
            RequestRestart();
            return;
        }

        UpdateCurrentSegment();
        
        // create new segment if... needed    
        if (segmentDelta.sqrMagnitude > maxSegmentLengthSqr ||
            Mathf.Abs(Kite.Vec2.DirToAngle(lastSegment.side)
                - Kite.Vec2.DirToAngle(penLastSegment.side)) > maxSegmentAngle)
        {
            // The new current segment starts where the frozen one ends, at the transform.
            AddSegment(lastSegment.center);
        }
    }

    /// <summary>
    /// Called when visibility changed; sets only the x channel for newly visible segments and
    /// rebuilds the mesh once if any changed.
    /// </summary>
    internal void DiscoverSegments()
    {
        bool anyDiscovered = false;
        for (int i = 0, n = trackSegments.Count; i < n; i++)
        {
            TrackSegment segment = trackSegments[i];
            if (!segment.isDiscovered && MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByLocalPlayer(segment.center))
            {
                segment.isDiscovered = true;
                trackOpacities[i] = new Vector4(1, trackOpacities[i].y, trackOpacities[i].z, trackOpacities[i].w);
                anyDiscovered = true;
            }
        }
        
        if (anyDiscovered)
            UpdateMesh();
    }
    
    /// <summary>
    /// Ends the current run by marking its last segment as a tail and starts a fresh pair after it;
    /// older segments remain until they fade.
    /// </summary>
    private void Restart()
    {
        needsRestart = false;

        if (trackSegments.Count > 0)
            trackSegments[trackSegments.Count - 1].tail = true;

        CreateInitialSegments();
    }
    
    
    /// <summary>
    /// The oldest segment goes only while the second has expired and more than two remain, so a
    /// line is dropped once both of its ends are past their lifetime. Returns true only after
    /// queuing destruction.
    /// </summary>
    private bool DropFadedSegments()
    {
        bool wasDirty = false;
        
        while (trackSegments.Count > 2 && !trackSegments[1].isAlive)
        {
            DropOldestSegment();
            wasDirty = true;
        }

        if (wasDirty)
            UpdateMesh();
        
        if (autoDestroy)
        {
            // A detached track is destroyed once fewer than two segments remain or the second has
            // expired.
            if (trackSegments.Count < 2 || !trackSegments[1].isAlive)
            {
                MonoBehaviourSingleton<TrackMarkManager>.instance.DestroyTrackMark(this);
                return true; // Destroy() queued, no use doing anything else
            }
        }
        
        // Drops never shrink the bounds directly; rebuilds are spaced out, e.g. a rebuild at 20
        // means none before 25.
        if (droppedSinceLastRecalculate && Time.time > lastRecalculateTime + minTimeBetweenRecalculateBounds)
            RecalculateBounds();

        return false;
    }

    /// <summary>
    /// Removes segment 0 from every list and shifts the remaining indices down by one. If segment 0
    /// is not a tail, the first index pair is its line to segment 1 and goes too; after a tail,
    /// segment 1 is a start segment with no such line.
    /// </summary>
    private void DropOldestSegment()
    {
        if (!trackSegments[0].tail)
            trackIndices.RemoveRange(0, 2);

        for (int i = 0, n = trackIndices.Count; i < n; i++)
            trackIndices[i] = trackIndices[i] - 1;

        trackSegments.RemoveAt(0);
        
        trackVertices.RemoveAt(0);
        trackTangents.RemoveAt(0);
        trackUVs.RemoveAt(0);
        trackColors.RemoveAt(0);

        trackOpacities.RemoveAt(0);
        
        droppedSinceLastRecalculate = true;
    }


    private void RecalculateBounds()
    {
        profileRecalculateBounds.Begin();

        bounds.center = transform.position;
        bounds.size = Vector3.zero;
        foreach (TrackSegment segment in trackSegments)
        {
            bounds.Encapsulate(segment.center);
        }

        droppedSinceLastRecalculate = false;
        lastRecalculateTime = Time.time;
        
        profileRecalculateBounds.End();
    }
    
    
    // optimization note: drawing this direct from data might be faster?
    private void UpdateMesh()
    {
        // Clearing first lets a smaller vertex count be set without conflicting with the old
        // indices; the opacity vectors are stored in UV channel 1.
        profileUpdateMesh.Begin();
        
        mesh.Clear();

        mesh.SetVertices(trackVertices);
        mesh.SetTangents(trackTangents);
        mesh.SetUVs(0, trackUVs);
        mesh.SetUVs(1, trackOpacities);
        mesh.SetColors(trackColors);

        mesh.SetIndices(trackIndices.ToArray(), MeshTopology.Lines, 0);
        
        // Index of the last vertex, the one UpdateCurrentSegment changes without a rebuild.
        materialProperties.SetFloat("_CurrentSegmentIndex", trackVertices.Count - 1);
        
        profileUpdateMesh.End();
    }
    
    
    /// <summary>
    /// None has no material in TrackMarkManager, so such a track is not drawn.
    /// </summary>
    public enum TrackMarkType
    {
        None,
        Chain,
        Wheel,
        DoubleWheel,
        Foot,
        Mud,
        Snow,
        FootDeepSnow,
    }
}
