// Stand-in for the game's SpiderLegController2: steps a walking vehicle's legs (body, legs, step length, speed).
using System;
using UnityEngine;
using Il2CppSystem.Collections.Generic;

namespace Il2Cpp
{
    public class SpiderLegController2 : MonoBehaviour
    {
        public Transform body;
        public List<Transform> myLegs = new List<Transform>();
        public List<GameObject> myLegsObjParents = new List<GameObject>();
        public float stepLength = 5f, maxSpeed = 10f;
    }
}
