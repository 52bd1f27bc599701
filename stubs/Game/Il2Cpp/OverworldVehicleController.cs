// Stand-in for the game's OverworldVehicleController: the vehicle on the zone map and the map camera that follows it.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class OverworldVehicleController : MonoBehaviour
    {
        public Transform visualRoot;
        public Rigidbody rb;
        public Camera overWorldCam;
        public float normalOrthoSize = 30f, zoomedOrthoSize = 20f, boostCameraSizeBonus;
        public Vector3 cameraOffset = new Vector3(0f, 60f, -60f);

        void Awake() { if (rb == null) rb = GetComponent<Rigidbody>(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        void LateUpdate()
        {
            var cam = overWorldCam != null ? overWorldCam : Camera.main;
            if (cam == null) return;
            cam.transform.position = transform.position + cameraOffset;
            cam.transform.LookAt(transform.position);
            cam.orthographicSize = normalOrthoSize;
        }
    }
}
