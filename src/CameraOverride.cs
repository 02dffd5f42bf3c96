/*
 * Forces the player camera to a fixed world pose each time Apply runs while a pose is set. Set on
 * its own moves nothing, so Apply has to be called repeatedly. The camera's local transform is
 * saved on the first Apply that acts, and Clear restores it.
 */
using Assets.Scripts.SaveSystem;
using HarmonyLib;
using UnityEngine;

namespace MegabonkLevels;

/// <summary>
/// Holds the player camera at a fixed pose and restores its original local
/// transform when cleared.
/// </summary>
public static class CameraOverride {
    private static CameraPose? _pose;
    private static bool _hasSaved;
    private static Vector3 _savedLocalPosition;
    private static Quaternion _savedLocalRotation;

    public static void Set(CameraPose pose) {
        _pose = pose;
    }

    public static void Clear() {
        _pose = null;
        // If Apply never ran with a pose, there is nothing to restore.
        if (!_hasSaved) {
            return;
        }

        _hasSaved = false;
        Camera? cam = PlayerCamera.Instance?.camera;
        if (cam != null) {
            cam.transform.localPosition = _savedLocalPosition;
            cam.transform.localRotation = _savedLocalRotation;
        }
    }

    public static void Apply() {
        if (_pose is not { } p) {
            return;
        }

        Camera? cam = PlayerCamera.Instance?.camera;
        if (cam == null) {
            return;
        }

        Transform t = cam.transform;
        // Saving only once keeps later Apply calls from overwriting the original transform with
        // the override pose.
        if (!_hasSaved) {
            _savedLocalPosition = t.localPosition;
            _savedLocalRotation = t.localRotation;
            _hasSaved = true;
        }

        // World-space values are written here, while the saved and restored values are local.
        t.position = new Vector3(p.X, p.Y, p.Z);
        t.rotation = Quaternion.Euler(p.Rx, p.Ry, p.Rz);
    }
}
