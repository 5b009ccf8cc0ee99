/*
 * Keeps a server-side camera state (position, angle, zoom) that ServerUpdate advances once per
 * tick from GameLogic's elapsed time. Zoom and turn run as independent timed interpolations next
 * to one movement mode. That mode is a straight move to a point, a lead-in followed by stepping
 * along a named spline, or tracking the follow position of the units in CameraControl's target
 * list. Each timed action stores a start time, an end time and an optional callback, which is
 * cleared and then invoked once the end time has passed. A teleport runs on top of the active
 * mode, queuing fade events and snapping position, and optionally angle and zoom, partway through
 * its span.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

internal class ServerCamera
{
  /// <summary>
  /// Seconds from the teleport start to the snap, and again from the snap to the full-fade-end
  /// event; with the black duration the whole teleport spans 1.5 s.
  /// </summary>
  internal const float teleportFadeDuration = 0.5f;
  private const float teleportFullBlackDuration = 0.5f;

  internal Vector3 position = Vector3.zero;
  internal float angle;
  internal float zoom = 1.0f;
  /// <summary>
  /// Copies taken at the start of each ServerUpdate, so they hold the previous tick's values; the
  /// teleport snap overwrites them with the snapped values.
  /// </summary>
  internal Vector3 lastPosition = Vector3.zero;
  internal float lastAngle;
  internal float lastZoom = 1.0f;

  private enum Mode
  {
    Manual,
    MoveToPoint,
    MoveOnPath,
    Follow
  }

  /// <summary>
  /// float.MinValue as an end time means no transition is running: any current time is later, so
  /// the update takes its finished branch.
  /// </summary>
  private float zoomStartTime = float.MinValue;
  private float zoomEndTime = float.MinValue;
  private float zoomStartValue = 1.0f;
  private float zoomTargetValue = 1.0f;
  private ServerCameraDelegate zoomCompleteDelegate = null;

  internal delegate void ServerCameraDelegate();

  private float turnStartTime = float.MinValue;
  private float turnEndTime = float.MinValue;
  private float turnStartValue = 0.0f;
  private float turnTargetValue = 0.0f;
  private ServerCameraDelegate turnCompleteDelegate = null;

  internal bool areUnitsVisibleOutsideOfLevelLimits = false;
  internal bool isAllEnemyUnitVisible = false;

  /// <summary>
  /// Set by MoveToPoint, MoveOnPath and the follow methods and not reset when an action finishes,
  /// so a finished mode keeps taking its early-return branch each tick.
  /// </summary>
  private ServerCamera.Mode mode = Mode.Manual;

  
  private float moveStartTime = float.MinValue;
  private float moveArriveTime = float.MinValue;

  private Vector3 moveStartPosition = Vector3.zero;
  private Vector3 moveTargetPosition = Vector3.zero;
  private ServerCameraDelegate moveArriveDelegate = null;

  private SplineData movePath = null;
  private float moveOnPathStartTime = float.MinValue;
  private float moveOnPathSplineStartTime = float.MinValue;
  private float moveOnPathArriveTime = float.MinValue;
  private Vector3 moveOnPathStartPosition = Vector3.zero;
  private ServerCameraDelegate pathStartDelegate = null;
  private ServerCameraDelegate pathCompleteDelegate = null;
  
  private float followStartTime = float.MinValue;
  private float followArriveTime = float.MinValue;
  private Vector3 followStartPosition = Vector3.zero;
  private ServerCameraDelegate followArriveDelegate = null;
  
  private bool isTeleporting = false;
  internal Vector3 teleportTargetPos = Vector3.zero;
  internal bool teleportTargetAngleSpecified = false;
  private float teleportTargetAngle = 0.0f;
  internal bool teleportTargetZoomSpecified = false;
  private float teleportTargetZoom = 1.0f;
  private ServerCameraDelegate teleportDelegate = null;
  private float teleportStartTime = 0;
  /// <summary>
  /// One flag per teleport stage so each stage's event is queued only once; TeleportTo clears them
  /// all.
  /// </summary>
  private bool[] teleportEventSent = new bool[4];

  /// <summary>
  /// List owned by CameraControl; the follow methods write into it, so CameraControl sees the same
  /// units.
  /// </summary>
  private List<Unit> followedUnits
  {
    get
    {
      return MonoBehaviourSingleton<CameraControl>.instance.targetUnits;
    }
  }

  /// <summary>
  /// Read from CameraControl on every access, so Follow mode chases a point that can move between
  /// ticks.
  /// </summary>
  private Vector3 followPosition
  {
    get
    {
      return MonoBehaviourSingleton<CameraControl>.instance.followPosition;
    }
  }

  internal void ServerUpdate()
  {
    lastPosition = position;
    lastZoom = zoom;
    lastAngle = angle;

    UpdateZoom();
    UpdateTurn();

    switch (mode)
    {
      case Mode.MoveToPoint:
        UpdateMoveToPoint();
        break;
      case Mode.MoveOnPath:
        UpdateMoveOnPath();
        break;
      case Mode.Follow:
        UpdateFollow();
        break;
      case Mode.Manual:
      default:
        break;
    }

    // Runs after the mode update, so on the snap tick the teleport position overrides whatever the
    // mode just wrote.
    if (isTeleporting)
    {
      UpdateTeleport();
    }
  }

  /// <summary>
  /// Starts from the current zoom and replaces any running zoom and its pending callback. Example:
  /// zoom 1, target 3, transitionTime 2 at time 10 gives zoom 2 at time 11 and exactly 3 once time
  /// passes 12.
  /// </summary>
  internal void ZoomTo(float targetValue, float transitionTime = 0f, ServerCameraDelegate completitionDelegate = null)
  {
    zoomStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
    zoomEndTime = zoomStartTime + transitionTime;
    zoomStartValue = zoom;
    zoomTargetValue = targetValue;
    zoomCompleteDelegate = completitionDelegate;
  }
  /// <summary>
  /// The next UpdateZoom keeps the current zoom and still invokes a pending completion callback.
  /// </summary>
  internal void StopZooming()
  {
    zoomEndTime = float.MinValue;
  }

  private void UpdateZoom()
  {
    float timeNow = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

    if (timeNow > zoomEndTime) // no more zooming
    {
      // Only a transition that ran snaps to the target; after StopZooming the end time is
      // float.MinValue and the zoom is kept where it stopped.
      if (zoomEndTime > zoomStartTime)
      {
        zoom = zoomTargetValue;
        zoomEndTime = float.MinValue;
      }
      if (zoomCompleteDelegate != null)
      {
        // Cleared before the call so that a callback starting a new zoom keeps the callback it
        // installs.
        ServerCameraDelegate tmpDelegate = zoomCompleteDelegate;
        zoomCompleteDelegate = null;
        tmpDelegate();
      }
      return; 
    }
    
    float overallTime = zoomEndTime - zoomStartTime;
    // Mathf.Lerp clamps t to 0..1; a zero-length transition uses t = 1 directly, avoiding a
    // division by zero.
    float t = overallTime > 0.0f ? (timeNow - zoomStartTime) / overallTime : 1.0f;
    zoom = Mathf.Lerp(zoomStartValue, zoomTargetValue, t);
  }
  /// <summary>
  /// Same scheme as ZoomTo, starting from the current angle; the angle is interpolated as a plain
  /// number between start and target.
  /// </summary>
  internal void TurnTo(float targetAngle, float transitionTime = 0f, ServerCameraDelegate completitionDelegate = null)
  {
    turnStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
    turnEndTime = turnStartTime + transitionTime;
    turnStartValue = angle;
    turnTargetValue = targetAngle;
    turnCompleteDelegate = completitionDelegate;
  }
  internal void StopTurning()
  {
    turnEndTime = float.MinValue;
  }

  private void UpdateTurn()
  {
    float timeNow = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

    if (timeNow > turnEndTime) // no more turning
    {
      if (turnEndTime > turnStartTime)
      {
        angle = turnTargetValue;
        turnEndTime = float.MinValue;
      }
      if (turnCompleteDelegate != null)
      {
        ServerCameraDelegate tmpDelegate = turnCompleteDelegate;
        turnCompleteDelegate = null;
        tmpDelegate();
      }
      return;
    }

    float overallTime = turnEndTime - turnStartTime;
    float t = overallTime > 0.0f ? (timeNow - turnStartTime) / overallTime : 1.0f;

    angle = Mathf.Lerp(turnStartValue, turnTargetValue, t);
  }
  
  /// <summary>
  /// Vector3.Lerp clamps t, so the position holds at the target after arrival until the finished
  /// branch fires the callback.
  /// </summary>
  internal void MoveToPoint(Vector3 targetPos, float transitionTime, ServerCameraDelegate arriveDelegate = null)
  {
    mode = Mode.MoveToPoint;
    moveStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
    moveArriveTime = moveStartTime + transitionTime;
    moveStartPosition = position;
    moveTargetPosition = targetPos;
    moveArriveDelegate = arriveDelegate;
  }

  private void UpdateMoveToPoint()
  {
    float timeNow = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

    if (timeNow > moveArriveTime) // arrived at point
    {
      // After StopMoving the arrival time is float.MinValue, so the position stays where the move
      // was halted while the callback still runs.
      if (moveArriveTime > moveStartTime)
      {
        position = moveTargetPosition;
        moveArriveTime = float.MinValue;
      }
      if (moveArriveDelegate != null)
      {
        ServerCameraDelegate tmpDelegate = moveArriveDelegate;
        moveArriveDelegate = null;
        tmpDelegate();
      }
      return;
    }

    float overallTime = moveArriveTime - moveStartTime;
    float t = overallTime > 0.0f ? (timeNow - moveStartTime) / overallTime : 1.0f;

    position = Vector3.Lerp(moveStartPosition, moveTargetPosition, t);
  }

  /// <summary>
  /// Schedules three time points: now, the spline start after transitionTime, and arrival
  /// timeOnPath later. The lead-in starts from CameraControl's position rather than this camera's
  /// position field, and the update uses the returned path directly, so pathName has to resolve to
  /// a path.
  /// </summary>
  internal void MoveOnPath(string pathName, float transitionTime, float timeOnPath, ServerCameraDelegate startPathDelegate = null, ServerCameraDelegate completePathDelegate = null)
  {
    mode = Mode.MoveOnPath;
    movePath = MonoBehaviourSingleton<GameLogic>.instance.GetPath(pathName);
    moveOnPathStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
    moveOnPathSplineStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime + transitionTime;
    moveOnPathArriveTime = moveOnPathSplineStartTime + timeOnPath;
    moveOnPathStartPosition = (Vector3)MonoBehaviourSingleton<CameraControl>.instance.position;
    this.pathStartDelegate = startPathDelegate;
    this.pathCompleteDelegate = completePathDelegate;
  }

  private void UpdateMoveOnPath()
  {
    float timeNow = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

    // StopMoving also lands here, because the arrival time becomes float.MinValue; later ticks
    // return here and leave the position at the last vertebra reached.
    if (timeNow > moveOnPathArriveTime) // arrived
    {
      if (pathCompleteDelegate != null)
      {
        ServerCameraDelegate tmpDelegate = pathCompleteDelegate;
        pathCompleteDelegate = null;
        tmpDelegate();
      }
      return;
    }
    if (timeNow < moveOnPathSplineStartTime) // go to spline starting position
    {
      // Lead-in phase: lerps from the recorded start position to the spline's first vertebra over
      // transitionTime.
      float transitionTime = moveOnPathSplineStartTime - moveOnPathStartTime;
      float t = transitionTime > 0.0f ? (timeNow - moveOnPathStartTime) / transitionTime : 1.0f;

      Vector3 posOnSpline = movePath.GetVertebra(0).point;
      position = Vector3.Lerp(moveOnPathStartPosition, posOnSpline, t);
    }
    else // walk on spline
    {
      // Fires on the first tick at or after the spline start time; a tick that jumps straight past
      // arrival takes the branch above and skips it.
      if (pathStartDelegate != null)
      {
        ServerCameraDelegate tmpDelegate = pathStartDelegate;
        pathStartDelegate = null;
        tmpDelegate();
      }
      float thirdPartTime = moveOnPathArriveTime - moveOnPathSplineStartTime;
      // Progress maps to a vertebra index by rounding. Example: 10 vertebrae and progress 0.34
      // give index 3, and progress of 0.95 or more gives 10, equal to the count. When the lookup
      // yields null the position keeps its previous value.
      float progress = thirdPartTime > 0.0f ? (timeNow - moveOnPathSplineStartTime) / thirdPartTime : 1.0f;

      SplineData.Vertebra curVert = 
        movePath.GetVertebra(Mathf.RoundToInt(progress * movePath.GetVertebraCount()));
      if (curVert != null)
      {
        position = curVert.point;
      }
    }
  }

  /// <summary>
  /// Replaces the shared target list with the unit's client-side counterpart and blends from the
  /// current position.
  /// </summary>
  internal void FollowUnit(ServerUnit unit, float transitionTime, ServerCameraDelegate arriveDelegate = null)
  {
    mode = Mode.Follow;
    UnfollowUnits();
    followedUnits.Add(unit.clientUnit);
    followStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
    followArriveTime = followStartTime + transitionTime;
    followStartPosition = position;
    followArriveDelegate = arriveDelegate;
  }

  internal void FollowUnits(List<ServerUnit> units, float transitionTime, ServerCameraDelegate arriveDelegate = null)
  {
    mode = Mode.Follow;
    UnfollowUnits();

    foreach (ServerUnit unit in units)
    {
      followedUnits.Add(unit.clientUnit);
    }
    
    followStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
    followArriveTime = followStartTime + transitionTime;
    followStartPosition = position;
    followArriveDelegate = arriveDelegate;
  }

  internal void UnfollowUnits()
  {
    followedUnits.Clear();
  }

  /// <summary>
  /// Blends from the position at follow start toward the live follow position; once t reaches 1 the
  /// clamp keeps the camera exactly on that point. The arrival callback does not end following.
  /// </summary>
  private void UpdateFollow()
  {
    if (followedUnits.Count <= 0) return;

    float timeNow = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

    if (timeNow > followArriveTime && followArriveDelegate != null) // arrived to the point
    {
      ServerCameraDelegate tmpDelegate = followArriveDelegate;
      followArriveDelegate = null;
      tmpDelegate();
    }

    // Checked again because the arrival callback may have cleared the followed units.
    if (followedUnits.Count <= 0) return;


    // After StopMoving the arrival time is float.MinValue, the total turns negative, t becomes 1
    // and the camera jumps onto the follow position.
    float transitionTotalTime = followArriveTime - followStartTime;
    float t = transitionTotalTime > 0.0f ? (timeNow - followStartTime) / transitionTotalTime : 1.0f;

    position = Vector3.Lerp(followStartPosition, followPosition, t);
  }
  /// <summary>
  /// Pushes every movement end time into the past; mode is left unchanged, and pending arrival or
  /// completion callbacks still run on the next tick.
  /// </summary>
  internal void StopMoving()
  {
    moveArriveTime = float.MinValue;
    moveOnPathArriveTime = float.MinValue;
    followArriveTime = float.MinValue;
  }

  /// <summary>
  /// A null angle or zoom leaves that value untouched at the snap. Calling again during a teleport
  /// restarts the schedule, clears the stage flags and queues another Start event.
  /// </summary>
  internal void TeleportTo(Vector3 targetPos, float? targetAngle = null, float? targetZoom = null, ServerCameraDelegate teleportDelegate = null)
  {
    isTeleporting = true;
    teleportTargetPos = targetPos;

    teleportTargetAngleSpecified = targetAngle.HasValue;
    if (teleportTargetAngleSpecified)
    {
      teleportTargetAngle = targetAngle.Value;
    }

    teleportTargetZoomSpecified = targetZoom.HasValue;
    if (teleportTargetZoomSpecified)
    {
      teleportTargetZoom = targetZoom.Value;
    }
    this.teleportDelegate = teleportDelegate;

    teleportStartTime = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;

    for (int i = 0; i < teleportEventSent.Length; i++)
    {
      teleportEventSent[i] = false;
    }
    MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCutsceneTeleportEvent(OnCutsceneTeleportEvent.Type.Start));
  }
  
  private void UpdateTeleport()
  {
    float timeNow = MonoBehaviourSingleton<GameLogic>.instance.elapsedTime;
    // Past 0.5 s comes the snap and FullFadeStart, past 1.0 s FullFadeEnd, past 1.5 s End. This
    // check returns first, so a tick that first lands past 1.5 s sends End without the snap stage,
    // and one spanning 0.5 and 1.0 s queues FullFadeEnd before FullFadeStart.
    if (timeNow > teleportStartTime + teleportFadeDuration + teleportFadeDuration + teleportFullBlackDuration)
    {
      if (!teleportEventSent[3])
      {
        MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCutsceneTeleportEvent(OnCutsceneTeleportEvent.Type.End));
        teleportEventSent[3] = true;
      }
      isTeleporting = false;
      return;
    }
    if (timeNow > teleportStartTime + teleportFadeDuration + teleportFadeDuration && !teleportEventSent[2])
    {
      MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCutsceneTeleportEvent(OnCutsceneTeleportEvent.Type.FullFadeEnd));
      teleportEventSent[2] = true;
    }
    if (timeNow > teleportStartTime + teleportFadeDuration && !teleportEventSent[1])
    {
      // Ends timed moves so a move-to-point or path update will not overwrite the snapped
      // position; Follow mode still pulls the camera onto the follow position afterwards.
      StopMoving();
      position = teleportTargetPos;
      lastPosition = position;
      if (teleportTargetAngleSpecified)
      {
        StopTurning();
        angle = teleportTargetAngle;
        lastAngle = angle;
      }
      if (teleportTargetZoomSpecified)
      {
        StopZooming();
        zoom = teleportTargetZoom;
        lastZoom = zoom;
      }
      if (teleportDelegate != null)
      {
        ServerCameraDelegate tmpDelegate = teleportDelegate;
        teleportDelegate = null;
        tmpDelegate();
      }
      MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnCutsceneTeleportEvent(OnCutsceneTeleportEvent.Type.FullFadeStart));
      teleportEventSent[1] = true;
    }
  }
}
