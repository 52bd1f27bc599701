using UnityEngine;

namespace WanderNet
{
    // One other player in the session (or a bot), as Session.Players holds it: identity and
    // flags from the roster, the last state received, and the ghost that shows it.
    public class RemotePlayer
    {
        public byte id;
        public string name = "";
        public int peer = -1;                 // transport peer; -1 = no connection (bots)
        public bool bot, ready, loReady;
        public string suggest = "";           // zone this player suggests on the map
        public bool hasState;                 // a state packet has arrived
        public string scene = "";
        public bool inRound, inMenu;
        public float hp, maxHp;
        public Vector3 pos, targetPos, vel, from;
        public Quaternion rot = Quaternion.identity, targetRot = Quaternion.identity;
        public float rotY, targetRotY, fromRotY;
        public float t0, dur;
        public float gap = 0.1f;              // smoothed spacing of state packets (s)
        public float lastRecv;
        public GameObject ghost;
        public string ghostScene = "";
        public float tagHeight;
    }
}
