/*
 * Keeps the list of track marks, updates them once per client frame and draws their meshes into
 * the deferred GBuffer. ClientUpdate refreshes discovery when visibility changed, then lets each
 * track extend or fade, then records the draws. Each camera gets its own CommandBuffer, attached
 * before reflections and cleared and refilled on later calls, writing to the albedo and normal
 * targets with the camera's depth. Material and width are chosen by track type, with snow variants
 * for vehicle tracks while snow is enabled.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;


public class TrackMarkManager : MonoBehaviourSingleton<TrackMarkManager> {
    
    public TrackMarkMaterialCollection materials;

    
    // track performance of these
    private static Profiler.Section profileDiscoverTrackMarkSegments = new Profiler.Section(
        "TrackMarkManager.DiscoverTrackMarkSegments", Profiler.Frame.Client);
    
    private static Profiler.Section profileUpdateTrackMarks = new Profiler.Section(
        "TrackMarkManager.UpdateTrackMarks", Profiler.Frame.Client);

    private static Profiler.Section profileDrawTracks = new Profiler.Section(
        "TrackMarkManager.DrawTracks", Profiler.Frame.Client);
    
    private static Profiler.Section profileClientUpdateDrawMesh = new Profiler.Section(
        "TrackMarkManager.ClientUpdate/DrawMesh", Profiler.Frame.Client);
    
    
    // TrackMarks lifecycle
    private List<TrackMark> trackMarks = new List<TrackMark>();
    
    // GBuffer's albedo and normals to draw track marks to
    private readonly RenderTargetIdentifier[] gbuffer0and2 = {
        BuiltinRenderTextureType.GBuffer0,
        BuiltinRenderTextureType.GBuffer2
    };
    
    // command buffers lifecycle
    private Dictionary<Camera, CommandBuffer> cameras = new Dictionary<Camera, CommandBuffer>();


    /// <summary>
    /// Creates the track on its own GameObject at the attach point. Wheel and DoubleWheel tracks
    /// hang from the attach point's parent, every other type from the attach point itself. The
    /// returned track adds segments only once its emit flag is set.
    /// </summary>
    internal TrackMark CreateTrackMark(UnitPrototype unitPrototype, Transform attach, TrackMark.TrackMarkType trackType)
    {
        GameObject gameObject = new GameObject("TrackMark");
        gameObject.transform.position = attach.position;
        gameObject.transform.rotation = attach.rotation;
        if (trackType == TrackMark.TrackMarkType.Wheel || trackType == TrackMark.TrackMarkType.DoubleWheel)
        {
            gameObject.transform.parent = attach.parent;
        }
        else
        {
            gameObject.transform.parent = attach;
        }

        TrackMark track = gameObject.AddComponent<TrackMark>();
        track.Init(GetTrackMarkWidth(unitPrototype, trackType), trackType);

        AddTrackMark(track);

        return track;
    }

    /// <summary>
    /// Removing first keeps a track from being listed twice.
    /// </summary>
    private void AddTrackMark(TrackMark track)
    {
        trackMarks.Remove(track);
        trackMarks.Add(track);
    }

    /// <summary>
    /// Unlists the track before destroying its GameObject; TrackMark.OnDestroy then releases the
    /// mesh.
    /// </summary>
    internal void DestroyTrackMark(TrackMark track)
    {
        trackMarks.Remove(track);
        Destroy(track.gameObject);
    }


    /// <summary>
    /// Chain, Wheel and DoubleWheel switch to snow materials while WeatherControl.enableSnow is
    /// set; None gets null.
    /// </summary>
    internal Material GetTrackMarkMaterial(TrackMark.TrackMarkType type)
    {
        switch (type)
        {
            case TrackMark.TrackMarkType.Chain:
                return MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow ? materials.tankTrackSnow : materials.tankTrack;
            case TrackMark.TrackMarkType.Wheel:
                return MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow ? materials.wheelMarkSnow : materials.wheelMark;
            case TrackMark.TrackMarkType.DoubleWheel:
                return MonoBehaviourSingletonEditMode<WeatherControl>.Instance.enableSnow ? materials.doubleWheelMarkSnow : materials.doubleWheelMark;
            case TrackMark.TrackMarkType.Foot:
                return materials.footPrint;
            case TrackMark.TrackMarkType.FootDeepSnow:
                return materials.footPrintDeepSnow;
            case TrackMark.TrackMarkType.Mud:
                return materials.deepMudTrace;
            case TrackMark.TrackMarkType.Snow:
                return materials.deepSnowTrace;
            default:
                return null;
        }
    }
    
    /// <summary>
    /// Width passed to TrackMark.Init; e.g. a vehicle trackWidth of 1 gives 1 * 8.421053 / 4 ≈
    /// 2.105, and a unitSize of 5 gives 4 for Mud or Snow.
    /// </summary>
    private static float GetTrackMarkWidth(UnitPrototype unitPrototype, TrackMark.TrackMarkType type)
    {
        switch (type)
        {
            case TrackMark.TrackMarkType.Chain:
            case TrackMark.TrackMarkType.Wheel:
            case TrackMark.TrackMarkType.DoubleWheel:
                return unitPrototype.feedback.trackWidth * 8.421053f / 4f;
            case TrackMark.TrackMarkType.Foot:
            case TrackMark.TrackMarkType.FootDeepSnow:
                return 1.0526316f;
            case TrackMark.TrackMarkType.Mud:
            case TrackMark.TrackMarkType.Snow:
                return unitPrototype.unitSize * 0.8f;
            default:
                return 1.0f;
        }
    }


    private void OnDisable()
    {
        foreach (KeyValuePair<Camera, CommandBuffer> pair in cameras)
        {
            if (pair.Key)
            {
                // Command buffers are unhooked from cameras that still exist. The dictionary is
                // emptied, so a later DrawTracks creates and attaches fresh buffers.
                pair.Key.RemoveCommandBuffer(CameraEvent.BeforeReflections, pair.Value);
            }
        }
        cameras.Clear();
    }
    
    
    internal void ClientUpdate()
    {
        // from TrackMark
        Shader.SetGlobalFloat("_TrackMarkSegmentLifeTime", GameParams.EffectParams.trackMarkLifeTime);
        
        // Discovery only needs checking on frames where visibility changed.
        if (MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.updatedThisFrame)
        {
            profileDiscoverTrackMarkSegments.Begin();
            DiscoverTrackMarkSegments();
            profileDiscoverTrackMarkSegments.End();
        }
        
        profileUpdateTrackMarks.Begin();
        UpdateTrackMarks();
        profileUpdateTrackMarks.End();
        
        profileDrawTracks.Begin();
        DrawTracks();
        profileDrawTracks.End();
    }
    
    internal void ClientUpdateWhenPaused()
    {
        // draws again in case the user changed the graphics settings
        profileDrawTracks.Begin();
        DrawTracks();
        profileDrawTracks.End();
    }

    
    // discover dug segments
    private void DiscoverTrackMarkSegments()
    {
        foreach (TrackMark trackMark in trackMarks)
        {
            trackMark.DiscoverSegments();
        }
    }
    
    // update length, trim fading tail
    private void UpdateTrackMarks()
    {
        // Iterates backwards because a track's ClientUpdate can call DestroyTrackMark, which
        // removes it from this list; entries Unity has destroyed compare equal to null and are
        // removed here.
        for (int i = trackMarks.Count - 1; i >= 0; i--)
        {
            if (trackMarks[i] != null)
            {
                trackMarks[i].ClientUpdate();
            }
            else
            {
                trackMarks.Remove(trackMarks[i]);
            }
        }
    }

    private void DrawTracks()
    {
        Camera curCamera = Camera.current;
        // Without a current camera there is no camera to attach the commands to.
        if (!curCamera)
        {
            return;
        }
        
        // main does not render to GBuffer
        if (curCamera == CameraControl.main && CameraControl.main3D)
        {
            curCamera = CameraControl.main3D;
        }
        
        // drawable mesh collection
        CommandBuffer commandBuffer = null;
        // Buffers are refilled on each call; a new camera gets one attached at
        // CameraEvent.BeforeReflections, which OnDisable detaches.
        if (cameras.ContainsKey(curCamera))
        {
            commandBuffer = cameras[curCamera];
            commandBuffer.Clear();
        }
        else
        {
            commandBuffer = new CommandBuffer();
            commandBuffer.name = "Track marks";
            cameras[curCamera] = commandBuffer;
            curCamera.AddCommandBuffer(CameraEvent.BeforeReflections, commandBuffer);
        }
        // Albedo and normals are bound as two color targets, with the camera's own depth.
        commandBuffer.SetRenderTarget(gbuffer0and2, BuiltinRenderTextureType.CameraTarget);
        
        // collect a collection of Meshes we want to draw
        foreach (TrackMark item in trackMarks)
        {
            // Tracks with no mesh or no material, such as type None, are skipped.
            if (!item.mesh || !item.material)
            {
                continue;
            }
            // Culling uses the main camera's frustum for every camera; a track is drawn only when
            // CheckBounds returns a value below 1.
            if (MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum.CheckBounds(item.bounds) < 1)
            {
                profileClientUpdateDrawMesh.Begin();
                // Vertices are already in world space, so the identity matrix is used; shader pass
                // -1 draws all passes, and the track's property block carries its per-track
                // values.
                commandBuffer.DrawMesh(item.mesh, Matrix4x4.identity, item.material, 0, -1, item.materialProperties);
                profileClientUpdateDrawMesh.End();
            }
        }
    }
    

    /// <summary>
    /// Serializable so the materials can be assigned on the manager in the inspector.
    /// </summary>
    [Serializable]
    public class TrackMarkMaterialCollection {
        public Material tankTrack;
        public Material tankTrackSnow;
        public Material wheelMark;
        public Material wheelMarkSnow;
        public Material doubleWheelMark;
        public Material doubleWheelMarkSnow;
        public Material footPrint;
        public Material footPrintDeepSnow;
        public Material deepMudTrace;
        public Material deepSnowTrace;
    }
}
