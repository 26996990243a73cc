// Stand-in for the game's player camera (CameraRigController, RoR2.CameraModes, PitchYawPair, SceneCamera,
// ShakeEmitter), which no registry serves. Rendering is not done: a run gives each local user a rig whose
// scene camera follows the user's body every frame, placed by the pitch and yaw its camera mode keeps for it
// (values a caller may change) and by the body's camera parameters. Nothing is drawn and no camera shakes.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.CameraModes;
using UnityEngine;

/// <summary>A sine wave (a camera shake's motion); the mod names it outside any namespace.</summary>
[System.Serializable]
public struct Wave
{
    public float amplitude, frequency, cycleOffset;
}

namespace RoR2
{
    public struct PitchYawPair
    {
        public float pitch, yaw;
        public PitchYawPair(float pitch, float yaw) { this.pitch = pitch; this.yaw = yaw; }
    }

    /// <summary>A camera shake near a point for a while; it keeps its values and shakes no camera.</summary>
    public class ShakeEmitter : MonoBehaviour
    {
        public Wave wave;
        public float duration, radius;
        public bool scaleShakeRadiusWithLocalScale;

        /// <summary>A shake at position, gone after duration seconds.</summary>
        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool scaleShakeRadiusWithLocalScale)
        {
            var shake = new GameObject("ShakeEmitter").AddComponent<ShakeEmitter>();
            shake.transform.position = position;
            shake.wave = wave;
            shake.duration = duration;
            shake.radius = radius;
            shake.scaleShakeRadiusWithLocalScale = scaleShakeRadiusWithLocalScale;
            Destroy(shake.gameObject, duration);
            return shake;
        }
    }

    /// <summary>Marks a camera that renders the scene.</summary>
    public class SceneCamera : MonoBehaviour { }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();

        public Camera sceneCam;
        public GameObject target;
        /// <summary>The local user watching through this rig; its body is the target.</summary>
        public LocalUser localUserViewer;
        public CameraModeBase cameraMode = new CameraModeBase();
        public TeamIndex targetTeamIndex { get; private set; } = TeamIndex.None;

        /// <summary>A rig with its scene camera, following the user's body.</summary>
        internal static CameraRigController Spawn(LocalUser viewer)
        {
            var rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            var cam = new GameObject("Scene Camera").AddComponent<Camera>();
            cam.transform.SetParent(rig.transform, false);
            cam.gameObject.AddComponent<SceneCamera>();
            rig.sceneCam = cam;
            rig.localUserViewer = viewer;
            return rig;
        }

        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);

        void LateUpdate()
        {
            if (localUserViewer != null) { var body = localUserViewer.cachedBody; target = body ? body.gameObject : null; }
            if (!target || !sceneCam) return;
            var team = target.GetComponent<TeamComponent>();
            targetTeamIndex = team ? team.teamIndex : TeamIndex.None;
            var view = cameraMode.For(this).currentPitchYaw;
            var rotation = Quaternion.Euler(view.pitch, view.yaw, 0f);
            var ctp = target.GetComponent<CameraTargetParams>();
            Vector3 offset = ctp ? ctp.currentCameraParamsData.idealLocalCameraPos.value : Vector3.zero;
            if (offset == Vector3.zero) offset = new Vector3(0f, 0f, -10f);
            sceneCam.transform.position = target.transform.position + rotation * offset;
            sceneCam.transform.rotation = rotation;
        }
    }
}

namespace RoR2.CameraModes
{
    /// <summary>How a rig looks at its target; keeps per-rig data (the view's pitch and yaw).</summary>
    public class CameraModeBase
    {
        public class InstanceData
        {
            public PitchYawPair currentPitchYaw;
        }

        readonly Dictionary<CameraRigController, InstanceData> instanceData = new Dictionary<CameraRigController, InstanceData>();

        internal InstanceData For(CameraRigController rig)
        {
            if (!instanceData.TryGetValue(rig, out var d)) instanceData[rig] = d = new InstanceData();
            return d;
        }
    }
}
