// Stand-in for the game's CameraRig (player camera rig): places its camera each frame in LateUpdate.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class CameraRig : MonoBehaviour
    {
        public Camera mainCamera;

        [MethodImpl(MethodImplOptions.NoInlining)] public void LateUpdate()
        {
            // Follow the local player from above and behind.
            if (GM.gm == null || GM.gm.vm == null) return;
            var p = GM.gm.vm.transform.position;
            transform.position = p + new Vector3(0f, 20f, -14f);
            transform.LookAt(p);
        }
    }
}
