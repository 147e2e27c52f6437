using UnityEngine;
using UnityEngine.Rendering;

namespace Zenvatro;

/// <summary>
/// Turns the local player's gameplay camera toward a point, with its own
/// field of view, for the frames it is asked to. The turn is applied just
/// before the camera renders and undone right after, so the game's own
/// camera handling is left alone.
/// </summary>
internal static class HeldPlayerCamera
{
    /// <summary>
    /// Hooks the render pipeline's per-camera begin and end events.
    /// </summary>
    public static void Install()
    {
        RenderPipelineManager.beginCameraRendering += OnBeginCamera;
        RenderPipelineManager.endCameraRendering += OnEndCamera;
    }

    private static Camera turnedCamera;
    private static Quaternion savedRotation;
    private static float savedFov;

    /// <summary>
    /// The point to look at, the field of view to use, and the frame asked for.
    /// </summary>
    private static Vector3 lookTarget;
    private static float lookFov;
    private static int lookFrame = -1;

    public static void LookAtThisFrame(Vector3 target, float fieldOfView)
    {
        lookTarget = target;
        lookFov = fieldOfView;
        lookFrame = Time.frameCount;
    }

    /// <summary>
    /// Turns only the local player's gameplayCamera, and only in the frame
    /// the turn was asked for.
    /// </summary>
    private static void OnBeginCamera(ScriptableRenderContext context,
                                      Camera camera)
    {
        // Requests expire each frame, so the caller has to ask again every frame it wants the
        // turn.
        if (lookFrame != Time.frameCount) return;
        var player = GameNetworkManager.Instance?.localPlayerController;
        if (player == null || !ReferenceEquals(camera, player.gameplayCamera)) return;
        var transform = camera.transform;
        var direction = lookTarget - transform.position;
        // If the target sits almost on the camera, there is no direction to look, and nothing is
        // changed or saved.
        if (direction.sqrMagnitude < 0.0001f) return;   // already on it

        turnedCamera = camera;
        // Saved as local rotation so the restore puts back the player's own rig pose exactly.
        savedRotation = transform.localRotation;
        savedFov = camera.fieldOfView;

        transform.rotation = Quaternion.LookRotation(direction, Vector3.up);
        camera.fieldOfView = lookFov;
    }

    /// <summary>
    /// Restores the turned camera once it has rendered.
    /// </summary>
    private static void OnEndCamera(ScriptableRenderContext context,
                                    Camera camera)
    {
        // Only the camera turned by the begin event is restored, and only once.
        if (turnedCamera == null || !ReferenceEquals(camera, turnedCamera))
            return;
        turnedCamera.transform.localRotation = savedRotation;
        turnedCamera.fieldOfView = savedFov;
        turnedCamera = null;
    }
}
